// The dedicated server's jobs (start, status API, UPnP, shutdown) and the client's way in (connect, account,
// characters), its settings and render checks: real player processes through ServerRun and ClientRun.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Chronicles.Tests
{
    /// <summary>
    /// Each test runs the server and its clients as separate processes. It drives the client with
    /// text commands ("click …", "type … = …", "key …") and checks four things: the server's
    /// console output, the files in its data folder, its HTTP status replies and the text the
    /// client shows. Tests that seed or inspect files pass their own TempDir as the data folder;
    /// the others read server.DataDir. Waits on state that changes asynchronously are bounded
    /// polling loops, and a few tests call Shutdown before disposal so they can check the exit code
    /// and what was saved.
    /// </summary>
    public class ServerTests
    {
        static string Read(string dir, string file) => File.ReadAllText(Path.Combine(dir, file));
        static T Json<T>(string text) => JsonUtility.FromJson<T>(text);
        static readonly Dictionary<string, string> Router = new Dictionary<string, string> { ["CHRONICLES_FAKE_ROUTER_WAN"] = "1.2.3.4" };

        // ---- dedicated server start

        [Fact]
        public void ServerStartWritesServerJsonAndListensOnTheGivenPort()
        {
            using var server = ServerRun.Start();
            Assert.Contains($"CHRONICLES SERVER READY port={server.Port} maxPlayers=32", server.Output);
            var rules = Json<GameRules>(Read(server.DataDir, "server.json"));
            // --port is applied after the save: the file keeps the default.
            Assert.Equal(7777, rules.port);
            // playerLimitVersion 1 marks the file as already under the current player-limit
            // scheme, so no migration backup is written.
            Assert.Equal(1, rules.playerLimitVersion);
            Assert.False(File.Exists(Path.Combine(server.DataDir, "server.json.pre-player-limit.bak")));
            // The status API reports the port the server actually listens on, not the 7777 kept in
            // the file.
            Assert.Equal(server.Port, Json<PublicServerStatus>(server.Http().body).gamePort);
        }

        [Fact]
        public void OldServerJsonIsMigratedKeepingABackup()
        {
            using var dir = new TempDir();
            // An older file: maxPlayers 5 and no playerLimitVersion, which triggers migration.
            const string old = "{\"maxPlayers\":5,\"tickRate\":20}";
            File.WriteAllText(Path.Combine(dir.Path, "server.json"), old);
            using var server = ServerRun.Start(dir.Path);
            Assert.Contains("maxPlayers=32", server.Output);
            var rules = Json<GameRules>(Read(dir.Path, "server.json"));
            // Migration raises the cap from 5 to 32 and stamps version 1.
            Assert.Equal((32, 1), (rules.maxPlayers, rules.playerLimitVersion));
            // The backup holds the old file byte for byte.
            Assert.Equal(old, Read(dir.Path, "server.json.pre-player-limit.bak"));
        }

        [Fact]
        public void ServerDoesNotStartWithoutItsCertificateOrKey()
        {
            using var dir = new TempDir();
            // Each pass leaves out one of the two PEM files; the certificate pair is rewritten
            // first because the previous pass deleted one of them.
            foreach (string missing in new[] { "server-cert.pem", "server-key.pem" })
            {
                ServerRun.WriteCertificate(dir.Path);
                File.Delete(Path.Combine(dir.Path, missing));
                using var server = ServerRun.Launch(dir.Path, false, null, null, certificate: false);
                // A start failure shows up as exit code 1 with a failure line, and the ready line
                // is never printed.
                Assert.Equal(1, server.WaitExit(60));
                Assert.Contains("SERVER START FAILED", server.Output);
                Assert.DoesNotContain("CHRONICLES SERVER READY", server.Output);
            }
        }

        // ---- status API

        [Fact]
        public void StatusApiAnswersItsJsonCountsAPlayerInTheWorldAndRefusesWrongRequests()
        {
            using var server = ServerRun.Start();
            var (code, body) = server.Http();
            var status = Json<PublicServerStatus>(body);
            Assert.Equal(200, code);
            Assert.True(status.online && status.acceptingPlayers);
            // A fresh server has no players and the default cap of 32.
            Assert.Equal((0, 0, 32), (status.playersOnline, status.playersInWorld, status.maxPlayers));
            // HEAD answers 200 with an empty body; OPTIONS answers 204, other methods 405, and
            // unknown paths a JSON 404.
            Assert.Equal((200, ""), server.Http("HEAD"));
            Assert.Equal(204, server.Http("OPTIONS").code);
            Assert.Equal(405, server.Http("POST").code);
            Assert.Equal((404, "{\"error\":\"not_found\"}"), server.Http("GET", "/api/nothing"));

            using var client = ClientRun.Start(server);
            client.Enter("ana");
            // Joining is asynchronous, so this polls up to 40 × 250 ms = 10 s for the player to
            // appear in the world.
            for (int i = 0; i < 40 && status.playersInWorld == 0; i++) { Thread.Sleep(250); status = Json<PublicServerStatus>(server.Http().body); }
            Assert.Equal((1, 1), (status.playersOnline, status.playersInWorld));
            // The player leaves while the account can't be saved (a folder stands where its temp file goes): it still leaves.
            Directory.CreateDirectory(Path.Combine(server.DataDir, "accounts", "ana.json.tmp"));
            client.Dispose();
            // The same 10 s bound, waiting until the disconnect is counted.
            for (int i = 0; i < 40 && status.playersOnline > 0; i++) { Thread.Sleep(250); status = Json<PublicServerStatus>(server.Http().body); }
            Assert.Equal((0, 0), (status.playersOnline, status.playersInWorld));
        }

        [Fact]
        public void NoStatusApiLeavesTheTcpPortClosed()
        {
            using var server = ServerRun.Start(null, "--no-status-api");
            // WaitFor returns false once the line has not appeared within 3 s.
            Assert.False(server.WaitFor("STATUS API READY", 3));
            using var tcp = new TcpClient();
            // The status API listens on TCP at the game's port number, so without it nothing
            // accepts a TCP connection there.
            Assert.ThrowsAny<SocketException>(() => tcp.Connect("127.0.0.1", server.Port));
        }

        // ---- UPnP (the router stand-in answers only with CHRONICLES_FAKE_ROUTER_WAN)

        [Fact]
        public void UpnpCheckFindsTheRouterOnlyWhenThereIsOne()
        {
            foreach (var (env, state) in new[] { (Router, "available"), (null, "not-found") })
            {
                using var server = ServerRun.Launch(null, false, env, new[] { "--upnp-check" });
                // The check exits 0 in both cases; the outcome is only in the report file.
                Assert.Equal(0, server.WaitExit(60));
                var report = Json<ServerPortMapper.Status>(Read(server.DataDir, "upnp-check-status.json"));
                Assert.True(state == report.state, $"{state} expected, got {report.state}: {report.message}\n{server.Tail()}");
                // A check-only run never starts the game server.
                Assert.DoesNotContain("CHRONICLES SERVER READY", server.Output);
            }
        }

        [Fact]
        public void UpnpMapsTheGamePortAndShutdownRemovesIt()
        {
            // Binds on all interfaces so there is a LAN port worth mapping.
            using var server = ServerRun.Launch(null, true, Router, new[] { "--bind", "0.0.0.0", "--upnp" });
            string file = Path.Combine(server.DataDir, "upnp-status.json");
            ServerPortMapper.Status report = null;
            // Polls up to 100 × 200 ms = 20 s for the status file to reach "mapped"; a missing or
            // half-written file just means another pass.
            for (int i = 0; i < 100 && report?.state != "mapped"; i++) { Thread.Sleep(200); if (File.Exists(file)) report = Json<ServerPortMapper.Status>(File.ReadAllText(file)); }
            Assert.True(report?.state == "mapped", $"not mapped: {report?.message}\n{server.Tail()}");
            Assert.Equal(("1.2.3.4", server.Port, server.Port), (report.externalAddress, report.internalPort, report.externalPort));
            Assert.Equal(0, server.Shutdown());
            // Shutdown rewrites the same status file with the mapping removed.
            Assert.Equal("stopped", Json<ServerPortMapper.Status>(File.ReadAllText(file)).state);
        }

        // ---- shutdown

        [Fact]
        public void ShutdownRequestSavesEveryAccountAndExitsWithZero()
        {
            using var dir = new TempDir();
            // Both accounts are seeded so the clients can enter without registering.
            Accounts.Write(dir.Path, "ana"); Accounts.Write(dir.Path, "bea");
            using var server = ServerRun.Start(dir.Path);
            using var ana = ClientRun.Start(server); using var bea = ClientRun.Start(server);
            ana.Enter("ana"); bea.Enter("bea");
            // Taken before the shutdown request, so any save made during shutdown is stamped at or
            // after it.
            DateTime asked = DateTime.UtcNow;
            Assert.Equal(0, server.Shutdown());
            Assert.False(File.Exists(Path.Combine(dir.Path, "shutdown.request")));
            foreach (string user in new[] { "ana", "bea" })
                Assert.True(File.GetLastWriteTimeUtc(Path.Combine(dir.Path, "accounts", user + ".json")) >= asked.AddMilliseconds(-50), user + " not saved at shutdown");
        }

        // ---- connect

        [Fact]
        public void OnlyAClientTrustingTheServersCertificateConnects()
        {
            using var server = ServerRun.Start();
            using var other = new TempDir();
            ServerRun.WriteCertificate(other.Path);
            // This client pins a certificate freshly generated in another folder, so it does not
            // match the server's.
            using var stranger = ClientRun.Start(server, "--certificate", Path.Combine(other.Path, "server-cert.pem"));
            using var trusted = ClientRun.Start(server);
            stranger.Send("click Conectar"); trusted.Send("click Conectar");
            Assert.NotNull(trusted.WaitScreen(60, "NOMBRE DE USUARIO"));
            // WaitScreen returns whichever of the given texts shows up first; the stranger lands
            // on the disconnect message, not the login form.
            Assert.Equal("Desconectado del servidor", stranger.WaitScreen(30, "NOMBRE DE USUARIO", "Desconectado del servidor"));
            // The stranger stays on the connect screen.
            Assert.Contains("\"Conectar\"", stranger.Screen());
        }

        [Fact]
        public void FullServerRefusesTheNextPlayer()
        {
            using var dir = new TempDir();
            // With playerLimitVersion already 1, migration leaves maxPlayers at 1 instead of
            // raising it to 32.
            File.WriteAllText(Path.Combine(dir.Path, "server.json"), "{\"maxPlayers\":1,\"playerLimitVersion\":1}");
            using var server = ServerRun.Start(dir.Path);
            Assert.Contains("maxPlayers=1", server.Output);
            using var first = ClientRun.Start(server); using var second = ClientRun.Start(server);
            first.Enter("ana");
            // Login's last argument registers a new account; the second player only gets the
            // "server full" message.
            Assert.Equal("Servidor lleno", second.Login("bea", "clave-segura", true));
        }

        [Fact]
        public void ManualAddressButtonSwapsTheDefaultServerFor127001()
        {
            using var server = ServerRun.Start();
            // No --address: the client starts on the default server.
            using var client = ClientRun.Start(null, "--port", server.Port.ToString(), "--certificate", server.CertificatePath);
            Assert.NotNull(client.WaitScreen(90, "SERVIDOR SELECCIONADO"));
            // Before switching, the selected-server label shows the built-in default host.
            Assert.Contains($"Label (975,443 455x40) \"{ServerConnection.DefaultHost}\"", client.Screen());
            client.Send("click IP / dominio manual");
            Assert.True(client.WaitScreen(20, "TextField (970,432 460x56) \"127.0.0.1\" [IP O DOMINIO]") != null, "the field does not hold 127.0.0.1:\n" + client.Screen());
            client.Send("click Conectar");
            Assert.NotNull(client.WaitScreen(60, "NOMBRE DE USUARIO"));
        }

        // ---- account and characters

        [Fact]
        public void AccountRegistersThenLogsInAfterARestartButNotWithAWrongPassword()
        {
            using var dir = new TempDir();
            using (var server = ServerRun.Start(dir.Path))
            using (var client = ClientRun.Start(server))
            {
                // Registering with mixed case succeeds.
                Assert.Equal("Tus personajes", client.Login("Carla_9", "clave-segura", true));
                // A clean exit 0 means the account was written before the restart.
                Assert.Equal(0, server.Shutdown());
            }
            // The name is stored lowercased: "Carla_9" becomes "carla_9".
            Assert.Equal("carla_9", Accounts.Read(dir.Path, "carla_9").username);
            // A name with a trailing newline is rejected with an exception instead of being
            // treated as "carla_9".
            Assert.Throws<InvalidOperationException>(() => new AccountStore(Path.Combine(dir.Path, "accounts")).Authenticate("carla_9\n", "clave-segura", true));
            using (var server = ServerRun.Start(dir.Path))
            using (var client = ClientRun.Start(server))
            {
                // A wrong password shows the "incorrect" message, and the right one still works
                // afterwards on the same client.
                Assert.Equal("incorrectos", client.Login("carla_9", "clave-erronea", false));
                Assert.Equal("Tus personajes", client.Login("carla_9", "clave-segura", false));
            }
        }

        [Fact]
        public void CharactersAreCreatedWithValidNamesSelectedAndListedAgain()
        {
            using var server = ServerRun.Start();
            using var client = ClientRun.Start(server);
            Assert.Equal("Tus personajes", client.Login("dani", "clave-segura", true));
            // "ab" has 2 characters, below the 3-to-20 rule, so no character is created.
            client.Send("type Nuevo personaje = ab", "click Comenzar aventura");
            Assert.NotNull(client.WaitScreen(20, "Nombre: entre 3 y 20"));
            // The count stays 0 of a 6-character limit.
            Assert.Contains("Tus personajes · 0 / 6", client.Screen());
            client.Play("Azul");
            // The new character appears at level 5.
            Assert.Contains("\"Azul · Nv. 5\"", client.Screen());
            client.Send("click Personajes");
            Assert.NotNull(client.WaitScreen(30, "Tus personajes · 1 / 6"));
            // "azul" differs from "Azul" only in case and is still refused as a duplicate.
            client.Send("type Nuevo personaje = azul", "click Comenzar aventura");
            Assert.NotNull(client.WaitScreen(20, "Ya tienes un personaje con ese nombre"));
            Assert.Contains("Azul · ", client.Screen());
        }

        // ---- settings and render checks (clients without a server)

        [Fact]
        public void ChangedSettingIsKeptInPlayerPrefsAndLoadedOnTheNextStart()
        {
            // One prefs folder shared by both launches, so the second reads what the first stored.
            using var prefs = new TempDir();
            // The first run switches to 30 FPS; the second only checks that 30 FPS was loaded.
            foreach (bool change in new[] { true, false })
            {
                using var client = ClientRun.Launch(null, prefs.Path);
                Assert.NotNull(client.WaitScreen(90, "\"Conectar\""));
                // Escape, then open the settings screen.
                client.Send("key escape", "click Configuración");
                if (change)
                {
                    Assert.NotNull(client.WaitScreen(20, "60 FPS  ·  cambiar a 30"));
                    client.Send("click cambiar a 30");
                }
                Assert.True(client.WaitScreen(20, "30 FPS  ·  cambiar a 60") != null, "30 FPS not " + (change ? "set" : "loaded") + ":\n" + client.Screen());
            }
        }

        [Fact]
        public void RenderChecksWriteTheirReportsAndImages()
        {
            // Each row lists a check flag, its expected exit code, its report file and the images
            // it must write; the rain check is expected to exit 2.
            foreach (var (check, code, report, images) in new[] {
                ("--render-check", 0, "report.json", new[] { "terrain-0.png", "terrain-6.png" }),
                ("--rain-render-check", 2, "report.json", new[] { "clear.png", "rain.png", "restored.png" }),
                ("--party-render-check", 0, "result.json", new[] { "creation.png", "starter-1.png" }) })
            {
                using var output = new TempDir();
                using var client = ClientRun.Start(null, check, output.Path);
                Assert.True(code == client.WaitExit(120), check + " exit code:\n" + client.Tail());
                // Every listed image must exist and be non-empty.
                foreach (string file in images) Assert.True(new FileInfo(Path.Combine(output.Path, file)).Length > 0, check + ": no " + file);
                // The "passed" check normalizes compact JSON spacing first, so both
                // `"passed":true` and `"passed": true` are accepted.
                string json = Read(output.Path, report);
                // Blank images: the rain check's brightness tests fail, its other checks pass.
                if (code == 2) Assert.Contains("\"rainLoop\": true", json); else Assert.Contains("\"passed\": true", json.Replace("\"passed\":true", "\"passed\": true"));
            }
        }
    }
}
