using System.Collections.Generic;
using UnityEngine;

namespace Chronicles
{
    public partial class GameWorld
    {
        const int HeightmapResolution = 1025;
        const float TerrainTop = 64;
        const float ChunkSize = 125;
        readonly Dictionary<int, Transform> chunks = new Dictionary<int, Transform>();

        /// <summary>
        /// Runs once: Spawns is static, so a second build would only repeat it. A dedicated
        /// server gets the colliders, terrains, spawn points and navigation but no visuals.
        /// </summary>
        public void Build(bool server)
        {
            if (Built) return;
            dedicated = server; Spawns.Clear();
            // Every collider hangs from this root, so it must exist before the first one is made.
            collisionRoot = new GameObject("Colisiones del mundo"); collisionRoot.transform.SetParent(transform);
            foreach (var region in WorldContent.Regions) Outdoor(region);
            BuildRegionTunnels();
            foreach (var d in WorldContent.Dungeons) Dungeon(d.id);
            dimension = new GameObject("Arena dimensional").AddComponent<DimensionalArena>(); dimension.transform.SetParent(transform);
            dimension.Initialize(this, server);
            if (!server)
            {
                var sunObject = new GameObject("Sol"); sunObject.transform.SetParent(transform); sunObject.transform.rotation = Quaternion.Euler(48, -35, 0);
                sun = sunObject.AddComponent<Light>(); sun.type = LightType.Directional; sun.intensity = 1.15f; sun.color = new Color(1, .9f, .78f); sun.shadows = LightShadows.Soft;
                var fillObject = new GameObject("Luz de mazmorra"); fillObject.transform.SetParent(transform); fillObject.transform.rotation = Quaternion.Euler(90, 0, 0);
                dungeonFill = fillObject.AddComponent<Light>(); dungeonFill.type = LightType.Directional; dungeonFill.intensity = .45f;
                dungeonFill.color = new Color(.55f, .6f, .8f); dungeonFill.shadows = LightShadows.None; dungeonFill.enabled = false;
            }
            BuildNavigation();
            Built = true;
        }

        void BuildRegion(RegionDefinition region)
        {
            // The heightmap samples GroundHeight on a 1025 × 1025 grid (one sample about every
            // 0.98 units), so the terrain's interpolated height stays close to GameWorld.Height,
            // which the movement clamps use. Heights are stored as fractions of TerrainTop.
            Rect b = region.bounds; int n = HeightmapResolution;
            var data = new TerrainData { heightmapResolution = n, size = new Vector3(b.width, TerrainTop, b.height) };
            var heights = new float[n, n];
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                    heights[z, x] = Height(b.x + x * b.width / (n - 1), b.y + z * b.height / (n - 1)) / TerrainTop;
            data.SetHeights(0, 0, heights);
            // The terrain sits under collisionRoot, which is never hidden, because it carries the
            // region's ground collider; its drawing is switched through drawHeightmap instead.
            var ground = new GameObject(region.name + " · terreno"); ground.transform.SetParent(collisionRoot.transform); ground.transform.position = new Vector3(b.x, 0, b.y);
            var terrain = ground.AddComponent<Terrain>(); terrain.terrainData = data; terrain.materialTemplate = catalog.terrainMaterial;
            var collider = ground.AddComponent<TerrainCollider>(); collider.terrainData = data;
            terrains[region.id] = terrain; groundColliders[region.id] = collider;

            Vector3 refuge = WorldContent.Refuge(region.id);
            var s = Sector(region.name, refuge, region.id);
            if (!dedicated)
            {
                RegionAssets assets = catalog.Region(region.id);
                var random = new System.Random(7603 + region.id);
                // The roads run along the region's north–south (or west–east) road, with a spur
                // to each dungeon entrance from its nearest waypoint, as RoadDistance counts them.
                Vector2[] road = WorldContent.Road(region.id); Material path = assets?.path ?? catalog.pathMaterial;
                for (int i = 1; i < road.Length; i++) Paving(region, road[i - 1], road[i], path);
                foreach (var d in WorldContent.Dungeons)
                {
                    if (d.region != region.id) continue;
                    Vector2 nearest = road[0];
                    foreach (Vector2 p in road) if ((p - d.entrance).sqrMagnitude < (nearest - d.entrance).sqrMagnitude) nearest = p;
                    Paving(region, nearest, d.entrance, path);
                    Landmark(Chunk(region, d.entrance), Entrances[d.id - 1], DungeonNames[d.id - 1].ToUpperInvariant(), ChamberColors[d.style % ChamberColors.Length]);
                }
                if (region.id == WorldContent.Valley) Paving(region, new Vector2(500, 490), new Vector2(1000, 500), path);
                Scatter(region, assets?.trees ?? catalog.trees, 180, 1, 12, random);
                Scatter(region, assets?.rocks ?? catalog.rocks, 80, 1, 9, random);
                Scatter(region, assets?.plants ?? catalog.plants, 240, 1, 7, random);
                Scatter(region, catalog.ruins, 12, 1.2f, 14, random);
                // The refuge house and the pond stand to the side of the road that crosses the
                // refuge, clear of the four merchants around it.
                Vector3 side = region.id == WorldContent.Taklamakan ? Vector3.forward : Vector3.right;
                Vector3 house = refuge + side * 20, pond = refuge - side * 18; house.y = Height(house.x, house.z); pond.y = Height(pond.x, pond.z) + .04f;
                Visual(catalog.refugeHouse, s.transform, house, 1, region.id == WorldContent.Taklamakan ? 180 : -90);
                Box("Estanque", pond, new Vector3(9, .08f, 9), catalog.waterMaterial, s.transform, false);
                for (int merchant = 1; merchant <= 4; merchant++)
                {
                    GameObject model = Economy.MerchantName(merchant, region.id) switch
                    {
                        "Delibird" => catalog.delibird, "Sableye" => catalog.sableye, "Alakazam" => catalog.alakazam, "Meowth" => catalog.meowth, _ => catalog.kecleon
                    };
                    Vector3 position = Economy.MerchantPosition(merchant, region.id), facing = refuge - position; facing.y = 0;
                    var npc = new GameObject(Economy.MerchantName(merchant, region.id)).AddComponent<MerchantNPC>(); npc.transform.SetParent(s.transform);
                    npc.transform.SetPositionAndRotation(position, Quaternion.LookRotation(facing)); npc.Initialize(merchant, model, region.id); merchants.Add(npc);
                }
            }
            // Outdoor spawn points lie on a 70-unit grid, jittered by up to 15 units, kept 60 units
            // from the refuge. Levels rise from the region's minimum to its maximum over the 700
            // units beyond that, and the species take turns so every one of the region's species
            // appears (the hunt quests ask for each of them).
            var spawnRandom = new System.Random(4409 + region.id); int count = 0;
            for (float z = 90; z < 900; z += 70)
                for (float x = 90; x < 900; x += 70)
                {
                    var local = new Vector2(x + (float)spawnRandom.NextDouble() * 30 - 15, z + (float)spawnRandom.NextDouble() * 30 - 15);
                    float distance = Vector2.Distance(local, region.refuge);
                    if (distance < 60) continue;
                    Vector2 p = region.ToWorld(local);
                    int level = Mathf.RoundToInt(Mathf.Lerp(region.minLevel, region.maxLevel, (distance - 60) / 700));
                    AddSpawn(new Vector3(p.x, Height(p.x, p.y) + .1f, p.y), region.species[count++ % region.species.Length], level, region.id);
                }
        }

