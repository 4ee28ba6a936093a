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
    bool checkingUpdates, installingUpdate, restartForUpdate, updateNotificationAttempted, sessionReady;
    string offeredManifest, updateProfile;
    string updateStatus = "";
    UpdateRelease offeredUpdate;
    UpdateChannel updateChannel;
    Border updateBanner, workspaceResumeBanner;
    TextBlock updateBannerText, updateDetails;
    Button updateButton;
    ListBox updateNavigation;
    ListBoxItem updateNavigationItem;
    WindowsUpdateNotification desktopUpdateNotification;
    static string launchAfterExit;
    static bool launchFromWindowsNotification;
    FileStream sessionLock;
    DispatcherTimer sessionTimer, noticeTimer;
    Popup browserNotice;
    StackPanel favoritesBar;
    ScrollViewer favoritesScroll;

    void Write(string message) { throw new NotImplementedException(); }
    string CaptureTabGroups(IEnumerable<TabItem> tabs) { throw new NotImplementedException(); }
    Workspace SelectedWorkspace() { throw new NotImplementedException(); }
    void RefreshWorkspaceList(ListBox list, string selectedId) { throw new NotImplementedException(); }
    void SaveWorkspace(ListBox list, TextBox name, TextBox note, bool update, Action<string> refresh) { throw new NotImplementedException(); }
    void SaveWorkspaceResumeNote(ListBox list, TextBox note, Action<string> refresh) { throw new NotImplementedException(); }
    void OpenWorkspace(ListBox list) { throw new NotImplementedException(); }
    void DeleteWorkspace(ListBox list, Action<string> refresh) { throw new NotImplementedException(); }
    void ShowWorkspaceDetails(ListBox list, TextBox name, TextBox note) { throw new NotImplementedException(); }
    void ExportPersonalBackup(CheckBox favorites, CheckBox layout) { throw new NotImplementedException(); }
    void ImportPersonalBackup(CheckBox favorites, CheckBox layout) { throw new NotImplementedException(); }
    List<FavoriteEntry> ChooseBookmarkFile(TextBlock note, List<FavoriteEntry> previous) { throw new NotImplementedException(); }
    void FinishFirstRun(TabItem tab, ComboBox search, List<FavoriteEntry> imported) { throw new NotImplementedException(); }
    void SkipFirstRun(TabItem tab) { throw new NotImplementedException(); }
    static string RegistrableSite(string page) { throw new NotImplementedException(); }
    static Task<byte[]> ReadAllAsync(Stream stream) { throw new NotImplementedException(); }

    private sealed class ClosedWindow {
        public string[] Pages { get; set; }
        public int Active { get; set; }
        public string[] Pinned { get; set; }
        public string Groups { get; set; }
    }

    private sealed class Workspace {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ResumeNote { get; set; }
        public ClosedWindow Window { get; set; }
    }

    private sealed class PersonalBackup {
        public int Version { get; set; }
        public FavoriteEntry[] Favorites { get; set; }
        public Dictionary<string, string> Layout { get; set; }
    }

    private sealed class WorkspaceSite {
        public WorkspaceSite(string host, string iconBase64) { throw new NotImplementedException(); }
        public ImageSource Icon { get; private set; }
        public string Initial { get; private set; }
    }

    private sealed partial class FavoriteEntry { [ScriptIgnore] public WorkspaceSite Site { get; set; } }
}
