/*
 * Holds the static tables and formulas for boss fights and enemy moves. BossContent scales
 * per-zone base numbers into tuning and delegates room geometry to WorldContent. It also gives
 * per-species height, floating, move lists and stat multipliers, builds rare accessory loot, and
 * defines seven bosses. Moves checks Definitions first, then a species switch, then Rules.Special.
 * EnemyMoves gives each MoveId a name, physical flag, radius, power, cooldown, range and colour,
 * and defers to LegendaryContent whenever it reports the move as new. The only state is constants
 * and readonly arrays.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Chronicles;

public static class BossContent
{
    public const float RoomRadius = 40;
    public const float RoomZ = 332;
    public const float ResetSeconds = 15;
    public const float RespawnSeconds = 900;

    /// <summary>
    /// Four health fractions in descending order, from 90% down to 20%.
    /// </summary>
    public static readonly float[] PhaseThresholds = { .9f, .7f, .4f, .2f };

    /// <summary>
    /// Builds a fresh array on each call, one entry per zone 1 to 7, so index zone - 1 matches the
    /// lookup in Tuning.
    /// </summary>
    public static BossTuning[] DefaultTuning() => new[]
    {
        Tune(1, 30, 153000, 137.5f, 193.75f, 70, 3.5f), Tune(2, 37, 216000, 200, 206.25f, 130, 3.0f),
        Tune(3, 44, 228000, 193.75f, 268.75f, 95, 4), Tune(4, 51, 282000, 256.25f, 281.25f, 155, 3.1f),
        Tune(5, 58, 354000, 325, 343.75f, 190, 3), Tune(6, 65, 375000, 293.75f, 400, 160, 3.8f),
        Tune(7, 90, 900000, 480, 620, 320, 4.5f)
    };

    /// <summary>
    /// Doubles health, multiplies attack and special by 1.2 and defense by 1.15, and leaves speed
    /// as given; for zone 1, 153000 health becomes 306000 and 137.5 attack becomes 165.
    /// </summary>
    private static BossTuning Tune(int zone, int level, float hp, float atk, float sp, float def, float speed) =>
        new() { zone = zone, level = level, health = hp * 2, attack = atk * 1.2f, special = sp * 1.2f, defense = def * 1.15f, speed = speed };

    public static Vector3 Center(int zone)
    {
        // Falls back to GameWorld.Refuge when WorldContent.Dungeon returns null for the zone.
        return WorldContent.Dungeon(zone)?.Center ?? GameWorld.Refuge;
    }

    public static bool InRoom(Vector3 point, int zone, float margin = 0)
    {
        // False for any zone without a boss, whatever the point.
        return WorldContent.HasBoss(zone) && WorldContent.InBossRoom(point, zone, margin);
    }

    /// <summary>
    /// Clamps the index, so zone 0 or below reads the first entry and a zone past the end reads the
    /// last; zone 9 with seven entries reads index 6.
    /// </summary>
    public static BossTuning Tuning(GameRules rules, int zone) => rules.bosses[Mathf.Clamp(zone - 1, 0, rules.bosses.Length - 1)];

    public static float Reward(ActorState state) => PartyContent.XpMultiplier(state);

    /// <summary>
    /// Any species not listed gets height 1.
    /// </summary>
    public static float Height(int species) => species switch
    {
        493 => 3.2f, 487 => 4.5f, 483 or 484 or 486 => 4, 485 => 2.2f, 488 => 1.8f,
        480 or 481 or 482 => .8f, 383 => 3.5f, 477 => 2.2f, 144 or 150 or 248 => 2,
        94 => 1.6f, 306 or 323 or 473 => 2.5f, 376 => 1.8f,
        75 or 76 or 221 or 330 or 356 => 1.7f, 168 or 169 or 329 or 362 or 375 or 429 or 579 or 615 => 1.5f,
        _ => 1
    };

    /// <summary>
    /// Allocates the list on every call and tests membership.
    /// </summary>
    public static bool Floats(int species) => new[]
    {
        41, 42, 92, 93, 169, 355, 200, 429, 144, 362, 615, 329, 330, 374, 375, 577, 578, 579, 74,
        480, 481, 482, 488, 478, 343, 344, 562, 563, 561
    }.Contains(species);

    public static MoveId[] Moves(int species)
    {
        // A species matched by a definition takes that definition's moves, so the switch below
        // only matters for species without one.
        var definition = Definitions.FirstOrDefault(b => b.species == species);
        if (definition != null) return definition.moves;
        // Species 328 gets an empty array; any unlisted species gets a single move from
        // Rules.Special.
        return species switch
        {
            480 => new[] { MoveId.MindRend, MoveId.PsychicWave },
            481 => new[] { MoveId.CurePlusPlus, MoveId.Revitalia, MoveId.Coraza },
            482 => new[] { MoveId.ZenStrike },
            485 => new[] { MoveId.FireTornado, MoveId.FireBlast, MoveId.Earthquake, MoveId.PyroPlusPlus },
            488 => new[] { MoveId.LunarBlade, MoveId.Cure, MoveId.Revitalia, MoveId.LunarRay },
            486 => new[] { MoveId.MeteorPunch, MoveId.HyperBeam, MoveId.BattleCry, MoveId.Earthquake },
            487 => new[] { MoveId.Curse, MoveId.PhantomAssault, MoveId.PhantomBreath, MoveId.SpectralCry },
            483 => new[] { MoveId.TimeDilation, MoveId.Distortion, MoveId.FlashCannon, MoveId.TemporalMight },
            484 => new[] { MoveId.SpacialRend, MoveId.Coraza, MoveId.AquaCataclysm },
            331 or 332 => new[] { MoveId.NeedleBarrage }, 451 or 452 => new[] { MoveId.VenomDarts },
            343 => new[] { MoveId.Confuse }, 344 => new[] { MoveId.AncientPower },
            562 or 563 => new[] { MoveId.CursePlus }, 561 => new[] { MoveId.ChaosPsybeam },
            478 => new[] { MoveId.IceBeam, MoveId.ShadowBall }, 109 or 110 => new[] { MoveId.ToxicGas },
            169 => new[] { MoveId.Confuse }, 355 or 356 => new[] { MoveId.Curse }, 167 or 168 => new[] { MoveId.Web },
            200 or 429 => new[] { MoveId.Curse, MoveId.ShadowBall },
            220 or 221 or 473 => new[] { MoveId.IcicleRain },
            361 or 362 or 615 => new[] { MoveId.IceBeam },
            322 or 323 => new[] { MoveId.Fire, MoveId.Eruption }, 328 => System.Array.Empty<MoveId>(),
            329 or 330 => new[] { MoveId.DragonBreath },
            374 or 375 => new[] { MoveId.PsychicWave }, 577 or 578 => new[] { MoveId.Psybeam }, 579 => new[] { MoveId.Psybeam, MoveId.PsychicWave },
            376 => new[] { MoveId.Earthquake, MoveId.MeteorPunch }, 304 => new[] { MoveId.Earthquake },
            305 => new[] { MoveId.BattleCry, MoveId.Earthquake }, 306 => new[] { MoveId.BattleCry, MoveId.Earthquake, MoveId.HornStrike },
            74 or 75 or 76 => new[] { MoveId.RockRain },
            _ => new[] { Rules.Special(species) }
        };
    }

    /// <summary>
    /// Multiplies the four caller-owned stats in place, stacking each matching rule in order.
    /// Species 306 gets 1.4 on everything, then 1.35 defense and 1.15 health, ending at 1.61 times
    /// health and 1.89 times defense.
    /// </summary>
    public static void SpeciesStats(int species, ref float hp, ref float atk, ref float sp, ref float def)
    {
        // Species 169 is remapped before every check, so it takes whatever rules apply to 42.
        if (species == 169) species = 42;
        float scale = new[] { 356, 168, 221, 362, 323, 329, 375, 578, 305, 75 }.Contains(species) ? 1.2f :
            new[] { 429, 473, 330, 579, 376, 306, 76 }.Contains(species) ? 1.4f : 1;
        hp *= scale; atk *= scale; sp *= scale; def *= scale;
        if (new[] { 304, 305, 306, 374, 375, 376, 74, 75, 76 }.Contains(species))
        {
            def *= 1.35f;
            hp *= 1.15f;
        }
        if (new[] { 355, 356, 200, 429, 577, 578, 579 }.Contains(species))
        {
            sp *= 1.2f;
            atk *= .85f;
        }
        if (species == 328) atk *= 1.9f;
        if (new[] { 332, 452, 344, 563 }.Contains(species)) { hp *= 1.3f; atk *= 1.2f; sp *= 1.3f; def *= 1.2f; }
        // Legendaries other than 493 get 5 times health for 480 to 482, 10 times for 487, 483 and
        // 484, and 8 times otherwise. Their attack and special are then shifted by group, and
        // defense rises by 1.3.
        if (LegendaryContent.IsLegendary(species) && species != 493)
        {
            hp *= species is 480 or 481 or 482 ? 5f : species is 487 or 483 or 484 ? 10f : 8f;
            if (species is 480 or 481) { sp *= 1.6f; atk *= .75f; }
            else if (species is 482 or 486) { atk *= 1.8f; sp *= 1.15f; }
            else { atk *= 1.4f; sp *= 1.65f; }
            def *= 1.3f;
        }
    }

    /// <summary>
    /// Stats come from one base value. At level 30 the base is (15 + 2) * 3.6 = 61.2, giving 245
    /// health, 61 attack and special, and 37 defense.
    /// </summary>
    public static ItemData RareLoot(int level, float enhancementRoll, int type)
    {
        float @base = (level * .5f + 2) * 2.4f * 1.5f;
        // The enhancement roll is clamped to 0 to 1, tripled, floored and capped at 2, so it
        // always ends between 3 and 5; a roll of 1 gives 5. The type is clamped to pick one of the
        // three names, and the id is a new GUID without hyphens.
        return new ItemData
        {
            id = System.Guid.NewGuid().ToString("N"), kind = ItemKind.Accessory,
            name = new[] { "Amuleto del soberano", "Talismán del soberano", "Emblema del soberano" }[Mathf.Clamp(type, 0, 2)],
            rarity = 2, requiredLevel = level,
            enhancement = 3 + Mathf.Min(2, Mathf.FloorToInt(Mathf.Clamp01(enhancementRoll) * 3)),
            hp = Mathf.RoundToInt(@base * 4), attack = Mathf.RoundToInt(@base),
            special = Mathf.RoundToInt(@base), defense = Mathf.RoundToInt(@base * .6f), speed = .675f
        };
    }

    /// <summary>
    /// Moves finds an entry by its species field.
    /// </summary>
    public static readonly BossDefinition[] Definitions =
    {
        new(144, 473, new[] { 361, 361, 220, 220 },
            new[] { 221, 221, 362, 362, 615, 615 }, new[] { 221, 221, 362, 362, 615, 615 },
            new[] { MoveId.IceBeam, MoveId.IcicleRain, MoveId.Blizzard }),
        new(248, 306, new[] { 304, 304, 74, 74 },
            new[] { 305, 305, 305, 75, 75, 75 }, new[] { 305, 305, 305, 76, 76, 76 },
            new[] { MoveId.RockRain, MoveId.Earthquake, MoveId.DarkPulse }),
        new(94, 169, new[] { 92, 92, 93, 93 },
            new[] { 24, 24, 42, 42, 93, 93 }, new[] { 24, 24, 42, 42, 93, 93 },
            new[] { MoveId.Curse, MoveId.Sleep, MoveId.ShadowBall, MoveId.ShadowWave }),
        new(477, 429, new[] { 355, 355, 167, 167 },
            new[] { 356, 356, 168, 168, 200, 200 }, new[] { 356, 356, 168, 168, 200, 200 },
            new[] { MoveId.Curse, MoveId.ShadowPunch, MoveId.WitheringWave }),
        new(383, 330, new[] { 322, 322, 328, 328 },
            new[] { 323, 323, 323, 329, 329, 329 }, new[] { 323, 323, 323, 329, 329, 329 },
            new[] { MoveId.Fire, MoveId.HeatWave, MoveId.FireTornado, MoveId.Earthquake }),
        new(150, 376, new[] { 374, 374, 577, 577 },
            new[] { 375, 375, 375, 578, 578, 578 }, new[] { 375, 375, 375, 579, 579, 579 },
            new[] { MoveId.PsychicWave, MoveId.Psybeam, MoveId.PsychicBurst }),
        new(493, 483, new[] { 480, 481, 482 },
            new[] { 485 }, new[] { 487 },
            new[] { MoveId.PyroCataclysm, MoveId.FireTornado, MoveId.FireBlast })
    };
}

/// <summary>
/// Describes enemy and boss moves by their MoveId.
/// </summary>
public static class EnemyMoves
{
    /// <summary>
    /// Raw ids 18 to 37 are twenty values, matching the twenty names below.
    /// </summary>
    public static bool New(MoveId move) => LegendaryContent.IsNew(move) || ((int)move >= 18 && (int)move < 38);

    public static string Name(MoveId m)
    {
        if (LegendaryContent.IsNew(m)) return LegendaryContent.Get(m).name;
        // The index is the id minus 18, so id 18 takes the first name.
        return new[] { "Hipnosis","Bola Sombra","Oleada Sombría","Puño Sombra","Onda Marchita","Telaraña","Rayo Hielo","Lluvia de Carámbanos","Ventisca","Terremoto","Erupción","Mordisco","Aliento de Dragón","Ondas Psíquicas","Rayo Psíquico","Explosión Psíquica","Puño Meteoro","Grito de Guerra","Cornada","Pulso Umbrío" }[(int)m - 18];
    }

    /// <summary>
    /// True if either skill table marks the move physical, or if it is one of the listed contact
    /// moves.
    /// </summary>
    public static bool Physical(MoveId m) => PartySkills.Get(m)?.physical == true || LegendaryContent.Get(m)?.physical == true || m is MoveId.Physical or MoveId.Bite or MoveId.ShadowPunch or MoveId.MeteorPunch or MoveId.HornStrike or MoveId.Earthquake;

    /// <summary>
    /// The order of checks sets precedence: Dispel first, then legendary data, then magic, then
    /// fixed sizes. Earthquake is 3 for species 304 to 306, 5 for 376 and 10 otherwise. New moves
    /// not caught above get 0; others get 4 if Rules.IsArea says so.
    /// </summary>
    public static float Radius(ActorState s, MoveId m)
    {
        if (m == MoveId.Dispel) return FireAndDispel.DispelRadius;
        if (LegendaryContent.IsNew(m)) return LegendaryContent.Get(m).radius;
        if (MageContent.IsMagic(m)) return MageContent.Radius(m);
        if (m is MoveId.FireTornado or MoveId.IcicleRain) return 8;
        if (m == MoveId.Earthquake) return s.species == 304 || s.species == 305 || s.species == 306 ? 3 : s.species == 376 ? 5 : 10;
        if (m is MoveId.ShadowWave or MoveId.WitheringWave or MoveId.Blizzard or MoveId.PsychicBurst) return 10;
        if (m == MoveId.Eruption) return 5;
        return New(m) ? 0 : Rules.IsArea(m) ? 4 : 0;
    }

    /// <summary>
    /// The lifted comparison is false when LegendaryContent.Get returns null, so only the listed
    /// moves count then.
    /// </summary>
    public static bool Area(MoveId m) => LegendaryContent.Get(m)?.radius > 0 || m is MoveId.ShadowWave or MoveId.WitheringWave or MoveId.IcicleRain or MoveId.Blizzard or MoveId.Earthquake or MoveId.Eruption or MoveId.PsychicBurst;
    public static bool CenterOnCaster(MoveId m) => m is MoveId.ShadowWave or MoveId.WitheringWave or MoveId.PsychicBurst;

    /// <summary>
    /// Sleep and BattleCry deal no damage; for example, an area move not named here gets 1.2 and a
    /// single-target one 1.15.
    /// </summary>
    public static float Power(MoveId m)
    {
        if (LegendaryContent.IsNew(m)) return LegendaryContent.Get(m).power;
        return m == MoveId.Sleep || m == MoveId.BattleCry ? 0 : m == MoveId.HornStrike ? 1.55f : m == MoveId.MeteorPunch ? 1.9f : m == MoveId.Bite ? 1.8f : Area(m) ? 1.2f : 1.15f;
    }

    /// <summary>
    /// BattleCry 22, Sleep 16, MeteorPunch and any area move 10, everything else 7.
    /// </summary>
    public static float Cooldown(MoveId m) => LegendaryContent.IsNew(m) ? LegendaryContent.Get(m).cooldown : m == MoveId.BattleCry ? 22 : m == MoveId.Sleep ? 16 : m == MoveId.MeteorPunch ? 10 : Area(m) ? 10 : 7;
    /// <summary>
    /// Contact moves reach 3 units and the rest 18.
    /// </summary>
    public static float Range(MoveId m) => LegendaryContent.IsNew(m) ? LegendaryContent.Get(m).range : m is MoveId.ShadowPunch or MoveId.MeteorPunch or MoveId.HornStrike or MoveId.Bite ? 3 : 18;
    /// <summary>
    /// Moves not matched fall back to (.8, .25, 1).
    /// </summary>
    public static Color Color(MoveId m) => LegendaryContent.IsNew(m) ? LegendaryContent.Get(m).color : m is MoveId.IceBeam or MoveId.IcicleRain or MoveId.Blizzard ? new(.3f, .85f, 1) : m is MoveId.Earthquake or MoveId.Bite or MoveId.HornStrike ? new(1, .6f, .18f) : m == MoveId.BattleCry ? new(1, .4f, .15f) : m == MoveId.DragonBreath ? new(.2f, 1, .65f) : m == MoveId.Eruption ? new(1, .3f, .06f) : m == MoveId.Web ? new(.9f, .95f, 1) : new(.8f, .25f, 1);
}
