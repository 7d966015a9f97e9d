/*
 * Keeps per-move upgrade levels on a character, clamped to 0–10, and turns them into multipliers
 * for range, radius, durations and cooldowns. Normalize makes the level array match
 * Rules.MoveCount. Level reads it defensively and returns 0 for a null character, a null array or
 * a move outside the array. Scale adds 10 % per level and Cooldown removes 5 % per level.
 * ImproveAndSave checks the request, charges quadratic gold plus one DoorToTomorrow item, and puts
 * gold, items and level back if the save callback throws.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    /// <summary>Permanent, per-skill character progression. Material costs are not refundable.</summary>
    public static class SkillUpgrades
    {
        /// <summary>
        /// Bounds the clamping in Normalize and Level and the range Price accepts; level 10 gives
        /// Scale 2.0 and a cooldown factor of 0.5.
        /// </summary>
        public const int Maximum = 10;

        public static void Normalize(CharacterData c)
        {
            // Resizing keeps existing levels and pads with zero, or drops entries past 99.
            if (c.skillUpgrades == null) c.skillUpgrades = new int[Rules.MoveCount];
            else if (c.skillUpgrades.Length != Rules.MoveCount)
                Array.Resize(ref c.skillUpgrades, Rules.MoveCount);
            // Clamping also repairs bad stored values; for example −2 becomes 0 and 12 becomes 10.
            for (int i = 0; i < c.skillUpgrades.Length; i++)
                c.skillUpgrades[i] = Mathf.Clamp(c.skillUpgrades[i], 0, Maximum);
        }
        /// <summary>
        /// Clamps again on read, so a character that was never normalized still yields a level from
        /// 0 to 10.
        /// </summary>
        public static int Level(CharacterData c, MoveId move)
        { return c != null && c.skillUpgrades != null && (int)move>=0&&(int)move<c.skillUpgrades.Length ?
                 Mathf.Clamp(c.skillUpgrades[(int)move], 0, Maximum) : 0; }
        public static float Scale(CharacterData c, MoveId move) { return 1f + 0.1f * Level(c, move); }
        /// <summary>
        /// Example: level 4 gives 0.8 of base; an active dragonDance multiplies by 0.6 more.
        /// </summary>
        public static float Cooldown(CharacterData c, ActorState state, MoveId move, GameRules rules)
        { return (state.Player&&move==MoveId.CurePlusPlus?5f:Rules.AttackCooldown(state,move,rules))*
                 (1f-.05f*Level(c,move))*(state.statuses.dragonDance>Rules.Now?.6f:1f); }
        /// <summary>
        /// A player's CurePlusPlus and a rogue's PoisonSting use fixed base ranges of 30 and 4
        /// before scaling; a rogue PoisonSting at level 2 reaches 4 × 1.2 = 4.8 m.
        /// </summary>
        public static float Range(CharacterData c, ActorState state, MoveId move)
        { return (state.Player&&move==MoveId.CurePlusPlus?30f:state.Player&&move==MoveId.PoisonSting&&PlayerClasses.Rogue(state.species)?4f:Rules.AttackRange(state,move)) * Scale(c,move); }
        public static float Cost(ActorState state, MoveId move)
        { return state.Player&&move==MoveId.CurePlusPlus?30f:Rules.Cost(move); }
        /// <summary>
        /// Takes the base radius from PartySkills for moves it reports as new, otherwise from
        /// EnemyMoves, and then applies the level scale.
        /// </summary>
        public static float Radius(CharacterData c, ActorState state, MoveId move)
        { return (PartySkills.New(move)?PartySkills.Radius(state,move):EnemyMoves.Radius(state,move)) * Scale(c,move); }

        /// <summary>
        /// Quadratic: +1 costs 5000, +5 costs 125000, +10 costs 500000.
        /// </summary>
        public static ulong Price(int target)
        { if (target<1||target>Maximum) throw new InvalidOperationException("Mejora fuera de rango."); return 5000UL * (ulong)target * (ulong)target; }
        /// <summary>
        /// Adds the counts of every DoorToTomorrow stack, so units split across several stacks
        /// count together.
        /// </summary>
        public static int Materials(CharacterData c)
        { return c.items.Where(i=>i.kind==ItemKind.DoorToTomorrow).Sum(i=>i.count); }
        public static string Name(CharacterData c, MoveId move)
        { return Rules.MoveName(move)+(Level(c,move)>0?" +"+Level(c,move):""); }
        public static string Description(CharacterData c, ActorState state, MoveId move, GameRules rules = null)
        {
            string text = move == MoveId.Curse || move == MoveId.PoisonSting
                ? MoveDetails.StatusAttack(move, rules ?? new GameRules(), Scale(c, move))
                : Rules.MoveDescription(move, rules);
            if (move == MoveId.Curse || move == MoveId.PoisonSting)
                text += string.Format(" Alcance: {0:0.#} m.", Range(c, state, move));
            if (FireAndDispel.IsFire(move))
                text += string.Format(" Quemadura: {0:0.#} % por impacto, {1:0.#} s; 2 % PS cada 2 s (boss: 0,2 %).",
                                                   20f, FireAndDispel.BurnDuration * Scale(c,move));
            if (state.species == 354)
            {
                // For this species the three break moves get a prefix giving their scaled
                // explosion radius.
                if(move==MoveId.ArmorBreak||move==MoveId.AttackBreak||move==MoveId.MagicBreak)
                    text="Explosión en un radio de "+Radius(c,state,move).ToString("0.#")+" m. "+text;
            }
            int level = Level(c, move);
            if (level == 0) return text;
            // Example: level 3 shows ×1.3 and −15 %.
            return "Mejora +" + level + ": daño, curación, duración y alcance ×" + Scale(c, move).ToString("0.0") +
                   "; recarga −" + (level * 5) + " %. " + text;
        }

        /// <summary>
        /// Expected level guards against a duplicate or stale request upgrading twice.
        /// </summary>
        public static void ImproveAndSave(CharacterData c, MoveId move, int expected, Action save)
        {
            // Normalize runs first so the level array exists and has Rules.MoveCount entries
            // before it is read and written below.
            Normalize(c); int level = Level(c, move);
            if (!Rules.Learned(c, move) || expected != level || level >= Maximum)
                throw new InvalidOperationException("Revisa la mejora actual de este movimiento.");
            // The price is for the next level; going from level 2 to 3 costs 5000 × 9 = 45000.
            ulong price = Price(level + 1);
            // Every upgrade uses exactly one material, whatever the level.
            if (c.gold < price || Materials(c) < 1) throw new InvalidOperationException("Necesitas el oro indicado y una Puerta al mañana.");
            var oldItems = c.items; var oldGold = c.gold;
            // Works on a clone so a failed save restores the original item list intact.
            c.items = PlayerExchange.Clone(c.items);
            // The unit is taken from the first DoorToTomorrow stack in list order.
            ItemData item = c.items.First(i => i.kind == ItemKind.DoorToTomorrow);
            // The stack is removed when its last unit is used, so no zero-count item is stored.
            if (--item.count == 0) c.items.Remove(item);
            c.gold -= price; c.skillUpgrades[(int)move] = level + 1;
            // If the save throws, the original item list, gold and level are restored and the
            // exception is rethrown so the caller sees the failure.
            try { save(); }
            catch { c.items = oldItems; c.gold = oldGold; c.skillUpgrades[(int)move] = level; throw; }
        }
    }
}
