// The economy jobs through the player: items and equipment, move loadout, shops, vault, alchemy, move
// upgrades, quests, automatic items and trade. One server for the class; each case has its own account,
// written before the server starts (gold, items, level, place), and its own client. Results are read on
// the client's screen and in the account file the server saves after each operation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Chronicles;
using UnityEngine;
using Xunit;

namespace Chronicles.Tests
{
    /// <summary>
    /// Fixture shared by every test of EconomyTests: its constructor writes all accounts and
    /// server.json into one temporary directory and only then starts the server on it, so each
    /// account is already on disk when the server first reads it. Dispose stops the server before
    /// deleting the directory.
    /// </summary>
    public sealed class EconomyServer : IDisposable
    {
        /// <summary>
        /// Both the server's data path and the place Saved reads account files from.
        /// </summary>
        public readonly TempDir Data = new TempDir();
        public readonly ServerRun Server;

        /// <summary>A point in the valley (zone 0): a merchant's place (0: the refuge) plus an offset.</summary>
        public static Vector3 At(int merchant, float dx = 0, float dz = 0) =>
            (merchant == 0 ? WorldContent.Refuge(0) : Economy.MerchantPosition(merchant, 0)) + new Vector3(dx, 0, dz);

        public static ItemData Item(ItemKind kind, int count = 1) => Rules.Consumable(kind, count);
        /// <summary>
        /// First throws InvalidOperationException when no product has the sku; each call creates a
        /// new ItemData.
        /// </summary>
        public static ItemData Product(string sku) => Economy.Products.First(p => p.sku == sku).Create();

        /// <summary>
        /// The valley's spawn point nearest its refuge and its species, found the way the world builder lays
        /// them out (GameWorld.Build.cs: a 70-unit grid jittered by System.Random(4409 + region), 60 m from the refuge).
        /// </summary>
        public static (Vector3 place, int species) NearestSpawn()
        {
            // The grid steps 90, 160, … 860 on each axis, 12 values each, so 144 cells; each draws
            // two jitters in [-15, 15) in x-then-z order.
            var region = WorldContent.Regions[0]; var random = new System.Random(4409 + region.id); int count = 0;
            // Starting at float.MaxValue lets the first point kept always become the best.
            var best = (place: Vector3.zero, species: 0, distance: float.MaxValue);
            for (float z = 90; z < 900; z += 70)
                for (float x = 90; x < 900; x += 70)
                {
                    var local = new Vector2(x + (float)random.NextDouble() * 30 - 15, z + (float)random.NextDouble() * 30 - 15);
                    float distance = Vector2.Distance(local, region.refuge);
                    // Points within 60 m are skipped after their jitter is drawn but before count
                    // advances, so they use up random draws but no species.
                    if (distance < 60) continue;
                    // Species cycle through region.species over the kept points only: the k-th
                    // kept point gets species[k % length].
                    int species = region.species[count++ % region.species.Length];
                    var p = region.ToWorld(local);
                    // Distance is measured on the region's local plane; the strict < keeps the
                    // earlier of two equally near points.
                    if (distance < best.distance) best = (new Vector3(p.x, 0, p.y), species, distance);
                }
            return (best.place, best.species);
        }

        /// <summary>
        /// Rewrites the account's first character: zone 0, worldVersion 2, the given level, place
        /// and gold, and an emptied item list, before edit adds its own items; edit may be null.
        /// </summary>
        void Seed(string user, int level, Vector3 place, Action<CharacterData> edit, ulong gold = 0, string name = "Rojo") =>
            Accounts.Write(Data.Path, user, character: name, edit: a =>
            {
                var c = a.characters[0];
                c.level = level; c.position = place; c.zone = 0; c.worldVersion = 2; c.gold = gold; c.items.Clear();
                edit?.Invoke(c);
            });

