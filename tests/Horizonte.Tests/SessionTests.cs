using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using Xunit;

/// <summary>The rules of updates-session.md §12 that the other test files do not reach.</summary>
public class SessionTests : TempFolder
{
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly byte[] Exe = File.ReadAllBytes(typeof(UpdateService).Assembly.Location);
    static readonly byte[] Engine = Encoding.UTF8.GetBytes("export default 1;");
    static readonly string ExeVersion = AssemblyName.GetAssemblyName(typeof(UpdateService).Assembly.Location).Version.ToString();

    static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

    static string Envelope(UpdateRelease release)
    {
        byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(release));
        return Json.Serialize(new SignedUpdate { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(Key.SignData(payload, "SHA256")) });
    }

    static UpdateRelease Release(string version = "9.0.0.1", string sha = null) => new UpdateRelease {
        Version = version, Package = "https://exemplo.test/h.zip", Sha256 = sha ?? new string('a', 64),
        Files = new Dictionary<string, string> { { "Horizonte.exe", Sha(Exe) }, { "filters/engine.bundle.mjs", Sha(Engine) } } };

    /// <summary>A package of Horizonte.exe and, unless left out, filters/engine.bundle.mjs; returns its release.</summary>
    UpdateRelease Package(out string zip, bool withEngine = true)
    {
        Directory.CreateDirectory(Dir);
        zip = Path.Combine(Dir, "h.zip");
        using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
        {
            using (var s = archive.CreateEntry("Horizonte.exe").Open()) s.Write(Exe, 0, Exe.Length);
            if (withEngine) using (var s = archive.CreateEntry("filters/engine.bundle.mjs").Open()) s.Write(Engine, 0, Engine.Length);
        }
        return Release(ExeVersion, Sha(File.ReadAllBytes(zip)));
    }

    string InstalledFolder()
    {
        UpdateRelease release = Package(out string zip);
        string app = Path.Combine(Dir, "app");
        UpdateService.InstallPackage(zip, app, release);
        File.WriteAllText(Path.Combine(app, "manifesto-instalado.json"), Envelope(release));
        return app;
    }

    [Theory]
    [InlineData("9.0.1", null)]
    [InlineData("09.0.0.1", null)]
    [InlineData("9.0.0.1", 63)]
    public void ManifestWithoutCanonicalVersionOrFullHashIsRefused(string version, int? hashLength)
    {
        string envelope = Envelope(Release(version, hashLength == null ? null : new string('a', hashLength.Value)));
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyManifest(envelope, Key.ToXmlString(false)));
    }

    [Fact]
    public void InstalledPackageWithSubfolderVerifies()
    {
        string app = InstalledFolder();
        Assert.Equal(Engine, File.ReadAllBytes(Path.Combine(app, "filters", "engine.bundle.mjs")));
        Assert.Equal(Path.Combine(app, "Horizonte.exe"), UpdateService.VerifyInstalled(app, Key.ToXmlString(false), new Version(ExeVersion)));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("altered")]
    [InlineData("version")]
    public void InstallPackageRefusesMissingAlteredOrMisversionedFile(string fault)
    {
        UpdateRelease release = Package(out string zip, fault != "missing");
        if (fault == "altered") release.Files["filters/engine.bundle.mjs"] = new string('b', 64);
        if (fault == "version") release.Version = "9.0.0.1";
        Assert.Throws<InvalidDataException>(() => UpdateService.InstallPackage(zip, Path.Combine(Dir, "app"), release));
    }

    [Fact]
    public void VerifyInstalledRefusesMissingManifestOrOtherVersion()
    {
        string app = InstalledFolder();
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyInstalled(app, Key.ToXmlString(false), new Version(9, 0, 0, 1)));
        File.Delete(Path.Combine(app, "manifesto-instalado.json"));
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyInstalled(app, Key.ToXmlString(false), new Version(ExeVersion)));
    }

    [Fact]
    public void ReadChannelIsNullWithoutFileOrWithOversizedFile()
    {
        var preferences = new Preferences(Dir, true);
        preferences.Set("UpdateFeed", "https://exemplo.test/m.json");
        Assert.Null(UpdateService.ReadChannel(preferences, Dir));
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "CanalAtualizacoes.json"), new string(' ', 65537));
        Assert.Null(UpdateService.ReadChannel(preferences, Dir));
    }

    [Theory]
    [InlineData("https://u:p@exemplo.test/")]
    [InlineData("https://exemplo.test/#parte")]
    [InlineData("nada")]
    public void HttpsUrlRefusesOtherAddresses(string value)
    {
        Assert.Equal(new Uri("https://exemplo.test/m.json"), UpdateService.HttpsUrl("https://exemplo.test/m.json"));
        Assert.Throws<InvalidDataException>(() => UpdateService.HttpsUrl(value));
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("long")]
    [InlineData("<Chave><Modulus>AQ==</Modulus><Exponent>AQAB</Exponent></Chave>")]
    [InlineData("<RSAKeyValue x=\"1\"><Modulus>AQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>")]
    public void ValidateKeyRefusesEmptyLongOrForeignXml(string xml)
    {
        string publicKey = Key.ToXmlString(false);
        Assert.Equal(publicKey, UpdateService.ValidateKey(publicKey));
        if (xml == "long") xml = publicKey + new string(' ', 8193 - publicKey.Length);
        Assert.Throws<InvalidDataException>(() => UpdateService.ValidateKey(xml));
        Assert.Throws<XmlException>(() => UpdateService.ValidateKey("<RSAKeyValue>"));
    }

    string Xml => File.ReadAllText(Path.Combine(Dir, "configuracoes.xml"));
    string Option(string name) => XElement.Parse(Xml).Elements("option").Single(o => (string)o.Attribute("name") == name).ToString();
    void WriteXml(string options) { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, "configuracoes.xml"), "<horizonte>" + options + "</horizonte>"); }

    [Fact]
    public void PlainKeyStaysPlainAndLeavesSealedValueUntouched()
    {
        var preferences = new Preferences(Dir);
        preferences.Set("Session", "https://a.example/");
        preferences.Set("Theme", "Claro");
        Assert.Contains(">Claro</option>", Xml);
        string sealedSession = Option("Session");
        preferences.Set("Theme", "Escuro");
        Assert.Equal(sealedSession, Option("Session"));
    }

    [Fact]
    public void PlainProtectedKeyIsResealedOnLoad()
    {
        WriteXml("<option name=\"Session\">https://a.example/</option>");
        Assert.Equal("https://a.example/", new Preferences(Dir).Get("Session"));
        Assert.DoesNotContain("a.example", Xml);
        Assert.Contains("protection=\"dpapi-current-user\"", Xml);
    }

    [Fact]
    public void CiphertextMovedUnderAnotherNameIsNotRead()
    {
        new Preferences(Dir).Set("Session", "https://a.example/");
        string cipher = XElement.Parse(Option("Session")).Value;
        WriteXml("<option name=\"Workspaces\" protection=\"dpapi-current-user\">" + cipher + "</option>");
        Assert.Equal("x", new Preferences(Dir).Get("Workspaces", "x"));
    }

    [Fact]
    public void UnknownLegacyProviderIsIgnored()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "pesquisa.txt"), "Yahoo");
        Assert.Equal("-", new Preferences(Dir).Get("Search", "-"));
    }

    [Fact]
    public void ForeignProtectionIsKeptUntilResetOrCleared()
    {
        WriteXml("<option name=\"Session\" protection=\"outro\">AAAA</option>");
        var preferences = new Preferences(Dir);
        string stored = Option("Session");
        Assert.Equal("-", preferences.Get("Session", "-"));
        preferences.Set("Theme", "Claro");
        Assert.Equal(stored, Option("Session"));
        preferences.ResetOptions(new[] { "Session" });
        Assert.DoesNotContain("AAAA", Xml);
    }

    [Fact]
    public void TemporaryModeNeitherReadsNorWritesTheFolder()
    {
        WriteXml("<option name=\"Theme\">Claro</option>");
        string before = Xml;
        var preferences = new Preferences(Dir, true);
        Assert.Equal("", preferences.Get("Theme", ""));
        preferences.SetMany(new KeyValuePair<string, string>("Theme", "Escuro"), new KeyValuePair<string, string>("Search", "Bing"));
        preferences.ResetOptions(new[] { "Search" });
        Assert.Equal("Escuro", preferences.Get("Theme"));
        Assert.Equal("", preferences.Get("Search"));
        Assert.Equal(before, Xml);
        Assert.Single(Directory.GetFiles(Dir));
        Assert.Equal("", new Preferences(Dir, true).Get("Theme"));
    }

    [Fact]
    public void ListLeavesOutFoldersThatAreNotProfiles()
    {
        var catalog = new ProfileCatalog(Dir);
        catalog.Create("beta");
        string perfis = Path.Combine(Dir, "Perfis");
        void Folder(string name, string title)
        {
            Directory.CreateDirectory(Path.Combine(perfis, name));
            if (title != null) File.WriteAllText(Path.Combine(perfis, name, "nome.txt"), title);
        }
        Folder("nao-e-guid", "Outro");
        Folder(Guid.NewGuid().ToString("N"), null);
        Folder(Guid.NewGuid().ToString("N"), new string('x', 257));
        Folder(Guid.NewGuid().ToString("N"), "a\tb");
        Assert.Equal(new[] { "Principal", "beta" }, catalog.List().Select(p => p.Name));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("a\tb")]
    public void CreateRefusesNullOrControlCharacterButAccepts32(string name)
    {
        var catalog = new ProfileCatalog(Dir);
        Assert.Throws<ArgumentException>(() => catalog.Create(name));
        Assert.Equal(32, catalog.Create(new string('n', 32)).Name.Length);
    }

    [Fact]
    public void SecondRememberReplacesTheLastProfile()
    {
        var catalog = new ProfileCatalog(Dir);
        catalog.Remember(catalog.Create("Casa"));
        var work = catalog.Create("Trabalho");
        catalog.Remember(work);
        Assert.Equal(work.Id, catalog.LastProfile());
    }
}
