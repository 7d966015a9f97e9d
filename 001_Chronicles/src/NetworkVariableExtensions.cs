namespace Chronicles
{
    public enum AlchemyResult{Success,Preserved,Destroyed}
    public enum EnemyRank{Normal,Champion,Giant,Elite}
    public enum DamageKind{Physical,Special,Periodic,Environment}
    /// <summary>
    /// These members have implicit ordinal values, so reordering them changes the underlying
    /// numbers.
    /// </summary>
    public enum CombatStatus{Sleep,Freeze,Slow,DefenseDown,SpecialDown,AttackUp,Coraza,AttackDown,SpecialUp,AncientPower,Bleed,Burn}
}
