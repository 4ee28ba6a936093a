/*
 * Turns new-tab widget actions, which arrive as URLs, into saved preferences. It also captures and
 * applies personal backups of favorites and layout keys, builds the settings sections for backups
 * and workspaces and the first-run page, keeps named workspaces in a separate preferences store
 * under the profile folder, and shows the resume banner and a short-lived notice popup. Each write
 * goes through `preferences` or a workspace store and is followed by a refresh of the affected
 * pages. The Check methods are self-tests: they change real preferences, compare the results and
 * throw InvalidOperationException when a round trip fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;

internal sealed partial class Browser : Window {
    // Applies an action posted by a new-tab widget (order, tasks, note or weather city).
    private void HandleHomeWidgetAction(Uri destination) {
        // Overlong queries are dropped before parsing, with no feedback.
        if (destination.Query.Length > 4096) return;
        var query = HttpUtility.ParseQueryString(destination.Query);
        // Apart from the order path, each branch runs only when its widget is in the current
        // order, so actions for hidden widgets are ignored silently.
        if (destination.AbsolutePath == "/widgets/order") {
            // A missing or empty order parameter gives an empty array, which is still passed to
            // SaveWidgetOrder.
            string[] order = (query["order"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string clock = query["clock"];
            // The clock style is saved only when it is one of WidgetClockStyles, so unknown styles
            // are dropped without changing the order save.
            if (WidgetClockStyles.Contains(clock)) SaveOption("WidgetClockStyle", clock);
            SaveWidgetOrder(order);
        } else if (destination.AbsolutePath == "/widgets/task" && HomeWidgetOrder().Contains("tasks")) {
            List<HomeTask> tasks = HomeTasks();
            string text = (query["text"] ?? "").Trim();
            // Toggle takes precedence: if its id matches a task, any remove or text parameter in
            // the same request is ignored.
            HomeTask task = tasks.FirstOrDefault(item => item.Id == query["toggle"]);
            if (task != null) task.Done = !task.Done;
            else if (!string.IsNullOrEmpty(query["remove"])) tasks.RemoveAll(item => item.Id == query["remove"]);
            else if (text.Length > 0 && text.Length <= 120 && tasks.Count < 30) tasks.Add(new HomeTask { Id = Guid.NewGuid().ToString("N"), Text = text });
            else {
                // This is reached when no task is toggled or removed and the text is empty, longer
                // than 120 characters, or there are already 30 tasks. Nothing is saved.
                Feedback("Podes guardar até 30 tarefas, cada uma com até 120 caracteres.");
                return;
            }
            // A remove whose id matches nothing still saves the unchanged list and refreshes.
            // Pages refresh only when SaveOption reports success.
            if (SaveOption("HomeTasks", FilterProcess.Serializer().Serialize(tasks))) RefreshHomePages();
        } else if (destination.AbsolutePath == "/widgets/notes" && HomeWidgetOrder().Contains("notes")) {
            string note = query["note"] ?? "";
            // Notes over 320 characters are ignored without feedback. An empty note is saved and
            // clears the widget.
            if (note.Length <= 320 && SaveOption("HomeWidgetNote", note)) RefreshHomePages();
        } else if (destination.AbsolutePath == "/widgets/weather" && HomeWidgetOrder().Contains("weather")) {
            string city = (query["city"] ?? "").Trim();
            double latitude, longitude;
            // The city must be 1 to 100 characters after trimming, and both coordinates must parse
            // and fall inside their ranges; otherwise the request is dropped.
            if (city.Length == 0 || city.Length > 100 || !TryCoordinate(query["lat"], 90, out latitude) || !TryCoordinate(query["lon"], 180, out longitude)) return;
            try {
                // All three keys are written in one SetMany call. The format keeps at most five
                // decimals, so 38.722252 is stored as "38.72225" and 12.0 as "12".
                preferences.SetMany(new[] {
                    new KeyValuePair<string, string>("WidgetWeatherCity", city),
                    new KeyValuePair<string, string>("WidgetWeatherLat", latitude.ToString("0.#####", CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("WidgetWeatherLon", longitude.ToString("0.#####", CultureInfo.InvariantCulture))
                });
                RefreshHomePages();
            } catch (IOException) {
                Feedback("Não foi possível guardar a cidade.");
            } catch (UnauthorizedAccessException) {
                Feedback("Sem acesso às preferências.");
            }
        }
    }

    /// <summary>
    /// The range is symmetric, from -limit to limit. NumberStyles.Float also accepts exponents, so
    /// "1e1" gives 10. NaN fails both comparisons and is rejected.
    /// </summary>
    private static bool TryCoordinate(string text, int limit, out double value) {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= -limit && value <= limit;
    }

    /// <summary>
    /// Self-test run after a restart. It requires every widget preference to hold the exact values
    /// written before the restart, and throws if any one differs.
    /// </summary>
    private void CheckHomeWidgetsRestart() {
        string[] order = Lines(preferences.Get("HomeWidgets", ""));
        bool restored = order.SequenceEqual(new[] { "tasks", "shortcuts", "clock", "notes", "calendar", "gaming", "stats" })
            && WidgetClockStyle() == "Analógico"
            && preferences.Get("HomeWidgetNote", "") == "Nota visual"
            && WidgetPositions(preferences.Get("HomeWidgetPositions", "")).ContainsKey("clock")
            && HomeTasks().Count == 1
            && HomeTasks()[0].Done
            && HomeTasks()[0].Text == "Tarefa offline"
            && preferences.Get("WidgetWeatherCity", "") == "Lisboa"
            && ProtectionBlockTotal() != 0L
            && WidgetPositions(preferences.Get("HomeWidgetPositions", "")).ContainsKey("stats");
        if (!restored) throw new InvalidOperationException("A ordem, tarefa ou cidade dos widgets não persistiu.");
    }

    /// <summary>
    /// Favorites or Layout stays null when its option is off. Layout keeps only those
    /// BackupLayoutKeys whose stored value is not null.
    /// </summary>
    private PersonalBackup CapturePersonalBackup(bool favorites, bool layout) {
        return new PersonalBackup {
            Version = 1,
            Favorites = favorites ? ReadFavorites().ToArray() : null,
            Layout = layout
                ? BackupLayoutKeys
                    .Select(key => new { Key = key, Value = preferences.Get(key, null) })
                    .Where(item => item.Value != null)
                    .ToDictionary(item => item.Key, item => item.Value)
                : null
        };
    }

    private void ApplyPersonalBackup(PersonalBackup backup, bool favorites, bool layout) {
        // A null backup or any version other than 1 is rejected before any preference changes.
        if (backup == null || backup.Version != 1) throw new InvalidDataException("Formato de cópia incompatível.");
        var changes = new List<KeyValuePair<string, string>>();
        if (favorites && backup.Favorites != null) {
            var added = new List<FavoriteEntry>();
            // At most 2000 entries are read. Null entries and URLs that TryWebUrl rejects are
            // skipped, and the URL it outputs replaces the raw one.
            foreach (FavoriteEntry entry in backup.Favorites.Take(2000)) {
                string url;
                if (entry == null || !TryWebUrl(entry.Url, out url)) continue;
                // Names fall back to the URL host when blank and are capped at 100 characters.
                // Folders are capped at 48 characters and default to empty.
                added.Add(new FavoriteEntry { Url = url, Name = BackupLabel(entry.Name, 100, new Uri(url).Host), Folder = BackupLabel(entry.Folder, 48, "") });
            }
            // Current favorites come first, so on a duplicate URL the existing entry wins. For
            // example, existing A plus backup A' and B gives A, B, and duplicates inside the
            // backup also collapse.
            FavoriteEntry[] merged = ReadFavorites().Concat(added).GroupBy(entry => entry.Url).Select(group => group.First()).ToArray();
            // The URL list and the full details are both rewritten. A favorites section with no
            // valid entries still adds these changes and rewrites the current favorites.
            changes.Add(new KeyValuePair<string, string>("Favorites", string.Join("\n", merged.Select(item => item.Url))));
            changes.Add(new KeyValuePair<string, string>("FavoriteDetails", FilterProcess.Serializer().Serialize(merged)));
        }
        if (layout && backup.Layout != null) {
            foreach (string key in BackupLayoutKeys) {
                string value;
                // Only keys in BackupLayoutKeys are read, so other keys in the backup are ignored.
                // Values over 1000 characters, or 28000 for HomeShortcuts, are skipped.
                if (!backup.Layout.TryGetValue(key, out value) || value == null || value.Length > (key == "HomeShortcuts" ? 28000 : 1000)) continue;
                // Shortcut lines are kept only when ParseShortcut accepts them, and at most 12 are
                // kept.
                if (key == "HomeShortcuts")
                    value = string.Join("\n", Lines(value).Where(line => {
                        string address, title;
                        return ParseShortcut(line, out address, out title);
                    }).Take(12));
                changes.Add(new KeyValuePair<string, string>(key, value));
            }
        }
        // Thrown when the chosen options give nothing to write, for example layout only with no
        // valid layout keys.
        if (changes.Count == 0) throw new InvalidDataException("A cópia não tem dados das opções escolhidas.");
        // All changes go in one SetMany call before the favorites bar and home pages are redrawn.
        preferences.SetMany(changes.ToArray());
        RefreshFavoritesBar();
        RefreshHomePages();
    }

    /// <summary>
    /// Blank input returns the fallback. Otherwise the value is trimmed, control characters are
    /// removed, and then it is cut to the limit, so "  Ab\tc " becomes "Abc".
    /// </summary>
    private static string BackupLabel(string value, int limit, string fallback) {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        return new string(value.Trim().Where(character => !char.IsControl(character)).Take(limit).ToArray());
    }

    /// <summary>
    /// The export and import handlers receive the checkboxes, so their state is read when a button
    /// is clicked, not when the section is built.
    /// </summary>
    private void BuildPersonalBackup(Panel panel) {
        SettingsHeading(panel, "Cópia de segurança");
        Label(panel, "Leva os teus favoritos e a disposição da Nova aba para outro perfil ou computador.");
        var favorites = new CheckBox { Content = "Favoritos e pastas", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
        var layout = new CheckBox { Content = "Atalhos, widgets e disposição da Nova aba", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
        foreach (CheckBox option in new[] { favorites, layout }) {
            option.SetResourceReference(FrameworkElement.StyleProperty, "PreferenceToggle");
            panel.Children.Add(option);
        }
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        SettingButton(buttons, "Exportar cópia", () => ExportPersonalBackup(favorites, layout));
        SettingButton(buttons, "Importar cópia", () => ImportPersonalBackup(favorites, layout));
    }

    /// <summary>
    /// `imported` is captured by the closures. Each file choice passes the previous list and stores
    /// the result, and FinishFirstRun receives whatever list is current at click time. Only the
    /// first three providers are offered.
    /// </summary>
    private void OpenFirstRun() {
        var page = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SetInternalPagePalette(page);
        page.SetResourceReference(Control.BackgroundProperty, "SettingsBackground");
        TextElement.SetForeground(page, Brush(UseLightTheme() ? "#222222" : "#F4F4F4"));
        var content = new StackPanel { Width = 480, MaxWidth = 480, Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center };
        page.Content = content;
        content.Children.Add(new Image { Source = WindowLogo, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left });
        content.Children.Add(new TextBlock { Text = "Bem-vindo ao Horizonte", FontSize = 26, FontWeight = FontWeights.SemiBold });
        Label(content, "Escolhe o motor de pesquisa e traz os teus favoritos de outro navegador.");
        var search = Choice(content, "Motor de pesquisa", Preferences.Providers.Take(3).ToArray(), preferences.Provider);
        var note = Label(content, "");
        List<FavoriteEntry> imported = null;
        SettingButton(content, "Escolher ficheiro de favoritos HTML", () => imported = ChooseBookmarkFile(note, imported));
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(actions);
        TabItem tab = AddTab("Boas-vindas", page);
        SettingButton(actions, "Começar a navegar", () => FinishFirstRun(tab, search, imported));
        SettingButton(actions, "Saltar", () => SkipFirstRun(tab));
        tabs.SelectedItem = tab;
    }

    /// <summary>
    /// Self-test. It writes a bookmark file next to the test log, reads it back, applies a backup
    /// and captures one, checks that HomeSearchX arrived while HomeWidgetNote was neither applied
    /// nor captured, and restores the three saved keys. It then checks that the first-run Skip
    /// button closes its tab and sets OnboardingDone.
    /// </summary>
    private void CheckPersonalSetup() {
        string file = Path.Combine(Path.GetDirectoryName(testLog), "favoritos-teste.html");
        File.WriteAllText(file, BookmarkHtml(new[] { new FavoriteEntry { Url = "https://novo-favorito.example/", Name = "Página de teste", Folder = "Leitura" } }));
        var imported = ReadBookmarkFile(file);
        if (imported.Count != 1 || imported[0].Name != "Página de teste" || imported[0].Folder != "Leitura") throw new InvalidOperationException("Importação inicial dos favoritos.");
        string favorites = preferences.Get("Favorites", "");
        string details = preferences.Get("FavoriteDetails", "");
        string searchX = preferences.Get("HomeSearchX", "");
        ApplyPersonalBackup(new PersonalBackup {
            Version = 1,
            Favorites = imported.ToArray(),
            Layout = new Dictionary<string, string> { { "HomeSearchX", "39" }, { "HomeWidgetNote", "Texto externo" } }
        }, true, true);
        PersonalBackup backup = CapturePersonalBackup(true, true);
        if (!backup.Favorites.Any(entry => entry.Url == imported[0].Url) || backup.Layout["HomeSearchX"] != "39" || backup.Layout.ContainsKey("HomeWidgetNote") || preferences.Get("HomeWidgetNote", "") == "Texto externo")
            throw new InvalidOperationException("A cópia não importou a personalização ou incluiu dados privados.");
        // HomeWidgetNote is not restored here, because the check above requires it to be
        // unchanged.
        preferences.SetMany(new[] {
            new KeyValuePair<string, string>("Favorites", favorites),
            new KeyValuePair<string, string>("FavoriteDetails", details),
            new KeyValuePair<string, string>("HomeSearchX", searchX)
        });
        RefreshFavoritesBar();
        OpenFirstRun();
        var tab = (TabItem)tabs.SelectedItem;
        var page = (ScrollViewer)tab.Content;
        // Single throws unless exactly one button on the page has the automation name "Saltar".
        Button skip = SettingControls((Panel)page.Content).OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Saltar");
        skip.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (tabs.Items.Contains(tab) || !preferences.Enabled("OnboardingDone", false)) throw new InvalidOperationException("A opção Saltar do assistente inicial não funcionou.");
    }

    private Preferences WorkspaceStore() {
        // Workspaces live in their own store, in an "Espacos" folder inside the profile, apart
        // from the main preferences.
        return new Preferences(Path.Combine(browserProfile.Folder, "Espacos"), false);
    }

    /// <summary>
    /// Invalid entries are dropped one by one, and at most 24 are kept. A serializer failure that
    /// raises ArgumentException or InvalidOperationException yields an empty list instead of an
    /// error.
    /// </summary>
    private List<Workspace> Workspaces(Preferences store) {
        try {
            string text = store.Get("Workspaces", "");
            Workspace[] saved = string.IsNullOrEmpty(text) ? null : FilterProcess.Serializer().Deserialize<Workspace[]>(text);
            if (saved != null)
                return saved.Where(space => space != null
                        && ValidWorkspaceId(space.Id)
                        && !string.IsNullOrWhiteSpace(space.Name)
                        && space.Name.Length <= 40
                        && space.Window != null
                        && space.Window.Pages != null
                        && space.Window.Pages.Length > 0
                        && space.Window.Pages.Length <= 100
                        && space.Window.Pages.All(IsRestorablePage))
                    .Take(24)
                    .ToList();
        } catch (ArgumentException) {
        } catch (InvalidOperationException) {
        }
        return new List<Workspace>();
    }

    /// <summary>
    /// Accepts only the 32-hex-digit, hyphen-free form that Guid.ToString("N") produces.
    /// </summary>
    private static bool ValidWorkspaceId(string id) {
        Guid parsed;
        return Guid.TryParseExact(id, "N", out parsed);
    }

    /// <summary>
    /// Private windows never show workspaces. This selects the seventh settings section and scrolls
    /// to the list by its automation name; if no such list is found, nothing scrolls.
    /// </summary>
    private void ShowWorkspaces() {
        if (privateWindow) return;
        OpenSettings();
        var settingsPage = (FrameworkElement)settingsTab.Content;
        var sections = (ListBox)settingsPage.FindName("Sections");
        sections.SelectedIndex = 6;
        var section = (SettingsSection)((ListBoxItem)sections.SelectedItem).Tag;
        ListBox list = SettingControls((Panel)section.Card.Child).OfType<ListBox>()
            .FirstOrDefault(item => AutomationProperties.GetName(item) == "Espaços de trabalho guardados");
        if (list != null) list.BringIntoView();
    }

    /// <summary>
    /// The save action takes a flag: false stores a new workspace and true updates the selected
    /// one. Selecting an item fills the name and note fields, and refresh(null) does the first fill
    /// with nothing selected.
    /// </summary>
    private void BuildWorkspaces(Panel panel) {
        SettingsHeading(panel, "Espaços de trabalho");
        Label(panel, "Guarda as abas desta janela com um nome para as reabrir noutra janela.");
        var list = new ListBox { MinHeight = 46, MaxHeight = 304 };
        list.SetResourceReference(ItemsControl.ItemTemplateProperty, "WorkspaceCard");
        list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "SectionItem");
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, "Espaços de trabalho guardados");
        panel.Children.Add(list);
        var name = Field(panel, "Nome do espaço", "", false);
        name.MaxLength = 40;
        var note = Field(panel, "Ponto de retoma (opcional)", "", false);
        note.MaxLength = 200;
        Label(panel, "Escreve o que queres fazer a seguir. A nota aparece ao reabrir o espaço.");
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        Action<string> refresh = selected => RefreshWorkspaceList(list, selected);
        Action<bool> save = update => SaveWorkspace(list, name, note, update, refresh);
        SettingButton(buttons, "Guardar espaço", () => save(false));
        SettingButton(buttons, "Atualizar espaço", () => save(true));
        SettingButton(buttons, "Guardar ponto de retoma", () => SaveWorkspaceResumeNote(list, note, refresh));
        SettingButton(buttons, "Abrir espaço", () => OpenWorkspace(list));
        SettingButton(buttons, "Eliminar espaço", () => DeleteWorkspace(list, refresh));
        list.SelectionChanged += (sender, args) => ShowWorkspaceDetails(list, name, note);
        refresh(null);
    }

    /// <summary>
    /// A null note becomes empty. The note is trimmed and capped at 200 characters.
    /// </summary>
    private static string WorkspaceResumeNote(Workspace workspace) {
        string note = (workspace.ResumeNote ?? "").Trim();
        return note.Substring(0, Math.Min(note.Length, 200));
    }

    private void ShowWorkspaceResume(Workspace workspace) {
        string note = WorkspaceResumeNote(workspace);
        // An empty resume note shows no banner.
        if (note.Length == 0) return;
        var layout = (DockPanel)Content;
        var content = new DockPanel();
        var close = new Button { Content = "Fechar", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        AutomationProperties.SetName(close, "Fechar ponto de retoma");
        DockPanel.SetDock(close, Dock.Right);
        content.Children.Add(close);
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "SettingsText");
        text.Inlines.Add(new Bold(new Run(workspace.Name + "\n")));
        text.Inlines.Add(new Run(note));
        content.Children.Add(text);
        var banner = new Border { Child = content, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(12, 0, 12, 8), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        banner.SetResourceReference(Border.BackgroundProperty, "SettingsSurface");
        banner.SetResourceReference(Border.BorderBrushProperty, "SettingsLine");
        DockPanel.SetDock(banner, Dock.Bottom);
        // Close clears the field only if it still points at this banner, so closing an older
        // banner never drops the reference to a newer one.
        close.Click += (sender, args) => {
            layout.Children.Remove(banner);
            if (workspaceResumeBanner == banner) workspaceResumeBanner = null;
        };
        workspaceResumeBanner = banner;
        SetInternalPagePalette(banner);
        // The banner is inserted just before the tabs in the window DockPanel, so its bottom dock
        // takes effect before the tabs fill the remaining space.
        layout.Children.Insert(layout.Children.IndexOf(tabs), banner);
    }

    /// <summary>
    /// The whole list is serialized and replaces the stored value. It returns false, after
    /// feedback, when writing fails with an IO or access error.
    /// </summary>
    private bool WriteWorkspaces(Preferences store, IEnumerable<Workspace> entries) {
        try {
            store.Set("Workspaces", FilterProcess.Serializer().Serialize(entries.ToArray()));
            Feedback("Espaços de trabalho guardados.");
            return true;
        } catch (IOException) {
            Feedback("Não foi possível guardar os espaços de trabalho.");
        } catch (UnauthorizedAccessException) {
            Feedback("Sem acesso aos espaços de trabalho deste perfil.");
        }
        return false;
    }

    private void ShowBrowserNotice(string message, string actionLabel = null, Action action = null) {
        // Notices are skipped while the window is inactive, except during test runs.
        if (!IsActive && testLog == null) return;
        if (browserNotice != null) browserNotice.IsOpen = false;
        else {
            browserNotice = new Popup { StaysOpen = true, AllowsTransparency = true, PlacementTarget = tabs, Placement = PlacementMode.Custom };
            // Places the popup in the bottom-right corner of the tabs with a 16 px margin, clamped
            // at 0. With tabs 1000×600 and a popup 390×60, it lands at (594, 524).
            browserNotice.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new[] {
                new CustomPopupPlacement(new Point(Math.Max(0, targetSize.Width - popupSize.Width - 16), Math.Max(0, targetSize.Height - popupSize.Height - 16)), PopupPrimaryAxis.Horizontal)
            };
            noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            noticeTimer.Tick += (sender, e) => {
                // The notice stays open past seven seconds while keyboard focus is inside it.
                if (!browserNotice.IsKeyboardFocusWithin) CloseBrowserNotice();
            };
            Deactivated += (sender, e) => CloseBrowserNotice();
            Closed += (sender, e) => CloseBrowserNotice();
        }
        var content = new DockPanel();
        if (action != null) {
            var button = new Button { Content = actionLabel, Padding = new Thickness(10, 4, 10, 4), MinHeight = 28, Margin = new Thickness(12, 0, 0, 0) };
            button.SetResourceReference(Control.ForegroundProperty, "SettingsText");
            button.SetResourceReference(Control.BackgroundProperty, "SettingsSelected");
            DockPanel.SetDock(button, Dock.Right);
            content.Children.Add(button);
            button.Click += (sender, e) => {
                // The notice closes before the action runs, so an action that shows a new notice
                // is not closed by this click.
                CloseBrowserNotice();
                action();
            };
        }
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "SettingsText");
        // A polite live region lets screen readers announce the message without interrupting.
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        content.Children.Add(text);
        var card = new Border { Child = content, MaxWidth = 390, Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
        SetInternalPagePalette(card);
        card.SetResourceReference(Border.BackgroundProperty, "SettingsSurface");
        card.SetResourceReference(Border.BorderBrushProperty, "SettingsLine");
        browserNotice.Child = card;
        browserNotice.IsOpen = true;
        // Stopping and then starting resets the seven-second countdown for each new notice.
        noticeTimer.Stop();
        noticeTimer.Start();
    }

    private void CloseBrowserNotice() {
        noticeTimer.Stop();
        browserNotice.IsOpen = false;
        // Clearing Child detaches the card so the next notice builds a fresh one.
        browserNotice.Child = null;
    }

    private static TextBlock MenuGlyph(string glyph) {
        return new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
    }

    private ContextMenu CreateContextMenu() {
        var menu = new ContextMenu();
        // The menu is rebuilt by FillContextMenu every time it opens, so its items reflect the
        // state at that moment.
        menu.Opened += (sender, args) => FillContextMenu(menu);
        return menu;
    }
}
