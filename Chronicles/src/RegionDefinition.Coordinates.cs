using UnityEngine;

namespace Chronicles
{
    public sealed partial class RegionDefinition
    {
        /// <summary>
        /// Region-local coordinates are world x,z minus the corner of the region's bounds.
        /// </summary>
        public Vector2 Local(Vector3 world) { return new Vector2(world.x - bounds.x, world.z - bounds.y); }
        public Vector2 ToWorld(Vector2 local) { return new Vector2(local.x + bounds.x, local.y + bounds.y); }
    }
}
