// Stand-in for UnityEngine.Bounds: an axis-aligned box.
namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>
    {
        private Vector3 _center;
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center
        {
            get => _center;
            set => _center = value;
        }

        public Vector3 size
        {
            get => _extents * 2f;
            set => _extents = value * 0.5f;
        }

        public Vector3 extents
        {
            get => _extents;
            set => _extents = value;
        }

        public Vector3 min
        {
            get => _center - _extents;
            set => SetMinMax(value, max);
        }

        public Vector3 max
        {
            get => _center + _extents;
            set => SetMinMax(min, value);
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * 0.5f;
            _center = min + _extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public void Expand(float amount) => _extents += new Vector3(amount, amount, amount) * 0.5f;

        public bool Intersects(Bounds other) =>
            min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);

        // Where the ray enters the box (slab by slab), and the axis of the face it enters through; a ray that starts
        // inside or misses answers false.
        public bool IntersectRay(Ray ray, out float distance) => IntersectRay(ray, out distance, out _);

        /// <summary>
        /// An extra overload that Unity lacks: it also gives the axis (0, 1 or 2) of the face the
        /// ray enters through, or -1 if none was found.
        /// </summary>
        internal bool IntersectRay(Ray ray, out float distance, out int axis)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            axis = -1;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(ray.direction[i]) < 1e-8f)
                {
                    if (ray.origin[i] < min[i] || ray.origin[i] > max[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                var a = (min[i] - ray.origin[i]) / ray.direction[i];
                var b = (max[i] - ray.origin[i]) / ray.direction[i];
                if (MathF.Min(a, b) > near)
                {
                    near = MathF.Min(a, b);
                    axis = i;
                }
                far = MathF.Min(far, MathF.Max(a, b));
            }
            distance = near;
            return axis >= 0 && near >= 0f && near <= far;
        }

        public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;

        public static bool operator !=(Bounds a, Bounds b) => !(a == b);

        public bool Equals(Bounds other) => this == other;

        public override bool Equals(object obj) => obj is Bounds other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_center, _extents);

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Ray
    {
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction
        {
            get => _direction;
            set => _direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public struct Plane
    {
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }

        public Plane(Vector3 inNormal, float d)
        {
            normal = inNormal.normalized;
            distance = d;
        }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public bool Raycast(Ray ray, out float enter)
        {
            var denom = Vector3.Dot(ray.direction, normal);
            var num = -Vector3.Dot(ray.origin, normal) - distance;
            if (MathF.Abs(denom) < 1E-12f)
            {
                enter = 0f;
                return false;
            }
            enter = num / denom;
            return enter > 0f;
        }
    }
}
