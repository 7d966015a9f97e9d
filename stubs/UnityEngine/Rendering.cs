// Stand-in for the Unity engine's rendering classes (renderers, Material, Shader, Mesh, textures,
// Light, RenderSettings, QualitySettings, Graphics, ScreenCapture, StaticBatchingUtility, TextMesh,
// Resources, UnityEngine.Rendering enums), written from how the game calls them. Nothing is drawn:
// members keep their values and calls do nothing, except that textures keep their pixels and
// EncodeToPNG/LoadImage write and read real PNG files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderer.bounds takes its mesh from a MeshFilter, or from a SkinnedMeshRenderer's own mesh,
    /// and CreatePrimitive fills that MeshFilter with a mesh that has bounds only. Texture2D keeps
    /// a Color array stored bottom row first: SetPixel, ReadPixels and LoadImage write it, while
    /// GetPixels and EncodeToPNG read it, and the PNG code flips the rows because PNG stores the
    /// top row first.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGB24, RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed partial class GameObject
    {
        /// <summary>An object with a MeshFilter (a mesh holding only the shape's bounds), a MeshRenderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : type == PrimitiveType.Plane ? new Vector3(10, 0, 10)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : new Vector3(1, 1, 1);
            // The mesh has bounds but no vertices or triangles, unlike the engine's primitives, so
            // calling RecalculateBounds on it resets its bounds to zero size at the origin.
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            // Only Cube gets the engine's collider type; the engine gives Sphere a SphereCollider
            // and Capsule and Cylinder a CapsuleCollider, where these get a MeshCollider here.
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else g.AddComponent<MeshCollider>().sharedMesh = mesh;
            return g;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[1];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            // The copy keeps the source's name, whereas the engine appends " (Instance)" to the
            // name of a renderer's instanced material.
            get { if (sharedMaterial != null && !ownMaterial) { sharedMaterial = new Material(sharedMaterial); ownMaterial = true; } return sharedMaterial; }
            set { sharedMaterial = value; ownMaterial = true; }
        }
        bool ownMaterial;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);

        /// <summary>World bounds: the mesh's bounds through the transform when there is a mesh, else a point at the position.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>Copies the shared mesh (no skinning happens here).</summary>
        public void BakeMesh(Mesh mesh, bool useScale) => mesh.CopyFrom(sharedMesh);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unlike the engine, which makes a unique copy of a shared mesh on first access, this
        /// getter returns sharedMesh itself, so edits through it reach every filter that shares the
        /// mesh; it makes a new mesh only when sharedMesh is null.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public Color startColor { get; set; } = new Color(1, 1, 1, 1);
        public Color endColor { get; set; } = new Color(1, 1, 1, 1);
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i]; }
    }

    public class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = new Color(1, 1, 1, 1);
        public Color endColor { get; set; } = new Color(1, 1, 1, 1);
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float time { get; set; } = 5;
        public float minVertexDistance { get; set; } = .1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public Color color { get; set; } = new Color(1, 1, 1, 1);
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
        /// <summary>
        /// Always returns a new shader with the given name, whereas the engine returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader(name);
    }

    public static class Resources
    {
        /// <summary>No resources are bundled with the stand-in: nothing is found.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>Keeps the properties it is given.</summary>
    public class Material : Object
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; enableInstancing = source.enableInstancing;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => properties.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => properties["_MainTex"] = value; }
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : new Color(1, 1, 1, 1);
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0;
    }

    public class MaterialPropertyBlock
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { values = new Dictionary<string, object>(values) };
        internal void CopyFrom(MaterialPropertyBlock other) => values = other == null ? new Dictionary<string, object>() : new Dictionary<string, object>(other.values);
    }

    /// <summary>Keeps its arrays; bounds follow the vertices.</summary>
    public class Mesh : Object
    {
        /// <summary>
        /// The getter returns the stored array itself, so writing to an element changes the mesh
        /// here, whereas the engine's getter returns a copy.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        internal Vector3[] normals = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        internal void CopyFrom(Mesh other)
        {
            if (other == null) return;
            vertices = (Vector3[])other.vertices.Clone(); triangles = (int[])other.triangles.Clone(); normals = (Vector3[])other.normals.Clone();
            uv = (Vector2[])other.uv.Clone(); colors = (Color[])other.colors.Clone(); bounds = other.bounds;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public bool Create() => true;
        public void Release() { }
    }

    /// <summary>Keeps its pixels (row 0 at the bottom, as the engine has it).</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;
        readonly bool alpha;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; alpha = format != TextureFormat.RGB24;
            pixels = new Color[width * height];
            if (!alpha) Array.Fill(pixels, new Color(0, 0, 0, 1));
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "white" }; Array.Fill(white.pixels, new Color(1, 1, 1, 1)); }
                return white;
            }
        }

        /// <summary>
        /// Coordinates outside the texture are dropped here, whereas the engine clamps or repeats
        /// them according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(pixels, (y + j) * width + x, block, j * blockWidth, blockWidth);
            return block;
        }
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        /// <summary>
        /// Pixels are read straight from the array, so reads see SetPixel results even without
        /// Apply.
        /// </summary>
        public void Apply() { }

        /// <summary>Reads the active render target, which holds nothing drawn: the area becomes opaque black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, new Color(0, 0, 0, 1));
        }

        /// <summary>A PNG of the pixels (8-bit RGB or RGBA, top row first).</summary>
        public byte[] EncodeToPNG()
        {
            int channels = alpha ? 4 : 3;
            var raw = new byte[(width * channels + 1) * height];
            int k = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[y * width + x];
                    raw[k++] = Byte(c.r); raw[k++] = Byte(c.g); raw[k++] = Byte(c.b);
                    if (alpha) raw[k++] = Byte(c.a);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, width); BigEndian(header, 4, height);
            header[8] = 8; header[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", header);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) z.Write(raw);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>Loads an 8-bit RGB or RGBA PNG, resizing the texture; false when the data is not such a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                int pos = 8, w = 0, h = 0, channels = 0;
                var packed = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int length = ReadBigEndian(data, pos); string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    if (type == "IHDR")
                    {
                        w = ReadBigEndian(data, pos + 8); h = ReadBigEndian(data, pos + 12);
                        // Any bit depth other than 8, an interlaced image, or a grayscale or
                        // palette colour type gives false here; JPG data, which the engine's
                        // LoadImage also reads, has no IHDR chunk and is not loaded either.
                        if (data[pos + 16] != 8 || data[pos + 20] != 0) return false;
                        channels = data[pos + 17] == 6 ? 4 : data[pos + 17] == 2 ? 3 : 0;
                        if (channels == 0) return false;
                    }
                    else if (type == "IDAT") packed.Write(data, pos + 8, length);
                    else if (type == "IEND") break;
                    pos += 12 + length;
                }
                if (w <= 0 || h <= 0) return false;
                packed.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = w * channels;
                var previous = new byte[stride]; var row = new byte[stride];
                var loaded = new Color[w * h];
                for (int y = 0; y < h; y++)
                {
                    int filter = bytes[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? row[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                        int predictor = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                        row[i] = (byte)(bytes[y * (stride + 1) + 1 + i] + predictor);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * channels;
                        loaded[(h - 1 - y) * w + x] = new Color(row[o] / 255f, row[o + 1] / 255f, row[o + 2] / 255f, channels == 4 ? row[o + 3] / 255f : 1);
                    }
                    (previous, row) = (row, previous);
                }
                width = w; height = h; pixels = loaded;
                return true;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is InvalidDataException || e is ArgumentException) { return false; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        static byte Byte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255), 0, 255);
        static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static int ReadBigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

        static uint[] crcTable;
        static void Chunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            BigEndian(head, 0, body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(body);
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in body) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BigEndian(tail, 0, (int)(crc ^ 0xFFFFFFFFu));
            s.Write(tail);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1);
        public static float fogDensity { get; set; } = .01f;
        public static Color ambientSkyColor { get; set; } = new Color(.21f, .23f, .26f, 1);
        public static Color ambientEquatorColor { get; set; } = new Color(.11f, .13f, .13f, 1);
        public static Color ambientGroundColor { get; set; } = new Color(.05f, .04f, .03f, 1);
        public static float ambientIntensity { get; set; } = 1;
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150;
        public static int antiAliasing { get; set; }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera, LightProbeUsage lightProbeUsage) { }
    }

    public static class GeometryUtility
    {
        /// <summary>The camera's six view planes (left, right, bottom, top, near, far), normals inward.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            float n = camera.nearClipPlane, far = camera.farClipPlane;
            if (camera.orthographic)
            {
                float h = camera.orthographicSize, w = h * camera.aspect;
                planes[0] = new Plane(r, p - r * w); planes[1] = new Plane(-r, p + r * w);
                planes[2] = new Plane(u, p - u * h); planes[3] = new Plane(-u, p + u * h);
            }
            else
            {
                float tv = Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad), th = tv * camera.aspect;
                planes[0] = new Plane(Vector3.Cross(u, f - r * th), p); planes[1] = new Plane(Vector3.Cross(f + r * th, u), p);
                planes[2] = new Plane(Vector3.Cross(f - u * tv, r), p); planes[3] = new Plane(Vector3.Cross(r, f + u * tv), p);
            }
            planes[4] = new Plane(f, p + f * n); planes[5] = new Plane(-f, p + f * far);
        }

        /// <summary>False when the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var plane in planes)
            {
                Vector3 e = bounds.extents, nrm = plane.normal;
                Vector3 corner = bounds.center + new Vector3(nrm.x >= 0 ? e.x : -e.x, nrm.y >= 0 ? e.y : -e.y, nrm.z >= 0 ? e.z : -e.z);
                if (plane.GetDistanceToPoint(corner) < 0) return false;
            }
            return true;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn: an opaque black texture of the screen's size.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// The engine merges the meshes under the root for static batching; here the objects are
        /// left as they are.
        /// </summary>
        public static void Combine(GameObject staticBatchRoot) { }
    }
}
