/*
 * Downloads, verifies and installs signed application updates into a per-version folder beside the
 * running copy. A channel (feed URL plus RSA public key) comes from preferences or from a JSON
 * file in the app folder. FetchManifest downloads the signed envelope, and Stage checks its
 * RSA-SHA256 signature, downloads the package, checks the archive hash and every entry against the
 * signed file list, then moves the result into place. VerifyInstalled repeats the signature,
 * file-set and hash checks on an installed folder and can be run on its own. Every network
 * transfer goes through Download, which follows redirects itself, requires HTTPS at each hop and
 * caps size and time.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO.Compression;

/// <summary>Atualizador assinado: RSA-SHA256, HTTPS, instalação numa pasta paralela.</summary>
internal static class UpdateService
{
    /// <summary>
    /// Comes from the running assembly's metadata, so Stage only accepts a release whose four-part
    /// version compares greater than this one.
    /// </summary>
    internal static readonly Version CurrentVersion = typeof(UpdateService).Assembly.GetName().Version;
    /// <summary>
    /// 64 KiB cap that covers the channel file, the downloaded manifest, the stored installed
    /// manifest and, via Serializer, the JSON text length.
    /// </summary>
    private const int ManifestLimit = 64 * 1024;
    /// <summary>
    /// Byte cap for the downloaded archive and, separately, for the sum of its declared
    /// uncompressed entry sizes.
    /// </summary>
    private const int PackageLimit = 128 * 1000 * 1024;
    /// <summary>
    /// A fresh serializer per call whose MaxJsonLength is ManifestLimit, so longer JSON input is
    /// rejected.
    /// </summary>
    private static JavaScriptSerializer Serializer()
    {
        return new JavaScriptSerializer { MaxJsonLength = ManifestLimit };
    }

    internal static UpdateChannel ReadChannel(Preferences preferences, string appFolder)
    {
        string feed = preferences.Get("UpdateFeed", "");
        string key = preferences.Get("UpdateKey", "");
        // Preferences win only when both feed and key are non-empty; if either is missing the
        // whole channel comes from the file instead.
        if (feed.Length > 0 && key.Length > 0) return new UpdateChannel { Url = feed, PublicKey = key };
        FileInfo info = new FileInfo(Path.Combine(appFolder, "CanalAtualizacoes.json"));
        // Returns null rather than throwing when there is no channel file or it exceeds
        // ManifestLimit, so callers must handle a missing channel.
        if (!info.Exists || info.Length > ManifestLimit) return null;
        return Serializer().Deserialize<UpdateChannel>(File.ReadAllText(info.FullName, Encoding.UTF8));
    }

    internal static Uri HttpsUrl(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("É necessário um endereço HTTPS sem credenciais nem fragmento.");
        return uri;
    }

    internal static string ValidateKey(string xml)
    {
        // Rejects empty keys and any XML longer than 8192 characters before parsing.
        if (String.IsNullOrWhiteSpace(xml) || xml.Length > 8192) throw new InvalidDataException("Chave pública inválida.");
        XElement root = XElement.Parse(xml);
        // The root must be RSAKeyValue with no attributes and exactly two children, Modulus and
        // Exponent, so XML carrying private key parts is refused.
        if (root.Name != "RSAKeyValue" || root.HasAttributes || root.Elements().Count() != 2 || root.Element("Modulus") == null || root.Element("Exponent") == null)
            throw new InvalidDataException("Escolhe apenas a chave pública RSA do teu canal.");
        using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider()) {
            provider.PersistKeyInCsp = false;
            provider.FromXmlString(root.ToString());
            // PublicOnly and the 2048–4096 bit range are checked after import; a 1024-bit key
            // throws here.
            if (!provider.PublicOnly || provider.KeySize < 2048 || provider.KeySize > 4096)
                throw new InvalidDataException("A chave RSA deve ter entre 2048 e 4096 bits.");
            // Re-exports as public-only XML, giving a normalized key string that VerifyManifest
            // imports.
            return provider.ToXmlString(false);
        }
    }

    /// <summary>
    /// The envelope holds a Base64 payload and signature; the signature is checked over the raw
    /// payload bytes before the payload is parsed as a release.
    /// </summary>
    internal static UpdateRelease VerifyManifest(string envelope, string publicKey)
    {
        SignedUpdate signed = Serializer().Deserialize<SignedUpdate>(envelope);
        if (signed == null || signed.Payload == null || signed.Signature == null) throw new InvalidDataException("O manifesto não contém uma assinatura.");
        byte[] payload = Convert.FromBase64String(signed.Payload);
        byte[] signature = Convert.FromBase64String(signed.Signature);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(ValidateKey(publicKey));
            // RSA PKCS#1 signature over SHA-256 of the payload, checked with the validated channel
            // key.
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("A assinatura da atualização não é válida.");
        }
        UpdateRelease release = Serializer().Deserialize<UpdateRelease>(Encoding.UTF8.GetString(payload));
        Version version;
        if (release == null || !Version.TryParse(release.Version, out version) || version.Revision < 0 || release.Version != version.ToString() || !IsHash(release.Sha256)
            || release.Files == null || release.Files.Count == 0 || release.Files.Count > 200 || !release.Files.ContainsKey("Horizonte.exe"))
            throw new InvalidDataException("O manifesto da versão é inválido.");
        // The package URL is only validated here; the returned Uri is discarded.
        HttpsUrl(release.Package);
        // Case-insensitive set so two keys differing only in letter case are rejected, matching
        // the case-insensitive checks in InstallPackage and VerifyInstalled.
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> item in release.Files)
            if (!paths.Add(item.Key) || !SafePath(item.Key) || !IsHash(item.Value))
                throw new InvalidDataException("O manifesto contém um ficheiro inválido.");
        return release;
    }

    private static bool IsHash(string value)
    {
        // Exactly 64 hex characters, either case, i.e. a SHA-256 digest in hex.
        return value != null && Regex.IsMatch(value, "^[0-9a-fA-F]{64}$");
    }
    /// <summary>
    /// Accepts only relative '/'-separated paths of at most 180 characters with restricted segment
    /// names.
    /// </summary>
    private static bool SafePath(string path)
    {
        if (String.IsNullOrEmpty(path) || path.Length > 180) return false;
        foreach (string part in path.Split('/')) {
            // Each segment must start with a letter, digit, '_' or '-', so "..", ".x" and empty
            // segments from "a//b" or a leading '/' fail; a trailing dot and Windows device names
            // such as "con" or "COM1.txt" are also refused.
            if (!Regex.IsMatch(part, "^[a-zA-Z0-9_-][a-zA-Z0-9_.-]*$") || part.EndsWith(".", StringComparison.Ordinal)
                || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)) return false;
        }
        return true;
    }

    private static string Hash(Stream stream)
    {
        // Produces uppercase hex without dashes, which is why every comparison against manifest
        // hashes ignores case.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    internal static async Task<string> FetchManifest(UpdateChannel channel)
    {
        using (MemoryStream output = new MemoryStream()) {
            await Download(HttpsUrl(channel.Url), output, ManifestLimit).ConfigureAwait(false);
            // Strips a leading UTF-8 byte-order mark so the JSON serializer sees plain text.
            return Encoding.UTF8.GetString(output.ToArray()).TrimStart('\uFEFF');
        }
    }

    private static async Task Download(Uri uri, Stream output, int limit)
    {
        // Sets a process-wide setting, so every later ServicePointManager connection in the
        // process is limited to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // At most six requests are made; if the sixth also answers with a redirect the loop ends
        // and the exception below is thrown.
        for (int redirect = 0; redirect < 6; redirect++) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "Horizonte/" + CurrentVersion;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            Task<WebResponse> pending = request.GetResponseAsync();
            // The response wait is raced against a 20 s delay; on timeout the request is aborted.
            Task first = await Task.WhenAny(pending, Task.Delay(20000)).ConfigureAwait(false);
            if (!Object.ReferenceEquals(first, pending)) { request.Abort(); throw new IOException("O servidor de atualizações demorou a responder."); }
            using (HttpWebResponse response = (HttpWebResponse)await pending.ConfigureAwait(false)) {
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400) {
                    string location = response.Headers["Location"];
                    if (String.IsNullOrEmpty(location)) throw new IOException("Redirecionamento inválido.");
                    // A relative Location is resolved against the current URI and must itself pass
                    // HttpsUrl, so a redirect to plain http throws.
                    uri = HttpsUrl(new Uri(uri, location).AbsoluteUri);
                    continue;
                }
                // ContentLength is -1 when the server sends no length, which passes this check;
                // the running total in the read loop then enforces the limit.
                if (status != 200 || response.ContentLength > limit) throw new IOException("Resposta ou tamanho inválido do servidor.");
                using (Stream input = response.GetResponseStream()) {
                    byte[] buffer = new byte[64 * 1024];
                    Stopwatch transferTime = Stopwatch.StartNew();
                    long total = 0;
                    while (true) {
                        Task<int> read = input.ReadAsync(buffer, 0, buffer.Length);
                        // A transferência completa tem no máximo 3 minutos; cada leitura tem no máximo 20 s.
                        bool progressed = false;
                        // Once three minutes have elapsed, progressed stays false and the transfer
                        // is aborted even if data is still arriving.
                        if (transferTime.Elapsed <= TimeSpan.FromMinutes(3)) {
                            Task firstProgress = await Task.WhenAny(read, Task.Delay(20000)).ConfigureAwait(false);
                            progressed = Object.ReferenceEquals(firstProgress, read);
                        }
                        if (!progressed) { request.Abort(); throw new IOException("A transferência ficou sem resposta."); }
                        int count = await read.ConfigureAwait(false);
                        if (count == 0) break;
                        total += count;
                        // Counted before writing, so no chunk that pushes the total over the limit
                        // reaches output.
                        if (total > limit) throw new InvalidDataException("O ficheiro ultrapassa o tamanho permitido.");
                        await output.WriteAsync(buffer, 0, count).ConfigureAwait(false);
                    }
                }
                return;
            }
        }
        throw new IOException("Demasiados redirecionamentos no canal de atualizações.");
    }

    /// <summary>Baixa e instala a versão assinada numa pasta paralela, nunca substituindo a versão aberta.</summary>
    internal static async Task<string> Stage(string profileFolder, string envelope, UpdateChannel channel)
    {
        // Signature and manifest checks run before anything is written to disk.
        UpdateRelease release = VerifyManifest(envelope, channel.PublicKey);
        if (new Version(release.Version) <= CurrentVersion) throw new InvalidDataException("A versão não é mais recente.");
        string releases = Path.Combine(profileFolder, "Versoes");
        Directory.CreateDirectory(releases);
        // Each attempt gets its own dot-prefixed GUID folder under Versoes, so concurrent or
        // failed attempts never share files and never use a version-named folder.
        string work = Path.Combine(releases, "." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try {
            string zip = Path.Combine(work, "download.zip");
            using (FileStream output = File.Create(zip)) await Download(HttpsUrl(release.Package), output, PackageLimit).ConfigureAwait(false);
            string app = Path.Combine(work, "app");
            Directory.CreateDirectory(app);
            InstallPackage(zip, app, release);
            // The original signed envelope is stored without BOM so VerifyInstalled can re-verify
            // the signature later.
            File.WriteAllText(Path.Combine(app, "manifesto-instalado.json"), envelope, new UTF8Encoding(false));
            string final = Path.Combine(releases, release.Version);
            if (!Directory.Exists(final)) {
                // If another attempt created the version folder first, the move fails with
                // IOException and that folder is kept; any other cause rethrows.
                try { Directory.Move(app, final); }
                catch (IOException) { if (!Directory.Exists(final)) throw; }
            }
            // Checks whichever folder now holds this version, including one installed earlier,
            // before reporting success.
            VerifyInstalled(final, channel.PublicKey, new Version(release.Version));
            return release.Version;
        } finally { try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    internal static void InstallPackage(string package, string destination, UpdateRelease release)
    {
        using (FileStream input = File.OpenRead(package)) {
            // Hashes the whole archive against the signed Sha256 before opening it as a zip; the
            // stream must then be rewound for ZipArchive.
            if (!String.Equals(Hash(input), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O ficheiro descarregado não corresponde à versão assinada.");
            input.Position = 0;
            using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read)) {
                HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string expected;
                    // Each entry must be listed in the manifest, appear once (ignoring case), have
                    // a safe path and keep the cumulative declared size within PackageLimit.
                    if (!release.Files.TryGetValue(entry.FullName, out expected) || !found.Add(entry.FullName) || !SafePath(entry.FullName) || (total += entry.Length) > PackageLimit)
                        throw new InvalidDataException("O pacote contém ficheiros inesperados.");
                    string target = Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // CreateNew makes a file that already exists at the target an error instead of
                    // overwriting it.
                    using (Stream entryStream = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.ReadWrite)) {
                        byte[] buffer = new byte[64 * 1024]; long remaining = entry.Length; int count;
                        // Bytes are counted down from the declared Length, so an entry that
                        // inflates past its header size throws mid-copy.
                        while ((count = entryStream.Read(buffer, 0, buffer.Length)) > 0) { remaining -= count; if (remaining < 0) throw new InvalidDataException("Tamanho de ficheiro inválido."); output.Write(buffer, 0, count); }
                        output.Position = 0;
                        // After rewinding, the written file must match its declared size exactly
                        // and its manifest hash.
                        if (remaining != 0 || !String.Equals(Hash(output), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O conteúdo de um ficheiro não é válido.");
                    }
                }
                // Every entry in the archive was listed, so equal counts mean no listed file is
                // missing.
                if (found.Count != release.Files.Count) throw new InvalidDataException("Faltam ficheiros no pacote.");
            }
        }
        Version actualVersion = AssemblyName.GetAssemblyName(Path.Combine(destination, "Horizonte.exe")).Version;
        if (actualVersion != new Version(release.Version)) throw new InvalidDataException("A versão do executável não coincide com o manifesto.");
    }

    internal static string VerifyInstalled(string directory, string publicKey, Version expected)
    {
        string manifestPath = Path.Combine(directory, "manifesto-instalado.json");
        FileInfo manifestInfo = new FileInfo(manifestPath);
        if (!manifestInfo.Exists || manifestInfo.Length > ManifestLimit) throw new InvalidDataException("Manifesto instalado inválido.");
        // The stored envelope is verified with the caller's key, and its version must match the
        // expected one.
        UpdateRelease release = VerifyManifest(File.ReadAllText(manifestPath, Encoding.UTF8), publicKey);
        if (new Version(release.Version) != expected) throw new InvalidDataException("A versão instalada não corresponde ao manifesto.");
        // The allowed set holds the listed files plus the stored manifest; each file found on disk
        // is removed from it, so a path seen twice or not listed throws.
        HashSet<string> allowed = new HashSet<string>(release.Files.Keys, StringComparer.OrdinalIgnoreCase) { "manifesto-instalado.json" };
        foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)) {
            // Assumes directory has no trailing separator, since exactly one character after it is
            // skipped to form the '/'-separated relative path.
            string relative = file.Substring(directory.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            if (!allowed.Remove(relative)) throw new InvalidDataException("A pasta da atualização contém ficheiros inesperados.");
        }
        // Anything still in the set was listed but is absent on disk.
        if (allowed.Count > 0) throw new InvalidDataException("Faltam ficheiros da versão instalada.");
        // Every listed file is rehashed after the file set is confirmed.
        foreach (KeyValuePair<string, string> item in release.Files) {
            string path = Path.Combine(directory, item.Key.Replace('/', Path.DirectorySeparatorChar));
            using (FileStream input = File.OpenRead(path))
                if (!String.Equals(Hash(input), item.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Um ficheiro instalado foi alterado.");
        }
        return Path.Combine(directory, "Horizonte.exe");
    }

    /// <summary>
    /// True only when the variable is exactly "1"; unset or any other value gives false.
    /// </summary>
    internal static bool UpdateNotificationRequested => Environment.GetEnvironmentVariable("HORIZONTE_NOTIFICAR_ATUALIZACAO") == "1";
}
