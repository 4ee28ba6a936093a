/*
 * Handles saved windows and workspaces, personal backup files and the first run, plus diagnostics
 * and small helpers, for the browser window. Workspace changes always re-read the stored list
 * through WorkspaceStore, change the entry matched by Id, write the whole list with
 * WriteWorkspaces, and on success call refresh with the Id to select. Backups are JSON written and
 * read through FilterProcess.Serializer. Import applies the selected parts and then refreshes
 * whichever settings lists are open. The first-run methods save the chosen search engine and the
 * imported favourites, mark onboarding as done and close the onboarding tab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

sealed partial class Browser : Window {
    bool checkingUpdates, installingUpdate, restartForUpdate, updateNotificationAttempted, sessionReady;
    string offeredManifest, updateProfileFolder;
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

    void WriteDiagnostic(string message) {
        // Appends to diagnostico.log beside the test log; LOG itself is kept for the result.
        try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(testLog), "diagnostico.log"), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine, Encoding.UTF8); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    string CaptureTabGroups(IEnumerable<TabItem> pages) {
        // Inverse of RestoreTabGroups: Members holds, by tab position, the index into Groups or -1.
        TabItem[] kept = pages.ToArray();
        // Distinct keeps the order in which groups first appear. For example, tabs A in g1, B with
        // no group and C in g1 give Groups [g1] and Members [0, -1, 0].
        TabGroup[] groups = kept.Where(tabGroups.ContainsKey).Select(tab => tabGroups[tab]).Distinct().ToArray();
        // An empty string stands for a window with no grouped tabs.
        return groups.Length == 0 ? "" : FilterProcess.Serializer().Serialize(new GroupSnapshot { Groups = groups, Members = kept.Select(tab => TabGroupOrder(tab, groups)).ToArray() });
    }

    Workspace SelectedWorkspace() {
        // Never null: windows not opened with --espaco get an entry whose empty Id matches nothing.
        return (workspaceOnStart == null ? null : Workspaces(WorkspaceStore()).FirstOrDefault(space => space.Id == workspaceOnStart)) ?? new Workspace { Id = "" };
    }

    void RefreshWorkspaceList(ListBox list, string selectedId) {
        var items = Workspaces(WorkspaceStore());
        list.ItemsSource = items;
        // Items are new objects from a fresh read, so the selection is matched by Id; a null Id
        // leaves nothing selected.
        list.SelectedItem = items.FirstOrDefault(space => space.Id == selectedId);
    }

    void SaveWorkspace(ListBox list, TextBox name, TextBox note, bool update, Action<string> refresh) {
        string title = name.Text.Trim();
        // The name is checked after trimming: 1 to 40 characters.
        if (title.Length == 0 || title.Length > 40) { Feedback("Indica um nome com 1 a 40 caracteres."); return; }
        ClosedWindow window = CaptureCurrentWindow();
        if (window == null) { Feedback("Abre pelo menos uma página."); return; }
        Preferences store = WorkspaceStore();
        List<Workspace> all = Workspaces(store);
        Workspace target;
        if (update) {
            var selected = list.SelectedItem as Workspace;
            // The selected item comes from an earlier read, so the entry to change is found by Id
            // in the list just read, which is the list that gets written.
            target = selected == null ? null : all.FirstOrDefault(space => space.Id == selected.Id);
            if (target == null) { Feedback("Seleciona o espaço a atualizar."); return; }
        } else {
            // Workspaces keeps only 24 entries, so a 25th would be lost on the next read.
            if (all.Count >= 24) { Feedback("Podes guardar até 24 espaços de trabalho. Elimina um primeiro."); return; }
            // A new Id is 32 hex digits with no dashes, the form that OpenWorkspace passes on the
            // command line.
            target = new Workspace { Id = Guid.NewGuid().ToString("N") };
            all.Add(target);
        }
        target.Name = title;
        target.ResumeNote = note.Text.Trim();
        target.Window = window;
        // The list is refreshed only when the write succeeds.
        if (WriteWorkspaces(store, all)) refresh(target.Id);
    }

    void SaveWorkspaceResumeNote(ListBox list, TextBox note, Action<string> refresh) {
        var selected = list.SelectedItem as Workspace;
        if (selected == null) { Feedback("Seleciona um espaço."); return; }
        Preferences store = WorkspaceStore();
        List<Workspace> all = Workspaces(store);
        Workspace target = all.FirstOrDefault(space => space.Id == selected.Id);
        // This also catches an entry that was deleted from the store after the list was shown.
        if (target == null) { Feedback("Seleciona um espaço."); return; }
        target.ResumeNote = note.Text.Trim();
        if (WriteWorkspaces(store, all)) refresh(target.Id);
    }

    void OpenWorkspace(ListBox list) {
        var selected = list.SelectedItem as Workspace;
        if (selected == null) { Feedback("Seleciona um espaço."); return; }
        // Starts a new process of the same executable with the workspace Id and the current
        // profile; that process's SelectedWorkspace looks the Id up again.
        try { LaunchBrowser(System.Reflection.Assembly.GetEntryAssembly().Location, "--espaco " + selected.Id + " " + ProfileArgument(browserProfile)); }
        catch (Exception failure) { Feedback("Não foi possível abrir o espaço. " + failure.Message); }
    }

    void DeleteWorkspace(ListBox list, Action<string> refresh) {
        var selected = list.SelectedItem as Workspace;
        if (selected == null) { Feedback("Seleciona um espaço."); return; }
        Preferences store = WorkspaceStore();
        // Writes every entry except the selected one; refresh(null) then leaves nothing selected.
        if (WriteWorkspaces(store, Workspaces(store).Where(space => space.Id != selected.Id))) refresh(null);
    }

    void ShowWorkspaceDetails(ListBox list, TextBox name, TextBox note) {
        var selected = list.SelectedItem as Workspace;
        if (selected == null) return;
        name.Text = selected.Name;
        note.Text = WorkspaceResumeNote(selected);
    }

    void ExportPersonalBackup(CheckBox favorites, CheckBox layout) {
        // Only a checked box counts; an indeterminate (null) state counts as unchecked.
        bool withFavorites = favorites.IsChecked == true, withLayout = layout.IsChecked == true;
        if (!withFavorites && !withLayout) { Feedback("Escolhe pelo menos uma opção."); return; }
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Cópia do Horizonte|*.json", FileName = "horizonte-copia.json", DefaultExt = ".json" };
        if (dialog.ShowDialog(this) != true) return;
        try {
            // Only write and access errors are caught and shown; the file is UTF-8 JSON.
            File.WriteAllText(dialog.FileName, FilterProcess.Serializer().Serialize(CapturePersonalBackup(withFavorites, withLayout)), Encoding.UTF8);
            Feedback("Cópia exportada.");
        }
        catch (IOException) { Feedback("Não foi possível guardar a cópia."); }
        catch (UnauthorizedAccessException) { Feedback("Não foi possível guardar a cópia."); }
    }

    void ImportPersonalBackup(CheckBox favorites, CheckBox layout) {
        bool withFavorites = favorites.IsChecked == true, withLayout = layout.IsChecked == true;
        if (!withFavorites && !withLayout) { Feedback("Escolhe pelo menos uma opção."); return; }
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Cópia do Horizonte|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try {
            // The serializer refuses JSON longer than 4 MiB anyway; a bigger file is not read.
            if (new FileInfo(dialog.FileName).Length > 4 * 1024 * 1024) { Feedback("Seleciona uma cópia até 4 MB."); return; }
            // Serializer errors (ArgumentException, InvalidOperationException) become the
            // invalid-file message, and an InvalidDataException shows its own message.
            ApplyPersonalBackup(FilterProcess.Serializer().Deserialize<PersonalBackup>(File.ReadAllText(dialog.FileName)), withFavorites, withLayout);
            // The open settings lists show the stored favourites, shortcuts and widgets, so they follow the import.
            RefreshHomeShortcutList();
            // These delegates are null when the matching settings section is not open.
            if (refreshWidgetSettings != null) refreshWidgetSettings();
            if (refreshFavoriteSettings != null) refreshFavoriteSettings();
            Feedback("Cópia importada.");
        }
        catch (InvalidDataException failure) { Feedback(failure.Message); }
        catch (ArgumentException) { Feedback("O ficheiro não é uma cópia válida do Horizonte."); }
        catch (InvalidOperationException) { Feedback("O ficheiro não é uma cópia válida do Horizonte."); }
        catch (IOException) { Feedback("Não foi possível ler a cópia."); }
        catch (UnauthorizedAccessException) { Feedback("Não foi possível ler a cópia."); }
    }

    List<FavoriteEntry> ChooseBookmarkFile(TextBlock note, List<FavoriteEntry> previous) {
        // Nothing is saved here; FinishFirstRun imports the returned list.
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Favoritos HTML|*.html;*.htm" };
        // A cancelled dialog, an empty file or a read error keeps the list chosen earlier, so a
        // bad pick never throws away a good one.
        if (dialog.ShowDialog(this) != true) return previous;
        try {
            List<FavoriteEntry> found = ReadBookmarkFile(dialog.FileName);
            if (found.Count == 0) { note.Text = "O ficheiro não contém favoritos HTTP ou HTTPS."; return previous; }
            note.Text = found.Count.ToString(CultureInfo.InvariantCulture) + " favoritos prontos a importar.";
            return found;
        }
        catch (InvalidDataException failure) { note.Text = failure.Message; }
        catch (IOException) { note.Text = "Não foi possível ler o ficheiro de favoritos."; }
        catch (UnauthorizedAccessException) { note.Text = "Sem acesso ao ficheiro selecionado."; }
        return previous;
    }

    void FinishFirstRun(TabItem tab, ComboBox search, List<FavoriteEntry> imported) {
        string provider = search.SelectedItem as string;
        // With no engine selected, the stored Search option stays as it is.
        if (!string.IsNullOrEmpty(provider)) SaveOption("Search", provider);
        SaveOption("OnboardingDone", "True");
        // Existing favourites come first, so a saved entry wins over an imported one.
        if (imported != null && imported.Count > 0) SaveFavorites(ReadFavorites().Concat(imported));
        RefreshHomePages();
        CloseTabItem(tab);
    }

    void SkipFirstRun(TabItem tab) {
        SaveOption("OnboardingDone", "True");
        CloseTabItem(tab);
    }

    static string WorkspaceIconKey(string page) {
        // The key WorkspaceIcon looks up; never null, since it indexes a dictionary.
        Uri uri = ParseHttp(page);
        return uri == null ? "" : uri.IdnHost;
    }

    /// <summary>
    /// The whole stream is copied into memory; the caller owns the stream and disposes it.
    /// </summary>
    static async Task<byte[]> ReadAllAsync(Stream stream) {
        using (var buffer = new MemoryStream()) {
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// Public get/set properties let JavaScriptSerializer write and read a saved window.
    /// </summary>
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
        public WorkspaceSite(string host, string iconBase64) {
            host = host ?? "";
            string bare = host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
            char first = bare.FirstOrDefault(char.IsLetterOrDigit);
            Initial = first == '\0' ? "?" : char.ToUpperInvariant(first).ToString();
            if (string.IsNullOrEmpty(iconBase64)) return;
            // A cached icon that cannot be decoded leaves Icon null, and the initial stands in.
            try {
                // The icon is decoded at 16 px and frozen, which makes it read-only and usable
                // from any thread.
                var image = ReadSmallImage(new MemoryStream(Convert.FromBase64String(iconBase64)), 16);
                image.Freeze();
                Icon = image;
            }
            catch (FormatException) { }
            catch (NotSupportedException) { }
            catch (IOException) { }
        }
        public ImageSource Icon { get; private set; }
        public string Initial { get; private set; }
    }

    private sealed partial class FavoriteEntry { [ScriptIgnore] public WorkspaceSite Site { get; set; } }
}
