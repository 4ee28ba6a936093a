using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class UpdateServiceTests : TempFolder
{
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048), OtherKey = new RSACryptoServiceProvider(2048);
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly byte[] Exe = File.ReadAllBytes(typeof(UpdateService).Assembly.Location); // version 1.0.0.0
    static string PublicKey => Key.ToXmlString(false);

    static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

    static UpdateRelease Release(Dictionary<string, string> files = null, string package = "https://example.org/horizonte.zip") =>
        new UpdateRelease { Version = "1.0.0.0", Package = package, Sha256 = new string('a', 64), Files = files ?? new Dictionary<string, string> { { "Horizonte.exe", Sha(Exe) } } };

    static string Envelope(UpdateRelease release, RSACryptoServiceProvider key = null, UpdateRelease shown = null)
    {
        byte[] signed = Encoding.UTF8.GetBytes(Json.Serialize(release));
        byte[] payload = shown == null ? signed : Encoding.UTF8.GetBytes(Json.Serialize(shown));
        return Json.Serialize(new SignedUpdate { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String((key ?? Key).SignData(signed, "SHA256")) });
    }

    string Zip(params string[] extra)
    {
        Directory.CreateDirectory(Dir);
        string path = Path.Combine(Dir, "pacote.zip");
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            using (var s = zip.CreateEntry("Horizonte.exe").Open()) s.Write(Exe, 0, Exe.Length);
            foreach (string name in extra) using (var s = zip.CreateEntry(name).Open()) s.WriteByte(1);
        }
        return path;
    }

    string Installed()
    {
        string app = Path.Combine(Dir, "1.0.0.0");
        Directory.CreateDirectory(app);
        File.WriteAllBytes(Path.Combine(app, "Horizonte.exe"), Exe);
        File.WriteAllText(Path.Combine(app, "manifesto-instalado.json"), Envelope(Release()));
        return app;
    }

    [Fact]
    public void SignedManifestVerifiesAndGivesRelease()
    {
        UpdateRelease release = UpdateService.VerifyManifest(Envelope(Release()), PublicKey);
        Assert.Equal("1.0.0.0", release.Version);
        Assert.Equal(Sha(Exe), release.Files["Horizonte.exe"]);
    }

    [Theory]
    [InlineData("tampered payload")]
    [InlineData("wrong key")]
    [InlineData("unsafe path")]
    [InlineData("no Horizonte.exe")]
    [InlineData("plain http package")]
    public void ManifestIsRefused(string fault)
    {
        var hash = Sha(Exe);
        string envelope = fault switch
        {
            "tampered payload" => Envelope(Release(), shown: Release(new Dictionary<string, string> { { "Horizonte.exe", new string('b', 64) } })),
            "wrong key" => Envelope(Release(), OtherKey),
            "unsafe path" => Envelope(Release(new Dictionary<string, string> { { "Horizonte.exe", hash }, { "../Horizonte.exe", hash } })),
            "no Horizonte.exe" => Envelope(Release(new Dictionary<string, string> { { "Horizonte.dll", hash } })),
            _ => Envelope(Release(package: "http://example.org/horizonte.zip")),
        };
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyManifest(envelope, PublicKey));
    }

    [Fact]
    public void InstallPackageInstallsSignedZip()
    {
        string zip = Zip(), app = Path.Combine(Dir, "app");
        var release = Release();
        release.Sha256 = Sha(File.ReadAllBytes(zip));
        UpdateService.InstallPackage(zip, app, release);
        Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(app, "Horizonte.exe")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InstallPackageRefusesWrongHashOrExtraFile(bool extraFile)
    {
        string zip = extraFile ? Zip("leia-me.txt") : Zip();
        var release = Release();
        release.Sha256 = extraFile ? Sha(File.ReadAllBytes(zip)) : Sha(Exe);
        Assert.Throws<InvalidDataException>(() => UpdateService.InstallPackage(zip, Path.Combine(Dir, "app"), release));
    }

    [Fact]
    public void VerifyInstalledAcceptsInstalledFolder()
    {
        string app = Installed();
        Assert.Equal(Path.Combine(app, "Horizonte.exe"), UpdateService.VerifyInstalled(app, PublicKey, new Version(1, 0, 0, 0)));
    }

    [Theory]
    [InlineData("extra.dll")]
    [InlineData("Horizonte.exe")]
    public void VerifyInstalledRefusesAddedOrAlteredFile(string file)
    {
        string app = Installed();
        File.AppendAllText(Path.Combine(app, file), "x");
        Assert.Throws<InvalidDataException>(() => UpdateService.VerifyInstalled(app, PublicKey, new Version(1, 0, 0, 0)));
    }

    [Fact]
    public void ReadChannelTakesPreferencesOnlyWhenBothAreSet()
    {
        var preferences = new Preferences(Dir);
        preferences.Set("UpdateFeed", "https://preferencias.example/manifesto");
        File.WriteAllText(Path.Combine(Dir, "CanalAtualizacoes.json"), Json.Serialize(new UpdateChannel { Url = "https://ficheiro.example/manifesto", PublicKey = "k" }));
        Assert.Equal("https://ficheiro.example/manifesto", UpdateService.ReadChannel(preferences, Dir).Url);
        preferences.Set("UpdateKey", PublicKey);
        UpdateChannel channel = UpdateService.ReadChannel(preferences, Dir);
        Assert.Equal("https://preferencias.example/manifesto", channel.Url);
        Assert.Equal(PublicKey, channel.PublicKey);
    }

    [Fact]
    public void ValidateKeyRefusesPrivateAndShortKeys()
    {
        Assert.Throws<InvalidDataException>(() => UpdateService.ValidateKey(Key.ToXmlString(true)));
        using (var small = new RSACryptoServiceProvider(1024))
            Assert.Throws<InvalidDataException>(() => UpdateService.ValidateKey(small.ToXmlString(false)));
    }
}
