/*
 * Declares the enums shared across the game; where members get explicit numbers, those values stay
 * fixed even if members are reordered.
 */
namespace Chronicles
{
    public enum AlchemyResult{Success,Preserved,Destroyed}
    public enum EnemyRank{Normal,Champion,Giant,Elite}
    public enum DamageKind{Physical,Special,Periodic,Environment}
    /// <summary>
    /// Explicit values leave gaps, so numbering jumps: BossWave is 16 and MoveHit is 23.
    /// </summary>
    public enum EffectKind{Attack,Damage,LevelUp=3,Evolve,Revive,ChestSpawn,Gold,Item,Heal,Status,XP,Area,Telegraph,Impact,BossWave=16,MagicProjectile,ArceusType,DimensionalArena,MoveHit=23,DeathExplosion}
    public enum ActorAnimation{None,Dash=2,Attack,Special,Item,Faint,Form}
    /// <summary>
    /// Each value is a distinct bit, so flags can be combined with bitwise OR.
    /// </summary>
    public enum ActorFlags{Player=1,Boss=4,Summon=8,Awakened=16,Shiny=32}
    public enum MerchantKind{Recycling=1,Soporte=3,Vault,GymDowntown,GymMountain}
    public enum PkElement{Fire,Water,Electric,Ice}
    /// <summary>
    /// These members have implicit ordinal values, so reordering them changes the underlying
    /// numbers.
    /// </summary>
    public enum CombatStatus{Sleep,Freeze,Slow,DefenseDown,SpecialDown,AttackUp,Coraza,AttackDown,SpecialUp,AncientPower,Bleed,Burn}
}
