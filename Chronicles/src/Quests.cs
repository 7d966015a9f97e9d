using System;

namespace Chronicles
{
    [Serializable]
    public sealed class QuestProgress { public string id; public int count; public bool claimed; }
    public sealed class QuestDefinition
    {
        public string id, title, previous;
        public QuestKind kind;
        public int region, merchant, level, species, amount;
        public ulong gold;
        public int xp;
        public ItemData[] rewards;
        /// <summary>
        /// Level and Fragments quests use amount directly. Hunt and Boss quests name the species,
        /// and Boss adds a suffix.
        /// </summary>
        public string Objective => kind == QuestKind.Level ? "Alcanza el nivel " + amount
            : kind == QuestKind.Fragments ? "Entrega " + amount + " Fragmentos antiguos"
            : "Derrota " + amount + " " + Rules.Name(species) + (kind == QuestKind.Boss ? " (boss)" : "");
        /// <summary>
        /// The giver text combines the merchant name and the region name, joined by a middle dot.
        /// </summary>
        public string Giver => Economy.MerchantName(merchant, region) + " · " + WorldContent.Name(region);
    }
}
