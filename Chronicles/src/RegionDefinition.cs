/*
 * Holds fixed data for world regions and dungeons in readonly fields that each constructor sets
 * once. The dungeon properties give every dungeon its own slot in world space and turn its 2D
 * layout points into 3D positions.
 */
using UnityEngine;

namespace Chronicles
{
    public sealed partial class RegionDefinition
    {
        public readonly int id;
        public readonly int minLevel;
        public readonly int maxLevel;
        public readonly string name;
        public readonly string music;
        public readonly Rect bounds;
        public readonly Vector2 refuge;
        public readonly int[] species;

        public RegionDefinition(int id, string name, Rect bounds, Vector2 refuge, int min, int max, string music, params int[] species)
        {
            // species keeps the params array as passed, so a call with no species gives an empty
            // array.
            this.id = id; this.name = name; this.bounds = bounds; this.refuge = refuge; minLevel = min; maxLevel = max; this.music = music; this.species = species;
        }
        /// <summary>
        /// Computed through ToWorld on every read rather than stored.
        /// </summary>
        public Vector2 RefugePoint { get { return ToWorld(refuge); } }
    }

    public sealed class DungeonDefinition
    {
        public readonly int id;
        public readonly int region;
        public readonly int level;
        public readonly int style;
        public readonly string name;
        public readonly Vector2 entrance;
        public readonly Vector2[] rooms;
        public readonly int[] branches;
        public readonly int[] species;
        public readonly float chamberRadius;
        public readonly Vector2 chamber;
        public readonly bool boss;

        public DungeonDefinition(int id, int region, string name, Vector2 entrance, int level, int style, bool boss, Vector2[] rooms, Vector2 chamber, int[] branches, params int[] species)
        {
            // chamberRadius is 60 for dungeon 7 and 44 for every other dungeon.
            this.id = id; this.region = region; this.name = name; this.entrance = entrance; this.level = level; this.style = style; this.boss = boss; this.rooms = rooms; this.chamber = chamber; this.branches = branches; this.species = species; chamberRadius = id == 7 ? 60 : 44;
        }

        // Distinct instances are separated by x, while floors are separated by z.
        public Vector3 Origin { get { return new Vector3(5000 + ((id - 1) % 5) * 650, 0, 3000 + ((id - 1) / 5) * 1000); } }
        /// <summary>
        /// Start is 8 along z from Origin and 0.1 up. Origin places dungeons five per row, 650
        /// apart: id 1 is at (5000, 0, 3000), id 5 at (7600, 0, 3000) and id 6 at (5000, 0, 4000).
        /// </summary>
        public Vector3 Start { get { return Origin + new Vector3(0, .1f, 8); } }
        /// <summary>
        /// Center uses chamber in the same way as Point, slightly above the floor.
        /// </summary>
        public Vector3 Center { get { return Origin + new Vector3(chamber.x, .08f, chamber.y); } }
        /// <summary>
        /// Maps a layout point's x to world x and its y to world z, with an optional height.
        /// </summary>
        public Vector3 Point(Vector2 local, float y = 0) { return Origin + new Vector3(local.x, y, local.y); }
    }
}
