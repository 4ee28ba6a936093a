/*
 * Adds ad and tracker protection to each browser tab and gives the user a way to see and control
 * it. Each tab gets a ProtectionPage in protectionPages, keyed by its WebView2, and that tab's
 * WebView2 events feed a ProtectionHandlers instance. The shield popup and the settings section
 * both read this per-tab state, the shared protectionExceptions set and the filter status fields.
 * A per-site exception goes through SetProtectionException, which saves the set to preferences,
 * undoes the change if the write fails, refreshes both views and then reloads the affected tabs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

sealed partial class Browser : Window {
    /// <summary>
    /// When filterStatus is not null, RefreshProtectionSettings shows it as is, ahead of any status
    /// it would build itself.
    /// </summary>
    string filterCache, filterStatus;
    bool filterFailed, filterUpdateInProgress, permissionPromptOpen;
    FilterProcess filterProcess;
    DateTimeOffset? lastFilterUpdate;
    long pendingProtectionBlocks, savedProtectionBlocks;
    DispatcherTimer protectionStatsTimer;
    Popup shieldPopup;
    TextBlock shieldCount, shieldLabel, shieldState;
    CheckBox shieldToggle;

    /// <summary>
    /// These three stay null until BuildProtectionSettings runs; RefreshProtectionSettings uses a
    /// null protectionStatus to know the settings page was never built.
    /// </summary>
    TextBlock protectionStatus;
    Button protectionUpdate;
    ListBox protectionExceptionList;

    /// <summary>
    /// Creates the tab's ProtectionPage and hooks the request, navigation and cosmetic handlers,
    /// then installs the YouTube filter before the caller's first Navigate.
    /// </summary>
    async Task AttachProtection(WebView2 view, CoreWebView2Environment env) {
        var core = view.CoreWebView2;
        var page = new ProtectionPage();
        // The ProtectionPage is stored under its view, so ReloadProtectedTabs can later go from
        // the page URLs back to the WebView2 that has to reload.
        protectionPages[view] = page;
        var handlers = new ProtectionHandlers { core = core, page = page, browser = this, view = view, env = env };
        // The "*" pattern with every context and source kind makes WebView2 raise
        // WebResourceRequested for every request the tab makes, so the handler can judge each one.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += handlers.OnWebResourceRequested;
        core.NavigationStarting += handlers.OnNavigationStarting;
        core.DOMContentLoaded += handlers.OnDomContentLoaded;
        // Only successful navigations are filtered. The task FilterNavigation returns is dropped,
        // so the event handler never waits for it.
        core.NavigationCompleted += (s, e) => { if (e.IsSuccess) _ = FilterNavigation(view, page, e.NavigationId); };
        await QueueYouTubeSetup(view, page);
    }

    void OpenProtectionPanel() {
        // The popup and its card are built once and kept; the content inside the card is rebuilt
        // on every open so it matches the tab that is active now.
        if (shieldPopup == null) {
            var card = new Border { Width = 294, Padding = new Thickness(14), CornerRadius = new CornerRadius(14), Background = Brush("#242424"), BorderBrush = Brush("#4D4D4D"), BorderThickness = new Thickness(1) };
            card.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { shieldPopup.IsOpen = false; shield.Focus(); e.Handled = true; } };
            shieldPopup = CreateToolbarPopup(shield, card);
            // In the chrome panel the popup inherits the window font and the Tema styles.
            ((Panel)tabs.Tag).Children.Add(shieldPopup);
        }
        // A second click on the shield closes the open popup and gives focus back to the button,
        // so the button works as a toggle.
        if (shieldPopup.IsOpen) { shieldPopup.IsOpen = false; shield.Focus(); return; }
        // Any other toolbar popup or suggestion list is closed first, so only one panel is open at
        // a time.
        CloseAddressSuggestions();
        CloseTabSearch(false);
        if (profilePopup != null) profilePopup.IsOpen = false;
        if (translationPopup != null) translationPopup.IsOpen = false;
        if (downloadsPopup != null) downloadsPopup.IsOpen = false;
        ProtectionPage page = ActiveProtectionPage();
        // IdnHost is the ASCII (punycode) form of the host. The exception set and
        // ReloadProtectedTabs use the same form. When there is no page or no URL, host is null and
        // the card says no site is open.
        string host = page == null || page.Url == null ? null : page.Url.IdnHost;
        var border = (Border)shieldPopup.Child;
        // Each open gets a new NameScope, because registering "Site" again in a scope that already
        // holds that name would throw.
        var scope = new NameScope();
        NameScope.SetNameScope(border, scope);
        var content = new StackPanel();
        var site = new TextBlock { Text = host ?? "Nenhum site aberto", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1F1F1"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 0, 2, 8) };
        scope.RegisterName("Site", site);
        content.Children.Add(site);
        // The shield fields are replaced on every open, so RefreshShield always writes into the
        // controls that are on screen.
        shieldCount = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1F1F1"), Margin = new Thickness(2, 0, 2, 0) };
        content.Children.Add(shieldCount);
        shieldLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#BDBDBD"), Margin = new Thickness(2, 0, 2, 10) };
        content.Children.Add(shieldLabel);
        shieldToggle = new CheckBox { Content = "Proteção neste site", Foreground = Brush("#F1F1F1"), Margin = new Thickness(2, 4, 2, 6) };
        // The handler keeps the host as it was when the panel opened, so a navigation while the
        // panel is open does not change which site gets toggled.
        shieldToggle.Click += new ShieldExceptionHandler { host = host, owner = this }.OnShieldToggled;
        content.Children.Add(shieldToggle);
        shieldState = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("#BDBDBD"), Margin = new Thickness(2, 2, 2, 0) };
        content.Children.Add(shieldState);
        border.Child = content;
        // The content is filled before the popup opens, so the card never shows empty text.
        RefreshShield();
        shieldPopup.IsOpen = true;
        // Laid out first so the switch can take focus and Escape reaches the card.
        content.UpdateLayout();
        shieldToggle.Focus();
    }

    bool SetProtectionException(string host, bool exception) {
        // A null or blank host changes nothing and returns false, the same result a failed save
        // gives.
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Add and Remove report whether the set really changed. Asking for a state that already
        // holds still refreshes the views and returns true, but it writes nothing and reloads
        // nothing.
        bool changed = exception ? protectionExceptions.Add(host) : protectionExceptions.Remove(host);
        if (changed) {
            // The whole set is stored as a single preference, one host per line.
            try { preferences.Set("ProtectionExceptions", string.Join("\n", protectionExceptions)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                // The set goes back to what is stored.
                if (exception) protectionExceptions.Remove(host); else protectionExceptions.Add(host);
                // Returning false here lets the caller report that the change was not saved, as
                // the removal button in the settings does.
                return false;
            }
        }
        // Synchronous, so the shield shows the new state at once.
        RefreshShield();
        RefreshProtectionSettings();
        // Tabs reload only after a real change, because a reload is what applies the new
        // protection state to an open page.
        if (changed) new YouTubeReloadHandler { owner = this, host = host }.Reload();
        return true;
    }

    void ReloadProtectedTabs(string host) {
        // The loop works on an array copy, so changes to protectionPages while tabs reload cannot
        // break it.
        foreach (var pair in protectionPages.ToArray()) {
            Uri url = pair.Value.Url;
            // With a null host, every tab that has a URL reloads. Otherwise only tabs on that host
            // reload, compared without regard to case.
            if (url == null || (host != null && !string.Equals(url.IdnHost, host, StringComparison.OrdinalIgnoreCase))) continue;
            // A view whose core is gone or fails is skipped, so one failure does not stop the
            // other tabs from reloading.
            try { if (pair.Key.CoreWebView2 != null) pair.Key.CoreWebView2.Reload(); }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }
    }

    void RefreshProtectionSettings() {
        if (protectionStatus == null) return;
        // The order is: explicit status, then engine failure, then never updated, then the last
        // update time shown in the pt-PT short date and time format ("g").
        protectionStatus.Text = filterStatus
            ?? (filterFailed ? "Motor de filtros indisponível."
            : lastFilterUpdate == null ? "As listas de filtros ainda não foram atualizadas."
            : "Listas atualizadas em " + lastFilterUpdate.Value.ToLocalTime().ToString("g", CultureInfo.GetCultureInfo("pt-PT")) + ".");
        protectionUpdate.IsEnabled = !filterUpdateInProgress;
        // The list gets a new sorted copy each time, so a change to the set shows up without the
        // ListBox holding the live set.
        protectionExceptionList.ItemsSource = protectionExceptions.OrderBy(host => host, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    void BuildProtectionSettings(ListBox navigation) {
        var panel = Section(navigation, "Proteção", "Proteção contra anúncios e rastreadores", "Bloqueia anúncios e rastreadores com listas de filtros públicas e gere os sites sem proteção.");
        Toggle(panel, "Bloquear anúncios e rastreadores", "ProtectionEnabled", true, () => ToggleProtection(null, null));
        protectionStatus = Label(panel, "");
        protectionUpdate = SettingButton(panel, "Atualizar listas de filtros", () => UpdateFilterLists_Click(null, null));
        AutomationProperties.SetHelpText(protectionUpdate, "filtros listas EasyList EasyPrivacy atualizar");
        // The blocked total is read once, when the section is built. It does not update while the
        // page stays open.
        Label(panel, "Pedidos bloqueados neste perfil: " + ProtectionBlockTotal().ToString("N0", CultureInfo.GetCultureInfo("pt-PT")));
        SettingsHeading(panel, "Sites sem proteção");
        var list = new ListBox { MaxHeight = 150, MinHeight = 36 };
        AutomationProperties.SetName(list, "Sites sem proteção");
        panel.Children.Add(list);
        protectionExceptionList = list;
        // Removal goes through SetProtectionException, so the settings list gets the same save,
        // rollback and reload as the shield toggle.
        SettingButton(panel, "Remover exceção selecionada", delegate {
            var selected = list.SelectedItem as string;
            if (selected == null) return;
            Feedback(SetProtectionException(selected, false) ? "A proteção voltou a ficar ativa em " + selected + "." : "Não foi possível guardar a alteração.");
        });
        RefreshProtectionSettings();
    }

    /// <summary>
    /// The origin (no trailing slash) of an https address, or of an http one on a loopback or
    /// localhost host; null for anything else, addresses with user info included.
    /// </summary>
    static string SecurePermissionOrigin(string address) {
        Uri uri;
        // A URI with no host, such as a file path, is refused here, as is any address that carries
        // a user name.
        if (address == null || !Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.UserInfo.Length > 0 || uri.Host.Length == 0) return null;
        bool secure = uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        return secure ? uri.GetLeftPart(UriPartial.Authority) : null;
    }

    // With Yes/No, Enter keeps the denial.
    MessageBoxResult Message(string caption, string text, MessageBoxImage icon, MessageBoxButton buttons) {
        // With Yes/No, No is the default button; every other button set defaults to OK.
        return MessageBox.Show(this, text, caption, buttons, icon, buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK);
    }

    /// <summary>
    /// Holds per-tab protection state, read and written by the handlers and the shield.
    /// YouTubeSetup starts as a completed task, so code can await it before any setup has been
    /// queued.
    /// </summary>
    private sealed class ProtectionPage {
        public Uri Url;
        public ulong NavigationId;
        public int Blocked;
        public string YouTubeScriptId;
        public Task YouTubeSetup = Task.CompletedTask;
    }
}
