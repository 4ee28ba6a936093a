/*
 * Settings-panel handlers for a WebView2-based browser window: clearing profile data after
 * confirmation, listing and revoking stored site permissions, and saving the download folder,
 * never-suspend hosts, startup pages, home URL and custom search engine, plus opening favorites
 * from a menu. Each handler validates its input first, reports problems or success through
 * Feedback, and stores values through SaveOption or preferences. When Profile() returns null, the
 * profile-based handlers stop early with a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using System.Windows.Threading;
using WinMedia = System.Windows.Media;
using System.Windows;
using System.Windows.Interop;

sealed partial class Browser : Window {
    async void ClearBrowsingCookies_Click(object sender, RoutedEventArgs e) => await ClearData(CoreWebView2BrowsingDataKinds.Cookies, "os cookies de todos os sites deste perfil. Podes ter de voltar a iniciar sessão");
    /// <summary>
    /// Loads the profile's non-default permission settings, keeps only kinds listed in SiteKinds,
    /// and wraps each in a PermissionRow for the list. Load failures are shown through Feedback
    /// instead of being thrown, since callers do not await this method.
    /// </summary>
    async void RefreshSitePermissions() { var list = sitePermissions; var profile = Profile(); if (list == null || profile == null) return; try { var all = await profile.GetNonDefaultPermissionSettingsAsync(); list.ItemsSource = all.Where(item => SiteKinds.Contains(item.PermissionKind)).Select(item => new PermissionRow { Setting = item }).ToArray(); } catch (Exception e) { Feedback("Falha ao carregar permissões: " + e.Message); } }
    async void RevokeSitePermission_Click(object sender, RoutedEventArgs e) {
        PermissionRow row = sitePermissions.SelectedItem as PermissionRow; var profile = Profile(); if (row == null || profile == null) { Feedback("Seleciona primeiro uma permissão guardada."); return; }
        // The origin's trailing slash is trimmed before the state is set to Deny. The list is then
        // reloaded so it shows the stored state.
        try { await ChangeSitePermission(profile, row.Setting.PermissionOrigin.TrimEnd('/'), row.Setting.PermissionKind, CoreWebView2PermissionState.Deny); Feedback("Acesso revogado."); RefreshSitePermissions(); } catch (Exception ex) { Feedback("Não foi possível revogar o acesso: " + ex.Message); }
    }
    async void ClearDiskCache_Click(object sender, RoutedEventArgs e) => await ClearData(CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache, "a cache de disco e a cache offline dos sites deste perfil");
    /// <summary>
    /// The confirmation dialog defaults to No. Only a kind exactly equal to BrowsingHistory also
    /// wipes the window's own history state. For example, CacheStorage|DiskCache fails that
    /// equality test, so only WebView2 data is removed.
    /// </summary>
    async Task ClearData(CoreWebView2BrowsingDataKinds kind, string details) {
        var profile = Profile(); if (profile == null) { Feedback("Abre primeiro uma aba de navegação."); return; }
        if (MessageBox.Show(this, "Esta ação elimina " + details + ".", "Confirmar eliminação", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Private windows leave the closed-window store untouched. The in-memory lists are cleared
        // before SaveVisits and SaveSearchChoices, so the files store the empty state.
        try { await profile.ClearBrowsingDataAsync(kind); if (kind == CoreWebView2BrowsingDataKinds.BrowsingHistory) { visits.Clear(); historyVisits.Clear(); SaveOption("HiddenAddressSuggestions", ""); if(refreshHistory != null) refreshHistory(); recentlyClosedTabs.Clear(); if(!privateWindow) ClosedWindowStore().Set("LastClosedWindow", ""); searchChoices.Clear(); pendingSearchClicks.Clear(); CloseAddressSuggestions(); SaveVisits(); SaveSearchChoices(); RefreshHomePages(); } Feedback("Dados eliminados."); }
        catch (Exception ex) { Feedback("Falha ao limpar os dados: " + ex.Message); }
    }
    async void SuspendResources_Click(object sender, RoutedEventArgs e) => await SuspendInactiveTabs();
    /// <summary>
    /// Same action as the resources button above.
    /// </summary>
    async void SuspendTabsNow_Click(object sender, RoutedEventArgs e) => await SuspendInactiveTabs();
    void ChooseDownloads_Click(object sender, RoutedEventArgs e) {
        // The chosen folder is checked for writing before it is stored. The text box changes only
        // if SaveOption succeeds, so the shown path matches the stored one.
        using (var dialog = new WinForms.FolderBrowserDialog { SelectedPath = downloadFolder.Text }) { if (dialog.ShowDialog() != WinForms.DialogResult.OK) return; try { CheckDownloadFolder(dialog.SelectedPath); } catch (IOException) { Feedback("Não foi possível escrever nessa pasta."); return; } catch (UnauthorizedAccessException) { Feedback("Sem acesso de escrita a essa pasta."); return; } if (!SaveOption("DownloadFolder", dialog.SelectedPath)) return; downloadFolder.Text = dialog.SelectedPath; }
    }
    async void SaveNeverSuspendHosts_Click(object sender, RoutedEventArgs e) {
        // One invalid line aborts the whole save, and nothing is stored.
        var hosts = new List<string>(); foreach (string text in Lines(neverSuspendHostsText.Text)) { string host; if (!TrySuspensionHost(text, out host)) { Feedback("Domínio inválido: " + text); return; } hosts.Add(host); }
        // Duplicates are dropped case-insensitively and the first spelling is kept. For example,
        // "Example.com" and "example.com" become one entry.
        string hostText = string.Join("\n", hosts.Distinct(StringComparer.OrdinalIgnoreCase));
        // The normalized list is written back to the box. Suspension runs again so the changed
        // exemptions take effect.
        if (!SaveOption("NeverSuspendHosts", hostText)) return; neverSuspendHostsText.Text = hostText; Feedback("Sites sempre ativos guardados."); await SuspendInactiveTabs();
    }
    void SaveCustomHomePages_Click(object sender, RoutedEventArgs e) {
        // Lines are all-or-nothing as above but are not deduplicated.
        var saved = new List<string>(); foreach (string raw in Lines(customHomePagesText.Text)) { string url; if (!TryWebUrl(raw, out url)) { Feedback("Endereço inválido: " + raw); return; } saved.Add(url); }
        SaveOption("StartupPages", string.Join("\n", saved));
    }
    void SaveCustomHomeUrl_Click(object sender, RoutedEventArgs e) {
        // Empty input stores an empty string, which clears the home URL instead of rejecting the
        // input.
        string raw = customHomeUrlText.Text.Trim(), url = ""; if (raw.Length > 0 && !TryWebUrl(raw, out url)) { Feedback("Indica um endereço HTTP ou HTTPS válido."); return; } SaveOption("HomeUrl", url);
    }
    void SaveCustomSearch_Click(object sender, RoutedEventArgs e) {
        string endpoint, parameter = customSearchParameter.Text.Trim();
        if (!TryWebUrl(customSearchEndpoint.Text.Trim(), out endpoint) || new Uri(endpoint).Scheme != "https" || new Uri(endpoint).Query.Length > 0 || new Uri(endpoint).Fragment.Length > 0 || !Regex.IsMatch(parameter, "^[a-zA-Z0-9_-]+$")) { Feedback("Indica um URL HTTPS sem parâmetros nem fragmento e um nome como q."); return; }
        // Both keys are written in a single SetMany call, then home pages are refreshed.
        try { preferences.SetMany(new[] { new KeyValuePair<string, string>("CustomEndpoint", endpoint), new KeyValuePair<string, string>("CustomParameter", parameter) }); RefreshHomePages(); Feedback("Motor personalizado guardado."); } catch (IOException) { Feedback("Não foi possível guardar o motor."); } catch (UnauthorizedAccessException) { Feedback("Sem acesso ao ficheiro de preferências."); }
    }
    /// <summary>
    /// The entry comes from the clicked element's DataContext. Anything that is not a FavoriteEntry
    /// is ignored.
    /// </summary>
    async void FavoriteFromMenu_Click(object sender, RoutedEventArgs e) { var favorite = ((FrameworkElement)sender).DataContext as FavoriteEntry; if (favorite == null) return; await OpenTab(favorite.Url, true); }
    /// <summary>
    /// Same as the handler above, except that false is passed as the third argument to OpenTab.
    /// </summary>
    async void FavoriteFromMenuInTab_Click(object sender, RoutedEventArgs e) { var favorite = ((FrameworkElement)sender).DataContext as FavoriteEntry; if (favorite == null) return; await OpenTab(favorite.Url, true, false); }
}
