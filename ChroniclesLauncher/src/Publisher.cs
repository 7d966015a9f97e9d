/*
 * Builds a signed client release: it zips the client folder into an archive named after its hash
 * and copies the running launcher into the same releases folder. It then describes both in a
 * Manifest, signs the manifest's UTF-8 JSON with an RSA private key and checks that signature
 * against the launcher's embedded public key. Only after that check does it replace manifest.json.
 * Any exception is written to publication-error.txt beside the launcher and gives exit code 1;
 * success gives 0.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ChroniclesLauncher
{
    internal static class Publisher
    {
        /// <summary>
        /// Expects exactly seven arguments: args[0] is not read, then client folder, public folder,
        /// version, protocol, private key XML path and release name.
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                if (args.Length != 7)
                    throw new ArgumentException("--publish client public version protocol private-key.xml name");
                string client = Path.GetFullPath(args[1]);
                string pub = Path.GetFullPath(args[2]);
                // The added separator keeps a sibling such as "C:\game2" from matching client
                // "C:\game"; a public folder inside the client would put the archive being written
                // inside the tree it enumerates.
                if (pub.StartsWith(client.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) || pub.TrimEnd(Path.DirectorySeparatorChar).Equals(client.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("La carpeta pública debe estar fuera del cliente.");
                // A non-numeric value makes int.Parse throw, which ends in the catch below like
                // any other failure.
                int version = int.Parse(args[3]), protocol = int.Parse(args[4]);
                if (version <= 0 || protocol <= 0)
                    throw new ArgumentException("Versiones inválidas.");
                if (!File.Exists(UpdateCore.Inside(client, UpdateCore.GameExe)))
                    throw new IOException("Falta el ejecutable del cliente.");

                string releases = UpdateCore.Inside(pub, "releases");
                Directory.CreateDirectory(releases);
                string partial = UpdateCore.Inside(releases, "client-" + version + ".zip.part");
                // A leftover .part means an earlier run stopped midway, for example at the
                // duplicate check below, and it blocks every later run until removed by hand.
                if (File.Exists(partial))
                    throw new IOException("Ya existe un paquete parcial. Revísalo antes de publicar de nuevo.");
                var manifest = new Manifest { version = version, protocol = protocol, name = args[6] };
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
                    foreach (string path in Directory.GetFiles(client, "*", SearchOption.AllDirectories).
                            OrderBy(p => p, StringComparer.Ordinal))
                    {
                        // Client "C:\g" and file "C:\g\Data\a.pak" give rel "Data/a.pak" and first
                        // segment "Data".
                        string rel = path.Substring(client.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
                        string first = rel.Split('/')[0];
                        // Skips top-level ServerData, top-level names starting with "." or
                        // "Launcher", any path containing "DoNotShip" (case-sensitive), and .log
                        // files at any depth.
                        if (first.Equals("ServerData", StringComparison.OrdinalIgnoreCase) ||
                            first.StartsWith(".") ||
                            first.StartsWith("Launcher", StringComparison.OrdinalIgnoreCase) ||
                            rel.Contains("DoNotShip") ||
                            rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // A reparse point aborts the whole publish instead of being skipped.
                        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                            throw new IOException("No se publican enlaces de archivos.");
                        zip.CreateEntryFromFile(path, rel, CompressionLevel.Optimal);
                        // Counts and uncompressed sizes cover only files that were actually
                        // zipped.
                        ++manifest.fileCount;
                        manifest.expandedBytes += new FileInfo(path).Length;
                    }
                // The zip was disposed when the using ended, so the hash covers the finished
                // archive.
                manifest.sha256 = UpdateCore.Hash(partial);
                manifest.bytes = new FileInfo(partial).Length;
                // Version 12 gives "client-12-" plus the first 16 hash characters plus ".zip".
                string archiveName = "client-" + version + "-" + manifest.sha256.Substring(0, 16) + ".zip";
                string archivePath = UpdateCore.Inside(releases, archiveName);
                if (File.Exists(archivePath)) throw new IOException("Esta versión ya está publicada.");
                File.Move(partial, archivePath);
                manifest.archive = "releases/" + archiveName;

                string launcherPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string launcherHash = UpdateCore.Hash(launcherPath);
                string launcherName = "launcher-" + LauncherUpdate.Version + "-" + launcherHash.Substring(0, 16) + ".exe";
                string launcherDest = UpdateCore.Inside(releases, launcherName);
                // A copy with the same name already has this version and hash prefix, so it is
                // reused.
                if (!File.Exists(launcherDest)) File.Copy(launcherPath, launcherDest);
                manifest.launcher = new LauncherRelease
                {
                    version = LauncherUpdate.Version,
                    file = "releases/" + launcherName,
                    sha256 = launcherHash,
                    bytes = new FileInfo(launcherPath).Length
                };

                var serializer = new JavaScriptSerializer();
                // The payload is kept as these exact bytes, in base64, so a verifier checks the
                // signed bytes and not re-serialized JSON.
                byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(manifest));
                byte[] signature;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported key out of the persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(File.ReadAllText(args[5]));
                    signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
                }
                var signed = new SignedManifest
                {
                    payload = Convert.ToBase64String(payload),
                    signature = Convert.ToBase64String(signature)
                };
                using (var self = new RSACryptoServiceProvider())
                {
                    self.PersistKeyInCsp = false;
                    self.FromXmlString(SigningKey.PublicXml);
                    // A mismatch stops before manifest.json changes, although the archive and
                    // launcher copy are already in releases.
                    if (!self.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                        throw new IOException("La clave de publicación no corresponde a este launcher.");
                }
                string temporary = UpdateCore.Inside(pub, "manifest.json.part");
                string final = UpdateCore.Inside(pub, "manifest.json");
                // Writing to .part first and then replacing or moving means manifest.json is
                // swapped in one step; the encoding adds no BOM.
                File.WriteAllText(temporary, serializer.Serialize(signed), new UTF8Encoding(false));
                if (File.Exists(final)) File.Replace(temporary, final, null);
                else File.Move(temporary, final);
                File.WriteAllText(UpdateCore.Inside(pub, "publication.txt"),
                    manifest.name + Environment.NewLine + manifest.archive + Environment.NewLine + manifest.sha256);
                return 0;
            }
            catch (Exception ex)
            {
                // Written to the launcher's directory, not the public folder; if this write fails,
                // its exception escapes Run.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "publication-error.txt"), ex.ToString());
                return 1;
            }
        }
    }

    /// <summary>
    /// Lowercase fields become the JSON keys; bytes is the archive size and expandedBytes the
    /// summed source sizes.
    /// </summary>
    public sealed class Manifest
    {
        public int version, protocol, fileCount;
        public LauncherRelease launcher;
        public string name, archive, sha256;
        public long bytes, expandedBytes;
    }

    /// <summary>
    /// Both fields hold base64: the manifest JSON bytes and their SHA-256 RSA signature.
    /// </summary>
    public sealed class SignedManifest
    {
        public string payload, signature;
    }

    public sealed class InstallTransaction
    {
        public string stage, backup;
        public int version;
    }
}
