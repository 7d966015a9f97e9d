/*
 * Checks, downloads and installs signed releases of the game client under one installation folder,
 * then starts the game. Check fetches a small signed manifest and Verify checks its RSA signature
 * and limits before anything is trusted. DownloadAndInstall then resumes or starts the archive
 * download, checks its size and SHA-256, and extracts it into a fresh stage folder. It swaps the
 * stage in for the client folder and brings over ServerData from the old client. A
 * transaction.json marker in .updates is written before the folder swap, so that Recover, run by
 * the constructor, can put the previous client back after an interrupted install.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace ChroniclesLauncher {
public sealed class UpdateCore {
 /// <summary>
 /// MaximumZip is 16 GiB (16 × 1024³ bytes), the largest archive a manifest may declare. Expanded
 /// content may be up to twice that.
 /// </summary>
 public const string GameExe="PokemonChronicles.exe"; const long MaximumZip=17179869184L; readonly string root,updates,client;
 public string ClientDirectory{get{return client;}} public string SignedEnvelope {get;private set;}
 /// <summary>
 /// The 262144-byte JSON limit matches the byte cap that Check applies while reading manifest.json.
 /// </summary>
 readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=262144};
 /// <summary>
 /// Recover runs before the object is used, so an install cut off between its two folder moves is
 /// rolled back first.
 /// </summary>
 public UpdateCore(string directory){root=Path.GetFullPath(directory);updates=Inside(root,".updates");client=Inside(root,"WindowsClient");Directory.CreateDirectory(updates);Recover();}
 /// <summary>
 /// A trailing separator is added before the prefix test, so for root C:\Game the path C:\GameX\a
 /// fails and C:\Game\a passes. Relative inputs containing ".." are resolved by GetFullPath before
 /// the check.
 /// </summary>
 public static string Inside(string directory,string relative){string fd=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,full=Path.GetFullPath(Path.Combine(fd,relative));if(!full.StartsWith(fd,StringComparison.OrdinalIgnoreCase))throw new IOException("Ruta fuera de la carpeta de instalación.");return full;}
 /// <summary>
 /// The text is written to a .tmp sibling and flushed to disk, then swapped in by Replace or Move,
 /// so the target holds either the old text or the complete new text.
 /// </summary>
 static void AtomicText(string path,string text){string t=path+".tmp";byte[] b=Encoding.UTF8.GetBytes(text);using(var f=new FileStream(t,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}if(File.Exists(path))File.Replace(t,path,null);else File.Move(t,path);}
 public static string Hash(string path){using(var sha=SHA256.Create())using(var f=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// The signature is checked over the raw payload bytes before they are parsed, and the manifest
 /// fields are parsed only from that signed payload. SignedEnvelope is stored only after the
 /// signature and every range and pattern check have passed.
 /// </summary>
 public Manifest Verify(string envelope,string trustedPublicKey){var item=json.Deserialize<SignedManifest>(envelope);if(item==null||item.payload==null||item.signature==null)throw new IOException("El servidor no ha enviado un manifiesto firmado.");byte[] payload=Convert.FromBase64String(item.payload),sig=Convert.FromBase64String(item.signature);Manifest m;using(var key=new RSACryptoServiceProvider{PersistKeyInCsp=false}){key.FromXmlString(trustedPublicKey);if(!key.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),sig))throw new IOException("La firma de la actualización no es válida.");}m=json.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));if(m==null||m.version<=0||m.protocol<=0||m.bytes<=0||m.bytes>MaximumZip||m.expandedBytes<=0||m.expandedBytes>2*MaximumZip||m.fileCount<1||m.fileCount>20000||!Regex.IsMatch(m.archive??"","^releases/[a-zA-Z0-9][a-zA-Z0-9._-]{0,150}\\.zip$")||!Regex.IsMatch(m.sha256??"","^[a-f0-9]{64}$"))throw new IOException("El manifiesto contiene valores inválidos.");LauncherUpdate.Validate(m.launcher);SignedEnvelope=envelope;return m;}
 /// <summary>
 /// Returns 0 when the marker is missing or cannot be parsed, so any signed manifest, whose version
 /// must be positive, counts as installable.
 /// </summary>
 public int InstalledVersion(){string f=Inside(client,".installed.json");if(!File.Exists(f))return 0;try{return json.Deserialize<Manifest>(File.ReadAllText(f)).version;}catch{return 0;}}
 /// <summary>
 /// Bytes are counted before each write, so a body longer than 262144 bytes fails before it is
 /// fully buffered.
 /// </summary>
 public async Task<Manifest> Check(Uri server,string publicKey,CancellationToken cancellation){using(var http=new HttpClient{Timeout=TimeSpan.FromSeconds(20)})using(var response=await http.GetAsync(new Uri(server,"manifest.json"),HttpCompletionOption.ResponseHeadersRead,cancellation)){response.EnsureSuccessStatusCode();using(var input=await response.Content.ReadAsStreamAsync())using(var memory=new MemoryStream()){byte[] buffer=new byte[8192];int n;while((n=await input.ReadAsync(buffer,0,buffer.Length,cancellation))>0){if(memory.Length+n>262144)throw new IOException("Manifiesto demasiado grande.");memory.Write(buffer,0,n);}return Verify(Encoding.UTF8.GetString(memory.ToArray()),publicKey);}}}
 public static bool GameRunning(){return Process.GetProcessesByName("PokemonChronicles").Any();}
 /// <summary>
 /// An equal version is accepted, which allows a reinstall. The space check needs archive plus
 /// expanded size plus 64 MiB; for example, 1 GiB and 2 GiB need 3 GiB + 64 MiB free on the root
 /// drive.
 /// </summary>
 public async Task DownloadAndInstall(Uri server,Manifest manifest,Action<string,int> progress,CancellationToken cancellation){if(GameRunning())throw new IOException("Cierra el juego antes de actualizar.");if(manifest.version<InstalledVersion())throw new IOException("Esta actualización es anterior a la versión instalada.");string archive=Inside(updates,manifest.sha256+".zip.part"),stage;if(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace<manifest.bytes+manifest.expandedBytes+64L*1024*1024)throw new IOException("No hay espacio suficiente para descargar y preparar la actualización.");
  using(var http=new HttpClient{Timeout=Timeout.InfiniteTimeSpan}){
   // The partial file is named by the signed hash, so only bytes of the same release are resumed,
   // and a part larger than the signed size is discarded. If the server answers 200 instead of
   // 206, resume is reset and FileMode.Create starts the file over.
   long resume=File.Exists(archive)?new FileInfo(archive).Length:0;if(resume>manifest.bytes){File.Delete(archive);resume=0;}using(var request=new HttpRequestMessage(HttpMethod.Get,new Uri(server,manifest.archive))){if(resume>0)request.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(resume,null);if(resume<manifest.bytes){using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation)){response.EnsureSuccessStatusCode();bool part=response.StatusCode==System.Net.HttpStatusCode.PartialContent&&resume>0;if(part&&(response.Content.Headers.ContentRange==null||response.Content.Headers.ContentRange.From!=resume))throw new IOException("El servidor devolvió una parte de descarga incorrecta.");if(!part)resume=0;using(var input=await response.Content.ReadAsStreamAsync())using(var output=new FileStream(archive,part?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None)){
   byte[] buffer=new byte[128*1024];int n;long done=resume;
   // The percentage is done*100 computed in long before dividing, so resume 50 plus a read of 50
   // against 200 bytes reports 50.
   while((n=await input.ReadAsync(buffer,0,buffer.Length,cancellation))>0){done+=n;if(done>manifest.bytes)throw new IOException("La descarga supera el tamaño firmado.");await output.WriteAsync(buffer,0,n,cancellation);progress("Descargando "+manifest.name,(int)(100*done/manifest.bytes));}
   output.Flush(true);}}
   }
   }
 }
 cancellation.ThrowIfCancellationRequested();
 // A size or hash mismatch deletes the part file, so the next attempt downloads from zero. Any
 // failure while building the stage deletes the stage folder.
 progress("Verificando la descarga",100);if(new FileInfo(archive).Length!=manifest.bytes||await Task.Run(()=>Hash(archive),cancellation)!=manifest.sha256){File.Delete(archive);throw new IOException("La descarga está incompleta o dañada. Vuelve a intentarlo.");}string stageName="stage-"+Guid.NewGuid().ToString("N");stage=Inside(updates,stageName);Directory.CreateDirectory(stage);try{await Task.Run(()=>Extract(archive,stage,manifest,cancellation),cancellation);PreserveLocalData(stage);AtomicText(Inside(stage,".installed.json"),json.Serialize(manifest));
 // Checked again because extraction can take long enough for the game to be started. A stage
 // that is not installed is removed.
 if(GameRunning())throw new IOException("El juego se ha abierto; ciérralo antes de instalar.");cancellation.ThrowIfCancellationRequested();}catch{Directory.Delete(stage,true);throw;}
 // The marker names the stage and backup before any folder moves. A crash after the client has
 // been moved away but before the stage is in place can then be undone by Recover.
 progress("Instalando la actualización",100);string backupName="previous-"+Guid.NewGuid().ToString("N"),backup=Inside(updates,backupName);var transaction=new InstallTransaction{stage=stageName,backup=backupName,version=manifest.version};string transactionPath=Inside(updates,"transaction.json");AtomicText(transactionPath,json.Serialize(transaction));
 try{
  // A first install has no client folder, so nothing is backed up.
  if(Directory.Exists(client))Directory.Move(client,backup);
  // The marker is removed only once the stage has become the client.
  Directory.Move(stage,client);File.Delete(transactionPath);
 }catch{Recover();throw;}
 // The archive is kept until the swap succeeds so that a failed install can retry without
 // downloading again; the previous client is no longer needed then either.
 File.Delete(archive);if(Directory.Exists(backup))Directory.Delete(backup,true);
 progress("Actualización instalada",100);
}
 /// <summary>
 /// Reparse points are refused at the root and for every file and subfolder, so the copy stays
 /// inside real folders. File.Copy without overwrite throws if a target file already exists.
 /// </summary>
 internal static void CopyDirectory(string from,string to){if((File.GetAttributes(from)&FileAttributes.ReparsePoint)!=0)throw new IOException("Los datos locales contienen un enlace no admitido.");Directory.CreateDirectory(to);foreach(string f in Directory.GetFiles(from)){if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new IOException("Enlace en datos locales.");File.Copy(f,Inside(to,Path.GetFileName(f)));}foreach(string d in Directory.GetDirectories(from))CopyDirectory(d,Inside(to,Path.GetFileName(d)));}
 /// <summary>
 /// Each entry is rejected if its path is rooted, has a drive colon or a dot segment, or has a
 /// segment ending in a dot or space. Entries whose Unix mode marks a symbolic link are rejected
 /// too. Top-level ServerData, dot-prefixed and Launcher-prefixed names are refused, so local data
 /// and launcher files cannot come from the archive. Duplicate targets, compared
 /// case-insensitively, and running totals above the signed counts fail early. Each entry's
 /// decompressed bytes must equal its declared Length exactly.
 /// </summary>
 public static void Extract(string archive,string destination,Manifest manifest,CancellationToken cancellation){const int Buffer=128*1024;var planned=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long totalBytes=0;int files=0;
  using(var zip=ZipFile.OpenRead(archive))
  foreach(ZipArchiveEntry entry in zip.Entries){cancellation.ThrowIfCancellationRequested();string name=entry.FullName.Replace('\\','/');if(name.StartsWith("/")||name.Contains(":")||name.Split('/').Any(p=>(p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")))||(((entry.ExternalAttributes>>16)&0xF000)==0xA000))throw new IOException("El ZIP contiene una ruta no permitida.");string[] parts=name.Split('/');string first=parts[0];if(first.Equals("ServerData",StringComparison.OrdinalIgnoreCase)||first.StartsWith(".")||first.StartsWith("Launcher",StringComparison.OrdinalIgnoreCase))throw new IOException("El ZIP intenta sustituir datos locales.");string target=Inside(destination,name);if(name.EndsWith("/"))Directory.CreateDirectory(target);else{if(!planned.Add(target)||++files>manifest.fileCount||(totalBytes+=entry.Length)>manifest.expandedBytes)throw new IOException("Contenido de ZIP inválido.");Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream input=entry.Open())
	    using(FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[Buffer];int n;long wrote=0;while((n=input.Read(buffer,0,buffer.Length))>0){cancellation.ThrowIfCancellationRequested();wrote+=n;if(wrote>entry.Length)throw new IOException("Tamaño descomprimido incorrecto.");output.Write(buffer,0,n);}if(wrote!=entry.Length)throw new IOException("Archivo descomprimido incompleto.");}}
  }
  // Exact totals are required, so an archive with fewer files or bytes than signed is refused as
  // well. GameExe must be present at the stage root.
  if(files!=manifest.fileCount||totalBytes!=manifest.expandedBytes||!File.Exists(Inside(destination,GameExe)))throw new IOException("El paquete no contiene un cliente completo.");
 }
 /// <summary>
 /// ServerData is copied, not moved, so the current client stays whole until the swap.
 /// </summary>
 void PreserveLocalData(string stage){string data=Inside(client,"ServerData");if(!Directory.Exists(data))return;CopyDirectory(data,Inside(stage,"ServerData"));}
 /// <summary>
 /// The backup is moved back only when the client folder is missing. If the swap had already
 /// finished, the marker is simply cleared. A marker whose names do not match the generated
 /// stage-/previous- patterns throws instead of moving anything.
 /// </summary>
 void Recover(){string marker=Inside(updates,"transaction.json");if(!File.Exists(marker))return;var tx=json.Deserialize<InstallTransaction>(File.ReadAllText(marker));if(tx==null||!Regex.IsMatch(tx.backup??"","^previous-[a-f0-9]{32}$")||!Regex.IsMatch(tx.stage??"","^stage-[a-f0-9]{32}$"))throw new IOException("Registro de instalación inválido.");string previous=Inside(updates,tx.backup);if(!Directory.Exists(client)&&Directory.Exists(previous))Directory.Move(previous,client);File.Delete(marker);}
 /// <summary>
 /// The working directory is set to the client folder so the game resolves its relative files
 /// there.
 /// </summary>
 public void Launch(){string exe=Inside(client,GameExe);if(!File.Exists(exe))throw new IOException("Descarga primero el cliente.");Process.Start(new ProcessStartInfo(exe){WorkingDirectory=client,UseShellExecute=true});}
}
/// <summary>
/// RSA public key in the XML form that Verify loads through FromXmlString.
/// </summary>
static class SigningKey {
 public const string PublicXml="<RSAKeyValue><Modulus>yLWL6Gq5a4QZzuNWXilI6gMZ0u9jTX8iFDG+n+d82uNAhqEBbclTu9JASslMp0oehIZZz3DieSJf27K12VF5mulUw1/TRKyIMHYw75j7zG4hxZN/alu9a0226JaR5eDlR7odKk2k9a481LpgTkXDP0FZlbGrOyZj6mU31Lqp3GZ1z0r24NR4T9pU6sBgkptMIDVn8ttEfGrBrHx1um0XcTnpsTekytkwQW11McgHeylIKjhQvT8JjDH5Sn5NwIw08JNpJQ4RcfYmhmFFXXM8Y+tY/RgRNG44leURiEKN+31vPw7gVnbSmwqg6JDsMq9rUgtfyCEAPARJgEhEdHMQB4c6oEwuSiWOhe/avR8y9mQsv0HxTqj+8vP2Rhe7ZWKgeF2LicYbq8z0xsgaLTxAi2jGr5RtFib6lEmfAaJ7Q5jd4Gprmh6xMei8xXq8awHu524VRGa0k97uTb9LkkYS6YY1Vcm6OYOcwSxWYvmwi2/FS5FEpPpaoD91IvnxP8PV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
}
