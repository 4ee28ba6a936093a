/*
 * Runs an end-to-end check of the browser's protections against a live WebView2 and returns a
 * summary line. It opens a local test page in a new tab and confirms that the page cannot post web
 * messages. It then takes the camera permission through deny, a fresh prompt after reload, allow,
 * and revocation from the settings page, and confirms that file and invalid-certificate
 * navigations are blocked. The steps share the testPermissionPrompt hook, the
 * blockedNavigationCount and blockedCertificateCount counters, and the settingsTab,
 * sitePermissions and navigationErrors fields. Each step relies on the tab state left by the one
 * before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

internal sealed partial class Browser : Window {
    private async Task<string> RunSecurityTestAsync(CoreWebView2 existing) {
        // If any of these settings differs from what the later checks assume, the method throws
        // before it opens a tab or starts a server.
        if (existing.Settings.AreHostObjectsAllowed || existing.Settings.IsWebMessageEnabled ||
            existing.Settings.AreDevToolsEnabled || !existing.Settings.IsReputationCheckingRequired)
            throw new InvalidOperationException("As proteções do WebView2 não estão ativas.");
        using (ProtectionFixture protection = new ProtectionFixture()) {
            string address = protection.Address("localhost");
            // One origin string serves both the prompt hook filter and the lookup of the row in
            // the permission list, so the two must match exactly.
            string cameraOrigin = SecurePermissionOrigin(address);
            CoreWebView2 local = await OpenTab(address, true, false);
            // Read straight after OpenTab, so it refers to the tab selected at that moment; it is
            // later used to reselect that tab and as the key checked in navigationErrors.
            TabItem testTab = (TabItem)tabs.SelectedItem;
            if (local == null) throw new InvalidOperationException("A página de teste de segurança não abriu.");
            // Waits until the page's own script has run, so the probes below do not race the page
            // load.
            await WaitForScriptValue(local, "window.normal === 1", "true");
            bool delivered = false;
            // Only the exact probe string counts; a non-string message makes
            // TryGetWebMessageAsString throw ArgumentException, which is ignored.
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> messageProbe = (_, args) => {
                try {
                    if (args.TryGetWebMessageAsString() == "horizonte-seguranca") delivered = true;
                }
                catch (ArgumentException) { }
            };
            local.WebMessageReceived += messageProbe;
            await local.ExecuteScriptAsync(@"try { window.chrome.webview.postMessage('horizonte-seguranca'); } catch (_) {}");
            // A 150 ms window lets any delivered message arrive before the handler is removed.
            await Task.Delay(150);
            local.WebMessageReceived -= messageProbe;
            if (delivered) throw new InvalidOperationException("A página enviou uma mensagem para a aplicação.");

            // O pedido responde somente depois da escolha desta caixa de diálogo.
            TaskCompletionSource<bool> firstPrompt = new TaskCompletionSource<bool>();
            TaskCompletionSource<MessageBoxResult> firstAnswer = new TaskCompletionSource<MessageBoxResult>();
            // For the camera request, the hook hands back a task that stays unfinished until
            // firstAnswer is set, so the page can be seen in its "pending" state before the test
            // answers No.
            testPermissionPrompt = (requestOrigin, kind) => {
                // A confirmação pertence a uma origem específica; pedidos de fundo não mudam a decisão do teste.
                if (requestOrigin != cameraOrigin || kind != CoreWebView2PermissionKind.Camera) return Task.FromResult(MessageBoxResult.Yes);
                firstPrompt.TrySetResult(true);
                return firstAnswer.Task;
            };
            await RequestCamera(local);
            // The prompt must be reached within 5 seconds, or the test fails.
            if (await Task.WhenAny(firstPrompt.Task, Task.Delay(5000)) != firstPrompt.Task)
                throw new InvalidOperationException("A página não passou pelo pedido de autorização de câmara.");
            await WaitForScriptValue(local, "window.cameraResult", "\"pending\"");
            firstAnswer.TrySetResult(MessageBoxResult.No);
            await WaitForScriptValue(local, "window.cameraResult", "\"NotAllowedError\"");
            // The navigation task is taken before Reload so that its completion cannot be missed;
            // the same order is used before the revoke click and the invalid-TLS navigation.
            Task<CoreWebView2NavigationCompletedEventArgs> blockedReload = NextNavigation(local);
            local.Reload();
            await WithTimeout(blockedReload, "Reabertura da página após negar.");
            TaskCompletionSource<bool> secondPrompt = new TaskCompletionSource<bool>();
            // Answers Yes at once; reaching this hook after the reload shows that the earlier
            // denial was not remembered.
            testPermissionPrompt = (requestOrigin, kind) => {
                if (requestOrigin != cameraOrigin || kind != CoreWebView2PermissionKind.Camera) return Task.FromResult(MessageBoxResult.Yes);
                secondPrompt.TrySetResult(true);
                return Task.FromResult(MessageBoxResult.Yes);
            };
            await RequestCamera(local);
            if (await Task.WhenAny(secondPrompt.Task, Task.Delay(5000)) != secondPrompt.Task)
                throw new InvalidOperationException("O pedido de câmara não voltou a perguntar.");
            await WaitForScriptValue(local, "window.cameraResult", "\"allowed\"");
            await WaitForScriptValue(local, "window.cameraStream.active", "true");

            // A mesma janela mostra e permite revogar, sem esperar pelo próximo acesso.
            await ChangeSitePermission(
                local.Profile,
                cameraOrigin,
                CoreWebView2PermissionKind.Camera,
                CoreWebView2PermissionState.Allow);
            // A simulated click opens the settings; the null checks confirm that doing so filled
            // settingsTab and sitePermissions.
            settings.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (settingsTab == null || sitePermissions == null) throw new InvalidOperationException("As configurações de permissões não abriram.");
            FrameworkElement privacyPage = (FrameworkElement)settingsTab.Content;
            ListBox sections = (ListBox)privacyPage.FindName("Sections");
            sections.SelectedIndex = 0;
            // Looks through every card for the revoke button by its automation name; First throws
            // if no such button exists.
            Button revokeSelected = settingsOptions.Children
                .OfType<Border>()
                .Select(card => (StackPanel)card.Child)
                .SelectMany(SettingControls)
                .OfType<Button>()
                .First(button => AutomationProperties.GetName(button) == "Revogar acesso selecionado");
            await SelectCameraPermission(cameraOrigin);
            Task<CoreWebView2NavigationCompletedEventArgs> revokedReload = NextNavigation(local);
            revokeSelected.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WithTimeout(revokedReload, "Recarregamento após revogar a câmara.");
            CloseTabItem(settingsTab);
            tabs.SelectedItem = testTab;
            // An undefined cameraStream shows that the revoke reloaded the page and dropped the
            // live stream.
            await WaitForScriptValue(local, "typeof window.cameraStream", "\"undefined\"");
            // Any prompt from now on fails the test, because a revoked permission must be refused
            // without asking.
            testPermissionPrompt = (requestOrigin, kind) => Task.FromException<MessageBoxResult>(
                new InvalidOperationException("Uma permissão revogada voltou a pedir acesso."));
            await RequestCamera(local);
            await WaitForScriptValue(local, "window.cameraResult", "\"NotAllowedError\"");
            // Cleared so that later requests fall back to the normal prompt.
            testPermissionPrompt = null;

            // Polls for up to 30 × 50 ms = 1.5 s for the block counter to rise above this
            // snapshot.
            int localBlocks = blockedNavigationCount;
            local.Navigate("file:///C:/Horizonte-Security-Test/ficheiro.txt");
            for (int wait = 0; wait < 30 && blockedNavigationCount == localBlocks; wait++) await Task.Delay(50);
            if (localBlocks == blockedNavigationCount) throw new InvalidOperationException("A navegação para ficheiros locais não foi bloqueada.");

            // The test certificate is written next to the test log file.
            string certificatePath = Path.Combine(Path.GetDirectoryName(testLog), "teste-seguranca.pfx");
            using (var fixture = new InvalidTlsFixture(certificatePath)) {
                int certificateBlocks = blockedCertificateCount;
                Task<CoreWebView2NavigationCompletedEventArgs> invalidNavigation = NextNavigation(local);
                local.Navigate(await fixture.Start());
                CoreWebView2NavigationCompletedEventArgs navigation =
                    await WithTimeout(invalidNavigation, "Resultado da navegação com certificado inválido.");
                // The navigation result can arrive before the certificate counter updates, so the
                // counter is polled again for up to 1.5 s.
                for (int wait = 0; wait < 30 &&
                    blockedCertificateCount == certificateBlocks; wait++)
                    await Task.Delay(50);
                // A decisão chega antes do pedido e, por isso, a resposta fica vazia e mostra a página explicativa.
                if (navigation.IsSuccess || blockedCertificateCount == certificateBlocks ||
                    fixture.PageRequests != 0 || navigationErrorCard == null ||
                    !navigationErrors.ContainsKey(testTab)) throw new InvalidOperationException("O certificado inválido não foi bloqueado antes do pedido HTTP.");
            }

            // Closed only on success; a throw earlier leaves the tab open.
            CloseTabItem(testTab);
        }
        // The runtime version comes from the original view's environment, and the SDK version
        // comes from the assembly that defines CoreWebView2.
        return "WebView2 Runtime " + existing.Environment.BrowserVersionString +
            "; SDK " + typeof(CoreWebView2).Assembly.GetName().Version +
            "; certificado bloqueado, câmara autorizada e revogada, ficheiros e ponte bloqueados";
    }

    private async Task SelectCameraPermission(string origin) {
        for (int wait = 0; wait < 50; wait++) {
            PermissionRow camera = sitePermissions.Items
                .OfType<PermissionRow>()
                .FirstOrDefault(item => item.Setting.PermissionKind == CoreWebView2PermissionKind.Camera &&
                    item.Setting.PermissionOrigin.TrimEnd('/') == origin);
            if (camera != null) { sitePermissions.SelectedItem = camera; return; }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("A permissão de câmara não apareceu na lista.");
    }
}
