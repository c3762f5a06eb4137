// Stand-in for UnityEngine.Camera and Light: they store their settings; camera projections are computed from the Transform, nothing is rendered.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
            // Ignored here, so the getter always derives the ratio from pixel size, whereas Unity
            // keeps a set aspect until ResetAspect is called.
            set
            {
            }
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var nx = position.x / Math.Max(1, pixelWidth) * 2f - 1f;
            var ny = position.y / Math.Max(1, pixelHeight) * 2f - 1f;
            if (orthographic)
            {
                return transform.TransformPoint(new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, position.z));
            }
            var tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return transform.TransformPoint(new Vector3(nx * tan * aspect * position.z, ny * tan * position.z, position.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var nx = orthographic ? local.x / (orthographicSize * aspect) : local.x / (tan * aspect * local.z);
            var ny = orthographic ? local.y / orthographicSize : local.y / (tan * local.z);
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            var far = ScreenToWorldPoint(new Vector3(position.x, position.y, 1f));
            // Perspective rays start at the camera position here, whereas Unity starts them on the
            // near clip plane.
            var origin = orthographic ? ScreenToWorldPoint(new Vector3(position.x, position.y, 0f)) : transform.position;
            return new Ray(origin, far - origin);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public LightShadows shadows { get; set; }

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public Color color { get; set; } = Color.white;
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area,
        Rectangle = 3,
        Disc,
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft,
    }
}
