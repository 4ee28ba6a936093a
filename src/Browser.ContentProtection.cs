/*
 * Injects content-filter CSS into pages shown in WebView2 tabs, and tests the YouTube ad
 * protection end to end against a local fixture. FilterNavigation gathers class names, ids and
 * hrefs from the live page and sends them with the page URL to the filter process. It writes the
 * returned stylesheet into one reusable style element. After every await it checks again that the
 * tab, the navigation id and the protection state still match, so results for a page that has
 * changed are dropped. Two small handler classes carry a host and the owning window into
 * callbacks, and RunContentProtectionTest closes its tab and disposes its fixture in finally
 * blocks.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
sealed partial class Browser : Window {
  /// <summary>
  /// The navigation argument is compared with page.NavigationId, so once a newer navigation has
  /// started on the page, this call stops at its next check.
  /// </summary>
  async Task FilterNavigation(WebView2 view, ProtectionPage page, ulong navigation) {
    // Reads the field once, so the same filter process is used for the whole call even if the
    // field changes during an await.
    var filterProcess = this.filterProcess;
    if (filterProcess == null || !this.protectionPages.ContainsKey(view) || page.NavigationId != navigation || !this.ProtectionEnabled(page.Url)) return;
    // Failures from the scripts or the filter process are swallowed, so filtering is best effort
    // and a failed call just leaves the page unstyled.
    try {
      var core = view.CoreWebView2;
      // The probe looks at no more than 4500 elements and keeps at most 1800 classes, 1200 ids and
      // 350 hrefs, skipping over-long values. The Sets drop duplicates.
      string cssScript = @"(() => {
                const classes = new Set(), ids = new Set(), hrefs = new Set();
                const elements = document.querySelectorAll('[class],[id],a[href]');
                for (let i = 0; i < Math.min(elements.length, 4500); i++) {
                    const el = elements[i];
                    for (const name of el.classList) if (name.length <= 120 && classes.size < 1800) classes.add(name);
                    if (el.id && el.id.length <= 120 && ids.size < 1200) ids.add(el.id);
                    const href = el.getAttribute('href');
                    if (href && href.length <= 300 && hrefs.size < 350) hrefs.add(href);
                }
                return { classes: [...classes], ids: [...ids], hrefs: [...hrefs] };
            })()";
      var serializer = FilterProcess.Serializer();
      // ExecuteScriptAsync returns the script result as JSON text, which is parsed back into a
      // dictionary holding the three arrays.
      var cssProbe = serializer.Deserialize<Dictionary<string, object>>(await core.ExecuteScriptAsync(cssScript));
      if (cssProbe != null && this.protectionPages.ContainsKey(view) && page.NavigationId == navigation && this.ProtectionEnabled(page.Url)) {
        cssProbe["operation"] = "css";
        cssProbe["url"] = page.Url.AbsoluteUri;
        // The probe dictionary is reused as the request, with the operation and page URL added.
        var css = await filterProcess.Call(cssProbe, 2500);
        if (this.protectionPages.ContainsKey(view) && page.NavigationId == navigation && this.ProtectionEnabled(page.Url) && css.TryGetValue("css", out var cssObject)) {
          // GetLeftPart(UriPartial.Query) leaves out the fragment, which matches the script's
          // split on '#'. Serializing the value turns it into a quoted JS string literal.
          string uri = FilterProcess.Serializer().Serialize(page.Url.GetLeftPart(UriPartial.Query));
          // Reusing the element found by its id means repeated calls replace the filter CSS rather
          // than adding more style elements. The script does nothing if the document has moved to
          // another address.
          await core.ExecuteScriptAsync(@"(() => {
                if (location.href.split('#')[0] !== " + uri + @") return;
                let sheet = document.getElementById('horizonte-content-filters');
                if (!sheet) {
                    sheet = document.createElement('style');
                    sheet.id = 'horizonte-content-filters';
                    (document.head || document.documentElement).appendChild(sheet);
                }
                sheet.textContent = " + FilterProcess.Serializer().Serialize(cssObject) + @";
            })()");
        }
      }
    } catch (Exception) {
    }
  }
  /// <summary>
  /// Toggle callback bound to one host. Setting the exception when the toggle is not checked turns
  /// protection off for that host.
  /// </summary>
  sealed class ShieldExceptionHandler {
    public string host;
    public Browser owner;
    public void OnShieldToggled(object sender, RoutedEventArgs e) {
      // If there is no host or the exception could not be saved, the shield display is refreshed
      // and the error text is shown.
      if (this.host == null || !this.owner.SetProtectionException(this.host, this.owner.shieldToggle.IsChecked != true)) {
        this.owner.RefreshShield();
        this.owner.shieldState.Text =
          "Não foi possível guardar a alteração.";
      }
    }
  }
  sealed class YouTubeReloadHandler {
    public Browser owner;
    public string host;
    /// <summary>
    /// Declared async void so it can be used as a parameterless callback. Exceptions are not
    /// returned to the caller.
    /// </summary>
    public async void Reload() {
      await this.owner.RefreshYouTubeSetupAndReload(this.host);
    }
  }
  async void ToggleProtection(object sender, RoutedEventArgs e) {
    this.RefreshShield();
    await this.RefreshYouTubeSetupAndReload(null);
  }
  async void UpdateFilterLists_Click(object sender, RoutedEventArgs e) => await this.UpdateFilters(true);
  /// <summary>
  /// Each WaitForScriptValue compares the script's JSON result with the expected JSON text, so
  /// strings are expected in quotes.
  /// </summary>
  async Task RunContentProtectionTest() {
    var fixture = new ProtectionFixture();
    try {
      var core = await this.OpenTab(fixture.Address("127.0.0.1") + "youtube-ad-test", true, false);
      var fixtureTab = (TabItem) this.tabs.SelectedItem;
      try {
        await WaitForScriptValue(core,
          "ytInitialPlayerResponse.videoDetails.videoId === 'video-teste' && !('adPlacements' in ytInitialPlayerResponse) && !('playerAds' in ytInitialPlayerResponse) && !('adSlots' in ytInitialPlayerResponse)", "true");
        // A player-shaped object loses adPlacements through JSON.parse but keeps streamingData. An
        // object without player fields keeps its adPlacements, so only player data is filtered.
        await WaitForScriptValue(core,
          "(() => { const player=JSON.parse(JSON.stringify({playabilityStatus:{},streamingData:{expiresInSeconds:10},adPlacements:[1]})); const other=JSON.parse(JSON.stringify({adPlacements:[2]})); return !('adPlacements' in player) && player.streamingData.expiresInSeconds===10 && other.adPlacements[0]===2; })()", "true");
        await WaitForScriptValue(core, "window.skips", "1");
        await WaitForScriptValue(core, "getComputedStyle(document.querySelector('ytd-ad-slot-renderer')).display", "\"none\"");
        // Clears the player class and swaps in a plain skip-classed button. After the 150 ms pause
        // the count must still be 1, so skip buttons are not clicked outside the ad state.
        await core.ExecuteScriptAsync(
          "document.getElementById('movie_player').className=''; document.querySelector('button').remove(); document.getElementById('movie_player').innerHTML = '<button class=ytp-skip-ad-button onclick=window.skips++>Controlo normal</button>'");
        await Task.Delay(150);
        await WaitForScriptValue(core, "window.skips", "1");
        await core.ExecuteScriptAsync("window.playerFixture = false; fetch('/youtubei/v1/player').then(r=>r.json()).then(data=>window.playerFixture=data.videoDetails.videoId==='video-teste' && !('adSlots' in data));");
        await WaitForScriptValue(core, "window.playerFixture", "true");
        // Fetch text, XHR json and XHR text must each come back without adSlots and with the video
        // id intact.
        await core.ExecuteScriptAsync(@"window.laterAds = null;
                    const load = (type, property) => new Promise(resolve => {
                        const xhr = new XMLHttpRequest();
                        xhr.open('GET', '/youtubei/v1/player');
                        xhr.responseType = type;
                        xhr.onload = () => resolve(xhr[property]);
                        xhr.send();
                    });
                    Promise.all([
                        fetch('/youtubei/v1/player').then(r=>r.text()).then(text=>[!text.includes('adSlots'), JSON.parse(text)]),
                        load('json', 'response').then(data=>[!('adSlots' in data), data]),
                        load('text', 'responseText').then(text=>[!text.includes('adSlots'), JSON.parse(text)])
                    ]).then(results => window.laterAds = results.every(([filtered, player]) =>
                        filtered && player.videoDetails.videoId === 'video-teste'));");
        await WaitForScriptValue(core, "window.laterAds", "true");
        // With an exception set for the fixture host, ad placements stay in the player data and
        // nothing is skipped. Removing the exception makes the skip happen again.
        if (!this.SetProtectionException("127.0.0.1", true)) throw new InvalidOperationException(
          "Não foi possível testar a exceção do leitor.");
        await WaitForScriptValue(core,
          "Array.isArray(ytInitialPlayerResponse.adPlacements)",
          "true");
        await WaitForScriptValue(core, "window.skips", "0");
        if (!this.SetProtectionException("127.0.0.1", false)) throw new InvalidOperationException("Não foi possível repor a proteção.");
        await WaitForScriptValue(core, "window.skips", "1");
      } finally {
        this.CloseTabItem(fixtureTab);
      }
    } finally {
      fixture.Dispose();
    }
  }
  /// <summary>
  /// Holds two CoreWebView2 instances so tabs can be matched to either one by reference.
  /// </summary>
  sealed class CoreTabMatch {
    public CoreWebView2 first;
    public CoreWebView2 second;
    /// <summary>
    /// Tabs without a WebView2 never match.
    /// </summary>
    public bool HoldsSecond(TabItem tab) => tab.Content is WebView2 && ((WebView2) tab.Content).CoreWebView2 == this.second;
    public bool HoldsFirst(TabItem tab) => tab.Content is WebView2 && ((WebView2) tab.Content).CoreWebView2 == this.first;
  }
}
