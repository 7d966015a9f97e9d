// Stand-in for the Unity engine's navigation (UnityEngine.AI: NavMesh, NavMeshBuilder and their
// structs), written from how the game calls them. There is no walkable mesh: sampling returns the
// point asked for, a path is the straight line between its ends, a raycast hits nothing, and the
// builder returns data that can be added and removed.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// Navigation queries here succeed without any mesh, and NavMeshDataInstance.valid holds only
    /// while its data sits in NavMesh's shared added set, from AddNavMeshData until Remove.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public float agentSlope { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshBuildMarkup { }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshData : Object
    {
        internal Bounds sourceBounds;
        internal int agentTypeID;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public bool valid => data != null && NavMesh.added.Contains(data);
        public void Remove() { if (data != null) NavMesh.added.Remove(data); }
    }

    public static class NavMesh
    {
        internal static readonly HashSet<NavMeshData> added = new HashSet<NavMeshData>();
        static int nextAgentType = 1;

        /// <summary>
        /// The index is ignored, so every call returns the same settings with agent type 0, where
        /// Unity returns the settings stored at that index.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings
        { agentTypeID = 0, agentRadius = .5f, agentHeight = 2, agentClimb = .75f, agentSlope = 45, voxelSize = .1667f };
        public static NavMeshBuildSettings CreateSettings() => new NavMeshBuildSettings
        { agentTypeID = nextAgentType++, agentRadius = .5f, agentHeight = 2, agentClimb = .75f, agentSlope = 45, voxelSize = .1667f };
        public static void RemoveSettings(int agentTypeID) { }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) { added.Add(navMeshData); return new NavMeshDataInstance { data = navMeshData }; }

        /// <summary>
        /// maxDistance and filter are ignored, so this never returns false, unlike Unity, which
        /// returns false when no mesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = targetPosition, hit = false };
            return false;
        }
    }

    public static class NavMeshBuilder
    {
        /// <summary>There is no scene geometry to collect: the list is left as it is.</summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results) { }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds,
            Vector3 position, Quaternion rotation) => new NavMeshData { sourceBounds = localBounds, agentTypeID = buildSettings.agentTypeID };
    }
}
