// Stand-in for the Unity engine's physics (colliders, CharacterController, Physics, RaycastHit,
// LayerMask) and terrain (Terrain, TerrainData), written from how the game calls them. There is no
// physics world: casts find nothing and CharacterController.Move moves the transform with no
// collision. Terrain data keeps the heights it is given and samples them bilinearly.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2;
        public float radius { get; set; } = .5f;
        /// <summary>Nothing is ever touched without a physics world.</summary>
        public bool isGrounded => false;
        public void Move(Vector3 motion) { if (enabled) transform.position += motion; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static class LayerMask
    {
        /// <summary>Only the built-in layer "Default" (layer 0) is known.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames) if (name == "Default") mask |= 1;
            return mask;
        }
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static bool Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore) { }
    }

    /// <summary>A square heightmap of heightmapResolution samples a side, heights as fractions of size.y.</summary>
    public class TerrainData : Object
    {
        float[,] heights = new float[33, 33];
        public int heightmapResolution
        {
            get => heights.GetLength(0);
            set { int n = Mathf.Max(2, value); if (n != heights.GetLength(0)) heights = new float[n, n]; }
        }
        public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);

        /// <summary>Writes rows [z, x] starting at sample (xBase, yBase).</summary>
        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            int n = heightmapResolution;
            for (int z = 0; z < values.GetLength(0) && yBase + z < n; z++)
                for (int x = 0; x < values.GetLength(1) && xBase + x < n; x++)
                    heights[yBase + z, xBase + x] = Mathf.Clamp01(values[z, x]);
        }

        /// <summary>Height in world units at normalized coordinates (0..1 across x and z), bilinear between samples.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = heightmapResolution;
            float fx = Mathf.Clamp01(x) * (n - 1), fz = Mathf.Clamp01(y) * (n - 1);
            int x0 = Mathf.Min((int)fx, n - 2), z0 = Mathf.Min((int)fz, n - 2);
            float tx = fx - x0, tz = fz - z0;
            float h = Mathf.Lerp(Mathf.Lerp(heights[z0, x0], heights[z0, x0 + 1], tx), Mathf.Lerp(heights[z0 + 1, x0], heights[z0 + 1, x0 + 1], tx), tz);
            return h * size.y;
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawHeightmap { get; set; } = true;

        /// <summary>Height of the terrain under a world position, relative to the terrain's own height.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0;
            Vector3 local = worldPosition - transform.position, size = terrainData.size;
            return terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
        }
    }
}
