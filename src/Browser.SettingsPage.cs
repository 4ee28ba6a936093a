/*
 * Builds the in-browser settings page and keeps it in step with stored preferences. OpenSettings
 * parses a XAML page once and calls the Build methods. Those use the Section, Choice, Toggle,
 * Field and SettingButton helpers to add cards and navigation entries. Controls write to
 * `preferences` when the user acts, then run an apply callback so open tabs and WebView2 profiles
 * follow. SetInternalPagePalette swaps brush resources that the controls reference dynamically.
 * ResetBrowserSettings clears the resettable preferences, reapplies them to every tab and rebuilds
 * the settings tab, and CheckResetBrowserPreferences verifies that reset against a separate
 * on-disk preferences store.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;

sealed partial class Browser : Window
{
    void OpenSettings()
    {
        // Returning when settings is already the selected tab keeps zoomTarget pointing at the
        // page the user came from. Going on would read it from the settings tab itself, whose
        // content is not a WebView2, and would set it to null.
        if (settingsTab != null && tabs.SelectedItem == settingsTab) return;
        var selected = tabs.SelectedItem as TabItem;
        // The target is captured before the settings tab is selected. The zoom combo then changes
        // the tab that was active when settings was opened.
        zoomTarget = selected == null ? null : selected.Content as WebView2;
        if (settingsTab == null)
        {
            // The page is parsed and filled only on the first call, or after ResetBrowserSettings
            // nulls settingsTab. Later calls reuse the same controls and only refresh zoom,
            // palette and permissions.
            var page = XamlReader.Parse(ReadResource("Configuracoes.xaml")) as FrameworkElement;
            settingsOptions = (StackPanel)page.FindName("Options");
            settingsFeedback = (TextBlock)page.FindName("Feedback");
            var newTabButton = (Button)page.FindName("SettingsNewTab");
            newTabButton.Click += async delegate
            {
                await OpenNewTabAsync();
            };
            var navigation = (ListBox)page.FindName("Sections");
            // Each Section call appends a hidden card to settingsOptions and a matching navigation
            // item. The order of these calls is therefore the order of the sidebar entries.
            BuildPrivacy(navigation);
            BuildStartup(navigation);
            BuildHomeCustomization(navigation);
            BuildSearch(navigation);
            BuildDownloads(navigation);
            BuildOther(navigation);
            BuildProfiles(navigation);
            BuildUpdates(navigation);
            BuildProtectionSettings(navigation);
            GroupSettingsCards(navigation);
            var title = (TextBlock)page.FindName("SectionTitle");
            var description = (TextBlock)page.FindName("SectionDescription");
            var scroll = (ScrollViewer)page.FindName("SettingsScroll");
            // Showing a section means making its own card visible and collapsing every other
            // Border card in the options panel. Children that are not Borders are left untouched.
            navigation.SelectionChanged += (sender, e) =>
            {
                var item = navigation.SelectedItem as ListBoxItem;
                var section = item == null ? null : item.Tag as SettingsSection;
                if (section == null) return;
                title.Text = section.Title;
                description.Text = section.Description;
                foreach (var child in settingsOptions.Children)
                {
                    var card = child as Border;
                    if (card == null) continue;
                    card.Visibility = card == section.Card ? Visibility.Visible : Visibility.Collapsed;
                }
                scroll.ScrollToTop();
            };
            InitializeSettingsSearch(page, navigation, title, description, scroll);
            // Setting the index after the handler is attached fires it once, so the first
            // section's card becomes visible. Every card is created collapsed, so without this the
            // page would start empty.
            navigation.SelectedIndex = 0;
            settingsTab = AddTab("Configurações", page);
            settingsTab.ToolTip = "Configurações do Horizonte";
        }
        // Zoom is offered only when the captured tab has an initialised CoreWebView2. Otherwise
        // the target is dropped and the combo is disabled with no selection.
        settingsZoom.IsEnabled = zoomTarget != null && zoomTarget.CoreWebView2 != null;
        if (!settingsZoom.IsEnabled) zoomTarget = null;
        // The factor is rounded to a whole percent and boxed as int so that it equals an entry in
        // ZoomLevels. For example, 1.25 becomes 125 and selects that item; a value not in the list
        // leaves no selection.
        settingsZoom.SelectedItem = zoomTarget == null ? null : (object)(int)Math.Round(zoomTarget.ZoomFactor * 100);
        tabs.SelectedItem = settingsTab;
        // The palette is reapplied on every opening because the theme may have changed since the
        // page was built.
        SetSettingsPalette();
        RefreshSitePermissions();
    }

    /// <summary>
    /// Repaints both internal pages that share the settings brush keys, skipping any that have not
    /// been created yet.
    /// </summary>
    void SetSettingsPalette()
    {
        if (settingsTab != null) SetInternalPagePalette((FrameworkElement)settingsTab.Content);
        if (historyTab != null) SetInternalPagePalette((FrameworkElement)historyTab.Content);
    }

    void SetInternalPagePalette(FrameworkElement page)
    {
        // Each entry holds the dark colour at index 0 and the light colour at index 1.
        bool light = UseLightTheme();
        var colors = new Dictionary<string, string[]>
        {
            { "SettingsBackground", new[] { "#1E1E1E", "#F3F3F3" } },
            { "SettingsSidebar", new[] { "#242424", "#EAEAEA" } },
            { "SettingsSurface", new[] { "#292929", "#FFFFFF" } },
            { "SettingsLine", new[] { "#3F3F3F", "#D6D6D6" } },
            { "SettingsText", new[] { "#F4F4F4", "#222222" } },
            { "SettingsMuted", new[] { "#CBCBCB", "#515151" } },
            { "SettingsHover", new[] { "#3C3C3C", "#EBEBEB" } },
            { "SettingsSelected", new[] { "#474747", "#DDDDDD" } },
            { "SettingsAccent", new[] { "#EEEEEE", "#3F3F3F" } },
            { "SettingsAccentInk", new[] { "#212121", "#FFFFFF" } },
            { "SettingsSwitch", new[] { "#5B5B5B", "#BCBCBC" } },
            { "SettingsSwitchKnob", new[] { "#F4F4F4", "#2B2B2B" } }
        };
        // Controls bind these keys through SetResourceReference, so replacing the brushes in
        // page.Resources recolours the page without rebuilding it.
        foreach (var color in colors) page.Resources[color.Key] = Brush(color.Value[light ? 1 : 0]);
    }

    /// <summary>
    /// Creates a collapsed card and a sidebar item whose Tag is a SettingsSection linking the
    /// title, description and card; the navigation handler in OpenSettings reads that Tag. It
    /// returns the card's inner panel so the caller can add controls to it.
    /// </summary>
    StackPanel Section(ListBox navigation, string label, string title, string description)
    {
        var panel = new StackPanel();
        var card = new Border
        {
            Child = panel, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 16, 20, 20), Visibility = Visibility.Collapsed
        };
        card.SetResourceReference(Border.BackgroundProperty, "SettingsSurface");
        card.SetResourceReference(Border.BorderBrushProperty, "SettingsLine");
        settingsOptions.Children.Add(card);
        navigation.Items.Add(new ListBoxItem
        {
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
            Tag = new SettingsSection(title, description, card)
        });
        return panel;
    }

    /// <summary>
    /// A null action leaves the button without a click handler. The button is returned so callers
    /// can add help text or other properties.
    /// </summary>
    Button SettingButton(Panel panel, string title, Action action)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = title, Margin = new Thickness(12, 0, 12, 0) },
            MinHeight = 34, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 8, 8)
        };
        button.SetResourceReference(Control.BackgroundProperty, "SettingsSelected");
        button.SetResourceReference(Control.ForegroundProperty, "SettingsAccent");
        AutomationProperties.SetName(button, title);
        if (action != null) button.Click += (sender, e) => action();
        panel.Children.Add(button);
        return button;
    }

    TextBlock Label(Panel panel, string title)
    {
        var text = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 6) };
        panel.Children.Add(text);
        return text;
    }

    /// <summary>
    /// The combo is docked right and added first, so the label added after it fills the rest of the
    /// row. Choice does not persist anything; SelectOption wires that separately.
    /// </summary>
    ComboBox Choice(Panel panel, string title, System.Collections.IEnumerable values, object selected)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var combo = new ComboBox
        {
            ItemsSource = values, SelectedItem = selected, MinHeight = 34,
            Width = 166, VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(combo, title);
        DockPanel.SetDock(combo, Dock.Right);
        row.Children.Add(combo);
        row.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 12, 4) });
        panel.Children.Add(row);
        return combo;
    }

    /// <summary>
    /// The initial state comes from the stored key, or from the fallback when nothing is stored.
    /// </summary>
    CheckBox Toggle(Panel panel, string title, string key, bool fallback, Action apply = null)
    {
        var toggle = new CheckBox { Content = title, IsChecked = preferences.Enabled(key, fallback), Margin = new Thickness(0, 6, 0, 6) };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "PreferenceToggle");
        // Click is raised by user interaction rather than by setting IsChecked in code, so only
        // real toggles save. The value is stored as "True" or "False" before the apply callback
        // runs, so the callback sees the new preference.
        toggle.Click += delegate
        {
            preferences.Set(key, (toggle.IsChecked == true).ToString());
            if (apply != null) apply();
            Feedback("Preferência guardada.");
        };
        panel.Children.Add(toggle);
        return toggle;
    }

    TextBox Field(Panel panel, string title, string text, bool multiline = false)
    {
        Label(panel, title);
        var box = new TextBox
        {
            Text = text, MinHeight = multiline ? 74 : 32, AcceptsReturn = multiline,
            Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 4)
        };
        AutomationProperties.SetName(box, title);
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// The handler is attached after Choice has set the initial selection, so building the page
    /// does not write that value back. A cleared selection is ignored rather than stored.
    /// </summary>
    void SelectOption(ComboBox combo, string key, string fallback, Action apply = null)
    {
        combo.SelectionChanged += delegate
        {
            if (combo.SelectedItem == null) return;
            preferences.Set(key, combo.SelectedItem.ToString());
            if (apply != null) apply();
            Feedback("Preferência guardada.");
        };
    }

    void BuildPrivacy(ListBox navigation)
    {
        var panel = Section(navigation, "Privacidade e segurança", "Segurança e privacidade", "Gere permissões por origem, prevenção de rastreio e dados de navegação.");
        var profile = Profile();
        // A profile set to Strict maps to "Estrita". Any other level, or no profile at all, maps
        // to "Equilibrada"; a stored NativeTracking value still takes precedence in the combo.
        string currentTracking = profile != null && profile.PreferredTrackingPreventionLevel == CoreWebView2TrackingPreventionLevel.Strict ? "Estrita" : "Equilibrada";
        var tracking = Choice(panel, "Prevenção de rastreio do WebView2", new[] { "Equilibrada", "Estrita" }, preferences.Get("NativeTracking", currentTracking));
        // After saving the level, the active profile is reapplied so the running WebView2 picks up
        // the choice.
        SelectOption(tracking, "NativeTracking", "",
            delegate { var active = Profile(); if (active != null) ApplyProfile(active); });
        Label(panel, "Certificados inválidos são bloqueados. A verificação de reputação SmartScreen é pedida ao WebView2 e depende da configuração do Windows.");
        Toggle(panel, "Bloquear pop-ups automáticos", "BlockPopups", true);
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        SettingButton(buttons, "Abrir histórico", OpenHistory);
        SettingButton(buttons, "Limpar histórico", async delegate
        {
            await ClearData(CoreWebView2BrowsingDataKinds.BrowsingHistory, "o histórico de navegação e a lista de sites mais visitados");
        });
        SettingButton(buttons, "Limpar cookies", async delegate
        {
            await ClearData(CoreWebView2BrowsingDataKinds.Cookies, "os cookies de todos os sites deste perfil. Podes ter de voltar a iniciar sessão");
        });
        SettingButton(buttons, "Limpar cache", async delegate
        {
            await ClearData(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.CacheStorage, "a cache de disco, a cache offline e o armazenamento local dos sites deste perfil");
        });
        SettingsHeading(panel, "Permissões dos sites");
        var siteBox = Field(panel, "Origem segura do site (ex.: https://exemplo.pt)", "");
        var kind = Choice(panel, "Permissão", SiteKindLabels, SiteKindLabels[0]);
        AutomationProperties.SetHelpText(kind, "câmara câmera webcam microfone localização notificações permissão site");
        var state = Choice(panel, "Acesso", new[] { "Perguntar", "Permitir sempre", "Bloquear" }, "Perguntar");
        SettingButton(panel, "Guardar permissão", delegate
        {
            string origin;
            // RememberSitePermission validates the typed origin and reports the normalised form
            // through `origin`. On failure nothing is refreshed and only the message is shown.
            if (!RememberSitePermission(siteBox.Text, kind.SelectedItem as string, state.SelectedItem as string, out origin))
            { Feedback("Indica uma origem segura HTTPS; HTTP só é aceite para domínios locais."); return; }
            RefreshSitePermissions();
            // The normalised origin, not the raw text, decides which open tabs get the new
            // permission.
            ApplyActiveSitePermissions(origin);
            Feedback("Permissão guardada. A página pode precisar de ser recarregada para aplicar a alteração.");
        });
        Label(panel, "Permissões guardadas para sites");
        sitePermissions = new ListBox { MaxHeight = 150, MinHeight = 36 };
        // Entries are parsed from their display text: the part before the first '=' is split on "
        // · " into origin and kind label, and the part after it is the state. Selecting an entry
        // copies those values back into the editing fields.
        sitePermissions.SelectionChanged += delegate
        {
            var text = sitePermissions.SelectedItem == null ? "" : sitePermissions.SelectedItem.ToString();
            int split = text.IndexOf('=');
            if (split < 0) return;
            var pair = text.Substring(0, split).Split(new[] { " · " }, StringSplitOptions.None);
            siteBox.Text = pair[0];
            var visibleState = text.Substring(split + 1).Trim();
            // The list shows "Sempre permitir" while the combo uses "Permitir sempre", so the text
            // is mapped. Any state other than the two known ones falls back to "Perguntar".
            state.SelectedItem = visibleState == "Sempre permitir" ? "Permitir sempre" : (visibleState == "Bloquear" ? "Bloquear" : "Perguntar");
            // The displayed kind is turned into its stored kind and then back into a label, so it
            // matches an entry in SiteKindLabels.
            if (pair.Length > 1) kind.SelectedItem = PermissionLabel(StoredPermissionKind(pair[1]));
        };
        panel.Children.Add(sitePermissions);
        Label(panel, "Ao revogar ou repor uma permissão, as abas dessa origem recarregam para terminar o acesso atual.");
        SettingButton(panel, "Revogar acesso selecionado", delegate
        {
            if (sitePermissions.SelectedItem == null) return;
            string selected = sitePermissions.SelectedItem.ToString();
            int split = selected.IndexOf('=');
            if (split < 0) return;
            var pair = selected.Substring(0, split).Split(new[] { " · " }, StringSplitOptions.None);
            // The entry is parsed the same way as in the selection handler. The origin is kept so
            // that tabs of that origin can be updated after the revoke.
            string[] parts = { pair[0], StoredPermissionKind(pair[1]) };
            RevokeSitePermission_Click(null, null);
            RefreshSitePermissions();
            ApplyActiveSitePermissions(parts[0]);
            Feedback("Cada permissão passa a ser pedida de novo neste site; abas abertas recarregam para perder o acesso anterior.");
        });
    }

    void BuildStartup(ListBox navigation)
    {
        var panel = Section(navigation, "Arranque", "Início e nova aba", "Escolhe o que abre ao iniciar o Horizonte e o que aparece numa nova aba.");
        SelectOption(Choice(panel, "Ao iniciar", StartupNames, preferences.Get("Startup", StartupNames[0])), "Startup", StartupNames[0]);
        // Reopening a closed window is not offered in private windows.
        if (!privateWindow) SettingButton(panel, "Reabrir última janela fechada", ReopenClosedWindow);
        var pages = Field(panel, "Páginas escolhidas (um endereço HTTP ou HTTPS por linha)", preferences.Get("StartupPages", ""), true);
        // The multi-line text is saved exactly as typed, one address per line.
        SettingButton(panel, "Guardar páginas", delegate { preferences.Set("StartupPages", pages.Text); Feedback("Páginas de início guardadas."); });
        var home = Field(panel, "Destino do botão de início (vazio para abrir Nova aba)", preferences.Get("HomeUrl", ""));
        SettingButton(panel, "Guardar página inicial", delegate
        {
            preferences.Set("HomeUrl", home.Text);
            // Home pages are refreshed so an open New tab follows the new home target immediately.
            RefreshHomePages();
            Feedback("Página inicial guardada.");
        });
    }

    void BuildSearch(ListBox navigation)
    {
        var panel = Section(navigation, "Pesquisa e visual", "Pesquisa e aparência", "Personaliza o motor de pesquisa, as cores da interface e a escala das páginas.");
        SettingsHeading(panel, "Motor de pesquisa e sugestões");
        // settingsSearch is kept in a field so the custom-engine button can switch the selection
        // to "Personalizado".
        settingsSearch = Choice(panel, "Motor de pesquisa", Preferences.Providers, preferences.Provider);
        SelectOption(settingsSearch, "Search", Preferences.Providers[0], RefreshHomePages);
        Toggle(panel, "Dar prioridade a sites visitados várias vezes", "FrequentSites", true);
        Toggle(panel, "Sugerir e completar endereços do histórico", "Suggestions", false);
        Label(panel, "Seleciona uma sugestão e usa Shift+Delete para a ocultar.");
        var endpoint = Field(panel, "Motor personalizado: endereço HTTPS de pesquisa", preferences.Get("CustomEndpoint", ""));
        var parameter = Field(panel, "Nome do parâmetro de pesquisa", preferences.Get("CustomParameter", "q"));
        SettingButton(panel, "Guardar motor personalizado", delegate
        {
            string url;
            // IsCustomSearchEndpoint both validates the address and returns the form that is
            // stored. That form replaces the text box contents so the user sees what was saved.
            if (!IsCustomSearchEndpoint(endpoint.Text, out url)) { Feedback("Indica um endereço HTTPS sem credenciais ou localhost para desenvolvimento."); return; }
            endpoint.Text = url;
            // Both keys are written in one SetMany call. The parameter name is passed through
            // CustomSearchParameter first.
            preferences.SetMany(new[]
            {
                new KeyValuePair<string, string>("CustomEndpoint", url),
                new KeyValuePair<string, string>("CustomParameter", CustomSearchParameter(parameter.Text))
            });
            // Setting the selection fires the SelectOption handler attached above. If
            // "Personalizado" is one of the Providers, that handler stores it as Search.
            settingsSearch.SelectedItem = "Personalizado";
            RefreshHomePages();
            Feedback("Motor personalizado guardado.");
        });
        SettingsHeading(panel, "Aspeto e tamanho");
        Toggle(panel, "Usar barra e abas compactas", "CompactChrome", false, ApplyBrowserDensity);
        // A theme change recolours the browser chrome and the internal pages, then reapplies the
        // profile and refreshes home pages so the open pages follow.
        SelectOption(Choice(panel, "Tema", ThemeNames, preferences.Get("Theme", ThemeNames[0])), "Theme", ThemeNames[0],
            delegate
            {
                ApplyAppearance();
                SetSettingsPalette();
                var active = Profile();
                if (active != null) ApplyProfile(active);
                RefreshHomePages();
            });
        SelectOption(Choice(panel, "Tamanho do texto do Horizonte", new[] { "Normal", "Grande" }, preferences.Get("TextSize", "Normal")),
            "TextSize", "Normal", delegate { ApplyAppearance(); RefreshHomePages(); });
        settingsDefaultZoom = Choice(panel, "Zoom padrão para novas abas", ZoomLevels, ReadZoom());
        settingsDefaultZoom.ItemStringFormat = "{0}%";
        // Only int selections are saved. The value is the percentage itself, for example "110",
        // which new tabs later read through ReadZoom.
        settingsDefaultZoom.SelectionChanged += delegate { if (settingsDefaultZoom.SelectedItem is int) SaveOption("DefaultZoom", settingsDefaultZoom.SelectedItem.ToString()); };
        // This combo starts with no selection; OpenSettings fills and enables it each time
        // settings is opened from a web tab.
        settingsZoom = Choice(panel, "Zoom da aba de onde abriste as configurações", ZoomLevels, null);
        settingsZoom.ItemStringFormat = "{0}%";
        settingsZoom.SelectionChanged += delegate
        {
            // Dividing by 100.0 keeps the fraction. 125 gives 1.25, where integer division would
            // give 1.
            if (zoomTarget != null && settingsZoom.SelectedItem is int) zoomTarget.ZoomFactor = (int)settingsZoom.SelectedItem / 100.0d;
        };
        BuildAddressActionSettings(panel);
    }

    void BuildDownloads(ListBox navigation)
    {
        var panel = Section(navigation, "Downloads e abas", "Downloads e abas", "Define onde guardar ficheiros e como o Horizonte abre e fecha abas.");
        var profile = Profile();
        // The label is also stored in the downloadFolder field, so code outside this method can
        // update the displayed path.
        var folder = downloadFolder = Label(panel, DownloadFolder(profile));
        var folderButton = SettingButton(panel, "Escolher pasta", delegate
        {
            // A change is detected only by the label text differing after the chooser runs. If the
            // text is the same, for example after a cancelled dialog, the profile is not reapplied
            // and no message is shown.
            string before = folder.Text; ChooseDownloads_Click(null, null);
            if (folder.Text == before) return;
            profile = Profile();
            // The profile is read again and reapplied so the running WebView2 uses the chosen
            // folder.
            ApplyProfile(profile);
            folder.Text = DownloadFolder(profile);
            Feedback("Pasta de downloads guardada.");
        });
        AutomationProperties.SetHelpText(folderButton, "download transferências guardar ficheiros");
        Toggle(panel, "Perguntar onde guardar cada ficheiro", "AskDownload", false);
        SettingButton(panel, "Abrir painel de downloads", OpenDownloads);
        SettingsHeading(panel, "Comportamento das abas");
        Toggle(panel, "Confirmar ao fechar uma janela com várias abas", "ConfirmClose", false);
        Toggle(panel, "Abrir em segundo plano os links destinados a uma nova aba", "BackgroundLinks", false);
        SettingsHeading(panel, "Gaming");
        // Turning Gaming on or off updates the chrome density and immediately runs a suspension
        // pass over the open tabs.
        var gaming = Toggle(panel, "Ativar modo Gaming", "GamingMode", false, async delegate
        {
            ApplyBrowserDensity();
            await SuspendInactiveTabs();
            Feedback(preferences.Enabled("GamingMode", false) ? "Modo Gaming ativado para as novas instruções e as páginas abertas." : "Modo Gaming desativado.");
        });
        AutomationProperties.SetHelpText(gaming, "jogos jogar desempenho Gaming");
        Label(panel, "Suspende abas inativas após dois minutos. Mantém ativas as abas fixadas, com áudio, com downloads ou de sites sempre ativos.");
        SettingsHeading(panel, "Suspensão de abas");
        Toggle(panel, "Suspender abas inativas após cinco minutos", "SuspendTabs", false,
            async delegate { await SuspendInactiveTabs(); });
        // The text box is kept in a field so SaveNeverSuspendHosts_Click can read the list when
        // the button is pressed.
        neverSuspendHostsText = Field(panel, "Sites que devem permanecer ativos (um domínio por linha)", preferences.Get("NeverSuspendHosts", ""), true);
        SettingButton(panel, "Guardar sites sempre ativos", delegate
        {
            SaveNeverSuspendHosts_Click(null, null);
        });
    }

    void BuildOther(ListBox navigation)
    {
        var panel = Section(navigation, "Favoritos e opções", "Outras configurações", "Gere favoritos, preenchimento automático e idioma.");
        Toggle(panel, "Preenchimento automático de informações em formulários", "Autofill", true,
            delegate { var profile = Profile(); if (profile != null) ApplyProfile(profile); });
        string current = System.Globalization.CultureInfo.CurrentUICulture.Name;
        // Distinct removes the duplicate when the current UI culture is already one of the listed
        // cultures, so the list has five or six entries, with the current culture first.
        string[] languages = new[] { current, "pt-PT", "pt-BR", "en-US", "es-ES", "fr-FR" }.Distinct().ToArray();
        // The stored language defaults to the current UI culture when none has been saved.
        SelectOption(Choice(panel, "Idioma preferido dos sites e do WebView2 (após reiniciar)", languages, preferences.Get("Language", current)), "Language", current);
        BuildFavorites(panel);
        // Resetting is not offered in private windows.
        if (!privateWindow)
        {
            SettingsHeading(panel, "Repor configurações");
            Label(panel, "Volta ao tema, à pesquisa, à barra, à Nova aba e às restantes preferências de origem deste perfil.");
            SettingButton(panel, "Repor configurações predefinidas", ResetBrowserSettings);
        }
        // The version shown is the one recorded in this assembly's metadata.
        Label(panel, "Horizonte " + typeof(Browser).Assembly.GetName().Version);
        Label(panel, "WebView2 " + CoreWebView2Environment.GetAvailableBrowserVersionString());
        Label(panel, "O Horizonte bloqueia certificados inválidos e assinala ligações HTTP na barra de estado.");
    }

    /// <summary>
    /// Static and taking the store as a parameter, so the same reset runs on the live preferences
    /// and on the probe store in CheckResetBrowserPreferences. Resettable keys are cleared, and
    /// four keys are written back with explicit defaults: the first provider and three wallpaper
    /// flags set to true.
    /// </summary>
    static void ResetBrowserPreferences(Preferences target)
    {
        target.ResetOptions(ResettableSettings, new[] {
            new KeyValuePair<string, string>("Search", Preferences.Providers[0]),
            new KeyValuePair<string, string>("UseWallpaper", bool.TrueString),
            new KeyValuePair<string, string>("UseIncludedWallpapers", bool.TrueString),
            new KeyValuePair<string, string>("RotateHomeWallpapers", bool.TrueString)
        });
    }

    void ResetBrowserSettings()
    {
        // No is the default button, and any answer other than Yes leaves everything unchanged.
        if (MessageBox.Show(this, "Repor o tema, o motor de pesquisa, a barra, a Nova aba, os downloads e a proteção deste perfil? Os favoritos, o histórico, os cookies, as permissões dos sites, as tarefas, os atalhos e as imagens pessoais ficam guardados.", "Repor configurações do Horizonte", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            // Only I/O and access errors are caught. In both cases the method returns before any
            // runtime state is touched, so the window keeps matching what is stored.
            ResetBrowserPreferences(preferences);
        }
        catch (IOException) { Feedback("Não foi possível repor as configurações."); return; }
        catch (UnauthorizedAccessException) { Feedback("Sem acesso às preferências deste perfil."); return; }
        protectionExceptions.Clear();
        // The refresh task is started without awaiting it, so the reset continues while it runs.
        _ = RefreshYouTubeSetupAndReload(null);
        hiddenAddressActions.Clear();
        // The address-bar buttons go back to a fixed order of four, matching the cleared hidden
        // list.
        addressActionOrder = new List<Button> { shield, translateButton, tabSearchButton, downloadsButton };
        RefreshAddressActions();
        ApplyAppearance();
        ApplyBrowserDensity();
        RefreshProfileBadge();
        RefreshFavoritesBar();
        foreach (var web in WebTabs())
        {
            // Every tab gets the default zoom as a factor: a stored 110 becomes 1.1.
            web.ZoomFactor = ReadZoom() / 100.0d;
            if (web.CoreWebView2 != null)
            {
                var profile = web.CoreWebView2.Profile;
                ApplyProfile(profile);
                // The profile keeps a chosen folder across sessions; the reset puts back the default.
                profile.DefaultDownloadFolderPath = DownloadFolder(null);
                // Balanced corresponds to the "Equilibrada" choice shown in the privacy section.
                profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Balanced;
            }
        }
        RefreshHomePages();
        RefreshToolbar(false);
        RefreshShield();
        // Nulling settingsTab skips the early return in OpenSettings and forces a rebuild, so
        // every control shows the reset values. The old tab is closed only after the new one is
        // open. At that moment the selected tab is the old settings page, so zoomTarget becomes
        // null and the zoom combo is disabled.
        var old = settingsTab;
        settingsTab = null;
        OpenSettings();
        CloseTabItem(old);
        var sections = (ListBox)((FrameworkElement)settingsTab.Content).FindName("Sections");
        // The new page is opened at the sixth navigation entry rather than the first, so the user
        // is not left on the top section after the reset.
        sections.SelectedIndex = 5;
        Feedback("Configurações repostas. O idioma e o comportamento ao iniciar aplicam-se na próxima abertura.");
    }

    /// <summary>
    /// Checks the reset end to end on a separate preferences store in a folder next to the test
    /// log. It writes a mix of resettable values and data that must be kept, resets, then reads
    /// through a fresh instance so the result comes from disk.
    /// </summary>
    void CheckResetBrowserPreferences()
    {
        string probeRoot = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(testLog), "TesteReposicao");
        var probe = new Preferences(probeRoot, false);
        probe.SetMany(new[]
        {
            new KeyValuePair<string, string>("Theme", "Claro"), new KeyValuePair<string, string>("Search", "Bing"),
            new KeyValuePair<string, string>("UseWallpaper", bool.FalseString),
            new KeyValuePair<string, string>("HomeWidgets", "clock"), new KeyValuePair<string, string>("HomeWidgetNote", "nota a conservar"),
            new KeyValuePair<string, string>("Favorites", "https://example.org/"), new KeyValuePair<string, string>("Session", "https://example.org/depois")
        });
        ResetBrowserPreferences(probe);
        var reloaded = new Preferences(probeRoot, false);
        // The check requires the following: Theme and HomeWidgets are empty, Search is the first
        // provider, and the three wallpaper flags are true. The note, favourites and session must
        // keep their exact values. Any mismatch throws.
        if (reloaded.Get("Theme", "").Length != 0 || reloaded.Provider != Preferences.Providers[0] ||
            !reloaded.Enabled("UseWallpaper", false) || !reloaded.Enabled("UseIncludedWallpapers", false) || !reloaded.Enabled("RotateHomeWallpapers", false) ||
            reloaded.Get("HomeWidgets", "").Length != 0 || reloaded.Get("HomeWidgetNote", "") != "nota a conservar" ||
            reloaded.Get("Favorites", "") != "https://example.org/" || reloaded.Get("Session", "") != "https://example.org/depois")
            throw new InvalidOperationException("A reposição de preferências não conservou os dados do perfil.");
    }
}
