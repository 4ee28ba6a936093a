/*
 * Tests UpdateService from signed manifest to installed folder, using one 2048-bit RSA key
 * generated per run as the signing key. Release builds an UpdateRelease listing the running
 * assembly and a small engine script. Envelope signs its JSON with Key, and Package zips those
 * files and records the zip's SHA-256. InstalledFolder installs such a package and writes its
 * envelope as manifesto-instalado.json, giving the folder that VerifyInstalled checks. The last
 * tests cover how ReadChannel picks a channel, and the address and key checks of HttpsUrl and
 * ValidateKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using Xunit;

public class UpdateServiceTests : TempFolder
{
    /// <summary>
    /// Static, so the single PublicKey derived from it verifies every envelope built in the run.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// These are the bytes of the built assembly itself, so its hash and its version agree with
    /// ExeVersion.
    /// </summary>
    static readonly byte[] Exe = File.ReadAllBytes(typeof(UpdateService).Assembly.Location);
    static readonly byte[] Engine = Encoding.UTF8.GetBytes("export default 1;");
    /// <summary>
    /// Releases default to this version, so Stage sees nothing newer than the running build.
    /// </summary>
    static readonly string ExeVersion = AssemblyName.GetAssemblyName(typeof(UpdateService).Assembly.Location).Version.ToString();
    static string PublicKey => Key.ToXmlString(false);
    const string EngineEntry = "filters/engine.bundle.mjs";

    /// <summary>
    /// Upper-case hex with the dashes removed: 64 characters for a SHA-256 digest.
    /// </summary>
    static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

    /// <summary>A release of the running build's Horizonte.exe and filters/engine.bundle.mjs unless told otherwise.</summary>
    static UpdateRelease Release(string version = null, string sha = null, Dictionary<string, string> files = null, string package = "https://exemplo.test/h.zip") =>
        new UpdateRelease { Version = version ?? ExeVersion, Package = package, Sha256 = sha ?? new string('a', 64),
            Files = files ?? new Dictionary<string, string> { { "Horizonte.exe", Sha(Exe) }, { EngineEntry, Sha(Engine) } } };

    /// <summary>The release signed with Key; a payload other than the signed one is shown when given.</summary>
    static string Envelope(UpdateRelease release, UpdateRelease shown = null)
    {
        byte[] signed = Encoding.UTF8.GetBytes(Json.Serialize(release));
        // When shown is given, the payload differs from the bytes the signature covers, so
        // verification must fail.
        byte[] payload = shown == null ? signed : Encoding.UTF8.GetBytes(Json.Serialize(shown));
        // SignData with "SHA256" signs the UTF-8 JSON of release. The payload and signature are
        // carried as base64.
        return Json.Serialize(new SignedUpdate { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(Key.SignData(signed, "SHA256")) });
    }

    /// <summary>A package of Horizonte.exe and the given entries; returns its release.</summary>
    UpdateRelease Package(out string zip, params string[] entries)
    {
        Directory.CreateDirectory(Dir);
        zip = Path.Combine(Dir, "h.zip");
        using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            foreach (string name in new[] { "Horizonte.exe" }.Concat(entries))
            {
                // Every entry other than Horizonte.exe gets the Engine bytes.
                byte[] data = name == "Horizonte.exe" ? Exe : Engine;
                using (var stream = archive.CreateEntry(name).Open()) stream.Write(data, 0, data.Length);
            }
        // The hash is taken after the using block has closed the archive, so it covers the
        // finished zip.
        return Release(sha: Sha(File.ReadAllBytes(zip)));
    }

    string InstalledFolder()
    {
        UpdateRelease release = Package(out string zip, EngineEntry);
        string app = Path.Combine(Dir, "app");
        UpdateService.InstallPackage(zip, app, release);
        // The envelope is stored as the installed manifest that VerifyInstalled reads back.
        File.WriteAllText(Path.Combine(app, "manifesto-instalado.json"), Envelope(release));
        return app;
    }

    [Fact]
    public async Task StageRefusesReleaseNotNewerBeforeDownloading()
    {
        var channel = new UpdateChannel { Url = "https://exemplo.test/m.json", PublicKey = PublicKey };
        // The release equals the running version, so Stage refuses it before any download and
        // never creates Dir.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.Stage(Dir, Envelope(Release()), channel));
        Assert.False(Directory.Exists(Dir));
    }

    [Fact]
    public void SignedManifestVerifiesAndGivesRelease()
    {
        UpdateRelease release = UpdateService.VerifyManifest(Envelope(Release()), PublicKey);
        Assert.Equal(ExeVersion, release.Version);
        Assert.Equal(Sha(Exe), release.Files["Horizonte.exe"]);
    }

    [Theory]
    [InlineData("tampered payload")]
    [InlineData("unsafe path")]
    [InlineData("no Horizonte.exe")]
    [InlineData("plain http package")]
    public void ManifestIsRefused(string fault)
    {
        var hash = Sha(Exe);
        // Each case changes one thing: a payload other than the signed one, a path with .., no
        // Horizonte.exe entry, or a package over plain http.
        string envelope = fault switch
        {
            "tampered payload" => Envelope(Release(), Release(files: new Dictionary<string, string> { { "Horizonte.exe", new string('b', 64) } })),
            "unsafe path" => Envelope(Release(files: new Dictionary<string, string> { { "Horizonte.exe", hash }, { "../Horizonte.exe", hash } })),
            "no Horizonte.exe" => Envelope(Release(files: new Dictionary<string, string> { { "Horizonte.dll", hash } })),
            _ => Envelope(Release(package: "http://example.org/horizonte.zip")),
        };
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyManifest(envelope, PublicKey));
    }

    [Theory]
    [InlineData("9.0.1", null)]
    [InlineData("09.0.0.1", null)]
    [InlineData("9.0.0.1", 63)]
    public void ManifestWithoutCanonicalVersionOrFullHashIsRefused(string version, int? hashLength)
    {
        string envelope = Envelope(Release(version, hashLength == null ? null : new string('a', hashLength.Value)));
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyManifest(envelope, PublicKey));
    }

    [Fact]
    public void InstalledPackageWithSubfolderVerifies()
    {
        string app = InstalledFolder();
        Assert.Equal(Engine, File.ReadAllBytes(Path.Combine(app, "filters", "engine.bundle.mjs")));
        Assert.Equal(Path.Combine(app, "Horizonte.exe"), UpdateService.VerifyInstalled(app, PublicKey, new Version(ExeVersion)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InstallPackageRefusesWrongHashOrExtraFile(bool extraFile)
    {
        UpdateRelease release = Package(out string zip, extraFile ? new[] { EngineEntry, "leia-me.txt" } : new[] { EngineEntry });
        // Without the extra file, the package hash is replaced by Horizonte.exe's hash and so no
        // longer matches the zip. With it, leia-me.txt is not listed in Files.
        if (!extraFile) release.Sha256 = Sha(Exe);
        Assert.Throws<InvalidDataException>(() => UpdateService.InstallPackage(zip, Path.Combine(Dir, "app"), release));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("altered")]
    [InlineData("version")]
    public void InstallPackageRefusesMissingAlteredOrMisversionedFile(string fault)
    {
        // missing leaves the engine entry out of the zip, altered changes its expected hash, and
        // version names a version other than the assembly's.
        UpdateRelease release = Package(out string zip, fault == "missing" ? new string[0] : new[] { EngineEntry });
        if (fault == "altered") release.Files[EngineEntry] = new string('b', 64);
        if (fault == "version") release.Version = "9.0.0.1";
        Assert.Throws<InvalidDataException>(() => UpdateService.InstallPackage(zip, Path.Combine(Dir, "app"), release));
    }

    [Theory]
    [InlineData("extra.dll")]
    [InlineData("Horizonte.exe")]
    public void VerifyInstalledRefusesAddedOrAlteredFile(string file)
    {
        string app = InstalledFolder();
        // The folder must hold exactly the listed files with their hashes, so an added file or a
        // changed Horizonte.exe is refused.
        File.AppendAllText(Path.Combine(app, file), "x");
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyInstalled(app, PublicKey, new Version(ExeVersion)));
    }

    [Fact]
    public void VerifyInstalledRefusesMissingManifestOrOtherVersion()
    {
        string app = InstalledFolder();
        // An expected version other than the installed one is refused, and so is a folder without
        // its manifest.
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyInstalled(app, PublicKey, new Version(9, 0, 0, 1)));
        File.Delete(Path.Combine(app, "manifesto-instalado.json"));
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyInstalled(app, PublicKey, new Version(ExeVersion)));
    }

    [Fact]
    public void ReadChannelTakesPreferencesOnlyWhenBothAreSet()
    {
        var preferences = new Preferences(Dir);
        preferences.Set("UpdateFeed", "https://preferencias.example/manifesto");
        File.WriteAllText(Path.Combine(Dir, "CanalAtualizacoes.json"), Json.Serialize(new UpdateChannel { Url = "https://ficheiro.example/manifesto", PublicKey = "k" }));
        // UpdateFeed alone is ignored and the channel file is used. After UpdateKey is also set,
        // both values come from preferences.
        Assert.Equal("https://ficheiro.example/manifesto", UpdateService.ReadChannel(preferences, Dir).Url);
        preferences.Set("UpdateKey", PublicKey);
        UpdateChannel channel = UpdateService.ReadChannel(preferences, Dir);
        Assert.Equal("https://preferencias.example/manifesto", channel.Url);
        Assert.Equal(PublicKey, channel.PublicKey);
    }

    [Fact]
    public void ReadChannelIsNullWithoutFileOrWithOversizedFile()
    {
        // Temporary mode keeps preferences off the disk; with no CanalAtualizacoes.json,
        // ReadChannel gives null.
        var preferences = new Preferences(Dir, true);
        preferences.Set("UpdateFeed", "https://exemplo.test/m.json");
        Assert.Null(UpdateService.ReadChannel(preferences, Dir));
        Directory.CreateDirectory(Dir);
        // A file of 65537 bytes, one past 64 KiB, also gives null.
        File.WriteAllText(Path.Combine(Dir, "CanalAtualizacoes.json"), new string(' ', 65537));
        Assert.Null(UpdateService.ReadChannel(preferences, Dir));
    }

    [Theory]
    [InlineData("https://u:p@exemplo.test/")]
    [InlineData("https://exemplo.test/#parte")]
    [InlineData("nada")]
    public void HttpsUrlRefusesOtherAddresses(string value)
    {
        // Before each refusal, a plain https address must come back as the same Uri.
        Assert.Equal(new Uri("https://exemplo.test/m.json"), UpdateService.HttpsUrl("https://exemplo.test/m.json"));
        Assert.Throws<InvalidDataException>(() => UpdateService.HttpsUrl(value));
    }

    [Fact]
    public void ValidateKeyRefusesPrivateAndShortKeys()
    {
        // Key XML that includes private parameters is refused, as is a 1024-bit public key.
        Assert.Throws<InvalidDataException>(() => UpdateService.ValidateKey(Key.ToXmlString(true)));
        using (var small = new RSACryptoServiceProvider(1024))
            Assert.Throws<InvalidDataException>(() => UpdateService.ValidateKey(small.ToXmlString(false)));
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("long")]
    [InlineData("<Chave><Modulus>AQ==</Modulus><Exponent>AQAB</Exponent></Chave>")]
    [InlineData("<RSAKeyValue x=\"1\"><Modulus>AQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>")]
    public void ValidateKeyRefusesEmptyLongOrForeignXml(string xml)
    {
        Assert.Equal(PublicKey, UpdateService.ValidateKey(PublicKey));
        // Pads the valid key with spaces to 8193 characters, which is refused as too long.
        if (xml == "long") xml = PublicKey + new string(' ', 8193 - PublicKey.Length);
        Assert.Throws<InvalidDataException>(() => UpdateService.ValidateKey(xml));
        // Malformed XML surfaces as XmlException rather than InvalidDataException.
        Assert.Throws<XmlException>(() => UpdateService.ValidateKey("<RSAKeyValue>"));
    }
}
