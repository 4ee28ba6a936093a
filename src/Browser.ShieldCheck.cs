/*
 * Runs an end-to-end self-test of the content protection: it first asks the filter process whether
 * two known ad and tracker scripts are blocked, then loads a local fixture page in real tabs and
 * drives the shield button and toggle as a user would. Page state is read back through
 * WaitForPage, which polls a script in the page. The same partial class also vets navigations, so
 * that home-page actions run only from a home document, and forwards permission requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

    internal sealed partial class Browser : Window
    {
        private async Task TestProtectionShield()
        {
            // Copied into a local once so that every later call in this test goes to the same
            // process. When no process is running, the filter status text becomes the failure
            // message.
            FilterProcess process = filterProcess;
            if (process == null)
                throw new InvalidOperationException(filterStatus);

            Dictionary<string, object> advert = await process.Call(new Dictionary<string, object>
            {
                { "operation", "match" },
                { "type", "script" },
                { "source", "https://example.org" },
                { "url", "https://pagead2.googlesyndication.com/pagead/js/adsbygoogle.js" }
            }, 8000);
            // Equals is used because the reply value is boxed, so only a boxed true passes. A
            // missing key throws from the indexer instead.
            if (!Equals(advert["blocked"], true))
                throw new InvalidOperationException("Regra real de anúncios.");

            Dictionary<string, object> tracker = await process.Call(new Dictionary<string, object>
            {
                { "operation", "match" },
                { "type", "script" },
                { "source", "https://example.org" },
                { "url", "https://www.googletagmanager.com/gtm.js" }
            }, 2500);
            if (!Equals(tracker["blocked"], true))
                throw new InvalidOperationException("Regra real de rastreadores.");

            // Clears any existing localhost exception so that the first load runs with protection
            // on.
            if (!SetProtectionException("localhost", false))
                throw new InvalidOperationException("Preparar perfil de teste.");

            using (ProtectionFixture fixture = new ProtectionFixture())
            {
                CoreWebView2 first = await OpenTab(fixture.Address("localhost"), true, false);
                // "[1,0,true]" means the normal script ran once, the ad script never ran, and the
                // ad element is hidden.
                await WaitForPage(first, "[1,0,true]");
                // The test fails if no page counted a block, or if the fixture server saw any ad
                // request.
                if (protectionPages.Values.All(page => page.Blocked == 0) || fixture.AdRequests != 0)
                    throw new InvalidOperationException("O pedido bloqueado chegou ao servidor.");

                Image logo = (Image)shield.Content;
                if (logo.Source != WindowLogo || logo.Opacity != 1)
                    throw new InvalidOperationException("Logótipo no botão de proteção.");

                shield.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Border panel = (Border)shieldPopup.Child;
                TextBlock site = (TextBlock)panel.FindName("Site");
                if (site.Text != "localhost" || shieldCount == null || shieldCount.Text != "1" || site.FontFamily.Source != FontFamily.Source)
                    throw new InvalidOperationException("Site, contador ou fonte no painel do escudo.");

                CheckBox toggle = shieldToggle;
                toggle.IsChecked = false;
                toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Unchecking and raising Click must save the exception at once and dim the logo,
                // before the page reloads.
                if (!protectionExceptions.Contains("localhost") || logo.Opacity >= 1)
                    throw new InvalidOperationException("Gravar exceção pelo escudo.");

                await WaitForPage(first, "[1,1,false]");
                if (!shieldPopup.IsOpen || shieldState.Text != "Proteção desativada neste site" || shieldCount.Text != "0")
                    throw new InvalidOperationException("O painel do escudo não se manteve atualizado.");

                toggle.IsChecked = true;
                toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await WaitForPage(first, "[1,0,true]");
                if (!shieldPopup.IsOpen || shieldState.Text != "Proteção ativa neste site" || shieldCount.Text != "1")
                    throw new InvalidOperationException("O painel não refletiu a reativação.");

                toggle.IsChecked = false;
                toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await WaitForPage(first, "[1,1,false]");

                CoreWebView2 second = await OpenTab(fixture.Address("127.0.0.1"), true, false);
                await WaitForPage(second, "[1,0,false]");
                if (fixture.AdRequests != 2)
                    throw new InvalidOperationException("A exceção afetou outro site.");

                CloseTabItem(tabs.Items.OfType<TabItem>().First(tab => tab.Content is WebView2 && ((WebView2)tab.Content).CoreWebView2 == first));
                CloseTabItem(tabs.Items.OfType<TabItem>().First(tab => tab.Content is WebView2 && ((WebView2)tab.Content).CoreWebView2 == second));
            }
        }

        private static async Task WaitForPage(CoreWebView2 core, string expected)
        {
            string received = "";
            // Polls at most 75 times with a 100 ms delay each, about 7.5 seconds, before failing
            // with the last value seen.
            for (int attempt = 0; attempt < 75; attempt++)
            {
                await Task.Delay(100);
                // ExecuteScriptAsync returns the result as JSON, so the array is compared with
                // expected as exact text with no spaces.
                received = await core.ExecuteScriptAsync("(() => {\r\n                const advert = document.querySelector('.publicidade-teste-horizonte');\r\n                return [window.normal || 0, window.advert || 0, !!advert && getComputedStyle(advert).display === 'none'];\r\n            })()");
                if (received == expected)
                    return;
            }
            throw new InvalidOperationException("Página de teste: valor esperado " + expected + ", recebido " + received);
        }

        private void GuardNavigation(CoreWebView2 core, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri destination;
            // Any https navigation to the home action host is cancelled. It is acted on only when
            // the user started it from an about:blank page that is still a tracked home document.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) && destination.Scheme == "https" && destination.IdnHost == HomeActionHost)
            {
                e.Cancel = true;
                if (e.IsUserInitiated && core.Source == "about:blank" && currentHomeDocuments.Contains(core))
                {
                    // Deferred through the dispatcher, and both conditions are checked again,
                    // because the tab may have changed or navigated by the time the action runs.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ActiveCore == core && currentHomeDocuments.Contains(core))
                            HandleHomeAction(destination);
                    }));
                }
            }
            else if (IsIssuedHomePage(core, e.Uri))
            {
                currentHomeDocuments.Add(core);
            }
            else if (AllowedNavigation(e.Uri, false))
            {
                // An allowed ordinary navigation means the view no longer shows a home document.
                currentHomeDocuments.Remove(core);
            }
            else
            {
                e.Cancel = true;
                blockedNavigationCount++;
                if (ActiveCore == core)
                    status.Text = "O Horizonte bloqueou a abertura de um endereço local ou externo ao navegador.";
            }
        }

        /// <summary>
        /// async void fits the event handler signature, so any exception from the awaited handler
        /// is not returned to the caller.
        /// </summary>
        private async void ForwardPermissionRequest(WebView2 view, CoreWebView2PermissionRequestedEventArgs e)
        {
            await HandlePermissionRequestAsync(view, e);
        }
    }
