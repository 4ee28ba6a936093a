/*
 * Runs an end-to-end self-test of the browser window. It checks the window chrome, maximize and
 * restore, the tab context menu, the mute button, the included wallpapers and the settings tab,
 * then awaits a fixed chain of feature checks. Each failed check throws InvalidOperationException
 * with a Portuguese message. The single catch writes that exception to testLog and shuts down with
 * exit code 1. Success writes a summary line to testLog and closes the window. The first tab's
 * core and the tab control carry state from one check to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Toolkit.Uwp.Notifications;

sealed partial class Browser : Window {
    async System.Threading.Tasks.Task RunUiTestAsync() {
        try {
            // The template is applied first so that FindName can see the named template parts.
            tabs.ApplyTemplate();
            StackPanel controls = (StackPanel)tabs.Template.FindName("WindowControls", tabs);
            StackPanel slot = (StackPanel)tabs.Template.FindName("NewTabSlot", tabs);
            // Expects exactly three window-control buttons, one element in the new-tab slot and
            // WindowChrome attached.
            if (controls.Children.Count != 3 || slot.Children.Count != 1 || WindowChrome.GetWindowChrome(this) == null)
                throw new InvalidOperationException("Os controles da janela não foram montados.");

            // Two toggles must end in Normal, so the window has to start in the Normal state.
            ToggleMaximized();
            if (WindowState != WindowState.Maximized) throw new InvalidOperationException("A janela não maximizou.");
            ToggleMaximized();
            if (WindowState != WindowState.Normal) throw new InvalidOperationException("A janela não restaurou.");

            CoreWebView2 core = await OpenTab(null, true, false);
            // Waits until the home page's .mark image has loaded with a natural width of 256,
            // which shows that the page rendered.
            await WaitForScriptValue(core, "!!document.querySelector('.mark') && document.querySelector('.mark').naturalWidth === 256", "true");
            WebView2 originalWebView = (WebView2)((TabItem)tabs.SelectedItem).Content;
            TabItem originalTab = (TabItem)tabs.SelectedItem;
            // The theme check on the context menu is skipped in high-contrast mode.
            if (!SystemParameters.HighContrast) {
                ContextMenu menu = originalTab.ContextMenu;
                menu.PlacementTarget = originalTab;
                menu.IsOpen = true;
                // Yielding lets the opened menu build and style its items before they are
                // inspected; the menu is closed before any throw.
                await Dispatcher.Yield();
                bool styled = menu.Style != null && menu.Items.OfType<MenuItem>()
                    .All(item => item.Style != null);
                menu.IsOpen = false;
                if (!styled) throw new InvalidOperationException("O menu de contexto da aba não recebeu o tema.");
            }
            core.IsMuted = true;
            RefreshTabHeader(originalTab);
            // Index 3 of the header panel is the mute button; RefreshTabHeader above updates its
            // visibility and tooltip from IsMuted.
            Button muteTabButton = (Button)((StackPanel)originalTab.Header).Children[3];
            if (muteTabButton.Visibility != Visibility.Visible ||
                !Object.Equals(muteTabButton.ToolTip, "Reativar som da aba"))
                throw new InvalidOperationException("A aba silenciada não mostrou o botão de som.");
            // A simulated click must clear IsMuted on the same core.
            muteTabButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (core.IsMuted) throw new InvalidOperationException("O botão da aba não reativou o som.");

            CoreWebView2 wallpaperTabCore = await OpenTab(null, true, false);
            TabItem wallpaperTab = (TabItem)tabs.SelectedItem;
            // Runs only with included wallpapers enabled. Both tabs' computed backgroundImage must
            // be inline JPEG data URIs and must differ, so two tabs opened in a row show different
            // wallpapers.
            if (UseIncludedWallpapers() && WallpaperEnabled()) {
                string cssProperty = "getComputedStyle(document.body).backgroundImage";
                await WaitForScriptValue(wallpaperTabCore, "!!document.querySelector('.wallpaper-credit')", "true");
                string firstWallpaper = await core.ExecuteScriptAsync(cssProperty);
                string secondWallpaper = await wallpaperTabCore.ExecuteScriptAsync(cssProperty);
                if (!firstWallpaper.Contains("data:image/jpeg;base64,") ||
                    !secondWallpaper.Contains("data:image/jpeg;base64,") ||
                    firstWallpaper == secondWallpaper)
                    throw new InvalidOperationException("Os fundos incluídos não alternaram por padrão.");
            }
            // The wallpaper tab is closed whether or not the check ran, and the original tab is
            // selected again.
            CloseTabItem(wallpaperTab);
            tabs.SelectedItem = originalTab;

            await VerifyBrowserFullScreen();

            // Two clicks must still give one settings tab: two tabs in all, settings selected, and
            // no active web core.
            settings.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            settings.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (tabs.Items.Count != 2 || tabs.SelectedItem != settingsTab || ActiveCore != null)
                throw new InvalidOperationException("As configurações não abriram numa aba única.");
            await RunSettingsInteractionTest(originalWebView);
            CheckResetBrowserPreferences();
            await TestProtectionShield();
            await RunContentProtectionTest();
            // securityText is kept for the final log line.
            string securityText = await RunSecurityTestAsync(core);
            CheckLocalDataProtection();
            await CheckHomeCustomization();
            await CheckHomeWidgets();
            if (settingsTab != null) CloseTabItem(settingsTab);
            await CheckAddressSuggestions();
            await VerifyTabRecovery();
            await CheckBrowserTools();
            CheckPersonalSetup();
            await VerifyProfileIsolation();
            await VerifyPrivateWindow();
            CheckUpdateFixture();

            CoreWebView2 second = await OpenTab(null, true, false);
            // Polls every 100 ms, for up to 12 seconds, until both tabs report the title "Nova
            // aba".
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            while ((core.DocumentTitle != "Nova aba" || second.DocumentTitle != "Nova aba") && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            if (core.DocumentTitle != "Nova aba" || second.DocumentTitle != "Nova aba")
                throw new InvalidOperationException("A página inicial não carregou nas duas abas.");

            CloseTab();
            if (tabs.Items.Count != 1 || ActiveCore != core ||
                ResolveAddress("example.org") != "https://example.org/" ||
                ResolveAddress("teste pesquisa") != "https://duckduckgo.com/?q=teste%20pesquisa")
                throw new InvalidOperationException("Falha ao fechar a aba ou interpretar o endereço.");

            // Leaves preferences set to the first startup option and an unclean saved session of
            // two addresses, with the active and pinned entries set to "0".
            preferences.Set("Startup", StartupNames[0]);
            preferences.Set("Session", "about:blank\nhttps://127.0.0.1:1/");
            preferences.Set("SessionActive", "0");
            preferences.Set("SessionPinned", "0");
            preferences.Set("SessionUnclean", "True");

            File.WriteAllText(testLog,
                "OK — barra de endereço, proteção, interface, personalização, abas fixadas, " +
                "pesquisa, favoritos HTML e downloads; " + securityText);
            // Success closes the window; the failure path exits with code 1 instead.
            Close();
        } catch (Exception e) {
            File.WriteAllText(testLog, e.ToString());
            Application.Current.Shutdown(1);
        }
    }
}
