/*
 * Runs the browser window's downloads popup, plus tab group menus and page full screen. The
 * download list, the pause, resume and retry buttons, the open-folder button and the progress bar
 * all follow the selected entry through UpdateDownloadActions. The panel is refreshed by a timer
 * that runs only while the popup is open, and by change handlers attached to each download. Tab
 * groups live in the tabGroups map from tab to group, and menus and the editor change it through
 * AssignTabGroup. Leaving full screen goes through the page's own fullscreen API unless full
 * screen was entered manually, and VerifyBrowserFullScreen checks that round trip in both window
 * states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

sealed partial class Browser : Window
{
	Border downloadsSurface;
	Button downloadsCloseButton;
	Border downloadsEmptyCard;
	ListBox downloadsList;
	ProgressBar downloadProgress;
	WrapPanel downloadActions;
	TextBlock downloadsMessage;
	Button downloadFolderButton;
	Button downloadRetryButton;
	Button downloadPauseButton;
	/// <summary>
	/// Started in DownloadsPopup_Opened and stopped in DownloadsPopup_Closed, so it ticks only
	/// while the panel is visible.
	/// </summary>
	DispatcherTimer downloadsTimer;

	async void DownloadRetryButton_Click(object sender, RoutedEventArgs e)
	{
		DownloadEntry entry=downloadsList.SelectedItem as DownloadEntry;
		if(entry!=null&&entry.State==CoreWebView2DownloadState.Interrupted)
		{
			try
			{
				// Access-denied and no-space failures skip Resume even when CanResume is true,
				// because resuming would write to the same place; they re-open the source URL with
				// this flag passed to OpenTab instead.
				bool askDownload=entry.InterruptReason==CoreWebView2DownloadInterruptReason.FileAccessDenied||entry.InterruptReason==CoreWebView2DownloadInterruptReason.FileNoSpace;
				if(entry.CanResume&&!askDownload)
				{
					// Paused is cleared after Resume so that UpdateDownloadActions offers the
					// pause button again.
					entry.Operation.Resume();
					entry.Paused=false;
				}
				else if(TryWebUrl(entry.Source,out string url))
				{
					CloseDownloads();
					await OpenTab(url,true,askDownload);
				}
			}
			catch(InvalidOperationException)
			{
				// Both exception types from the download operation lead to the same message in the
				// panel.
				downloadsMessage.Text="Não foi possível retomar este download.";
			}
			catch(COMException)
			{
				downloadsMessage.Text="Não foi possível retomar este download.";
			}
		}
	}

	void DownloadsList_SelectionChanged(object sender,SelectionChangedEventArgs e)=>UpdateDownloadActions();

	void UpdateDownloadActions()
	{
		DownloadEntry entry=downloadsList.SelectedItem as DownloadEntry;
		downloadFolderButton.IsEnabled=entry!=null&&!string.IsNullOrWhiteSpace(entry.Path);
		// This test matches the two branches of DownloadRetryButton_Click: the button is enabled
		// only when the download can resume or when its source is a web URL that can be requested
		// again.
		downloadRetryButton.IsEnabled=entry!=null&&entry.State==CoreWebView2DownloadState.Interrupted&&(entry.CanResume||TryWebUrl(entry.Source,out _));
		downloadFolderButton.Visibility=downloadFolderButton.IsEnabled?Visibility.Visible:Visibility.Collapsed;
		downloadRetryButton.Visibility=downloadRetryButton.IsEnabled?Visibility.Visible:Visibility.Collapsed;
		bool fatalDownload=entry!=null&&(entry.InterruptReason==CoreWebView2DownloadInterruptReason.FileAccessDenied||entry.InterruptReason==CoreWebView2DownloadInterruptReason.FileNoSpace);
		((TextBlock)downloadRetryButton.Content).Text=fatalDownload?"Tentar noutra pasta":entry!=null&&entry.CanResume?"Retomar":"Tentar novamente";
		bool activeDownload=entry!=null&&entry.State==CoreWebView2DownloadState.InProgress;
		downloadPauseButton.IsEnabled=activeDownload&&!entry.Paused;
		downloadPauseButton.Visibility=downloadPauseButton.IsEnabled?Visibility.Visible:Visibility.Collapsed;
		downloadActions.Visibility=downloadFolderButton.IsEnabled||downloadRetryButton.IsEnabled||downloadPauseButton.IsEnabled?Visibility.Visible:Visibility.Collapsed;
		downloadProgress.Visibility=activeDownload?Visibility.Visible:Visibility.Collapsed;
		// With no total size, or a total of zero, the bar spins instead of showing a percentage.
		downloadProgress.IsIndeterminate=activeDownload&&(!entry.Total.HasValue||entry.Total.Value==0);
		// For example, 250 bytes received of 1000 gives a value of 25; the guard on Total prevents
		// division by zero.
		downloadProgress.Value=activeDownload&&entry.Total.HasValue&&entry.Total.Value>0?100.0*entry.Received/entry.Total.Value:0;
	}

	void DownloadsOpenFolder_Click(object sender,RoutedEventArgs e)
	{
		DownloadEntry entry=downloadsList.SelectedItem as DownloadEntry;
		// With no selection the folder is null, and Directory.Exists(null) is false, so the
		// message below also covers that case.
		string folder=entry==null?null:System.IO.Path.GetDirectoryName(entry.Path);
		if(!Directory.Exists(folder))
		{
			downloadsMessage.Text="A pasta já não está disponível.";
			return;
		}
		try
		{
			// UseShellExecute makes the shell open the directory in its file browser instead of
			// trying to run it as a program.
			Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});
		}
		catch(Win32Exception)
		{
			downloadsMessage.Text="Não foi possível abrir a pasta.";
		}
	}

	void DownloadsPauseButton_Click(object sender,RoutedEventArgs e)
	{
		DownloadEntry entry=downloadsList.SelectedItem as DownloadEntry;
		if(entry==null||entry.State!=CoreWebView2DownloadState.InProgress)return;
		try
		{
			entry.Operation.Pause();
			entry.Paused=true;
		}
		catch(InvalidOperationException){ downloadsMessage.Text="Não foi possível pausar o download."; }
		catch(COMException){ downloadsMessage.Text="Não foi possível pausar o download."; }
	}

	void RefreshDownloadPanel()
	{
		object selected=downloadsList.SelectedItem;
		RefreshDownloads();
		// ItemsSource is replaced with a new array only when the count or order differs, so an
		// unchanged list keeps its items and selection.
		if(downloads.Count!=downloadsList.Items.Count||!downloads.SequenceEqual(downloadsList.Items.Cast<DownloadEntry>()))downloadsList.ItemsSource=downloads.ToArray();
		// The previous selection is kept when it is still listed; otherwise the first entry is
		// selected so that the action buttons always describe a real entry.
		if(selected!=null&&downloadsList.Items.Contains(selected))downloadsList.SelectedItem=selected;
		else if(downloadsList.Items.Count>0)downloadsList.SelectedIndex=0;
		downloadsEmptyCard.Visibility=downloads.Count==0?Visibility.Visible:Visibility.Collapsed;
		downloadsList.Visibility=downloads.Count==0?Visibility.Collapsed:Visibility.Visible;
		downloadsMessage.Visibility=string.IsNullOrEmpty(downloadsMessage.Text)?Visibility.Collapsed:Visibility.Visible;
		UpdateDownloadActions();
	}

	void DownloadsPopup_Opened(object sender,EventArgs e)
	{
		downloadsMessage.Text="";
		downloadsTimer.Start();
		downloadsSurface.UpdateLayout();
		downloadsCloseButton.Focus();
	}

	void DownloadsPopup_Closed(object sender,EventArgs e)=>downloadsTimer.Stop();

	/// <summary>
	/// lastState is captured by the closure and updated inside it, so notices fire once per state
	/// change and not on every progress event.
	/// </summary>
	EventHandler<object> DownloadChangedHandler(DownloadEntry entry,CoreWebView2DownloadState lastState)
	{
		return delegate
		{
			entry.Update();
			if(entry.State==lastState)return;
			lastState=entry.State;
			if(entry.State==CoreWebView2DownloadState.Completed)ShowBrowserNotice("Download concluído","Ver downloads",()=>ShowDownloadEntry(entry));
			else if(entry.State==CoreWebView2DownloadState.Interrupted&&entry.InterruptReason!=CoreWebView2DownloadInterruptReason.UserCanceled)ShowBrowserNotice("Download interrompido","Ver opções",()=>ShowDownloadEntry(entry));
			if(downloadsPopup.IsOpen)RefreshDownloadPanel();
		};
	}

	static bool IsSettledDownload(DownloadEntry entry,string url)=>entry.Source==url&&entry.State!=CoreWebView2DownloadState.InProgress;

	void UpdateTabSearchHint(TextBlock hint)=>hint.Visibility=tabSearchQuery.Text.Length==0?Visibility.Visible:Visibility.Collapsed;

	/// <summary>
	/// Every term must appear somewhere in the title and address, ignoring case under the current
	/// culture; an empty terms array matches every tab.
	/// </summary>
	static bool MatchesTabSearch(TabSearchResult entry,string[] terms)=>terms.All(term=>(entry.Title+" "+entry.Address).IndexOf(term,StringComparison.CurrentCultureIgnoreCase)>=0);

	void ClosePopupWhenUnfocused(Popup popup,Border panel)
	{
		// The check is repeated after pending dispatcher work, once focus has settled; the popup
		// stays open if focus moved to its placement target.
		if(!panel.IsKeyboardFocusWithin&&popup.IsOpen)Dispatcher.BeginInvoke(new Action(delegate
		{
			if(!panel.IsKeyboardFocusWithin&&!popup.PlacementTarget.IsKeyboardFocusWithin)popup.IsOpen=false;
		}));
	}

	void FillTabGroupMenu(MenuItem item,TabItem tab)
	{
		item.Items.Clear();
		tabGroups.TryGetValue(tab,out TabGroup current);
		MenuItem create=new MenuItem{Header="Novo grupo…"};
		// The editor opens through BeginInvoke so that it appears after the menu click has
		// finished being handled.
		create.Click+=delegate{ Dispatcher.BeginInvoke(new Action(()=>EditTabGroup(tab,null))); };
		item.Items.Add(create);
		// Distinct is needed because every tab in a group maps to the same TabGroup object.
		foreach(TabGroup group in tabGroups.Values.Distinct())
		{
			if(group==current)continue;
			MenuItem move=new MenuItem{Header="Mover para "+group.Name};
			move.Click+=delegate{ AssignTabGroup(tab,group); };
			item.Items.Add(move);
		}
		// Editing and removing are offered only when the tab already belongs to a group.
		if(current==null)return;
		item.Items.Add(new Separator());
		MenuItem edit=new MenuItem{Header="Editar nome e cor…"};
		edit.Click+=delegate{ Dispatcher.BeginInvoke(new Action(()=>EditTabGroup(tab,current))); };
		item.Items.Add(edit);
		MenuItem remove=new MenuItem{Header="Retirar do grupo"};
		remove.Click+=delegate{ AssignTabGroup(tab,null); };
		item.Items.Add(remove);
	}

	void StyleTabGroupMenu(MenuItem item)
	{
		if(!SystemParameters.HighContrast)ApplyMenuStyles(item);
	}

	void SaveTabGroup(TextBox name,ComboBox color,TabItem tab,TabGroup group)
	{
		string text=name.Text.Trim();
		// A blank name, no chosen colour or a tab that was closed saves nothing and leaves the
		// editor open.
		if(text.Length==0||color.SelectedIndex<0||!tabs.Items.Contains(tab))return;
		TabGroup target=group??new TabGroup();
		target.Name=text;
		target.Color=color.SelectedIndex;
		groupEditor.IsOpen=false;
		AssignTabGroup(tab,target);
		// If the tab cannot take focus, focus goes to the tab search button so it is not lost with
		// the closed editor.
		if(!tab.Focus())tabSearchButton.Focus();
	}

	void HandleTabGroupEditorKey(KeyEventArgs e,TextBox name,ComboBox color,TabItem tab,TabGroup group)
	{
		// While the colour drop-down is open, Enter and Escape are left to the drop-down.
		if(color.IsDropDownOpen)return;
		if(e.Key==Key.Enter&&name.IsKeyboardFocused)
		{
			e.Handled=true;
			SaveTabGroup(name,color,tab,group);
		}
		if(e.Key==Key.Escape)
		{
			e.Handled=true;
			groupEditor.IsOpen=false;
			tab.Focus();
		}
	}

	static bool InTabGroup(KeyValuePair<TabItem,TabGroup> entry,TabGroup group)=>entry.Value==group;

	void ToggleTabGroupCollapsed(Button chip,TabGroup group)
	{
		// The chip's position is read before RefreshTabGroups rebuilds the strip, so focus goes
		// back to the chip at the same index.
		int index=groupStrip.Children.IndexOf(chip);
		group.Collapsed=!group.Collapsed;
		RefreshTabGroups();
		QueueSessionSnapshot();
		if(index>=0&&index<groupStrip.Children.Count)groupStrip.Children[index].Focus();
	}

	/// <summary>
	/// Ungrouped tabs get -1; grouped tabs get their group's position in groups.
	/// </summary>
	int TabGroupOrder(TabItem tab,TabGroup[] groups)=>tabGroups.ContainsKey(tab)?Array.IndexOf(groups,tabGroups[tab]):-1;

	async Task ExitPageFullScreen()
	{
		CoreWebView2 page=fullScreenPage;
		if(page==null)return;
		// Manual full screen has no page fullscreen element to leave, so the window is restored
		// directly.
		if(manualFullScreen)
		{
			RestoreFromPageFullScreen();
			return;
		}
		try
		{
			await page.ExecuteScriptAsync("if (document.fullscreenElement) document.exitFullscreen()");
		}
		catch(InvalidOperationException){}
		catch(COMException){}
		// The window is restored only if this page is still the full screen page and has really
		// left fullscreen; otherwise the restore is skipped.
		if(fullScreenPage==page&&!page.ContainsFullScreenElement)RestoreFromPageFullScreen();
	}

	async Task VerifyBrowserFullScreen()
	{
		IntPtr handle=new WindowInteropHelper(this).Handle;
		// Each state is put through a full round trip: enter full screen, check that the bars are
		// hidden and the window fills the monitor, leave, and check that the state, status bar and
		// window rectangle are back as before.
		foreach(WindowState state in new[]{WindowState.Normal,WindowState.Maximized})
		{
			WindowState=state;
			UpdateLayout();
			GetWindowRect(handle,out NativeRect before);
			// The status bar's visibility before full screen is kept so the check after leaving
			// can compare against it.
			Visibility statusVisibility=status.Visibility;
			await ToggleBrowserFullScreen();
			UpdateLayout();
			GetWindowRect(handle,out NativeRect full);
			System.Drawing.Rectangle screen=System.Windows.Forms.Screen.FromHandle(handle).Bounds;
			if(fullScreenPage!=ActiveCore||status.Visibility!=Visibility.Collapsed
				||((Border)tabs.Template.FindName("BrowserTabsBar",tabs)).Visibility!=Visibility.Collapsed
				||((Border)tabs.Template.FindName("BrowserAddressBar",tabs)).Visibility!=Visibility.Collapsed
				||full.Left!=screen.Left||full.Top!=screen.Top||full.Right!=screen.Right||full.Bottom!=screen.Bottom)
				throw new InvalidOperationException("O ecrã inteiro não escondeu as barras ou não ocupou o monitor.");
			await ExitPageFullScreen();
			UpdateLayout();
			GetWindowRect(handle,out NativeRect after);
			if(fullScreenPage!=null||WindowState!=state||status.Visibility!=statusVisibility
				||before.Left!=after.Left||before.Top!=after.Top||before.Right!=after.Right||before.Bottom!=after.Bottom)
				throw new InvalidOperationException("Sair do ecrã inteiro não restaurou a janela.");
		}
		// The check always ends with the window in Normal state, whichever state was tested last.
		WindowState=WindowState.Normal;
	}
}
