/*
 * Self-checks for the update path, each returning 0 on success or 1 on failure and writing either
 * a PASS line or the exception text to the report file. Run works offline in a fresh temporary
 * directory. It checks launcher release hashing and validation, manifest signature verification
 * with a throwaway RSA key, ZIP extraction and traversal rejection, and rollback of an interrupted
 * installation, then deletes that directory. Install runs against a live server with the embedded
 * public key and inspects the installed client. Both stop at the first failed check, because
 * Require and Throws signal failure by throwing into the shared catch.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ChroniclesLauncher
{
    internal static class LauncherChecks
    {
        /// <summary>
        /// End-to-end check against a live server: fetch and verify the signed manifest, download and
        /// install into directory, then inspect the result.
        /// </summary>
        public static int Install(Uri server, string directory, string report)
        {
            try
            {
                UpdateCore core = new UpdateCore(directory);
                // Blocking with GetAwaiter().GetResult() keeps the check synchronous and rethrows
                // the original exception rather than an AggregateException, so the catch below
                // records the real error.
                Manifest manifest = core.Check(server, SigningKey.PublicXml, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                // The progress callback does nothing, since only the final state is inspected.
                core.DownloadAndInstall(
                    server, manifest, delegate(string status, int percentage) { }, System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();

                Require(core.InstalledVersion() == manifest.version, "installed version");
                byte[] executable = File.ReadAllBytes(Path.Combine(core.ClientDirectory, UpdateCore.GameExe));
                // Passes if the executable is exactly the fixture text, or is longer than two
                // bytes and starts with the two header bytes tested, so either a test fixture or a
                // real executable is accepted.
                Require(Encoding.UTF8.GetString(executable) == "new fixture client" || (executable.Length > 2 && executable[0] == 0x4D && executable[1] == 0x5A), "installed client executable");
                // Passes only if ServerData/preserved.txt in the client directory still holds
                // exactly this text after installation.
                Require(File.ReadAllText(Path.Combine(core.ClientDirectory, "ServerData", "preserved.txt")) == "keep local data", "local data preservation");
                File.WriteAllText(report, "PASS: published signature, HTTP download, ZIP verification, installation, version and local data preservation.");
                return 0;
            }
            catch (Exception error)
            {
                // Any exception ends up here, including a failed Require or Throws, and its full
                // text with stack trace replaces the report.
                File.WriteAllText(report, error.ToString());
                return 1;
            }
        }

        public static int Run(string report)
        {
            // A GUID in N format gives a unique directory per run, and the fixed prefix is what
            // the finally block checks before deleting anything.
            string directory = Path.Combine(Path.GetTempPath(), "ChroniclesLauncherChecks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                UpdateCore core = new UpdateCore(directory);

                string launcherFile = Path.Combine(directory, "launcher.exe");
                File.WriteAllText(launcherFile, "trusted executable fixture");
                // The release is built from the fixture file itself, so size and hash match and
                // the first VerifyFile must succeed. Its version is one above this build.
                LauncherRelease launcher = new LauncherRelease {
                    version = LauncherUpdate.Version + 1, file = "releases/launcher-next.exe",
                    bytes = new FileInfo(launcherFile).Length, sha256 = UpdateCore.Hash(launcherFile)
                };
                LauncherUpdate.VerifyFile(launcherFile, launcher);
                // Appending changes both length and hash, so the second VerifyFile must throw an
                // IOException.
                File.AppendAllText(launcherFile, "tampered");
                Throws(delegate { LauncherUpdate.VerifyFile(launcherFile, launcher); }, "launcher integrity");
                // A parent-directory path does not match the releases/launcher-*.exe pattern that
                // Validate enforces.
                launcher.file = "../launcher.exe";
                Throws(delegate { LauncherUpdate.Validate(launcher); }, "launcher traversal");
                launcher.file = "releases/launcher-next.exe";
                // 65 MiB is one MiB over the 64 MiB ceiling in Validate.
                launcher.bytes = 65L * 1024L * 1024L;
                Throws(delegate { LauncherUpdate.Validate(launcher); }, "launcher size limit");

                Manifest manifest = new Manifest {
                    version = 1, protocol = 13, name = "Test", archive = "releases/client-1.zip", sha256 = new string('a', 64), bytes = 10, expandedBytes = 2, fileCount = 1
                };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    // The throwaway key is not kept in the machine's key container.
                    rsa.PersistKeyInCsp = false;
                    // The payload is the UTF-8 bytes of the serialized manifest, signed with
                    // SHA-256. The envelope carries both values Base64-encoded, and Verify
                    // receives only the public half of the key.
                    byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(manifest));
                    SignedManifest envelope = new SignedManifest {
                        payload = Convert.ToBase64String(payload),
                        signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
                    };
                    Require(core.Verify(json.Serialize(envelope), rsa.ToXmlString(false)).version == 1, "valid signature");
                    // Changing the version after signing leaves the old signature over different
                    // bytes, so Verify must reject the envelope with an IOException.
                    manifest.version = 2;
                    envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(manifest)));
                    Throws(delegate { core.Verify(json.Serialize(envelope), rsa.ToXmlString(false)); }, "modified signed payload");
                }

                string valid = Path.Combine(directory, "valid.zip");
                string stage = Path.Combine(directory, "stage");
                Directory.CreateDirectory(stage);
                // One entry holding the two bytes "ok", written without a byte-order mark, which
                // matches the manifest's fileCount of 1 and expandedBytes of 2.
                using (ZipArchive archive = ZipFile.Open(valid, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(UpdateCore.GameExe).Open(), new UTF8Encoding(false)))
                    writer.Write("ok");
                UpdateCore.Extract(valid, stage, manifest, System.Threading.CancellationToken.None);
                Require(File.ReadAllText(Path.Combine(stage, UpdateCore.GameExe)) == "ok", "valid extraction");

                string attack = Path.Combine(directory, "traversal.zip");
                string attackDestination = Path.Combine(directory, "fresh");
                Directory.CreateDirectory(attackDestination);
                // The entry name ../outside.txt points above the destination into directory.
                // Extract must throw an IOException, and no outside.txt may exist afterwards.
                using (ZipArchive archive = ZipFile.Open(attack, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("../outside.txt").Open()))
                    writer.Write("bad");
                Throws(delegate { UpdateCore.Extract(attack, attackDestination, manifest, System.Threading.CancellationToken.None); }, "zip traversal");
                Require(!File.Exists(Path.Combine(directory, "outside.txt")), "no escaped file");

                // A backup folder with a known executable, plus a transaction.json naming it,
                // simulates an unfinished installation. A new UpdateCore over the same directory
                // is expected to restore that backup into the client directory.
                string previous = "previous-" + new string('a', 32);
                string previousPath = Path.Combine(directory, ".updates", previous);
                Directory.CreateDirectory(previousPath);
                File.WriteAllText(Path.Combine(previousPath, UpdateCore.GameExe), "old version");
                File.WriteAllText(Path.Combine(directory, ".updates", "transaction.json"), json.Serialize(new InstallTransaction { backup = previous, stage = "stage-" + new string('b', 32), version = 2 }));
                UpdateCore recovered = new UpdateCore(directory);
                Require(File.ReadAllText(Path.Combine(recovered.ClientDirectory, UpdateCore.GameExe)) == "old version", "interrupted installation rollback");
                File.WriteAllText(report, "PASS: signature, modified payload rejection, extraction, traversal rejection, interrupted installation recovery.");
                return 0;
            }
            catch (Exception error)
            {
                File.WriteAllText(report, error.ToString());
                return 1;
            }
            finally
            {
                // The directory is deleted only when its full path starts with the temporary
                // prefix under an ordinal comparison, so a path that resolves elsewhere is left
                // alone.
                string temporary = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ChroniclesLauncherChecks-"));
                if (Path.GetFullPath(directory).StartsWith(temporary, StringComparison.Ordinal)) Directory.Delete(directory, true);
            }
        }

        private static void Require(bool condition, string check) { if (!condition) throw new Exception("FAILED: " + check); }
        /// <summary>
        /// Passes only when the action throws an IOException. Finishing normally counts as a
        /// failure, and any other exception type propagates to the caller's catch.
        /// </summary>
        private static void Throws(Action action, string check)
        {
            try { action(); }
            catch (IOException) { return; }
            throw new Exception("FAILED: " + check);
        }
    }
}
