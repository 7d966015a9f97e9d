// The dedicated server's world as GameWorld.Build(true) makes it, in-process: a terrain for each region, spawn
// points in every region and dungeon, and terrain heights that agree with GameWorld.Height.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Chronicles.Tests
{
    /// <summary>
    /// Runs the server-side world build inside the engine's frame loop and keeps the results in
    /// locals so the assertions can run after the loop returns. GameWorld gets the catalog taken by
    /// reflection from the player assembly. Each region's terrain is then sampled at 400 seeded
    /// random points against GameWorld.Height.
    /// </summary>
    public class WorldBuildTests
    {
        [Fact]
        public void ServerWorldHasTheThreeTerrainsSpawnsInEveryZoneAndHeightsThatAgree()
        {
            bool built = false; Terrain[] terrains = null; int[] spawnZones = null;
            float worst = 0; string worstAt = ""; Exception failure = null;
            // Run returns the exit code passed to Application.Quit; expecting 3 proves the
            // callback reached its end.
            int code = EngineLoop.Run(() =>
            {
                try {
                // The object is inactive while the component is added, so the catalog is set
                // before the component's startup runs on activation.
                var holder = new GameObject("GameApp"); holder.SetActive(false);
                var world = holder.AddComponent<GameWorld>();
                // The catalog the player (PokemonChronicles) gives the server: blank placeholders for every asset.
                world.catalog = (GameCatalog)Assembly.Load("PokemonChronicles").GetType("PokemonChronicles.Player")
                    .GetMethod("Catalog", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                holder.SetActive(true);
                world.Build(true);
                built = world.Built;
                terrains = WorldContent.Regions.Select(r => GameObject.Find(r.name + " · terreno")?.GetComponent<Terrain>()).ToArray();
                spawnZones = GameWorld.Spawns.Select(s => s.zone).Distinct().ToArray();
                // Seed 5 makes the sample points the same on every run.
                var random = new System.Random(5);
                foreach (var (region, terrain) in WorldContent.Regions.Zip(terrains))
                    for (int i = 0; terrain != null && i < 400; i++)
                    {
                        float x = region.bounds.x + (float)random.NextDouble() * region.bounds.width, z = region.bounds.y + (float)random.NextDouble() * region.bounds.height;
                        // A terrain's world height is its transform's y plus SampleHeight at that
                        // point.
                        float gap = Math.Abs(terrain.transform.position.y + terrain.SampleHeight(new Vector3(x, 0, z)) - GameWorld.Height(x, z));
                        if (gap > worst) (worst, worstAt) = (gap, $"{region.name} ({x:0.0}, {z:0.0})");
                    }
                } catch (Exception e) { failure = e; }
                Application.Quit(3);
            });
            Assert.Null(failure);
            Assert.Equal(3, code);
            Assert.True(built);
            Assert.All(terrains, Assert.NotNull);
            foreach (var region in WorldContent.Regions) Assert.Contains(region.id, spawnZones);
            foreach (var dungeon in WorldContent.Dungeons) Assert.Contains(dungeon.id, spawnZones);
            Assert.True(worst < 0.1f, $"terrain and GameWorld.Height differ by {worst} at {worstAt}");
        }
    }
}
