/*
 * Self-update for the launcher executable, driven by the optional launcher entry of a signed
 * manifest. Prepare downloads, or reuses, a staged copy under .updates named after its SHA-256,
 * verifies its size and hash, and saves the signed envelope beside it. StartHelper then runs a
 * copy of the current executable with --apply-launcher-update. In that helper, Apply re-verifies
 * the envelope's signature and the staged file, waits for the old launcher to exit, swaps the file
 * in while keeping the old one as launcher-previous.exe, and starts the new launcher. Rejections
 * are raised as IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ChroniclesLauncher
{
    /// <summary>
    /// Describes one launcher build: its version, its path relative to the server, its SHA-256 as
    /// hex, and its exact size in bytes. Validate sets the accepted forms.
    /// </summary>
    public sealed class LauncherRelease
    {
        public int version;
        public string file;
        public string sha256;
        public long bytes;
    }

    internal static class LauncherUpdate
    {
        /// <summary>
        /// Build number of this launcher. A release counts as an update only when its version is
        /// strictly greater.
        /// </summary>
        public const int Version = 2026092101;
        public const string Exe = "PokemonChroniclesLauncher.exe";

        public static void Validate(LauncherRelease release)
        {
            // A null release passes here, and callers that need one check for null themselves.
            if (release == null) return;
            if (release.version < 1)
                throw new IOException("Actualización del launcher no válida.");
            // Size must be between 1 byte and 64 MiB. The file must be releases/launcher-<1 to 120
            // letters, digits, dots, underscores or dashes>.exe, so it can contain no further
            // slash. The sha256 value must be 64 lowercase hex digits. Null strings are tested as
            // empty and fail.
            if (release.bytes < 1 || release.bytes > 64L * 1024L * 1024L ||
                !Regex.IsMatch(release.file ?? "", "^releases/launcher-[a-zA-Z0-9._-]{1,120}\\.exe$") ||
                !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$"))
                throw new IOException("Actualización del launcher no válida.");
        }

        public static async Task<bool> Prepare(Uri server, Manifest manifest, string envelope, string root, CancellationToken token)
        {
            LauncherRelease release = manifest.launcher;
            if (release == null || release.version <= Version) return false;
            Validate(release);
            string updates = UpdateCore.Inside(root, ".updates");
            Directory.CreateDirectory(updates);
            // Naming the stage file after the hash lets a complete earlier download be reused and
            // keeps different releases apart. Validate has already limited sha256 to hex digits.
            string stage = UpdateCore.Inside(updates, "launcher-" + release.sha256 + ".exe");
            if (!File.Exists(stage) || new FileInfo(stage).Length != release.bytes || UpdateCore.Hash(stage) != release.sha256)
            {
                using (HttpClient http = new HttpClient()) { http.Timeout = TimeSpan.FromMinutes(5);
                // ResponseHeadersRead streams the body instead of buffering it. The running total
                // aborts as soon as it exceeds the declared size, so an oversized response is
                // never written past that size.
                using (HttpResponseMessage response = await http.GetAsync(new Uri(server, release.file), HttpCompletionOption.ResponseHeadersRead, token)) {
                response.EnsureSuccessStatusCode();
                long total = 0;
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[65536]; int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
                        total += read; if (total > release.bytes) throw new IOException("Tamaño del launcher incorrecto.");
                        await output.WriteAsync(buffer, 0, read, token);
                    }
                    // Flush(true) also flushes to disk before the file is hashed.
                    output.Flush(true);
                }}}
            }
            // This check covers both the reused and the downloaded file, so a download shorter
            // than declared or with a different hash fails here.
            VerifyFile(stage, release);
            token.ThrowIfCancellationRequested();
            // The signed envelope is stored rather than the parsed manifest, so Apply can check
            // the signature again in the helper process.
            File.WriteAllText(UpdateCore.Inside(updates, "launcher-manifest.json"), envelope);
            return true;
        }

        public static void VerifyFile(string stage, LauncherRelease release)
        {
            Validate(release);
            if (!File.Exists(stage) || new FileInfo(stage).Length != release.bytes || UpdateCore.Hash(stage) != release.sha256)
                throw new IOException("El launcher descargado está incompleto o dañado.");
        }

        /// <summary>
        /// Strips any double quote from the value before wrapping it, so the path stays a single
        /// argument.
        /// </summary>
        private static string Quote(string value) { return "\"" + value.Replace("\"", "") + "\""; }

        public static void StartHelper(string root)
        {
            string helper = UpdateCore.Inside(root, ".updates/launcher-updater.exe");
            // The helper is a copy of the running executable placed in .updates, so the process
            // that replaces the launcher file is not running from it. It receives the root and
            // this process id.
            File.Copy(Assembly.GetExecutingAssembly().Location, helper, true);
            Process.Start(new ProcessStartInfo(helper, "--apply-launcher-update " + Quote(root) + " " + Process.GetCurrentProcess().Id)
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root });
        }

        public static void Apply(string root, int parent)
        {
            root = Path.GetFullPath(root);
            string updates = UpdateCore.Inside(root, ".updates");
            string envelopePath = UpdateCore.Inside(updates, "launcher-manifest.json");
            UpdateCore core = new UpdateCore(root);
            // The release is read from the saved envelope and verified against the embedded public
            // key again inside this process.
            LauncherRelease release = core.Verify(File.ReadAllText(envelopePath), SigningKey.PublicXml).launcher;
            if (release == null || release.version <= Version) throw new IOException("El launcher ofrecido no es más reciente.");
            string stage = UpdateCore.Inside(updates, "launcher-" + release.sha256 + ".exe");
            string destination = UpdateCore.Inside(root, Exe);
            string previous = UpdateCore.Inside(updates, "launcher-previous.exe");
            VerifyFile(stage, release);
            // Waits up to 60 seconds for the old launcher to exit. GetProcessById throws
            // ArgumentException when no such process is running, which is treated as already
            // exited.
            try { using (Process process = Process.GetProcessById(parent)) if (!process.WaitForExit(60000)) throw new IOException("El launcher anterior sigue abierto."); }
            catch (ArgumentException) { }
            // The staged file is verified again after the wait, since it may have changed in the
            // meantime.
            VerifyFile(stage, release);
            // File.Replace moves the staged file over the launcher and keeps the old one as
            // launcher-previous.exe. When no launcher exists yet, the file is simply moved.
            if (File.Exists(destination)) File.Replace(stage, destination, previous);
            else File.Move(stage, destination);
            // If starting the new launcher or deleting the envelope throws, the previous
            // executable is moved back when present and the error is rethrown.
            try { Process.Start(new ProcessStartInfo(destination) { WorkingDirectory = root, UseShellExecute = true }); File.Delete(envelopePath); }
            catch { if (File.Exists(previous)) File.Replace(previous, destination, null); throw; }
        }
    }
}
