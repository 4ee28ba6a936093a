/*
 * ResetOptions takes the keys to remove and defaults to write back in one call. DefaultZoom
 * returns to unset, Search gets the given DuckDuckGo, and NeverSuspendHosts, which is not named,
 * survives a reload.
 */
using System.Collections.Generic;
using Xunit;

public class SettingsTests : TempFolder
{
    [Fact]
    public void ResetOptionsRemovesKeysWritesDefaultsAndKeepsTheRest()
    {
        var preferences = new Preferences(Dir);
        preferences.SetMany(new KeyValuePair<string, string>("DefaultZoom", "125"),
            new KeyValuePair<string, string>("Search", "Bing"),
            new KeyValuePair<string, string>("NeverSuspendHosts", "exemplo.pt"));
        preferences.ResetOptions(new[] { "DefaultZoom", "Search" }, new KeyValuePair<string, string>("Search", "DuckDuckGo"));
        var reloaded = new Preferences(Dir);
        Assert.Equal("", reloaded.Get("DefaultZoom"));
        Assert.Equal("DuckDuckGo", reloaded.Get("Search"));
        Assert.Equal("exemplo.pt", reloaded.Get("NeverSuspendHosts"));
    }
}
