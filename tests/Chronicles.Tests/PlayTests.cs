// The world's jobs through the player: move (walk and run) and the region gates, fight and loot, dungeons with
// the refuge and the return when downed. A real server and client each (Harness.cs); results are read from
// the client's screen and from the accounts the server saved.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Chronicles.Tests
{
    public class PlayTests
    {
        // ---- what the world HUD shows (GameUI) ----

        /// <summary>The minimap's "X: 500.0    Z: 110.0": the player's position.</summary>
        static Vector2 Position(string screen)
        {
            var m = Regex.Match(screen, @"""X: (-?[\d.]+)    Z: (-?[\d.]+)""");
            Assert.True(m.Success, "no position on screen:\n" + screen);
            return new Vector2(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        /// <summary>The player's panel "PS 125 / 342": health and its maximum.</summary>
        static (int hp, int max) Health(string screen)
        {
            var m = Regex.Match(screen, @"""PS (\d+) / (\d+) ");
            Assert.True(m.Success, "no health on screen:\n" + screen);
            return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        /// <summary>The region's heading at the top of the HUD ("VALLE AURORA").</summary>
        static string Region(ClientRun client) => client.Controls().First(c => c.Kind == "Label" && c.X == 800 && c.Y == 26).Text;

        /// <summary>The target panel's "1.6 m · 125 PS": the selected actor's health, or -1 with none in view.</summary>
        static int TargetHealth(string screen)
        {
            var m = Regex.Match(screen, @"""[\d.]+ m · (\d+) PS""");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }

        static int Experience(string screen) => int.Parse(Regex.Match(screen, @"""EXPERIENCIA  (\d+) / ").Groups[1].Value);

        /// <summary>Polls the screen until it satisfies check; returns that screen, or throws with it after the time.</summary>
        static string Until(ClientRun client, int seconds, Func<string, bool> check, string what, params string[] each)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                if (each.Length > 0) client.Send(each);
                string screen = client.Screen();
                if (check(screen)) return screen;
                if (DateTime.UtcNow > until || client.Exited) throw client.Fail(what);
                Thread.Sleep(200);
            }
        }

        static void Seed(CharacterData c, Vector3 position, int zone, int level)
        {
            c.position = position; c.zone = zone; c.level = level;
        }

        /// <summary>Logs in to an account written beforehand and plays its character (the first when null).</summary>
        static void Join(ClientRun client, string user, string character = null)
        {
            Assert.Equal("Tus personajes", client.Login(user, "clave-segura", false));
            client.Play(character);
        }

        // ---- move ----

        /// <summary>
        /// W held walks the character north over the server's ticks (a tick of dt 0 moves nothing); at the
        /// Karakoram tunnel the guardian sends a level-20 character back with its notice, while a level-100
        /// one passes into Karakoram and runs on with Shift.
        /// </summary>
        [Fact]
        public void Move_WalksOverServerTicks_AndTheGateTurnsBackALowLevel()
        {
            using var data = new TempDir();
            Accounts.Write(data.Path, "viajero", edit: a =>
            {
                Seed(a.characters[0], new Vector3(500, 0, 1040), WorldContent.Valley, 20);
                Seed(AccountStore.CreateCharacter(a, "Alta", Rules.Starters[0], 6), new Vector3(500, 0, 1040), WorldContent.Valley, 100);
            });
            using var server = ServerRun.Start(data.Path);
            using var client = ClientRun.Start(server);
            Join(client, "viajero", "Rojo");

            Assert.Equal(new Vector2(500, 1040), Position(client.Screen()));
            client.Send("key w 1");
            var walked = Position(client.Screen());
            Assert.True(walked.y > 1041.5f && walked.y < 1050 && Mathf.Abs(walked.x - 500) < .5f, "W for 1 s: " + walked);

            // Into Karakoram (z ≥ 1050), which needs level 100.
            client.Send("key w 3");
            string guardian = Until(client, 20, s => s.Contains("GUARDIÁN DEL TÚNEL"), "no guardian notice");
            var refused = DateTime.UtcNow;
            Assert.Contains("Para entrar en Karakoram necesitas nivel 100. Tu nivel actual es 20.", guardian);
            Assert.True(Position(guardian).y <= 1050, "went past the gate: " + Position(guardian));
            client.Send("click Entendido");
            Until(client, 10, s => !s.Contains("GUARDIÁN"), "the notice stays");
            Assert.Equal("VALLE AURORA", Region(client));
            // The refusal also stays 6 s as the HUD's notice (GameClient.Reply), over a change of character.
            Until(client, 10, s => !s.Contains("necesitas nivel"), "the refusal's notice stays");

            // A character of level 100 walks through, with the guardian's leave: the server sends a session
            // at most one guardian message per 8 s (GameServer.NotifyGuardian), so the walk starts after them.
            client.Send("click Personajes");
            Until(client, 20, s => s.Contains("Tus personajes"), "no character list");
            client.Play("Alta");
            var rest = refused.AddSeconds(8.5) - DateTime.UtcNow;
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
            client.Send("key w 3");
            Until(client, 20, s => s.Contains("Tu nivel es suficiente. Puedes pasar a Karakoram."), "level 100 not let pass");
            client.Send("click Entendido", "key w 1");
            string inside = Until(client, 20, s => s.Contains("\"KARAKORAM\"") && !s.Contains("GUARDIÁN"), "level 100 not let into Karakoram");
            Assert.True(Position(inside).y > 1051, "not into Karakoram: " + Position(inside));
            Assert.DoesNotContain("necesitas nivel", inside);

            // Shift held with W runs (runSpeed 7 against walkSpeed 4): clearly more ground than the walk's second.
            client.Send("key shift+w 1");
            var ran = Position(client.Screen());
            Assert.True(ran.y - Position(inside).y > 1.4f * (walked.y - 1040) && Mathf.Abs(ran.x - 500) < .5f, $"W for 1 s: {walked}; Shift+W for 1 s: {Position(inside)} to {ran}");
        }

        // ---- fight and loot ----

        /// <summary>
        /// A level-60 character waits at a valley spawn point: the enemy that comes is targeted with Tab and
        /// struck with 1 until defeated (experience arrives, its drops lie on the ground);
        /// E picks the drops up, the gold into the purse; Cura on itself (selected by a click on it) heals.
        /// </summary>
        [Fact]
        public void Fight_DamageExperienceHealAndDrops_ThenLootIsPickedUp()
        {
            using var data = new TempDir();
            Accounts.Write(data.Path, "cazadora", edit: a =>
            {
                var c = a.characters[0];
                // The valley's spawn point nearest the refuge (GameWorld.BuildRegion's grid, as EconomyServer works it out).
                Seed(c, EconomyServer.NearestSpawn().place, WorldContent.Valley, 60);
                c.health = 400; c.gold = 0;
                c.equippedMoves = new[] { (int)MoveId.Physical, (int)Rules.Special(c.starter), (int)MoveId.Cure, -1 };
            });
            // No champions or giants (up to 6 times the health): the enemy falls in a few blows.
            File.WriteAllText(Path.Combine(data.Path, "server.json"), "{\"playerLimitVersion\":1,\"championChance\":0,\"giantChance\":0}");
            using var server = ServerRun.Start(data.Path);
            using var client = ClientRun.Start(server);
            Join(client, "cazadora");
            Assert.Equal(0, Experience(client.Screen()));

            string screen = Until(client, 30, s => TargetHealth(s) > 0, "no enemy to target", "key tab");
            // Blows until its health is gone (at level 60 one or a few).
            Until(client, 40, s => s.Contains("Enemigo derrotado") || Experience(s) > 0, "the enemy is not defeated", "key tab", "key 1", "wait 0.6");
            int experience = Experience(Until(client, 10, s => Experience(s) > 0, "no experience"));
            Assert.True(experience >= 60 + 18 * 5, "experience " + experience);   // a level-5 enemy's worth
            Until(client, 10, s => Regex.IsMatch(s, @"""(Oro|Cofre) · Rojo · \d+ s""|""E · Recoger (oro|cofre)"""), "no drop");

            // Loot: E picks up the nearest drop within 4 m, one a press.
            for (int i = 0; i < 8 && Regex.IsMatch(client.Screen(), @"""(Oro|Cofre) · |""E · Recoger"); i++)
                client.Send("key e", "wait 0.5");
            // Cura (slot 3) on itself, selected by a click on it (a click on a drop would pick it up).
            screen = Until(client, 10, s => s.Contains("\"0.0 m · "), "cannot select itself", "mouseclick 960 540");
            var (hp, max) = Health(screen);
            Assert.True(hp < max * 3 / 4, $"PS {hp} / {max}");
            client.Send("key 3");
            Until(client, 10, s => Health(s).hp > hp + max / 4, "Cura does not heal from " + hp);
            client.Send("key c");
            screen = Until(client, 10, s => Regex.IsMatch(s, @"""[\d,.]+ pokédólares"""), "no purse");
            ulong purse = ulong.Parse(Regex.Match(screen, @"""([\d,.]+) pokédólares""").Groups[1].Value.Replace(",", "").Replace(".", ""));
            Assert.True(purse >= 25, "purse " + purse);   // Economy.RollGold: at least 5 a level of the enemy

            Assert.Equal(0, server.Shutdown());
            var saved = Accounts.Read(data.Path, "cazadora").characters[0];
            Assert.Equal(purse, saved.gold);
            Assert.Equal(experience, saved.xp);
        }

        // ---- dungeons, refuge and return ----

        /// <summary>
        /// At the Taklamakan refuge E makes it the return point. Later (the account then holds a poisoned,
        /// weak character by the Gruta del Rocío) E enters the dungeon and E again leaves it; the poison
        /// fells the character, and "Regresar al refugio" brings it back, healed, to Taklamakan's refuge.
        /// </summary>
        [Fact]
        public void Dungeon_PortalInAndBack_RefugeSet_ReturnWhenDowned()
        {
            using var data = new TempDir();
            var refuge = WorldContent.Refuge(WorldContent.Taklamakan);
            Accounts.Write(data.Path, "exploradora", edit: a => Seed(a.characters[0], refuge, WorldContent.Taklamakan, 200));
            using var server = ServerRun.Start(data.Path);
            int max;
            using (var client = ClientRun.Start(server))
            {
                Join(client, "exploradora");
                Assert.Contains("E · Fijar este refugio como punto de retorno", client.Screen());
                client.Send("key e");
                Until(client, 10, s => s.Contains("Punto de retorno establecido en el refugio de Taklamakan."), "refuge not set");
                max = Health(client.Screen()).max;
            }
            // Once the server has let the player go (and saved it), the account is changed on disk.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!server.Http().body.Contains("\"playersOnline\":0"))
                if (DateTime.UtcNow > until) throw new Exception("the player stays online"); else Thread.Sleep(250);
            var account = Accounts.Read(data.Path, "exploradora");
            var c = account.characters[0];
            Assert.Equal(WorldContent.Taklamakan, c.refugeRegion);
            var entrance = WorldContent.Entrance(1);
            Seed(c, new Vector3(entrance.x, 0, entrance.y - 4), WorldContent.Valley, 200);
            // Poison takes 2 % of the maximum every 2 s: down after about 16 s.
            c.health = max * .15f; c.poisonUntil = Rules.UtcNow + 600;
            new AccountStore(Path.Combine(data.Path, "accounts")).Save(account);

            using var second = ClientRun.Start(server);
            Join(second, "exploradora");
            Assert.Contains("E · Entrar en Gruta del Rocío", second.Screen());
            second.Send("key e");
            Until(second, 10, s => s.Contains("\"GRUTA DEL ROCÍO\""), "not in the dungeon");
            Assert.Contains("E · Regresar a Valle Aurora", second.Screen());
            second.Send("wait 2", "key e");   // portals: one each 2 s
            string back = Until(second, 10, s => s.Contains("\"VALLE AURORA\""), "not back in the valley");
            Assert.True(Vector2.Distance(Position(back), new Vector2(entrance.x, entrance.y - 8)) < 1, "back at " + Position(back));

            Until(second, 40, s => s.Contains("Tu compañero ha caído"), "not downed by the poison");
            second.Send("click Regresar al refugio");
            string home = Until(second, 10, s => s.Contains("\"TAKLAMAKAN\""), "not returned to the Taklamakan refuge");
            Assert.True(Vector2.Distance(Position(home), new Vector2(refuge.x, refuge.z)) < 1, "returned to " + Position(home));
            Assert.Equal((max, max), Health(home));
            Assert.DoesNotContain("Tu compañero ha caído", home);
        }
    }
}
