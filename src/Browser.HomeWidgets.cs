/*
 * Restores saved tab groups, switches the window in and out of full screen for page requests or a
 * manual toggle, stores and shows browsing history, counts blocked requests in a profile file, and
 * builds the New Tab widget settings and HTML. Full-screen state lives in fullScreenPage,
 * manualFullScreen and the previous* fields. EnterPageFullScreen must capture those fields before
 * changing the window, and RestoreFromPageFullScreen reads them back. History shares historyVisits
 * with the refreshHistory delegate, which RecordHistoryVisit calls only after OpenHistory has
 * assigned it. Block counts move from pendingProtectionBlocks to the file through a debounce
 * timer, and widget saves re-run refreshWidgetSettings and RefreshHomePages.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

internal sealed partial class Browser : Window
{
    /// <summary>
    /// Members runs parallel to the restored tabs: Members[i] is an index into Groups for
    /// restored[i]. The loop stops at the shorter array. Example: three tabs, Members [0, -1, 5]
    /// and two groups; tab 0 gets Groups[0] if that group is valid, while tab 1 (negative index)
    /// and tab 2 (5 is past the end) are skipped.
    /// </summary>
    private void RestoreTabGroups(TabItem[] restored, string json = null)
    {
        // Uses the explicit json argument when one is given, otherwise the stored "SessionGroups"
        // preference; empty input returns without touching tabGroups.
        json = json ?? preferences.Get("SessionGroups", "");
        if (String.IsNullOrEmpty(json)) return;
        GroupSnapshot saved;
        try { saved = FilterProcess.Serializer().Deserialize<GroupSnapshot>(json); }
        catch (ArgumentException) { return; }
        catch (InvalidOperationException) { return; }
        // Malformed JSON is caught above, and a snapshot missing either array is ignored, so
        // existing groups stay as they are.
        if (saved == null || saved.Groups == null || saved.Members == null) return;
        for (int i = 0; i < restored.Length && i < saved.Members.Length; i++) {
            int index = saved.Members[i];
            if (restored[i] == null || index < 0 || index >= saved.Groups.Length) continue;
            TabGroup group = saved.Groups[index];
            // Groups with a blank name or a Color outside GroupColors are dropped, so any later
            // lookup of GroupColors by Color stays in range.
            if (group != null && !String.IsNullOrWhiteSpace(group.Name) && group.Color >= 0 && group.Color < GroupColors.Length)
                tabGroups[restored[i]] = group;
        }
        RefreshTabGroups();
    }

    /// <summary>
    /// Brings the window in line with the active page's full-screen state, except while the user's
    /// manual full screen is on. Example: a video on tab A is full screen and the user switches to
    /// tab B; A is no longer active, so the window is restored, and B has no full-screen element,
    /// so the method stops there.
    /// </summary>
    private void SyncPageFullScreen()
    {
        if (manualFullScreen) return;
        CoreWebView2 active = ActiveCore;
        if (fullScreenPage != null && (fullScreenPage != active || !fullScreenPage.ContainsFullScreenElement))
            RestoreFromPageFullScreen();
        if (fullScreenPage != null || active == null || !active.ContainsFullScreenElement) return;
        EnterPageFullScreen(active);
    }

    /// <summary>
    /// Records placement, chrome, window style and resize mode before changing anything, because
    /// RestoreFromPageFullScreen puts back exactly these values. With no window handle, or if
    /// GetWindowPlacement fails, the method returns before any state is changed.
    /// </summary>
    private void EnterPageFullScreen(CoreWebView2 page)
    {
        IntPtr window = new WindowInteropHelper(this).Handle;
        // Length is set to the struct size before the call, as the Win32 placement API expects.
        WindowPlacement placement = new WindowPlacement { Length = Marshal.SizeOf(typeof(WindowPlacement)) };
        if (window == IntPtr.Zero || !GetWindowPlacement(window, ref placement)) return;
        // Uses the bounds of the monitor that holds the window, in screen pixels, and passes them
        // unchanged to SetWindowPos below.
        System.Drawing.Rectangle monitor = System.Windows.Forms.Screen.FromHandle(window).Bounds;
        previousPlacement = placement;
        previousChrome = WindowChrome.GetWindowChrome(this);
        previousWindowStyle = WindowStyle;
        previousResizeMode = ResizeMode;
        fullScreenPage = page;
        // Suggestions, tab search and every popup are closed so that none of them stays open over
        // the full-screen page.
        CloseAddressSuggestions();
        CloseTabSearch(false);
        profilePopup.IsOpen = false;
        downloadsPopup.IsOpen = false;
        translationPopup.IsOpen = false;
        groupEditor.IsOpen = false;
        if (shieldPopup != null) shieldPopup.IsOpen = false;
        SetFullScreenChrome(Visibility.Collapsed);
        // Moves out of a maximized or minimized state before the frame is removed and the window
        // is resized. The placement saved above still holds the earlier state for the restore.
        WindowState = WindowState.Normal;
        WindowChrome.SetWindowChrome(this, null);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // fullScreenPage is already set at this point, so if SetWindowPos fails,
        // RestoreFromPageFullScreen does not bail out and undoes the partial change.
        if (!SetWindowPos(window, IntPtr.Zero, monitor.X, monitor.Y, monitor.Width, monitor.Height, 0x0014))
            RestoreFromPageFullScreen();
    }

    /// <summary>
    /// Does nothing unless a full screen is active. It also clears manualFullScreen, so it ends
    /// both page-requested and manual full screen. Style and chrome are put back before
    /// SetWindowPlacement, so the saved placement is applied to the framed window.
    /// </summary>
    private void RestoreFromPageFullScreen()
    {
        if (fullScreenPage == null) return;
        fullScreenPage = null;
        manualFullScreen = false;
        WindowStyle = previousWindowStyle;
        ResizeMode = previousResizeMode;
        WindowChrome.SetWindowChrome(this, previousChrome);
        SetWindowPlacement(new WindowInteropHelper(this).Handle, ref previousPlacement);
        SetFullScreenChrome(Visibility.Visible);
    }

    private void SetFullScreenChrome(Visibility visibility)
    {
        // Parts are looked up by name in the tabs control template; a part the template lacks
        // comes back null and is skipped.
        foreach (string name in new[] { "BrowserTabsBar", "BrowserAddressBar" }) {
            FrameworkElement element = (FrameworkElement)tabs.Template.FindName(name, tabs);
            if (element != null) element.Visibility = visibility;
        }
        // On restore the local value is cleared rather than set to Visible, so the status bar's
        // visibility goes back to whatever style or binding controls it.
        if (visibility == Visibility.Visible) status.ClearValue(UIElement.VisibilityProperty);
        else status.Visibility = visibility;
    }

    /// <summary>
    /// Handles three cases. A page-requested full screen is exited through ExitPageFullScreen. With
    /// no manual full screen, the page is first asked to leave its own full screen, then the window
    /// goes full screen with manualFullScreen set. A manual full screen is restored.
    /// </summary>
    private async Task ToggleBrowserFullScreen()
    {
        if (fullScreenPage != null && !manualFullScreen) {
            await ExitPageFullScreen();
            return;
        }
        if (!manualFullScreen && ActiveCore != null && ActiveCore.ContainsFullScreenElement) {
            await ActiveCore.ExecuteScriptAsync("document.exitFullscreen()");
            // The pause gives the page time to leave full screen before ContainsFullScreenElement
            // is read again. If the page still reports an element after the pause, the next branch
            // returns without entering.
            await Task.Delay(100);
        }
        if (!manualFullScreen) {
            CoreWebView2 active = ActiveCore;
            if (active == null || active.ContainsFullScreenElement) return;
            EnterPageFullScreen(active);
            if (fullScreenPage == null) return;
            // manualFullScreen is set only if EnterPageFullScreen succeeded, which it shows by
            // leaving fullScreenPage non-null.
            manualFullScreen = true;
            return;
        }
        RestoreFromPageFullScreen();
    }

    /// <summary>
    /// Asks the page itself whether an element is full screen, but only when there is something to
    /// reconcile: a window already in full screen, or a page that reports a full-screen element.
    /// </summary>
    private async Task CheckPageFullScreen()
    {
        if (manualFullScreen) return;
        CoreWebView2 page = ActiveCore;
        if (page == null || (fullScreenPage == null && !page.ContainsFullScreenElement)) return;
        string script = @"(function(){try{return document.fullscreenElement!==null;}catch(error){return false;}})()";
        try {
            string result = await page.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the result as JSON text, so a true result arrives as the
            // string "true".
            bool active = result.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
            if (active) {
                if (fullScreenPage == null) EnterPageFullScreen(page);
            } else if (fullScreenPage == page) RestoreFromPageFullScreen();
        }
        catch (COMException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Appends stored visits to historyVisits without clearing it first. Entries that are null or
    /// whose Url fails ParseHttp are dropped, and at most 500 are kept. Malformed JSON leaves the
    /// list as it was.
    /// </summary>
    private void LoadHistory()
    {
        try {
            string json = preferences.Get("HistoryVisits", "");
            if (json.Length == 0) return;
            HistoryVisit[] storedVisits = FilterProcess.Serializer().Deserialize<HistoryVisit[]>(json);
            if (storedVisits != null) historyVisits.AddRange(storedVisits.Where(item => item != null && ParseHttp(item.Url) != null).Take(500));
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Newest visit goes first. A blank title falls back to the URL's host, which needs an absolute
    /// URL because the Uri constructor throws otherwise. Long titles are cut to 240 characters.
    /// </summary>
    private void RecordHistoryVisit(string url, string title)
    {
        historyVisits.Insert(0, new HistoryVisit {
            Url = url,
            Title = String.IsNullOrWhiteSpace(title) ? new Uri(url).Host : title.Substring(0, Math.Min(title.Length, 240)),
            At = DateTime.UtcNow
        });
        // Drops one oldest entry per insert, which keeps the list at 500 as long as it held no
        // more than 500 before.
        if (historyVisits.Count > 500) historyVisits.RemoveAt(historyVisits.Count - 1);
        if (refreshHistory != null) refreshHistory();
    }

    /// <summary>
    /// Only one history tab exists; a second call just selects it. The method builds the page from
    /// a XAML resource, wires its controls, and assigns refreshHistory, the same delegate
    /// RecordHistoryVisit calls so the open tab updates as pages are visited.
    /// </summary>
    private void OpenHistory()
    {
        if (historyTab != null) { tabs.SelectedItem = historyTab; return; }
        FrameworkElement body = (FrameworkElement)XamlReader.Parse(ReadResource("Historico.xaml"));
        SetInternalPagePalette(body);
        TextBox query = (TextBox)body.FindName("HistoryQuery");
        TextBlock hint = (TextBlock)body.FindName("HistoryHint");
        Button clear = (Button)body.FindName("HistoryClear");
        TextBlock count = (TextBlock)body.FindName("HistoryCount");
        Border empty = (Border)body.FindName("HistoryEmpty");
        TextBlock message = (TextBlock)body.FindName("HistoryMessage");
        ListBox list = (ListBox)body.FindName("HistoryList");
        Button openSelection = (Button)body.FindName("HistoryOpen");
        Button removeSelection = (Button)body.FindName("HistoryRemove");
        Button removeSite = (Button)body.FindName("HistoryRemoveSite");
        clear.Click += delegate {
            // The confirmation defaults to No, so pressing Enter does not clear the history.
            if (MessageBox.Show("Queres limpar o histórico de visitas?", "Limpar histórico", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            historyVisits.Clear();
            SaveVisits();
            refreshHistory();
            Feedback("Histórico limpo.");
        };
        Action open = delegate {
            if (list.SelectedItem is HistoryVisit visit) OpenInNewTab(visit.Url);
        };
        openSelection.Click += delegate { open(); };
        // Site removal passes the trimmed search text, as typed, to RemoveHistorySite. A single
        // removal deletes every entry with the same URL (case-insensitive) and the exact same
        // timestamp, and reports it as one removal.
        Action<bool> remove = delegate(bool entireSite) {
            if (list.SelectedItem is not HistoryVisit selected) return;
            string host = String.IsNullOrWhiteSpace(query.Text) ? "" : query.Text.Trim();
            // The position is kept so that, after the refresh, the selection stays near the same
            // place. Example: removing the last of four items gives index 3; the list now has
            // three items, so index 2 is selected.
            int itemIndex = Math.Max(0, list.Items.IndexOf(selected));
            int removed = entireSite
                ? RemoveHistorySite(host)
                : historyVisits.RemoveAll(item => String.Equals(item.Url, selected.Url, StringComparison.OrdinalIgnoreCase) && item.At == selected.At) > 0 ? 1 : 0;
            if (removed <= 0) return;
            SaveVisits();
            refreshHistory();
            if (list.Items.Count > 0) list.SelectedIndex = Math.Min(itemIndex, list.Items.Count - 1);
            Feedback(removed == 1 ? "Visita removida." : removed + " visitas removidas.");
        };
        removeSelection.Click += delegate { remove(false); };
        removeSite.Click += delegate { remove(true); };
        Action updateActions = delegate {
            bool visitSelected = list.SelectedItem is HistoryVisit;
            openSelection.IsEnabled = visitSelected;
            removeSelection.IsEnabled = visitSelected;
            // Site removal needs search text to act on, so its button stays disabled while the
            // query is blank.
            removeSite.IsEnabled = visitSelected && !String.IsNullOrWhiteSpace(query.Text);
        };
        list.SelectionChanged += delegate { updateActions(); };
        refreshHistory = delegate {
            string needle = query.Text.Trim().ToLowerInvariant();
            string site = needle.StartsWith("site:", StringComparison.Ordinal) ? needle.Substring(5).Trim() : null;
            var filtered = historyVisits.Where(item => site != null
                ? String.Equals(new Uri(item.Url).Host, site, StringComparison.OrdinalIgnoreCase)
                : MatchesSetting(item.Title + " " + item.Url, needle)).ToList();
            list.ItemsSource = new System.Windows.Data.ListCollectionView(filtered) { GroupDescriptions = { new System.Windows.Data.PropertyGroupDescription("DayLabel") } };
            hint.Visibility = historyVisits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            clear.IsEnabled = historyVisits.Count > 0;
            count.Text = filtered.Count == 1 ? "1 visita" : filtered.Count + " visitas";
            empty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            hint.Text = site == null ? "Podes procurar no histórico ou escrever «site:exemplo.com» para remover um site inteiro." : "Modo «site:». Escreve o nome do site para remover apenas as visitas desse sítio.";
            empty.Child = new TextBlock{Text = historyVisits.Count == 0 ? "O histórico está vazio." : "Nada encontrado.", TextWrapping = TextWrapping.Wrap};
            // The count message appears only when more than one visit is selected.
            message.Text = list.SelectedItems.Count > 1 ? list.SelectedItems.Count + " visitas selecionadas." : "";
            updateActions();
        };
        query.TextChanged += delegate { refreshHistory(); };
        // Down arrow in the search box moves the selection and focus to the first result, so the
        // keyboard can reach the list without the mouse.
        query.PreviewKeyDown += (sender, e) => { if (e.Key == Key.Down && list.Items.Count > 0) { list.SelectedIndex = 0; list.Focus(); e.Handled = true; } };
        list.MouseDoubleClick += delegate { open(); };
        list.PreviewKeyDown += (sender, e) => {
            if (e.Key == Key.Enter) open();
            else if (e.Key == Key.Delete) remove(false);
        };
        // The tab is added and selected before the first refresh, then the search box receives
        // focus.
        historyTab = AddTab("Histórico", body);
        tabs.SelectedItem = historyTab;
        refreshHistory();
        query.Focus();
    }
    private string ProtectionStatsPath { get { return Path.Combine(browserProfile.Folder, "estatisticas-protecao.txt"); } }
    /// <summary>
    /// NumberStyles.None accepts plain digits only: no sign, spaces or separators. Unparsable text
    /// reads as 0, and so does a missing file or folder. Other I/O errors reach the caller, and
    /// both callers catch them.
    /// </summary>
    private long ReadProtectionBlocks()
    {
        try { long value; return Int64.TryParse(File.ReadAllText(ProtectionStatsPath), NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : 0; }
        catch (FileNotFoundException) { return 0; }
        catch (DirectoryNotFoundException) { return 0; }
    }
    /// <summary>
    /// Adds one pending block, stopping at Int64.MaxValue so the count cannot overflow. In a
    /// private window the count stays in memory and is never written.
    /// </summary>
    private void CountProtectionBlock()
    {
        if (pendingProtectionBlocks < Int64.MaxValue) pendingProtectionBlocks++;
        if (privateWindow) return;
        // The timer and its Closing and Closed handlers are created once, on the first block.
        // Starting the timer only when it is stopped batches writes into at most one flush every
        // two seconds.
        if (protectionStatsTimer == null) {
            protectionStatsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            protectionStatsTimer.Tick += delegate { FlushProtectionBlocks(); };
            Closing += delegate { FlushProtectionBlocks(); };
            Closed += delegate { protectionStatsTimer.Stop(); };
        }
        if (!protectionStatsTimer.IsEnabled) protectionStatsTimer.Start();
    }
    private void FlushProtectionBlocks()
    {
        // Once nothing is pending the timer stops, so it runs only while there are blocks left to
        // write.
        if (pendingProtectionBlocks == 0) { protectionStatsTimer.Stop(); return; }
        string temporaryPath = null;
        try {
            string statsPath = ProtectionStatsPath;
            Directory.CreateDirectory(browserProfile.Folder);
            // The exclusive lock file serializes writers that share the profile. If another writer
            // holds it, opening throws an IOException, which is caught below; the pending count is
            // kept and the timer keeps running, so the next tick tries again.
            using (new FileStream(statsPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                // The sum is done in decimal and capped, so it cannot overflow. Example: a file
                // holding Int64.MaxValue - 5 plus 10 pending gives Int64.MaxValue.
                long total = (long)Math.Min(new decimal(Int64.MaxValue), (decimal)ReadProtectionBlocks() + pendingProtectionBlocks);
                // The total goes to a uniquely named temporary file, which then replaces or
                // becomes the stats file, so a reader never sees a half-written number.
                temporaryPath = statsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporaryPath, total.ToString(CultureInfo.InvariantCulture));
                if (File.Exists(statsPath)) File.Replace(temporaryPath, statsPath, null);
                else File.Move(temporaryPath, statsPath);
                // Clearing the path tells the finally block the file was moved; on any earlier
                // failure the finally block deletes the leftover temporary file.
                temporaryPath = null;
                savedProtectionBlocks = total; pendingProtectionBlocks = 0;
            }
            protectionStatsTimer.Stop();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { if (temporaryPath != null) { try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
    }
    /// <summary>
    /// A private window reports only its in-memory count. Otherwise the file is reread to pick up
    /// other writers; if the read fails, the last saved value is used. Pending blocks are added,
    /// and they are not counted twice because a flush updates the saved value and zeroes the
    /// pending count together.
    /// </summary>
    private long ProtectionBlockTotal()
    {
        if (privateWindow) return pendingProtectionBlocks;
        try { savedProtectionBlocks = ReadProtectionBlocks(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return (long)Math.Min(new decimal(Int64.MaxValue), (decimal)savedProtectionBlocks + pendingProtectionBlocks);
    }
    /// <summary>
    /// Estimates assume 50 kB and 0.1 s per blocked request, shown in MB and minutes with pt-PT
    /// number formatting. Example: 1,200 blocks give 1200 × 50 / 1000 = 60.0 MB and 1200 × 0.1 / 60
    /// = 2.0 min.
    /// </summary>
    private void RenderProtectionStats(StringBuilder cards)
    {
        long blocked = ProtectionBlockTotal(); CultureInfo culture = CultureInfo.GetCultureInfo("pt-PT");
        cards.Append("<section class='widget-card widget-wide stats-widget' data-widget='stats' aria-label='Estatísticas de proteção'><h2>Estatísticas de proteção</h2><dl class='stats-metrics'>")
             .Append("<div><dt>Pedidos bloqueados</dt><dd class='stats-blocked'>").Append(blocked.ToString("N0", culture)).Append("</dd></div>")
             .Append("<div><dt>Dados poupados (estimativa)</dt><dd>").Append((blocked * 50m / 1000).ToString("N1", culture)).Append(" <small>MB</small></dd></div>")
             .Append("<div><dt>Tempo poupado (estimativa)</dt><dd>").Append((blocked * 0.1m / 60).ToString("N1", culture)).Append(" <small>min</small></dd></div></dl><details><summary>Como são calculadas as estatísticas?</summary><p>")
             .Append(privateWindow ? "Totais desta janela privada. " : "Totais locais deste perfil desde a ativação do contador. ")
             .Append("Cada pedido bloqueado conta uma vez. As estimativas usam 50 kB e 0,1 s por pedido e não medem o tamanho real nem o tempo de carregamento.</p></details></section>");
    }
    private bool SaveWidgetOrder(string[] order)
    {
        // Rejects orders longer than WidgetTypes, orders with duplicates and orders with unknown
        // ids, returning false with nothing saved. An empty array is valid and hides every widget.
        if (order.Length > WidgetTypes.Length || order.Distinct().Count() != order.Length || order.Any(widget => !WidgetTypes.Contains(widget))) return false;
        try {
            // Both keys are written in one SetMany call. The separate "shortcuts" flag follows
            // whether shortcuts is in the order.
            preferences.SetMany(new[] { new KeyValuePair<string, string>("HomeWidgets", String.Join("\n", order)), new KeyValuePair<string, string>("shortcuts", order.Contains("shortcuts").ToString()) });
            if (refreshWidgetSettings != null) refreshWidgetSettings();
            RefreshHomePages();
            Feedback("Widgets guardados.");
            return true;
        }
        catch (IOException) { Feedback("Não foi possível guardar os widgets."); }
        catch (UnauthorizedAccessException) { Feedback("Sem acesso às preferências."); }
        return false;
    }
    private void BuildHomeWidgetSettings(Panel panel)
    {
        SettingsHeading(panel, "Widgets da Nova aba");
        Label(panel, "Escolhe os cartões que queres ver e muda a ordem em que aparecem.");
        // Every id in WidgetTypes needs an entry here, because names[id] throws for a missing key.
        var names = new Dictionary<string, string> { { "clock", "Relógio" }, { "shortcuts", "Atalhos" }, { "tasks", "Tarefas" }, { "weather", "Meteorologia" }, { "notes", "Notas" }, { "calendar", "Calendário" }, { "gaming", "Gaming" }, { "stats", "Estatísticas" } };
        var toggles = new Dictionary<string, CheckBox>();
        ListBox list = new ListBox { MinHeight = 32, MaxHeight = 135 };
        AutomationProperties.SetName(list, "Ordem dos widgets da Nova aba");
        foreach (string id in WidgetTypes) {
            CheckBox toggle = new CheckBox { Content = id == "shortcuts" ? "Mostrar atalhos na nova aba" : "Mostrar widget de " + names[id], Margin = new Thickness(0, 3, 0, 3) };
            toggle.SetResourceReference(FrameworkElement.StyleProperty, "PreferenceToggle");
            AutomationProperties.SetHelpText(toggle, "widget cartões Nova aba");
            toggles.Add(id, toggle); panel.Children.Add(toggle);
            // Removes the widget from the current order and, if it is now checked, appends it, so
            // a newly shown widget goes last. Example: order clock,tasks; checking notes saves
            // clock,tasks,notes.
            toggle.Click += delegate { string[] current = HomeWidgetOrder().Where(value => value != id).ToArray(); SaveWidgetOrder(toggle.IsChecked == true ? current.Concat(new[] { id }).ToArray() : current); };
        }
        ComboBox clockStyle = Choice(panel, "Estilo do relógio", WidgetClockStyles, WidgetClockStyle());
        SelectOption(clockStyle, "WidgetClockStyle", WidgetClockStyles[0], RefreshHomePages);
        Label(panel, "Ordem dos widgets visíveis");
        panel.Children.Add(list);
        WrapPanel actions = new WrapPanel(); panel.Children.Add(actions);
        // Moves the selected item up (-1) or down (+1), and does nothing at either end. It then
        // saves only the checked items, in list order.
        Action<int> move = delegate(int direction) {
            if (list.SelectedItem is not ListBoxItem selected) return;
            string id = selected.Tag as string;
            int index = direction < 0 ? list.SelectedIndex - 1 : list.SelectedIndex + 1;
            if (index < 0 || index >= list.Items.Count) return;
            list.Items.Remove(selected); list.Items.Insert(index, selected); list.SelectedItem = selected;
            SaveWidgetOrder(list.Items.OfType<ListBoxItem>().Where(item => ((Panel)item.Content).Children.OfType<CheckBox>().First().IsChecked == true).Select(item => item.Tag as string).ToArray());
            // The save rebuilds the list, which discards the item just moved, so focus goes to
            // that widget's checkbox in the toggle column instead.
            toggles[id].Focus();
        };
        SettingButton(actions, "Subir widget", delegate { move(-1); });
        SettingButton(actions, "Descer widget", delegate { move(1); });
        SettingButton(actions, "Abrir Nova aba", async delegate { await OpenTab(null, true, false); });
        // Rebuilds the order list and syncs the top checkboxes from the saved order.
        // SaveWidgetOrder calls this delegate after every save.
        refreshWidgetSettings = delegate {
            list.Items.Clear(); string[] order = HomeWidgetOrder();
            foreach (KeyValuePair<string, CheckBox> item in toggles) item.Value.IsChecked = order.Contains(item.Key);
            // Visible widgets first, in their saved order, then the hidden ones.
            foreach (string widget in order.Concat(WidgetTypes.Where(value => !order.Contains(value)))) {
                // The widget id is stored in the Tag of both the checkbox and the list item; saves
                // read it from the list item.
                CheckBox toggle = new CheckBox { Content = names[widget], IsChecked = order.Contains(widget) }; toggle.SetResourceReference(FrameworkElement.StyleProperty, "PreferenceToggle"); toggle.Tag = widget;
                // Unchecking an item here removes it from the saved order; rechecking keeps it at
                // its current position in the list.
                toggle.Click += delegate { SaveWidgetOrder(list.Items.OfType<ListBoxItem>().Where(item => ((Panel)item.Content).Children.OfType<CheckBox>().First().IsChecked == true).Select(item => item.Tag as string).ToArray()); };
                StackPanel wrapper = new StackPanel { Orientation = Orientation.Horizontal, Tag = widget }; wrapper.Children.Add(toggle);
                TextBlock drag = new TextBlock { Text = IconGlyph(59201) }; drag.SetResourceReference(FrameworkElement.StyleProperty, "IconText"); wrapper.Children.Add(drag);
                list.Items.Add(new ListBoxItem { Content = wrapper, Tag = widget });
                // These handlers are attached after IsChecked is set in the initializer, so they
                // run only on later clicks. Unchecking adds an "Oculto" label; checking removes
                // the first text block that is not the drag glyph.
                toggle.Unchecked += delegate { TextBlock hidden = new TextBlock { Text = "Oculto", Margin = new Thickness(8, 0, 0, 0) }; hidden.SetResourceReference(TextBlock.ForegroundProperty, "SettingsMuted"); wrapper.Children.Add(hidden); };
                toggle.Checked += delegate { TextBlock hidden = wrapper.Children.OfType<TextBlock>().FirstOrDefault(item => item != drag); if (hidden != null) wrapper.Children.Remove(hidden); wrapper.Background = Brushes.Transparent; };
            }
        };
        refreshWidgetSettings();
    }
    private string WidgetClockStyle()
    { string value = preferences.Get("WidgetClockStyle", "Digital"); return WidgetClockStyles.Contains(value) ? value : WidgetClockStyles[0]; }
    /// <summary>
    /// Parses "id,x,y,z" entries separated by semicolons. x and y must be 0 to 100, z must be 18 to
    /// 96, and the id must be a known widget; other entries are skipped, and a later valid entry
    /// overwrites an earlier one. Example: "clock,10,20,30;clock,5,5,10" keeps "10,20,30", because
    /// the second z is out of range.
    /// </summary>
    private Dictionary<string, string> WidgetPositions(string value)
    {
        var positions = new Dictionary<string, string>(); foreach (string entry in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) { string[] fields = entry.Split(','); int x, y, z; if (fields.Length != 4 || !WidgetTypes.Contains(fields[0]) || !Int32.TryParse(fields[1], out x) || x < 0 || x > 100 || !Int32.TryParse(fields[2], out y) || y < 0 || y > 100 || !Int32.TryParse(fields[3], out z) || z < 18 || z > 96) continue; positions[fields[0]] = x + "," + y + "," + z; }
        return positions;
    }
    /// <summary>
    /// Adds a pending update to the caller's batch instead of saving directly. A reset stores an
    /// empty value. A draft that is empty or longer than 420 characters adds nothing.
    /// </summary>
    private void SaveWidgetPositions(string draft, bool reset, List<KeyValuePair<string, string>> updates)
    {
        if (reset) updates.Add(new KeyValuePair<string, string>("HomeWidgetPositions", ""));
        else {
            if (String.IsNullOrEmpty(draft) || draft.Length > 420) return;
            var positions = WidgetPositions(preferences.Get("HomeWidgetPositions", "")); string[] visible = HomeWidgetOrder();
            // An "id,grid" entry removes the stored free position of a visible widget. Such
            // entries have two fields, so the WidgetPositions parse below skips them. Example:
            // stored clock,1,2,30 with draft "clock,grid;tasks,50,50,40" gives "tasks,50,50,40".
            foreach (string layout in draft.Split(';').Where(item => item.EndsWith(",grid", StringComparison.Ordinal))) { string id = layout.Substring(0, layout.Length - 5); if (visible.Contains(id)) positions.Remove(id); }
            // Only visible widgets take new positions; stored positions of hidden widgets are
            // kept.
            foreach (var item in WidgetPositions(draft)) if (visible.Contains(item.Key)) positions[item.Key] = item.Value;
            updates.Add(new KeyValuePair<string, string>("HomeWidgetPositions", String.Join(";", positions.Select(item => item.Key + "," + item.Value).ToArray())));
        }
    }
    private void RenderClockWidget(StringBuilder cards)
    {
        // Maps the clock style to the data-clock mode; any style other than the two named ones
        // renders as digital.
        string style = WidgetClockStyle(), mode = style == "Analógico" ? "analog" : style == "Minimalista" ? "minimal" : "digital";
        cards.Append("<section class='widget-card' data-widget='clock' data-clock='").Append(mode).Append("' aria-label='Relógio'><div class='clock-dial' aria-hidden='true'>");
        // Draws twelve dial marks at 30-degree steps, from 0 to 330 degrees; the hand and time
        // elements are left empty.
        for (int i = 0; i < 12; i++) cards.Append("<i style='transform:rotate(").Append(i * 30).Append("deg)'></i>");
        cards.Append("<b id='clock-hours'></b><b id='clock-minutes'></b><b id='clock-seconds'></b></div><time id='widget-time'></time><div id='widget-date'></div></section>");
    }
    /// <summary>
    /// The saved note is HTML-encoded into the textarea. The form targets a host under .invalid, a
    /// reserved top-level domain that does not resolve in DNS.
    /// </summary>
    private void RenderNotesWidget(StringBuilder cards)
    { cards.Append("<section class='widget-card' data-widget='notes'><h2>Notas</h2><form class='widget-note-form' action='https://horizonte.invalid/widgets/notes' method='get'><textarea name='note' aria-label='Nota pessoal' rows='4' maxlength='320' placeholder='Escreve uma nota…'>").Append(WebUtility.HtmlEncode(preferences.Get("HomeWidgetNote", ""))).Append("</textarea><button type='submit'>Guardar nota</button></form></section>"); }
    /// <summary>
    /// Keeps at most 30 tasks that are non-null, have an Id and have non-blank text. Malformed JSON
    /// gives an empty list.
    /// </summary>
    private List<HomeTask> HomeTasks() { try { string value = preferences.Get("HomeTasks", ""); return value.Length == 0 ? new List<HomeTask>() : (FilterProcess.Serializer().Deserialize<HomeTask[]>(value) ?? new HomeTask[0]).Where(item => item != null && item.Id != null && !String.IsNullOrWhiteSpace(item.Text)).Take(30).ToList(); } catch (ArgumentException) { return new List<HomeTask>(); } catch (InvalidOperationException) { return new List<HomeTask>(); } }
    private string RenderHomeWidgets(string html)
    {
        // Takes the first shortcuts block between the markers and removes it from where it sits in
        // the template. It is put back inside a widget card only when "shortcuts" is in the order.
        Match shortcuts = Regex.Match(html, "<!--shortcuts-->(.*?)<!--/shortcuts-->", RegexOptions.Singleline);
        if (shortcuts.Success) html = html.Remove(shortcuts.Index, shortcuts.Length);
        string[] order = HomeWidgetOrder();
        StringBuilder cards = new StringBuilder();
        // Cards follow the saved order; an id the switch does not list adds nothing.
        foreach (string widget in order) {
            switch (widget) {
                case "clock": RenderClockWidget(cards); break;
                case "shortcuts": if (shortcuts.Success) cards.Append("<section class='widget-card widget-wide' data-widget='shortcuts'>").Append(shortcuts.Groups[1].Value).Append("</section>"); break;
                case "tasks": RenderTaskWidget(cards); break;
                case "notes": RenderNotesWidget(cards); break;
                case "calendar": cards.Append("<section class='widget-card' data-widget='calendar'><h2 id='widget-month'>Calendário</h2><div id='widget-calendar' class='widget-calendar' aria-labelledby='widget-month'></div></section>"); break;
                case "gaming": cards.Append("<section class='widget-card gaming-widget' data-widget='gaming'><h2>Gaming</h2><nav class='gaming-links' aria-label='Atalhos de jogos'><a href='https://store.steampowered.com/'>Steam</a><a href='https://www.twitch.tv/'>Twitch</a><a href='https://discord.com/'>Discord</a><a href='https://store.epicgames.com/'>Epic Games</a></nav></section>"); break;
                case "stats": RenderProtectionStats(cards); break;
                case "weather": RenderWeatherWidget(cards); break;
            }
        }
        // Positions are re-serialized from the validated dictionary, so invalid stored entries
        // never reach the page, and the text is HTML-encoded before it is inserted.
        Dictionary<string, string> positions = WidgetPositions(preferences.Get("HomeWidgetPositions", ""));
        string positionText = String.Join(";", positions.Select(item => item.Key + "," + item.Value).ToArray());
        return html.Replace("{{Widgets}}", cards.ToString()).Replace("{{WidgetOrder}}", String.Join(",", order)).Replace("{{WidgetPositions}}", WebUtility.HtmlEncode(positionText)).Replace("{{WidgetClockStyle}}", WebUtility.HtmlEncode(WidgetClockStyle())).Replace("{{WidgetScript}}", HomeWidgetsScript);
    }
    private void RenderTaskWidget(StringBuilder cards)
    {
        cards.Append("<section class='widget-card' data-widget='tasks'><h2>Tarefas</h2><ul class='widget-tasks'>");
        foreach (HomeTask task in HomeTasks()) {
            // The task id is escaped for use in the query string, while the task text is
            // HTML-encoded for the page.
            string id=Uri.EscapeDataString(task.Id);
            cards.Append("<li><div class='widget-task-row'><a class='widget-task-toggle' href='https://horizonte.invalid/widgets/task?toggle=").Append(id).Append("' aria-label='").Append(task.Done ? "Reabrir tarefa" : "Concluir tarefa").Append("'>").Append(task.Done ? "✓" : "○").Append("</a><span").Append(task.Done ? " class='widget-task-done'" : "").Append(">").Append(WebUtility.HtmlEncode(task.Text)).Append("</span><a class='widget-task-remove' href='https://horizonte.invalid/widgets/task?remove=").Append(id).Append("' aria-label='Remover tarefa'>×</a></div></li>");
        }
        cards.Append("</ul><form class='widget-form' action='https://horizonte.invalid/widgets/task' method='get'><input name='text' required maxlength='120' aria-label='Nova tarefa' placeholder='Nova tarefa'><button type='submit'>Adicionar</button></form></section>");
    }
    private void RenderWeatherWidget(StringBuilder cards)
    {
        // Stored latitude and longitude are HTML-encoded into data attributes. The current-weather
        // area and the forecast button appear only once a city is saved.
        cards.Append("<section class='widget-card' data-widget='weather' data-lat='").Append(WebUtility.HtmlEncode(preferences.Get("WidgetWeatherLat", ""))).Append("' data-lon='").Append(WebUtility.HtmlEncode(preferences.Get("WidgetWeatherLon", ""))).Append("'><h2>Meteorologia</h2>");
        string city = preferences.Get("WidgetWeatherCity", "");
        if (city.Length > 0) cards.Append("<div class='widget-city'>").Append(WebUtility.HtmlEncode(city)).Append("</div><div id='widget-current' role='status'></div><button id='widget-forecast' type='button'>Atualizar previsão</button>");
        // With no city saved, the location panel starts open and the summary asks the user to
        // choose a city.
        cards.Append("<details class='widget-location'").Append(city.Length == 0 ? " open" : "").Append("><summary>").Append(city.Length == 0 ? "Escolher cidade" : "Mudar cidade").Append("</summary><label class='widget-consent'><input id='widget-weather-consent' type='checkbox'> Usar o serviço gratuito para fins não comerciais</label><form id='widget-city-search' class='widget-form'><input id='widget-city-query' aria-label='Cidade' maxlength='80' required placeholder='Nome da cidade'><button type='submit'>Procurar</button></form><div id='widget-city-results' aria-live='polite'></div></details><a class='widget-credit' href='https://open-meteo.com/'>Dados meteorológicos de Open-Meteo · CC BY 4.0</a></section>");
    }
}
