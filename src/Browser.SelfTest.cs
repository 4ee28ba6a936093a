using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

sealed partial class Browser : Window {
    Func<string, CoreWebView2PermissionKind, Task<MessageBoxResult>> testPermissionPrompt;
    static readonly Dictionary<string, string> defaultPreferences = new Dictionary<string, string> { { "Search", Preferences.Providers[0] }, { "CustomEndpoint", "https://duckduckgo.com/" }, { "CustomParameter", "q" } };

    Task CheckBrowserTools() { throw new NotImplementedException(); }
    void CheckLocalDataProtection() { throw new NotImplementedException(); }
    void CheckProtectionRestart() { throw new NotImplementedException(); }
    static Task RequestCamera(CoreWebView2 page) { throw new NotImplementedException(); }
    static Task<CoreWebView2NavigationCompletedEventArgs> NextNavigation(CoreWebView2 core) { var waiter = new NavigationWaiter { browser = core, completion = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>() }; waiter.handler = waiter.Completed; core.NavigationCompleted += waiter.handler; return waiter.completion.Task; }
    static Stream StuffToStream(string text) { return new MemoryStream(Encoding.UTF8.GetBytes(text)); }
    static string Javascript(string value) { return FilterProcess.Serializer().Serialize(value); }

    private sealed class ProtectionFixture : IDisposable {
        public ProtectionFixture() { throw new NotImplementedException(); }
        public string Address(string host) { throw new NotImplementedException(); }
        public int AdRequests { get { throw new NotImplementedException(); } }
        public void Dispose() { throw new NotImplementedException(); }
    }

    private sealed class InvalidTlsFixture : IDisposable {
        public InvalidTlsFixture(string certificatePath) { throw new NotImplementedException(); }
        public Task<string> Start() { throw new NotImplementedException(); }
        public int PageRequests { get { throw new NotImplementedException(); } }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
