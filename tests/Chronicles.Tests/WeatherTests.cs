// The weather, in-process: the test process hosts the one client it may (GameApp.Instance is one per process),
// the player's own scene on its frame loop, joined through the UI to a server process; the server's weather
// reply then reaches GameClient.weather. (Storms start 20+ minutes after the server does, so the presentation
// of an active storm cannot be seen here without faking the server's data.)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Chronicles.Tests
{
    public class WeatherTests
    {
        static bool Until(Func<bool> done, int seconds)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
                if (DateTime.UtcNow > end) return false;
            return true;
        }

        static string Seen() => "status: " + GameApp.Instance?.status + "\n" + ScriptedScreen.Describe();

        /// <summary>Waits for text on screen, then acts and waits for the frames that apply and draw it.</summary>
        static void On(string text, params Action[] acts)
        {
            Assert.True(Until(() => ScriptedScreen.LastFrame.Any(c => c.Text.Contains(text)), 60), "not on screen: " + text + "\n" + Seen());
            foreach (var act in acts)
            {
                int frame = ScriptedScreen.LastFrameNumber;
                act();
                Until(() => ScriptedScreen.LastFrameNumber >= frame + 3, 10);
            }
        }

        [Fact]
        public void TheServersWeatherReachesThePlayerInTheWorld()
        {
            using var data = new TempDir();
            using var folder = new TempDir();   // working folder while the scene is built, and PlayerPrefs
            Accounts.Write(data.Path, "nube");
            using var server = ServerRun.Start(data.Path);
            Directory.CreateDirectory(Path.Combine(folder.Path, "ServerData"));
            File.Copy(server.CertificatePath, Path.Combine(folder.Path, "ServerData", "server-cert.pem"));
            var build = Assembly.Load("PokemonChronicles").GetType("PokemonChronicles.Player")
                .GetMethod("BuildScene", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate<Action>();
            string prefs = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH"), cwd = Directory.GetCurrentDirectory();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder.Path);
            var loop = new Thread(() => EngineLoop.Run(() =>
            {
                Directory.SetCurrentDirectory(folder.Path);
                try { build(); } finally { Directory.SetCurrentDirectory(cwd); }
            })) { IsBackground = true, Name = "Client frame loop" };
            loop.Start();
            bool ended = false;
            try
            {
                string port = server.Port.ToString();
                On("IP / dominio manual", () => ScriptedScreen.Click("IP / dominio manual"));
                On("IP O DOMINIO", () => ScriptedScreen.Type("PUERTO", port));
                Assert.True(Until(() => ScriptedScreen.Find("PUERTO", "TextField")?.Text == port, 10), Seen());
                On("Conectar", () => ScriptedScreen.Click("Conectar"));
                On("NOMBRE DE USUARIO", () => ScriptedScreen.Type("NOMBRE DE USUARIO", "nube"),
                    () => ScriptedScreen.Type("CONTRASEÑA", "clave-segura"), () => ScriptedScreen.Click("Entrar"));
                On("Tus personajes", () => ScriptedScreen.Click("Jugar"));
                On("I  Inventario");
                var client = GameApp.Instance.client;
                Assert.NotNull(client.Player);

                // A reply that arrives while the player is in the world (the server sends one every 5 s).
                var before = client.weather;
                Assert.True(Until(() => client.weather != null && client.weather != before, 8), "no weather reply\n" + Seen());
                var weather = client.weather;
                Assert.Equal(new[] { 0, 100, 200 }, weather.Select(w => w.zone));
                // Each region's first storm is scheduled 1200 to 2100 s after the server started: still ahead.
                Assert.All(weather, w => Assert.InRange(w.next - Rules.UtcNow, 0, 2100));
            }
            finally
            {
                Application.Quit(0);
                ended = loop.Join(15000);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", prefs);
            }
            Assert.True(ended, "the client's frame loop did not end");
        }
    }
}
