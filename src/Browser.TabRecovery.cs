/*
 * Reopens the most recently closed tab, and runs self-checks of tab recovery and private-window
 * isolation, with small handler objects that connect the profile popup, menu and list to the
 * owning window. ReopenClosedTab takes the last address from recentlyClosedTabs and puts it back
 * if no tab opens. VerifyTabRecovery chains close, reopen, pin, group, session checkpoint,
 * closed-window save and workspace save and restore, each step depending on the tab state the
 * previous one left. VerifyPrivateWindow puts a cookie in the normal profile, opens an InPrivate
 * view in a tab, and checks that neither cookies nor preference writes cross between them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

internal sealed partial class Browser : Window {
    private async Task ReopenClosedTab() {
        // The list is used as a stack, so its last entry is the address to reopen; an empty list
        // gives -1 and the method returns without doing anything.
        int index = recentlyClosedTabs.Count - 1;
        if (index < 0) return;
        string address = recentlyClosedTabs[index];
        recentlyClosedTabs.RemoveAt(index);
        // about:blank is passed to OpenTab as null rather than as an address.
        CoreWebView2 core = await OpenTab(address == "about:blank" ? null : address, true, false);
        // If no tab opened, the address goes back where it was, clamped to the current count: with
        // three entries, index 2 is removed, the count drops to 2, and Math.Min(2, 2) appends it
        // at the end again.
        if (core == null) recentlyClosedTabs.Insert(Math.Min(index, recentlyClosedTabs.Count), address);
    }

    private async Task VerifyTabRecovery() {
        using (ProtectionFixture fixture = new ProtectionFixture()) {
            string address = fixture.Address("localhost");
            CoreWebView2 core = await OpenTab(address, true, false);
            await WaitForScriptValue(core, "window.normal === 1", "true");
            // Closes the selected tab, and the next call is expected to bring it back with the
            // same address.
            CloseTabItem((TabItem)tabs.SelectedItem);
            await ReopenClosedTab();
            if (ActiveCore == null) throw new InvalidOperationException("A aba fechada não reabriu.");
            await WaitForScriptValue(ActiveCore, "window.normal === 1", "true");
            if (ActiveCore.Source != address) throw new InvalidOperationException("A aba reaberta tem o destino errado.");
            TabItem reopened = (TabItem)tabs.SelectedItem;
            // The check below expects pinning to move the tab to index 0 and keep it selected.
            TogglePinnedTab(reopened);
            if (tabs.Items[0] != reopened || tabs.SelectedItem != reopened || !pinnedTabs.Contains(reopened)) throw new InvalidOperationException("Aba fixada fora da posição esperada.");
            TabGroup group = new TabGroup();
            group.Name = "Trabalho";
            group.Color = 2;
            // The group is collapsed before any tab joins, so adding a background tab should hide
            // it while a single strip entry appears.
            group.Collapsed = true;
            AssignTabGroup(reopened, group);
            TabItem background = tabs.Items.OfType<TabItem>().First(tab => tab != reopened && tab.Content is WebView2);
            AssignTabGroup(background, group);
            if (background.Visibility != Visibility.Collapsed || groupStrip.Children.Count != 1) throw new InvalidOperationException("O grupo não recolheu as abas em segundo plano.");
            // Takes the background tab out of the group again, so it is no longer hidden.
            AssignTabGroup(background, null);
            // sessionReady is on only around this snapshot and is turned off again before the
            // final close.
            sessionReady = true;
            WriteSessionSnapshot();
            // The pinned tab sits at index 0, so SessionPinned must read "0", and the snapshot
            // must also carry the address and mark the session as unclean.
            if (preferences.Get("SessionPinned", "") != "0" || !Lines(preferences.Get("Session", "")).Contains(address) || !preferences.Enabled("SessionUnclean", false)) throw new InvalidOperationException("O endereço não foi guardado no checkpoint da sessão.");
            SaveClosedWindow();
            ClosedWindow closed = ReadClosedWindow();
            // The address must appear in the decoded closed window but not in the raw text of the
            // settings file on disk.
            if (closed == null || !closed.Pages.Contains(address) || !closed.Pinned.Contains("0") || File.ReadAllText(Path.Combine(browserProfile.Folder, "Janelas", "configuracoes.xml")).Contains(address)) throw new InvalidOperationException("A janela fechada não foi guardada de forma cifrada.");
            // Tabs present now, used later with Except to find the ones the restore adds.
            TabItem[] existing = tabs.Items.OfType<TabItem>().ToArray();
            Preferences store = WorkspaceStore();
            Workspace workspace = new Workspace();
            workspace.Id = Guid.NewGuid().ToString("N");
            workspace.Name = "Estudo";
            workspace.Window = CaptureCurrentWindow();
            if (!WriteWorkspaces(store, new Workspace[] { workspace })) throw new InvalidOperationException("Não foi possível guardar o espaço de trabalho.");
            // A fresh store is read back; Single throws unless exactly one workspace was saved.
            Workspace saved = Workspaces(WorkspaceStore()).Single();
            if (saved.Name != "Estudo" || !saved.Window.Pages.Contains(address) || File.ReadAllText(Path.Combine(browserProfile.Folder, "Espacos", "configuracoes.xml")).Contains(address)) throw new InvalidOperationException("O espaço de trabalho não foi guardado e cifrado.");
            // Only the saved active index is passed in, so one tab should be restored.
            await RestoreWindowTabs(saved.Window, new int[] { saved.Window.Active });
            TabItem restored = (TabItem)tabs.SelectedItem;
            TabGroup restoredGroup;
            // Exactly one new tab must appear, separate from the reopened one, pinned, and in the
            // collapsed "Trabalho" group.
            if (tabs.Items.Count != existing.Length + 1 || restored == reopened || !pinnedTabs.Contains(restored) || !tabGroups.TryGetValue(restored, out restoredGroup) || restoredGroup.Name != "Trabalho" || !restoredGroup.Collapsed) throw new InvalidOperationException("A janela não recuperou a aba ativa, a fixação e o grupo.");
            // ToArray copies the added tabs first, so closing them does not change the collection
            // while it is enumerated.
            foreach (TabItem added in tabs.Items.OfType<TabItem>().Except(existing).ToArray()) CloseTabItem(added);
            tabs.SelectedItem = reopened;
            sessionReady = false;
            CloseTabItem((TabItem)tabs.SelectedItem);
        }
    }

    /// <summary>
    /// Escape closes the popup, marks the key handled and returns focus to the profile button; both
    /// fields must be set before OnKeyDown is attached.
    /// </summary>
    private sealed class PopupEscapeHandler {
        public Popup popup;
        public Browser owner;
        public PopupEscapeHandler() {
        }
        public void OnKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            popup.IsOpen = false;
            owner.profileButton.Focus();
        }
    }
    private sealed class ProfileMenuCommand {
        public Browser owner;
        public Action action;
        public ProfileMenuCommand() {
        }
        /// <summary>
        /// The profile popup is closed before the action runs.
        /// </summary>
        public void OnClick(object sender, RoutedEventArgs e) {
            owner.profilePopup.IsOpen = false;
            action();
        }
    }
    private sealed class ProfileOpener {
        public BrowserProfile profile;
        public Browser owner;
        public ProfileOpener() {
        }
        /// <summary>
        /// Starts the entry assembly again with this profile as argument; the profile is remembered
        /// only if the launch did not throw, and any error becomes a feedback message.
        /// </summary>
        public void Open() {
            try {
                LaunchBrowser(Assembly.GetEntryAssembly().Location, ProfileArgument(profile));
                owner.profileCatalog.Remember(profile);
            } catch (Exception error) {
                owner.Feedback("Não foi possível abrir o perfil. " + error.Message);
            }
        }
    }
    private sealed class ProfileListActions {
        public ListBox profiles;
        public TextBox name;
        public Browser owner;
        public ProfileListActions() {
        }
        /// <summary>
        /// After creating, the list is reloaded and the new profile selected by Id; Single throws
        /// unless exactly one entry matches, and the name box is cleared only on success.
        /// </summary>
        public void Create() {
            try {
                BrowserProfile created = owner.profileCatalog.Create(name.Text);
                BrowserProfile[] list = owner.profileCatalog.List();
                profiles.ItemsSource = list;
                profiles.SelectedItem = list.Single(profile => profile.Id == created.Id);
                name.Clear();
                owner.Feedback("Perfil criado. Seleciona Abrir perfil para começar.");
            } catch (Exception error) {
                owner.Feedback("Não foi possível criar o perfil. " + error.Message);
            }
        }
        public void OpenSelected() {
            // A missing selection and the profile already open in this window are both refused
            // with feedback instead of a launch.
            BrowserProfile selected = profiles.SelectedItem as BrowserProfile;
            if (selected == null) owner.Feedback("Seleciona um perfil.");
            else if (selected.Id == owner.browserProfile.Id) owner.Feedback("Este perfil já está aberto nesta janela.");
            else {
                try {
                    LaunchBrowser(Assembly.GetEntryAssembly().Location, ProfileArgument(selected));
                    owner.profileCatalog.Remember(selected);
                } catch (Exception error) {
                    owner.Feedback("Não foi possível abrir o perfil. " + error.Message);
                }
            }
        }
    }

    private async Task VerifyPrivateWindow() {
        CoreWebView2 core = ActiveCore;
        int ownedWindows = OwnedWindows.Count;
        // Raises Click directly; the popup must open anchored to the button, offer "Nova janela
        // privada" and create no owned window.
        profileButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        bool opened = profilePopup.IsOpen && profilePopup.PlacementTarget == profileButton && profileMenu.Children.OfType<Button>().Any(item => AutomationProperties.GetName(item) == "Nova janela privada") && OwnedWindows.Count == ownedWindows;
        if (!opened) throw new InvalidOperationException("O painel de perfis não abriu junto à barra.");
        profilePopup.IsOpen = false;
        // A cookie in the normal profile gives the isolation check something that could leak.
        CoreWebView2Cookie cookie = core.Profile.CookieManager.CreateCookie("horizonte_privacidade", "normal", "example.test", "/");
        core.Profile.CookieManager.AddOrUpdateCookie(cookie);
        WebView2 view = new WebView2();
        TabItem tab = AddTab("Teste de janela privada", view);
        tabs.SelectedItem = tab;
        try {
            // The new view shares the environment but gets its own profile name with InPrivate
            // mode on.
            CoreWebView2ControllerOptions options = core.Environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = "HorizontePrivado";
            options.IsInPrivateModeEnabled = true;
            await view.EnsureCoreWebView2Async(core.Environment, options);
            CoreWebView2Profile privateProfile = view.CoreWebView2.Profile;
            // The private profile must report InPrivate and hold no cookie for the test host.
            bool isolated = privateProfile.IsInPrivateModeEnabled && (await privateProfile.CookieManager.GetCookiesAsync("https://example.test/")).Count == 0;
            if (!isolated) throw new InvalidOperationException("A janela privada recebeu dados do perfil normal.");
            // A preferences object built with true must not persist: a fresh private instance
            // reads "" and a fresh normal one still matches the current Search value.
            Preferences privatePreferences = new Preferences(browserProfile.Folder, true);
            privatePreferences.Set("Search", "Google");
            if (new Preferences(browserProfile.Folder, true).Get("Search", "") != "" || new Preferences(browserProfile.Folder).Get("Search", "") != preferences.Get("Search", "")) throw new InvalidOperationException("As preferências da janela privada saíram da memória.");
        } finally {
            CloseTabItem(tab);
            core.Profile.CookieManager.DeleteCookie(cookie);
        }
    }
}
