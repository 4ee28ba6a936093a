/*
 * Handles in-app updates, session saving and closed-window recovery for the browser window. For
 * updates, LoadUpdateChannel reads and validates the channel, RestoreUpdateOffer re-applies a
 * saved signed manifest through ApplyUpdateOffer, and RefreshUpdateControls mirrors offeredUpdate
 * into the banner and settings page. InstallPreparedUpdate verifies a staged version folder and
 * records it in preferences, where InstalledUpdatePath finds it on a later start and
 * LaunchInstalledUpdate runs it. Session state is written on a debounce timer while an exclusive
 * lock file is held, and a clean close clears the SessionUnclean flag that each snapshot sets.
 * Closed windows are saved to a separate store and reopened in a new process with
 * "--recuperar-janela".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

sealed partial class Browser : Window
{
  /// <summary>
  /// Restart self-check that throws unless the query resolves to the expected frequent-site
  /// address, meaning the personalised suggestion survived the restart.
  /// </summary>
  void CheckFrequentSitesRestart()
  {
   if (FindFrequentSite("vídeos de teste") != "https://site-frequente.test/") throw new InvalidOperationException("A sugestão personalizada não persistiu.");
  }

  /// <summary>
  /// Only builds the path under the user's local application data; the folder is not created here.
  /// </summary>
  static string LocalDataFolder()
  {
   return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Horizonte");
  }

  /// <summary>
  /// Returns true only when a newer verified executable was found and the process start did not
  /// throw; any exception yields false.
  /// </summary>
  static bool LaunchInstalledUpdate(BrowserProfile profile)
  {
   try
   {
    string executable = InstalledUpdatePath(profile.Folder, AppDomain.CurrentDomain.BaseDirectory);
    if (executable == null) return false;
    LaunchBrowser(executable, ProfileArgument(profile));
    return true;
   }
   catch (Exception)
   {
   }
   return false;
  }

  /// <summary>
  /// Resolves a path only when the UpdateInstalled preference parses as a Version strictly newer
  /// than the running one and a channel can be read. For example, stored "1.4.0" with current 1.3.2
  /// looks in profile\Versoes\1.4.0. A missing value reads as "", which fails TryParse and yields
  /// null.
  /// </summary>
  static string InstalledUpdatePath(string profileFolder, string appFolder)
  {
   var store = new Preferences(profileFolder, false);
   Version installed;
   if (!Version.TryParse(store.Get("UpdateInstalled", ""), out installed) ||
    installed <= UpdateService.CurrentVersion) return null;
   var channel = UpdateService.ReadChannel(store, appFolder);
   if (channel == null) return null;
   string folder = Path.Combine(profileFolder, "Versoes", installed.ToString());
   return UpdateService.VerifyInstalled(folder, channel.PublicKey, installed);
  }

  /// <summary>
  /// UseShellExecute is false, so the executable is started directly, with its own folder as the
  /// working directory.
  /// </summary>
  static void LaunchBrowser(string executable, string arguments = "")
  {
   Process.Start(new ProcessStartInfo {
    FileName = executable, Arguments = arguments,
    WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false });
  }

  /// <summary>
  /// Builds the update banner, hidden until an offer exists, and wires the window events the update
  /// flow depends on. The banner is inserted at index 0 so the DockPanel docks it to the bottom
  /// edge before any other child.
  /// </summary>
  void InitializeUpdates(string profileFolder)
  {
   updateProfileFolder = profileFolder;
   var bar = new DockPanel();
   updateBannerText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    Margin = new Thickness(0, 0, 12, 0), Foreground = Brush("#F0F0F0") };
   var show = new Button { Content = "Ver atualização", MinWidth = 115, Height = 30,
    Foreground = Brush("#F0F0F0"), Background = Brush("#555555") };
   show.Click += (sender, e) => ShowUpdateSettings();
   DockPanel.SetDock(show, Dock.Right);
   bar.Children.Add(show);
   bar.Children.Add(updateBannerText);
   updateBanner = new Border { Child = bar, Background = Brush("#333333"),
    BorderBrush = Brush("#595959"), BorderThickness = new Thickness(1),
    CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 6, 8, 6),
    Margin = new Thickness(10, 4, 10, 3), Visibility = Visibility.Collapsed };
   var root = (DockPanel)Content;
   DockPanel.SetDock(updateBanner, Dock.Bottom);
   root.Children.Insert(0, updateBanner);
   Closed += (sender, e) => {
    if (desktopUpdateNotification != null) desktopUpdateNotification.Dispose();
   };
   // Closing is refused while an install runs, unless a restart for the update was requested.
   Closing += (sender, e) => {
    if (installingUpdate && !restartForUpdate) e.Cancel = true;
   };
   Loaded += async (sender, e) => {
    // The handler acts only when testLog is set and verifyRestart is false. In that case, the
    // fixture manifest takes precedence, then a requested update notification, then the
    // demonstration file.
    if (testLog == null || verifyRestart) return;
    else if (File.Exists(Path.Combine(Path.GetDirectoryName(testLog), "teste-atualizacoes",
     "manifesto.json"))) CheckUpdateFixture();
    else if (UpdateService.UpdateNotificationRequested) {
     // Order matters: RestoreUpdateOffer needs the channel from LoadUpdateChannel, and the
     // notification shows only if the check or the restore left an offer.
     try { LoadUpdateChannel(); RestoreUpdateOffer(); await CheckForUpdates(); ShowUpdateNotification(false); }
     catch (Exception failure) { WriteDiagnostic("Update error: " + failure.GetBaseException().Message); }
    }
    else if (File.Exists(Path.Combine(Path.GetDirectoryName(testLog),
     "teste-notificacao-atualizacao.txt"))) ShowUpdateNotification(true);
   };
  }

  /// <summary>
  /// One attempt per window, because the flag is set before Show runs, so a failure is not retried.
  /// Returns Show's result, an error message, or null when no attempt is made.
  /// </summary>
  string ShowUpdateNotification(bool demonstration)
  {
   if (updateNotificationAttempted || offeredUpdate == null) return null;
   updateNotificationAttempted = true;
   try { return UpdateNotification().Show(offeredUpdate.Version, demonstration); }
   catch (Exception failure) {
    return "Notificação indisponível: " + failure.GetBaseException().Message;
   }
  }

  /// <summary>
  /// Created lazily and then reused; the Closed handler disposes it.
  /// </summary>
  WindowsUpdateNotification UpdateNotification()
  {
   if (desktopUpdateNotification == null)
    desktopUpdateNotification = new WindowsUpdateNotification(this, ShowUpdateSettings);
   return desktopUpdateNotification;
  }

  /// <summary>
  /// Does nothing for a hidden window. Otherwise it restores a minimised window, then opens
  /// settings on the updates entry if that entry has been built.
  /// </summary>
  void ShowUpdateSettings()
  {
   if (!IsVisible) return;
   if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
   Activate();
   OpenSettings();
   if (updateNavigation != null) updateNavigation.SelectedItem = updateNavigationItem;
  }

  /// <summary>
  /// A null channel means this edition has none configured. HttpsUrl is called only to validate the
  /// feed address, and ValidateKey's result replaces the stored key. Any exception discards the
  /// channel. The controls are refreshed in every case.
  /// </summary>
  void LoadUpdateChannel()
  {
   try
   {
    updateChannel = UpdateService.ReadChannel(preferences, AppDomain.CurrentDomain.BaseDirectory);
    if (updateChannel != null) {
     UpdateService.HttpsUrl(updateChannel.Url);
     updateChannel.PublicKey = UpdateService.ValidateKey(updateChannel.PublicKey);
    }
    updateStatus = updateChannel == null
     ? "As atualizações online ainda não estão disponíveis nesta edição."
     : "Pronto para procurar atualizações.";
   }
   catch (Exception)
   {
    updateChannel = null;
    updateStatus = "O serviço de atualizações desta edição está indisponível.";
   }
   RefreshUpdateControls();
  }

  /// <summary>
  /// Needs a loaded channel. Any failure while verifying the stored envelope is swallowed, so a bad
  /// saved offer simply leaves no offer.
  /// </summary>
  void RestoreUpdateOffer()
  {
   if (updateChannel == null) return;
   string envelope = preferences.Get("UpdateOffer", "");
   if (envelope.Length == 0) return;
   try { ApplyUpdateOffer(envelope, updateChannel); }
   catch (Exception) { }
  }

  /// <summary>
  /// VerifyManifest throws when the signature does not match. The offer is rejected when its
  /// version is not newer than the running one or is older than the current offer, while an equal
  /// version replaces it. With 1.3 already offered, 1.3 is accepted and 1.2.5 is rejected. A
  /// malformed version string throws from new Version.
  /// </summary>
  bool ApplyUpdateOffer(string envelope, UpdateChannel channel)
  {
   var offer = UpdateService.VerifyManifest(envelope, channel.PublicKey);
   if (new Version(offer.Version) <= UpdateService.CurrentVersion
    || offeredUpdate != null && new Version(offer.Version) < new Version(offeredUpdate.Version))
    return false;
   offeredUpdate = offer;
   offeredManifest = envelope;
   RefreshUpdateControls();
   return true;
  }

  /// <summary>
  /// Each control may still be null because the settings page is built later. The button is
  /// disabled while an install or a check is running.
  /// </summary>
  void RefreshUpdateControls()
  {
   if (updateBanner != null)
   {
    updateBanner.Visibility = offeredUpdate == null ? Visibility.Collapsed : Visibility.Visible;
    if (offeredUpdate != null)
     updateBannerText.Text = "Horizonte " + offeredUpdate.Version + " disponível para atualizar.";
   }
   if (updateDetails != null)
    updateDetails.Text = updateStatus + (offeredUpdate == null ? ""
     : Environment.NewLine + "Versão disponível: " + offeredUpdate.Version);
   if (updateButton != null)
    updateButton.IsEnabled = !installingUpdate && !checkingUpdates;
  }

  /// <summary>
  /// Takes the last navigation item as the updates entry, which relies on Section having just
  /// appended it.
  /// </summary>
  void BuildUpdates(ListBox navigation)
  {
   StackPanel panel = Section(navigation, "Atualizações", "Atualizações",
    "Se houver uma nova versão, o Horizonte instala-a e reinicia.");
   updateNavigation = navigation;
   updateNavigationItem = (ListBoxItem)navigation.Items[navigation.Items.Count - 1];
   Label(panel, "Versão instalada: " + UpdateService.CurrentVersion);
   updateDetails = Label(panel, "");
   updateButton = SettingButton(panel, "Atualizar Horizonte", () => UpdateNowClicked(null, null));
   AutomationProperties.SetHelpText(updateButton, "update atualização atualizar versão instalar");
   RefreshUpdateControls();
  }

  /// <summary>
  /// VerifyInstalled runs first, so nothing is recorded if it throws. Saving UpdateInstalled is
  /// what lets InstalledUpdatePath pick this version on a later launch, and clearing UpdateOffer
  /// stops it being offered again.
  /// </summary>
  string InstallPreparedUpdate(string version, UpdateChannel channel)
  {
   string folder = Path.Combine(updateProfileFolder, "Versoes", version);
   string executable = UpdateService.VerifyInstalled(folder, channel.PublicKey, new Version(version));
   preferences.SetMany(
    new KeyValuePair<string, string>("UpdateInstalled", version),
    new KeyValuePair<string, string>("UpdateFeed", channel.Url),
    new KeyValuePair<string, string>("UpdateKey", channel.PublicKey),
    new KeyValuePair<string, string>("ResumeAfterUpdate", "True"),
    new KeyValuePair<string, string>("UpdateOffer", ""));
   return executable;
  }

  /// <summary>
  /// Fixture self-test of the update path. It applies the local manifest and expects the banner,
  /// stages the package only once because an existing staged manifest skips this, and verifies the
  /// install. It then expects both a non-package file and a tampered signature to be rejected, and
  /// finally saves the feed, key and offer for the restart check.
  /// </summary>
  void CheckUpdateFixture()
  {
   string folder = Path.Combine(Path.GetDirectoryName(testLog), "teste-atualizacoes");
   string feed = Path.Combine(folder, "manifesto.json");
   if (!File.Exists(feed)) return;
   UpdateChannel channel = UpdateService.ReadChannel(preferences, folder);
   string envelope = File.ReadAllText(feed);
   if (!ApplyUpdateOffer(envelope, channel) || updateBanner.Visibility != Visibility.Visible)
    throw new InvalidOperationException("O aviso de atualização não apareceu.");
   string staging = Path.Combine(updateProfileFolder, "Versoes", offeredUpdate.Version);
   Directory.CreateDirectory(staging);
   string stagedManifest = Path.Combine(staging, "manifesto-instalado.json");
   if (!File.Exists(stagedManifest))
   {
    string package = Path.Combine(folder, Path.GetFileName(new Uri(offeredUpdate.Package).AbsolutePath));
    UpdateService.InstallPackage(package, staging, offeredUpdate);
    File.Copy(feed, stagedManifest);
   }
   UpdateService.VerifyInstalled(staging, channel.PublicKey, new Version(offeredUpdate.Version));
   // The JSON feed is passed as the package and must fail with InvalidDataException; any other
   // exception propagates.
   bool packageRejected = false; try { UpdateService.InstallPackage(feed, staging, offeredUpdate); }
   catch (InvalidDataException) { packageRejected = true; }
   if (!packageRejected) throw new InvalidOperationException("O pacote alterado não foi rejeitado.");
   bool manifestRejected = false;
   try {
    var serializer = new JavaScriptSerializer();
    var document = serializer.Deserialize<SignedUpdate>(envelope);
    byte[] signature = Convert.FromBase64String(document.Signature);
    // XOR with 1 flips the lowest bit of the first signature byte, so 0x3A becomes 0x3B and
    // verification must fail.
    signature[0] ^= 1;
    document.Signature = Convert.ToBase64String(signature);
    UpdateService.VerifyManifest(serializer.Serialize(document), channel.PublicKey);
   }
   catch (InvalidDataException) { manifestRejected = true; }
   if (!manifestRejected) throw new InvalidOperationException("Uma assinatura alterada foi aceite.");
   preferences.SetMany(new KeyValuePair<string, string>("UpdateFeed", channel.Url),
    new KeyValuePair<string, string>("UpdateKey", channel.PublicKey),
    new KeyValuePair<string, string>("UpdateOffer", envelope));
  }

  /// <summary>
  /// Restart half of the fixture. It reloads the offer saved by CheckUpdateFixture, checks the
  /// settings card, then confirms that the startup lookup resolves to the same executable that
  /// InstallPreparedUpdate returns.
  /// </summary>
  void CheckUpdateFixtureRestart()
  {
   if (!File.Exists(Path.Combine(Path.GetDirectoryName(testLog), "teste-atualizacoes",
    "manifesto.json"))) return;
   LoadUpdateChannel();
   RestoreUpdateOffer();
   if (offeredUpdate == null || updateBanner.Visibility != Visibility.Visible)
    throw new InvalidOperationException("O aviso de atualização não reapareceu ao reiniciar.");
   OpenSettings();
   updateNavigation.SelectedItem = updateNavigationItem;
   // Single throws unless exactly one settings card is visible.
   var panel = (StackPanel)settingsOptions.Children.OfType<Border>()
    .Single(card => card.Visibility == Visibility.Visible).Child;
   // The update card must hold exactly one button, no text box, an enabled button, and details
   // naming the offered version.
   if (panel.Children.OfType<Button>().Count() != 1 || panel.Children.OfType<TextBox>().Any()
    || !updateButton.IsEnabled || !updateDetails.Text.Contains(offeredUpdate.Version))
    throw new InvalidOperationException("A atualização não aparece nas configurações.");
   string prepared = InstallPreparedUpdate(offeredUpdate.Version, updateChannel);
   string resolvedAtStart = InstalledUpdatePath(updateProfileFolder,
    AppDomain.CurrentDomain.BaseDirectory);
   if (!string.Equals(prepared, resolvedAtStart, StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("O atalho antigo não resolve a nova versão instalada.");
  }

  /// <summary>
  /// A separate store under the profile's Janelas folder keeps the closed-window snapshot apart
  /// from the main preferences.
  /// </summary>
  Preferences ClosedWindowStore()
  {
   return new Preferences(Path.Combine(browserProfile.Folder, "Janelas"), false);
  }

  /// <summary>
  /// Skipped for private windows and before the session is ready. Write failures are ignored.
  /// </summary>
  void SaveClosedWindow()
  {
   if (privateWindow || !sessionReady) return;
   ClosedWindow snapshot = CaptureCurrentWindow();
   if (snapshot == null) return;
   try { ClosedWindowStore().Set("LastClosedWindow", FilterProcess.Serializer().Serialize(snapshot)); }
   catch (IOException) { }
   catch (UnauthorizedAccessException) { }
  }

  /// <summary>
  /// Counts only tabs that host a WebView2. The active index comes from the selected tab, or else
  /// from the tab showing zoomTarget.
  /// </summary>
  ClosedWindow CaptureCurrentWindow()
  {
   TabItem[] pages = tabs.Items.OfType<TabItem>().Where(tab => tab.Content is WebView2).ToArray();
   if (pages.Length == 0) return null;
   int active = Array.IndexOf(pages, tabs.SelectedItem as TabItem);
   if (active < 0 && zoomTarget != null)
    active = Array.FindIndex(pages, tab => tab.Content == zoomTarget);
   // Keeps at most 100 tabs, ending at the active one. With 150 tabs and active 120, first is 21,
   // tabs 21 to 120 are kept, and Active becomes 99. An active index of -1 gives first 0 and
   // Active 0.
   int first = Math.Max(0, active - 99);
   TabItem[] kept = pages.Skip(first).Take(100).ToArray();
   return new ClosedWindow {
    Pages = kept.Select(tab => SessionAddress((WebView2)tab.Content)).ToArray(),
    Pinned = kept.Select((tab, index) => pinnedTabs.Contains(tab) ? index.ToString(CultureInfo.InvariantCulture) : null)
     .Where(index => index != null).ToArray(),
    Active = Math.Max(0, active - first),
    Groups = CaptureTabGroups(kept) };
  }

  /// <summary>
  /// Returns null for a missing snapshot, an empty page list, more than 100 pages or any
  /// non-restorable page. Deserialization errors of the two caught types also yield null.
  /// </summary>
  ClosedWindow ReadClosedWindow()
  {
   try
   {
    string stored = ClosedWindowStore().Get("LastClosedWindow", "");
    ClosedWindow snapshot = string.IsNullOrEmpty(stored) ? null : FilterProcess.Serializer().Deserialize<ClosedWindow>(stored);
    return snapshot == null || snapshot.Pages == null || snapshot.Pages.Length <= 0 || snapshot.Pages.Length > 100
     || !snapshot.Pages.All(IsRestorablePage) ? null : snapshot;
   }
   catch (ArgumentException) { return null; }
   catch (InvalidOperationException) { return null; }
  }

  /// <summary>
  /// Checks that a snapshot exists before starting the new process, which receives the recovery
  /// flag and the profile.
  /// </summary>
  void ReopenClosedWindow()
  {
   if (privateWindow) return;
   if (ReadClosedWindow() == null)
   {
    Feedback("Ainda não há uma janela fechada para recuperar.");
    return;
   }
   try { LaunchBrowser(Assembly.GetEntryAssembly().Location, "--recuperar-janela " + ProfileArgument(browserProfile)); }
   catch (Exception failure) { Feedback("Não foi possível reabrir a janela. " + failure.Message); }
  }

  /// <summary>
  /// FileShare.None makes the lock exclusive. If it cannot be opened, sessionLock stays null, which
  /// disables snapshots and clean-close marking.
  /// </summary>
  void InitializeSession(string folder)
  {
   try
   {
    Directory.CreateDirectory(folder);
    sessionLock = new FileStream(Path.Combine(folder, "sessao.lock"), FileMode.OpenOrCreate,
     FileAccess.ReadWrite, FileShare.None);
   }
   catch (IOException) { }
   catch (UnauthorizedAccessException) { }
   // The 350 ms timer is the debounce used by QueueSessionSnapshot.
   sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
   sessionTimer.Tick += (sender, e) => {
    sessionTimer.Stop();
    WriteSessionSnapshot();
   };
   // SessionUnclean is set to False before the lock is released, and only outside test runs.
   Closed += (sender, e) => {
    sessionTimer.Stop();
    if (sessionLock == null) return;
    if (sessionReady && testLog == null)
    {
     try { preferences.Set("SessionUnclean", "False"); }
     catch (IOException) { }
     catch (UnauthorizedAccessException) { }
    }
    sessionLock.Dispose();
    sessionLock = null;
   };
  }

  /// <summary>
  /// A null or non-web source is stored as about:blank.
  /// </summary>
  static string SessionAddress(WebView2 view)
  {
   string source = view.CoreWebView2 == null ? null : view.CoreWebView2.Source;
   string address;
   return TryWebUrl(source, out address) ? address : "about:blank";
  }

  /// <summary>
  /// Stopping and starting restarts the interval, so a burst of changes produces one write 350 ms
  /// after the last change.
  /// </summary>
  void QueueSessionSnapshot()
  {
   if (!sessionReady || sessionLock == null) return;
   sessionTimer.Stop();
   sessionTimer.Start();
  }

  /// <summary>
  /// Uses the same 100-tab window as CaptureCurrentWindow, with addresses and pinned indexes joined
  /// by newlines. Every snapshot sets SessionUnclean to True, which only the Closed handler resets,
  /// so a leftover True means the window ended without a clean close.
  /// </summary>
  void WriteSessionSnapshot()
  {
   if (!sessionReady || sessionLock == null) return;
   sessionTimer.Stop();
   TabItem[] pages = tabs.Items.OfType<TabItem>().Where(tab => tab.Content is WebView2).ToArray();
   WebView2[] views = pages.Select(tab => (WebView2)tab.Content).ToArray();
   if (views.Length == 0) return;
   var selected = tabs.SelectedItem as TabItem;
   int active = selected == null ? -1 : Array.IndexOf(views, selected.Content as WebView2);
   int first = Math.Max(0, active - 99);
   try
   {
    preferences.SetMany(
     new KeyValuePair<string, string>("Session", string.Join("\n", views.Skip(first).Take(100).Select(view => SessionAddress(view)))),
     new KeyValuePair<string, string>("SessionPinned", string.Join("\n", pages.Skip(first).Take(100)
      .Select((tab, index) => pinnedTabs.Contains(tab) ? index.ToString(CultureInfo.InvariantCulture) : null)
      .Where(index => index != null))),
     new KeyValuePair<string, string>("SessionGroups", CaptureTabGroups(pages.Skip(first).Take(100))),
     new KeyValuePair<string, string>("SessionActive", Math.Max(0, active - first).ToString(CultureInfo.InvariantCulture)),
     new KeyValuePair<string, string>("SessionUnclean", "True"));
   }
   catch (IOException) { }
   catch (UnauthorizedAccessException) { }
  }

  /// <summary>
  /// Accepts about:blank or anything TryWebUrl accepts as a web address.
  /// </summary>
  static bool IsRestorablePage(string input)
  {
   string address;
   return input == "about:blank" || TryWebUrl(input, out address);
  }

  /// <summary>
  /// Test runs skip the dialog, returning every index when verifyRestart is set and none otherwise.
  /// Non-restorable pages are shown disabled and unchecked. Closing the dialog or choosing "Começar
  /// de novo" returns an empty array.
  /// </summary>
  int[] ChooseRecoveredTabs(string[] pages)
  {
   if (testLog != null) return verifyRestart ? Enumerable.Range(0, pages.Length).ToArray() : new int[0];
   var layout = new DockPanel { Margin = new Thickness(18) };
   SetInternalPagePalette(layout);
   layout.SetResourceReference(Panel.BackgroundProperty, "SettingsBackground");
   TextElement.SetForeground(layout, Brush(UseLightTheme() ? "#222222" : "#F4F4F4"));
   var header = new StackPanel();
   DockPanel.SetDock(header, Dock.Top);
   layout.Children.Add(header);
   SettingsHeading(header, "Recuperar abas");
   Label(header, "O Horizonte fechou inesperadamente. Seleciona as abas que queres recuperar.");
   var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
   DockPanel.SetDock(actions, Dock.Bottom);
   layout.Children.Add(actions);
   var list = new StackPanel();
   layout.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
   CheckBox[] choices = pages.Select((page, index) => new CheckBox {
    Content = new TextBlock { Text = page == "about:blank" ? "Nova aba" : page, TextWrapping = TextWrapping.Wrap },
    IsChecked = IsRestorablePage(page), IsEnabled = IsRestorablePage(page), Tag = index,
    Foreground = Brush(UseLightTheme() ? "#222222" : "#F4F4F4"),
    Margin = new Thickness(3) }).ToArray();
   foreach (CheckBox choice in choices) list.Children.Add(choice);
   var window = new Window { Title = "Recuperar abas do Horizonte", Owner = this, Content = layout,
    ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
    Width = 560, Height = 410, MinWidth = 390, MinHeight = 270,
    Background = Brush(UseLightTheme() ? "#F3F3F3" : "#222222") };
   SettingButton(actions, "Recuperar selecionadas", () => window.DialogResult = true);
   SettingButton(actions, "Começar de novo", () => window.DialogResult = false);
   return window.ShowDialog() == true
    ? choices.Where(choice => choice.IsChecked == true).Select(choice => (int)choice.Tag).ToArray()
    : new int[0];
  }

  /// <summary>
  /// Views without a CoreWebView2 are skipped. The list is capped at 25 by dropping the oldest
  /// entry.
  /// </summary>
  void RememberClosedTab(WebView2 view)
  {
   if (view.CoreWebView2 == null) return;
   recentlyClosedTabs.Add(SessionAddress(view));
   if (recentlyClosedTabs.Count > 25) recentlyClosedTabs.RemoveAt(0);
  }
}
