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
    const string HomeActionHost = "horizonte.invalid";
    const int MaxAdditionalWallpapers = 11;
    ListBox homeShortcutList;
    Action refreshWidgetSettings;
    string wallpaperBase64, lastRotatedWallpaper;
    bool wallpaperLoaded;

    string RenderHome(CoreWebView2 tab) { throw new NotImplementedException(); }
    void NavigateInternalHome(CoreWebView2 core) { throw new NotImplementedException(); }
    void RefreshHomePages() { throw new NotImplementedException(); }
    static bool IsHomeDocument(string source) { throw new NotImplementedException(); }
    bool IsHomePage(CoreWebView2 core) { throw new NotImplementedException(); }
    bool IsIssuedHomePage(CoreWebView2 core, string uri) { throw new NotImplementedException(); }
    string HomeDocumentScript() { throw new NotImplementedException(); }
    void ApplyHomeTiles(CoreWebView2 core, bool replace) { throw new NotImplementedException(); }
    static string HashDocument(string line) { throw new NotImplementedException(); }
    static bool WebUrlEquals(string left, string right) { throw new NotImplementedException(); }
    string[] HomeWidgetOrder() { throw new NotImplementedException(); }
    static string Ic(int codePoint) { return char.ConvertFromUtf32(codePoint); }
    bool UseIncludedWallpapers() { throw new NotImplementedException(); }
    bool WallpaperEnabled() { throw new NotImplementedException(); }
    string[] AdditionalWallpapers() { throw new NotImplementedException(); }
    string WallpaperCollectionPath { get { throw new NotImplementedException(); } }
    bool IsCollectionPath(string path) { throw new NotImplementedException(); }
    void UpdateWallpaperHealth() { throw new NotImplementedException(); }
    Task<WallpaperAudit> RefreshManualWallpaperCollection() { throw new NotImplementedException(); }
    static string ReadIncludedWallpaper(string resource) { throw new NotImplementedException(); }

    private sealed class ShortcutRow {
        public ShortcutRow(string line) { throw new NotImplementedException(); }
        public string Line { get; private set; }
        public string Label { get; private set; }
    }

    private sealed class WallpaperAudit { public int AdditionalCount; }

    private sealed class HomeTask {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool Done { get; set; }
    }
}
