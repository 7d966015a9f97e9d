// The harness for the game's job tests: real player processes (PokemonChronicles.dll) as the dedicated
// server and as clients driven by scripted input, each on a free port of 127.0.0.1 with its own temp folders.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Chronicles;
using Xunit;
using IOPath = System.IO.Path;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chronicles.Tests
{
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = IOPath.Combine(IOPath.GetTempPath(), "chronicles-tests", Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        public void Dispose()
        {
            for (int i = 0; i < 10 && Directory.Exists(Path); i++)
                try { Directory.Delete(Path, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Thread.Sleep(200); }
        }
    }

    /// <summary>A player process: stdout+stderr captured, stdin open, killed on Dispose.</summary>
    public abstract class PlayerProcess : IDisposable
    {
        public static string PlayerDll => IOPath.Combine(IOPath.GetDirectoryName(typeof(GameApp).Assembly.Location), "PokemonChronicles.dll");
        static readonly List<Process> live = new List<Process>();
        static PlayerProcess() { AppDomain.CurrentDomain.ProcessExit += (_, _) => { lock (live) foreach (var p in live) try { p.Kill(true); } catch { } }; }

        readonly StringBuilder output = new StringBuilder();
        protected Process process;
        protected readonly TempDir home = new TempDir();   // working folder and PlayerPrefs unless given

        protected void Launch(string prefsDir, IDictionary<string, string> env, IEnumerable<string> args)
        {
            var info = new ProcessStartInfo("dotnet", args.Prepend(PlayerDll)) { WorkingDirectory = home.Path, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false) };
            info.Environment["UNITY_PERSISTENT_DATA_PATH"] = prefsDir ?? home.Path;
            info.Environment["DOTNET_NOLOGO"] = "1";
            info.Environment.Remove("CHRONICLES_FAKE_ROUTER_WAN");
            if (env != null) foreach (var kv in env) info.Environment[kv.Key] = kv.Value;
            process = new Process { StartInfo = info };
            DataReceivedEventHandler add = (_, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
            process.OutputDataReceived += add; process.ErrorDataReceived += add;
            process.Start();
            lock (live) live.Add(process);
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public string Tail(int chars = 4000) { string o = Output; return o.Length <= chars ? o : "…" + o.Substring(o.Length - chars); }
        public bool Exited => process.HasExited;

        /// <summary>True once text is in Output; false after the time or once the process ended without it.</summary>
        public bool WaitFor(string text, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            for (bool exited; ; Thread.Sleep(100))
            {
                if (exited = process.HasExited) process.WaitForExit();   // drains the output
                if (Output.Contains(text)) return true;
                if (exited || DateTime.UtcNow > until) return false;
            }
        }

        /// <summary>The exit code; throws with the output on a timeout.</summary>
        public int WaitExit(int seconds = 30)
        {
            if (!process.WaitForExit(seconds * 1000)) throw new TimeoutException($"still running after {seconds} s:\n{Tail()}");
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>Scripted-input lines to stdin.</summary>
        public void Send(params string[] lines)
        {
            lock (process) { foreach (var l in lines) process.StandardInput.WriteLine(l); process.StandardInput.Flush(); }
        }

        public virtual void Dispose()
        {
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(10000); } } catch (InvalidOperationException) { }
            lock (live) live.Remove(process);
            process.Dispose();
            home.Dispose();
        }
    }

    /// <summary>The dedicated server: `-batchmode --server --data DIR --port N --bind 127.0.0.1`.</summary>
    public sealed class ServerRun : PlayerProcess
    {
        static readonly HashSet<int> given = new HashSet<int>();
        TempDir ownData;
        public string DataDir { get; private set; }
        public int Port { get; private set; }
        public string CertificatePath => IOPath.Combine(DataDir, "server-cert.pem");

        /// <summary>Starts a server on dataDir (a temp dir when null; certificate and key written when missing), waits for the ready line.</summary>
        public static ServerRun Start(string dataDir = null, params string[] extraArgs) => Launch(dataDir, true, null, extraArgs);

        /// <summary>As Start; waitReady false returns at once, env adds environment variables, certificate false writes none.</summary>
        public static ServerRun Launch(string dataDir, bool waitReady, IDictionary<string, string> env, string[] extraArgs, bool certificate = true)
        {
            var s = new ServerRun();
            if (dataDir == null) { s.ownData = new TempDir(); dataDir = s.ownData.Path; }
            s.DataDir = IOPath.GetFullPath(dataDir);
            Directory.CreateDirectory(s.DataDir);
            if (certificate && !File.Exists(s.CertificatePath)) WriteCertificate(s.DataDir);
            var args = new List<string>(extraArgs ?? Array.Empty<string>());
            int at = args.IndexOf("--port");
            s.Port = at >= 0 ? int.Parse(args[at + 1]) : FreePort();
            args.InsertRange(0, new[] { "-batchmode", "--server", "--data", s.DataDir });
            if (at < 0) args.AddRange(new[] { "--port", s.Port.ToString() });
            if (!args.Contains("--bind")) args.AddRange(new[] { "--bind", "127.0.0.1" });
            s.Launch(null, env, args);
            if (!waitReady || s.WaitFor("CHRONICLES SERVER READY", 120)) return s;
            string o = s.Tail(); s.Dispose();
            throw new Exception("server not ready:\n" + o);
        }

        /// <summary>Writes a new self-signed server-cert.pem and server-key.pem for name into dir.</summary>
        public static void WriteCertificate(string dir, string name = "pokemon-server")
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder(); san.AddDnsName(name);
            request.CertificateExtensions.Add(san.Build());
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            Directory.CreateDirectory(dir);
            File.WriteAllText(IOPath.Combine(dir, "server-cert.pem"), cert.ExportCertificatePem());
            File.WriteAllText(IOPath.Combine(dir, "server-key.pem"), rsa.ExportPkcs8PrivateKeyPem());
        }

        /// <summary>A port free for UDP and TCP on 127.0.0.1, not given out before.</summary>
        public static int FreePort()
        {
            for (int i = 0; i < 100; i++)
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0); tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                try { using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)); }
                catch (SocketException) { continue; }
                finally { tcp.Stop(); }
                lock (given) if (port > 1024 && given.Add(port)) return port;
            }
            throw new Exception("no free port");
        }

        /// <summary>Touches shutdown.request; returns the exit code.</summary>
        public int Shutdown(int seconds = 30)
        {
            File.WriteAllText(IOPath.Combine(DataDir, "shutdown.request"), "");
            return WaitExit(seconds);
        }

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>A request to the status API (the game port unless statusPort): status code and body.</summary>
        public (int code, string body) Http(string method = "GET", string path = "/api/status", int statusPort = 0)
        {
            for (int attempt = 0; ; attempt++)
                try
                {
                    using var response = http.Send(new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{(statusPort > 0 ? statusPort : Port)}{path}"));
                    return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
                }
                catch (HttpRequestException) when (attempt < 20) { Thread.Sleep(250); }
        }

        public override void Dispose() { base.Dispose(); ownData?.Dispose(); }
    }

    /// <summary>A control of a client's `list` (screen pixels from the top left).</summary>
    public sealed record Control(int Index, string Kind, float X, float Y, float W, float H, string Text, string Label, bool Enabled)
    {
        public float CenterX => X + W / 2;
        public float CenterY => Y + H / 2;
        static readonly Regex line = new Regex(@"^#(\d+) (\w+) \((-?[\d.]+),(-?[\d.]+) ([\d.]+)x([\d.]+)\) ""(.*?)""(?: \[(.*)\])?(?: [-\d.]+\.\.[-\d.]+)?( \(disabled\))?$");
        public static Control Parse(string s)
        {
            var m = line.Match(s);
            if (!m.Success) return null;
            float F(int g) => float.Parse(m.Groups[g].Value, System.Globalization.CultureInfo.InvariantCulture);
            return new Control(int.Parse(m.Groups[1].Value), m.Groups[2].Value, F(3), F(4), F(5), F(6), m.Groups[7].Value, m.Groups[8].Value, !m.Groups[9].Success);
        }
    }

    /// <summary>A client driven by scripted input (Chronicles/player/ScriptedInput.cs).</summary>
    public sealed class ClientRun : PlayerProcess
    {
        int marks;
        ServerRun server;

        /// <summary>A client with extraArgs plus, for server, --address 127.0.0.1 --port --certificate unless extraArgs name them.</summary>
        public static ClientRun Start(ServerRun server, params string[] extraArgs) => Launch(server, null, extraArgs);

        /// <summary>As Start, with PlayerPrefs in prefsDir (kept) when not null.</summary>
        public static ClientRun Launch(ServerRun server, string prefsDir, params string[] extraArgs)
        {
            var c = new ClientRun();
            c.server = server;
            var args = new List<string>(extraArgs ?? Array.Empty<string>());
            if (server != null)   // GameApp.Arg takes the first: extraArgs win
                foreach (var (key, value) in new[] { ("--address", "127.0.0.1"), ("--port", server.Port.ToString()), ("--certificate", server.CertificatePath) })
                    if (!args.Contains(key)) args.AddRange(new[] { key, value });
            c.Launch(prefsDir, null, args);
            return c;
        }

        /// <summary>Sends `list`; returns the listing (the last frame's controls, one a line).</summary>
        public string Screen(int seconds = 30)
        {
            string mark = "> wait 0 screen-" + Interlocked.Increment(ref marks);
            Send("list", mark.Substring(2));
            if (!WaitFor(mark + "\n", seconds)) throw new TimeoutException("no listing:\n" + Tail());
            string o = Output; int end = o.IndexOf(mark + "\n", StringComparison.Ordinal);
            int start = o.LastIndexOf("> list\n", end, StringComparison.Ordinal) + 7;
            return string.Join("\n", o.Substring(start, end - start).Split('\n').Where(l => l.StartsWith("#")));
        }

        public List<Control> Controls() => Screen().Split('\n').Select(Control.Parse).Where(c => c != null).ToList();

        /// <summary>Polls Screen until it contains one of texts: that text, or null after the time.</summary>
        public string WaitScreen(int seconds, params string[] texts)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            for (; ; Thread.Sleep(300))
            {
                string screen = Screen(), hit = texts.FirstOrDefault(screen.Contains);
                if (hit != null || Exited || DateTime.UtcNow > until) return hit;
            }
        }

        public void ClickAt(Control c) => Send(FormattableString.Invariant($"mouseclick {c.CenterX} {c.CenterY}"));

        /// <summary>An exception with the screen and the output's tail (listings left out).</summary>
        public Exception Fail(string what)
        {
            string screen; try { screen = Screen(10); } catch (TimeoutException) { screen = "(none)"; }
            var log = Output.Split('\n').Where(l => !l.StartsWith("#") && l != "> list" && !l.StartsWith("> wait 0 screen-")).ToList();
            return new Exception(what + "\n--- screen:\n" + screen + "\n--- output (listings left out):\n" + string.Join("\n", log.Skip(Math.Max(0, log.Count - 60))));
        }

        /// <summary>Connects, registers or (when the account file exists) logs in, then Play(character).</summary>
        public void Enter(string user, string password = "clave-segura", string character = null)
        {
            bool exists = server != null && File.Exists(IOPath.Combine(server.DataDir, "accounts", user.ToLowerInvariant() + ".json"));
            if (Login(user, password, !exists) != "Tus personajes") throw Fail("no character list for " + user);
            Play(character);
        }

        /// <summary>Connects if needed, registers or logs in: "Tus personajes", else the refusal seen (listed below) or null.</summary>
        public string Login(string user, string password, bool register)
        {
            if (WaitScreen(90, "\"Conectar\"", "NOMBRE DE USUARIO") == "\"Conectar\"") Send("click Conectar");
            if (WaitScreen(60, "NOMBRE DE USUARIO") == null) throw Fail("not connected");
            for (int attempt = 0; ; attempt++)
            {
                // A notice (the last reply's message, 6 s) would be read as this attempt's outcome: let it go first.
                for (var until = DateTime.UtcNow.AddSeconds(8); Screen().Contains("Label (592,") && DateTime.UtcNow < until;) Thread.Sleep(300);
                string toggle = register ? "Crear una cuenta nueva" : "Ya tengo una cuenta";
                if (Screen().Contains('"' + toggle + '"')) Send("click " + toggle);
                Send("type NOMBRE DE USUARIO = " + user, "type CONTRASEÑA = " + password, "click " + (register ? "Crear cuenta" : "Entrar"));
                string seen = WaitScreen(60, "Tus personajes", "ya existe", "incorrectos", "Usuario: 3", "Servidor lleno", "ya está conectada", "Espera un momento");
                if (seen == "ya existe" && register) register = false;
                else if (seen != "Espera un momento" || attempt > 5) return seen;
                Thread.Sleep(2500);   // the server takes one attempt every 2 s
            }
        }

        /// <summary>
        /// On the character list: creates character (default starter) when missing ("Rojo" when null and there is none;
        /// null picks the first), presses its Jugar, waits for the world HUD.
        /// </summary>
        public void Play(string character = null)
        {
            var controls = Controls();
            var row = controls.FirstOrDefault(c => c.Kind == "Label" && (character == null ? c.Text.Contains(" · ") && Jugar(controls, c) != null : c.Text.StartsWith(character + " · ")));
            if (row == null)
            {
                Send("type Nuevo personaje = " + (character ??= "Rojo"), "click Comenzar aventura");
                var until = DateTime.UtcNow.AddSeconds(30);
                while ((row = (controls = Controls()).FirstOrDefault(c => c.Kind == "Label" && c.Text.StartsWith(character + " · "))) == null)
                    if (DateTime.UtcNow > until) throw Fail("character not created: " + character); else Thread.Sleep(300);
            }
            ClickAt(Jugar(controls, row) ?? throw Fail("no Jugar for " + row.Text));
            if (WaitScreen(60, "I  Inventario") == null) throw Fail("world HUD not shown");
        }

        static Control Jugar(List<Control> controls, Control row) =>
            controls.FirstOrDefault(b => b.Kind == "Button" && b.Text == "Jugar" && b.Y >= row.Y - 5 && b.Y <= row.Y + 60);

        public override void Dispose()
        {
            try { if (!process.HasExited) { Send("quit"); process.WaitForExit(3000); } } catch (IOException) { } catch (InvalidOperationException) { }
            base.Dispose();
        }
    }

    /// <summary>Accounts as AccountStore keeps them (DIR/accounts/USER.json).</summary>
    public static class Accounts
    {
        /// <summary>Registers user (before the server starts) with one character (first starter) unless null; edit runs before the save.</summary>
        public static AccountData Write(string dataDir, string user, string password = "clave-segura", Action<AccountData> edit = null, string character = "Rojo")
        {
            var store = new AccountStore(IOPath.Combine(dataDir, "accounts"));
            var account = store.Authenticate(user, password, true);
            if (character != null) AccountStore.CreateCharacter(account, character, Rules.Starters[0], 6);
            edit?.Invoke(account);
            store.Save(account);
            return account;
        }

        /// <summary>The saved account (after Shutdown).</summary>
        public static AccountData Read(string dataDir, string user) =>
            UnityEngine.JsonUtility.FromJson<AccountData>(File.ReadAllText(IOPath.Combine(dataDir, "accounts", user.ToLowerInvariant() + ".json")));
    }
}
