/*
 * Tests the launcher end to end. Some tests start the built executable under mono with
 * command-line switches and check its exit code and the files it writes. Others drive UpdateCore,
 * LauncherUpdate and LauncherWindow in the test process. Each test instance gets its own temp
 * folder whose "public" subfolder holds what an update server would serve, and LocalServer serves
 * it over HTTP. Publish and PublishLauncher write a client zip or a launcher copy there, plus
 * manifest.json: an envelope of the base64 manifest and an RSA SHA-256 signature made with the
 * instance's throwaway key, whose public half the tests pass to Check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ChroniclesLauncher;
using Xunit;

/// <summary>
/// One test per launcher job, through the launcher's own code. The servers listen on 127.0.0.1 only,
/// and manifests are signed with throwaway keys, so they start behind the built-in key's check.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Location of the assembly that defines UpdateCore; Run starts it under mono and
    /// PublishLauncher copies it as the newer launcher, so it is the launcher executable itself.
    /// </summary>
    static readonly string Exe = typeof(UpdateCore).Assembly.Location;
    /// <summary>
    /// A fresh GUID per instance, and xUnit builds one instance per test, so no two tests share
    /// files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    readonly string pub;
    /// <summary>
    /// PersistKeyInCsp false keeps the generated key out of the machine's key container; each
    /// instance makes a new 2048-bit key, so a manifest signed in one test does not verify under
    /// another test's key.
    /// </summary>
    readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };

    /// <summary>
    /// Creating releases also creates dir and pub, so Publish can write archives straight away.
    /// </summary>
    public LauncherTests() { pub = Path.Combine(dir, "public"); Directory.CreateDirectory(Path.Combine(pub, "releases")); }
    /// <summary>
    /// The recursive delete removes everything the test wrote under dir, including the "root"
    /// install folders used by the UpdateCore tests.
    /// </summary>
    public void Dispose() { key.Dispose(); Directory.Delete(dir, true); }

    [Fact]
    public void SelfTest_ReturnsZeroAndWritesPassLine()
    {
        string report = Path.Combine(dir, "report.txt");
        // The report path is the second argument; exit code 0 is the launcher's success result.
        Assert.Equal(0, Run("--self-test", report));
        Assert.StartsWith("PASS: ", File.ReadAllText(report));
    }

    [Fact]
    public void Window_RefusesManifestNotSignedByLauncherKey_PlayStaysDisabled()
    {
        // The manifest carries the test key's signature, not the launcher's own, so the window's
        // check must reject it.
        Publish(null);
        using (LocalServer server = new LocalServer(pub))
        {
            // The window takes its server address from this variable; the outer finally clears it
            // so later tests see no override.
            Environment.SetEnvironmentVariable("CHRONICLES_UPDATE_SERVER", server.Uri.ToString());
            try
            {
                using (LauncherWindow window = new LauncherWindow())
                {
                    window.Show();
                    const string refusal = "No se ha podido actualizar: La firma de la actualización no es válida.";
                    // The check runs asynchronously and reports through a label, so the message
                    // loop is pumped every 20 ms for up to 30 s until the refusal text appears.
                    for (DateTime end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && !window.Controls.OfType<Label>().Any(l => l.Text == refusal); Thread.Sleep(20))
                        Application.DoEvents();
                    Assert.Contains(window.Controls.OfType<Label>(), l => l.Text == refusal);
                    // The play button is found by its text prefix; after a refusal it must stay
                    // disabled.
                    Assert.False(window.Controls.OfType<Button>().Single(b => b.Text.StartsWith("ENTRAR")).Enabled);
                    window.Close();
                }
                // An unreadable leftover install record stops the start; Retry then reports the failure in the window.
                string record = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".updates", "transaction.json");
                // An empty JSON object is enough for the window to report the record as invalid;
                // the file sits in the launcher's base directory, not under dir, so the inner
                // finally deletes it.
                File.WriteAllText(record, "{}");
                try
                {
                    using (LauncherWindow window = new LauncherWindow())
                    {
                        window.Show();
                        // Only one message pass before the assert: the invalid-record text is
                        // expected as soon as the window is shown.
                        Application.DoEvents();
                        Assert.Contains(window.Controls.OfType<Label>(), l => l.Text == "Registro de instalación inválido.");
                        // PerformClick raises the retry button's Click handler directly, and one
                        // more pass lets the resulting check report.
                        window.Controls.OfType<Button>().Single(b => b.Text == "Comprobar versión").PerformClick();
                        Application.DoEvents();
                        Assert.Contains(window.Controls.OfType<Label>(), l => l.Text.StartsWith("No se ha podido actualizar"));
                        Assert.False(window.Controls.OfType<Button>().Single(b => b.Text.StartsWith("ENTRAR")).Enabled);
                        // The check ran to its end: Cancel reads Close again.
                        Assert.Contains(window.Controls.OfType<Button>(), b => b.Text == "Cerrar");
                        window.Close();
                    }
                }
                finally { File.Delete(record); }
            }
            finally { Environment.SetEnvironmentVariable("CHRONICLES_UPDATE_SERVER", null); }
        }
    }

    [Fact]
    public void RenderLauncher_WritesPngOfWindowSize()
    {
        string png = Path.Combine(dir, "out.png");
        // The output path is the second argument; exit code 0 means the render succeeded.
        Assert.Equal(0, Run("--render-launcher", png));
        using (Image image = Image.FromFile(png))
        using (LauncherWindow window = new LauncherWindow(true))
        {
            Assert.Equal(ImageFormat.Png, image.RawFormat);
            // The PNG's pixel size must equal the Size of a LauncherWindow constructed with true.
            Assert.Equal(window.Size, image.Size);
        }
    }

    [Fact]
    public void Publish_WithThrowawayKey_WritesArchiveThenRefusesKeyMismatch()
    {
        string client = Path.Combine(dir, "client"), keyFile = Path.Combine(dir, "key.xml");
        Directory.CreateDirectory(client);
        // Same entry name as in Publish; the text is the marker that the install test later reads
        // back.
        File.WriteAllText(Path.Combine(client, "PokemonChronicles.exe"), "new fixture client");
        // ToXmlString(true) includes the private parameters, which publishing needs in order to
        // sign.
        File.WriteAllText(keyFile, key.ToXmlString(true));
        // The launcher writes its failure text next to its executable; deleting it first ensures
        // the assert reads only this run's output.
        string error = Path.Combine(Path.GetDirectoryName(Exe), "publication-error.txt");
        File.Delete(error);
        // Exit code 1 because the throwaway key does not match the launcher; 3, 14 and Test line
        // up with the version, protocol and name fields that Publish sets on a manifest.
        Assert.Equal(1, Run("--publish", client, pub, "3", "14", keyFile, "Test"));
        // The archive is written before the key is refused, but no manifest.json follows it.
        Assert.Single(Directory.GetFiles(Path.Combine(pub, "releases"), "client-3-*.zip"));
        Assert.False(File.Exists(Path.Combine(pub, "manifest.json")));
        Assert.Contains("La clave de publicación no corresponde a este launcher.", File.ReadAllText(error));
    }

    [Fact]
    public async Task Install_ChecksDownloadsAndInstallsKeepingServerData()
    {
        Publish(null);
        string data = Path.Combine(dir, "root", "WindowsClient", "ServerData");
        Directory.CreateDirectory(data);
        // This file sits in the existing client's ServerData folder and must survive the client
        // being replaced.
        File.WriteAllText(Path.Combine(data, "preserved.txt"), "keep local data");
        using (LocalServer server = new LocalServer(pub))
        {
            UpdateCore core = new UpdateCore(Path.Combine(dir, "root"));
            // Check verifies the envelope against the public half of the same key Publish signed
            // with, then returns the manifest.
            Manifest manifest = await core.Check(server.Uri, key.ToXmlString(false), CancellationToken.None);
            // The empty delegate ignores progress reports.
            await core.DownloadAndInstall(server.Uri, manifest, delegate { }, CancellationToken.None);
            // Version 2 is the version Publish put in the manifest.
            Assert.Equal(2, core.InstalledVersion());
            Assert.Equal("new fixture client", File.ReadAllText(Path.Combine(core.ClientDirectory, "PokemonChronicles.exe")));
            Assert.Equal("keep local data", File.ReadAllText(Path.Combine(core.ClientDirectory, "ServerData", "preserved.txt")));
            // Neither the previous client nor the stage is left behind.
            Assert.Empty(Directory.GetDirectories(Path.Combine(dir, "root", ".updates")));
        }
    }

    [Fact]
    public async Task Install_RefusesDownloadNotMatchingSignedHash()
    {
        // Any hash the archive does not have will do; the edit runs before signing, so the
        // signature still holds and only the download's own hash check can catch the mismatch.
        Publish(m => m.sha256 = new string('0', 64));
        using (LocalServer server = new LocalServer(pub))
        {
            UpdateCore core = new UpdateCore(Path.Combine(dir, "root"));
            Manifest manifest = await core.Check(server.Uri, key.ToXmlString(false), CancellationToken.None);
            IOException error = await Assert.ThrowsAsync<IOException>(() => core.DownloadAndInstall(server.Uri, manifest, delegate { }, CancellationToken.None));
            Assert.Contains("incompleta o dañada", error.Message);
            // 0 means nothing was installed when the hash check failed.
            Assert.Equal(0, core.InstalledVersion());
        }
    }

    [Fact]
    public async Task SelfUpdate_PrepareDownloadsAndVerifiesNewerLauncher()
    {
        string envelope = PublishLauncher();
        using (LocalServer server = new LocalServer(pub))
        {
            string root = Path.Combine(dir, "root");
            UpdateCore core = new UpdateCore(root);
            Manifest manifest = await core.Check(server.Uri, key.ToXmlString(false), CancellationToken.None);
            // Prepare returns true after fetching and verifying the newer launcher; the file goes
            // under .updates, named by its signed SHA-256.
            Assert.True(await LauncherUpdate.Prepare(server.Uri, manifest, core.SignedEnvelope, root, CancellationToken.None));
            Assert.Equal(manifest.launcher.sha256, UpdateCore.Hash(Path.Combine(root, ".updates", "launcher-" + manifest.launcher.sha256 + ".exe")));
            // The envelope is kept byte for byte as launcher-manifest.json.
            Assert.Equal(envelope, File.ReadAllText(Path.Combine(root, ".updates", "launcher-manifest.json")));
        }
    }

    [Fact]
    public async Task SelfUpdate_RefusesTamperedLauncher()
    {
        PublishLauncher();
        byte[] bytes = File.ReadAllBytes(Path.Combine(pub, "releases", "launcher-next.exe"));
        // XOR with 0xFF flips every bit of the last byte, so the length still matches the manifest
        // and only the hash differs.
        bytes[bytes.Length - 1] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(pub, "releases", "launcher-next.exe"), bytes);
        using (LocalServer server = new LocalServer(pub))
        {
            string root = Path.Combine(dir, "root");
            UpdateCore core = new UpdateCore(root);
            Manifest manifest = await core.Check(server.Uri, key.ToXmlString(false), CancellationToken.None);
            IOException error = await Assert.ThrowsAsync<IOException>(() => LauncherUpdate.Prepare(server.Uri, manifest, core.SignedEnvelope, root, CancellationToken.None));
            Assert.Contains("incompleto o dañado", error.Message);
            // A failed verification must leave no saved envelope behind.
            Assert.False(File.Exists(Path.Combine(root, ".updates", "launcher-manifest.json")));
        }
    }

    /// <summary>Runs the built launcher under Mono, as a user would, and returns its exit code.</summary>
    static int Run(params string[] args)
    {
        // Each argument, including the executable path, is wrapped in double quotes so paths with
        // spaces stay single arguments; UseShellExecute must be false to start mono directly.
        ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        using (Process process = Process.Start(info))
        {
            // The 120-second limit kills a hung launcher and fails the test instead of stalling
            // the run.
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException("launcher " + args[0]); }
            return process.ExitCode;
        }
    }

    /// <summary>Writes client version 2 (one file) and its manifest, signed with the throwaway key.</summary>
    Manifest Publish(Action<Manifest> edit)
    {
        string archive = Path.Combine(pub, "releases", "client-2.zip");
        // The entry is written as UTF-8 without a BOM, so it holds exactly the 18 bytes of "new
        // fixture client", which matches expandedBytes = 18.
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(zip.CreateEntry("PokemonChronicles.exe").Open(), new UTF8Encoding(false)))
            writer.Write("new fixture client");
        Manifest manifest = new Manifest {
            version = 2, protocol = 14, name = "Test", archive = "releases/client-2.zip", sha256 = UpdateCore.Hash(archive),
            bytes = new FileInfo(archive).Length, expandedBytes = 18, fileCount = 1
        };
        // edit runs before serialization, so its changes are covered by the signature.
        if (edit != null) edit(manifest);
        JavaScriptSerializer json = new JavaScriptSerializer();
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(manifest));
        // The signature covers exactly the payload bytes that are base64-encoded, using SHA-256
        // through its OID; verification must decode the payload before it deserializes.
        File.WriteAllText(Path.Combine(pub, "manifest.json"), json.Serialize(new SignedManifest {
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
        }));
        return manifest;
    }

    /// <summary>Offers a copy of the built launcher as a newer version; returns the signed envelope.</summary>
    string PublishLauncher()
    {
        string file = Path.Combine(pub, "releases", "launcher-next.exe");
        File.Copy(Exe, file);
        // The version is one above LauncherUpdate.Version, and the size and hash come from the
        // copied file, so an untouched copy passes Prepare's checks.
        Publish(m => m.launcher = new LauncherRelease { version = LauncherUpdate.Version + 1, file = "releases/launcher-next.exe", bytes = new FileInfo(file).Length, sha256 = UpdateCore.Hash(file) });
        return File.ReadAllText(Path.Combine(pub, "manifest.json"));
    }

    /// <summary>Serves the files of a folder over HTTP on a free port of 127.0.0.1.</summary>
    sealed class LocalServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        public readonly Uri Uri;

        public LocalServer(string root)
        {
            this.root = root;
            // Binding a TcpListener to port 0 makes the system pick a free port; the probe is
            // stopped again so HttpListener can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Uri = new Uri("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add(Uri.ToString());
            listener.Start();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and that ends the loop and
                // the thread.
                try { context = listener.GetContext(); } catch { return; }
                // The URL path is mapped under root, so a manifest path such as
                // releases/client-2.zip resolves to pub/releases/client-2.zip.
                string path = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else context.Response.StatusCode = 404;
                // Close sends the response, either the file body or the 404.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener unblocks the serving thread's GetContext with an exception, so the
        /// thread returns.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }
}
