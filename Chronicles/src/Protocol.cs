/*
 * Declares the quest kinds and move identifiers as enums whose implicit integer values follow
 * declaration order.
 */
using System.IO.Compression;
using Unity.Netcode;
using UnityEngine;

namespace Chronicles
{
    /// <summary>
    /// Hunt is 0, Boss 1, Fragments 2 and Level 3, so a new kind added at the end keeps these
    /// values.
    /// </summary>
    public enum QuestKind { Hunt, Boss, Fragments, Level }
    /// <summary>
    /// Physical is 0 and each later move takes the next integer, so inserting or removing a name
    /// shifts the value of every move after it.
    /// </summary>
    public enum MoveId
    {
        Physical, Fire, Leaves, Water, PoisonSting, Confuse, Curse, RockRain,
        Lazarus, HeatWave, FireBlast, WaterPulse, Surf, Cure, Esna, LeafStorm,
        FireTornado, Revitalia, Sleep, ShadowBall, ShadowWave, ShadowPunch,
        WitheringWave, Web, IceBeam, IcicleRain, Blizzard, Earthquake,
        Eruption, Bite, DragonBreath, PsychicWave, Psybeam, PsychicBurst,
        MeteorPunch, BattleCry, HornStrike, DarkPulse, Pyro, PyroPlus,
        PyroPlusPlus, Aqua, AquaPlus, AquaPlusPlus, Electro, ElectroPlus,
        ElectroPlusPlus, Ice, IcePlus, IcePlusPlus, Coraza, PyroCataclysm,
        IceCataclysm, AquaCataclysm, ElectroCataclysm, HydroPump, Thunder,
        ShockWave, MindRend, CurePlusPlus, LunarBlade, LunarRay, HyperBeam,
        PhantomAssault, PhantomBreath, SpectralCry, TimeDilation, Distortion,
        FlashCannon, SpacialRend, NeedleBarrage, VenomDarts, AncientPower,
        CursePlus, ChaosPsybeam, TemporalMight, ZenStrike, Dispel, DragonClaw,
        FirePunch, FlareBlitz, DragonDance, CurePlus, Taunt, ArmorBreak,
        AttackBreak, MagicBreak, BreakAll, DreamEater, Harden, TwinNeedle,
        Stealth, Slash, MultiSlash, InfernalSting, ToxicGas, AutoLazarus,
        /// <summary>
        /// SolarBeam holds the highest value, so moves added after it leave existing numbers
        /// intact.
        /// </summary>
        RevitaliaPlusPlus, SolarBeam
    }
}
