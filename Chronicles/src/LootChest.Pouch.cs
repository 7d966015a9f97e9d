namespace Chronicles {
public partial class LootChest {
 /// <summary>
 /// Consumables and materials drop in a pouch, accessories (ItemArt.Keys 6 to 13) in a chest. Read
 /// from the replicated icon key, so clients can tell it too.
 /// </summary>
 public bool IsPouch { get { int index = System.Array.IndexOf(ItemArt.Keys, IconKey.Value.ToString()); return !IsGold && index >= 0 && (index < 6 || index > 13); } }
}
}
