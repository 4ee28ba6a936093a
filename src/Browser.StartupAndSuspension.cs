/*
 * Handles two window-level jobs: suspending background WebView2 tabs that have sat idle, and
 * choosing which tabs to open when the window starts. SuspendInactiveTabs walks the tabs and
 * records in inactiveSince when each host first became eligible. It suspends a host once the idle
 * span passes and resumes any tab that turns exempt. OpenStartupPagesAsync tries a requested
 * workspace, then a closed-window restore, then the saved session or configured start pages, and
 * falls back to one new tab before marking the session ready.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

internal sealed partial class Browser : Window
{
    private async Task SuspendInactiveTabs()
    {
        // The flag stops a second sweep from starting while this one is paused at TrySuspendAsync;
        // the finally block clears it even if an exception escapes.
        if (suspending)
            return;
        suspending = true;
        try
        {
            var current = WebTabs().ToArray();
            var neverHosts = Lines(preferences.Get("NeverSuspendHosts", ""));
            var gaming = preferences.Enabled("GamingMode", false);
            var enabled = gaming || preferences.Enabled("SuspendTabs", false);
            // Gaming mode turns suspension on by itself and shortens the idle span from 5 to 2
            // minutes.
            var idle = TimeSpan.FromMinutes(gaming ? 2 : 5);
            RefreshDownloads();
            // Drops timestamps for hosts whose tabs are gone, so the dictionary does not keep
            // closed views.
            foreach (var stale in inactiveSince.Keys.Except(current).ToArray())
                inactiveSince.Remove(stale);
            var selected = tabs.SelectedItem as TabItem;
            // Uma entrada presa (COM) ou sem o motor pronto não pode travar o varrimento das seguintes.
            foreach (var tab in tabs.Items.OfType<TabItem>().ToArray())
            {
                var host = tab.Content as WebView2;
                // An earlier await in this loop may have let the tab close, so membership is
                // checked again.
                if (host == null || !tabs.Items.Contains(tab))
                    continue;
                var core = host.CoreWebView2;
                if (core == null)
                    continue;
                // An exempt tab loses its timestamp, so its idle clock restarts from zero once it
                // becomes eligible again.
                if (!enabled || host.IsVisible || tab == selected || (gaming && pinnedTabs.Contains(tab)) ||
                    core.IsDocumentPlayingAudio || KeepSiteActive(core.Source, neverHosts) ||
                    downloads.Any(entry => entry.State == CoreWebView2DownloadState.InProgress && ReferenceEquals(entry.Core, core)))
                {
                    inactiveSince.Remove(host);
                    if (core.IsSuspended)
                        core.Resume();
                    RefreshTabHeader(tab);
                    continue;
                }
                // The first sighting only starts the clock. With a 5-minute span, a tab first seen
                // at 10:00 is suspended by the first sweep at or after 10:05.
                if (!inactiveSince.TryGetValue(host, out var since))
                {
                    inactiveSince[host] = DateTime.UtcNow;
                    continue;
                }
                if (DateTime.UtcNow - since >= idle && !core.IsSuspended)
                {
                    try { await core.TrySuspendAsync(); }
                    catch (COMException) { }
                    catch (InvalidOperationException) { /* host sem core nativo anexado */ }
                    if (tabs.Items.Contains(tab))
                    {
                        // The user may have selected this tab while the suspend was pending, so it
                        // is woken again.
                        if (tab == tabs.SelectedItem && core.IsSuspended)
                            core.Resume();
                        RefreshTabHeader(tab);
                    }
                }
            }
        }
        finally
        {
            suspending = false;
        }
    }

    private async Task OpenStartupPagesAsync()
    {
        var workspace = workspaceOnStart == null
            ? null
            : Workspaces(WorkspaceStore()).FirstOrDefault(item => string.Equals(item.Id, workspaceOnStart, StringComparison.OrdinalIgnoreCase));
        // A matched workspace takes precedence over restoring the last closed window.
        var previous = workspace != null
            ? workspace.Window
            : restoreClosedWindowOnStart
                ? ReadClosedWindow()
                : null;
        if (previous != null)
        {
            await RestoreWindowTabs(previous);
            if (workspace != null)
                ShowWorkspaceResume(workspace);
            sessionReady = true;
            WriteSessionSnapshot();
            return;
        }
        var resumeUpdate = preferences.Enabled("ResumeAfterUpdate", false);
        var startup = preferences.Get("Startup", StartupNames[0]);
        // A página de início segue sempre a opção actual; uma intenção do updater também.
        if (resumeUpdate)
            SaveOption("ResumeAfterUpdate", false.ToString());

        var session = Lines(preferences.Get("Session", "")).Take(100).ToArray();
        // Recovery needs the session lock, the unclean-exit flag and at least one saved page.
        var recoverSession = sessionLock != null && preferences.Enabled("SessionUnclean", false) && Lines(preferences.Get("Session", "")).Any();
        if (resumeUpdate || recoverSession || startup == StartupNames[1])
        {
            int.TryParse(preferences.Get("SessionActive", ""), out var active);
            var previousSession = new ClosedWindow
            {
                Pages = session,
                Active = active,
                Pinned = Lines(preferences.Get("SessionPinned", "")),
                Groups = preferences.Get("SessionGroups", "")
            };
            // Only after an unclean exit that is not an update resume is a subset chosen;
            // otherwise null is passed.
            await RestoreWindowTabs(previousSession, recoverSession && !resumeUpdate ? ChooseRecoveredTabs(session) : null);
        }
        else if (startup == StartupNames[2])
        {
            foreach (var raw in Lines(preferences.Get("StartupPages", "")).Take(100))
                if (TryWebUrl(raw, out var url))
                    await OpenTab(url, true, false);
        }
        // Covers an empty session and start-page lines that are not valid URLs.
        if (tabs.Items.Count == 0)
            await OpenTab(null, true, false);
        sessionReady = true;
        // With a test log active, the snapshot is not written.
        if (testLog == null)
            WriteSessionSnapshot();
    }

    private async Task OpenConfiguredHomeAsync()
    {
        // An invalid or empty HomeUrl leaves home null, which opens a plain new tab or the
        // internal home page.
        TryWebUrl(preferences.Get("HomeUrl", ""), out var home);
        var core = ActiveCore;
        if (core == null)
            await OpenTab(home, true, false);
        else if (home == null)
            NavigateInternalHome(core);
        else
            core.Navigate(home);
    }

    private async void NewTabClick(object sender, RoutedEventArgs e)
    {
        await OpenTab(null, true, false);
    }

    private async void ClearBrowsingHistory()
    {
        await ClearData(CoreWebView2BrowsingDataKinds.BrowsingHistory, "o histórico de navegação e a lista de sites mais visitados");
    }
}
