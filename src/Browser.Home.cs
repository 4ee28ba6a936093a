using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

sealed partial class Browser : Window {
    const string HomeActionHost = "horizonte.invalid";
    const int MaxAdditionalWallpapers = 11;
    /// <summary>Marker kept in internalPages for a core showing the Nova aba issued by NavigateInternalHome.</summary>
    const string IssuedHomeDocument = "nova-aba";
    static readonly Dictionary<string, string> includedWallpaperData = new Dictionary<string, string>();
    ListBox homeShortcutList;
    Action refreshWidgetSettings, refreshFavoriteSettings;
    string wallpaperBase64, lastRotatedWallpaper;
    bool wallpaperLoaded;

    /// <summary>
    /// Fills the NovaAba.html template. A null tab is the settings preview (HomePage): its wallpaper
    /// is the first choice and nothing rotates.
    /// </summary>
    string RenderHome(CoreWebView2 tab) {
        bool light = UseLightTheme();
        string image = WallpaperEnabled() ? WallpaperForTab(tab) : null;
        bool shown = !string.IsNullOrEmpty(image);
        StringBuilder background = new StringBuilder("background-color:").Append(HomeColorHex(preferences.Get("HomeColor", HomeColors[0]), light)).Append(';');
        if (shown) {
            string shade = preferences.Get("HomeWallpaperShade", "Normal");
            int dim = HomePercentage("HomeWallpaperDim", shade == "Sem escurecer" ? 0 : shade == "Suave" ? 26 : 63, 0, 90);
            string layer = "rgba(0,0,0," + (dim / 100d).ToString(CultureInfo.InvariantCulture) + ")";
            background.Append("background-image:").Append(dim > 0 ? "linear-gradient(" + layer + "," + layer + ")," : "")
                .Append("url(\"data:image/jpeg;base64,").Append(image).Append("\");background-size:")
                .Append(preferences.Get("HomeWallpaperFit", "Preencher") == "Ajustar" ? "contain" : "cover")
                .Append(";background-position:center;background-repeat:no-repeat;background-attachment:fixed;");
        }
        StringBuilder brand = new StringBuilder("<div class='brand-zone' data-x='");
        bool brandCustom = preferences.Enabled("HomeBrandCustom", false);
        brand.Append(brandCustom ? HomePercentage("HomeBrandX", 50, 0, 100) : 50).Append("' data-y='")
            .Append(brandCustom ? HomePercentage("HomeBrandY", 30, 0, 100) : 30).Append("'><div class='brand'>")
            .Append(preferences.Enabled("HomeShowLogo", true) ? "<img class='mark' src='" + HomeLogo + "' alt=''>" : "")
            .Append(preferences.Enabled("HomeShowName", true) ? "<h1>Horizonte</h1>" : "").Append("</div></div>");
        string search = "";
        if (preferences.Enabled("search", true)) {
            bool custom = preferences.Enabled("HomeSearchCustom", false);
            search = "<div class='home-search-zone' data-x='" + (custom ? HomePercentage("HomeSearchX", 50, 0, 100) : 50) +
                "' data-y='" + (custom ? HomePercentage("HomeSearchY", 50, 0, 100) : 50) +
                "'><form class='home-search' role='search' action='" + System.Net.WebUtility.HtmlEncode(preferences.SearchEndpoint) +
                "' method='get'><input type='search' name='" + System.Net.WebUtility.HtmlEncode(preferences.SearchParameter) +
                "' placeholder='Pesquisar na web' aria-label='Pesquisar na web' autocomplete='off'></form></div>";
        }
        string mostVisited = preferences.Enabled("MostVisited", false) && visits.Count > 0
            ? "<nav class='most-visited' aria-label='Sites mais visitados'>" +
              string.Concat(visits.GroupBy(VisitHost).OrderByDescending(GroupVisitTotal).Take(8).Select(GroupLink)) + "</nav>"
            : "";
        string credit = "";
        if (shown && UseIncludedWallpapers()) {
            int index = 0;
            string chosen;
            if (tab != null && preferences.Enabled("RotateHomeWallpapers", true) && tabWallpapers.TryGetValue(tab, out chosen))
                index = Math.Max(0, Array.IndexOf(IncludedWallpapers, chosen));
            credit = "<p class='wallpaper-credit'>" + System.Net.WebUtility.HtmlEncode(IncludedWallpaperCredits[index]) + "</p>";
        }
        // One pass over the template, so text from the user (shortcut names, visited addresses) is
        // never read as a token.
        var values = new Dictionary<string, string> {
            { "BodyClass", (light ? "light" : "dark") + (preferences.Get("TextSize", "Normal") == "Grande" ? " large" : "") },
            { "Background", background.ToString() },
            { "Blur", shown && preferences.Enabled("HomeWallpaperBlur", false) ? "blur(8px)" : "none" },
            { "SearchStyle", HomeSearchStyle() },
            { "Brand", brand.ToString() },
            { "Search", search },
            { "MostVisited", mostVisited },
            { "Shortcuts", RenderHomeShortcuts() },
            { "Compact", preferences.Enabled("HomeCompactShortcuts", false) ? " compact" : "" },
            { "Credit", credit }
        };
        return RenderHomeWidgets(System.Text.RegularExpressions.Regex.Replace(HomeTemplate, @"\{\{(\w+)\}\}",
            match => values.TryGetValue(match.Groups[1].Value, out string value) ? value : match.Value));
    }

