/*
 * Gives the party-enemy rules: a reward chance by living player count, a reward radius, name
 * suffixes, an even split of a total, and XP/gold multipliers. A render check is started only by a
 * command-line argument. It captures the character-creation previews to image files, writes a
 * pass/fail JSON and quits with a matching exit code. PartySkill is a read-only record of one
 * skill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Collections;
using Object = UnityEngine.Object;

namespace Chronicles
{
    [Serializable] public sealed class LootBeneficiary
    {
        public string username;
        public string characterId;
    }

    public static class PartyContent
    {
        public const int Flag = 32;
        public const float RewardRadius = 40f, SpawnRadius = 80f;
        public static float Chance(int livingPlayers)
        {
            // One living player gives 0.20, and five or more give 0.75. Example: 7 players clamp
            // to 5, giving 0.75. Zero or negative counts give 0.
            return livingPlayers <= 0 ? 0 : new[] { .20f, .30f, .45f, .60f, .75f }[Mathf.Clamp(livingPlayers, 1, 5) - 1];
        }
        public static bool Eligible(ActorState player, ActorState enemy)
        {
            // Uses squared distances, so the limit is 40² = 1600.
            return player.Player && !player.Down && player.zone == enemy.zone && (player.position - enemy.position).sqrMagnitude <= RewardRadius * RewardRadius;
        }
        public static string Suffix(int rank, bool party) { return (rank <= 0 ? (party ? "Party" : "") : EnemyVariants.Name(rank) + (party ? " Party" : "")); }

        /// <summary>
        /// Splits total as evenly as possible. The remainder units go one each to the positions
        /// counted from `first`, wrapping around. Example: total 10, count 3, first 1 gives index 1
        /// → 4, index 2 → 3 and index 0 → 3, which sum to 10.
        /// </summary>
        public static ulong Share(ulong total, int count, int index, int first = 0)
        {
            if (count <= 0 || index < 0 || index >= count || first < 0 || first >= count) throw new ArgumentOutOfRangeException();
            index = (index - first + count) % count;
            ulong denominator = (ulong)count;
            return total / denominator + (ulong)((ulong)index < total % denominator ? 1 : 0);
        }

        public static float XpMultiplier(ActorState enemy)
        {
            // Bosses use a fixed 500, or 1000 for the Rules.ArceusId species, and ignore rank.
            return enemy.Boss ? (enemy.species == Rules.ArceusId ? 1000 : 500) : EnemyVariants.Reward(enemy.rank) * (enemy.Party ? 10 : 1);
        }
        public static ulong GoldMultiplier(ActorState enemy) { return (ulong)(EnemyVariants.Reward(enemy.rank) * (enemy.Party ? 5 : 1) * (enemy.Summon ? 2 : 1)); }
    }

    public sealed class PartyRenderCheck : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize()
        {
            // Runs only after scene load, only when the argument is given, and never on a
            // dedicated instance.
            if (GameApp.Arg("--party-render-check") != null && GameApp.Instance != null && !GameApp.Instance.IsDedicated)
                new GameObject("Comprobación de creación 3D").AddComponent<PartyRenderCheck>();
        }
        IEnumerator Start()
        {
            string folder = Path.GetFullPath(GameApp.Arg("--party-render-check")); Directory.CreateDirectory(folder);
            GameApp app = GameApp.Instance; while (!app.world.Built) yield return null;
            // Replaces the client's character list with one test character before the stage
            // renders.
            app.client.characters = new[] { new CharacterData { name = "Prueba visual", starter = 353, level = 37 } };
            yield return new WaitForSecondsRealtime(3);
            CharacterCreationStage stage = FindFirstObjectByType<CharacterCreationStage>();
            int images = 0;
            // Renders the stage cameras by hand so the RenderTextures are filled before they are
            // read.
            if (stage != null) foreach (Camera camera in stage.GetComponentsInChildren<Camera>()) camera.Render();
            if (stage != null) for (int i = 0; i < stage.views.Length; i++)
            {
                RenderTexture texture = stage.views[i]; if (texture == null) continue;
                // ReadPixels reads from the active RenderTexture, so that texture is swapped in
                // and the previous one is restored.
                RenderTexture previous = RenderTexture.active; RenderTexture.active = texture;
                Texture2D image = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0); image.Apply(); RenderTexture.active = previous;
                File.WriteAllBytes(Path.Combine(folder, "starter-" + Rules.Starters[i] + ".png"), image.EncodeToPNG()); Object.Destroy(image); images++;
            }
            // CaptureScreenshotAsTexture must run after the frame has finished rendering.
            yield return new WaitForEndOfFrame();
            Texture2D screen = ScreenCapture.CaptureScreenshotAsTexture();
            if (screen != null) { File.WriteAllBytes(Path.Combine(folder, "creation.png"), screen.EncodeToPNG()); Object.Destroy(screen); }
            // The check passes only with exactly six previews, and the exit code is 0 for a pass
            // and 2 for a failure.
            File.WriteAllText(Path.Combine(folder, "result.json"), "{\"previews\":" + images + ",\"passed\":" + (images == 6 ? "true" : "false") + "}");
            Application.Quit(images == 6 ? 0 : 2);
        }
    }

    public sealed class PartySkill
    {
        public readonly string name, icon, description; public readonly float power, cooldown, energy, range; public readonly bool physical, self;
        public PartySkill(string name, string icon, float power, float cooldown, float energy, float range, string description, bool physical = false, bool self = false)
        { this.name = name; this.icon = icon; this.power = power; this.cooldown = cooldown; this.energy = energy; this.range = range; this.description = description; this.physical = physical; this.self = self; }
    }
}
