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
    string filterCache, filterStatus;
    bool filterFailed, updateInProgress, permissionPromptOpen;
    FilterProcess filterProcess;
    DateTimeOffset? lastFilterUpdate;
    long pendingProtectionBlocks, savedProtectionBlocks;
    DispatcherTimer protectionStatsTimer;
    Popup shieldPopup;
    TextBlock shieldCount, shieldLabel, shieldState;
    CheckBox shieldToggle;

    Task AttachProtection(WebView2 view, CoreWebView2Environment env) { throw new NotImplementedException(); }
    void OpenProtectionPanel() { throw new NotImplementedException(); }
    bool SetProtectionException(string host, bool exception) { throw new NotImplementedException(); }
    void ReloadProtectedTabs(string host) { throw new NotImplementedException(); }
    void RefreshProtectionSettings() { throw new NotImplementedException(); }
    void BuildProtectionSettings(ListBox navigation) { throw new NotImplementedException(); }
    static string SecurePermissionOrigin(string address) { throw new NotImplementedException(); }
    MessageBoxResult Message(string caption, string text, MessageBoxImage icon, MessageBoxButton buttons) { throw new NotImplementedException(); }

    private sealed class ProtectionPage {
        public Uri Url;
        public ulong NavigationId;
        public int Blocked;
        public string YouTubeScriptId;
        public Task YouTubeSetup = Task.CompletedTask;
    }
}
