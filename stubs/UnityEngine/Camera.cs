// Stand-in for the Unity engine (UnityEngine.Camera): nothing is drawn, but Camera.main, the projections
// between world and screen (from the transform, fieldOfView and the Screen size) and the onPreCull
// callback that the frame loop raises for every enabled camera are real.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>Raised before each enabled camera would cull, every frame and on Render.</summary>
        public static event CameraCallback onPreCull;

        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in SceneRegistry.cameras)
                    if (!c.destroyed && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1;

        /// <summary>Nothing is drawn; the callbacks that drawing would raise are.</summary>
        public void Render() => PreCull(this);

        internal static void PreCull(Camera c)
        {
            var handlers = onPreCull;
            if (handlers == null) return;
            foreach (CameraCallback h in handlers.GetInvocationList())
                try { h(c); } catch (System.Exception e) { Debug.LogException(e); }
        }

        // The view's half extents at distance 1 (perspective) or in world units (orthographic).
        Vector2 HalfExtents()
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        /// <summary>Pixels from the bottom-left corner; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 e = HalfExtents();
            float d = orthographic ? 1 : p.z;
            if (!orthographic && Mathf.Abs(d) < 1e-7f) d = 1e-7f;
            float nx = p.x / (d * e.x), ny = p.y / (d * e.y);
            return new Vector3((nx + 1) * .5f * pixelWidth, (ny + 1) * .5f * pixelHeight, p.z);
        }

        /// <summary>A ray from the near plane through the given pixel.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector2 e = HalfExtents();
            var l = new Vector3((position.x / pixelWidth * 2 - 1) * e.x, (position.y / pixelHeight * 2 - 1) * e.y, 1);
            Quaternion r = transform.rotation;
            if (orthographic) return new Ray(transform.position + r * new Vector3(l.x, l.y, nearClipPlane), r * Vector3.forward);
            return new Ray(transform.position + r * (l * nearClipPlane), r * l);
        }
    }
}
