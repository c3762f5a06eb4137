// Stand-in for UnityEngine's physics pieces (Collider kinds, Rigidbody, Physics, RaycastHit): shapes store their values; a ray hits
// a collider where it enters its bounding box; a physics step moves each non-kinematic body by its velocity.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Collider : Component
    {
        public Collider()
        {
        }

        public Collider(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        internal System.Collections.Generic.HashSet<Collider> Ignored { get; private set; } = new();

        internal virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);

        /// <summary>
        /// Unlike Unity, which gives an empty box for a disabled collider, this ignores enabled;
        /// the result is the world box around the eight transformed corners of the local box.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                if (transform == null)
                {
                    return local;
                }
                var m = transform.localToWorldMatrix;
                var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return result;
            }
        }

        /// <summary>
        /// Clamps to the world bounding box, whereas Unity finds the nearest point on the
        /// collider's real shape, so points near a sphere or a rotated box differ.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !bounds.IntersectRay(ray, out var distance, out var axis) || distance > maxDistance)
            {
                return false;
            }
            var normal = Vector3.zero;
            normal[axis] = ray.direction[axis] > 0f ? -1f : 1f;
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, collider = this, distance = distance };
            return true;
        }

        internal override Object ShallowClone()
        {
            var copy = (Collider)base.ShallowClone();
            copy.Ignored = new();
            return copy;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds => new(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = MathF.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class Rigidbody : Component
    {
        public Rigidbody()
        {
        }

        public Rigidbody(IntPtr pointer) : base(pointer)
        {
        }

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public float mass { get; set; } = 1f;

        public float drag { get; set; }

        public float angularDrag { get; set; } = 0.05f;

        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public RigidbodyConstraints constraints { get; set; }

        public RigidbodyInterpolation interpolation { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position
        {
            get => transform.position;
            // Writes the transform at once; in Unity, a Rigidbody.position set by code reaches the
            // transform only after the next physics step.
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezePosition = 14,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate,
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public Collider collider { get; set; }

        public float distance { get; set; }
    }

    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        // The nearest collider on the ray's layers that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var includeTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var ray = new Ray(origin, direction);
            var found = false;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if ((includeTriggers || !collider.isTrigger) && (layerMask & (1 << collider.gameObject.layer)) != 0
                    && collider.Raycast(ray, out var hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Tests each collider's world bounding box against the axis-aligned box around the rotated
        /// query box, so it can report colliders that Unity's exact shape test would not.
        /// </summary>
        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Bounds(center, Vector3.zero);
            for (var i = 0; i < 8; i++)
            {
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            }
            var includeTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (includeTriggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0 && c.bounds.Intersects(box))
                .ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            if (ignore)
            {
                collider1.Ignored.Add(collider2);
                collider2.Ignored.Add(collider1);
            }
            else
            {
                collider1.Ignored.Remove(collider2);
                collider2.Ignored.Remove(collider1);
            }
        }

        /// <summary>
        /// Empty here because collider bounds read the transform on every query, so nothing is
        /// pending; Unity copies pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        // One physics step, run after FixedUpdate: each non-kinematic body moves by its velocity (no gravity, no turning, no contacts).
        public static void Simulate(float step)
        {
            foreach (var body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic)
                {
                    continue;
                }
                body.position += body.velocity * step;
            }
        }
    }
}