        public EconomyServer()
        {
            // Potions and automatic items away from the refuge (it heals within 12 m) and from the
            // enemies (spawn points lie 60 m and more from it).
            Seed("objetos", 40, At(0, 0, 28), c =>
            {
                // Health 20 leaves room for a potion's heal to show on screen.
                c.health = 20;
                c.items.Add(Item(ItemKind.Potion, 2)); c.items.Add(Product("venusaurite")); c.items.Add(Product("amulet5"));
            });
            Seed("movimientos", 40, At(0, 0, 28), null);
            // 1.5 m from merchant 1, inside the 4 m that E searches, with 4 materials to sell and
            // 10000 gold to buy.
            Seed("tienda", 20, At(1, 0, -1.5f), c => c.items.Add(Item(ItemKind.Material, 4)), 10000);
            // 12 m in front of Kecleon (the camera looks along +z).
            Seed("lejos", 20, At(1, 0, -12), null, 10000);
            // Three potions and 5000 gold; the vault test ends with 4000 gold, 2 potions in the
            // bag and 1 potion with 1000 gold in the vault.
            Seed("almacen", 20, At(4, 0, -1.5f), c => c.items.Add(Item(ItemKind.Potion, 3)), 5000);
            // One upgrade attempt takes 500 gold and one shard, so 3000 → 2500 gold and 2 → 1
            // shards.
            Seed("alquimia", 20, At(3, 0, 1.5f), c => { c.items.Add(Product("amulet5")); c.items.Add(Item(ItemKind.MysticShard, 2)); }, 3000);
            // The move upgrade test expects 3000 gold and no door left, so the upgrade takes 5000
            // gold and the item.
            Seed("mejoras", 20, At(3, 0, 1.5f), c => c.items.Add(Item(ItemKind.DoorToTomorrow)), 8000);
            Seed("misiones", 20, At(1, 0, -1.5f), c =>
            {
                // hunt_0_23_0 is the quest the test claims and hunt_0_24_0 the one it abandons.
                c.quests.Add(new QuestProgress { id = "hunt_0_23_0", count = 8 });
                c.quests.Add(new QuestProgress { id = "hunt_0_24_0", count = 3 });
            });
            var (spawn, species) = NearestSpawn();
            // y is zeroed before normalizing so the offset stays on the ground: the hunter stands
            // 4 m from the spawn point on the side toward the refuge.
            var toRefuge = (At(0) - spawn); toRefuge.y = 0;
            // Level 60 fells a spawn's enemy in a few blows, even a "Party" one (10 times the health, a chance
            // that rises with the players near when it appears, PartyContent.Chance).
            Seed("cazador", 60, spawn + toRefuge.normalized * 4, c => c.quests.Add(new QuestProgress { id = "hunt_0_" + species + "_0" }));
            Seed("automatico", 40, At(0, -28, 0), c =>
            {
                c.health = 20; c.items.Add(Item(ItemKind.Potion, 3));
                // Four empty slots with automation off: the test turns it on and picks the potion
                // through the buttons.
                c.autoItems = new AutoItemSettings { enabled = false, slots = Enumerable.Range(0, 4).Select(_ => new AutoItemSlot()).ToArray() };
            });
            // 6 m apart and 22 m from the refuge. The seller starts at 0 gold, so any gold on its
            // saved account means the sale went through.
            Seed("vendedor", 20, At(0, -3, 22), c => c.items.Add(Item(ItemKind.Potion, 3)), 0, "Vendedora");
            Seed("comprador", 20, At(0, 3, 22), null, 1000, "Compradora");
            // No champions or giants (up to 6 times the health; 28 % of spawns by default): the hunter's
            // enemy falls within the quest test's time.
            File.WriteAllText(Path.Combine(Data.Path, "server.json"), "{\"playerLimitVersion\":1,\"championChance\":0,\"giantChance\":0}");
            Server = ServerRun.Start(Data.Path);
        }

        /// <summary>The account as last saved, once check holds (the server saves after each operation).</summary>
        public AccountData Saved(string user, Func<CharacterData, bool> check, int seconds = 20)
        {
            // Polls every 250 ms until check holds or the time runs out.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            AccountData account = null;
            while (true)
            {
                // An IOException, as when the file is read mid-write, keeps the previous read and
                // tries again.
                try { account = Accounts.Read(Data.Path, user); } catch (IOException) { }
                // && binds tighter than ||, so once the time runs out the last account read is
                // returned even if check fails, or null if no read ever succeeded, and callers'
                // .characters[0] then throws.
                if (account != null && check(account.characters[0]) || DateTime.UtcNow > until) return account;
                Thread.Sleep(250);
            }
        }

