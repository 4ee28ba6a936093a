/*
 * Exercises Preferences against a fresh temporary folder, reading the saved configuracoes.xml
 * directly to check what reaches the disk. Each test builds a Preferences on Dir and writes
 * through Set, SetMany or ResetOptions. It then either reads the raw XML or constructs a second
 * Preferences on the same folder to prove that values survive a reload. The helpers let a test
 * inspect one option element or seed the file by hand before the first load.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class PreferencesTests : TempFolder
{
    /// <summary>
    /// Rereads the file on every access, so each assertion sees what the last write left on disk.
    /// </summary>
    string Xml => File.ReadAllText(Path.Combine(Dir, "configuracoes.xml"));
    /// <summary>
    /// Single throws when the name is absent or repeated, so a write that duplicates an option also
    /// fails the test.
    /// </summary>
    string Option(string name) => XElement.Parse(Xml).Elements("option").Single(o => (string)o.Attribute("name") == name).ToString();
    /// <summary>
    /// The options are wrapped in a horizonte root element; the folder is created first because
    /// TempFolder only names it.
    /// </summary>
    void WriteXml(string options) { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, "configuracoes.xml"), "<horizonte>" + options + "</horizonte>"); }

    [Fact]
    public void SavedValueIsReadBackByNewInstance()
    {
        // The read goes through a new instance rather than the writer, which shows that Set
        // persists at once with no flush or dispose.
        new Preferences(Dir).Set("Search", "Bing");
        Assert.Equal("https://www.bing.com/search", new Preferences(Dir).SearchEndpoint);
    }

    [Fact]
    public void CustomEngineGivesItsEndpointAndParameterOnlyWhenChosen()
    {
        var preferences = new Preferences(Dir);
        // Storing the custom endpoint and parameter does not switch engines: with no Search value
        // the endpoint stays the DuckDuckGo default with parameter q.
        preferences.SetMany(new KeyValuePair<string, string>("CustomEndpoint", "https://procura.example/busca"), new KeyValuePair<string, string>("CustomParameter", "termo"));
        Assert.Equal("https://duckduckgo.com/", preferences.SearchEndpoint);
        Assert.Equal("q", preferences.SearchParameter);
        // The custom values take effect only once Search is Personalizado, and this is checked on
        // a reloaded instance.
        preferences.Set("Search", "Personalizado");
        var reloaded = new Preferences(Dir);
        Assert.Equal("https://procura.example/busca", reloaded.SearchEndpoint);
        Assert.Equal("termo", reloaded.SearchParameter);
    }

    [Fact]
    public void ProtectedKeyIsStoredSealedAndReadBack()
    {
        new Preferences(Dir).Set("Session", "https://segredo.example/");
        // The plain URL must not appear anywhere in the file, not only inside the Session element.
        Assert.DoesNotContain("segredo", Xml);
        Assert.Contains("protection=\"dpapi-current-user\"", Xml);
        Assert.Equal("https://segredo.example/", new Preferences(Dir).Get("Session"));
    }

    [Fact]
    public void PlainKeyStaysPlainAndLeavesSealedValueUntouched()
    {
        var preferences = new Preferences(Dir);
        preferences.Set("Session", "https://a.example/");
        preferences.Set("Theme", "Claro");
        Assert.Contains(">Claro</option>", Xml);
        // The whole sealed Session element is captured so that it can be compared byte for byte
        // after an unrelated plain key is rewritten.
        string sealedSession = Option("Session");
        preferences.Set("Theme", "Escuro");
        Assert.Equal(sealedSession, Option("Session"));
    }

    [Fact]
    public void PlainProtectedKeyIsResealedOnLoad()
    {
        // Seeds Session as plain text with no protection attribute. Loading must return it and
        // rewrite the file with the value sealed.
        WriteXml("<option name=\"Session\">https://a.example/</option>");
        Assert.Equal("https://a.example/", new Preferences(Dir).Get("Session"));
        Assert.DoesNotContain("a.example", Xml);
        Assert.Contains("protection=\"dpapi-current-user\"", Xml);
    }

    [Fact]
    public void CiphertextMovedUnderAnotherNameIsNotRead()
    {
        new Preferences(Dir).Set("Session", "https://a.example/");
        // The ciphertext sealed for Session is stored under Workspaces, and Get returns the
        // default. A sealed value is read only under the name it was sealed with.
        string cipher = XElement.Parse(Option("Session")).Value;
        WriteXml("<option name=\"Workspaces\" protection=\"dpapi-current-user\">" + cipher + "</option>");
        Assert.Equal("x", new Preferences(Dir).Get("Workspaces", "x"));
    }

    [Fact]
    public void LegacySearchFileIsReadThenOverriddenByXml()
    {
        Directory.CreateDirectory(Dir);
        // The trailing CRLF must not end up in the provider name.
        File.WriteAllText(Path.Combine(Dir, "pesquisa.txt"), "Google\r\n");
        var preferences = new Preferences(Dir);
        Assert.Equal("Google", preferences.Provider);
        // Once the XML holds Search, that value wins over the legacy file, which is still present.
        preferences.Set("Search", "Bing");
        Assert.Equal("Bing", new Preferences(Dir).Provider);
    }

    [Fact]
    public void UnknownLegacyProviderIsIgnored()
    {
        Directory.CreateDirectory(Dir);
        // A provider outside the known engines leaves Search unset, so the caller's default comes
        // back.
        File.WriteAllText(Path.Combine(Dir, "pesquisa.txt"), "Yahoo");
        Assert.Equal("-", new Preferences(Dir).Get("Search", "-"));
    }

    [Fact]
    public void UnreadableSealedValueRefusesNonEmptyReplacement()
    {
        // The protection attribute is present but the value does not unseal, so Get yields an
        // empty string.
        WriteXml("<option name=\"Session\" protection=\"dpapi-current-user\">AAECAwQFBgc=</option>");
        var preferences = new Preferences(Dir);
        Assert.Equal("", preferences.Get("Session"));
        // A non-empty replacement throws IOException and leaves the old ciphertext in place. Only
        // the empty value below clears it.
        Assert.Throws<IOException>(() => preferences.Set("Session", "novo"));
        Assert.Contains("AAECAwQFBgc=", Xml);
        preferences.Set("Session", "");
        Assert.DoesNotContain("AAECAwQFBgc=", Xml);
    }

    [Fact]
    public void ForeignProtectionIsKeptUntilResetOrCleared()
    {
        // An unknown protection scheme is neither read nor rewritten. Get gives the default,
        // unrelated writes leave the element as it is, and only ResetOptions removes it.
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
        // With the second argument true, the Theme already in the file is not loaded.
        var preferences = new Preferences(Dir, true);
        Assert.Equal("", preferences.Get("Theme", ""));
        preferences.SetMany(new KeyValuePair<string, string>("Theme", "Escuro"), new KeyValuePair<string, string>("Search", "Bing"));
        preferences.ResetOptions(new[] { "Search" });
        Assert.Equal("Escuro", preferences.Get("Theme"));
        Assert.Equal("", preferences.Get("Search"));
        // Values set in memory can be read back, but the file stays identical and no other file
        // appears in Dir. A fresh temporary instance sees nothing.
        Assert.Equal(before, Xml);
        Assert.Single(Directory.GetFiles(Dir));
        Assert.Equal("", new Preferences(Dir, true).Get("Theme"));
    }
}
