/*
 * Handles the window's update check and install, restores a closed window's tabs, and runs two
 * self-checks of address-bar suggestions. On load it reads the update channel, restores a stored
 * offer, checks for updates and shows the update notification. Checking and installing share the
 * checkingUpdates and installingUpdate flags, so neither starts while the other runs, and both
 * refresh the update controls in a finally block. Installing holds an exclusive lock file in the
 * update profile folder while staging, then sets restartForUpdate and closes the window. The
 * self-checks drive a controlled tab whose requests to .test hosts are answered from memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;

internal sealed partial class Browser : Window {
    /// <summary>
    /// Returns at once when testLog is set, so update handling never runs alongside it.
    /// </summary>
    private async void HandleWindowLoaded(object sender, RoutedEventArgs e) {
        if (testLog != null) return;
        if (launchFromWindowsNotification) {
            try {
                    UpdateNotification()
                    .RegisterActivation();
            } catch (Exception) { }
            // ContextIdle priority runs the settings view only after pending layout and input work
            // on the dispatcher.
            await Dispatcher.InvokeAsync(ShowUpdateSettings, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        LoadUpdateChannel();
        RestoreUpdateOffer();
        if (updateChannel != null)
            await CheckForUpdates();
        if (!launchFromWindowsNotification) ShowUpdateNotification(false);
    }
    private async Task CheckForUpdates() {
        if (checkingUpdates || installingUpdate || updateChannel == null) return;
        // The channel is captured so that a result which arrives after the channel has changed can
        // be dropped.
        var channel = updateChannel;
        checkingUpdates = true; updateStatus = "A procurar atualizações…"; RefreshUpdateControls();
        try {
            var manifest = await UpdateService.FetchManifest(channel);
            // The return still passes through finally, so checkingUpdates is cleared.
            if (channel != updateChannel) return;
            // Only when ApplyUpdateOffer accepts the manifest is it stored under UpdateOffer.
            if (ApplyUpdateOffer(manifest, channel)) {
                preferences.Set("UpdateOffer", manifest);
                updateStatus = "Versão " + offeredUpdate.Version + " disponível.";
            } else updateStatus = offeredUpdate == null ? "O Horizonte está atualizado." : "Versão " + offeredUpdate.Version + " disponível.";
        } catch (Exception ex) {
            // Failures from a channel that is no longer current are dropped without a message.
            if (channel == updateChannel) updateStatus = "Não foi possível verificar atualizações. " + ex.Message;
        } finally { checkingUpdates = false; RefreshUpdateControls(); }
    }
    private async Task InstallOfferedUpdate() {
        if (offeredUpdate == null || updateChannel == null || installingUpdate || checkingUpdates) return;
        installingUpdate = true; updateStatus = "A descarregar e validar a atualização…"; RefreshUpdateControls();
        try {
            Directory.CreateDirectory(updateProfileFolder);
            // FileShare.None makes this constructor throw while another holder has the lock open,
            // and the catch below turns that into a status message.
            using (var updateLock = new FileStream(Path.Combine(updateProfileFolder, "atualizacao.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                var channel = updateChannel;
                Version applied;
                // Blocks a downgrade: a profile with UpdateInstalled 2.1 and an offer of 2.0
                // throws here. A missing or unparsable value makes TryParse fail, and staging goes
                // ahead.
                if (Version.TryParse(new Preferences(updateProfileFolder, false).Get("UpdateInstalled", ""), out applied) && applied > new Version(offeredUpdate.Version))
                    throw new InvalidOperationException("Já existe uma versão mais recente neste perfil.");
                var transaction = await UpdateService.Stage(updateProfileFolder, offeredManifest, channel);
                launchAfterExit = InstallPreparedUpdate(transaction, channel);
            }
            // The lock is already released here, because the using block has ended before Close.
            restartForUpdate = true; Close();
        } catch (Exception ex) {
            updateStatus = "Não foi possível instalar a atualização. " + ex.Message;
        } finally { installingUpdate = false; RefreshUpdateControls(); }
    }
    private async void UpdateNowClicked(object sender, RoutedEventArgs e) {
        if (updateChannel == null) { updateStatus = "As atualizações online ainda não estão disponíveis nesta edição."; RefreshUpdateControls(); return; }
        // The second test reads offeredUpdate again, since the check may have just set it.
        if (offeredUpdate == null) await CheckForUpdates();
        if (offeredUpdate != null) await InstallOfferedUpdate();
    }
    private async Task RestoreWindowTabs(ClosedWindow snapshot, int[] selected = null) {
        // Slots keep their snapshot positions, so pinned indices and Active still point at the
        // right tab. Pages that are skipped or fail to open stay null.
        var restored = new TabItem[snapshot.Pages.Length];
        foreach (var index in selected ?? Enumerable.Range(0, snapshot.Pages.Length).ToArray()) {
            var page = snapshot.Pages[index];
            if (!IsRestorablePage(page)) continue;
            // about:blank is opened as a tab with no address.
            var opened = await OpenTab(page == "about:blank" ? null : page, true, false);
            if (opened != null) restored[index] = (TabItem)tabs.SelectedItem;
        }
        foreach (var pinned in snapshot.Pinned ?? new string[0]) {
            int index;
            // Pinned entries are index strings; unparsable, out-of-range or unrestored entries are
            // ignored.
            if (!int.TryParse(pinned, out index) || index < 0 || index >= restored.Length || restored[index] == null) continue;
            pinnedTabs.Add(restored[index]);
            RefreshTabHeader(restored[index]);
        }
        if (snapshot.Active >= 0 && snapshot.Active < restored.Length && restored[snapshot.Active] != null) tabs.SelectedItem = restored[snapshot.Active];
        RestoreTabGroups(restored, snapshot.Groups ?? "");
    }
    /// <summary>
    /// Fails loudly if typing a prefix of a frequently visited site does not put
    /// that site ahead of the search suggestion, or if the destination picked
    /// after a repeated search is not learned.
    /// </summary>
    private async Task CheckFrequentSiteSuggestion() {
        const string frequentSite = "https://www.youtube.com/";
        // Two pages on one origin, with counts 8 and 9; the expected suggestion is the origin
        // root, not either page.
        visits["https://www.youtube.com/watch?v=um"] = 8;
        visits["https://www.youtube.com/watch?v=dois"] = 9;
        address.Focus();
        // The check expects the popup to be open after this text, with the site root selected
        // first and a search entry second.
        address.Text = "youtub";
        if (!addressPopup.IsOpen || addressResults.Items.Count < 2 || ((AddressResult)addressResults.SelectedItem).Destination != frequentSite || !((AddressResult)addressResults.Items[1]).Label.StartsWith("Pesquisar por ", StringComparison.Ordinal))
            throw new InvalidOperationException("Site frequente: o destino não foi priorizado sobre a pesquisa.");
        await CheckLearningFromSearchResults();
        // The upper-case query must find the choice learned for the lower-case search, so the
        // lookup has to ignore case.
        if (FindFrequentSite("VÍDEOS DE TESTE") != "https://site-frequente.test/")
            throw new InvalidOperationException("A pesquisa repetida não sugeriu o site escolhido.");
        // A three-letter prefix must not resolve to a site.
        if (FindFrequentSite("you") != null) throw new InvalidOperationException("Um prefixo curto não deve abrir um site automaticamente.");
        SaveSearchChoices();
    }
    /// <summary>
    /// Runs the same search three times in a controlled tab and each time follows
    /// the result to the same site, so that the shell can learn that destination.
    /// </summary>
    private async Task CheckLearningFromSearchResults() {
        const string searchEndpoint = "https://pesquisa-frequente.test/pesquisa";
        const string frequentSite = "https://site-frequente.test/";
        const string searchText = "vídeos de teste";
        // A fresh check always starts without an earlier learned choice for this search and restores
        // the stored search preferences at the end, even when the check fails.
        searchChoices.Remove(searchText);
        // Current values are saved, with defaults from defaultSearchPreferences when a key is
        // unset, so the finally block can write them back.
        var previous = new[] { "Search", "CustomEndpoint", "CustomParameter" }.Select(key => new KeyValuePair<string, string>(key, preferences.Get(key, defaultSearchPreferences[key]))).ToArray();
        // A custom engine on the .test host with parameter q makes ResolveAddress(searchText)
        // produce a search address that the handler below can answer.
        preferences.SetMany(new[] { new KeyValuePair<string, string>("Search", "Personalizado"), new KeyValuePair<string, string>("CustomEndpoint", searchEndpoint), new KeyValuePair<string, string>("CustomParameter", "q") });
        var core = await OpenTab(null, true, false);
        var controlledTab = (TabItem)tabs.SelectedItem;
        try {
            // Only document requests to .test hosts reach the handler, and the handler also
            // ignores any host other than these two.
            core.AddWebResourceRequestedFilter("https://*.test/*",
                CoreWebView2WebResourceContext.Document,
                CoreWebView2WebResourceRequestSourceKinds.Document);
            core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
                var host = new Uri(e.Request.Uri).IdnHost;
                if (host != "pesquisa-frequente.test" && host != "site-frequente.test") return;
                var body = host == "pesquisa-frequente.test"
                    ? "<!doctype html><title>Pesquisa de teste</title><a id='resultado' href='https://site-frequente.test/'>Resultado</a>"
                    : "<!doctype html><title>Destino de teste</title>";
                // Pages are served from memory with no-store, so each round loads a fresh page.
                e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(body)), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
            };
            // Three rounds of search, click and arrival make the repeated search that the choice
            // is learned from.
            for (var attempt = 0; attempt < 3; attempt++) {
                core.Navigate(ResolveAddress(searchText));
                await WaitForScriptValue(core, "document.title", "\"Pesquisa de teste\"");
                await ClickHomeControl(core, "#resultado");
                await WaitForScriptValue(core, "document.title", "\"Destino de teste\"");
                // After the last search, keep waiting for further navigations while
                // the learned site is not yet suggested.
                while (attempt == 2 && FindFrequentSite(searchText) != frequentSite) {
                    var navigation = NextNavigation(core);
                    // Each further navigation gets 150 ms; the loop stops when none comes or when
                    // the site is suggested.
                    if (await Task.WhenAny(navigation, Task.Delay(150)) != navigation) break;
                }
            }
        } finally {
            preferences.SetMany(previous);
            // The controlled tab is closed even when a wait or click throws.
            CloseTabItem(controlledTab);
        }
    }
}
