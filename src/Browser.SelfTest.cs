/*
 * Gives the browser's self-test run what it needs: checks that drive real controls, checks made
 * after a restart, and loopback servers that tests can load pages from. CheckBrowserTools changes
 * settings through the same controls a user would, and CheckLocalDataProtection and
 * CheckProtectionRestart then confirm that those values were stored or restored. ProtectionFixture
 * and InvalidTlsFixture share one accept loop, one request reader and one response writer; each
 * connection gets one request and one response, and each fixture counts the requests it cares
 * about. The small static helpers wait for a navigation, run a camera request in the page and turn
 * a string into a script literal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;

sealed partial class Browser : Window {
    Func<string, CoreWebView2PermissionKind, Task<MessageBoxResult>> testPermissionPrompt;
    /// <summary>
    /// These values are the first provider as the search engine, a DuckDuckGo custom endpoint, and
    /// "q" as its query parameter.
    /// </summary>
    static readonly Dictionary<string, string> defaultSearchPreferences = new Dictionary<string, string> { { "Search", Preferences.Providers[0] }, { "CustomEndpoint", "https://duckduckgo.com/" }, { "CustomParameter", "q" } };

    /// <summary>
    /// Sets, through the real controls, the translation language, the sites kept active and the
    /// Gaming mode that the restart run checks, and closes every tab it opens.
    /// </summary>
    async Task CheckBrowserTools() {
        const string page = "https://traducao-horizonte.test/";
        CoreWebView2 core = await OpenTab(null, true, false);
        if (core == null) throw new InvalidOperationException("A aba de teste das ferramentas não abriu.");
        // The test expects the new tab to be the selected one; it keeps that tab so it can compare
        // search results with it and close it at the end.
        TabItem testTab = (TabItem)tabs.SelectedItem;
        try {
            // The page is served locally, so the check needs no network.
            core.AddWebResourceRequestedFilter(page + "*", CoreWebView2WebResourceContext.Document, CoreWebView2WebResourceRequestSourceKinds.Document);
            core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
                // WebResourceRequested also fires for requests matched by other filters on this
                // core, such as the protection filter's "*". Only addresses under the test page
                // get the local answer.
                if (!e.Request.Uri.StartsWith(page, StringComparison.OrdinalIgnoreCase)) return;
                e.Response = core.Environment.CreateWebResourceResponse(Utf8Stream("<!doctype html><title>Traduzir teste</title>"), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
            };
            core.Navigate(page);
            // The script result is JSON text, so the expected title is written with its quotes.
            await WaitForScriptValue(core, "document.title", "\"Traduzir teste\"");
            // The tab search reads the title from the core, which the title event updates.
            for (int wait = 0; wait < 50 && core.DocumentTitle != "Traduzir teste"; wait++) await Task.Delay(100);

            // Raising Click runs the same handler a mouse click would.
            translateButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (!translationPopup.IsOpen) throw new InvalidOperationException("O painel de tradução não abriu.");
            // The path goes from the card Border to its Panel to the only ComboBox. Single throws
            // if the panel layout changes, and the test then fails.
            ComboBox language = ((Panel)((Border)translationPopup.Child).Child).Children.OfType<ComboBox>().Single();
            language.SelectedIndex = Array.IndexOf(TranslationNames, "Espanhol");
            translationPopup.IsOpen = false;
            // "es" is the code the stored language must map to after picking the "Espanhol" entry.
            if (TranslationLanguage() != "es") throw new InvalidOperationException("O idioma de tradução escolhido não foi guardado.");

            OpenTabSearch();
            // The rows are read right after the query is set and before the search closes; exactly
            // one row, the test tab, has to match.
            tabSearchQuery.Text = "traduzir";
            ListBox results = ((Panel)((Border)tabSearchPopup.Child).Child).Children.OfType<ListBox>().Single();
            TabSearchResult[] rows = results.Items.OfType<TabSearchResult>().ToArray();
            CloseTabSearch(false);
            if (rows.Length != 1 || rows[0].Tab != testTab) throw new InvalidOperationException("A pesquisa de abas não encontrou só a aba de teste.");
        } finally {
            // The test tab is closed even when a check above throws.
            CloseTabItem(testTab);
        }

        OpenSettings();
        ListBox sections = (ListBox)((FrameworkElement)settingsTab.Content).FindName("Sections");
        sections.SelectedIndex = 4;
        // The controls are taken from the card of the section at index 4, the one selected on the
        // line above.
        FrameworkElement[] controls = SettingControls((Panel)((SettingsSection)((ListBoxItem)sections.Items[4]).Tag).Card.Child).ToArray();
        CheckBox gaming = controls.OfType<CheckBox>().Single(toggle => Equals(toggle.Content, "Ativar modo Gaming"));
        gaming.IsChecked = true;
        // Setting IsChecked from code does not raise Click, so the Click is raised by hand to run
        // the toggle's handler.
        gaming.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        controls.OfType<TextBox>().Single(field => AutomationProperties.GetName(field) == "Sites que devem permanecer ativos (um domínio por linha)").Text = "exemplo.pt";
        controls.OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Guardar sites sempre ativos").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // The saved entry "exemplo.pt" has to keep "sub.exemplo.pt" active as well, so subdomains
        // must match too.
        if (!preferences.Enabled("GamingMode", false) || !KeepSiteActive("https://sub.exemplo.pt/", Lines(preferences.Get("NeverSuspendHosts", ""))))
            throw new InvalidOperationException("O modo Gaming ou os sites sempre ativos não foram guardados.");
        CloseTabItem(settingsTab);
    }

    /// <summary>
    /// The visit recorded by the settings test must be on disk only sealed with DPAPI, and must
    /// come back when the file is read again.
    /// </summary>
    void CheckLocalDataProtection() {
        string text = File.ReadAllText(Path.Combine(browserProfile.Folder, "configuracoes.xml"));
        XElement history = XElement.Parse(text).Elements("option").FirstOrDefault(option => (string)option.Attribute("name") == "HistoryVisits");
        // The host must not appear as plain text anywhere in the file, the option must carry the
        // DPAPI attribute, and a new Preferences reading the same folder must decrypt the value
        // back.
        if (text.Contains("historico-teste.example") || history == null || (string)history.Attribute("protection") != "dpapi-current-user"
            || !new Preferences(browserProfile.Folder, false).Get("HistoryVisits", "").Contains("historico-teste.example"))
            throw new InvalidOperationException("O histórico local não ficou cifrado no perfil.");
    }

    void CheckProtectionRestart() {
        if (!preferences.Enabled("ProtectionEnabled", true) || !protectionExceptions.Contains("localhost") || protectionExceptions.Contains("127.0.0.1")
            || filterProcess == null || filterFailed || !filterProcess.IsRunning)
            throw new InvalidOperationException("A proteção ou o motor de filtros não foi restaurado.");
    }

    /// <summary>
    /// The promise is not awaited: while the permission prompt is open the page still reads
    /// "pending".
    /// </summary>
    static Task RequestCamera(CoreWebView2 core) {
        // The page records the outcome in window.cameraResult, either "allowed" or the error name,
        // and the test reads it later.
        return core.ExecuteScriptAsync("window.cameraResult='pending';navigator.mediaDevices.getUserMedia({video:true}).then(s=>{window.cameraStream=s;window.cameraResult='allowed';},e=>{window.cameraResult=e.name;});");
    }
    /// <summary>
    /// The returned task completes on the next NavigationCompleted, so it must be created before
    /// Navigate is called or that event can be missed.
    /// </summary>
    static Task<CoreWebView2NavigationCompletedEventArgs> NextNavigation(CoreWebView2 core) { var waiter = new NavigationWaiter { core = core, completion = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>() }; waiter.handler = waiter.Completed; core.NavigationCompleted += waiter.handler; return waiter.completion.Task; }
    static Stream Utf8Stream(string text) { return new MemoryStream(Encoding.UTF8.GetBytes(text)); }
    /// <summary>
    /// Serializes the value as JSON, giving a quoted and escaped JavaScript string literal; for
    /// example a"b becomes "a\"b".
    /// </summary>
    static string ScriptString(string value) { return FilterProcess.Serializer().Serialize(value); }

    /// <summary>
    /// Loopback HTTP server for the protection, security, suggestion and recovery tests. Every
    /// answer is no-store, so each allowed load reaches the server and is counted.
    /// </summary>
    private sealed class ProtectionFixture : IDisposable {
        /// <summary>
        /// The page holds a test ad element and two scripts. Only the request for /anuncio-teste.js
        /// increments adRequests.
        /// </summary>
        const string TestPage = "<!doctype html><html><head><meta charset=\"utf-8\"><title>Teste de proteção</title></head><body>"
            + "<div class=\"publicidade-teste-horizonte\">Publicidade de teste</div><script src=\"/normal.js\"></script><script src=\"/anuncio-teste.js\"></script></body></html>";
        const string PlayerResponse = "{\"playabilityStatus\":{\"status\":\"OK\"},\"videoDetails\":{\"videoId\":\"video-teste\"},\"adPlacements\":[{\"id\":1}],\"adSlots\":[{\"id\":3}]}";
        const string PlayerPage = "<!doctype html><html><head><meta charset=\"utf-8\"><title>Teste do leitor</title>\n<script>window.skips = 0;\n"
            + "var ytInitialPlayerResponse = {\"playabilityStatus\":{\"status\":\"OK\"},\"streamingData\":{\"expiresInSeconds\":\"21540\"},\n"
            + "  \"videoDetails\":{\"videoId\":\"video-teste\"},\"adPlacements\":[{\"id\":1}],\"playerAds\":[{\"id\":2}],\"adSlots\":[{\"id\":3}]};</script>\n"
            + "</head><body>\n<div id=\"movie_player\" class=\"ad-showing\"><button class=\"ytp-skip-ad-button\"\n"
            + "  onclick=\"window.skips++;document.getElementById('movie_player').classList.remove('ad-showing')\">Saltar anúncio</button></div>\n"
            + "<ytd-ad-slot-renderer>Anúncio de teste</ytd-ad-slot-renderer>\n</body></html>";
        /// <summary>
        /// Port 0 lets the system choose a free port, which the constructor reads back from
        /// LocalEndpoint.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int port;
        int adRequests;

        public ProtectionFixture() {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(() => AcceptLoop(listener, Serve));
        }

        public string Address(string host) { return "http://" + host + ":" + port + "/"; }

        /// <summary>
        /// Serving tasks increment the counter with Interlocked, so the test thread reads it with
        /// Volatile.
        /// </summary>
        public int AdRequests { get { return Volatile.Read(ref adRequests); } }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, which ends AcceptLoop.
        /// </summary>
        public void Dispose() { listener.Stop(); }

        void Serve(TcpClient client) {
            using (client) {
                try {
                    // A connection that sends nothing fails after 10 s with an IOException, which
                    // is caught below.
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    string path = ReadRequestPath(stream);
                    // A connection with no request line gets no answer and is simply closed.
                    if (path == null) return;
                    if (path == "/") Respond(stream, 200, "text/html", TestPage);
                    else if (path == "/normal.js") Respond(stream, 200, "application/javascript", "window.normal = 1;");
                    else if (path == "/anuncio-teste.js") {
                        Interlocked.Increment(ref adRequests);
                        Respond(stream, 200, "application/javascript", "window.advert = 1;");
                    }
                    else if (path == "/youtube-ad-test") Respond(stream, 200, "text/html", PlayerPage);
                    else if (path == "/youtubei/v1/player") Respond(stream, 200, "application/json", PlayerResponse);
                    else Respond(stream, 404, "text/plain", "");
                } catch (IOException) { } catch (SocketException) { } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Each connection is served on its own task, because reads block for up to 10 s. Stopping
        /// the listener ends the loop.
        /// </summary>
        internal static void AcceptLoop(TcpListener listener, Action<TcpClient> serve) {
            try {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    // LongRunning gives each connection its own thread, so many blocking reads do
                    // not hold up the thread pool.
                    Task.Factory.StartNew(() => serve(client), TaskCreationOptions.LongRunning);
                }
            } catch (SocketException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Reads up to the blank line (at most 16 KB) and returns the request path without its
        /// query, or null when no request line arrived.
        /// </summary>
        internal static string ReadRequestPath(Stream stream) {
            MemoryStream head = new MemoryStream();
            byte[] buffer = new byte[4096];
            // A single read can pass the limit by up to 4095 bytes, so the header buffer can reach
            // at most 20479 bytes.
            while (head.Length < 16384) {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                head.Write(buffer, 0, read);
                if (Encoding.ASCII.GetString(head.ToArray()).Contains("\r\n\r\n")) break;
            }
            string request = Encoding.ASCII.GetString(head.ToArray());
            int lineEnd = request.IndexOf("\r\n", StringComparison.Ordinal);
            // For "GET /a?b=1 HTTP/1.1", the split gives three parts and the result is "/a". A
            // head with no CRLF becomes "" and splits into one part, which gives null.
            string[] parts = (lineEnd < 0 ? "" : request.Substring(0, lineEnd)).Split(' ');
            if (parts.Length < 3) return null;
            int query = parts[1].IndexOf('?');
            return query < 0 ? parts[1] : parts[1].Substring(0, query);
        }

        internal static void Respond(Stream stream, int status, string type, string body) {
            byte[] content = Encoding.UTF8.GetBytes(body);
            // Callers pass only 200 or 404; any status other than 200 is written with the 404
            // line.
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + (status == 200 ? "200 OK" : "404 Not Found")
                + "\r\nContent-Type: " + type + "; charset=utf-8\r\nContent-Length: " + content.Length
                + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }
    }

    /// <summary>
    /// Loopback HTTPS server with a fresh self-signed certificate. It counts the requests read
    /// after a completed handshake; the browser must refuse the certificate before any.
    /// </summary>
    private sealed class InvalidTlsFixture : IDisposable {
        readonly string certificatePath;
        readonly X509Certificate2 certificate;
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        int pageRequests;

        public InvalidTlsFixture(string certificatePath) {
            this.certificatePath = certificatePath;
            // The random password protects only the temporary PFX, which Dispose deletes.
            string password = Guid.NewGuid().ToString("N");
            using (RSA key = RSA.Create(2048)) {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The certificate is valid from one day before to one day after now, so the
                // browser can only refuse it for lack of trust, not for its dates.
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                    File.WriteAllBytes(certificatePath, created.Export(X509ContentType.Pfx, password));
            }
            // SChannel cannot use the ephemeral key CreateSelfSigned returns, so the PFX is loaded
            // back.
            certificate = new X509Certificate2(certificatePath, password, X509KeyStorageFlags.UserKeySet);
        }

        public Task<string> Start() {
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(() => ProtectionFixture.AcceptLoop(listener, Serve));
            // The listener is already accepting when this returns, so the task completes at once
            // with the address.
            return Task.FromResult("https://127.0.0.1:" + port + "/");
        }

        public int PageRequests { get { return Volatile.Read(ref pageRequests); } }

        public void Dispose() {
            listener.Stop();
            certificate.Dispose();
            // A certificate file that cannot be deleted is left in place without an error.
            try { File.Delete(certificatePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        void Serve(TcpClient client) {
            using (client) {
                try {
                    client.ReceiveTimeout = 10000;
                    using (SslStream secure = new SslStream(client.GetStream(), false)) {
                        // This takes TLS 1.2 only, asks for no client certificate and does no
                        // revocation check. A browser that refuses the certificate makes this
                        // throw, and the connection is dropped before anything is counted.
                        secure.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        if (ProtectionFixture.ReadRequestPath(secure) == null) return;
                        // A request is counted only after a completed handshake and a readable
                        // request line.
                        Interlocked.Increment(ref pageRequests);
                        ProtectionFixture.Respond(secure, 200, "text/html", "<!doctype html><title>Certificado de teste</title>");
                    }
                } catch (IOException) { } catch (AuthenticationException) { } catch (ObjectDisposedException) { } catch (SocketException) { }
            }
        }
    }
}