    static string HomeColorHex(string name, bool light) {
        switch (name) {
            case "Violeta": return "#4a3b6b";
            case "Azul": return "#1e3a5f";
            case "Verde": return "#205c52";
            case "Pôr do sol": return "#8a4a2c";
            case "Grafite": return "#2d2d2d";
            default: return light ? "#f3f3f3" : "#202020";
        }
    }

    void NavigateInternalHome(CoreWebView2 core) {
        string html = RenderHome(core);
        HashSet<string> pages;
        if (!internalPages.TryGetValue(core, out pages)) internalPages[core] = pages = new HashSet<string>();
        pages.Add(IssuedHomeDocument);
        core.NavigateToString(html);
    }

    /// <summary>Renders every open Nova aba again; each tab keeps its wallpaper through tabWallpapers.</summary>
    void RefreshHomePages() {
        // A copy: each navigation changes the set.
        foreach (CoreWebView2 core in currentHomeDocuments.ToArray()) {
            try { NavigateInternalHome(core); }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }
    }

    static bool IsHomeDocument(string source) { return source == "about:blank"; }

    bool IsHomePage(CoreWebView2 core) { return core != null && core.Source == "about:blank" && currentHomeDocuments.Contains(core); }

    /// <summary>
    /// WebView2 announces a NavigateToString document as about:blank or a data:text/html URI; only a
    /// core this window sent the Nova aba to counts. Other data: navigations fall to AllowedNavigation.
    /// </summary>
    bool IsIssuedHomePage(CoreWebView2 core, string uri) {
        HashSet<string> pages;
        return uri != null && (uri == "about:blank" || uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)) &&
            internalPages.TryGetValue(core, out pages) && pages.Contains(IssuedHomeDocument);
    }

    /// <summary>The Nova aba carries its own script (RenderHome embeds HomeWidgets.js), so nothing is added.</summary>
    string HomeDocumentScript() { return ""; }

    /// <summary>Nothing to do: RenderHome already embeds the shortcuts and widgets.</summary>
    void ApplyHomeTiles(CoreWebView2 core, bool replace) { }

    /// <summary>Lower-case hex of the first 8 bytes of SHA-256 over the UTF-8 line: the id of a stored shortcut.</summary>
    static string ShortcutId(string line) {
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(line ?? ""));
            return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        }
    }

    static bool WebUrlEquals(string left, string right) {
        string leftUrl, rightUrl;
        return TryWebUrl(left, out leftUrl) && TryWebUrl(right, out rightUrl) &&
            Uri.Compare(new Uri(leftUrl), new Uri(rightUrl), UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped, StringComparison.Ordinal) == 0;
    }

    /// <summary>
    /// Visible widgets in order. The "shortcuts" flag wins over the stored list: off removes the
    /// card, on puts it first when the list lacks it.
    /// </summary>
    string[] HomeWidgetOrder() {
        List<string> order = Lines(preferences.Get("HomeWidgets", "")).Where(id => WidgetTypes.Contains(id)).Distinct().ToList();
        if (!preferences.Enabled("shortcuts", true)) order.Remove("shortcuts");
        else if (!order.Contains("shortcuts")) order.Insert(0, "shortcuts");
        return order.ToArray();
    }

    static string IconGlyph(int codePoint) { return char.ConvertFromUtf32(codePoint); }

    bool UseIncludedWallpapers() { return preferences.Enabled("UseIncludedWallpapers", true); }

    bool WallpaperEnabled() {
        return preferences.Enabled("UseWallpaper", true) &&
            (UseIncludedWallpapers() || !string.IsNullOrEmpty(LoadWallpaper()) || AdditionalWallpapers().Length > 0);
    }

    /// <summary>The personal collection, beside nova-aba.jpg in the profile's folder.</summary>
    string WallpaperCollectionPath { get { return Path.Combine(Path.GetDirectoryName(wallpaperPath), "fundos-nova-aba"); } }

    string[] AdditionalWallpapers() {
        try {
            if (!Directory.Exists(WallpaperCollectionPath)) return new string[0];
            return Directory.GetFiles(WallpaperCollectionPath)
                .Where(file => string.Equals(Path.GetExtension(file), ".jpg", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)
                .Take(MaxAdditionalWallpapers).ToArray();
        } catch (IOException) {
            return new string[0];
        } catch (UnauthorizedAccessException) {
            return new string[0];
        }
    }

    bool IsCollectionPath(string path) {
        return string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)), Path.GetFullPath(WallpaperCollectionPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Deletes the *.tmp files a crash inside SaveAdditionalWallpaper may have left.</summary>
    void DeleteWallpaperTempFiles() {
        try {
            if (!Directory.Exists(WallpaperCollectionPath)) return;
            foreach (string file in Directory.GetFiles(WallpaperCollectionPath, "*.tmp")) File.Delete(file);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// "Adicionar imagens": adds the chosen images to the personal collection, up to
    /// MaxAdditionalWallpapers. Never throws (its caller is async void); the caller reports the count.
    /// </summary>
    async Task<WallpaperAudit> AddWallpaperImages() {
        var dialog = new Microsoft.Win32.OpenFileDialog {
            Title = "Adicionar imagens para novas abas",
            Filter = "Imagens|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true) {
            int added = 0;
            try {
                foreach (string file in dialog.FileNames.Take(MaxAdditionalWallpapers - AdditionalWallpapers().Length)) {
                    byte[] data = await Task.Run(() => PrepareWallpaper(file));
                    SaveAdditionalWallpaper(file, data);
                    added++;
                }
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is NotSupportedException || exception is FormatException) {
                Feedback("Não foi possível adicionar todas as imagens. " + exception.Message);
            }
            // A saved source choice already refreshes the open pages.
            if (added > 0 && !SelectWallpaperSource(false)) RefreshHomePages();
        }
        return new WallpaperAudit { AdditionalCount = AdditionalWallpapers().Length };
    }

    /// <summary>Bare base64 of an included wallpaper resource, read once; null when it is missing.</summary>
    static string ReadIncludedWallpaper(string resource) {
        string data;
        if (includedWallpaperData.TryGetValue(resource, out data)) return data;
        using (Stream stream = typeof(Browser).Assembly.GetManifestResourceStream(resource)) {
            if (stream == null) return null;
            using (MemoryStream memory = new MemoryStream()) {
                stream.CopyTo(memory);
                data = Convert.ToBase64String(memory.ToArray());
            }
        }
        includedWallpaperData[resource] = data;
        return data;
    }

    /// <summary>One row of "Gerir atalhos" per stored line, invalid ones included (the list index is the line index).</summary>
    private sealed class ShortcutRow {
        public ShortcutRow(string line) {
            string name, address;
            Line = line;
            Label = ParseShortcut(line, out name, out address) ? name + " · " + address : line.Replace('\t', ' ');
        }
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
