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
    TabItem settingsTab;
    StackPanel settingsOptions, addressActions, profileMenu;
    TextBlock settingsFeedback;
    ComboBox settingsSearch, settingsZoom, settingsDefaultZoom;
    WebView2 zoomTarget;
    ListBox sitePermissions;
    List<Button> addressActionOrder = new List<Button>();
    Popup profilePopup;
    BrowserProfile browserProfile;
    ProfileCatalog profileCatalog;
    TextBox customHomePagesText, customHomeUrlText, customSearchEndpoint, customSearchParameter, hiddenExceptions;
    TextBlock downloadFolder;

    void Feedback(string message) { status.Text = message; if (settingsFeedback != null) settingsFeedback.Text = message; }
    bool SaveOption(string key, string value) { throw new NotImplementedException(); }
    CoreWebView2Profile Profile() { throw new NotImplementedException(); }
    void ApplyProfile(CoreWebView2Profile profile) { throw new NotImplementedException(); }
    void ApplyAppearance() { throw new NotImplementedException(); }
    bool UseLightTheme() { throw new NotImplementedException(); }
    static SolidColorBrush Brush(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
    int ReadZoom() { throw new NotImplementedException(); }
    string DownloadFolder(CoreWebView2Profile profile) { throw new NotImplementedException(); }
    static void CheckDownloadFolder(string folder) { throw new NotImplementedException(); }
    static bool IsCustomSearchEndpoint(string text, out string url) { throw new NotImplementedException(); }
    static string CustomSearchParameter(string text) { throw new NotImplementedException(); }
    CoreWebView2EnvironmentOptions EnvironmentOptions() { throw new NotImplementedException(); }
    bool RememberSitePermission(string site, string kindLabel, string stateLabel, out string origin) { throw new NotImplementedException(); }
    void ApplyActiveSitePermissions(string origin) { throw new NotImplementedException(); }
    static string PermissionLabel(string kind) { throw new NotImplementedException(); }
    static string StoredPermissionKind(string label) { throw new NotImplementedException(); }
    Task MaterializeCurrentHomeAsync() { return OpenTab(null, true, false); }
    IEnumerable<TabItem> Tabs() { return tabs.Items.OfType<TabItem>(); }
    static string[] Lines(string text) { return (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray(); }
    static bool TryWebUrl(string value, out string url) { Uri uri = ParseHttp(value == null ? null : value.Trim()); url = uri != null && uri.UserInfo.Length == 0 ? uri.AbsoluteUri : null; return url != null; }
    static bool IsWebAddress(Uri uri) { return uri != null && uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.Host.Length > 0; }

    private sealed class SettingMatch {
        internal readonly ListBoxItem Section;
        internal readonly FrameworkElement Target;
        internal readonly string Label, Keywords;
        internal SettingMatch(ListBoxItem section, FrameworkElement target, string label, string keywords) { Section = section; Target = target; Label = label; Keywords = keywords ?? ""; }
        internal FrameworkElement Control { get { return Target; } }
        internal string Description { get { return Keywords; } }
        internal string SectionTitle { get { return ((SettingsSection)Section.Tag).Title; } }
    }

    private sealed class SettingShortcut<TCaption, TControl> {
        internal TCaption Caption;
        internal TControl Control;
    }

    private static class AppText {
        internal const string Hide = "Oculto", SettingInTwo = "Em ", SettingsSectionShortcut = "Abrir secção", SettingsNoResults = "Nenhuma opção encontrada.";
    }
}
