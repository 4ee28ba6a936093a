using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

sealed partial class Browser : Window {
    Popup addressPopup;
    ListBox addressResults;
    bool editingAddress, suppressInlineAddress, syncingAddress;
    string inlineAddress, pendingSearch;
    TabItem historyTab;
    Action refreshHistory;

    void addressSize(object sender, SizeChangedEventArgs e) { throw new NotImplementedException(); }
    string ResolveAddress(string input) { throw new NotImplementedException(); }
    bool TryAddress(string input, out Uri target) { throw new NotImplementedException(); }
    bool TrustedSearchNavigation(string pageUrl) { throw new NotImplementedException(); }
    bool SearchQuery(string pageUrl, out string query) { throw new NotImplementedException(); }
    void DeliverPendingSearchClicks(CoreWebView2 core) { throw new NotImplementedException(); }
    void SaveHistory() { throw new NotImplementedException(); }
    void SaveVisits() { throw new NotImplementedException(); }
    void Navigate(string url) { _ = OpenTab(url, true, false); }
    int RemoveHistorySite(string text) { throw new NotImplementedException(); }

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
