/*
 * Sets up and runs the browser's main WPF window. Main clears WebView2 environment variables and
 * turns the command line into test, private, reopen, workspace and profile options. It returns
 * early when LaunchInstalledUpdate reports true; otherwise it runs one Browser window and, after
 * that window closes, may start the build named by launchAfterExit. The constructor builds the
 * toolbar, popups, tab strip and status line in a fixed order, wires the tab-change and keyboard
 * handlers, then calls the session, history, preference, protection, suspension and update
 * initialisers. Static data, including embedded resources and the logo, is loaded once per process
 * by the type initialiser.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Reflection;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

/// <summary>
/// Top-level browser window: tabbed WebView2 content, address bar and
/// user interface for the native Horizonte browser.
/// </summary>
sealed partial class Browser : Window {
  /// <summary>
  /// Static field initialisers run in textual order before the static constructor body. If
  /// ReadResource cannot find a resource, GetManifestResourceStream yields null and the
  /// StreamReader constructor throws, so the whole type fails to initialise.
  /// </summary>
  static readonly string Theme = ReadResource("Tema.xaml");
  static readonly string HomeTemplate = ReadResource("NovaAba.html");
  /// <summary>
  /// Seven zoom percentages in ascending order.
  /// </summary>
  static readonly int[] ZoomLevels = { 75, 90, 100, 110, 125, 150, 200 };
  static readonly string[] ThemeNames = { "Escuro", "Claro", "Sistema" };
  static readonly string[] StartupNames = { "Nova aba", "Restaurar sessão", "Páginas escolhidas" };
  static readonly CoreWebView2PermissionKind[] SiteKinds = {
    CoreWebView2PermissionKind.Camera, CoreWebView2PermissionKind.Microphone,
    CoreWebView2PermissionKind.Geolocation, CoreWebView2PermissionKind.Notifications
  };
  /// <summary>
  /// Kept in ordinal order, with the uppercase names first and the lowercase "search" and
  /// "shortcuts" at the end; keep that order when adding a name.
  /// </summary>
  static readonly string[] ResettableSettings = {
    "AddressActionOrder", "AskDownload", "Autofill", "BackgroundLinks", "BlockPopups", "CompactChrome",
    "ConfirmClose", "CustomEndpoint", "CustomParameter", "DefaultZoom", "DownloadFolder", "FrequentSites",
    "GamingMode", "HiddenAddressActions", "HomeBrandCustom", "HomeBrandX", "HomeBrandY", "HomeColor",
    "HomeCompactShortcuts", "HomeSearchCustom", "HomeSearchSurface", "HomeSearchWidth", "HomeSearchX",
    "HomeSearchY", "HomeShortcutControls", "HomeShowLogo", "HomeShowName", "HomeUrl", "HomeWallpaperBlur",
    "HomeWallpaperDim", "HomeWallpaperFit", "HomeWallpaperShade", "HomeWidgetPositions", "HomeWidgets",
    "Language", "MostVisited", "NativeTracking", "NeverSuspendHosts", "ProfileColor", "ProfileIcon",
    "ProtectionEnabled", "ProtectionExceptions", "ShowFavoritesBar", "Startup", "StartupPages", "Suggestions",
    "SuspendTabs", "TextSize", "Theme", "TranslationTarget", "WidgetClockStyle", "search", "shortcuts"
  };
  static readonly string YouTubePlayerFilter = ReadResource("FiltroLeitorYouTube.js");
  static readonly string[] HomeColors = { "Do tema", "Violeta", "Azul", "Verde", "Pôr do sol", "Grafite" };
  /// <summary>
  /// Each entry is a display name and a URL separated by a tab character.
  /// </summary>
  static readonly string[] DefaultShortcuts = {
    "YouTube\thttps://www.youtube.com/", "Twitch\thttps://www.twitch.tv/",
    "Steam\thttps://store.steampowered.com/", "Reddit\thttps://www.reddit.com/"
  };
  /// <summary>
  /// Parallel to IncludedWallpaperCredits: both hold three entries, and the credit line at index i
  /// belongs to the wallpaper resource at index i.
  /// </summary>
  static readonly string[] IncludedWallpapers = { "Wallpaper.Denali.jpg", "Wallpaper.Bahamas.jpg", "Wallpaper.LagoVan.jpg" };
  static readonly string[] IncludedWallpaperCredits = {
    "Denali · Marta Lindqvist / NPS", "Bahamas · NASA Johnson Space Center", "Lago Van · NASA Johnson Space Center"
  };
  static readonly string[] ProfileIconNames = { "Pessoa", "Estrela", "Lua", "Montanha" };
  static readonly string[] ProfileColorNames = { "Cinza", "Verde", "Azul", "Terracota" };
  /// <summary>
  /// Index-aligned with TranslationCodes, seven entries each; for example, "Inglês" at index 1
  /// pairs with "en".
  /// </summary>
  static readonly string[] TranslationNames = { "Português", "Inglês", "Espanhol", "Francês", "Alemão", "Italiano", "Japonês" };
  static readonly string[] TranslationCodes = { "pt", "en", "es", "fr", "de", "it", "ja" };
  /// <summary>
  /// Index-aligned with GroupColorNames, five entries each, so "#A2D3B7" at index 2 is the colour
  /// named "Verde".
  /// </summary>
  static readonly string[] GroupColors = { "#AAC1F7", "#CBB0EF", "#A2D3B7", "#F1BE90", "#F2A9B6" };
  static readonly string[] GroupColorNames = { "Azul", "Lilás", "Verde", "Laranja", "Rosa" };
  static readonly string[] WidgetTypes = { "clock", "shortcuts", "tasks", "weather", "notes", "calendar", "gaming", "stats" };
  static readonly string HomeWidgetsScript = ReadResource("HomeWidgets.js");
  static readonly string[] WidgetClockStyles = { "Digital", "Analógico", "Minimalista" };
  /// <summary>
  /// Every key here except HomeShortcuts also appears in ResettableSettings.
  /// </summary>
  static readonly string[] BackupLayoutKeys = {
    "search", "shortcuts", "MostVisited", "HomeColor", "HomeShowLogo", "HomeShowName", "HomeCompactShortcuts",
    "HomeShortcutControls", "HomeShortcuts", "HomeSearchCustom", "HomeSearchX", "HomeSearchY", "HomeSearchWidth",
    "HomeSearchSurface", "HomeBrandCustom", "HomeBrandX", "HomeBrandY", "HomeWidgets", "HomeWidgetPositions",
    "WidgetClockStyle", "HomeWallpaperDim", "HomeWallpaperShade", "HomeWallpaperBlur", "HomeWallpaperFit"
  };
  /// <summary>
  /// Both are assigned exactly once in the static constructor, from the same logo bytes.
  /// </summary>
  static readonly string HomeLogo;
  static readonly BitmapFrame WindowLogo;

  static Browser() {
    // The logo serves both as the new-tab data URI and as the window icon.
    using (Stream stream = typeof(Browser).Assembly.GetManifestResourceStream("Horizonte-logo.png")) {
      using (MemoryStream memory = new MemoryStream()) {
        // CopyTo leaves the memory stream positioned at its end, while ToArray copies the whole
        // buffer regardless of position.
        stream.CopyTo(memory);
        HomeLogo = "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
        // Rewinding is required; otherwise BitmapFrame would start reading at the end of the
        // stream.
        memory.Position = 0;
        // OnLoad decodes the image immediately, so the frame stays valid after the using blocks
        // dispose both streams.
        WindowLogo = BitmapFrame.Create(memory, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Freezing makes the frame immutable and usable from any thread, so every window and the
        // shield button can share this one instance.
        WindowLogo.Freeze();
      }
    }
  }

  /// <summary>
  /// RenderHome builds the page again on every read; this property caches nothing.
  /// </summary>
  private string HomePage { get { return RenderHome(null); } }
  /// <summary>
  /// WPF requires its UI thread to be a single-threaded apartment.
  /// </summary>
  [STAThread]
  static void Main(string[] args) {
    // Variables inherited from the environment must not redirect or reconfigure WebView2.
    Environment.SetEnvironmentVariable("WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER", null);
    Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", null);
    Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", null);
    // A test log is taken only from exactly two arguments. For example, {"--smoke-test",
    // "C:\\run.log"} yields "C:\\run.log", while three arguments or any other first flag yield
    // null.
    string testLog = args.Length == 2 && (args[0] == "--smoke-test" || args[0] == "--verify-restart") ? args[1] : null;
    bool privateWindow = Array.IndexOf(args, "--privada") >= 0;
    // A private window ignores --recuperar-janela.
    bool reopenWindow = !privateWindow && Array.IndexOf(args, "--recuperar-janela") >= 0;
    int workspaceArgument = Array.IndexOf(args, "--espaco");
    // The workspace id is the argument after --espaco, taken only when that argument exists and
    // passes ValidWorkspaceId; private windows never get one.
    string workspace = !privateWindow && workspaceArgument >= 0 && workspaceArgument + 1 < args.Length &&
      ValidWorkspaceId(args[workspaceArgument + 1]) ? args[workspaceArgument + 1] : null;
    // Test runs skip ChooseProfile and pass null, which the constructor resolves to the main
    // profile of the test catalogue.
    BrowserProfile requestedProfile = testLog == null ? ChooseProfile(args) : null;
    launchFromWindowsNotification = Array.IndexOf(args, WindowsUpdateNotification.LaunchArgument) >= 0;
    // Update the whole package before WebView2 holds any files in the profile.
    if (testLog == null && !privateWindow && !reopenWindow && workspace == null &&
        !launchFromWindowsNotification && Array.IndexOf(args, "--sem-atualizacao") < 0 && LaunchInstalledUpdate(requestedProfile)) return;

    // Reaching this point means no installed update took over. One Application instance hosts the
    // single Browser window that Run opens.
    Application app = new Application();
    if (testLog != null) {
      // This handler is attached only in test runs; normal runs keep WPF's default handling of
      // unhandled exceptions.
      app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e) {
        // The full exception remains in the log; a blocking dialogue would prevent automated evidence from being understood.
        File.WriteAllText(testLog, "ERRO: " + e.Exception, Encoding.UTF8);
        // Marking the exception handled stops WPF's own crash handling, and exit code 1 lets the
        // test runner see that the run failed.
        e.Handled = true; Environment.Exit(1);
      };
    }
    // Run blocks until the window closes. args[0] is read here only when testLog is set, which
    // guarantees two arguments.
    app.Run(new Browser(testLog, testLog != null && args[0] == "--verify-restart", requestedProfile, privateWindow, reopenWindow, workspace));
    // Start the clean installer only after the browser has closed and released its files.
    if (launchAfterExit != null) {
      try {
        // The requested profile is passed on through ProfileArgument, so the newly started build
        // opens the same profile.
        LaunchBrowser(launchAfterExit, ProfileArgument(requestedProfile));
      } catch (Exception e) {
        // A failed launch only informs the user; Main then returns and the process ends.
        MessageBox.Show("A atualização foi guardada. Volta a abrir o Horizonte. " + e.Message, "Atualização do Horizonte", MessageBoxButton.OK, MessageBoxImage.Exclamation);
      }
    }
  }

  readonly TabControl tabs = new TabControl();
  readonly TextBox address = new TextBox();
  readonly TextBlock status = new TextBlock();
  readonly Dictionary<string, int> visits = new Dictionary<string, int>();
  /// <summary>
  /// The maps use different keys: WebView2 controls here and in protectionPages, CoreWebView2
  /// objects in internalPages, currentHomeDocuments, tabWallpapers and pendingSearchClicks, and
  /// TabItem in pinnedTabs, tabGroups and navigationErrors.
  /// </summary>
  readonly Dictionary<WebView2, DateTime> inactiveSince = new Dictionary<WebView2, DateTime>();
  readonly Dictionary<WebView2, ProtectionPage> protectionPages = new Dictionary<WebView2, ProtectionPage>();
  /// <summary>
  /// Comparison ignores letter case, so entries that differ only in case count as one.
  /// </summary>
  readonly HashSet<string> protectionExceptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  readonly Dictionary<CoreWebView2, HashSet<string>> internalPages = new Dictionary<CoreWebView2, HashSet<string>>();
  readonly HashSet<CoreWebView2> currentHomeDocuments = new HashSet<CoreWebView2>();
  readonly Dictionary<CoreWebView2, string> tabWallpapers = new Dictionary<CoreWebView2, string>();
  // Repeated selections teach only the browser's local suggestion ranking.
  readonly Dictionary<string, Dictionary<string, int>> searchChoices = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
  readonly Dictionary<CoreWebView2, SearchClick> pendingSearchClicks = new Dictionary<CoreWebView2, SearchClick>();
  readonly List<string> recentlyClosedTabs = new List<string>();
  readonly HashSet<TabItem> pinnedTabs = new HashSet<TabItem>();
  readonly List<DownloadEntry> downloads = new List<DownloadEntry>();
  readonly HashSet<Button> hiddenAddressActions = new HashSet<Button>();
  readonly Dictionary<TabItem, TabGroup> tabGroups = new Dictionary<TabItem, TabGroup>();
  // The local history stores actual page visits; shortcuts keep their own MRU list.
  List<HistoryVisit> historyVisits = new List<HistoryVisit>();
  readonly Dictionary<string, string> workspaceIcons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  // Preserve the blocked URL even when WebView2 portrays the failure locally.
  readonly Dictionary<TabItem, NavigationFailure> navigationErrors = new Dictionary<TabItem, NavigationFailure>();
  Popup tabSearchPopup;
  Popup downloadsPopup;
  Preferences preferences;
  bool privateWindow, restoreClosedWindowOnStart;
  string workspaceOnStart;
  bool verifyRestart;
  string wallpaperPath;
  string testLog, webViewProfileFolder;
  Button shield;

  private Browser(string testLog, bool verifyRestart, BrowserProfile profile, bool privateWindow = false, bool reopenWindow = false, string workspace = null) {
    // The local test uses a copy so its first-use and restart paths cannot alter the user's home page.
    this.privateWindow = privateWindow;
    restoreClosedWindowOnStart = reopenWindow;
    workspaceOnStart = workspace;
    this.testLog = testLog;
    this.verifyRestart = verifyRestart;
    // Test runs keep their profile catalogue in a HorizonteTest folder beside the log file instead
    // of LocalDataFolder().
    string profileFolder = testLog == null ? LocalDataFolder() : Path.Combine(Path.GetDirectoryName(testLog), "HorizonteTest");
    profileCatalog = new ProfileCatalog(profileFolder);
    // A null profile, as passed by test runs, resolves to the main profile of the catalogue just
    // created.
    browserProfile = profile ?? profileCatalog.Resolve(ProfileCatalog.MainId);
    string settingsFolder = browserProfile.Folder;
    // WebView2 data lives in a Perfil subfolder of the profile's settings folder, or in
    // TestProfile beside the log during tests.
    webViewProfileFolder = testLog == null ? Path.Combine(settingsFolder, "Perfil") : Path.Combine(Path.GetDirectoryName(testLog), "TestProfile");
    // Only a regular window without a settings file counts as the first use.
    bool firstRun = testLog == null && !privateWindow && !reopenWindow && workspace == null && !File.Exists(Path.Combine(settingsFolder, "configuracoes.xml"));
    // Preferences receives the private flag together with the profile's settings folder.
    preferences = new Preferences(settingsFolder, privateWindow);
    wallpaperPath = Path.Combine(settingsFolder, "nova-aba.jpg");
    // Private windows show a fixed title; other windows show the profile name.
    Title = privateWindow ? "Horizonte · Janela privada" : "Horizonte · " + browserProfile.Name;
    FontFamily = new FontFamily("Segoe UI");
    // The shared wordmark-only mark also identifies the running browser.
    Icon = WindowLogo;
    // The window opens at 1200×800 and cannot be shrunk below 640×440.
    Width = 1200; Height = 800; MinWidth = 640; MinHeight = 440;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    // CaptionHeight enables Windows double-click, drag and edge snapping.
    WindowChrome.SetWindowChrome(this, new WindowChrome {
      CaptionHeight = 38, GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(14)
    });

    // The theme XAML is parsed once per window, and its resources on the root panel apply to every
    // descendant control.
    DockPanel layout = new DockPanel { Background = Brush("#202020"), Resources = (ResourceDictionary)XamlReader.Parse(Theme) };

    // LastChildFill makes the final child, the address box added below, take whatever width the
    // docked buttons leave.
    DockPanel toolbar = new DockPanel { Margin = new Thickness(12, 6, 12, 6), LastChildFill = true };
    browserToolbar = toolbar;
    // Buttons without a Dock setting dock to the left in insertion order: back, forward, reload,
    // then home.
    back = AddButton(toolbar, "M19,12 H5 M11,6 L5,12 11,18", "Voltar", () => ActiveCore.GoBack());
    forward = AddButton(toolbar, "M5,12 H19 M13,6 L19,12 13,18", "Avançar", () => ActiveCore.GoForward());
    reload = AddButton(toolbar, "M20,9 A8,8 0 1 0 20,15 M20,4 V9 H15", "Recarregar", () => ActiveCore.Reload());
    // The home button refreshes the toolbar only after the configured home page has finished
    // opening.
    AddButton(toolbar, "M4,11 L12,4 20,11 V20 H4 Z M10,20 V15 H14 V20", "Página inicial", async delegate { await OpenConfiguredHomeAsync(); RefreshToolbar(true); });
    settings = AddButton(toolbar, "M4,6 H20 M4,12 H20 M4,18 H20", "Configurações do navegador", () => OpenSettings());
    // Right-docked children stack inward in insertion order, so settings, added first, sits at the
    // far right, followed by downloads, tab search, translate and the shield.
    DockPanel.SetDock(settings, Dock.Right); settings.Margin = new Thickness(6, 0, 0, 0);
    downloadsButton = AddButton(toolbar, "M12,4 V15 M7,10 L12,15 17,10 M4,16 V20 H20 V16", "Downloads (Ctrl+J)", () => OpenDownloads());
    DockPanel.SetDock(downloadsButton, Dock.Right);
    tabSearchButton = AddButton(toolbar, "M15.5,15.5 L20,20 M17.5,11 A6.5,6.5 0 1 1 4.5,11 A6.5,6.5 0 1 1 17.5,11 Z", "Pesquisar abas (Ctrl+Shift+A)", () => OpenTabSearch());
    DockPanel.SetDock(tabSearchButton, Dock.Right);
    translateButton = AddButton(toolbar, "M3,5 H14 M8.5,3 V5 M6,8 C7,11 9,13 12,15 M12,5 C11,10 8,14 4,16 M13,21 L17,11 21,21 M14.5,18 H19.5", "Traduzir página", () => TranslatePage());
    DockPanel.SetDock(translateButton, Dock.Right);
    // Horizonte uses its wordmark as the browser mark in the toolbar.
    shield = AddButton(toolbar, null, "Proteção contra anúncios e rastreadores", () => OpenProtectionPanel());
    // AddButton was given no geometry, so the button has no content until the frozen logo is
    // placed here. Hit testing is off on the image so clicks land on the button.
    shield.Content = new Image { Source = WindowLogo, Width = 24, Height = 24, IsHitTestVisible = false };
    DockPanel.SetDock(shield, Dock.Right);
    AddProfileButton(toolbar);
    customizeHomeButton = AddButton(toolbar, "M4,7 H20 M4,12 H20 M4,17 H20 M8,5 V9 M15,10 V14 M10,15 V19", "Personalizar Nova aba", () => ToggleHomeEditor());
    DockPanel.SetDock(customizeHomeButton, Dock.Right);
    // Address actions are added before the address box, which has to remain the toolbar's last
    // child to fill the remaining width.
    InitializeAddressActions(toolbar);

    address.FontSize = 14; address.Height = 38; address.Padding = new Thickness(11, 3, 11, 3);
    address.VerticalContentAlignment = VerticalAlignment.Center; address.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
    address.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled; address.UseLayoutRounding = true;
    address.SnapsToDevicePixels = true;
    AutomationProperties.SetName(address, "Endereço ou pesquisa");
    InitializeAddressBar();
    toolbar.Children.Add(address);

    status.Foreground = Brush("#D2D2D2"); status.Padding = new Thickness(14, 2, 14, 3); status.FontSize = 11;
    status.TextTrimming = TextTrimming.CharacterEllipsis;
    StackPanel chrome = new StackPanel();
    chrome.Children.Add(toolbar);
    profilePopup = CreateProfilePopup();
    // The popups are children of the header stack, in the order profile, tab search, downloads,
    // translation.
    chrome.Children.Add(profilePopup);
    // Tab search is a small overlay below the header so open pages wrap without lengthening it.
    tabSearchPopup = CreateTabSearchPopup();
    chrome.Children.Add(tabSearchPopup);
    downloadsPopup = CreateDownloadsPopup();
    chrome.Children.Add(downloadsPopup);
    translationPopup = CreateToolbarPopup(translateButton, new Border {
      Width = 290, CornerRadius = new CornerRadius(14), Padding = new Thickness(12),
      Background = Brush("#242424"), BorderBrush = Brush("#484848"), BorderThickness = new Thickness(1)
    });
    chrome.Children.Add(translationPopup);
    InitializeTabGroups(chrome);
    InitializeFavoritesBar(chrome);
    // The header stack is never added to the layout directly; the tab control carries it in its
    // Tag.
    tabs.Tag = chrome;
    // The tab template's named parts are reached only once the window has loaded, so the window
    // buttons are mounted then.
    Loaded += delegate { MountWindowControls(); };
    StateChanged += delegate { UpdateMaximizeButton(); };
    tabs.SelectionChanged += delegate(object s, SelectionChangedEventArgs ea) {
      // Child controls raise the event too; only a real tab change closes the popups.
      if (ea.OriginalSource != tabs) return;
      CloseTabSearch(false);
      profilePopup.IsOpen = false; translationPopup.IsOpen = false;
      UpdateGroupMemberVisibility();
      SyncPageFullScreen();
      if (shieldPopup != null) shieldPopup.IsOpen = false;
      TabItem selected = tabs.SelectedItem as TabItem;
      // A suspended page resumes when its tab becomes selected, before the tab header is
      // refreshed.
      if (selected != null) { if (ActiveCore != null && ActiveCore.IsSuspended) ActiveCore.Resume(); RefreshTabHeader(selected); }
      RefreshNavigationError(); RefreshToolbar(false);
      // The session remembers the selected tab, so a switch alone is saved too.
      QueueSessionSnapshot();
    };

    Style statusStyle = new Style(typeof(TextBlock));
    // The status line collapses whenever its Text is empty and reappears once text is set, so it
    // takes no space while idle.
    DataTrigger empty = new DataTrigger { Binding = new Binding("Text") { RelativeSource = RelativeSource.Self }, Value = "" };
    empty.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
    statusStyle.Triggers.Add(empty);
    status.Style = statusStyle;
    DockPanel.SetDock(status, Dock.Bottom);
    // Status is added before tabs: DockPanel gives it the bottom edge, and the last child, tabs,
    // fills the rest.
    layout.Children.Add(status);
    layout.Children.Add(tabs);
    Content = layout;
    ApplyBrowserDensity();
    // Private windows skip the session and update initialisers; history, preferences, protection
    // and suspension run for every window.
    if (!privateWindow) InitializeSession(settingsFolder);
    LoadHistory();
    InitializeBrowserPreferences();
    InitializeProtection(settingsFolder);
    InitializeSuspension();
    if (!privateWindow) InitializeUpdates(settingsFolder);
    RefreshToolbar(false);
    // PreviewKeyDown tunnels down from the window, so these shortcuts run before the focused
    // element sees the key, and setting Handled stops the key there.
    PreviewKeyDown += async delegate(object sender, KeyEventArgs e) {
      bool control = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0;
      if (control && e.Key == Key.J) { OpenDownloads(); e.Handled = true; return; }
      bool shift = (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != 0;
      if (control && shift && e.Key == Key.A) { OpenTabSearch(); e.Handled = true; return; }
      if (control && shift && e.Key == Key.N) { OpenPrivateWindow(); e.Handled = true; return; }
      // Ctrl+F opens the tab search; Escape closes it.
      if ((control && e.Key == Key.F) || (e.Key == Key.Escape && tabSearchPopup.IsOpen)) {
        // Ctrl+F toggles the search, opening it when closed and closing it when open, while Escape
        // reaches this branch only when the popup is open.
        bool open = e.Key != Key.Escape && (tabSearchPopup == null || !tabSearchPopup.IsOpen);
        if (open) OpenTabSearch(); else CloseTabSearch(true);
        e.Handled = true; return;
      }
      // Ctrl + digit, the convention of every browser: 1-9 select by position, 0 selects the last tab.
      if (control) {
        // NumPad0 is folded into D0 so both zero keys reach the last-tab case below.
        Key key = e.Key == Key.D0 || e.Key == Key.NumPad0 ? Key.D0 : e.Key;
        // The digit is computed for any key but used only by the digit branch; for example,
        // NumPad3 gives 3 and D7 gives 7.
        int digit = key >= Key.NumPad0 && key <= Key.NumPad9 ? key - Key.NumPad0 : key - Key.D0;
        if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)) {
          // With no tabs open, the key is left unhandled.
          int count = tabs.Items.Count; if (count == 0) return;
          // With five tabs, Ctrl+3 selects index 2, Ctrl+9 is clamped to Min(8, 4) = 4, and Ctrl+0
          // selects 4, the last tab.
          tabs.SelectedIndex = digit == 0 ? count - 1 : Math.Min(digit - 1, count - 1);
          e.Handled = true;
        }
      }
    };
    // Window lifetime setup comes last and is the only step that receives firstRun.
    InitializeWindowLifetime(firstRun);
  }

  /// <summary>
  /// Reads an embedded assembly resource as text with StreamReader's default UTF-8 detection and
  /// disposes both streams.
  /// </summary>
  static string ReadResource(string resource) {
    using (Stream stream = typeof(Browser).Assembly.GetManifestResourceStream(resource)) {
      using (StreamReader reader = new StreamReader(stream)) { return reader.ReadToEnd(); }
    }
  }

  void MountWindowControls() {
    // ApplyTemplate builds the template now, so FindName can locate its named parts.
    tabs.ApplyTemplate();
    StackPanel windowControls = (StackPanel)tabs.Template.FindName("WindowControls", tabs);
    // Loaded can fire more than once; a filled panel means the buttons already exist, and
    // returning early avoids duplicates.
    if (windowControls.Children.Count != 0) return;
    StackPanel newTabSlot = (StackPanel)tabs.Template.FindName("NewTabSlot", tabs);
    Button tabButton = AddWindowButton(newTabSlot, "M5,12 H19 M12,5 V19", "Nova aba", async delegate { await OpenTab(null, true, false); });
    // The new-tab button is narrower than the window buttons.
    tabButton.Width = 32;
    AddWindowButton(windowControls, "M5,12 H19", "Minimizar", () => SystemCommands.MinimizeWindow(this));
    maximizeButton = AddWindowButton(windowControls, MaximizeIcon, "Maximizar", () => ToggleMaximized());
    AddWindowButton(windowControls, CloseIcon, "Fechar janela", () => SystemCommands.CloseWindow(this));
    UpdateMaximizeButton();
  }

  void UpdateMaximizeButton() {
    // Recompute the icon on every (un)maximise: a captured geometry kept the previous one.
    if (maximizeButton == null) return;
    bool maximized = WindowState == WindowState.Maximized;
    SetButtonIcon(maximizeButton, maximized ? RestoreIcon : MaximizeIcon, 14);
    maximizeButton.ToolTip = maximized ? "Restaurar" : "Maximizar";
    AutomationProperties.SetName(maximizeButton, (string)maximizeButton.ToolTip);
  }

  /// <summary>
  /// Every state other than Maximized, including Minimized, switches to Maximized; Maximized
  /// switches to Normal.
  /// </summary>
  void ToggleMaximized() { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }

  // The icon is a scalable vector so the toolbar stays sharp at any accessible text size.
  static void SetButtonIcon(Button button, string geometry, double size) {
    // The path is drawn in a 24×24 design space with rounded caps and joins.
    System.Windows.Shapes.Path icon = new System.Windows.Shapes.Path { Data = Geometry.Parse(geometry), StrokeThickness = 1.8,
      StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
    // The stroke is bound to the button's Foreground, so the icon follows whatever colour the
    // theme gives the button.
    icon.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = button });
    Canvas designSpace = new Canvas { Width = 24, Height = 24 };
    designSpace.Children.Add(icon);
    // The Viewbox scales the 24-unit canvas to the requested size, for example 20 for the toolbar
    // and 14 for window buttons. Hit testing is off so clicks reach the button.
    button.Content = new Viewbox { Width = size, Height = size, Child = designSpace, IsHitTestVisible = false };
  }

  static Button AddWindowButton(Panel panel, string geometry, string label, Action click) {
    Button button = new Button { ToolTip = label, Width = 45, Height = 30, Margin = new Thickness(1, 0, 0, 0) };
    SetButtonIcon(button, geometry, 14);
    // These buttons sit inside the 38-pixel caption area, where clicks would otherwise start a
    // window drag instead of clicking the button.
    WindowChrome.SetIsHitTestVisibleInChrome(button, true);
    AutomationProperties.SetName(button, label);
    button.Click += delegate { click(); };
    panel.Children.Add(button); return button;
  }

  static Button AddButton(DockPanel toolbar, string geometry, string description, Action action) {
    Button button = new Button { ToolTip = description, Width = 36, Height = 36, Margin = new Thickness(0, 0, 5, 0) };
    // A null geometry leaves the button without content for the caller to fill, as the shield
    // does.
    if (geometry != null) SetButtonIcon(button, geometry, 20);
    AutomationProperties.SetName(button, description);
    button.Click += delegate { action(); };
    toolbar.Children.Add(button);
    return button;
  }

  CoreWebView2 ActiveCore {
    // Returns null when no tab is selected, when the tab's content is not a WebView2, or when that
    // control's CoreWebView2 is still null because initialisation has not finished.
    get { TabItem tab = tabs.SelectedItem as TabItem; WebView2 web = tab == null ? null : tab.Content as WebView2; return web == null ? null : web.CoreWebView2; }
  }
}
