// Stand-in for UnityEngine.UI's layout components (layout groups, LayoutElement, ContentSizeFitter, CanvasScaler, GraphicRaycaster, LayoutRebuilder): they store their settings; no layout pass runs.
namespace UnityEngine.UI
{
    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        public LayoutGroup()
        {
        }

        public LayoutGroup(IntPtr pointer) : base(pointer)
        {
        }

        public RectOffset padding { get; set; } = new();

        public TextAnchor childAlignment { get; set; }

        internal override bool NeedsRectTransform => true;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public HorizontalOrVerticalLayoutGroup()
        {
        }

        public HorizontalOrVerticalLayoutGroup(IntPtr pointer) : base(pointer)
        {
        }

        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public HorizontalLayoutGroup()
        {
        }

        public HorizontalLayoutGroup(IntPtr pointer) : base(pointer)
        {
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public VerticalLayoutGroup()
        {
        }

        public VerticalLayoutGroup(IntPtr pointer) : base(pointer)
        {
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public GridLayoutGroup()
        {
        }

        public GridLayoutGroup(IntPtr pointer) : base(pointer)
        {
        }

        public Vector2 cellSize { get; set; } = new(100f, 100f);

        public Vector2 spacing { get; set; }

        public Axis startAxis { get; set; }

        public Constraint constraint { get; set; }

        public int constraintCount { get; set; } = 2;

        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount,
        }
    }

    public class LayoutElement : EventSystems.UIBehaviour, ILayoutElement
    {
        public LayoutElement()
        {
        }

        public LayoutElement(IntPtr pointer) : base(pointer)
        {
        }

        public bool ignoreLayout { get; set; }

        public float minWidth { get; set; } = -1f;

        public float minHeight { get; set; } = -1f;

        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;

        public float flexibleWidth { get; set; } = -1f;

        public float flexibleHeight { get; set; } = -1f;

        internal override bool NeedsRectTransform => true;
    }

    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public FitMode verticalFit { get; set; }

        internal override bool NeedsRectTransform => true;

        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new(800f, 600f);

        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }
    }

    public class GraphicRaycaster : EventSystems.BaseRaycaster
    {
        /// <summary>
        /// Unlike Unity, a non-overlay canvas with no worldCamera gives null here instead of
        /// falling back to Camera.main.
        /// </summary>
        public override Camera eventCamera
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            }
        }

        /// <summary>
        /// Candidates are the active graphics under this object in hierarchy order, not Unity's
        /// per-canvas graphic registry, and no mask or raycast filter is consulted; later siblings
        /// count as on top, so hits A, B, C (order 0, 1, 2) are appended C, B, A with depth 2, 1,
        /// 0.
        /// </summary>
        public override void Raycast(EventSystems.PointerEventData eventData, Il2CppSystem.Collections.Generic.List<EventSystems.RaycastResult> resultAppendList)
        {
            if (eventData == null || resultAppendList == null)
            {
                return;
            }
            var hits = gameObject.GetComponentsInChildren<Graphic>(false)
                .Select((graphic, order) => (graphic, order))
                .Where(h => h.graphic.raycastTarget && h.graphic.isActiveAndEnabled && h.graphic.rectTransform != null
                    && !BlockedByGroup(h.graphic.transform)
                    && RectTransformUtility.RectangleContainsScreenPoint(h.graphic.rectTransform, eventData.position, eventCamera))
                .OrderByDescending(h => h.order)
                .ToList();
            foreach (var (graphic, order) in hits)
            {
                resultAppendList.Add(new EventSystems.RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    depth = order,
                    index = resultAppendList.Count,
                    screenPosition = eventData.position,
                    worldPosition = graphic.transform.position,
                });
            }
        }

        private static bool BlockedByGroup(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.blocksRaycasts)
                    {
                        return true;
                    }
                    if (group.ignoreParentGroups)
                    {
                        return false;
                    }
                }
            }
            return false;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both methods do nothing here, so no sizes or positions change; Unity recalculates the
        /// layout under layoutRoot at once, or queues a rebuild for the next canvas update.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
