/*
 * Prices and resolves accessory enhancement up to +10 through a quote-then-attempt flow, and rolls
 * enhancement levels and shard drops from random inputs. Quote fixes odds, gold and shard cost for
 * the next level under a one-time token that expires 30 after now. AttemptAndSave re-derives that
 * quote, charges gold and shards, applies success, break or no change, then calls save and undoes
 * every in-memory change if save throws. Randomness is passed in, so the caller picks its source.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    /// <summary>
    /// consumed is not serialized, so it guards the quote only in memory.
    /// </summary>
    [Serializable] public sealed class AlchemyQuote { public string token; public string itemId; public int current, target, fragments, successPercent, breakOnFailurePercent; public ulong gold; public double expires; [NonSerialized] public bool consumed; }
    public static class Alchemy
    {
        /// <summary>
        /// Indexed by target minus one: target 1 gives 95%, target 10 gives 10%.
        /// </summary>
        static readonly int[] Success = { 95, 90, 80, 70, 60, 50, 40, 30, 20, 10 };
        public static int SuccessPercent(int target) { return Success[Mathf.Clamp(target, 1, 10) - 1]; }
        public static int BreakOnFailurePercent(int target) { return target <= 3 ? 10 : target <= 6 ? 25 : 50; }
        public static int Fragments(int target) { return target <= 3 ? 1 : target <= 6 ? 2 : target <= 9 ? 3 : 5; }
        /// <summary>
        /// Target 3 on a level 20 item costs 500 × 3 × 3 × 2 = 9000; checked arithmetic throws
        /// OverflowException instead of wrapping.
        /// </summary>
        public static ulong Cost(ItemData item, int target)
        {
            checked { return (ulong)500 * (ulong)target * (ulong)target * (item.requiredLevel < 15 ? (ulong)1 : item.requiredLevel < 30 ? (ulong)2 : (ulong)4); }
        }
        public static int Shards(CharacterData c) { return c.items.Where(i => i.kind == ItemKind.MysticShard).Sum(i => i.count); }
        public static AlchemyQuote Quote(ItemData item, double now)
        {
            // Only unequipped accessories (slot below zero) at +0 to +9 qualify.
            if (item == null || item.kind != ItemKind.Accessory || item.slot >= 0 || item.enhancement < 0 || item.enhancement >= 10) throw new InvalidOperationException("Elige un accesorio no equipado con mejora inferior a +10.");
            int target = item.enhancement + 1;
            return new AlchemyQuote { token = Guid.NewGuid().ToString("N"), itemId = item.id, current = item.enhancement, target = target, fragments = Fragments(target), gold = Cost(item, target), successPercent = SuccessPercent(target), breakOnFailurePercent = BreakOnFailurePercent(target), expires = now + 30 };
        }
        public static AlchemyResult AttemptAndSave(CharacterData c, AlchemyQuote q, string token, double now, Func<float> random, Action save)
        {
            if (q == null || q.consumed || q.token != token || now > q.expires) throw new InvalidOperationException("La oferta ha caducado. Solicita un nuevo intento.");
            // Marked used before the remaining checks, so any failed attempt still spends the
            // token.
            q.consumed = true;
            // Re-quoting throws if the item is gone and exposes any change in level, price or
            // shard need since quoting.
            ItemData item = c.items.Find(i => i.id == q.itemId); AlchemyQuote exact = Quote(item, now);
            if (item.enhancement != q.current || exact.target != q.target || exact.gold != q.gold || exact.fragments != q.fragments) throw new InvalidOperationException("El objeto ha cambiado. Solicita una nueva oferta.");
            if (c.gold < q.gold) throw new InvalidOperationException("No tienes suficientes pokédólares.");
            if (Shards(c) < q.fragments) throw new InvalidOperationException("No tienes suficientes Fragmentos Místicos.");
            // Snapshots list, per-item counts and gold for the rollback below.
            ItemData[] items = c.items.ToArray(); int[] counts = items.Select(i => i.count).ToArray(); ulong gold = c.gold; int old = item.enhancement;
            bool success = random() * 100f < SuccessPercent(q.target);
            // The break chance applies only after a failure and uses a second draw.
            bool destroyed = !success && random() * 100f < BreakOnFailurePercent(q.target);
            c.gold -= q.gold; int remaining = q.fragments;
            // Shards come from stacks in list order and empty stacks are removed: needing 3 from
            // stacks of 2 and 5 leaves one stack of 4.
            foreach (ItemData shard in c.items.Where(i => i.kind == ItemKind.MysticShard).ToArray())
            {
                int used = Math.Min(remaining, shard.count); shard.count -= used; remaining -= used; if (shard.count == 0) c.items.Remove(shard); if (remaining == 0) break;
            }
            if (success) item.enhancement++; else if (destroyed) c.items.Remove(item);
            try { save(); }
            catch { c.gold = gold; item.enhancement = old; c.items.Clear(); c.items.AddRange(items); for (int i = 0; i < items.Length; i++) items[i].count = counts[i]; throw; }
            return success ? AlchemyResult.Success : destroyed ? AlchemyResult.Destroyed : AlchemyResult.Preserved;
        }
        /// <summary>
        /// Rank clamps to 0..2 and each weight row sums to 100. Rank 0, roll 0.9: value 90, minus
        /// 80 leaves 10, minus 14 goes below 0, so +1.
        /// </summary>
        public static int RollEnhancement(int rank, float roll)
        {
            int[][] weights = { new[] { 80, 14, 5, 1 }, new[] { 65, 20, 10, 4, 1 }, new[] { 45, 25, 16, 8, 4, 2 } };
            // Capping the roll below 1 keeps value under 100, so the loop normally returns.
            float value = Mathf.Clamp(roll, 0, .999999f) * 100f;
            for (int i = 0; i < weights[Mathf.Clamp(rank, 0, 2)].Length; i++) { value -= weights[Mathf.Clamp(rank, 0, 2)][i]; if (value < 0) return i; }
            return weights[Mathf.Clamp(rank, 0, 2)].Length - 1;
        }
        /// <summary>
        /// Rank 0 gives one shard 20% of the time; rank 1 gives 1 or 2 half the time; higher ranks
        /// always give 2 to 4, for example quantity 0.7 gives 2 + min(2, 2) = 4.
        /// </summary>
        public static int RollShards(int rank, float chance, float quantity)
        {
            if (rank <= 0) return chance < .2f ? 1 : 0;
            if (rank == 1) return chance < .5f ? 1 + Mathf.Min(1, (int)(Mathf.Clamp01(quantity) * 2)) : 0;
            return 2 + Mathf.Min(2, (int)(Mathf.Clamp01(quantity) * 3));
        }
    }
}
