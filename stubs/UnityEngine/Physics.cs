// Stand-in for UnityEngine's physics pieces (Collider kinds, Rigidbody, Physics, RaycastHit, LayerMask): shapes store their values; raycasts hit nothing.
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

        public PhysicMaterial sharedMaterial { get; set; }

        public PhysicMaterial material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>();

        internal System.Collections.Generic.HashSet<Collider> Ignored { get; private set; } = new();

        internal virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);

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

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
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

    public class PhysicMaterial : Object
    {
        public float bounciness { get; set; }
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

        public bool IsSleeping { get; private set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void AddForce(Vector3 force)
        {
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
        }

        public void AddTorque(Vector3 torque)
        {
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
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

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5,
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

        public float distance { get; set; }

        public Collider collider { get; set; }

        public Transform transform => collider != null ? collider.transform : null;

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int intVal) => new() { value = intVal };
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => NoHit(out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => NoHit(out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => NoHit(out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => NoHit(out hitInfo);

        public static bool Raycast(Ray ray) => false;

        public static bool Raycast(Ray ray, float maxDistance) => false;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => NoHit(out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => NoHit(out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => NoHit(out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => NoHit(out hitInfo);

        public static RaycastHit[] RaycastAll(Ray ray) => Array.Empty<RaycastHit>();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => Array.Empty<RaycastHit>();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Array.Empty<RaycastHit>();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => Array.Empty<RaycastHit>();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Array.Empty<RaycastHit>();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => NoHit(out hitInfo);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => NoHit(out hitInfo);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance) => NoHit(out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end) => false;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) => NoHit(out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) => NoHit(out hitInfo);

        private static bool NoHit(out RaycastHit hitInfo)
        {
            hitInfo = default;
            return false;
        }

        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents) =>
            OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) =>
            OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) =>
            OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);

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

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers);

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.bounds.SqrDistance(position) <= radius * radius)
                .ToArray();

        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents).Length > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) => OverlapBox(center, halfExtents, orientation, layerMask).Length > 0;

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

        public static void SyncTransforms()
        {
        }
    }
}
