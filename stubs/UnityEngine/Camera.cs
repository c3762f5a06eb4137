// Stand-in for UnityEngine.Camera and Light: they store their settings; camera projections are computed from the Transform, nothing is rendered.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public static Camera current => main;

        public static Camera[] allCameras => FindObjectsOfType<Camera>();

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public float depth { get; set; }

        public int cullingMask { get; set; } = -1;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);

        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
            set
            {
            }
        }

        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            if (orthographic)
            {
                return new Vector3(
                    (local.x / (orthographicSize * aspect) + 1f) * 0.5f * pixelWidth,
                    (local.y / orthographicSize + 1f) * 0.5f * pixelHeight,
                    local.z);
            }
            var tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var z = local.z == 0f ? 1E-05f : local.z;
            return new Vector3(
                (local.x / (z * tan * aspect) + 1f) * 0.5f * pixelWidth,
                (local.y / (z * tan) + 1f) * 0.5f * pixelHeight,
                local.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var screen = WorldToScreenPoint(position);
            return new Vector3(screen.x / Math.Max(1, pixelWidth), screen.y / Math.Max(1, pixelHeight), screen.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position) =>
            ScreenToWorldPoint(new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z));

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

        public Vector3 ScreenToViewportPoint(Vector3 position) =>
            new(position.x / Math.Max(1, pixelWidth), position.y / Math.Max(1, pixelHeight), position.z);

        public Vector3 ViewportToScreenPoint(Vector3 position) => new(position.x * pixelWidth, position.y * pixelHeight, position.z);

        public Ray ScreenPointToRay(Vector3 position)
        {
            var far = ScreenToWorldPoint(new Vector3(position.x, position.y, 1f));
            var origin = orthographic ? ScreenToWorldPoint(new Vector3(position.x, position.y, 0f)) : transform.position;
            return new Ray(origin, far - origin);
        }

        public Ray ViewportPointToRay(Vector3 position) => ScreenPointToRay(ViewportToScreenPoint(position));

        public void Render()
        {
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public LightShadows shadows { get; set; }

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public float spotAngle { get; set; } = 30f;

        public Color color { get; set; } = Color.white;

        public float bounceIntensity { get; set; } = 1f;

        public float shadowStrength { get; set; } = 1f;

        public LightRenderMode renderMode { get; set; }

        public int cullingMask { get; set; } = -1;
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

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex,
    }
}
