/*
 * Drives the browser's settings, history, favorites and new-tab controls from code and checks
 * after each step that the window, the stored preferences and the WebView2 profile changed as
 * expected. The first mismatch throws InvalidOperationException with a Portuguese message. All
 * steps share one window and run in a fixed order, so later checks depend on state left by earlier
 * ones, such as the selected section, the chosen search provider and which tab is selected. Clicks
 * are simulated by raising ButtonBase.ClickEvent directly. A nested class starts filter updates on
 * load outside test runs, and on close it stops the timer and disposes the filter process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Web.Script.Serialization;
using System.Windows.Data;
using System.Windows.Resources;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

internal sealed partial class Browser : Window
{
    /// <summary>
    /// Reads firstView.CoreWebView2.Profile with no null check, so firstView must already be
    /// initialized, and settingsTab must already hold the settings panel.
    /// </summary>
    private async Task RunSettingsInteractionTest(Microsoft.Web.WebView2.Wpf.WebView2 firstView)
    {
        FrameworkElement panel = (FrameworkElement)settingsTab.Content;
        ListBox sections = (ListBox)panel.FindName("Sections");
        // Nine sidebar sections with exactly one visible card means only the selected section's
        // card is shown.
        if (sections.Items.Count != 9 || settingsOptions.Children.OfType<Border>().Count(card => card.Visibility == Visibility.Visible) != 1) throw new InvalidOperationException("Navegação lateral das configurações.");
        WrapPanel popularLinks = (WrapPanel)panel.FindName("SettingsPopularLinks");
        if (popularLinks.Children.Count != 4) throw new InvalidOperationException("Atalhos das configurações mais usadas incompletos.");
        // Single means exactly one button name must contain each word. Privacidade is clicked
        // last, so the selection must end on section 0.
        foreach (string shortcut in new[] { "Widgets", "Privacidade" }) popularLinks.Children.OfType<Button>().Single(button => AutomationProperties.GetName(button).Contains(shortcut)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (sections.SelectedIndex != 0) throw new InvalidOperationException("O atalho de privacidade não abriu a secção correta.");
        TextBox query = (TextBox)panel.FindName("SettingsQuery");
        // The query has no accents, yet the match must start with the accented "Limpar histórico".
        query.Text = "limpar historico";
        StackPanel matches = (StackPanel)panel.FindName("SettingsMatches");
        // SingleOrDefault gives null when nothing matches but throws if two or more buttons are
        // listed.
        Button firstMatch = matches.Children.OfType<Button>().SingleOrDefault();
        if (firstMatch == null || !AutomationProperties.GetName(firstMatch).StartsWith("Limpar histórico")) throw new InvalidOperationException("A pesquisa das configurações não encontrou a opção sem acentos.");
        firstMatch.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Opening a result is expected to clear the query, keep section 0 selected and collapse
        // the result list.
        if (query.Text.Length != 0 || sections.SelectedIndex != 0 || matches.Visibility != Visibility.Collapsed) throw new InvalidOperationException("O resultado não abriu a secção correta.");
        // Index 3 must be "Pesquisa e aparência". The compact toggle and the button order list
        // below are also reached through sections.Items[3].
        sections.SelectedIndex = 3;
        if (((TextBlock)panel.FindName("SectionTitle")).Text != "Pesquisa e aparência" || settingsOptions.Children.OfType<Border>().Count(card => card.Visibility == Visibility.Visible) != 1) throw new InvalidOperationException("A secção selecionada não foi apresentada.");
        // Activates the window and scrolls each selector into view, with a layout pass, before
        // CheckSelectorKeyboard gets it.
        Activate();
        settingsSearch.BringIntoView();
        UpdateLayout();
        CheckSelectorKeyboard(settingsSearch, Key.Down);
        settingsZoom.BringIntoView();
        UpdateLayout();
        CheckSelectorKeyboard(settingsZoom, Key.Up);
        // Zoom items are percentages: 125 must give the current tab a ZoomFactor of 1.25, within
        // 0.001 for floating-point error.
        settingsZoom.SelectedItem = 125;
        if (Math.Abs(firstView.ZoomFactor - 1.25) > .001) throw new InvalidOperationException("Zoom da aba.");
        settingsDefaultZoom.SelectedItem = 110;
        settingsSearch.SelectedItem = "Bing";
        // Builds a fresh Preferences from the HorizonteTest folder beside the test log, so the
        // check reads saved values and not the in-memory ones.
        Preferences stored = new Preferences(Path.Combine(Path.GetDirectoryName(testLog), "HorizonteTest"), false);
        // With Bing selected, "teste pesquisa" must resolve to a Bing search URL with the space
        // encoded as %20, and the home page form must post to Bing.
        if (stored.Provider != "Bing" || stored.Get("DefaultZoom", "") != "110" || ResolveAddress("teste pesquisa") != "https://www.bing.com/search?q=teste%20pesquisa" || !HomePage.Contains("action='https://www.bing.com/search'")) throw new InvalidOperationException("Preferências guardadas.");
        CoreWebView2Profile profile = firstView.CoreWebView2.Profile;
        // Denies the camera for one origin, then expects that origin among the profile's
        // non-default permission settings.
        await profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera, "https://example.test", CoreWebView2PermissionState.Deny);
        IReadOnlyList<CoreWebView2PermissionSetting> permissions = await profile.GetNonDefaultPermissionSettingsAsync();
        if (!permissions.Any(entry => entry.PermissionOrigin.Contains("example.test") && entry.PermissionState == CoreWebView2PermissionState.Deny)) throw new InvalidOperationException("Permissão por site.");
        settingsSearch.SelectedItem = "DuckDuckGo";
        ComboBox theme = settingsOptions.Children.OfType<Border>().Select(card => (StackPanel)card.Child).SelectMany(SettingControls).OfType<ComboBox>().First(combo => AutomationProperties.GetName(combo) == "Tema");
        theme.SelectedItem = "Claro";
        // The light theme must reach the app and the WebView2 color scheme, and the
        // window-controls panel in the tab template must have three children.
        if (!UseLightTheme() || profile.PreferredColorScheme != CoreWebView2PreferredColorScheme.Light || ((StackPanel)tabs.Template.FindName("WindowControls", tabs)).Children.Count != 3) throw new InvalidOperationException("Tema claro e controles da janela.");
        theme.SelectedItem = "Escuro";
        // Finds the compact toggle in section 3's card through the SettingsSection stored in the
        // list item's Tag.
        CheckBox compact = SettingControls((Panel)((SettingsSection)((ListBoxItem)sections.Items[3]).Tag).Card.Child).OfType<CheckBox>().Single(toggle => object.Equals(toggle.Content, "Usar barra e abas compactas"));
        // Sets the state first and then raises Click, so the handler reads the new value. Raising
        // Click does not toggle the box itself.
        compact.IsChecked = true; compact.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Compact mode makes the address bar 33 high and stores CompactChrome. Normal mode
        // restores 38.
        if (address.Height != 33 || !preferences.Enabled("CompactChrome", false)) throw new InvalidOperationException("O modo compacto não foi aplicado.");
        compact.IsChecked = false; compact.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (address.Height != 38) throw new InvalidOperationException("O tamanho normal da barra não foi restaurado.");
        // Adds a cookie and clears only cookies, so none may remain for that origin.
        CoreWebView2Cookie cookie = profile.CookieManager.CreateCookie("horizonte_test", "1", "example.test", "/");
        profile.CookieManager.AddOrUpdateCookie(cookie);
        await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies);
        var isolatedCookies = await profile.CookieManager.GetCookiesAsync("https://example.test/");
        if (isolatedCookies.Count != 0) throw new InvalidOperationException("Limpeza isolada de cookies.");
        // History and cache are cleared in separate calls, and nothing is checked after them.
        await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.BrowsingHistory);
        await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);
        // Collects toggles from every card, visible or not, so options outside the current section
        // can be found.
        CheckBox[] toggles = settingsOptions.Children.OfType<Border>().Select(card => (StackPanel)card.Child).SelectMany(SettingControls).OfType<CheckBox>().ToArray();
        CheckBox shortcutsOption = toggles.First(toggle => (string)toggle.Content == "Mostrar atalhos na nova aba");
        shortcutsOption.IsChecked = false; shortcutsOption.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Turning off shortcuts must drop the shortcuts widget from the generated home page.
        if (HomePage.Contains("data-widget='shortcuts'")) throw new InvalidOperationException("Ocultar atalhos pela aba de configurações.");
        CheckBox confirmCheckBox = toggles.First(toggle => (string)toggle.Content == "Confirmar ao fechar uma janela com várias abas");
        confirmCheckBox.IsChecked = true; confirmCheckBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var buttonSection = ((SettingsSection)((ListBoxItem)sections.Items[3]).Tag).Card; var buttonControls = SettingControls((Panel)buttonSection.Child).ToArray();
        var buttonOrder = buttonControls.OfType<ListBox>().Single(item => AutomationProperties.GetName(item) == "Ordem dos botões da barra de endereço");
        // Selects the downloads button in the order list, moves it left and hides it. After that
        // it must be collapsed and sit at index 2.
        buttonOrder.SelectedIndex = addressActionOrder.IndexOf(downloadsButton);
        buttonControls.OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Mover para a esquerda").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        buttonControls.OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Ocultar ou mostrar botão").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (downloadsButton.Visibility != Visibility.Collapsed || addressActionOrder.IndexOf(downloadsButton) != 2) throw new InvalidOperationException("A ordem ou a visibilidade dos botões não foi aplicada.");
        // Even with its button hidden, the downloads popup must still open, anchored to the
        // settings button.
        OpenDownloads();
        if (!downloadsPopup.IsOpen || downloadsPopup.PlacementTarget != settings) throw new InvalidOperationException("O painel deixou de abrir quando o botão foi ocultado.");
        CloseDownloads();
        // Records and saves a visit before opening history, so the search below has a known entry.
        RecordHistoryVisit("https://historico-teste.example/relatorio", "Relatório local de teste");
        SaveVisits();
        OpenHistory();
        FrameworkElement historyView = (FrameworkElement)historyTab.Content;
        TextBox historyQuery = (TextBox)historyView.FindName("HistoryQuery");
        // This unaccented query must find the accented title "Relatório local de teste".
        historyQuery.Text = "relatorio local";
        ListBox historyList = (ListBox)historyView.FindName("HistoryList");
        // One result must form exactly one group in the list's collection view.
        if (historyList.Items.Count != 1 || ((ListCollectionView)historyList.ItemsSource).Groups.Count != 1) throw new InvalidOperationException("Pesquisa ou agrupamento do histórico incorreto.");
        Button historyOpen = (Button)historyView.FindName("HistoryOpen");
        Border historyEmpty = (Border)historyView.FindName("HistoryEmpty");
        // With nothing selected, Open stays disabled and the empty-state border stays hidden.
        if (historyOpen.IsEnabled || historyEmpty.Visibility != Visibility.Collapsed) throw new InvalidOperationException("O histórico não apresentou ações coerentes com a seleção.");
        historyList.SelectedIndex = 0;
        if (!historyOpen.IsEnabled) throw new InvalidOperationException("A ação da visita ficou desativada.");
        // A query that matches nothing must show the empty state and disable Open.
        historyQuery.Text = "nenhuma-visita-tem-este-nome";
        if (historyEmpty.Visibility != Visibility.Visible || historyOpen.IsEnabled) throw new InvalidOperationException("O histórico não mostrou o estado sem resultados.");
        CloseTabItem(historyTab);
        tabs.SelectedItem = settingsTab;
        // Waits 150 ms after reselecting settings, then activates and lays out again before the
        // focus check.
        await Task.Delay(150);
        Activate(); UpdateLayout();
        // The ampersand in the name tests escaping: the bookmark HTML is decoded and must hold the
        // original name.
        FavoriteEntry entry = new FavoriteEntry { Url = "https://favorito.example/", Name = "Página & notícias", Folder = "Leitura" };
        if (!SaveFavorites(new[] { entry }) || !SaveOption("ShowFavoritesBar", "True")) throw new InvalidOperationException("Não foi possível guardar favoritos de teste.");
        RefreshFavoritesBar();
        // Checks that the folder was saved, that the name survives export, and that the single bar
        // button's context menu has one item.
        if (ReadFavorites().Single().Folder != "Leitura" || !WebUtility.HtmlDecode(BookmarkHtml(ReadFavorites())).Contains("Página & notícias") || favoritesBar.Children.OfType<Button>().Single().ContextMenu.Items.Count != 1) throw new InvalidOperationException("Pastas de favoritos ou barra de favoritos inválidas.");
        Button settingsNewTab = (Button)panel.FindName("SettingsNewTab");
        settingsNewTab.Focus(); settingsNewTab.UpdateLayout();
        Border newTabSurface = (Border)settingsNewTab.Template.FindName("NewTabSurface", settingsNewTab);
        // Keyboard focus must be visible: the template's NewTabSurface border brush must not be
        // transparent.
        if (!settingsNewTab.IsKeyboardFocused || newTabSurface.BorderBrush == Brushes.Transparent) throw new InvalidOperationException("O foco do botão Nova aba não está visível.");
        int previousTabs = tabs.Items.Count;
        settingsNewTab.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        TabItem createdTab = (TabItem)tabs.SelectedItem;
        if (tabs.Items.Count != previousTabs + 1 || !(createdTab.Content is Microsoft.Web.WebView2.Wpf.WebView2)) throw new InvalidOperationException("O botão das configurações não abriu uma nova aba.");
        // Polls every 25 ms, for up to 5 seconds, until the new tab's CoreWebView2 exists.
        DateTime createDeadline = DateTime.UtcNow.AddSeconds(5);
        while (((Microsoft.Web.WebView2.Wpf.WebView2)createdTab.Content).CoreWebView2 == null && DateTime.UtcNow < createDeadline) await Task.Delay(25);
        if (((Microsoft.Web.WebView2.Wpf.WebView2)createdTab.Content).CoreWebView2 == null) throw new InvalidOperationException("O conteúdo da nova aba não carregou.");
        // Closes the test tab and reselects settings, so the window ends on the settings tab.
        CloseTabItem(createdTab);
        tabs.SelectedItem = settingsTab;
    }
    /// <summary>
    /// Holds the timer and owning window shared by both handlers. On load, only when no test log is
    /// set, starts the timer and awaits UpdateFilters(false).
    /// </summary>
    private sealed class FilterTimerHandlers { public DispatcherTimer timer; public Browser owner; public async void OnLoaded(object sender, RoutedEventArgs e) { if (owner.testLog == null) { timer.Start(); await owner.UpdateFilters(false); } } 
    /// <summary>
    /// Stops the timer and disposes the filter process if one was created.
    /// </summary>
    public void OnClosed(object sender, EventArgs e) { timer.Stop(); if (owner.filterProcess != null) owner.filterProcess.Dispose(); } }
}
