// Stand-in for UnityEngine's UI base pieces (Canvas, CanvasGroup, Font, FontStyle, TextAnchor, RectOffset, RectTransformUtility): they store their settings; nothing is laid out on screen.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        public Camera worldCamera { get; set; }

        internal override bool NeedsRectTransform => true;

        internal override void OnAttached()
        {
            // A root canvas is sized to the screen once, when it is attached, whereas Unity keeps
            // a root overlay canvas matched to the screen as the screen changes.
            if (transform is RectTransform rect && rect.parent == null)
            {
                rect.sizeDelta = new Vector2(Screen.width, Screen.height);
                rect.localPosition = new Vector3(Screen.width * rect.pivot.x, Screen.height * rect.pivot.y, 0f);
            }
        }

        /// <summary>
        /// Empty here, whereas Unity runs the pending layout and graphic rebuilds of the canvases.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow,
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow,
    }

    public class RectOffset : Il2CppSystem.Object
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }

        public int horizontal => left + right;

        public int vertical => top + bottom;

        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }
            // The camera is ignored and the screen point is treated as a world point, and the
            // result is always true. Unity does the same only for overlay canvases; otherwise it
            // casts a ray through the camera onto the rect's plane and can return false.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.gameObject.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            var toLocal = root.worldToLocalMatrix;
            var corners = new Vector3[4];
            var first = true;
            var bounds = new Bounds();
            foreach (var r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    var p = toLocal.MultiplyPoint3x4(corner);
                    if (first)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }
            return bounds;
        }
    }
}