        public void Dispose() { Server.Dispose(); Data.Dispose(); }
    }

    /// <summary>
    /// Every test enters with its own seeded user, so tests sharing the one server touch separate
    /// account files.
    /// </summary>
    public sealed class EconomyTests : IClassFixture<EconomyServer>
    {
        readonly EconomyServer game;
        public EconomyTests(EconomyServer game) { this.game = game; }

        /// <summary>One client in the world per user (the processes start together, then each enters).</summary>
        ClientRun[] Play(params string[] users)
        {
            // All client processes start first, then each enters in turn; if any Enter throws,
            // every client is disposed and the exception rethrown.
            var clients = users.Select(_ => ClientRun.Start(game.Server)).ToArray();
            try { for (int i = 0; i < users.Length; i++) clients[i].Enter(users[i]); }
            catch { foreach (var c in clients) c.Dispose(); throw; }
            return clients;
        }

        ClientRun Play(string user) => Play(new[] { user })[0];

        static void Expect(ClientRun c, params string[] texts)
        {
            // A null from WaitScreen after 15 s fails the test with the texts joined by " | ".
            if (c.WaitScreen(15, texts) == null) throw c.Fail("not on screen: " + string.Join(" | ", texts));
        }

        /// <summary>Clicks the button named so in the list row whose label starts with row.</summary>
        static void ClickInRow(ClientRun c, string row, string button)
        {
            var controls = c.Controls();
            // The first enabled label in Controls order whose text starts with row, compared
            // ordinally.
            var label = controls.Where(l => l.Kind == "Label" && l.Enabled && l.Text.StartsWith(row, StringComparison.Ordinal)).FirstOrDefault() ?? throw c.Fail("no row " + row);
            // Only enabled buttons with exactly that text from 2 above the label to 60 below it
            // count, and the topmost wins: a label at Y 200 accepts buttons at Y 198 to 260.
            var found = controls.Where(b => b.Kind == "Button" && b.Text == button && b.Enabled && b.Y >= label.Y - 2 && b.Y <= label.Y + 60)
                .OrderBy(b => b.Y).FirstOrDefault() ?? throw c.Fail($"no {button} in row {row}");
            c.ClickAt(found);
        }

        /// <summary>
        /// Sums counts over every stack of that kind, so split stacks add up.
        /// </summary>
        static int Count(CharacterData c, ItemKind kind) => c.items.Where(i => i.kind == kind).Sum(i => i.count);

