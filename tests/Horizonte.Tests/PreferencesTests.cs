using System.IO;
using Xunit;

public class PreferencesTests : TempFolder
{
    string Xml => File.ReadAllText(Path.Combine(Dir, "configuracoes.xml"));

    [Fact]
    public void SavedValueIsReadBackByNewInstance()
    {
        new Preferences(Dir).Set("Search", "Bing");
        Assert.Equal("https://www.bing.com/search", new Preferences(Dir).SearchEndpoint);
    }

    [Fact]
    public void ProtectedKeyIsStoredSealedAndReadBack()
    {
        new Preferences(Dir).Set("Session", "https://segredo.example/");
        Assert.DoesNotContain("segredo", Xml);
        Assert.Contains("protection=\"dpapi-current-user\"", Xml);
        Assert.Equal("https://segredo.example/", new Preferences(Dir).Get("Session"));
    }

    [Fact]
    public void LegacySearchFileIsReadThenOverriddenByXml()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "pesquisa.txt"), "Google\r\n");
        var preferences = new Preferences(Dir);
        Assert.Equal("Google", preferences.Provider);
        preferences.Set("Search", "Bing");
        Assert.Equal("Bing", new Preferences(Dir).Provider);
    }

    [Fact]
    public void UnreadableSealedValueRefusesNonEmptyReplacement()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "configuracoes.xml"),
            "<horizonte><option name=\"Session\" protection=\"dpapi-current-user\">AAECAwQFBgc=</option></horizonte>");
        var preferences = new Preferences(Dir);
        Assert.Equal("", preferences.Get("Session"));
        Assert.Throws<IOException>(() => preferences.Set("Session", "novo"));
        Assert.Contains("AAECAwQFBgc=", Xml);
        preferences.Set("Session", "");
        Assert.DoesNotContain("AAECAwQFBgc=", Xml);
    }

    [Fact]
    public void TemporaryModeWritesNothingToDisk()
    {
        var preferences = new Preferences(Dir, true);
        preferences.Set("Session", "privado");
        Assert.Equal("privado", preferences.Get("Session"));
        Assert.False(Directory.Exists(Dir));
    }
}
