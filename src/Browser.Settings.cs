using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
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
    TextBox customHomePagesText, customHomeUrlText, customSearchEndpoint, customSearchParameter, neverSuspendHostsText;
    TextBlock downloadFolder;
    // Set by BuildWallpaperRotation; SelectWallpaperSource refreshes the list after a source change.
    Action refreshWallpaperList;
    // The last permission write started by RememberSitePermission.
    Task sitePermissionWrite = Task.CompletedTask;
    // Parallel to SiteKinds: the same index gives the label shown in the settings.
    static readonly string[] SiteKindLabels = { "Câmara", "Microfone", "Localização", "Notificações" };

    void Feedback(string message) { status.Text = message; if (settingsFeedback != null) settingsFeedback.Text = message; }
    bool SaveOption(string key, string value) {
        try { preferences.Set(key, value); return true; }
        catch (IOException) { Feedback("Não foi possível guardar a preferência."); }
        catch (UnauthorizedAccessException) { Feedback("Sem acesso às preferências deste perfil."); }
        return false;
    }

    /// <summary>
    /// The WebView2 profile of the selected tab, else of the tab the settings were opened from, else
    /// of the first tab with a core, so it still answers while the settings tab is selected.
    /// </summary>
    CoreWebView2Profile Profile() {
        CoreWebView2 core = ActiveCore ?? (zoomTarget == null ? null : zoomTarget.CoreWebView2) ?? WebTabs().Select(view => view.CoreWebView2).FirstOrDefault(item => item != null);
        return core == null ? null : core.Profile;
    }

    void ApplyProfile(CoreWebView2Profile profile) {
        if (profile == null) return;
        string tracking = preferences.Get("NativeTracking", "");
        // An unset choice leaves the profile's own level as it is.
        if (tracking == "Estrita") profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Strict;
        else if (tracking == "Equilibrada") profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Balanced;
        string theme = preferences.Get("Theme", ThemeNames[0]);
        profile.PreferredColorScheme = theme == "Claro" ? CoreWebView2PreferredColorScheme.Light : theme == "Sistema" ? CoreWebView2PreferredColorScheme.Auto : CoreWebView2PreferredColorScheme.Dark;
        profile.IsGeneralAutofillEnabled = preferences.Enabled("Autofill", true);
        string folder = preferences.Get("DownloadFolder", "");
        if (folder.Length > 0) profile.DefaultDownloadFolderPath = folder;
    }

    /// <summary>
    /// Colours the window chrome and writes the Settings* palette into the root panel, whose
    /// resources hold Tema, so its {DynamicResource Settings…} styles follow the theme without
    /// applying any template again.
    /// </summary>
    void ApplyAppearance() {
        bool light = UseLightTheme();
        Panel root = Content as Panel;
        if (root != null) {
            root.Background = Brush(light ? "#F3F3F3" : "#202020");
            SetInternalPagePalette(root);
        }
        status.Foreground = Brush(light ? "#515151" : "#D2D2D2");
        if (preferences.Get("TextSize", "Normal") == "Grande") FontSize = SystemFonts.MessageFontSize * 1.2;
        else ClearValue(FontSizeProperty);
    }

    bool UseLightTheme() {
        string theme = preferences.Get("Theme", ThemeNames[0]);
        if (theme == "Claro") return true;
        if (theme != "Sistema") return false;
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) {
            return key != null && Equals(key.GetValue("AppsUseLightTheme"), 1);
        }
    }

    static SolidColorBrush Brush(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
    /// <summary>
    /// The result is offered as a combo selection, so anything outside ZoomLevels gives 100.
    /// </summary>
    int ReadZoom() {
        int zoom;
        return int.TryParse(preferences.Get("DefaultZoom", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out zoom) && ZoomLevels.Contains(zoom) ? zoom : 100;
    }

    string DownloadFolder(CoreWebView2Profile profile) {
        string saved = preferences.Get("DownloadFolder", "");
        if (saved.Length > 0) return saved;
        if (profile != null && !string.IsNullOrEmpty(profile.DefaultDownloadFolderPath)) return profile.DefaultDownloadFolderPath;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// Throws IOException or UnauthorizedAccessException when the folder cannot take a new file.
    /// </summary>
    static void CheckDownloadFolder(string folder) {
        string probe = Path.Combine(folder, ".horizonte-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(probe, new byte[0]);
        File.Delete(probe);
    }

    /// <summary>
    /// An absolute address without credentials, query or fragment: HTTPS, or HTTP only on this
    /// computer. url is the normalised address, null when the text is refused.
    /// </summary>
    static bool IsCustomSearchEndpoint(string text, out string url) {
        url = null;
        Uri uri;
        if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out uri) || uri.Host.Length == 0 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) return false;
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) return false;
        url = uri.AbsoluteUri;
        return true;
    }

    static string CustomSearchParameter(string text) {
        string name = (text ?? "").Trim();
        return System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9_-]+$") ? name : "q";
    }

    /// <summary>
    /// The language applies when the WebView2 environment is created, so a change waits for the
    /// next start. Test runs get a fake camera so the permission test has a stream anywhere.
    /// </summary>
    CoreWebView2EnvironmentOptions EnvironmentOptions() {
        // A private window shares the profile's WebView2 folder, whose running browser refuses other
        // options, so it takes the language saved in the profile (read only) instead of its empty memory.
        Preferences saved = privateWindow ? new Preferences(browserProfile.Folder) : preferences;
        var options = new CoreWebView2EnvironmentOptions { Language = saved.Get("Language", CultureInfo.CurrentUICulture.Name) };
        if (testLog != null) options.AdditionalBrowserArguments = "--use-fake-device-for-media-stream";
        return options;
    }

    /// <summary>
    /// Starts the write in the WebView2 profile and keeps it in sitePermissionWrite, which
    /// ApplyActiveSitePermissions awaits. False, with nothing written, for an origin that is not
    /// secure, an unknown kind or no profile.
    /// </summary>
    bool RememberSitePermission(string site, string kindLabel, string stateLabel, out string origin) {
        origin = SecurePermissionOrigin((site ?? "").Trim());
        int kind = Array.IndexOf(SiteKindLabels, kindLabel);
        CoreWebView2Profile profile = Profile();
        if (origin == null || kind < 0 || profile == null) return false;
        CoreWebView2PermissionState state = stateLabel == "Permitir sempre" ? CoreWebView2PermissionState.Allow
            : stateLabel == "Bloquear" ? CoreWebView2PermissionState.Deny : CoreWebView2PermissionState.Default;
        sitePermissionWrite = ChangeSitePermission(profile, origin, SiteKinds[kind], state);
        return true;
    }

    async void ApplyActiveSitePermissions(string origin) {
        try { await sitePermissionWrite; }
        catch (Exception error) { Feedback("Não foi possível guardar a permissão de " + origin + ": " + error.Message); }
        RefreshSitePermissions();
    }

    /// <summary>
    /// The label of a SiteKinds name, e.g. "Camera" gives "Câmara"; null when unknown.
    /// </summary>
    static string PermissionLabel(string kind) {
        int index = Array.FindIndex(SiteKinds, item => item.ToString() == kind);
        return index < 0 ? null : SiteKindLabels[index];
    }

    /// <summary>
    /// The SiteKinds name of a label; the label may keep the space left before "=" in a list row.
    /// </summary>
    static string StoredPermissionKind(string label) {
        int index = label == null ? -1 : Array.IndexOf(SiteKindLabels, label.Trim());
        return index < 0 ? null : SiteKinds[index].ToString();
    }

    /// <summary>
    /// A private window may open its own profile as a normal window, as the profile menu allows.
    /// </summary>
    void OpenProfile(BrowserProfile profile) {
        if (profile == null) return;
        if (!privateWindow && profile.Id == browserProfile.Id) { Feedback("Este perfil já está aberto nesta janela."); return; }
        new ProfileOpener { profile = profile, owner = this }.Open();
    }

    Task OpenNewTabAsync() { return OpenTab(null, true, false); }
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
        internal const string Hide = "Ocultar/mostrar", SettingInSection = "Em ", SettingsSectionShortcut = "Abrir secção", SettingsNoResults = "Nenhuma opção encontrada.";
    }
}
