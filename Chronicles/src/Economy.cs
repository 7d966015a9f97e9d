/*
 * Shop catalogue, merchant placement and gold and item transactions for player characters.
 * Products is a fixed array of hand-written entries, mega stones and generated high-level
 * accessories. Merchant ids 1–6 have a position, name, role and action label. The buy, sell and
 * credit methods change the CharacterData first, then call the given save delegate, and undo their
 * own changes if save throws, rethrowing the error. It also splits gold into piles placed on a
 * spiral and rolls gold by level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    public static class Economy
    {
        /// <summary>
        /// World units, checked by CanTrade.
        /// </summary>
        public const float MerchantRange = 4f;
        public const float GoldScale = 50f;
        /// <summary>
        /// Largest pile SplitGold yields.
        /// </summary>
        public const ulong GoldPileLimit = 2000;

        /// <summary>
        /// Catalogue entry. merchant is the seller's id; every entry in Products belongs to
        /// merchant 1 or 2.
        /// </summary>
        public sealed class Product
        {
            public string sku;
            public string name;
            public int merchant;
            public int level;
            public ulong price;
            public ItemKind kind;
            public int hp, attack, special, defense;
            public float speed;
            ItemData preview;

            /// <summary>
            /// Built on first access and then reused, so its id stays fixed, whereas each Create
            /// call makes a new one.
            /// </summary>
            public ItemData Preview => preview ??= Create();

            /// <summary>
            /// Each item gets a new 32-hex-digit id and slot -1, which SellAndSave treats as not
            /// equipped. Only accessories get energy, and skus starting with "talisman" are flagged
            /// to AccessoryBase.
            /// </summary>
            public ItemData Create(int quantity = 1) => new()
            {
                id = Guid.NewGuid().ToString("N"),
                name = name,
                shopSku = sku,
                kind = kind,
                count = quantity,
                requiredLevel = level,
                slot = -1,
                hp = hp,
                attack = attack,
                special = special,
                defense = defense,
                speed = speed,
                energy = kind == ItemKind.Accessory ? EnergyContent.AccessoryBase(level, (sku ?? "").StartsWith("talisman", StringComparison.Ordinal)) : 0
            };
        }

        /// <summary>
        /// Every mega stone sells at merchant 2 for 500000 and requires level 32.
        /// </summary>
        static Product MegaStone(ItemKind kind) => new()
        {
            sku = MegaContent.Key(kind),
            name = MegaContent.Name(kind),
            merchant = 2,
            kind = kind,
            level = 32,
            price = 500000
        };

        // Stock alto del Sableye. Cada precio aumenta con el cuadrado del nivel.
        static IEnumerable<Product> HighEquipment()
        {
            // Levels below 200 carry Karakoram names and the rest Taklamakan names. For example,
            // level 120 costs 1,440,000; its amulet gives hp 1080 and defense 90, and its talisman
            // gives attack 114, special 156 and speed 0.94.
            foreach (var level in new[] { 100, 120, 150, 180, 200, 220, 250, 280, 300 })
            {
                var price = (ulong)level * (ulong)level * 100ul;
                yield return Accessory("amulet" + level, "Amuleto " + (level < 200 ? "de Karakoram" : "de Taklamakan") + " · Nv. " + level, level, price, level * 9, 0, 0, Mathf.RoundToInt(level * .75f), 0);
                yield return Accessory("talisman" + level, "Talismán " + (level < 200 ? "del glaciar" : "de las dunas") + " · Nv. " + level, level, price, 0, Mathf.RoundToInt(level * .95f), Mathf.RoundToInt(level * 1.3f), 0, .7f + level * .002f);
            }
        }

        /// <summary>
        /// The hand-written entries come first, followed by the generated ones. Lookups use
        /// FirstOrDefault, so an earlier entry with the same sku would win.
        /// </summary>
        public static readonly Product[] Products = new Product[]
        {
            new() { sku = "potion", merchant = 1, name = "Poción", kind = ItemKind.Potion, level = 5, price = 2000 },
            new() { sku = "antidote", merchant = 1, name = "Antídoto", kind = ItemKind.Antidote, level = 5, price = 40 },
            new() { sku = "clarity", merchant = 1, name = "Remedio de claridad", kind = ItemKind.Clarity, level = 5, price = 40 },
            new() { sku = "return_scroll", merchant = 1, name = "Pergamino de retorno", kind = ItemKind.ReturnScroll, level = 5, price = 300 },
            new() { sku = "awakening", merchant = 1, name = "Despertar", kind = ItemKind.Awakening, level = 5, price = 40 },
            new() { sku = "rare_candy", merchant = 1, name = "Caramelo Raro", kind = ItemKind.RareCandy, level = 5, price = 50000 },
            new() { sku = "speed_scroll", merchant = 1, name = "Pergamino de Velocidad", kind = ItemKind.SpeedScroll, level = 5, price = 20000 },
            new() { sku = "speed_scroll_premium", merchant = 1, name = "Pergamino de Velocidad Premium", kind = ItemKind.PremiumSpeedScroll, level = 5, price = 40000 },
            Accessory("amulet5", "Amuleto del alba", 5, 2000, 50, 0, 0, 4, 0),
            Accessory("talisman5", "Talismán del vigor", 5, 2000, 0, 5, 7, 0, .2f),
            Accessory("amulet15", "Amuleto del guardián", 15, 8000, 125, 0, 0, 10, 0),
            Accessory("talisman15", "Talismán del poder", 15, 8000, 0, 13, 18, 0, .4f),
            Accessory("amulet30", "Amuleto del firmamento", 30, 25000, 260, 0, 0, 22, 0),
            Accessory("talisman30", "Talismán ancestral", 30, 25000, 0, 28, 38, 0, .7f),
            MegaStone(ItemKind.Venusaurite),
            MegaStone(ItemKind.CharizarditeX),
            MegaStone(ItemKind.CharizarditeY),
            MegaStone(ItemKind.Blastoisinite),
            MegaStone(ItemKind.Gardevoirite),
            MegaStone(ItemKind.Banettite),
            MegaStone(ItemKind.Beedrillite)
        }.Concat(HighEquipment()).ToArray();

        static Product Accessory(string sku, string name, int level, ulong price, int hp, int attack, int special, int defense, float speed) => new()
        {
            sku = sku,
            name = name,
            merchant = 2,
            kind = ItemKind.Accessory,
            level = level,
            price = price,
            hp = hp,
            attack = attack,
            special = special,
            defense = defense,
            speed = speed
        };

        /// <summary>
        /// Everything except accessories of level 100+ is sold everywhere. Levels 100–199 also
        /// appear in Karakoram, and Taklamakan offers every level.
        /// </summary>
        public static bool Available(Product product, int zone) =>
            product.kind != ItemKind.Accessory || product.level < 100 ||
            (WorldContent.ParentRegion(zone) == WorldContent.Karakoram && product.level < 200) || WorldContent.ParentRegion(zone) == WorldContent.Taklamakan;

        /// <summary>
        /// For example, 4500 yields 2000, 2000 and 500. Zero yields nothing.
        /// </summary>
        public static IEnumerable<ulong> SplitGold(ulong total)
        {
            while (total > 0)
            {
                var pile = Math.Min(total, GoldPileLimit);
                yield return pile;
                total -= pile;
            }
        }

        public static Vector3 GoldPileOffset(int index)
        {
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
            // Golden-angle steps combined with a radius growing as the square root of the index
            // spread the piles evenly. Index 0 sits at 0.65 and index 4 at 3.3.
            const float golden = 137.50776405f * Mathf.Deg2Rad;
            var angle = index * golden;
            var radius = index == 0 ? .65f : 1.65f * Mathf.Sqrt(index);
            return new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// Ids 5 and 6 have fixed world positions whatever the zone. Ids 1–4 are offset from the
        /// zone's refuge, and any other id gets the same offset as id 2.
        /// </summary>
        public static Vector3 MerchantPosition(int id, int zone = 0) =>
            id == 6 ? new Vector3(1046, 2, 510) : id == 5 ? new Vector3(510, 2, 1046) :
                WorldContent.Refuge(zone) + (id == 4 ? new Vector3(0, 0, 11) :
                id == 3 ? new Vector3(0, 0, -9) : new Vector3(id == 1 ? -9 : 9, 0, 5));

        /// <summary>
        /// Only id 1's name depends on the zone. Unknown ids get an empty name.
        /// </summary>
        public static string MerchantName(int id, int zone = 0) => id switch
        {
            1 => zone == WorldContent.Karakoram ? "Delibird" : "Kecleon",
            2 => "Sableye",
            3 => "Alakazam",
            4 => "Meowth",
            5 => "Slowbro",
            6 => "Slowbro",
            _ => ""
        };

        public static string MerchantRole(int id) => id switch
        {
            1 => "Comerciante",
            2 => "Comerciante",
            3 => "Alquimista",
            4 => "Almacenamiento",
            5 => "Guardián",
            6 => "Guardián",
            _ => "Comerciante"
        };

        public static string MerchantAction(int id) => id switch
        {
            1 => "Comerciar",
            2 => "Comerciar",
            3 => "Alquimia",
            4 => "Almacén",
            5 => "Hablar",
            6 => "Hablar",
            _ => "Comerciar"
        };

        /// <summary>
        /// The merchant's position is computed for the actor's current zone.
        /// </summary>
        public static bool CanTrade(ActorState actor, int merchant) =>
            merchant is >= 1 and <= 6 && actor.Player && !actor.Down &&
            WorldContent.IsOutdoor(actor.zone) &&
            Vector3.Distance(actor.position, MerchantPosition(merchant, actor.zone)) <= MerchantRange;

        public static ulong RollGold(int level)
        {
            var clampedLevel = Mathf.Clamp(level, 1, 300);
            // Random.Range's integer maximum is exclusive, hence the +1. For example, level 10
            // yields 50..100 inclusive.
            return (ulong)UnityEngine.Random.Range(clampedLevel * 5, clampedLevel * 10 + 1);
        }

        public static ulong SellPrice(ItemData item)
        {
            var product = Products.FirstOrDefault(p => p.sku == item.shopSku);
            // Catalogue items sell for a quarter of their price, so a potion sells for 500.
            return product != null ? product.price / 4 :
                item.kind switch
                {
                    ItemKind.DoorToTomorrow => 20000,
                    ItemKind.RareCandy => 12500,
                    ItemKind.SpeedScroll => 5000,
                    ItemKind.PremiumSpeedScroll => 10000,
                    ItemKind.Potion => 500,
                    ItemKind.ReturnScroll => 75,
                    ItemKind.Awakening => 10,
                    ItemKind.Antidote or ItemKind.Clarity => 10,
                    ItemKind.Phoenix => 100,
                    ItemKind.Material => 250,
                    ItemKind.MysticShard => 125,
                    _ => (ulong)((item.requiredLevel < 15 ? 2000 : item.requiredLevel < 30 ? 8000 : 25000) * (1 + Mathf.Clamp(item.rarity, 0, 2))) / 4
                };
        }

        // Mover dinero y objetos siempre respalda la ficha antes de publicar
        // el nuevo estado. Si el disco rechaza la operación, todo se revierte.
        public static void CreditAndSave(CharacterData character, ulong amount, Action save)
        {
            // A zero amount is rejected with the same message as an overflow.
            if (amount == 0 || character.gold > ulong.MaxValue - amount)
                throw new InvalidOperationException("No puedes llevar más pokédólares.");
            var old = character.gold;
            character.gold += amount;
            try { save(); }
            catch { character.gold = old; throw; }
        }

        public static ItemData BuyAndSave(CharacterData character, int merchant, string sku, int quantity, Action save)
        {
            // The sku must belong to the given merchant. Accessories and mega stones can only be
            // bought one at a time.
            var product = Products.FirstOrDefault(p => p.merchant == merchant && p.sku == sku);
            if (product == null || quantity < 1 || quantity > 99 ||
                ((product.kind == ItemKind.Accessory || MegaContent.IsStone(product.kind)) && quantity != 1))
                throw new InvalidOperationException("Compra inválida.");
            // checked throws OverflowException instead of wrapping.
            var cost = checked(product.price * (ulong)quantity);
            if (character.gold < cost) throw new InvalidOperationException("No tienes suficientes pokédólares.");
            // With the inventory full, a purchase still passes if it is not an accessory and an
            // item of the same kind is already held.
            var stack = product.kind != ItemKind.Accessory && character.items.Any(i => i.kind == product.kind);
            if (character.items.Count >= PlayerExchange.InventorySlots && !stack) throw new InvalidOperationException("Inventario lleno (100 espacios).");
            var bought = product.Create(quantity);
            var oldGold = character.gold;
            // Gold is taken before the item is added and restored here only if AddItemAndSave
            // throws.
            character.gold -= cost;
            try { Rules.AddItemAndSave(character, bought, save); }
            catch { character.gold = oldGold; throw; }
            return bought;
        }

        public static ulong SellAndSave(CharacterData character, string itemId, int quantity, Action save)
        {
            var item = character.items.Find(i => i.id == itemId);
            // The item must exist and be unequipped, and quantity must be between 1 and its count.
            if (item == null || item.slot >= 0 || quantity < 1 || quantity > item.count)
                throw new InvalidOperationException("Selecciona un objeto no equipado y una cantidad válida.");
            var total = checked(SellPrice(item) * (ulong)quantity);
            if (character.gold > ulong.MaxValue - total)
                throw new InvalidOperationException("No puedes llevar más pokédólares.");
            // The position is kept so that a fully sold item can be reinserted where it was on
            // rollback.
            var index = character.items.IndexOf(item);
            var oldCount = item.count;
            var oldGold = character.gold;
            item.count -= quantity;
            if (item.count == 0) character.items.RemoveAt(index);
            character.gold += total;
            try { save(); }
            catch
            {
                character.gold = oldGold;
                item.count = oldCount;
                // Reinserts only when the sale removed the item.
                if (!character.items.Contains(item)) character.items.Insert(index, item);
                throw;
            }
            return total;
        }
    }

    public static class EmberBalance
    {
        public static int DoorDrops(ActorState enemy, float roll)
        {
            // A boss of species 493 always drops 1, or 2 when roll < 0.45. Other bosses drop 1 at
            // roll < 0.35, rank 3 at roll < 0.10, and everyone else drops 0.
            if (enemy.Boss && enemy.species == 493) return 1 + (roll < .45f ? 1 : 0);
            if (roll < (enemy.Boss ? .35f : enemy.rank == 3 ? .10f : 0)) return 1;
            return 0;
        }
    }
}