        /// <summary>
        /// Outdoor scenery goes into 125-unit chunk sectors, so that Update's distance culling
        /// shows what is near the player; a key is the region id and the chunk's place in it.
        /// </summary>
        Transform Chunk(RegionDefinition region, Vector2 local)
        {
            int cx = Mathf.Clamp((int)(local.x / ChunkSize), 0, 7), cz = Mathf.Clamp((int)(local.y / ChunkSize), 0, 7), key = region.id * 64 + cz * 8 + cx;
            if (chunks.TryGetValue(key, out var chunk)) return chunk;
            Vector2 center = region.ToWorld(new Vector2((cx + .5f) * ChunkSize, (cz + .5f) * ChunkSize));
            return chunks[key] = Sector(region.name + " · " + cx + "," + cz, new Vector3(center.x, 0, center.y), region.id).transform;
        }

        /// <summary>
        /// Lays a road segment (region-local ends) as thin path pieces about 10 units long,
        /// each tilted to follow the ground between its ends.
        /// </summary>
        void Paving(RegionDefinition region, Vector2 from, Vector2 to, Material material)
        {
            int pieces = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / 10));
            for (int i = 0; i < pieces; i++)
            {
                Vector2 a = region.ToWorld(Vector2.Lerp(from, to, (float)i / pieces)), c = region.ToWorld(Vector2.Lerp(from, to, (i + 1f) / pieces));
                Vector3 start = new Vector3(a.x, Height(a.x, a.y) + .05f, a.y), end = new Vector3(c.x, Height(c.x, c.y) + .05f, c.y);
                var piece = Box("Camino", (start + end) * .5f, new Vector3(7, .06f, Vector3.Distance(start, end) + .4f), material, Chunk(region, Vector2.Lerp(from, to, (i + .5f) / pieces)), false);
                if (piece != null) piece.transform.rotation = Quaternion.LookRotation(end - start);
            }
        }

        /// <summary>
        /// Places up to count random props in the region's interior, away from the rim walls,
        /// the refuge and the given clearance from any road.
        /// </summary>
        void Scatter(RegionDefinition region, GameObject[] assets, int count, float scale, float clearance, System.Random random)
        {
            for (int i = 0; i < count; i++)
            {
                var local = new Vector2(70 + (float)random.NextDouble() * 860, 70 + (float)random.NextDouble() * 860);
                float size = scale * (.8f + (float)random.NextDouble() * .5f), yaw = (float)random.NextDouble() * 360;
                GameObject prefab = Pick(assets, random);
                if (WorldContent.RoadDistance(region.id, local) < clearance || Vector2.Distance(local, region.refuge) < 45) continue;
                Vector2 p = region.ToWorld(local);
                Visual(prefab, Chunk(region, local), new Vector3(p.x, Height(p.x, p.y), p.y), size, yaw);
            }
        }
    }
}
