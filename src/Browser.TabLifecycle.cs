/*
 * Opens and closes browser tabs. OpenTab adds the tab and its WebView2 at once, then awaits a
 * shared environment task and initializes the control, using a private profile in private windows.
 * It then wires page events and starts navigation. After each await it checks that the tab is
 * still listed, so a tab closed in the meantime yields null. Event handlers fill shared per-page
 * collections such as currentHomeDocuments and navigationErrors; CloseTabItem clears those entries
 * before disposing the view.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

sealed partial class Browser : Window
{
    private async Task<CoreWebView2> OpenTab(string url, bool activate = false, bool askDownload = false)
    {
        TabItem tab=null;
        var view=new WebView2();
        tab=AddTab("Nova aba",view);
        // The tab is shown before initialization finishes, and a window with no selection always
        // selects its first tab.
        if(activate||tabs.SelectedItem==null)tabs.SelectedItem=tab;
        try
        {
        // One environment task is shared by every tab and is recreated only when it has faulted,
        // so a failed start does not block later tabs.
        if(environment==null||environment.IsFaulted)environment=CoreWebView2Environment.CreateAsync(null,webViewProfileFolder,EnvironmentOptions());
        CoreWebView2Environment env=await environment;
        // The tab may have been closed during the await; returning null here skips initializing a
        // view that CloseTabItem already disposed.
        if(!tabs.Items.Contains(tab))return null;
        if(privateWindow)
        {
        var options=env.CreateCoreWebView2ControllerOptions();
        options.ProfileName="HorizontePrivado";
        options.IsInPrivateModeEnabled=true;
        await view.EnsureCoreWebView2Async(env,options);
        }
        else
        await view.EnsureCoreWebView2Async(env);
        if(!tabs.Items.Contains(tab))return null;
        var core=view.CoreWebView2;
        AttachPageSecurity(view);
        if(!privateWindow)TrackSearchClicks(core);
        ConfigureView(view,askDownload);
        await AttachProtection(view,env);
        if(!tabs.Items.Contains(tab))return null;
        core.ContainsFullScreenElementChanged+=delegate{SyncPageFullScreen();};
        core.DocumentTitleChanged+=delegate{UpdateTab(view);SaveHistory();RefreshToolbar(false);};
        core.ContextMenuRequested+=delegate(object s,CoreWebView2ContextMenuRequestedEventArgs args)
            {ShowPageContextMenu(view,args);};
        core.FaviconChanged+=delegate{UpdateTab(view);SaveHistory();};
        // This handler runs as async void, so these exceptions are caught here rather than
        // escaping to the dispatcher; a failed icon cache is ignored.
        core.FaviconChanged+=async delegate{try{await CacheWorkspaceIcon(core);}catch(COMException){}catch(InvalidOperationException){}catch(IOException){}};
        // Whichever page last changed its audio state becomes the target of the media control.
        core.IsDocumentPlayingAudioChanged+=delegate{mediaTab=core;UpdateMediaControl();};
        core.IsMutedChanged+=delegate{UpdateMediaControl();};
        // This flag is captured per tab by the closure below, so each tab registers the home
        // script at most once.
        bool homeScriptAdded=false;
        core.SourceChanged+=delegate(object s,CoreWebView2SourceChangedEventArgs args)
            {
            // homePage needs a new document, but the script below is added on the first home source
            // change of the tab, and stays for every later document.
            bool homePage=args.IsNewDocument&&IsHomeDocument(core.Source);
            if(homePage)currentHomeDocuments.Add(core);
            else currentHomeDocuments.Remove(core);
            if(!privateWindow&&IsHomeDocument(core.Source)&&!homeScriptAdded)
                {homeScriptAdded=true;core.AddScriptToExecuteOnDocumentCreatedAsync(HomeDocumentScript());}
            UpdateTab(view);
            if(IsHomePage(core))ApplyHomeTiles(core,true);
            UpdateViewBackground(view);
            if(!activating)SaveHistory();
            DiscardPendingSearchClicks(core);
            QueueSessionSnapshot();
            if(homePage)RevealWhenReady(view);
            };
        core.HistoryChanged+=delegate{RefreshToolbar();};
        // These locals are per-tab state shared by the three navigation handlers below;
        // NavigationStarting resets them for each new attempt.
        ulong latestNavigation=0;
        string attemptedSite=null;
        bool certificateRejected=false;
        core.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs args)
            {
            latestNavigation=args.NavigationId;
            attemptedSite=args.Uri;
            certificateRejected=false;
            };
        core.ServerCertificateErrorDetected+=delegate(object s,CoreWebView2ServerCertificateErrorDetectedEventArgs args)
            {
            certificateRejected=true;
            // Cancelling the navigation makes it complete as a failure, and the flag lets the
            // completion handler report CertificateIsInvalid instead.
            args.Action=CoreWebView2ServerCertificateErrorAction.Cancel;
            };
        core.NavigationCompleted+=delegate(object s,CoreWebView2NavigationCompletedEventArgs args)
            {
            navigationErrors.Remove(tab);
            UpdateViewBackground(view);
            // A failure becomes an error only if it belongs to the latest navigation, the
            // attempted address parses with ParseHttp, and it was not a plain cancel. Example:
            // pressing stop gives OperationCanceled with no certificate flag, so no error is set.
            if(args.IsSuccess)RevealWhenReady(view);
            else if((certificateRejected||args.WebErrorStatus!=CoreWebView2WebErrorStatus.OperationCanceled)&&args.NavigationId==latestNavigation&&ParseHttp(attemptedSite)!=null)SetNavigationError(tab,new NavigationFailure{Site=ParseHttp(attemptedSite),Status=certificateRejected?CoreWebView2WebErrorStatus.CertificateIsInvalid:args.WebErrorStatus});
            SaveHistory();
            RefreshToolbar(true);
            QueueSessionSnapshot();
            };
        core.NewWindowRequested+=OnNewWindowRequested;
        if(url==null)NavigateInternalHome(core);else core.Navigate(url);
        if(tabs.SelectedItem==tab){RefreshToolbar(false);if(url==null)address.Focus();}
        return core;
        }
        catch(Exception e)
        {
        // With a test log present, the exception propagates instead of appearing in the status
        // bar.
        if(testLog!=null)throw;
        if(tabs.SelectedItem==tab)status.Text="Não foi possível abrir a aba. "+e.Message;
        return null;
        }
    }
    private async void CloseTabItem(TabItem tab)
    {
        if(tab==null)return;
        navigationErrors.Remove(tab);
        pinnedTabs.Remove(tab);
        // Group headers are redrawn only when the tab actually belonged to a group.
        bool grouped=tabGroups.Remove(tab);
        tabs.Items.Remove(tab);
        if(grouped)RefreshTabGroups();
        var view=tab.Content as WebView2;
        if(view!=null)
        {
        if(zoomTarget==view){zoomTarget=null;if(settingsZoom!=null)settingsZoom.IsEnabled=false;}
        RememberClosedTab(view);
        protectionPages.Remove(view);
        // Per-page entries are dropped while CoreWebView2 is still reachable, before Dispose.
        if(view.CoreWebView2!=null){internalPages.Remove(view.CoreWebView2);pendingSearchClicks.Remove(view.CoreWebView2);currentHomeDocuments.Remove(view.CoreWebView2);tabWallpapers.Remove(view.CoreWebView2);}
        view.Dispose();
        }
        if(tab==historyTab){historyTab=null;refreshHistory=null;}
        if(tab==settingsTab) refreshFavoriteSettings=null;
        if(tab==settingsTab){settingsTab=null;homeShortcutList=null;refreshWidgetSettings=null;settingsZoom=null;zoomTarget=null;}
        // Closing the last tab opens a fresh, active home tab, so the window always keeps at least
        // one tab.
        if(tabs.Items.Count==0)await OpenTab(null,true,false);
        QueueSessionSnapshot();
    }
}
