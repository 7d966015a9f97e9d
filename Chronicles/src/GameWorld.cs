/*
 * Builds the collision and visual geometry for dungeons and region passes, registers enemy spawn
 * points, bakes navigation for two agent sizes per zone, and then culls sectors and blends
 * lighting and rain each frame. Every wall, pillar, floor and box gets a collider under
 * collisionRoot even when dedicated is set; prefab pieces, lights, labels and merchants are only
 * made when it is not. Sector records each built root in three parallel lists that Update and
 * SetMapCapture read by the same index. Generated meshes, navigation instances, the extra agent
 * type and the rain sky materials are held in fields so OnDestroy can release them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Chronicles
{
    public partial class GameWorld : MonoBehaviour
    {
        /// <summary>
        /// Picked with d.style % Length, so any style maps to one of these seven colours; used for
        /// room lights, sanctuary circles, the sanctuary light and its landmark.
        /// </summary>
        static readonly Color[] ChamberColors =
        {
            new Color(.25f,.7f,1), new Color(1,.65f,.2f), new Color(.7f,.2f,1),
            new Color(.38f,.85f,.6f), new Color(1,.25f,.08f), new Color(.9f,.35f,1), new Color(1,.87f,.35f)
        };
        /// <summary>
        /// Static and shared, so each BuildDungeon call appends five points for every room after
        /// the first, and building a dungeon again appends its points a second time.
        /// </summary>
        public static readonly List<SpawnPoint> Spawns = new List<SpawnPoint>();
        public static readonly string[] DungeonNames = WorldContent.Dungeons.Select(d => d.name).ToArray();
        /// <summary>
        /// Each entry shares its index with DungeonNames because both come from the same
        /// WorldContent.Dungeons sequence; the 2D entrance's y becomes world z, and the height is
        /// sampled at that spot.
        /// </summary>
        public static readonly Vector3[] Entrances = WorldContent.Dungeons.Select(d =>
        {
            Vector2 p = WorldContent.Entrance(d.id); return new Vector3(p.x, Height(p.x, p.y), p.y);
        }).ToArray();
        public static readonly Vector2[] RoadNodes = WorldContent.Road(0);
        /// <summary>
        /// zone holds the id of the dungeon the point was made for, as BuildDungeon passes d.id.
        /// </summary>
        public struct SpawnPoint
        {
            public Vector3 position;
            public int species;
            public int level;
            public int zone;
        }
        public bool Built { get; private set; }
        public static Vector3 Refuge => WorldContent.Refuge(0);
        /// <summary>
        /// Any zone without a dungeon definition, such as an outdoor zone, falls back to the refuge
        /// position.
        /// </summary>
        public static Vector3 DungeonStart(int zone) { var d = WorldContent.Dungeon(zone); return d == null ? Refuge : d.Start; }
        /// <summary>
        /// Keeps a point 0.6 inside the layout's rectangle, whose y axis is world z, and between
        /// heights 0 and 30 (zone 7 allows down to -40); for xMin 0, p.x = -5 becomes 0.6. A zone
        /// with no dungeon returns the refuge instead of clamping.
        /// </summary>
        public static Vector3 ClampDungeon(Vector3 p, int zone)
        {
            if (WorldContent.Dungeon(zone) == null) return Refuge;
            Rect bounds = DungeonLayout.Get(zone).WorldBounds;
            return new Vector3(Mathf.Clamp(p.x, bounds.xMin + .6f, bounds.xMax - .6f), Mathf.Clamp(p.y, zone == 7 ? -40f : 0f, 30f), Mathf.Clamp(p.z, bounds.yMin + .6f, bounds.yMax - .6f));
        }
        /// <summary>
        /// rank above zero selects the large agent type made in BuildNavigation; otherwise it uses
        /// the agent type at settings index 0. areaMask -1 allows every area. largeAgent stays -1
        /// until navigation is built.
        /// </summary>
        public UnityEngine.AI.NavMeshQueryFilter NavigationFilter(int rank) => new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = rank > 0 ? largeAgent : UnityEngine.AI.NavMesh.GetSettingsByIndex(0).agentTypeID, areaMask = -1 };
        /// <summary>
        /// Projects p onto segment ab, clamps the fraction to 0..1 and measures to that point; the
        /// 0.01 floor avoids dividing by zero when a equals b. With a=(0,0), b=(10,0), p=(15,3):
        /// dot 150 / 100 = 1.5, clamped to 1, so the result is the distance to (10,0), about 5.83.
        /// </summary>
        public static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            return Vector2.Distance(p, a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(.01f, ab.sqrMagnitude)));
        }
        /// <summary>
        /// Finds the region containing the world point, converts the point to that region's local
        /// frame and asks WorldContent for the road distance there.
        /// </summary>
        public static float RoadDistance(float x, float z) { var r = WorldContent.Region(WorldContent.RegionAt(new Vector3(x, 0, z))); return WorldContent.RoadDistance(r.id, r.Local(new Vector3(x, 0, z))); }
        public static float Height(float x, float z) => WorldContent.GroundHeight(x, z);
        /// <summary>
        /// The modified index-0 settings keep their agentTypeID, so meshes built with them match
        /// the filter NavigationFilter gives rank 0.
        /// </summary>
        void BuildNavigation()
        {
            var agent = UnityEngine.AI.NavMesh.GetSettingsByIndex(0);
            agent.agentRadius = .5f; agent.agentHeight = 1.6f; agent.agentClimb = .4f; agent.agentSlope = 50; agent.overrideVoxelSize = true; agent.voxelSize = .4f;
            // CreateSettings registers a new agent type; its id is stored so NavigationFilter can
            // target it and OnDestroy can remove it.
            var largeSettings = UnityEngine.AI.NavMesh.CreateSettings();
            largeAgent = largeSettings.agentTypeID;
            largeSettings.agentRadius = 1.65f; largeSettings.agentHeight = 19.5f; largeSettings.agentClimb = .4f; largeSettings.agentSlope = 50; largeSettings.overrideVoxelSize = true; largeSettings.voxelSize = .5f;
            // Each region and each dungeon gets its own bake, inside a box that spans the zone's
            // map rectangle and heights -10 to 90.
            foreach (int zone in WorldContent.Regions.Select(r => r.id).Concat(WorldContent.Dungeons.Select(d => d.id)))
            {
                Rect b = WorldMap.ZoneBounds(zone);
                var bounds = new Bounds(new Vector3(b.center.x, 40, b.center.y), new Vector3(b.width, 100, b.height));
                var sources = new List<UnityEngine.AI.NavMeshBuildSource>();
                // Only physics colliders on the Default layer inside the box count as sources.
                UnityEngine.AI.NavMeshBuilder.CollectSources(bounds, LayerMask.GetMask("Default"), UnityEngine.AI.NavMeshCollectGeometry.PhysicsColliders, 0, new List<UnityEngine.AI.NavMeshBuildMarkup>(), sources);
                // Adds the zone's terrain as a source only when it has one and collection found no
                // terrain source, so the terrain is not baked twice.
                if (groundColliders.TryGetValue(zone, out var terrain) && !sources.Exists(source => source.shape == UnityEngine.AI.NavMeshBuildSourceShape.Terrain))
                    sources.Add(new UnityEngine.AI.NavMeshBuildSource { shape = UnityEngine.AI.NavMeshBuildSourceShape.Terrain, sourceObject = terrain.terrainData, transform = terrain.transform.localToWorldMatrix, size = terrain.terrainData.size, area = 0 });
                // Two meshes are baked from the same sources, one for each agent size; a null
                // result is skipped, so the instance count can be below twice the zone count.
                var data = UnityEngine.AI.NavMeshBuilder.BuildNavMeshData(agent, sources, bounds, Vector3.zero, Quaternion.identity);
                if (data != null) navigation.Add(UnityEngine.AI.NavMesh.AddNavMeshData(data));
                var largeData = UnityEngine.AI.NavMeshBuilder.BuildNavMeshData(largeSettings, sources, bounds, Vector3.zero, Quaternion.identity);
                if (largeData != null) navigation.Add(UnityEngine.AI.NavMesh.AddNavMeshData(largeData));
            }
            Debug.Log("Navigation ready: 22 zones, " + navigation.Count + " navigation meshes");
        }
        /// <summary>
        /// Releases the rain sky and clouds, removes navigation instances that are still valid,
        /// removes the large agent only if one was created (-1 means none) and destroys the meshes
        /// built here.
        /// </summary>
        void OnDestroy()
        {
            ReleaseRainSky();
            foreach (var data in navigation) if (data.valid) data.Remove();
            if (largeAgent >= 0) UnityEngine.AI.NavMesh.RemoveSettings(largeAgent);
            foreach (var mesh in worldMeshes) if (mesh != null) Destroy(mesh);
        }
        /// <summary>
        /// sectors, sectorCenters and sectorZones are parallel: Sector appends to all three, and
        /// index i in one refers to index i in the others.
        /// </summary>
        readonly List<GameObject> sectors = new List<GameObject>();
        readonly List<Vector3> sectorCenters = new List<Vector3>();
        readonly List<int> sectorZones = new List<int>();
        /// <summary>
        /// Meshes created by BuildFloorMesh, kept so OnDestroy can destroy them.
        /// </summary>
        readonly List<Mesh> worldMeshes = new List<Mesh>();
        /// <summary>
        /// Eased toward 1 or 0 in LateUpdate and passed on as the rain blend.
        /// </summary>
        float rainIntensity;
        /// <summary>
        /// originalSky is the scene skybox from before rain; rainSky is the clone that is installed
        /// and blended.
        /// </summary>
        Material originalSky, rainSky;
        GameObject clouds;
        Material cloudMaterial;
        public GameCatalog catalog;
        public DimensionalArena dimension;
        /// <summary>
        /// Filled by platform index 0 to 7 while dungeon 7 is built.
        /// </summary>
        public readonly GameObject[] dimensionalPlatforms = new GameObject[8];
        public readonly List<MerchantNPC> merchants = new List<MerchantNPC>();
        /// <summary>
        /// Keyed by zone; drawHeightmap is switched per zone during map capture and by outdoor
        /// state in Update.
        /// </summary>
        readonly Dictionary<int, Terrain> terrains = new Dictionary<int, Terrain>();
        readonly Dictionary<int, TerrainCollider> groundColliders = new Dictionary<int, TerrainCollider>();
        readonly List<UnityEngine.AI.NavMeshDataInstance> navigation = new List<UnityEngine.AI.NavMeshDataInstance>();
        GameObject collisionRoot;
        int largeAgent = -1;
        /// <summary>
        /// While set, Update and LateUpdate do nothing, so the capture's sector and light setup is
        /// left alone.
        /// </summary>
        bool mapCapture;
        Light sun, dungeonFill;
        /// <summary>
        /// When set, only colliders, spawn points and navigation are produced; prefabs, lights,
        /// landmarks, merchants and batching are skipped.
        /// </summary>
        bool dedicated;
        /// <summary>
        /// Unscaled time at which Update next re-evaluates sector visibility.
        /// </summary>
        float nextVisibility;
        /// <summary>
        /// Reuses the root's DungeonPrefabRenderer or adds one, and sets its region on every call;
        /// returning null when dedicated tells callers to skip visual pieces.
        /// </summary>
        DungeonPrefabRenderer Masonry(Transform root, int region)
        {
            if (dedicated) return null;
            var renderer = root.GetComponent<DungeonPrefabRenderer>();
            if (renderer == null) renderer = root.gameObject.AddComponent<DungeonPrefabRenderer>();
            renderer.region = region;
            return renderer;
        }
        void DungeonFloorPieces(DungeonDefinition d, IEnumerable<Vector2Int> cells, Transform root, float height, bool ceiling)
        {
            var renderer = Masonry(root, d.region);
            if (renderer == null) return;
            // Style parity picks the tile set: even styles use Ground_05 and Ground_11, odd styles
            // Ground_06 and Ground_12.
            var basic = catalog.DungeonPiece(d.style % 2 == 0 ? "Ground_05" : "Ground_06");
            var expansion = catalog.DungeonPiece(d.style % 2 == 0 ? "Ground_11" : "Ground_12");
            foreach (Vector2Int cell in cells)
            {
                // A cell gets the expansion tile when its hash is divisible by 13, and ceilings
                // never do; cell (1,0) in dungeon 4 gives 21 % 13 = 8, a basic tile. Abs keeps
                // negative cells in range.
                bool feature = !ceiling && Mathf.Abs(cell.x * 17 + cell.y * 31 + d.id) % 13 == 0;
                // Ceiling tiles are flipped 180 degrees about x to face down; floor tiles turn 0,
                // 90, 180 or 270 degrees by (x+y)&3, which stays 0..3 even for negative cells.
                var rotation = ceiling ? Quaternion.Euler(180, 0, 0) : Quaternion.Euler(0, ((cell.x + cell.y) & 3) * 90, 0);
                renderer.Add(feature ? expansion : basic, d.Point(new Vector2(cell.x * DungeonLayout.CellSize, cell.y * DungeonLayout.CellSize), height), rotation, Vector3.one);
            }
        }
        /// <summary>
        /// The collider is made before the dedicated check, so walls block movement on a dedicated
        /// build too; it is 0.7 thick and 0.35 longer than the edge so the ends overlap at corners.
        /// </summary>
        void DungeonWallPieces(DungeonDefinition d, DungeonLayout.Wall edge, float height, Transform root)
        {
            Vector3 middle = d.Point(edge.center, height * .5f);
            var collider = new GameObject("Mampostería · colisión"); collider.transform.SetParent(collisionRoot.transform); collider.transform.position = middle;
            collider.AddComponent<BoxCollider>().size = edge.horizontal ? new Vector3(edge.length + .35f, height, .7f) : new Vector3(.7f, height, edge.length + .35f);
            var renderer = Masonry(root, d.region);
            if (renderer == null) return;
            // Splits the edge into pieces of at most 8 units; a 20-unit edge gives 3 pieces of
            // 6.67, centred at -6.67, 0 and 6.67 from the middle, each scaled (6.67+0.045)/4 along
            // its length.
            int pieces = Mathf.CeilToInt(edge.length / 8f);
            float step = edge.length / pieces;
            Vector3 axis = edge.horizontal ? Vector3.right : Vector3.forward;
            var rotation = Quaternion.Euler(0, edge.horizontal ? 0 : 90, 0);
            // Stacks courses every 8 units; at height 28 they start at 0, 8, 16 and 24, and the
            // last is scaled to min(8, 4)/4 = 1.
            for (float y = 0; y < height; y += 8)
            {
                for (int i = 0; i < pieces; i++)
                {
                    // The bottom course depends on style parity, the course that reaches the top
                    // uses Wall_06 and middle courses depend on style % 3; the y == 0 test comes
                    // first, so a wall of 8 or less has only a bottom course.
                    string asset = y == 0 ? d.style % 2 == 0 ? "Wall_04" : "Wall_06" : y + 8 >= height ? "Wall_06" : d.style % 3 == 0 ? "Wall_22" : "Wall_01";
                    renderer.Add(catalog.DungeonPiece(asset), d.Point(edge.center, y) + axis * ((i + .5f) * step - edge.length * .5f), rotation,
                        new Vector3((step + .045f) / 4f, Mathf.Min(8, height - y) / 4f, 1.35f));
                }
            }
        }
        /// <summary>
        /// Four pillar colliders sit at x ±10, z ±9 around the room centre and are always built;
        /// columns and torches need a renderer, which Masonry withholds when dedicated.
        /// </summary>
        void DungeonRoomArchitecture(DungeonDefinition d, int room, Transform root, float height)
        {
            var renderer = Masonry(root, d.region); Vector3 center = d.Point(d.rooms[room], 0);
            for (int c = 0; c < 4; c++)
            {
                Vector3 position = center + new Vector3(c % 2 == 0 ? -10 : 10, 0, c < 2 ? -9 : 9);
                var pillar = new GameObject("Columna del pack · colisión"); pillar.transform.SetParent(collisionRoot.transform);
                pillar.transform.position = position + Vector3.up * (height * .5f); pillar.AddComponent<BoxCollider>().size = new Vector3(1.45f, height, 1.45f);
                if (renderer != null)
                {
                    renderer.Add(catalog.DungeonPiece(d.style % 3 == 0 ? "Column_03" : d.style % 3 == 1 ? "Column_05" : "Column_01"), position, Quaternion.identity, new Vector3(1.8f, height / 4f, 1.8f));
                    if (catalog.dungeonTorch != null)
                    {
                        // The torch sits 1.1 units toward the room centre and 3 up; Atan2(x, z)
                        // gives the yaw that turns it to face the centre in Unity's +z-forward
                        // convention.
                        Vector3 inward = (center - position).normalized; var torch = Visual(catalog.dungeonTorch, root, position + inward * 1.1f + Vector3.up * 3, 2.4f, Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg);
                        if (torch != null)
                        {
                            // Keeps a light the prefab already carries and only adds one when it
                            // is missing, then overwrites its settings.
                            var light = torch.GetComponent<Light>(); if (light == null) light = torch.AddComponent<Light>();
                            light.type = LightType.Point; light.range = 24; light.intensity = 1.4f;
                            light.color = d.region == WorldContent.Karakoram ? new Color(.48f, .8f, 1f) : new Color(1f, .68f, .32f); light.shadows = LightShadows.None;
                        }
                    }
                }
            }
            // Odd rooms after the first (1, 3, 5, ...) get an archway 8 units back toward the
            // previous room, facing along the direction from that room.
            if (renderer != null && room > 0 && room % 2 == 1)
            {
                Vector2 direction = (d.rooms[room] - d.rooms[room - 1]).normalized;
                Vector3 archway = center - new Vector3(direction.x, 0, direction.y) * 8f;
                renderer.Add(catalog.DungeonPiece(d.style % 2 == 0 ? "Wall_11" : "Wall_12"), archway, Quaternion.LookRotation(new Vector3(direction.x, 0, direction.y)), new Vector3(7, 6.8f, 2));
            }
        }
        /// <summary>
        /// Order of construction: sector, floor, optional ceiling, walls, then per room its
        /// architecture, scenery, light and spawns, then the start landmark and the boss chamber,
        /// with static batching last.
        /// </summary>
        void BuildDungeon(DungeonDefinition d)
        {
            DungeonLayout dungeon = DungeonLayout.Get(d.id);
            GameObject sector = Sector(d.name, d.Start, d.id);
            RegionAssets assets = catalog.Region(d.region);
            // Region materials are used when the region defines them; otherwise the catalog
            // defaults apply.
            Material floor = assets?.floor ?? catalog.floorMaterial, wall = assets?.wall ?? catalog.wallMaterial;
            // Styles with style % 3 == 1 have no ceiling and 12-unit walls; the others get a
            // ceiling and 28-unit walls.
            bool ceiling = d.style % 3 != 1;
            float height = ceiling ? 28 : 12;
            // Dungeon 7's floor is split by PlatformIndex into one mesh per group, each with its
            // collider under its own root, so toggling or moving a platform root carries its
            // collision; static batching is also skipped for this dungeon at the end.
            if (d.id == 7)
            {
                foreach (var platform in dungeon.cells.GroupBy(cell => PlatformIndex(d, cell)))
                {
                    var root = new GameObject(platform.Key < 0 ? "Suelo firme" : "Plataforma dimensional " + platform.Key);
                    root.transform.SetParent(sector.transform);
                    if (platform.Key >= 0) dimensionalPlatforms[platform.Key] = root;
                    BuildFloorMesh(d, platform, root.transform, floor, 0, false, true);
                }
            }
            else BuildFloorMesh(d, dungeon.cells, sector.transform, floor, 0, false);
            if (ceiling) BuildFloorMesh(d, dungeon.cells, sector.transform, wall, height, true);
            foreach (var w in dungeon.Walls()) DungeonWallPieces(d, w, height, sector.transform);
            // Seeded by dungeon id, so the same dungeon picks the same scenery on every build; id
            // 2 gives seed 16055.
            var scenery = new System.Random(15829 + d.id * 113);
            for (int r = 0; r < d.rooms.Length; r++)
            {
                Vector3 roomCenter = d.Point(d.rooms[r], 0);
                DungeonRoomArchitecture(d, r, sector.transform, height);
                // Four scenery pillars when (style + r) % 3 == 0, otherwise two; with two, only v
                // = 0 and 1 are placed, both on the -z side at x ±9.
                int pillars = (d.style + r) % 3 == 0 ? 4 : 2;
                for (int v = 0; v < pillars; v++)
                {
                    Vector3 local = new Vector3(v % 2 == 0 ? -9 : 9, 0, v < 2 ? -8 : 8);
                    Vector3 pillar = roomCenter + local;
                    // Karakoram rooms use the region's rocks at 0.35 scale; others use catalog
                    // dungeon props at 1.4, 1.75 or 2.1 by style % 3. Pick yields null for a
                    // missing or empty list, which Visual skips.
                    Visual(Pick(d.region == WorldContent.Karakoram ? assets?.rocks : catalog.dungeon, scenery), sector.transform, pillar, d.region == WorldContent.Karakoram ? .35f : 1.4f + d.style % 3 * .35f, v * 90);
                }
                if (!dedicated)
                {
                    var lightObject = new GameObject("Luz de cámara"); lightObject.transform.SetParent(sector.transform);
                    lightObject.transform.position = roomCenter + Vector3.up * 8;
                    var roomLight = lightObject.AddComponent<Light>();
                    roomLight.type = LightType.Point; roomLight.range = 38; roomLight.intensity = 1.5f;
                    roomLight.color = d.region == WorldContent.Karakoram ? new Color(.4f, .75f, 1) : d.region == WorldContent.Taklamakan ? new Color(1, .63f, .3f) : ChamberColors[d.style % ChamberColors.Length];
                    roomLight.shadows = LightShadows.None;
                }
                // Room 0 gets architecture and a light but no spawns.
                if (r == 0) continue;
                for (int s = 0; s < 5; s++)
                {
                    // Species cycle through the list; with four species and style 1, room 2 gives
                    // indices 3, 0, 1, 2, 3 for s = 0..4.
                    int species = d.species[(r * 3 + s + d.style) % d.species.Length];
                    // Valley dungeons add the room index and clamp to 5..89; other dungeons spread
                    // +10 from the first room to the last, so six rooms at level 20 give 22, 24,
                    // 26, 28, 30 for rooms 1 to 5. Max(1, ...) guards the division for a
                    // single-room layout.
                    int level = d.region == WorldContent.Valley ? Mathf.Clamp(d.level + r, 5, 89) : d.level + Mathf.RoundToInt(10f * r / Mathf.Max(1, d.rooms.Length - 1));
                    // The five offsets are (-5,-5), (5,-5), (-5,5), (5,5) and (-5,0), raised 0.1
                    // above the floor.
                    var local = new Vector3(s % 2 == 0 ? -5 : 5, .1f, s < 2 ? -5 : s < 4 ? 5 : 0);
                    AddSpawn(roomCenter + local, species, level, d.id);
                }
            }
            Landmark(sector.transform, d.Start, "REGRESAR A " + WorldContent.Name(d.region).ToUpperInvariant(), new Color(.35f, 1, .8f));
            BuildBossChamber(d, sector.transform);
            if (!dedicated && d.id != 7) StaticBatchingUtility.Combine(sector);
        }
        /// <summary>
        /// Cells within 18 of the chamber centre or beyond chamberRadius - 3 are solid ground (-1);
        /// the rest fall into eight 45-degree slices, so local (30,30) at 45 degrees is platform 1
        /// and (-30,0) at 180 degrees is platform 4. The clamp keeps the result inside the
        /// eight-slot array.
        /// </summary>
        static int PlatformIndex(DungeonDefinition d, Vector2Int cell)
        {
            Vector2 local = new Vector2(cell.x * DungeonLayout.CellSize, cell.y * DungeonLayout.CellSize) - d.chamber;
            if (local.magnitude < 18 || local.magnitude > d.chamberRadius - 3) return -1;
            float angle = Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg; if (angle < 0) angle += 360;
            return Mathf.Clamp((int)(angle / 45), 0, 7);
        }
        /// <summary>
        /// Each cell becomes a 4x4 quad centred on cell * CellSize in the dungeon's local frame;
        /// the quads tile without gaps only when CellSize is 4. The mesh only feeds a MeshCollider,
        /// and what is seen comes from DungeonFloorPieces.
        /// </summary>
        void BuildFloorMesh(DungeonDefinition d, IEnumerable<Vector2Int> source, Transform root, Material material, float height, bool ceiling, bool localCollider = false)
        {
            Vector2Int[] cells = source.ToArray();
            Vector3[] vertices = new Vector3[cells.Length * 4];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[cells.Length * 6];
            for (int i = 0; i < cells.Length; i++)
            {
                float x = cells[i].x * DungeonLayout.CellSize, z = cells[i].y * DungeonLayout.CellSize; int v = i * 4, t = i * 6;
                vertices[v] = new Vector3(x - 2, height, z - 2);
                vertices[v + 1] = new Vector3(x - 2, height, z + 2);
                vertices[v + 2] = new Vector3(x + 2, height, z + 2);
                vertices[v + 3] = new Vector3(x + 2, height, z - 2);
                // UVs come from local x and z divided by 8, so the texture repeats every 8 units
                // whatever the cell size.
                for (int u = 0; u < 4; u++) uvs[v + u] = new Vector2(vertices[v + u].x, vertices[v + u].z) / 8;
                // Floors wind v, v+1, v+2 clockwise seen from above, so they face up; ceilings
                // reverse the order to face down, which also flips the normals from
                // RecalculateNormals.
                triangles[t] = v; triangles[t + 1] = v + (ceiling ? 2 : 1); triangles[t + 2] = v + (ceiling ? 1 : 2);
                triangles[t + 3] = v; triangles[t + 4] = v + (ceiling ? 3 : 2); triangles[t + 5] = v + (ceiling ? 2 : 3);
            }
            // 32-bit indices allow more than 65535 vertices, that is more than 16383 cells.
            var mesh = new Mesh { name = d.name + (ceiling ? " · bóveda" : " · suelo"), indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            worldMeshes.Add(mesh);
            // The vertices are local, so the collider object is placed at d.Origin; platform
            // colliders go under the platform root, all others under the shared collisionRoot.
            var collider = new GameObject(mesh.name + " collision"); collider.transform.SetParent(localCollider ? root : collisionRoot.transform); collider.transform.position = d.Origin;
            collider.AddComponent<MeshCollider>().sharedMesh = mesh;
            if (dedicated) return;
            DungeonFloorPieces(d, cells, root, height, ceiling);
        }
        /// <summary>
        /// Two rings at 0.55 and 0.92 of the chamber radius use 129 points at steps of pi/64, so
        /// the last point returns to the first and closes the loop. Twelve props stand at 30-degree
        /// steps, 6 inside the radius; i = 9 lies at 270 degrees, on the -z side where the
        /// sanctuary landmark stands, so that slot is left open.
        /// </summary>
        void BuildBossChamber(DungeonDefinition d, Transform root)
        {
            Vector3 center = d.Center; Color color = ChamberColors[d.style % ChamberColors.Length];
            if (!dedicated)
            {
                for (int r = 0; r < 2; r++)
                {
                    var circleObject = new GameObject("Círculo del santuario"); circleObject.transform.SetParent(root);
                    var circle = circleObject.AddComponent<LineRenderer>(); circle.sharedMaterial = catalog.effectMaterial;
                    circle.positionCount = 129; circle.startWidth = circle.endWidth = .12f; circle.startColor = circle.endColor = color * .7f;
                    circle.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    float radius = d.chamberRadius * (r == 0 ? .55f : .92f);
                    for (int p = 0; p < 129; p++)
                    {
                        float angle = p * Mathf.PI / 64;
                        circle.SetPosition(p, center + new Vector3(Mathf.Cos(angle) * radius, .035f, Mathf.Sin(angle) * radius));
                    }
                }
                var lightObject = new GameObject("Luz del santuario"); lightObject.transform.SetParent(root); lightObject.transform.position = center + Vector3.up * 16;
                var sanctuaryLight = lightObject.AddComponent<Light>(); sanctuaryLight.type = LightType.Point; sanctuaryLight.range = d.chamberRadius * 1.7f; sanctuaryLight.intensity = 3.2f;
                sanctuaryLight.color = Color.Lerp(color, Color.white, .65f); sanctuaryLight.shadows = LightShadows.None;
            }
            // Boss dungeons other than 7 take the boss species from BossContent.Definitions[d.id -
            // 1], which assumes that table is ordered by dungeon id from 1.
            string name = d.boss ? d.id == 7 ? "SANTUARIO DE ARCEUS" : "SANTUARIO DE " + Rules.Name(BossContent.Definitions[d.id - 1].species).ToUpperInvariant() : "SANTUARIO SILENCIOSO";
            Landmark(root, center + new Vector3(0, 0, -d.chamberRadius - 6), name, color);
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI / 6; Vector3 piece = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (d.chamberRadius - 6);
                if (i == 9) continue;
                // i % catalog.dungeon.Length needs a non-empty dungeon prop array, or the modulo
                // throws.
                Visual(catalog.dungeon[i % catalog.dungeon.Length], root, piece, 2 + d.style % 3 * .4f, -angle * Mathf.Rad2Deg);
            }
        }
        /// <summary>
        /// The first call with a skybox clones it and installs the clone; each call then blends the
        /// clone's properties from the original's values toward the rainy ones, so intensity 0
        /// restores the original look. The cloud sphere is made once, the first time intensity is
        /// above zero and the shader loads.
        /// </summary>
        void UpdateRainSky(float intensity)
        {
            if (rainSky == null && RenderSettings.skybox != null)
            {
                originalSky = RenderSettings.skybox; rainSky = new Material(originalSky) { name = "Cielo del valle · clima" }; RenderSettings.skybox = rainSky;
            }
            if (rainSky == null) return;
            SetSkyColor("_SkyTint", new Color(.45f, .47f, .5f), intensity); SetSkyColor("_GroundColor", new Color(.34f, .36f, .39f), intensity);
            SetSkyFloat("_Exposure", .55f, intensity); SetSkyFloat("_AtmosphereThickness", 1, intensity); SetSkyFloat("_SunSize", 0, intensity);
            if (clouds == null && intensity > 0)
            {
                var shader = Resources.Load<Shader>("ChroniclesRainClouds");
                if (shader != null)
                {
                    clouds = GameObject.CreatePrimitive(PrimitiveType.Sphere); clouds.name = "Nubes de lluvia"; clouds.transform.SetParent(transform);
                    // Destroy takes effect at the end of the frame, so the collider is disabled
                    // first to stop it acting until then.
                    Collider sphereCollider = clouds.GetComponent<Collider>(); sphereCollider.enabled = false; Destroy(sphereCollider);
                    cloudMaterial = new Material(shader);
                    Renderer r = clouds.GetComponent<Renderer>(); r.sharedMaterial = cloudMaterial; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                }
            }
            if (clouds != null)
            {
                clouds.SetActive(intensity > 0);
                // The sphere follows the camera and is sized at 1.8 times the far clip distance,
                // and its opacity tracks the rain intensity.
                if (Camera.main != null) { clouds.transform.position = Camera.main.transform.position; clouds.transform.localScale = Vector3.one * (Camera.main.farClipPlane * 1.8f); }
                cloudMaterial.SetFloat("_Opacity", intensity);
            }
        }
        /// <summary>
        /// Reads from the untouched original each time, so repeated calls do not compound;
        /// properties the shader lacks are skipped.
        /// </summary>
        void SetSkyColor(string key, Color rainy, float blend) { if (rainSky.HasProperty(key)) rainSky.SetColor(key, Color.Lerp(originalSky.GetColor(key), rainy, blend)); }
        void SetSkyFloat(string key, float rainy, float blend) { if (rainSky.HasProperty(key)) rainSky.SetFloat(key, Mathf.Lerp(originalSky.GetFloat(key), rainy, blend)); }
        /// <summary>
        /// Puts the original skybox back only if the rain clone is still the active one, then
        /// destroys the clone.
        /// </summary>
        void ReleaseRainSky()
        {
            if (cloudMaterial != null) Destroy(cloudMaterial);
            if (clouds != null) Destroy(clouds);
            if (rainSky == null) return;
            if (RenderSettings.skybox == rainSky) RenderSettings.skybox = originalSky;
            Destroy(rainSky);
        }
        static GameObject Pick(GameObject[] assets, System.Random random)
        {
            return assets == null || assets.Length == 0 ? null : assets[random.Next(assets.Length)];
        }
        void BuildRegionTunnels()
        {
            Tunnel(new Vector3(500, 2, 1050), false, "PASO A KARAKORAM");
            Tunnel(new Vector3(1050, 2, 500), true, "PASO A TAKLAMAKAN");
        }
        void Tunnel(Vector3 center, bool east, string title)
        {
            // When east is true the pass runs along x and its width lies along z; otherwise the
            // axes swap.
            var s = Sector(title, center, 0); Vector3 along = east ? Vector3.right : Vector3.forward, across = east ? Vector3.forward : Vector3.right;
            Box("Suelo del paso", center - Vector3.up * .22f, east ? new Vector3(160, .5f, 36) : new Vector3(36, .5f, 160), catalog.pathMaterial, s.transform);
            Box("Bóveda del paso", center + Vector3.up * 27, east ? new Vector3(160, 3, 40) : new Vector3(40, 3, 160), catalog.wallMaterial, s.transform);
            // Two 26-unit walls sit 19 units either side of the centre line, just inside the
            // 40-unit vault and outside the 36-unit floor.
            for (int side = -1; side <= 1; side += 2) Box("Pared del paso", center + across * side * 19 + Vector3.up * 13, east ? new Vector3(160, 26, 2) : new Vector3(2, 26, 160), catalog.wallMaterial, s.transform);
            for (int i = -2; i <= 2; i++)
            {
                // Props go at five stations 28 apart, from -56 to 56 along the pass, 17 units out
                // on each side.
                Vector3 p = center + along * i * 28;
                for (int side = -1; side <= 1; side += 2) Visual(catalog.dungeonWall, s.transform, p + across * side * 17, 2, east ? 0 : 90);
            }
            Landmark(s.transform, center - along * 74, title, new Color(.55f, .85f, 1));
            if (!dedicated)
            {
                int merchant = east ? (int)MerchantKind.GymMountain : (int)MerchantKind.GymDowntown;
                var slowbro = new GameObject("Slowbro · " + title).AddComponent<MerchantNPC>(); slowbro.transform.SetParent(s.transform);
                // The merchant's position comes from Economy.MerchantPosition rather than from the
                // tunnel centre; only the facing depends on the pass direction.
                slowbro.transform.SetPositionAndRotation(Economy.MerchantPosition(merchant), Quaternion.Euler(0, east ? -90 : 180, 0)); slowbro.Initialize(merchant, catalog.slowbro); merchants.Add(slowbro);
            }
        }
        /// <summary>
        /// Tunnel sectors are registered with zone 0.
        /// </summary>
        GameObject Sector(string name, Vector3 center, int zone) { var o = new GameObject(name); o.transform.SetParent(transform); sectors.Add(o); sectorCenters.Add(center); sectorZones.Add(zone); return o; }
        /// <summary>
        /// Colliders in instantiated prefabs are disabled, leaving collision to the objects built
        /// under collisionRoot; particle renderers stop casting shadows.
        /// </summary>
        GameObject Visual(GameObject prefab, Transform parent, Vector3 pos, float scale = 1, float yaw = 0)
        {
            if (dedicated || prefab == null) return null;
            var o = Instantiate(prefab, pos, Quaternion.Euler(0, yaw, 0), parent);
            o.transform.localScale *= scale;
            foreach (var c in o.GetComponentsInChildren<Collider>()) c.enabled = false;
            foreach (var r in o.GetComponentsInChildren<Renderer>())
            {
                r.receiveShadows = true;
                if (r is ParticleSystemRenderer) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return o;
        }
        /// <summary>
        /// A solid box gets its BoxCollider under collisionRoot even when dedicated; the visible
        /// cube loses its own primitive collider so the box is not collided twice.
        /// </summary>
        GameObject Box(string name, Vector3 pos, Vector3 size, Material material, Transform parent, bool solid = true)
        {
            if (solid)
            {
                var c = new GameObject(name + " collision"); c.transform.SetParent(collisionRoot.transform); c.transform.position = pos; c.AddComponent<BoxCollider>().size = size;
            }
            if (dedicated) return null;
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name; o.transform.SetParent(parent); o.transform.position = pos; o.transform.localScale = size;
            Destroy(o.GetComponent<Collider>()); o.GetComponent<Renderer>().sharedMaterial = material; return o;
        }
        void Outdoor(RegionDefinition region)
        {
            BuildRegion(region);
        }
        void Landmark(Transform root, Vector3 p, string name, Color color)
        {
            if (dedicated) return;
            var ringObject = new GameObject(name); ringObject.transform.SetParent(root); ringObject.transform.position = p + Vector3.up * .15f;
            var ring = ringObject.AddComponent<LineRenderer>(); ring.sharedMaterial = catalog.effectMaterial; ring.startColor = ring.endColor = color;
            ring.startWidth = ring.endWidth = .16f; ring.positionCount = 49;
            // A 3-unit ring of 49 points at steps of pi/24 closes on its first point; the name
            // floats 5 units above and turns to the camera through WorldBillboard.
            for (int i = 0; i < 49; ++i) { float a = i * Mathf.PI / 24; ring.SetPosition(i, p + new Vector3(Mathf.Sin(a) * 3, .18f, Mathf.Cos(a) * 3)); }
            var title = new GameObject("Nombre"); title.transform.SetParent(root); title.transform.position = p + Vector3.up * 5;
            var text = title.AddComponent<TextMesh>(); text.text = name; text.fontSize = 40; text.characterSize = .065f; text.anchor = TextAnchor.MiddleCenter; text.color = color;
            title.AddComponent<WorldBillboard>();
        }
        /// <summary>
        /// Returns the layout's own cell set, so changes made by a caller affect the layout.
        /// </summary>
        public static HashSet<Vector2Int> DungeonFloorCells(int zone = 1) => DungeonLayout.Get(zone).cells;
        void Dungeon(int zone) => BuildDungeon(WorldContent.Dungeon(zone));
        static void AddSpawn(Vector3 pos, int species, int level, int zone) { Spawns.Add(new SpawnPoint { position = pos, species = species, level = level, zone = zone }); }
        /// <summary>
        /// Enabling shows only the sectors and terrain of the chosen zone and switches sun or fill
        /// light by outdoor state. Disabling leaves objects as they are but sets nextVisibility to
        /// 0 so the next Update redoes the culling.
        /// </summary>
        public void SetMapCapture(bool enabled, int zone = 0)
        {
            mapCapture = enabled; nextVisibility = 0;
            if (!enabled) return;
            for (int i = 0; i < sectors.Count; i++) sectors[i].SetActive(sectorZones[i] == zone);
            foreach (var loaded in terrains) loaded.Value.drawHeightmap = loaded.Key == zone;
            bool outdoor = WorldContent.IsOutdoor(zone);
            if (sun != null) sun.enabled = outdoor;
            if (dungeonFill != null) dungeonFill.enabled = !outdoor;
        }
        /// <summary>
        /// Runs every 0.4 seconds of unscaled time; with no player it uses zone 0 at the refuge.
        /// Outdoors every outdoor sector within view distance + 100 on the ground plane stays
        /// active (180 gives 280); indoors only sectors of the current zone stay active, at any
        /// distance.
        /// </summary>
        void Update()
        {
            if (dedicated || mapCapture || !Built || Time.unscaledTime < nextVisibility) return;
            nextVisibility = Time.unscaledTime + .4f;
            var player = GameApp.Instance?.client?.Player;
            int current = player == null ? 0 : player.State.Value.zone;
            Vector3 center = player == null ? Refuge : player.transform.position;
            bool outdoor = WorldContent.IsOutdoor(current);
            float distance = GameApp.Instance?.rules.viewDistance ?? 180f;
            for (int i = 0; i < sectors.Count; i++)
            {
                bool near = (outdoor ? WorldContent.IsOutdoor(sectorZones[i]) : sectorZones[i] == current)
                    && (!outdoor || Vector2.Distance(new Vector2(center.x, center.z), new Vector2(sectorCenters[i].x, sectorCenters[i].z)) < distance + 100);
                if (sectors[i].activeSelf != near) sectors[i].SetActive(near);
            }
            foreach (var loaded in terrains) loaded.Value.drawHeightmap = outdoor;
        }
        void LateUpdate()
        {
            if (dedicated || mapCapture || !Built) return;
            var app = GameApp.Instance; var player = app?.client?.Player;
            int zone = player == null ? 0 : player.State.Value.zone;
            // Rain is only ever checked for the Valley.
            bool raining = player != null && zone == WorldContent.Valley && WeatherState.IsActive(app.client.weather, zone, Rules.Now);
            // Moves 0.2 per second, so a full fade takes 5 seconds; outside the Valley the value
            // drops to 0 at once.
            rainIntensity = zone == WorldContent.Valley ? Mathf.MoveTowards(rainIntensity, raining ? 1 : 0, Time.unscaledDeltaTime * .2f) : 0;
            ApplyAtmosphere(zone, rainIntensity);
        }
        /// <summary>
        /// Sets the outdoor or indoor base values, then lerps them toward the rain targets; rain is
        /// forced to 0 outside the Valley, so those lerps change nothing there. The sun is reset to
        /// 1.15 or 1.25 first, so Valley rain at 0.5 gives 0.825 each frame with no drift.
        /// </summary>
        public void ApplyAtmosphere(int zone, float rain)
        {
            bool outdoor = WorldContent.IsOutdoor(zone); rain = zone == WorldContent.Valley ? Mathf.Clamp01(rain) : 0;
            if (sun != null) { sun.enabled = outdoor; sun.intensity = zone == WorldContent.Karakoram ? 1.25f : 1.15f; }
            if (dungeonFill != null) dungeonFill.enabled = !outdoor;
            Color fog = outdoor ? zone == WorldContent.Taklamakan ? new Color(.86f, .73f, .52f) : zone == WorldContent.Karakoram ? new Color(.74f, .84f, .93f) : new Color(.65f, .78f, .8f) : new Color(.055f, .065f, .1f);
            RenderSettings.fogColor = fog; RenderSettings.fogDensity = outdoor ? .0045f : .007f;
            RenderSettings.ambientIntensity = outdoor ? 1 : .6f;
            RenderSettings.ambientSkyColor = outdoor ? new Color(.64f, .75f, .85f) : new Color(.28f, .3f, .38f);
            RenderSettings.ambientEquatorColor = outdoor ? new Color(.48f, .55f, .45f) : new Color(.19f, .22f, .3f);
            RenderSettings.ambientGroundColor = outdoor ? new Color(.25f, .3f, .22f) : new Color(.12f, .14f, .2f);
            if (sun != null)
            {
                sun.intensity = Mathf.Lerp(sun.intensity, .5f, rain);
                sun.color = Color.Lerp(new Color(1, .9f, .78f), new Color(.8f, .83f, .86f), rain);
                sun.shadowStrength = Mathf.Lerp(1, .2f, rain);
            }
            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, new Color(.38f, .42f, .47f), rain);
            RenderSettings.fogDensity = Mathf.Lerp(RenderSettings.fogDensity, .008f, rain);
            RenderSettings.ambientSkyColor = Color.Lerp(RenderSettings.ambientSkyColor, new Color(.45f, .48f, .51f), rain);
            RenderSettings.ambientEquatorColor = Color.Lerp(RenderSettings.ambientEquatorColor, new Color(.36f, .39f, .4f), rain);
            RenderSettings.ambientGroundColor = Color.Lerp(RenderSettings.ambientGroundColor, new Color(.2f, .23f, .25f), rain);
            UpdateRainSky(rain);
            // Indoors the camera clears to a solid colour equal to the fog, so distant space
            // blends into it.
            if (Camera.main != null) { Camera.main.clearFlags = outdoor ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor; Camera.main.backgroundColor = RenderSettings.fogColor; }
        }
    }
}
