// Stand-in for UnityEngine.RectTransform: a Transform with anchors, pivot and size; the rect follows from them.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new(0.5f, 0.5f);
        private Vector2 _anchorMax = new(0.5f, 0.5f);
        private Vector2 _sizeDelta = new(100f, 100f);
        private Vector2 _pivot = new(0.5f, 0.5f);

        public RectTransform()
        {
        }

        public RectTransform(IntPtr pointer) : base(pointer)
        {
        }

        public Vector2 anchorMin
        {
            get => _anchorMin;
            // Only the field changes and localPosition stays, so anchoredPosition shifts; Unity
            // keeps anchoredPosition and sizeDelta when anchors change and moves the rect instead.
            set => _anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => _anchorMax;
            set => _anchorMax = value;
        }

        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set => _sizeDelta = value;
        }

        public Vector2 pivot
        {
            get => _pivot;
            set => _pivot = value;
        }

        public Vector2 anchoredPosition
        {
            get => new(localPosition.x - AnchorReference().x, localPosition.y - AnchorReference().y);
            set
            {
                var reference = AnchorReference();
                localPosition = new Vector3(value.x + reference.x, value.y + reference.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot));
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var size = ParentSize();
                var width = (anchorMax.x - anchorMin.x) * size.x + sizeDelta.x;
                var height = (anchorMax.y - anchorMin.y) * size.y + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        private Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        private Vector2 AnchorReference()
        {
            if (parent is not RectTransform p)
            {
                return Vector2.zero;
            }
            var parentRect = p.rect;
            var anchorCenter = Vector2.Lerp(anchorMin, anchorMax, 0.5f);
            var width = (anchorMax.x - anchorMin.x) * parentRect.width;
            var height = (anchorMax.y - anchorMin.y) * parentRect.height;
            var pivotOffset = new Vector2((pivot.x - 0.5f) * width, (pivot.y - 0.5f) * height);
            return new Vector2(parentRect.x + anchorCenter.x * parentRect.width, parentRect.y + anchorCenter.y * parentRect.height) + pivotOffset;
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentSize();
            var delta = sizeDelta;
            if (axis == Axis.Horizontal)
            {
                delta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            }
            else
            {
                delta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            }
            sizeDelta = delta;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (var i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        internal override void CopyLocalFrom(Transform other)
        {
            base.CopyLocalFrom(other);
            if (other is RectTransform r)
            {
                _anchorMin = r._anchorMin;
                _anchorMax = r._anchorMax;
                _sizeDelta = r._sizeDelta;
                _pivot = r._pivot;
            }
        }

        public enum Axis
        {
            Horizontal,
            Vertical,
        }
    }
}