        static int Health(ClientRun c)
        {
            // Reads the first "PS current / max" on the screen, as "PS 20 / 698 gives 20; -1 when
            // none is shown.
            var m = Regex.Match(c.Screen(), @"""PS (\d+) / \d+");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }

        [Fact]
        public void Items_potion_heals_mega_stone_changes_form_accessory_is_equipped()
        {
            using var c = Play("objetos");
            c.Send("click I  Inventario");
            Expect(c, "Poción ×2");
            Assert.Equal(20, Health(c));
            ClickInRow(c, "Poción ×2", "Usar");
            // 45 % of the maximum (698 at level 40).
            var until = DateTime.UtcNow.AddSeconds(15);
            while (Health(c) < 300 && DateTime.UtcNow < until) Thread.Sleep(300);
            // From 20, 45 % of 698 adds about 314, giving about 334.
            Assert.InRange(Health(c), 300, 698);
            // A mega stone shows its own button (and only the final form can use it); items share a 2 s wait.
            Thread.Sleep(2500);
            ClickInRow(c, "Venusaurita", "Megaevolucionar");
            Expect(c, "\"Recarga 60 min\"");
            ClickInRow(c, "Amuleto del alba", "1");
            Expect(c, "\"Desequipar\"");
            // Waits for the equipped accessory, the last step, so the potion and mega stone
            // results are in the same save.
            var saved = game.Saved("objetos", x => x.items.Any(i => i.slot == 0)).characters[0];
            // Two potions seeded, one used.
            Assert.Equal(1, Count(saved, ItemKind.Potion));
            Assert.Equal(1, saved.megaForm);
            Assert.True(saved.megaUntil > 0 && saved.megaReadyAt > 0);
            Assert.Equal("amulet5", saved.items.Single(i => i.slot == 0).shopSku);
        }

        [Fact]
        public void Move_loadout_equips_a_learned_move_into_a_slot()
        {
            using var c = Play("movimientos");
            c.Send("click K  Movimientos", "click Tecla 3");
            Expect(c, "Tecla 3: Vacía");
            ClickInRow(c, "Nv. 6 · Cura", "Usar en 3");
            Expect(c, "\"Tecla 3: Cura\"");
            // Index 2 is key 3; the wait treats a negative entry as an empty slot.
            Assert.Equal((int)MoveId.Cure, game.Saved("movimientos", x => x.equippedMoves[2] >= 0).characters[0].equippedMoves[2]);
        }

        [Fact]
        public void Shop_buys_and_sells_at_the_merchant_in_range_and_refuses_out_of_range()
        {
            var clients = Play("tienda", "lejos");
            using var c = clients[0];
            using var far = clients[1];
            c.Send("key e");
            Expect(c, "Kecleon · Provisiones");
            // Typing a quantity of 2 relabels the row buttons to "Comprar ×2".
            c.Send("type Cantidad = 2");
            Expect(c, "\"Comprar ×2\"");
            ClickInRow(c, "Poción", "Comprar ×2");
            Expect(c, "Has comprado: Poción ×2");
            c.Send("click Vender");
            Expect(c, "Fragmento antiguo · Tienes 4");
            ClickInRow(c, "Fragmento antiguo", "Vender ×2");
            Expect(c, "Venta realizada: +500 pokédólares.");
            var saved = game.Saved("tienda", x => Count(x, ItemKind.Material) == 2).characters[0];
            // 10000 − 4000 for two potions + 500 for two materials = 6500.
            Assert.Equal(10000UL - 4000 + 500, saved.gold);
            Assert.Equal(2, Count(saved, ItemKind.Potion));
            Assert.Equal(2, Count(saved, ItemKind.Material));

            // E finds no merchant within 4 m; a click on Kecleon (shown 12 m ahead) asks the server, which refuses.
            far.Send("key e");
            var name = far.Controls().FirstOrDefault(l => l.Kind == "Label" && l.Text == "Kecleon") ?? throw far.Fail("Kecleon not shown");
            // The label is drawn above the point 1.8 m over the merchant; the click aims 1 m over it.
            float x = name.X + 104, y = name.Y + 28;
            string seen = null;
            // Tries clicks 10, 26, 42, 58, 74 and 90 below the reference point, waiting 2 s after
            // each for the refusal and stopping at the first seen.
            for (int dy = 10; dy <= 90 && seen == null; dy += 16)
            {
                far.Send(FormattableString.Invariant($"mouseclick {x} {y + dy}"));
                seen = far.WaitScreen(2, "Acércate al comerciante (4 m).");
            }
            Assert.NotNull(seen);
            Assert.DoesNotContain("Kecleon · Provisiones", far.Screen());
            // The check is always true, so this is the first account read: gold must be untouched.
            Assert.Equal(10000UL, game.Saved("lejos", x => true).characters[0].gold);
        }

        [Fact]
        public void Vault_deposits_and_withdraws_gold_and_items_at_Meowth()
        {
            using var c = Play("almacen");
            c.Send("key e");
            Expect(c, "MEOWTH · ALMACÉN DE LA CUENTA");
            // More than the purse holds is refused.
            c.Send("type Tu oro = 5001", "click Depositar oro");
            Expect(c, "No se puede depositar esa cantidad.");
            c.Send("type Tu oro = 1500", "click Depositar oro");
            Expect(c, "Oro guardado: 1");
            c.Send("type Unidades = 2");
            Expect(c, "\"Guardar ×2\"");
            // Stores 2 of the 3 potions; the withdraw below takes one back from the vault's row.
            ClickInRow(c, "Poción ×3", "Guardar ×2");
            Expect(c, "\"Retirar ×2\"");
            c.Send("type Unidades = 1");
            Expect(c, "\"Retirar ×1\"");
            ClickInRow(c, "Poción ×2", "Retirar ×1");
            c.Send("type Tu oro = 500", "click Retirar oro");
            // 5000 − 1500 + 500 = 4000 in the purse and 1500 − 500 = 1000 in the vault.
            var account = game.Saved("almacen", x => x.gold == 4000 && Count(x, ItemKind.Potion) == 2);
            Assert.Equal(4000UL, account.characters[0].gold);
            Assert.Equal(2, Count(account.characters[0], ItemKind.Potion));
            Assert.Equal(1000UL, account.vault.gold);
            Assert.Equal(1, account.vault.items.Single(i => i.kind == ItemKind.Potion).count);
        }

        [Fact]
        public void Alchemy_quotes_then_attempts_and_takes_its_price()
        {
            using var c = Play("alquimia");
            c.Send("key e");
            Expect(c, "Alakazam · Alquimia");
            c.Send("click Amuleto del alba");
            Expect(c, "Mejora actual: +0 / +10");
            c.Send("click Revisar intento de mejora");
            Expect(c, "Coste: 500 pokédólares y 1 Fragmentos Místicos.");
            c.Send("click Aceptar riesgo y mejorar");
            // An attempt may succeed or fail, and either way the price is taken.
            Expect(c, "¡Alquimia exitosa! El accesorio ahora es +1.", "La alquimia falló");
            var saved = game.Saved("alquimia", x => x.gold < 3000).characters[0];
            Assert.Equal(2500UL, saved.gold);
            Assert.Equal(1, Count(saved, ItemKind.MysticShard));
        }

        [Fact]
        public void Move_upgrade_improves_a_move_and_takes_its_price()
        {
            using var c = Play("mejoras");
            c.Send("key e", "click Mejorar movimientos");
            Expect(c, "ALAKAZAM · MEJORAR MOVIMIENTOS");
            c.Send("click Golpe físico");
            Expect(c, "Grado +0 → +1");
            c.Send("click Preparar mejora", "click Confirmar mejora a +1");
            Expect(c, "Movimiento mejorado: Golpe físico +1");
            var saved = game.Saved("mejoras", x => x.gold < 8000).characters[0];
            // 8000 − 5000 = 3000.
            Assert.Equal(3000UL, saved.gold);
            Assert.Equal(0, Count(saved, ItemKind.DoorToTomorrow));
            Assert.Equal(1, saved.skillUpgrades[(int)MoveId.Physical]);
        }

        [Fact]
        public void Quests_accept_claim_and_abandon_at_the_giver()
        {
            using var c = Play("misiones");
            c.Send("key e");
            Expect(c, "Kecleon · Provisiones");
            c.Send("click Misiones");
            Expect(c, "DIARIO DE MISIONES");
            // Accepts the quest on offer, which the save later shows as the only one outside
            // hunt_0_23_.
            c.Send("click Aceptar misión");
            Expect(c, "Misión aceptada: ");
            string ready = QuestContent.Get("hunt_0_23_0").title, left = QuestContent.Get("hunt_0_24_0").title;
            c.Send("click Activas", "click " + ready);
            Expect(c, "\"Entregar y recibir recompensas\"");
            c.Send("click Entregar y recibir recompensas");
            Expect(c, "Misión completada: " + ready);
            c.Send("click " + left, "click Abandonar misión", "click Confirmar abandono");
            // Waits for the abandon, the last step, so the claim and the accept are already saved.
            var saved = game.Saved("misiones", x => x.quests.All(q => q.id != "hunt_0_24_0")).characters[0];
            Assert.True(saved.quests.Single(q => q.id == "hunt_0_23_0").claimed);
            Assert.DoesNotContain(saved.quests, q => q.id == "hunt_0_24_0");
            var accepted = saved.quests.Single(q => !q.id.StartsWith("hunt_0_23_", StringComparison.Ordinal));
            Assert.False(accepted.claimed);
            // Seeded with 0 gold and no items, so the gold and the three potions come only from
            // the claim.
            Assert.Equal(QuestContent.Get("hunt_0_23_0").gold, saved.gold);
            Assert.Equal(3, Count(saved, ItemKind.Potion));
        }

        [Fact]
        public void Quest_kill_credit_counts_an_enemy_defeated()
        {
            using var c = Play("cazador");
            // The enemy of the spawn point 4 m away comes for the player: target it (Tab) and strike (1).
            var until = DateTime.UtcNow.AddSeconds(60);
            CharacterData saved;
            // Each round waits at most 1 s for a save with a kill, then sends Tab and 1 again, for
            // up to 60 s.
            while ((saved = game.Saved("cazador", x => x.quests[0].count > 0, 1).characters[0]).quests[0].count == 0 && DateTime.UtcNow < until)
                c.Send("key tab 0.05", "key 1 0.05");
            // The count must reach 1 but stay within the quest's 8.
            Assert.InRange(saved.quests[0].count, 1, 8);
            c.Send("key j");
            // The journal shows the saved count over 8.
            Expect(c, "\"" + saved.quests[0].count + " / 8\"");
        }

        [Fact]
        public void Automatic_items_configured_by_the_buttons_use_a_potion_when_health_is_low()
        {
            using var c = Play("automatico");
            c.Send("click O · Configurar");
            Expect(c, "Objetos automáticos");
            c.Send("click Automatización desactivada");
            Expect(c, "\"Automatización activada\"");
            // The first "Poción" button is the first slot's.
            c.Send("click Poción");
            Expect(c, "RANURA 1 · Poción");
            // Waits until a potion has been used; with health seeded at 20 the slot fires without
            // further input.
            var saved = game.Saved("automatico", x => Count(x, ItemKind.Potion) < 3).characters[0];
            Assert.Equal((int)ItemKind.Potion, saved.autoItems.slots[0].kind);
            Assert.True(saved.autoItems.enabled);
            Assert.True(Count(saved, ItemKind.Potion) < 3);
            // Above the seeded 20, so the potion healed.
            Assert.True(Health(c) > 20);
        }

        [Fact]
        public void Trade_exchanges_an_item_and_gold_and_saves_both()
        {
            var clients = Play("vendedor", "comprador");
            using var seller = clients[0];
            using var buyer = clients[1];
            Expect(seller, "\"Compradora · Nv. 20\"");
            // Selects the buyer by its name label and sends the trade request with T.
            seller.Send("click Compradora · Nv. 20", "key t");
            Expect(buyer, "\"Aceptar solicitud\"");
            buyer.Send("click Aceptar solicitud");
            Expect(seller, "INTERCAMBIO CON COMPRADORA");
            // Offers 2 of the seller's 3 potions.
            seller.Send("type TU MOCHILA = 2", "click Ofrecer");
            Expect(buyer, "Poción ×2");
            // The buyer's gold field is the first text field below Y 700 and is typed into by its
            // index.
            var field = buyer.Controls().First(f => f.Kind == "TextField" && f.Y > 700);
            buyer.Send("type #" + field.Index + " = 700", "click Ofrecer oro");
            Expect(seller, "\"700 pokédólares\"");
            seller.Send("click Aceptar intercambio");
            Expect(buyer, "El otro jugador ha aceptado");
            buyer.Send("click Aceptar intercambio");
            Expect(seller, "Intercambio completado.");
            var sold = game.Saved("vendedor", x => x.gold > 0).characters[0];
            var bought = game.Saved("comprador", x => x.gold < 1000).characters[0];
            // The seller goes 0 → 700 gold and 3 → 1 potions; the buyer 1000 → 300 gold and 0 → 2
            // potions.
            Assert.Equal(700UL, sold.gold);
            Assert.Equal(1, Count(sold, ItemKind.Potion));
            Assert.Equal(300UL, bought.gold);
            Assert.Equal(2, Count(bought, ItemKind.Potion));
        }
    }
}
