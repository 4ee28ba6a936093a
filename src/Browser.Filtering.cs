/*
 * Connects content filtering to WebView2 tabs. Per-tab handlers track the current navigation and
 * ask a separate filter process whether each resource request should be blocked. After DOM load
 * they inject cosmetic CSS and, on the video site, ad-hiding script. Per-page state (navigation
 * id, URL, block count, injected script id) lives in a ProtectionPage shared by the handlers and
 * the Browser methods. Filter updates first query the process for status, then ask it to refresh,
 * and a flag prevents overlapping runs. Most async paths re-check after each await that the tab is
 * still registered and the navigation unchanged, and they swallow WebView2 errors from views that
 * have gone away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;

internal sealed partial class Browser : System.Windows.Window {
  /// <summary>
  /// Holds one tab's core, view, page state and environment so its event handlers can reach the
  /// owning Browser without closures.
  /// </summary>
  private sealed class ProtectionHandlers {
    public CoreWebView2 core;
    public ProtectionPage page;
    public Browser browser;
    public Microsoft.Web.WebView2.Wpf.WebView2 view;
    public CoreWebView2Environment env;

    public void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
      if (e.Cancel) return;
      // A redirect keeps the same NavigationId, so the blocked count carries across redirects and
      // resets only for a genuinely new navigation.
      if (page.NavigationId != e.NavigationId) page.Blocked = 0;
      page.NavigationId = e.NavigationId;
      // The old host must be read before Url is overwritten, so that a move to a different host
      // can close the shield popup.
      string previousHost = page.Url == null ? null : page.Url.IdnHost;
      page.Url = ParseHttp(e.Uri);
      string nextHost = page.Url == null ? null : page.Url.IdnHost;
      if (browser.ActiveCore == core) {
        // Hosts compare case-insensitively, and null against a host counts as a change, so leaving
        // or entering a non-HTTP page also closes the popup.
        if (browser.shieldPopup != null && !string.Equals(previousHost, nextHost, StringComparison.OrdinalIgnoreCase)) browser.shieldPopup.IsOpen = false;
        browser.RefreshShield();
      }
    }

    public async void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
      FilterProcess process = browser.filterProcess;
      Uri pageUri = page.Url;
      Uri requestUri = ParseHttp(e.Request.Uri);
      // Requests pass untouched when there is no filter process, protection is off for the page,
      // or the URL is not HTTP. The page's own top-level document request is never sent for
      // matching.
      if (process == null || !browser.ProtectionEnabled(pageUri) || requestUri == null || (e.ResourceContext == CoreWebView2WebResourceContext.Document && Uri.Compare(pageUri, requestUri, UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped, StringComparison.Ordinal) == 0)) return;
      Uri source = pageUri;
      // An unparsable Referer falls back to the page URL, so source is never null below.
      if (e.Request.Headers.Contains("Referer")) source = ParseHttp(e.Request.Headers.GetHeader("Referer")) ?? pageUri;
      // The navigation id is snapshotted so a reply arriving after the tab has navigated elsewhere
      // is ignored.
      ulong navigation = page.NavigationId;
      // The deferral holds the request open across the await. It is completed in finally whether
      // the call succeeds, times out after 2500 ms or throws.
      CoreWebView2Deferral deferral = e.GetDeferral();
      try {
        var response = await process.Call(new Dictionary<string, object> { { "operation", "match" }, { "type", RuleRequestType(e.ResourceContext) }, { "url", requestUri.AbsoluteUri }, { "source", source.GetLeftPart(UriPartial.Authority) } }, 2500);
        // Only a literal boolean true blocks; a missing key or any other value lets the request
        // through.
        if (page.NavigationId == navigation && browser.ProtectionEnabled(page.Url) && response.TryGetValue("blocked", out object blocked) && Equals(blocked, true)) {
          // The 403 is marked no-store so a later allowed load of the same URL is not served from
          // a cached block.
          e.Response = env.CreateWebResourceResponse(null, 403, "Blocked by Horizonte", "Cache-Control: no-store");
          page.Blocked++;
          browser.CountProtectionBlock();
          if (browser.ActiveCore == core) browser.RefreshShield();
        }
      } catch(Exception) { } finally { try { deferral.Complete(); } catch(InvalidOperationException) { } catch(COMException) { } }
    }

    /// <summary>
    /// Cosmetics run twice, 1500 ms apart, to catch content added after DOM load. ApplyCosmetics
    /// drops the second pass if the navigation has changed.
    /// </summary>
    public async void OnDomContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e) {
      await browser.ApplyYouTubeProtection(core, page.Url, browser.testLog != null);
      await browser.ApplyCosmetics(view, page, e.NavigationId);
      await Task.Delay(1500);
      await browser.ApplyCosmetics(view, page, e.NavigationId);
    }
  }

  /// <summary>
  /// Runs a non-forced update without awaiting it.
  /// </summary>
  private async void CheckFilterUpdates() {
    await UpdateFilters(false);
  }

  private async Task ApplyYouTubeProtection(Microsoft.Web.WebView2.Core.CoreWebView2 core, Uri url, bool test) {
    if (!ProtectionEnabled(url)) return;
    // Matches the bare domain or any subdomain, so a host such as notyoutube.com does not match.
    bool youtube = url.IdnHost == "youtube.com" || url.IdnHost.EndsWith(".youtube.com", StringComparison.Ordinal);
    bool localTest = test && url.IsLoopback && url.AbsolutePath == "/youtube-ad-test";
    if (!youtube && !localTest) return;
    try {
      // The script exits if the page origin no longer matches the URL it was built for. The style
      // id makes repeat runs do nothing. Mutations are batched into one animation-frame check, and
      // after a skip click the retry timer blocks further clicks for 1500 ms.
      await core.ExecuteScriptAsync("(() => {\r\n                if (location.origin !== " + FilterProcess.Serializer().Serialize(url.GetLeftPart(UriPartial.Authority)) + ") return;\r\n                const id = 'horizonte-youtube-ads';\r\n                if (document.getElementById(id)) return;\r\n                const style = document.createElement('style');\r\n                style.id = id;\r\n                style.textContent = 'ytd-ad-slot-renderer, ytd-player-legacy-desktop-watch-ads-renderer, ' +\r\n                    'ytd-companion-slot-renderer, ytd-display-ad-renderer, ytd-promoted-sparkles-web-renderer, ' +\r\n                    'ytd-rich-item-renderer:has(> #content > ytd-ad-slot-renderer) { display:none !important }';\r\n                (document.head || document.documentElement).appendChild(style);\r\n                let retry = 0;\r\n                let pending = false;\r\n                function considerSkip() {\r\n                    pending = false;\r\n                    const player = document.querySelector('#movie_player.ad-showing, #movie_player.ad-interrupting');\r\n                    if (!player || retry) return;\r\n                    const button = player.querySelector('button.ytp-skip-ad-button, button.ytp-ad-skip-button-modern, button.ytp-ad-skip-button');\r\n                    if (!button || button.disabled || button.getAttribute('aria-disabled') === 'true' ||\r\n                        !button.getClientRects().length || getComputedStyle(button).visibility !== 'visible') return;\r\n                    retry = setTimeout(() => { retry = 0; considerSkip(); }, 1500);\r\n                    button.click();\r\n                }\r\n                new MutationObserver(() => {\r\n                    if (pending) return;\r\n                    pending = true;\r\n                    requestAnimationFrame(considerSkip);\r\n                }).observe(document.documentElement, {\r\n                    childList: true, subtree: true, attributes: true,\r\n                    attributeFilter: ['class', 'style', 'disabled', 'aria-disabled']\r\n                });\r\n                considerSkip();\r\n            })()");
    } catch(InvalidOperationException) { } catch(COMException) {}
  }

  private async Task UpdateFilters(bool force) {
    // Callers arriving during an update return at once rather than waiting for it.
    if (filterUpdateInProgress) return;
    filterUpdateInProgress = true;
    try {
      if (filterFailed || filterProcess == null || !filterProcess.IsRunning) StartFilterProcess();
      if (filterProcess != null) {
        // A local copy keeps both calls on the same process even if the field is replaced
        // meanwhile.
        FilterProcess process = filterProcess;
        // Failure or timeout here (8000 ms) reaches the outer catch and marks the engine as
        // failed.
        var statusReply = await process.Call(new Dictionary<string, object> { { "operation", "status" } }, 8000);
        ReadFilterDate(statusReply);
        filterFailed = false;
        filterStatus = "A verificar atualizações…";
        RefreshProtectionSettings();
        // A failed refresh only changes the status text; filterFailed stays false because the
        // running engine is still usable.
        try {
          var refresh = await process.Call(new Dictionary<string, object> { { "operation", "refresh" }, { "force", force } }, 30000);
          ReadFilterDate(refresh);
          filterStatus = null;
        } catch(Exception) { filterStatus = "Não foi possível atualizar. A última versão válida continua em uso."; }
      }
    } catch(Exception) { filterFailed = true; filterStatus = "Motor de filtros temporariamente indisponível."; }
    finally { filterUpdateInProgress = false; RefreshProtectionSettings(); RefreshShield(); }
  }

  /// <summary>
  /// Awaiting the previous setup task serialises installs per view. The old script is removed
  /// before a new one is added, so each page holds at most one.
  /// </summary>
  private async Task InstallYouTubeFilter(Microsoft.Web.WebView2.Wpf.WebView2 view, ProtectionPage page, Task previous) {
    try {
      await previous;
      if (!protectionPages.ContainsKey(view)) return;
      CoreWebView2 core = view.CoreWebView2;
      if (page.YouTubeScriptId != null) { core.RemoveScriptToExecuteOnDocumentCreated(page.YouTubeScriptId); page.YouTubeScriptId = null; }
      if (!preferences.Enabled("ProtectionEnabled", true)) return;
      string exceptions = FilterProcess.Serializer().Serialize(protectionExceptions.Select(host => host.ToLowerInvariant()).ToArray());
      string script = YouTubePlayerFilter.Replace("__TEST__", testLog != null ? "true" : "false").Replace("__EXCEPTIONS__", exceptions);
      page.YouTubeScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
    } catch(InvalidOperationException) {} catch(COMException) {}
  }

  private async Task RefreshYouTubeSetupAndReload(string host) {
    // A snapshot is taken because the dictionary can change while setups are awaited.
    KeyValuePair<Microsoft.Web.WebView2.Wpf.WebView2, ProtectionPage>[] pages = protectionPages.ToArray();
    await Task.WhenAll(pages.Select(pair => QueueProtectionSetup(pair)));
    ReloadProtectedTabs(host);
  }

  private async Task ApplyCosmetics(Microsoft.Web.WebView2.Wpf.WebView2 view, ProtectionPage page, ulong navigation) {
    // core stays null once the view is no longer registered, which stops the call.
    FilterProcess process = filterProcess; CoreWebView2 core = protectionPages.ContainsKey(view) ? view.CoreWebView2 : null; if (process == null || core == null || !ProtectionEnabled(page.Url)) return;
    try {
      var selectorResponse = await process.Call(new Dictionary<string, object> { { "operation", "cosmetic" }, { "url", page.Url.AbsoluteUri } }, 2500);
      if (!protectionPages.ContainsKey(view) || page.NavigationId != navigation || !ProtectionEnabled(page.Url) || !selectorResponse.ContainsKey("css")) return;
      // Serialising the CSS as a JSON string produces a quoted, escaped literal that is
      // substituted for __CSS__ in the script.
      string css = FilterProcess.Serializer().Serialize(Convert.ToString(selectorResponse["css"]));
      // An existing style element is rewritten only when its text differs, so repeated passes do
      // not touch the DOM.
      const string code = @"(() => {
                const css = __CSS__;
                const id = 'horizonte-cosmetic-rules';
                const root = document.documentElement;
                if (!root) return;
                let style = document.getElementById(id);
                if (style) {
                    if (style.textContent === css) return;
                    style.textContent = css;
                } else {
                    style = document.createElement('style');
                    style.id = id;
                    style.textContent = css;
                    root.appendChild(style);
                }
            })()";
      await core.ExecuteScriptAsync(code.Replace("__CSS__", css));
    } catch(Exception) {}
  }
}
