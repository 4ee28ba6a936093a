/*
 * Builds the WPF side of a WebView2 browser window: it rebuilds the page's native right-click menu
 * as a styled WPF menu, caches favicons per workspace, applies normal or compact sizing to the
 * toolbar and tab headers, fills tab hover previews, and shows an error card over the page surface
 * for failed navigations. It also routes keyboard shortcuts and new-window requests into tab
 * operations. Per-tab failures live in navigationErrors and the one visible card in
 * navigationErrorCard, so SetNavigationError and RefreshNavigationError work as a pair. The
 * remaining members are small predicates, projections and event adapters for control lookup, visit
 * counting, settings and notices.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using Key = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using ProgressBar = System.Windows.Controls.ProgressBar;

internal sealed partial class Browser : Window
{
    // WebView2 exposes the browser's real right-click commands. The native browser
    // decides which commands exist and whether they are enabled for the element and
    // target, so the design below can change without changing that security boundary.
    private void ApplyMenuStyles(System.Windows.Controls.ItemsControl parent)
    {
        // Walks the tree recursively, so nested submenus get the same styles as top-level items;
        // items that are neither MenuItem nor Separator are left unstyled.
        foreach (var existing in parent.Items)
        {
            if (existing is System.Windows.Controls.MenuItem item)
            {
                // FindResource searches from the toolbar's resource scope outward and throws if
                // the key is missing rather than returning null.
                item.Style = (System.Windows.Style)browserToolbar.FindResource("HorizonteMenuItem");
                ApplyMenuStyles(item);
            }
            else if (existing is System.Windows.Controls.Separator separator)
                separator.Style = (System.Windows.Style)browserToolbar.FindResource("HorizonteMenuDivider");
        }
    }

    /// <summary>
    /// Replaces the WebView2 default menu with a WPF ContextMenu built from the same commands, so
    /// enabling and execution stay with the browser engine.
    /// </summary>
    private void ShowPageContextMenu(WebView2 page, CoreWebView2ContextMenuRequestedEventArgs request)
    {
        // Returning before Handled is set leaves WebView2 to show its own native menu, which
        // happens in high-contrast mode or when there are no commands.
        if (System.Windows.SystemParameters.HighContrast || request.MenuItems.Count == 0) return;
        var root = CreateContextMenu();
        root.PlacementTarget = page;
        // RelativePoint with the request's Location as offsets opens the menu at the click point,
        // measured from the page control's top-left corner.
        root.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
        root.HorizontalOffset = request.Location.X;
        root.VerticalOffset = request.Location.Y;
        string selectedName = null;
        // Clicking a leaf item stores its CommandId on the request; WebView2 runs that command
        // once the deferral is completed.
        AddPageMenuItems(root, request.MenuItems, item => { selectedName = item.Name; request.SelectedCommandId = item.CommandId; });
        // The deferral keeps the request open while the WPF menu is showing, and Handled
        // suppresses the native menu.
        var deferral = request.GetDeferral();
        request.Handled = true;
        // Completion is queued on the dispatcher so it runs after the current menu event finishes;
        // a deferral that can no longer be completed throws InvalidOperationException, which is
        // ignored.
        root.Closed += delegate { Dispatcher.BeginInvoke(new Action(() => { try { deferral.Complete(); } catch (InvalidOperationException) { } })); };
        // If the popup cannot open, Handled goes back to false and the deferral completes at once,
        // so WebView2 falls back to its native menu.
        try { root.IsOpen = true; } catch (InvalidOperationException) { request.Handled = false; deferral.Complete(); }
    }

    /// <summary>
    /// Converts the WebView2 command tree into WPF items, recursing into submenus and passing the
    /// same select callback down every level.
    /// </summary>
    private static void AddPageMenuItems(System.Windows.Controls.ItemsControl target, IEnumerable<CoreWebView2ContextMenuItem> commands, Action<CoreWebView2ContextMenuItem> select)
    {
        foreach (var command in commands)
        {
            if (command.Kind == CoreWebView2ContextMenuItemKind.Separator)
            {
                target.Items.Add(new System.Windows.Controls.Separator());
                continue;
            }
            var item = new System.Windows.Controls.MenuItem { Header = command.Label.Replace("_", "__").Replace("&", "_"), InputGestureText = command.ShortcutKeyDescription, IsEnabled = command.IsEnabled };
            // Both checkbox and radio commands become checkable items that show the engine's
            // current checked state; the actual effect still comes from the command WebView2 runs.
            item.IsCheckable = command.Kind == CoreWebView2ContextMenuItemKind.CheckBox || command.Kind == CoreWebView2ContextMenuItemKind.Radio;
            if (item.IsCheckable) item.IsChecked = command.IsChecked;
            var icon = command.Icon;
            // The icon stream is disposed after decoding, which works because ReadSmallImage loads
            // the whole image during EndInit. It is decoded 18 px wide but drawn at 15×15, and a
            // stream that fails to decode leaves the item without an icon.
            if (icon != null) using (icon) {
                try { item.Icon = new System.Windows.Controls.Image { Source = ReadSmallImage(icon, 18), Width = 15, Height = 15 }; }
                catch (IOException) { } catch (NotSupportedException) { }
            }
            // Submenu items get only children and no click handler; only leaf items report a
            // selection.
            if (command.Kind == CoreWebView2ContextMenuItemKind.Submenu) AddPageMenuItems(item, command.Children, select);
            else item.Click += (s, e) => select(command);
            target.Items.Add(item);
        }
    }

    /// <summary>
    /// Looks the icon up by the IdnHost of an http or https address; an unparseable address or a
    /// host with no cached entry gives null.
    /// </summary>
    private string WorkspaceIcon(string page) { Uri uri = ParseHttp(page); string icon; return uri != null && workspaceIcons.TryGetValue(uri.IdnHost, out icon) ? icon : null; }

    /// <summary>
    /// Skips the start workspace, then stores the page favicon as Base64 PNG text under
    /// WorkspaceIconKey of the page source, overwriting any earlier entry for that key.
    /// </summary>
    private async Task CacheWorkspaceIcon(CoreWebView2 core)
    {
        if (IsStartWorkspace(SelectedWorkspace())) return;
        // A missing favicon (null stream) or one larger than 1 MiB (1,048,576 bytes) is not
        // cached; the using block disposes the stream either way.
        using (var stream = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png))
        if (stream != null && stream.Length <= 1024 * 1024) workspaceIcons[WorkspaceIconKey(core.Source)] = Convert.ToBase64String(await ReadAllAsync(stream));
    }

    /// <summary>
    /// Setting only DecodePixelWidth scales the height to keep the aspect ratio, and OnLoad reads
    /// the whole stream during EndInit, so the caller may dispose the stream as soon as this
    /// returns.
    /// </summary>
    private static BitmapImage ReadSmallImage(Stream stream, int width)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = stream;
        image.EndInit();
        return image;
    }

    /// <summary>
    /// The CompactChrome preference defaults to off. Compact mode uses a 3 px vertical toolbar
    /// margin instead of 6, a 33 px address bar instead of 38, and 32 px buttons instead of 36,
    /// then resizes every tab header to match.
    /// </summary>
    private void ApplyBrowserDensity()
    {
        bool compact = preferences.Enabled("CompactChrome", false);
        browserToolbar.Margin = compact ? new Thickness(12, 3, 12, 3) : new Thickness(12, 6, 12, 6);
        address.Height = compact ? 33 : 38;
        foreach (var button in browserToolbar.Children.OfType<Button>()) button.Height = compact ? 32 : 36;
        // The shield, translation, tab search and downloads buttons live in addressActions.
        if (addressActions != null) foreach (var button in addressActions.Children.OfType<Button>()) button.Height = compact ? 32 : 36;
        // Only TabItem entries are resized, so any other items in the tab strip keep their size.
        foreach (var tab in tabs.Items.OfType<TabItem>()) ResizeTabHeader(tab);
    }

    private void ResizeTabHeader(TabItem tab)
    {
        bool compact = preferences.Enabled("CompactChrome", false);
        // Assumes the header layout: title at index 0, close at 1, sound at 3.
        StackPanel header = (StackPanel)tab.Header; Button close = (Button)header.Children[1], sound = (Button)header.Children[3];
        // The title gets the header width minus the close button, minus the sound button only
        // when visible, minus 3 px.
        header.Width = compact ? 118 : 152;
        // Heights change with density but the button widths are read as they stand. For example,
        // in compact mode with a 20-wide close button and a hidden sound button, the title gets
        // 118 − 20 − 3 = 95.
        close.Height = sound.Height = compact ? 20 : 24;
        ((TextBlock)header.Children[0]).Width = header.Width - close.Width - (sound.Visibility == Visibility.Visible ? sound.Width : 0d) - 3;
    }

    /// <summary>
    /// The tooltip is built once per tab, but its text is filled each time it opens, so it always
    /// shows the current page.
    /// </summary>
    private void AttachTabPreview(TabItem tab) {
        TextBlock title=new TextBlock{FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,MaxHeight=48}, domain=new TextBlock{Margin=new Thickness(0,3,0,0),TextTrimming=TextTrimming.CharacterEllipsis};
        var image=new Image{Width=250,MaxHeight=142,Stretch=Stretch.Uniform,Visibility=Visibility.Collapsed,Margin=new Thickness(0,8,0,0)};
        var panel=new StackPanel{Width=250}; panel.Children.Add(title); panel.Children.Add(domain); panel.Children.Add(image);
        title.Foreground = Brush("#F5F5F5"); domain.Foreground = Brush("#CCCCCC");
        var tip=new ToolTip{Content=panel,Background=Brush("#292929"),BorderBrush=Brush("#505050"),Padding=new Thickness(12)}; tab.ToolTip=tip;
        // The title prefers the document title and falls back to the header text; any source that
        // is not http or https shows "Página interna" instead of a domain.
        tab.ToolTipOpening += delegate { var view=(WebView2)tab.Content; title.Text = view.CoreWebView2!=null && !string.IsNullOrWhiteSpace(view.CoreWebView2.DocumentTitle)?view.CoreWebView2.DocumentTitle:((TextBlock)((StackPanel)tab.Header).Children[0]).Text; Uri uri=ParseHttp(view.Source==null?null:view.Source.ToString()); domain.Text=uri==null?"Página interna":Domain(uri); RefreshPreviewImage(tab); };
        // Clearing the image on close stops a stale preview from flashing the next time the
        // tooltip opens.
        tip.Closed += delegate { image.Source = null; image.Visibility = Visibility.Collapsed; };
    }

    /// <summary>
    /// A null error clears the tab's failure. Hidden, unlike Collapsed, keeps the WebView's layout
    /// slot while the error card covers it.
    /// </summary>
    private void SetNavigationError(TabItem tab, NavigationFailure error)
    {
        if (error == null) navigationErrors.Remove(tab);
        else navigationErrors[tab] = error;
        ((WebView2)tab.Content).Visibility = error == null ? Visibility.Visible : Visibility.Hidden;
        // The card belongs only to the selected tab, so background tabs just record the failure
        // until they are selected.
        if (tabs.SelectedItem == tab) RefreshNavigationError();
    }

    private void RefreshNavigationError()
    {
        // Any previous card is removed first, so at most one error card exists at a time.
        if (navigationErrorCard != null) (navigationErrorCard.Parent as Panel)?.Children.Remove(navigationErrorCard);
        navigationErrorCard = null;
        // Stops when no tab is selected, the selected tab has no failure, or the tab control's
        // template has not been applied yet.
        if (!(tabs.SelectedItem is TabItem tab) || !navigationErrors.TryGetValue(tab, out var failure) || tabs.Template == null) return;
        CoreWebView2WebErrorStatus status = failure.Status;
        // The card is placed in the BrowserPageSurface grid from the tab control's template; if
        // that part is missing, no card is shown.
        var host = tabs.Template.FindName("BrowserPageSurface", tabs) as Grid;
        if (host == null) return;
        // Five certificate statuses count as a certificate block and only Disconnected counts as
        // offline; every other status gets the generic message.
        bool cert=status==CoreWebView2WebErrorStatus.CertificateIsInvalid||status==CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect||status==CoreWebView2WebErrorStatus.CertificateExpired||status==CoreWebView2WebErrorStatus.ClientCertificateContainsErrors||status==CoreWebView2WebErrorStatus.CertificateRevoked, offline=status==CoreWebView2WebErrorStatus.Disconnected;
        var panel = new StackPanel { MaxWidth = 520, Margin = new Thickness(32), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Image { Source = WindowLogo, Width = 54, Height = 54, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
        panel.Children.Add(new TextBlock { Text = cert ? "Certificado bloqueado" : offline ? "Sem ligação à internet" : "Não foi possível abrir a página", FontSize = 25, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 8) });
        panel.Children.Add(new TextBlock { Text = failure.Site.IdnHost + "\n" + (cert ? "O Horizonte bloqueou a ligação porque o site apresentou um certificado inválido." : offline ? "Confirma a ligação à internet e tenta novamente." : "Confirma o endereço ou tenta carregar a página novamente."), TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(actions);
        SettingButton(actions, "Voltar", () => { if (ActiveCore != null && ActiveCore.CanGoBack) ActiveCore.GoBack(); });
        // The Back button is always the first child and starts disabled when the page has no
        // history.
        actions.Children[0].IsEnabled = ActiveCore.CanGoBack;
        // A certificate block gets no retry button; other failures retry by navigating to the
        // failed site's absolute URI.
        if (!cert) SettingButton(actions, "Tentar novamente", () => ActiveCore.Navigate(failure.Site.AbsoluteUri));
        navigationErrorCard = new Border { Child = panel };
        // Resource references update when the theme resources change, so an open card follows
        // theme switches.
        navigationErrorCard.SetResourceReference(Border.BackgroundProperty, "SettingsBackground");
        navigationErrorCard.SetResourceReference(TextElement.ForegroundProperty, "SettingsText");
        SetInternalPagePalette(navigationErrorCard);
        host.Children.Add(navigationErrorCard);
    }

    private void ActiveGoBack() => ActiveCore.GoBack();

    private void ActiveGoForward() => ActiveCore.GoForward();

    private void ActiveReload() => ActiveCore.Reload();

    /// <summary>
    /// Each chosen file becomes an absolute file URI. Tabs are opened one at a time, so they appear
    /// in the order the dialog returns the files.
    /// </summary>
    private async void OpenLocalFiles() { OpenFileDialog dialog = new OpenFileDialog { Filter = "Ficheiros HTML (*.html;*.htm)|*.html;*.htm", Multiselect = true }; if (dialog.ShowDialog(this) == true) foreach (string file in dialog.FileNames) await NewTab(new Uri(Path.GetFullPath(file)).AbsoluteUri, true); }

    private void MountControlsOnLoaded(object sender, RoutedEventArgs e)
    {
        MountWindowControls();
    }

    private void OnWindowStateChanged(object sender, EventArgs e) { UpdateMaximizeButton(); }

    /// <summary>
    /// SelectionChanged bubbles up from selectors inside tab content, so events whose source is not
    /// the tab control itself are ignored.
    /// </summary>
    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (e.OriginalSource != tabs) return;
        CloseTabSearch(false);
        profilePopup.IsOpen = false;
        translationPopup.IsOpen = false;
        UpdateGroupMemberVisibility();
        SyncPageFullScreen();
        if (shieldPopup != null) shieldPopup.IsOpen = false;
        if (tabs.SelectedItem is TabItem tab)
        {
            // A suspended page is resumed when its tab becomes selected, before the header and
            // toolbar are refreshed.
            if (ActiveCore != null && ActiveCore.IsSuspended) ActiveCore.Resume();
            RefreshTabHeader(tab);
        }
        RefreshNavigationError();
        RefreshToolbar(false);
    }
    /// <summary>
    /// F12 reloads through the DevTools protocol with ignoreCache, a hard reload. F11 first asks
    /// the page whether an element is fullscreen: if so, it leaves page fullscreen, otherwise it
    /// toggles window fullscreen. Escape, unless a page is full screen or the address bar has
    /// focus, closes tabs whose role starts with "tab:" and otherwise goes back. Ctrl+F prefers the
    /// page's own horizonte-find bar and falls back to
    /// execCommand('find').
    /// </summary>
    private async void OnBrowserKeyDown(object sender, KeyEventArgs e) { if (ActiveCore == null && e.Key != Key.F6 && e.Key != Key.W) return; if (e.Key == Key.F12) { await ActiveCore.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}"); e.Handled = true; } else if (e.Key == Key.F6) { address.Focus(); address.SelectAll(); e.Handled = true; } else if (e.Key == Key.F11) { await ActiveWebView().CoreWebView2.ExecuteScriptAsync("!!document.fullscreenElement").ContinueWith(delegate (Task<string> result) { bool pageFullScreen = false; bool.TryParse(result.Result, out pageFullScreen); Dispatcher.BeginInvoke(new Action(delegate { if (pageFullScreen) ActiveWebView().CoreWebView2.ExecuteScriptAsync("document.exitFullscreen && document.exitFullscreen()"); else _ = ToggleBrowserFullScreen(); })); }, TaskScheduler.FromCurrentSynchronizationContext()); e.Handled = true; } else if (e.KeyboardDevice.IsKeyDown(Key.W) && (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))) { CloseTab(); e.Handled = true; } else if (e.Key == Key.Escape && fullScreenPage == null && !address.IsKeyboardFocusWithin) { if (SourceOrEmpty(TabWeb(Selected()).CoreWebView2.Source!=null?TabWeb(Selected()).CoreWebView2.Source.ToString():null).StartsWith("tab:")) { CloseTab(); e.Handled = true; } else if (ActiveCore.CanGoBack) { ActiveCore.GoBack(); e.Handled = true; } } else if ((e.Key==Key.OemPlus || e.Key==Key.Add) && (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))) { ZoomActivePage(1.1); e.Handled = true; } else if ((e.Key==Key.OemMinus || e.Key==Key.Subtract) && (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))) { ZoomActivePage(1 / 1.1); e.Handled = true; } else if ((e.Key==Key.D0 || e.Key==Key.NumPad0) && (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))) { ZoomActivePage(ReadZoom() / 100d / TabWeb(Selected()).ZoomFactor); e.Handled = true; } else if (e.Key == Key.F && (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))) { await ActiveCore.ExecuteScriptAsync("(function(){var h=document.getElementById('horizonte-find');if(h){h.style.display='flex';h.querySelector('input').focus();}else document.execCommand('find');})()"); e.Handled = true; }}

    /// <summary>
    /// Every request is marked handled, so WebView2 never opens its own window; allowed targets are
    /// reopened as tabs in the source tab's group.
    /// </summary>
    private async void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        string page = e.Uri;
        // Non-empty targets outside http, https, about, data and file are dropped; setting Handled
        // without a new window means nothing opens.
        if (!string.IsNullOrEmpty(page) && !page.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !page.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !page.StartsWith("about:", StringComparison.OrdinalIgnoreCase) && !page.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !page.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { e.Handled = true; return; }
        // Popups not started by the user are blocked when BlockPopups is on (the default). The
        // status message shows only when the request came from the selected tab.
        if (!e.IsUserInitiated && preferences.Enabled("BlockPopups", true)) { e.Handled = true; if (TabForCore((CoreWebView2)sender) == tabs.SelectedItem) status.Text = "O Horizonte bloqueou uma janela pop-up automática."; return; }
        // An empty target, such as window.open with no address, opens about:blank in the source
        // tab's group.
        if (string.IsNullOrWhiteSpace(page))
        {
            var sourceTab = TabForCore((CoreWebView2)sender);
            e.Handled = true;
            await Dispatcher.BeginInvoke((Func<Task>)(async delegate {
                try { await NewTab("about:blank", true, TabGroupForTab(sourceTab), true); }
                catch (Exception error) { RecordCrash(error, "Abertura bloqueada de janela"); MessageBox.Show(this, "O Horizonte bloqueou a janela extra antes de a carregar.", "Janela bloqueada", MessageBoxButton.OK, MessageBoxImage.Warning); }
            }));
            return;
        }
        e.Handled = true;
        // The second NewTab argument is the inverse of BackgroundLinks (off by default), while the
        // blank-page path always passes true.
        await Dispatcher.BeginInvoke((Func<Task>)(async delegate { try { await NewTab(page, !preferences.Enabled("BackgroundLinks", false), TabGroupForTab(TabForCore((CoreWebView2)sender))); } catch (Exception ex) { RecordCrash(ex, "Abertura bloqueada de janela"); MessageBox.Show(this, "O Horizonte bloqueou a destino do popup antes de a carregar.", "Janela bloqueada", MessageBoxButton.OK, MessageBoxImage.Warning); } })); }

    private static bool HasStyle(System.Windows.Controls.MenuItem item) => item.Style != null;

    /// <summary>
    /// Compares by Id only, so any workspace object carrying the start Id counts as the start
    /// workspace.
    /// </summary>
    private bool IsStartWorkspace(Workspace space) => space.Id == workspaceOnStart;

    /// <summary>
    /// about:blank is never saved; every other page follows IsRestorablePage.
    /// </summary>
    private static bool IsSavablePage(string page) => page != "about:blank" && IsRestorablePage(page);

    /// <summary>
    /// The Uri constructor throws UriFormatException for keys that are not absolute URIs.
    /// </summary>
    private static string VisitHost(KeyValuePair<string, int> pair) => new Uri(pair.Key).Host;

    /// <summary>
    /// Sums as long so large counts cannot overflow; two entries of 2,000,000,000 total
    /// 4,000,000,000, which is beyond int.MaxValue.
    /// </summary>
    private static long GroupVisitTotal(IGrouping<string, KeyValuePair<string, int>> group) => group.Sum(pair => (long)pair.Value);

    /// <summary>
    /// Links to the group's most-visited URL; OrderByDescending is stable, so ties go to the
    /// earliest entry. Both the href and the text are HTML-encoded, which also escapes the single
    /// quote that closes the attribute.
    /// </summary>
    private static string GroupLink(IGrouping<string, KeyValuePair<string, int>> group) => "<a href='" + WebUtility.HtmlEncode(group.OrderByDescending(pair => pair.Value).First().Key) + "'>" + WebUtility.HtmlEncode(group.Key) + "</a>";

    private static long VisitCount(KeyValuePair<string, int> pair) => pair.Value;

    /// <summary>
    /// A factor within 0.001 of 1.1 counts as unchanged, so 1.1 is treated as the baseline zoom
    /// here.
    /// </summary>
    private static bool IsZoomChanged(WebView2 view) => Math.Abs(view.ZoomFactor - 1.1) > .001;

    /// <summary>
    /// Matches denied permissions whose origin contains example.test anywhere, including
    /// subdomains.
    /// </summary>
    private static bool IsDeniedTestPermission(CoreWebView2PermissionSetting entry) => entry.PermissionOrigin.Contains("example.test") && entry.PermissionState == CoreWebView2PermissionState.Deny;

    private static bool IsTestHistoryVisit(HistoryVisit visit) => visit.Url == "https://historico-teste.example/relatorio";

    private static bool CardIsVisible(Border card) => card.Visibility == Visibility.Visible;

    private static bool CardIsShown(Border card) => card.Visibility == Visibility.Visible;

    private static bool IsDeniedTestOrigin(CoreWebView2PermissionSetting entry) => entry.PermissionOrigin.Contains("example.test") && entry.PermissionState == CoreWebView2PermissionState.Deny;

    /// <summary>
    /// Kind labels come from two parallel arrays: the kind's index in SiteKinds selects the label
    /// from SiteKindLabels. Any state other than Allow, including the default state, is shown as
    /// "Bloquear".
    /// </summary>
    private sealed class PermissionRow { internal CoreWebView2PermissionSetting Setting; public override string ToString() { string kindLabel = SiteKindLabels[Array.IndexOf(SiteKinds, Setting.PermissionKind)]; return Setting.PermissionOrigin + " · " + kindLabel + " = " + (Setting.PermissionState == CoreWebView2PermissionState.Allow ? "Sempre permitir" : "Bloquear"); } }

    private sealed class SettingsSection { internal readonly string Title, Description; internal readonly Border Card; internal SettingsSection(string title, string description, Border card) { Title = title; Description = description; Card = card; } }

    private static StackPanel CardContent(Border card) => (StackPanel)card.Child;

    /// <summary>
    /// These lookups find settings controls by their exact accessible name or visible text, so
    /// changing a label string where the control is built breaks the match.
    /// </summary>
    private static bool IsThemeCombo(ComboBox combo) => AutomationProperties.GetName(combo) == "Tema";

    /// <summary>
    /// Equals on object returns false for content that is not a string, while the cast used by
    /// IsShortcutsToggle and IsCloseConfirmToggle throws InvalidCastException for it.
    /// </summary>
    private static bool IsCompactToggle(CheckBox toggle) => Equals(toggle.Content, "Usar barra e abas compactas");

    private static StackPanel CardPanel(Border card) => (StackPanel)card.Child;

    private static bool IsShortcutsToggle(CheckBox toggle) => (string)toggle.Content == "Mostrar atalhos na nova aba";

    private static bool IsCloseConfirmToggle(CheckBox toggle) => (string)toggle.Content == "Confirmar ao fechar uma janela com várias abas";

    private static bool IsToolbarOrderList(ListBox item) => AutomationProperties.GetName(item) == "Ordem dos botões da barra de endereço";

    private static bool IsMoveLeftButton(Button button) => AutomationProperties.GetName(button) == "Mover para a esquerda";

    private static bool IsButtonVisibilityToggle(Button button) => AutomationProperties.GetName(button) == "Ocultar ou mostrar botão";

    /// <summary>
    /// Forwards a page/protection pair from a dictionary to QueueYouTubeSetup.
    /// </summary>
    private Task QueueProtectionSetup(KeyValuePair<WebView2, ProtectionPage> item) => QueueYouTubeSetup(item.Key, item.Value);

    private static bool HasNoBlocks(ProtectionPage page) => page.Blocked == 0;

    private static bool SectionCardIsVisible(Border card) => card.Visibility == Visibility.Visible;

    private static StackPanel SectionCardContent(Border card) => (StackPanel)card.Child;

    private static bool IsSearchBoxButton(Button button) => AutomationProperties.GetName(button) == "Caixa de pesquisa";

    private static bool IsWallpaperColorCombo(ComboBox combo) => AutomationProperties.GetName(combo) == "Cor de fundo quando a imagem está desligada";

    private static string FieldName(TextBox field) => AutomationProperties.GetName(field);

    private static bool IsAddShortcutButton(Button button) => AutomationProperties.GetName(button) == "Adicionar atalho";

    /// <summary>
    /// Ordinal comparison makes this an exact, case-sensitive suffix match.
    /// </summary>
    private static bool EndsWithTestScreen(string line) => line.EndsWith("https://example.test/tela", System.StringComparison.Ordinal);

    private static string ToggleText(CheckBox toggle) => (string)toggle.Content;

    private static string SliderName(Slider field) => AutomationProperties.GetName(field);

    private static bool IsImageFitCombo(ComboBox combo) => AutomationProperties.GetName(combo) == "Enquadramento da imagem";

    private static bool IsEnableWallpapersButton(Button button) => AutomationProperties.GetName(button) == "Ativar paisagens do Horizonte";

    private static KeyValuePair<string, long> ToLongVisit(KeyValuePair<string, int> pair) => new KeyValuePair<string, long>(pair.Key, pair.Value);

    /// <summary>
    /// Letters, digits and '-' form host labels; everything else, such as '.' or ':', counts as a
    /// separator. char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static bool IsHostSeparator(char ch) => !char.IsLetterOrDigit(ch) && ch != '-';

    /// <summary>
    /// Keeps the visit count and replaces the key with its HttpsOrigin.
    /// </summary>
    private static KeyValuePair<string, int> ToHttpsOriginVisit(KeyValuePair<string, int> visit) => new KeyValuePair<string, int>(HttpsOrigin(visit.Key), visit.Value);

    private static bool HasVisitKey(KeyValuePair<string, int> visit) => visit.Key != null;

    private static string VisitKey(KeyValuePair<string, int> visit) => visit.Key;

    /// <summary>
    /// Adds up a group's visits as long, keeping the group key.
    /// </summary>
    private static KeyValuePair<string, long> SumVisits(IGrouping<string, KeyValuePair<string, int>> group) => new KeyValuePair<string, long>(group.Key, group.Sum(visit => (long)visit.Value));

    private static long VisitValue(KeyValuePair<string, int> visit) => visit.Value;

    /// <summary>
    /// Defaults are DuckDuckGo for Search, "q" for CustomParameter, and the DuckDuckGo home URL for
    /// any other key.
    /// </summary>
    private KeyValuePair<string, string> SearchSetting(string key) => new KeyValuePair<string, string>(key, preferences.Get(key, key == "Search" ? "DuckDuckGo" : key == "CustomParameter" ? "q" : "https://duckduckgo.com/"));

    private sealed partial class FavoriteEntry { public string Url { get; set; } public string Name { get; set; } public string Folder { get; set; } }

    private static bool IsPrivateWindowButton(Button item) => AutomationProperties.GetName(item) == "Nova janela privada";

    private static string ButtonTip(Button button) => (string)button.ToolTip;

    /// <summary>
    /// Case-sensitive: only an uppercase 'H' returns false.
    /// </summary>
    private static bool IsNotH(char character) => character != 'H';


    /// <summary>
    /// A null tab or a tab with no group gives null.
    /// </summary>
    private TabGroup TabGroupForTab(TabItem tab) => tab != null && tabGroups.TryGetValue(tab, out TabGroup group) ? group : null;

    private void FlushBlocksOnEvent(object sender, EventArgs e) { FlushProtectionBlocks(); }

    private void FlushBlocksOnClosing(object sender, System.ComponentModel.CancelEventArgs e) { FlushProtectionBlocks(); }

    private void StopProtectionStats(object sender, EventArgs e) { protectionStatsTimer.Stop(); }


    /// <summary>
    /// Places the notice 16 px in from the target's bottom-right corner, clamped to 0. For example,
    /// an 800×600 target and a 300×100 popup give (484, 484); a popup wider than the target sits at
    /// x = 0.
    /// </summary>
    private static CustomPopupPlacement[] PlaceNoticeBottomRight(Size popup, Size target, Point offset) => new[] { new CustomPopupPlacement(new Point(Math.Max(0, target.Width - popup.Width - 16), Math.Max(0, target.Height - popup.Height - 16)), PopupPrimaryAxis.Horizontal) };

    /// <summary>
    /// Keeps the notice open while keyboard focus is inside it.
    /// </summary>
    private void CloseNoticeUnlessFocused(object sender, EventArgs e) { if (!browserNotice.IsKeyboardFocusWithin) CloseBrowserNotice(); }

    private void CloseNoticeOnEvent(object sender, EventArgs e) { CloseBrowserNotice(); }

    private void CloseNoticeOnDeactivated(object sender, EventArgs e) { CloseBrowserNotice(); }
}
