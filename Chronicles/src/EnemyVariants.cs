/*
 * Gameplay rules and helpers for enemy rank rolls and per-rank multipliers, actor size, reach and
 * fade-in for rendering, energy capacity, regeneration and accessory energy backfill, equipment
 * stat totals, an experience particle effect, and burn and dispel rules. Most members are pure
 * static functions over ActorState, CharacterData, ItemData and GameRules. Size feeds BodyHeight,
 * Radius, ExtraReach and LabelHeight. LegacyBonus sets the accessory energy that Capacity and
 * EquipmentStats later read through EffectiveEnergy. ExperienceMotes is created only through Play,
 * which runs Initialize at once, and Update then moves the motes each frame until the object
 * destroys itself.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    public static class EnemyVariants
    {
        public const float FadeSeconds = 1.1f;
        /// <summary>
        /// Giant (2) needs both the level floor and a roll below giantChance; champion (1) takes
        /// the next championChance band, e.g. giantChance .05 and championChance .15 give 1 for
        /// rolls from .05 up to .2. Below the level floor a roll under giantChance yields 0, not
        /// champion, and 3 is never returned.
        /// </summary>
        public static int Roll(int level, GameRules rules, float roll) => level >= rules.giantMinLevel && roll < rules.giantChance ? 2 : roll >= rules.giantChance && roll < rules.giantChance + rules.championChance ? 1 : 0;
        /// <summary>
        /// Rank 2 is drawn larger than rank 3; ranks outside 1 to 3 use 1.
        /// </summary>
        public static float Scale(int rank) => rank == 3 ? 3 : rank == 2 ? 4 : rank == 1 ? 2 : 1;
        /// <summary>
        /// Rank 3 and above share the rank 2 multiplier here and in Attack, Defense and Reward.
        /// </summary>
        public static float Health(int rank) => rank >= 2 ? 6 : rank == 1 ? 2 : 1;
        public static float Attack(int rank) => rank >= 2 ? 1.5f : rank == 1 ? 1.2f : 1;
        public static float Defense(int rank) => rank >= 2 ? 1.3f : rank == 1 ? 1.15f : 1;
        public static int Reward(int rank) => rank >= 2 ? 5 : rank == 1 ? 2 : 1;
        /// <summary>
        /// Any rank outside 1 to 3, including negative ones, is named and colored as normal.
        /// </summary>
        public static string Name(int rank) => rank == 3 ? "Elite" : rank == 2 ? "Giant" : rank == 1 ? "Champion" : "Normal";
        public static Color Color(int rank) => rank == 3 ? new Color(.95f, .3f, 1) : rank == 2 ? new Color(1, .45f, .17f) : rank == 1 ? new Color(1, .78f, .25f) : new Color(.9f, .4f, .32f);
        /// <summary>
        /// Species 15 and 354 are doubled after the base lookup.
        /// </summary>
        public static float Height(int species) => BaseHeight(species) * (species is 15 or 354 ? 2 : 1);
        /// <summary>
        /// Species without an entry here take their height from BossContent.Height.
        /// </summary>
        private static float BaseHeight(int species) => species switch
        {
            280 => 0.95f, 281 => 1.4f, 282 => 2.1f,
            6 => 2.6f, 95 => 4.5f, 9 or 3 => 2.1f,
            2 or 5 or 8 => 1.4f,
            _ => BossContent.Height(species)
        };
        /// <summary>
        /// Player and boss checks win over rank; species 24 and 332 use their own table, so a rank
        /// 1 of those is 4 rather than Scale's 2.
        /// </summary>
        public static float Size(ActorState actor) => actor.Player ? 1 : actor.Boss ? 3 : actor.species is 24 or 332 ? actor.rank >= 2 ? 6 : actor.rank == 1 ? 4 : 2 : Scale(actor.rank);
        /// <summary>
        /// Form 1 of species 376 triples on top of the size factor.
        /// </summary>
        public static float BodyHeight(ActorState actor) => Height(actor.species) * Size(actor) * (actor.species == 376 && actor.form == 1 ? 3 : 1);
        /// <summary>
        /// Boss radii are checked before rank, so a boss with rank 3 uses the boss table; other
        /// actors keep .38.
        /// </summary>
        public static float Radius(ActorState actor)
        {
            var radius = .38f;
            if (actor.Boss)
                radius = actor.species == 144 ? .9f : actor.species == 383 ? 1.1f : actor.species == 94 ? .75f : actor.species == 477 ? .7f : actor.species == 248 ? .8f : .5f;
            else if (actor.rank == 3)
                radius = actor.species is 473 or 376 ? 1 : actor.species == 306 ? .85f : actor.species == 169 ? .8f : actor.species == 330 ? .55f : .4f;
            // The base radius is scaled by Size, e.g. a non-boss rank 3 species 306 gives .85 × 3
            // = 2.55.
            return radius * Size(actor);
        }
        /// <summary>
        /// Reach beyond the default .38 radius: 0 for players and plain rank 0 actors, .38 for a
        /// rank 1 actor whose radius doubles to .76.
        /// </summary>
        public static float ExtraReach(ActorState actor) => Radius(actor) - .38f;
        /// <summary>
        /// Zero while dimensionUntil is ahead of now; non-players with a spawn time fade in
        /// linearly, e.g. .55 s after spawning gives .5; players and actors with spawnedAt of 0 or
        /// less are opaque.
        /// </summary>
        public static float Opacity(ActorState actor, double now) => actor.dimensionUntil > now ? 0 : !actor.Player && actor.spawnedAt > 0 ? Mathf.Clamp01((float)(now - actor.spawnedAt) / FadeSeconds) : 1;
        public static float LabelHeight(ActorState actor) => BodyHeight(actor) + .45f;
    }
    public static class EnergyContent
    {
        /// <summary>
        /// Returns 100 whatever the species or level.
        /// </summary>
        public static float BaseCapacity(int species, int level) => 100f;
        /// <summary>
        /// Adds energy from accessories that are equipped (slot 0 or above) and within the level
        /// limit; a null character gets only the base.
        /// </summary>
        public static float Capacity(int species, int level, CharacterData character)
        {
            var value = BaseCapacity(species, level);
            if (character != null)
                foreach (var item in character.items)
                    if (item.kind == ItemKind.Accessory && item.slot >= 0 && item.requiredLevel <= level)
                        value += item.EffectiveEnergy;
            return value;
        }
        /// <summary>
        /// Players get the larger of a flat floor and a share of maxEnergy, e.g. a non-mage with
        /// 500 max gets max(7, 10) = 10; other actors use the rule value.
        /// </summary>
        public static float Regeneration(ActorState actor, GameRules rules) => actor.Player ? Mathf.Max(MageContent.Species(actor.species) ? 10f : 7, actor.maxEnergy * (MageContent.Species(actor.species) ? .03f : .02f)) : rules.energyRegen;
        /// <summary>
        /// Level is clamped to 5..300, so level 1 gives 20 and a level 20 talisman gives (10 + 40)
        /// × 1.5 = 75.
        /// </summary>
        public static int AccessoryBase(int level, bool talisman) => Mathf.RoundToInt((10 + 2 * Mathf.Clamp(level, 5, 300)) * (talisman ? 1.5f : 1));
        /// <summary>
        /// Derives an energy bonus for accessories that have none; non-accessories get 0.
        /// </summary>
        public static int LegacyBonus(ItemData item)
        {
            if (item.kind != ItemKind.Accessory) return 0;
            // Talisman status comes from either the SKU prefix or the name prefix.
            var talisman = (item.shopSku ?? "").StartsWith("talisman", StringComparison.Ordinal) || (item.name ?? "").StartsWith("Talismán", StringComparison.OrdinalIgnoreCase);
            var multiplier = 1f;
            var product = Economy.Products.FirstOrDefault(p => p.sku == item.shopSku && p.kind == ItemKind.Accessory);
            if (product != null && item.rarity >= 2)
            {
                // Chooses the scale in 1.5, 1.75, 2 whose scaled catalog special and attack are
                // closest to the item's own; OrderBy is stable, so ties go to the smaller scale.
                // Catalog items below rarity 2 keep 1.
                multiplier = new[] { 1.5f, 1.75f, 2f }.OrderBy(m => Mathf.Abs(item.special - Mathf.RoundToInt(product.special * m)) + Mathf.Abs(item.attack - Mathf.RoundToInt(product.attack * m))).First();
            }
            else if (product == null)
            {
                // Items not in the catalog scale with rarity clamped to 0..2, giving 1, 1.7 or
                // 2.4, and the named phrase adds another ×1.5.
                multiplier = 1 + Mathf.Clamp(item.rarity, 0, 2) * .7f;
                if ((item.name ?? "").IndexOf("del soberano", StringComparison.OrdinalIgnoreCase) >= 0) multiplier *= 1.5f;
            }
            return Mathf.RoundToInt(AccessoryBase(item.requiredLevel, talisman) * multiplier);
        }
        public static void UpgradeAccessory(ItemData item)
        {
            // Writes only when energy is 0 or less; an accessory bonus is at least 20, so repeat
            // calls leave it unchanged.
            if (item != null && item.kind == ItemKind.Accessory && item.energy <= 0) item.energy = LegacyBonus(item);
        }
    }
    public struct EquipmentStats { public float hp, attack, special, defense, speed, energy;
        /// <summary>
        /// With a replacement, the item in the target slot and any copy with the replacement's id
        /// are skipped, then the replacement is added if the level allows; without one, slot is
        /// ignored.
        /// </summary>
        public static EquipmentStats Calculate(CharacterData character, ItemData replacement = null, int slot = -1)
        {
            var stats = new EquipmentStats();
            Rules.Stats(character.Species, character.level, null, out stats.hp, out stats.attack, out stats.special, out stats.defense, out stats.speed);
            stats.energy = EnergyContent.BaseCapacity(character.Species, character.level);
            foreach (var item in character.items)
                if (item.slot >= 0 && item.requiredLevel <= character.level && (replacement == null || (item.slot != slot && item.id != replacement.id))) stats.Add(item);
            // A replacement above the character's level adds nothing, so the total reflects the
            // slot emptied.
            if (replacement != null && replacement.requiredLevel <= character.level) stats.Add(replacement);
            var mega = MegaContent.Stats(character, Rules.Now);
            // The mega factor scales only attack, special and defense; speed is clamped to 0..4
            // after all items are added.
            stats.attack *= mega; stats.special *= mega; stats.defense *= mega; stats.speed = Mathf.Clamp(stats.speed, 0, 4);
            return stats;
        }
        /// <summary>
        /// Sums the item's Effective values, not its raw fields.
        /// </summary>
        void Add(ItemData item) { energy += item.EffectiveEnergy; hp += item.EffectiveHp; attack += item.EffectiveAttack; special += item.EffectiveSpecial; defense += item.EffectiveDefense; speed += item.EffectiveSpeed; }
        /// <summary>
        /// Field-wise after minus before, e.g. comparing a replacement preview with the current
        /// totals.
        /// </summary>
        public static EquipmentStats Difference(EquipmentStats after, EquipmentStats before) => new EquipmentStats { energy = after.energy - before.energy, hp = after.hp - before.hp, attack = after.attack - before.attack, special = after.special - before.special, defense = after.defense - before.defense, speed = after.speed - before.speed };
    }
    public class ExperienceMotes : MonoBehaviour
    {
        /// <summary>
        /// Sets the particle cap, the array size and the loop bound together.
        /// </summary>
        private const int Count = 10;
        private ParticleSystem system;
        private ParticleSystem.Particle[] particles;
        private Material material;
        private Texture2D glow;
        private EffectEvent reward;
        private float born;
        private TextMesh label;
        /// <summary>
        /// Nothing spawns for a probe, without a local player, in another zone, or when the source
        /// is more than 90 units away.
        /// </summary>
        public static void Play(EffectEvent effect)
        {
            var app = GameApp.Instance;
            var player = app.client?.Player;
            if (app.IsProbe || player == null || player.State.Value.zone != effect.zone || Vector3.Distance(player.transform.position, effect.from) > 90) return;
            var go = new GameObject("Experiencia · " + effect.amount);
            var motes = go.AddComponent<ExperienceMotes>();
            motes.reward = effect;
            motes.Initialize();
        }
        private void Initialize()
        {
            born = Time.time;
            system = gameObject.AddComponent<ParticleSystem>();
            // Emission is off because Update places every particle itself through SetParticles.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = false; main.duration = 2f; main.startLifetime = 2f; main.maxParticles = Count;
            main.simulationSpace = ParticleSystemSimulationSpace.World; main.playOnAwake = false;
            var emission = system.emission; emission.enabled = false;
            glow = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (var y = 0; y < 32; y++)
                for (var x = 0; x < 32; x++)
                {
                    // Alpha falls from 1 at the texture centre to 0 at radius 15.5, curved by the
                    // 1.5 power.
                    var d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
                    glow.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - d), 1.5f)));
                }
            glow.Apply();
            // A copy keeps the glow texture off the shared catalog material; OnDestroy frees it.
            material = new Material(GameApp.Instance.catalog.effectMaterial);
            material.mainTexture = glow;
            GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            particles = new ParticleSystem.Particle[Count];
            system.Play();
            // Only the receiving client gets the floating text, hidden until the motes arrive.
            if (reward.target == GameApp.Instance.client.actorId)
            {
                var textObj = new GameObject("Experiencia recibida");
                textObj.transform.SetParent(transform);
                label = textObj.AddComponent<TextMesh>();
                label.text = "+" + reward.amount + " EXP";
                label.fontSize = 36; label.characterSize = .055f; label.anchor = TextAnchor.MiddleCenter;
                label.color = new Color(.45f, 1, .85f);
                label.gameObject.SetActive(false);
            }
        }
        private void Update()
        {
            var app = GameApp.Instance;
            if (app == null || app.client?.Player == null || app.client.Player.State.Value.zone != reward.zone) { Destroy(gameObject); return; }
            var elapsed = Time.time - born;
            // The effect ends at 1.9 s, within the 2 s particle lifetime.
            if (elapsed > 1.9f) { Destroy(gameObject); return; }
            Vector3 target = reward.to;
            // While the target actor exists the motes follow its live position 1 unit up;
            // otherwise they fly to the fixed end point.
            if (app.actors.TryGetValue(reward.target, out var hero))
            {
                if (hero.State.Value.zone != reward.zone) { Destroy(gameObject); return; }
                target = hero.transform.position + Vector3.up;
            }
            for (var i = 0; i < Count; i++)
            {
                // Each mote starts .035 s after the previous one and flies for 1.1 s, so mote 9
                // departs at .315 s and lands at 1.415 s.
                var t = Mathf.Clamp01((elapsed - i * .035f) / 1.1f);
                var angle = i * 2.399f;
                var orbit = new Vector3(Mathf.Cos(angle), .35f + Mathf.Sin(angle) * .25f, Mathf.Sin(angle)) * .7f;
                var start = reward.from + orbit;
                // The control point rises 1.3 plus .07 per mote so the arcs fan apart.
                var mid = (start + target) * .5f + Vector3.up * (1.3f + i * .07f);
                // Nested lerps trace a quadratic Bezier from start through mid to target.
                particles[i].position = Vector3.Lerp(Vector3.Lerp(start, mid, t), Vector3.Lerp(mid, target, t), t);
                particles[i].startLifetime = 2f;
                // A lifetime of 0 once t reaches 1 removes the mote on arrival.
                particles[i].remainingLifetime = t < 1 ? 2f : 0f;
                particles[i].startSize = .23f + Mathf.Sin(t * Mathf.PI) * .12f;
                // Alpha fades in over the first eighth of the path and out over the last seventh.
                particles[i].startColor = new Color(.3f, 1f, .8f, Mathf.Clamp01(t * 8) * Mathf.Clamp01((1 - t) * 7));
            }
            system.SetParticles(particles, Count);
            if (label != null && elapsed > 1.1f)
            {
                label.gameObject.SetActive(true);
                // The label rises .7 units per second from .5 above the target and turns with the
                // camera.
                label.transform.position = target + Vector3.up * (.5f + (elapsed - 1.1f) * .7f);
                if (Camera.main != null) label.transform.rotation = Camera.main.transform.rotation;
            }
        }
        /// <summary>
        /// Runtime-created assets are not freed with the GameObject, so both are destroyed here.
        /// </summary>
        private void OnDestroy() { if (material != null) Destroy(material); if (glow != null) Destroy(glow); }
    }
    public static class FireAndDispel
    {
        public const float BurnChance = .2f, BurnDuration = 12, BurnInterval = 2, DispelRadius = 6;
        public static bool IsFire(MoveId move) =>
            move is MoveId.FirePunch or MoveId.FlareBlitz or MoveId.Fire or MoveId.HeatWave or MoveId.FireBlast or MoveId.FireTornado or MoveId.Eruption or MoveId.Pyro or MoveId.PyroPlus or MoveId.PyroPlusPlus or MoveId.PyroCataclysm;
        /// <summary>
        /// Bosses take .2% of max HP and others 2%, never below 1, e.g. max HP 30 gives 1.
        /// </summary>
        public static float BurnDamage(ActorState state) => Mathf.Max(1, state.maxHp * (state.Boss ? .002f : .02f));
        /// <summary>
        /// Clears revitalia and positive statuses on the caller's struct through ref; the result
        /// reports only whether one of the listed effects was active first.
        /// </summary>
        public static bool Dispel(ref ActorState state)
        {
            var removed = state.revitaliaUntil > 0 || state.statuses.attackUp > 0 || state.statuses.specialUp > 0 || state.statuses.coraza > 0 ||
                          state.statuses.ancientPower > 0 || state.statuses.dragonDance > 0 || state.statuses.harden > 0 || state.statuses.stealth > 0;
            state.revitaliaUntil = 0; state.revitaliaPercent = 0; state.statuses.ClearPositive();
            return removed;
        }
    }
}
