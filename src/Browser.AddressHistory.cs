using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

sealed partial class Browser : Window {
    Popup addressPopup;
    ListBox addressResults;
    bool editingAddress, suppressInlineAddress, syncingAddress;
    string inlineAddress;
    TabItem historyTab;
    Action refreshHistory;
    readonly Dictionary<CoreWebView2, HistoryVisit> historyByCore = new Dictionary<CoreWebView2, HistoryVisit>();

    void Address_SizeChanged(object sender, SizeChangedEventArgs e) {
        // Keeps the suggestion list as wide as the address bar.
        ((FrameworkElement)addressPopup.Child).Width = address.ActualWidth;
    }

    string ResolveAddress(string input) {
        input = (input ?? "").Trim();
        Uri target;
        if (TryAddress(input, out target)) return target.AbsoluteUri;
        // Saving a custom endpoint refuses one with a query, so "?" always starts it.
        return preferences.SearchEndpoint + "?" + preferences.SearchParameter + "=" + Uri.EscapeDataString(input);
    }

    static bool TryAddress(string input, out Uri target) {
        target = null;
        if (string.IsNullOrWhiteSpace(input) || input.Any(char.IsWhiteSpace)) return false;
        string url;
        if (input.Contains("://")) {
            if (!TryWebUrl(input, out url)) return false;
        } else {
            // Without a scheme, the host part must look like a host: a dot, localhost or an
            // IPv6 literal. "pesqui" or "historico-compl" stay searches.
            int end = input.IndexOfAny(new[] { '/', '?', '#' });
            string host = end < 0 ? input : input.Substring(0, end);
            bool hostLike = host.Contains(".") || host.StartsWith("[", StringComparison.Ordinal)
                || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || host.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase);
            if (!hostLike || !TryWebUrl("https://" + input, out url)) return false;
        }
        target = new Uri(url);
        return true;
    }

    bool TrustedSearchNavigation(string pageUrl) {
        Uri page, endpoint;
        return Uri.TryCreate(pageUrl, UriKind.Absolute, out page)
            && Uri.TryCreate(preferences.SearchEndpoint, UriKind.Absolute, out endpoint)
            && string.Equals(page.GetLeftPart(UriPartial.Path), endpoint.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase);
    }

    bool SearchQuery(string pageUrl, out string query) {
        query = null;
        Uri page;
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out page)) return false;
        query = System.Web.HttpUtility.ParseQueryString(page.Query)[preferences.SearchParameter];
        return !string.IsNullOrWhiteSpace(query);
    }

    void DiscardPendingSearchClicks(CoreWebView2 core) {
        // TrackSearchClicks credits each click; crediting here too would count it twice.
        pendingSearchClicks.Remove(core);
    }

    void SaveHistory() {
        if (privateWindow) return;
        bool changed = false;
        var live = new HashSet<CoreWebView2>();
        foreach (TabItem tab in tabs.Items.OfType<TabItem>()) {
            WebView2 view = tab.Content as WebView2;
            CoreWebView2 core = view == null ? null : view.CoreWebView2;
            if (core == null) continue;
            live.Add(core);
            string url;
            // A tab on the Nova aba or another non-web page forgets its last visit, so the same page
            // seen again afterwards is a new visit.
            if (!TryWebUrl(core.Source, out url)) { historyByCore.Remove(core); continue; }
            if (navigationErrors.ContainsKey(tab)) continue;
            HistoryVisit last;
            if (!historyByCore.TryGetValue(core, out last) || last.Url != url) {
                int old;
                visits.TryGetValue(url, out old);
                visits[url] = old + 1;
                RecordHistoryVisit(url, core.DocumentTitle);
                historyByCore[core] = historyVisits[0];
                changed = true;
            } else {
                // A title that arrives after the visit was recorded replaces the host placeholder.
                string title = core.DocumentTitle ?? "";
                title = title.Substring(0, Math.Min(title.Length, 240));
                if (string.IsNullOrWhiteSpace(title) || title == last.Title) continue;
                last.Title = title;
                changed = true;
                if (refreshHistory != null) refreshHistory();
            }
        }
        foreach (CoreWebView2 gone in historyByCore.Keys.Where(core => !live.Contains(core)).ToList()) historyByCore.Remove(gone);
        if (changed) SaveVisits();
    }

    void SaveVisits() {
        JavaScriptSerializer serializer = FilterProcess.Serializer();
        Dictionary<string, int> counts = visits.OrderByDescending(pair => pair.Value).Take(1000).ToDictionary(pair => pair.Key, pair => pair.Value);
        try {
            preferences.SetMany(
                new KeyValuePair<string, string>("HistoryVisits", serializer.Serialize(historyVisits.Take(500).ToArray())),
                new KeyValuePair<string, string>("Visits", serializer.Serialize(counts)));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    void LoadVisits() {
        try {
            string json = preferences.Get("Visits", "");
            if (json.Length == 0) return;
            Dictionary<string, int> stored = FilterProcess.Serializer().Deserialize<Dictionary<string, int>>(json);
            if (stored == null) return;
            foreach (KeyValuePair<string, int> pair in stored) {
                string url;
                // CompleteAddress builds a Uri from every key, so only valid web URLs are kept.
                if (pair.Value > 0 && TryWebUrl(pair.Key, out url)) visits[url] = pair.Value;
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    void OpenInNewTab(string url) {
        // The history tab is not a web view, so a visit opens in a new tab.
        string target;
        if (TryWebUrl(url, out target)) _ = OpenTab(target, true, false);
    }

    int RemoveHistorySite(string text) {
        string host = (text ?? "").Trim();
        if (host.StartsWith("site:", StringComparison.OrdinalIgnoreCase)) host = host.Substring(5).Trim();
        if (host.Length == 0) return 0;
        Func<string, bool> onSite = url => {
            Uri site = ParseHttp(url);
            return site != null && string.Equals(site.Host, host, StringComparison.OrdinalIgnoreCase);
        };
        int removed = historyVisits.RemoveAll(visit => onSite(visit.Url));
        foreach (string key in visits.Keys.Where(onSite).ToList()) visits.Remove(key);
        if (removed > 0) RefreshHomePages();
        return removed;
    }

    private sealed class AddressResult {
        public AddressResult(string label, string destination) { Label = label; Destination = destination; }
        public string Label { get; private set; }
        public string Destination { get; private set; }
    }

    private sealed class SearchClick { }

    private sealed class HistoryVisit {
        public string Url { get; set; }
        public string Title { get; set; }
        public DateTime At { get; set; }
        [ScriptIgnore] public string DayLabel { get { return At.ToLocalTime().ToString("D", CultureInfo.GetCultureInfo("pt-PT")); } }
    }
}
