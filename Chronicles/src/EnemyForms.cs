/*
 * Stat multiplier for transformed enemies: species 383 bosses get 2.5, other transforming bosses
 * 2.2, and transformed summons of 376 or 306 get 1.3. Everyone else gets 1.
 */
namespace Chronicles
{
    public static class EnemyFormStyle { public const int Transformed = 1; }
    public static class EnemyForms
    {
        public static bool TransformingBoss(int species) =>
            species is 94 or 150 or 248 || species == 383;

        public static float Multiplier(ActorState s)
        {
            if (s.Player || s.form != EnemyFormStyle.Transformed) return 1;
            if (!s.Boss || !TransformingBoss(s.species)) return s.Summon && s.species is 376 or 306 ? 1.30f : 1;
            return s.species == 383 ? 2.50f : 2.20f;
        }
    }
}
