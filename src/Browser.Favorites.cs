/*
 * Keeps the user's favorites in two preference entries that are read and written together: a
 * newline-separated URL list under "Favorites" and a serialized detail array under
 * "FavoriteDetails". The header favorites bar and the settings section both read through
 * ReadFavorites and write through SaveFavorites, and each successful save rebuilds the bar.
 * Bookmark HTML files are parsed with one regex on import and generated on export. The remaining
 * methods start the filter process, map WebView2 resource contexts to rule request types, and keep
 * the shield control in step with the selected tab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

internal sealed partial class Browser : Window {
	/// <summary>
	/// The URL list decides which favorites exist and in what order. The details only add a name
	/// and folder to URLs already in that list. Details with a null Url or a blank Name are
	/// skipped, and a later duplicate URL overwrites an earlier one. If the details fail to parse
	/// with an ArgumentException or InvalidOperationException, each favorite falls back to its host
	/// name and no folder.
	/// </summary>
	List<FavoriteEntry> ReadFavorites() {
		Dictionary<string,FavoriteEntry> details=new Dictionary<string,FavoriteEntry>(StringComparer.Ordinal);
		try {
			string value=preferences.Get("FavoriteDetails", "");
			if(value.Length>0)
				foreach(FavoriteEntry item in FilterProcess.Serializer().Deserialize<FavoriteEntry[]>(value)??new FavoriteEntry[0])
					if(item!=null && item.Url!=null && !string.IsNullOrWhiteSpace(item.Name))
						details[item.Url]=item;
		}
		catch(ArgumentException) {}
		catch(InvalidOperationException) {}
		List<FavoriteEntry> result=new List<FavoriteEntry>();
		foreach(string value in Lines(preferences.Get("Favorites", "")).Distinct()) {
			string url;
			if(!TryWebUrl(value, out url))
				continue;
			FavoriteEntry detail;
			if(!details.TryGetValue(url, out detail))
				detail=new FavoriteEntry { Url=url, Name=new Uri(url).Host, Folder="" };
			// Site is rebuilt on every read from the punycode host and the current icon, so it
			// never comes from the stored details.
			detail.Site=new WorkspaceSite(new Uri(url).IdnHost, WorkspaceIcon(url));
			result.Add(detail);
		}
		return result;
	}
	bool SaveFavorites(IEnumerable<FavoriteEntry> entries) {
		// Keeps only the first entry for each URL, in order of first appearance. Both keys are
		// written in one SetMany call so the list and the details stay paired.
		FavoriteEntry[] unique=entries.GroupBy(item => item.Url).Select(group => group.First()).ToArray();
		try {
			preferences.SetMany(new[] {
				new KeyValuePair<string,string>("Favorites", string.Join("\n", unique.Select(item => item.Url))),
				new KeyValuePair<string,string>("FavoriteDetails", FilterProcess.Serializer().Serialize(unique))
			});
			// The bar is rebuilt only after a successful write. On failure the method reports the
			// error and returns false.
			RefreshFavoritesBar();
			Feedback("Favoritos guardados.");
			return true;
		}
		catch(IOException) { Feedback("Não foi possível guardar os favoritos."); }
		catch(UnauthorizedAccessException) { Feedback("Sem acesso às preferências."); }
		return false;
	}
	/// <summary>
	/// Must run before RefreshFavoritesBar can draw anything, because that method returns early
	/// while favoritesBar is null.
	/// </summary>
	void InitializeFavoritesBar(Panel header) {
		favoritesBar=new StackPanel { Orientation=Orientation.Horizontal };
		favoritesScroll=new ScrollViewer { Content=favoritesBar, Margin=new Thickness(12,0,12,3), HorizontalScrollBarVisibility=ScrollBarVisibility.Hidden, VerticalScrollBarVisibility=ScrollBarVisibility.Disabled };
		header.Children.Add(favoritesScroll);
		RefreshFavoritesBar();
	}
	void RefreshFavoritesBar() {
		if(favoritesBar==null) return;
		favoritesScroll.Visibility=preferences.Enabled("ShowFavoritesBar", false)?Visibility.Visible:Visibility.Collapsed;
		// Children are cleared before the visibility check, so a hidden bar keeps no stale
		// buttons.
		favoritesBar.Children.Clear();
		if(favoritesScroll.Visibility!=Visibility.Visible) return;
		// Folders are grouped ignoring case in the current culture, so "Work" and "work" share one
		// menu labelled with whichever spelling comes first. Entries with no folder become direct
		// buttons.
		foreach(IGrouping<string,FavoriteEntry> group in ReadFavorites().GroupBy(item => item.Folder??"", StringComparer.CurrentCultureIgnoreCase)) {
			if(group.Key.Length==0) foreach(FavoriteEntry item in group) { StackPanel content=new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(8,0,8,0) }; content.Children.Add(FavoriteIcon(item.Site)); content.Children.Add(new TextBlock { Text=item.Name, TextTrimming=TextTrimming.CharacterEllipsis, MaxWidth=140, Margin=new Thickness(6,0,0,0), VerticalAlignment=VerticalAlignment.Center }); Button btn=new Button { Content=content, Height=27, ToolTip=item.Url }; btn.Click += (sender,e)=>OpenTab(item.Url); favoritesBar.Children.Add(btn); }
			else {
				Button folder=new Button { Content=new TextBlock { Text=group.Key+" ▾", MaxWidth=150, TextTrimming=TextTrimming.CharacterEllipsis, Margin=new Thickness(9,0,9,0) }, Height=27 };
				ContextMenu menu=CreateContextMenu();
				menu.PlacementTarget=folder;
				menu.Placement=PlacementMode.Bottom;
				foreach(FavoriteEntry item in group) { MenuItem itemMenu=new MenuItem { Header=item.Name, Icon=FavoriteIcon(item.Site), ToolTip=item.Url }; itemMenu.Click += (sender,e)=>OpenTab(item.Url); menu.Items.Add(itemMenu); }
				// Clicking the folder button toggles its menu, which opens below the button
				// because of the placement target set above.
				folder.ContextMenu=menu; folder.Click+= (sender,e)=>{menu.IsOpen=!menu.IsOpen;}; favoritesBar.Children.Add(folder);
			}
		}
		// Appears only when the bar is visible and has no favorites. The click opens settings and
		// then selects index 5 of its Sections list.
		if(favoritesBar.Children.Count==0) {
			Button manage=new Button { Content="Gerir favoritos", Height=27, Width=108 };
			manage.Click += (sender, e) => { OpenSettings(); ((ListBox)((FrameworkElement)settingsTab.Content).FindName("Sections")).SelectedIndex=5; };
			favoritesBar.Children.Add(manage);
		}
	}
	/// <summary>
	/// Uses a 16×16 icon image when one exists, and otherwise a grey rounded square showing the
	/// site's initial.
	/// </summary>
	static FrameworkElement FavoriteIcon(WorkspaceSite site) {
		if(site.Icon!=null) return new System.Windows.Controls.Image { Source=site.Icon, Width=16, Height=16 };
		return new Border { Width=16, Height=16, CornerRadius=new CornerRadius(4), Background=Brush("#555555"), Child=new TextBlock { Text=site.Initial, Foreground=Brush("#FFFFFF"), FontSize=10, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center } };
	}
	/// <summary>
	/// The list, the three fields and the buttons share state through local closures.
	/// refreshFavoriteSettings lets other code reload the list and the empty-state label.
	/// </summary>
	void BuildFavorites(Panel panel) {
		SettingsHeading(panel, "Favoritos");
		Toggle(panel, "Mostrar barra de favoritos", "ShowFavoritesBar", false, RefreshFavoritesBar);
		ListBox list=new ListBox { ItemsSource=ReadFavorites(), MaxHeight=244, MinHeight=36 };
		list.SetResourceReference(ItemsControl.ItemTemplateProperty, "FavoriteCard");
		list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "SectionItem");
		ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
		AutomationProperties.SetName(list, "Favoritos guardados");
		panel.Children.Add(list);
		TextBlock empty=Label(panel, "Ainda não tens favoritos. Adiciona um endereço ou importa um ficheiro HTML.");
		Action refreshEmpty=delegate { empty.Visibility=list.Items.Count==0 ? Visibility.Visible : Visibility.Collapsed; };
		refreshEmpty();
		refreshFavoriteSettings=delegate { list.ItemsSource=ReadFavorites(); refreshEmpty(); };
		TextBox urlField=Field(panel, "Endereço do favorito", "", false);
		TextBox name=Field(panel, "Nome do favorito", "", false);
		TextBox folder=Field(panel, "Pasta do favorito (opcional)", "", false);
		name.MaxLength=100;
		folder.MaxLength=48;
		// Clearing the selection also clears all three fields.
		list.SelectionChanged += delegate { FavoriteEntry selected=list.SelectedItem as FavoriteEntry; urlField.Text=selected==null?"":selected.Url; name.Text=selected==null?"":selected.Name; folder.Text=selected==null?"":selected.Folder; };
		WrapPanel actions=new WrapPanel();
		panel.Children.Add(actions);
		// Replaces the list source only if the save succeeded. It then selects the favorite for
		// selectedUrl, or else the one matching the address field, or else the first item. When
		// nothing can be selected, the fields keep their trimmed text. Example: a removal passes
		// null and the address field still holds the removed URL, so the first remaining item is
		// selected.
		Func<IEnumerable<FavoriteEntry>,string,bool> save=delegate(IEnumerable<FavoriteEntry> entries,string selectedUrl) {
			List<FavoriteEntry> favorites=entries.ToList();
			bool saved=SaveFavorites(favorites);
			if(saved) list.ItemsSource=favorites;
			FavoriteEntry selected = selectedUrl==null ? null : favorites.FirstOrDefault(item => item.Url==selectedUrl);
			list.SelectedItem=selected ?? favorites.FirstOrDefault(item => item.Url==urlField.Text.Trim());
			if(list.SelectedItem==null && list.Items.Count>0) list.SelectedItem=list.Items[0];
			FavoriteEntry selectedAfterSave = list.SelectedItem as FavoriteEntry;
			urlField.Text=selectedAfterSave==null?urlField.Text.Trim():selectedAfterSave.Url;
			name.Text=selectedAfterSave==null?name.Text.Trim():selectedAfterSave.Name;
			folder.Text=selectedAfterSave==null?folder.Text.Trim():selectedAfterSave.Folder;
			refreshEmpty();
			return saved;
		};
		// replace=false adds an entry and replace=true overwrites the selected one. Any entry
		// already using the new URL is dropped. When replacing, the selected entry's old URL is
		// dropped too, so changing A to B removes both A and any existing B.
		Action<bool> edit=delegate(bool replace) {
			string url;
			if(!TryWebUrl(urlField.Text.Trim(), out url))
				Feedback("Escreve um endereço http ou https.");
			else if(string.IsNullOrWhiteSpace(name.Text))
				Feedback("Escreve um nome para o favorito.");
			else {
				// Truncation mirrors the MaxLength limits on the fields (100 and 48).
				string favoriteName=name.Text.Trim().Substring(0, Math.Min(name.Text.Trim().Length, 100));
				string favoriteFolder=folder.Text.Trim().Substring(0, Math.Min(folder.Text.Trim().Length, 48));
				FavoriteEntry selected=list.SelectedItem as FavoriteEntry;
				// The edited or added entry is appended, so saving an edit moves that favorite to
				// the end of the list.
				List<FavoriteEntry> result=ReadFavorites().Where(item => item.Url!=url && (!replace || selected==null || item.Url!=selected.Url)).ToList();
				if(!replace || selected!=null)
					result.Add(new FavoriteEntry { Url=url, Name=string.IsNullOrWhiteSpace(favoriteName)?new Uri(url).Host:favoriteName, Folder=favoriteFolder });
				save(result,url);
			}
		};
		SettingButton(actions, "Adicionar favorito", delegate { edit(false); });
		Button editFavorite=SettingButton(actions, "Guardar alterações ao favorito", delegate { edit(true); });
		Button openFavorite=SettingButton(actions, "Abrir favorito", delegate { FavoriteEntry item=list.SelectedItem as FavoriteEntry; if(item!=null) OpenTab(item.Url); });
		// The selection only gates this action. The entry removed is the one whose URL matches the
		// normalized address field.
		Button removeFavorite=SettingButton(actions, "Remover favorito", delegate { string url; if(list.SelectedItem is FavoriteEntry && TryWebUrl(urlField.Text.Trim(), out url)) save(ReadFavorites().Where(item => item.Url!=url),null); });
		// Edit, open and remove are enabled only while a favorite is selected.
		Action refreshFavoriteActions=delegate { bool selected = list.SelectedItem is FavoriteEntry; editFavorite.IsEnabled=selected; openFavorite.IsEnabled=selected; removeFavorite.IsEnabled=selected; };
		list.SelectionChanged += delegate { refreshFavoriteActions(); };
		refreshFavoriteActions();
		SettingButton(actions, "Importar favoritos HTML", delegate {
			OpenFileDialog dialog=new OpenFileDialog { Filter="Favoritos HTML|*.html;*.htm", Multiselect=false };
			if(dialog.ShowDialog(this)==true) {
				try {
					List<FavoriteEntry> imported=ReadBookmarkFile(dialog.FileName);
					// Existing favorites come first, so when a URL is duplicated, the stored name
					// and folder win over the imported ones.
					if(save(ReadFavorites().Concat(imported).GroupBy(item => item.Url).Select(group => group.First()),null))
						Feedback("Favoritos importados.");
				}
				catch(InvalidDataException ex) { Feedback(ex.Message); }
				catch(IOException) { Feedback("Não foi possível ler o ficheiro de favoritos."); }
				catch(UnauthorizedAccessException) { Feedback("Sem acesso ao ficheiro selecionado."); }
			}
		});
		SettingButton(actions, "Exportar favoritos HTML", delegate {
			SaveFileDialog dialog=new SaveFileDialog { Filter="Favoritos HTML|*.html", FileName="favoritos-horizonte.html", DefaultExt=".html" };
			if(dialog.ShowDialog(this)==true) {
				try {
					// Exports a fresh read of the preferences, not the list's current items.
					File.WriteAllText(dialog.FileName, BookmarkHtml(ReadFavorites()), Encoding.UTF8);
					Feedback("Favoritos exportados.");
				}
				catch(IOException) { Feedback("Não foi possível guardar os favoritos."); }
				catch(UnauthorizedAccessException) { Feedback("Sem acesso à pasta de destino."); }
			}
		});
	}
	/// <summary>
	/// Files over 10 MB are rejected with an InvalidDataException whose message the import button
	/// shows. A heading text is pushed onto the stack when the next &lt;DL&gt; opens, and each link
	/// takes the first non-empty name from the top of the stack. Example:
	/// &lt;H3&gt;A&lt;/H3&gt;&lt;DL&gt;&lt;H3&gt;B&lt;/H3&gt;&lt;DL&gt;&lt;A&gt; gives the stack
	/// [B, A], so the link gets folder B. Nested folders therefore flatten to the innermost name.
	/// </summary>
	static List<FavoriteEntry> ReadBookmarkFile(string file) {
		if(new FileInfo(file).Length>10*1024*1024) throw new InvalidDataException("Seleciona um ficheiro HTML até 10 MB.");
		List<FavoriteEntry> result=new List<FavoriteEntry>();
		Stack<string> folders=new Stack<string>();
		string folder = "";
		// Singleline lets the lazy .*? span line breaks. href may be double- or single-quoted, and
		// both alternatives fill the same group.
		foreach(Match match in Regex.Matches(File.ReadAllText(file), "<h3\\b[^>]*>(?<folder>.*?)</h3\\s*>|(?<open><dl\\b[^>]*>)|(?<close></dl\\s*>)|<a\\b[^>]*\\bhref\\s*=\\s*(?:\"(?<href>[^\"]*)\"|'(?<href>[^']*)')[^>]*>(?<name>.*?)</a\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
			if(match.Groups["folder"].Success) folder=BookmarkText(match.Groups["folder"].Value, 48);
			else if(match.Groups["open"].Success) { folders.Push(folder); folder=""; }
			else if(match.Groups["close"].Success) { if(folders.Count>0) folders.Pop(); }
			else {
				string url;
				// The href is HTML-decoded before validation, so an encoded "&amp;" in a query
				// becomes "&".
				if(!TryWebUrl(WebUtility.HtmlDecode(match.Groups["href"].Value), out url)) continue;
				// A name that is empty after stripping tags falls back to the host.
				string name=BookmarkText(match.Groups["name"].Value, 100);
				result.Add(new FavoriteEntry { Url=url, Name=name.Length==0?new Uri(url).Host:name, Folder=folders.FirstOrDefault(value => value.Length>0) ?? "" });
			}
		}
		return result;
	}
	/// <summary>
	/// Tags are stripped before HTML decoding, so an encoded "&amp;lt;b&amp;gt;" survives as the
	/// literal text "&lt;b&gt;". The value is trimmed before it is cut to the limit.
	/// </summary>
	static string BookmarkText(string text,int limit) { string value=WebUtility.HtmlDecode(Regex.Replace(text,"<[^>]*>","")).Trim(); return value.Substring(0,Math.Min(value.Length,limit)); }
	/// <summary>
	/// Uses each URL as its own name, with no folder.
	/// </summary>
	static string BookmarkHtml(IEnumerable<string> favorites) {
		return BookmarkHtml(favorites.Select(url => new FavoriteEntry { Url=url, Name=url }));
	}
	/// <summary>
	/// Groups folders ignoring case, as the bar does. Each named folder becomes an H3 followed by
	/// its own DL, which ReadBookmarkFile reads back as that folder. Groups keep their order of
	/// first appearance, so unfoldered links can follow a folder.
	/// </summary>
	static string BookmarkHtml(IEnumerable<FavoriteEntry> favorites) {
		StringBuilder result=new StringBuilder();
		result.AppendLine("<!DOCTYPE NETSCAPE-Bookmark-file-1>");
		result.AppendLine("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
		result.AppendLine("<TITLE>Favoritos</TITLE>");
		result.AppendLine("<H1>Favoritos</H1>");
		result.AppendLine("<DL><p>");
		foreach(IGrouping<string,FavoriteEntry> group in favorites.GroupBy(entry => entry.Folder ?? "", StringComparer.CurrentCultureIgnoreCase)) {
			if(group.Key.Length>0) { result.AppendLine("<DT><H3>"+WebUtility.HtmlEncode(group.Key)+"</H3>"); result.AppendLine("<DL><p>"); }
			foreach(FavoriteEntry item in group) {
				string url;
				// URLs are normalized again and entries that fail TryWebUrl are left out. Both the
				// URL and the name are HTML-encoded.
				if(TryWebUrl(item.Url, out url)) result.AppendLine("<DT><A HREF=\""+WebUtility.HtmlEncode(url)+"\">"+WebUtility.HtmlEncode(item.Name)+"</A>");
			}
			if(group.Key.Length>0) result.AppendLine("</DL><p>");
		}
		result.AppendLine("</DL><p>");
		return result.ToString();
	}
	/// <summary>
	/// Throws InvalidOperationException unless the combo box takes keyboard focus, its template's
	/// SelectSurface border shows a left thickness of 2, and a synthetic KeyDown in the given
	/// direction changes SelectedIndex.
	/// </summary>
	static void CheckSelectorKeyboard(ComboBox selector, Key direction) {
		selector.Focus();
		// Layout is updated so that focus-driven template state is applied before the checks run.
		selector.UpdateLayout();
		if(!selector.IsKeyboardFocusWithin) throw new InvalidOperationException("O seletor não recebeu foco pelo teclado.");
		ToggleButton toggle=(ToggleButton)selector.Template.FindName("SelectTrigger", selector);
		// Applying the template ensures the toggle's SelectSurface part exists before FindName
		// looks it up.
		toggle.ApplyTemplate();
		Border focused=(Border)toggle.Template.FindName("SelectSurface", toggle);
		if(focused.BorderThickness.Left!=2) throw new InvalidOperationException("O anel de foco do seletor não está visível.");
		int before=selector.SelectedIndex;
		selector.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(selector), Environment.TickCount, direction) { RoutedEvent=Keyboard.KeyDownEvent });
		if(selector.SelectedIndex==before) throw new InvalidOperationException("A seta do teclado não alterou a seleção.");
	}
	/// <summary>
	/// Exception hosts load first, so ProtectionEnabled sees them from the start. The six-hour
	/// timer starts only once the window has loaded, and the immediate update check is skipped when
	/// testLog is set. Closing the window stops the timer and disposes the process.
	/// </summary>
	void InitializeProtection(string folder) {
		foreach(string host in Lines(preferences.Get("ProtectionExceptions", "")))
			protectionExceptions.Add(host);
		filterCache=Path.Combine(folder, "Filtros");
		StartFilterProcess();
		DispatcherTimer timer=new DispatcherTimer { Interval=TimeSpan.FromHours(6) };
		timer.Tick += async (sender, e) => await UpdateFilters(false);
		Loaded += delegate { timer.Start(); if (testLog == null) CheckFilterUpdates(); };
		Closed += delegate { timer.Stop(); if(filterProcess!=null) filterProcess.Dispose(); };
	}
	/// <summary>
	/// Any previous process is disposed before a new one starts. On any exception the engine is
	/// marked failed, the message is kept in filterStatus, and RefreshShield then treats the engine
	/// as not running.
	/// </summary>
	void StartFilterProcess() {
		try {
			if(filterProcess!=null) filterProcess.Dispose();
			filterProcess=new FilterProcess(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filters"), filterCache, testLog!=null);
			filterFailed=false;
		}
		catch(Exception ex) {
			filterProcess=null;
			filterFailed=true;
			filterStatus="Motor de filtros indisponível. "+ex.Message;
		}
	}
	/// <summary>
	/// lastFilterUpdate changes only when "updatedAt" is a string that parses under the invariant
	/// culture.
	/// </summary>
	void ReadFilterDate(Dictionary<string,object> response) {
		object value;
		DateTimeOffset date;
		if(response.TryGetValue("updatedAt", out value) && DateTimeOffset.TryParse(value as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
			lastFilterUpdate=date;
	}
	/// <summary>
	/// Exceptions are matched against IdnHost, so stored hosts must use that punycode form to
	/// match.
	/// </summary>
	bool ProtectionEnabled(Uri page) {
		return page!=null && preferences.Enabled("ProtectionEnabled", true) && !protectionExceptions.Contains(page.IdnHost);
	}
	static Uri ParseHttp(string value) {
		Uri result;
		return Uri.TryCreate(value, UriKind.Absolute, out result) && IsWebAddress(result) ? result : null;
	}
	/// <summary>
	/// The previous setup task is handed to InstallYouTubeFilter and replaced with the result, so
	/// successive calls chain through page.YouTubeSetup.
	/// </summary>
	System.Threading.Tasks.Task QueueYouTubeSetup(WebView2 view, ProtectionPage page) {
		page.YouTubeSetup=InstallYouTubeFilter(view, page, page.YouTubeSetup);
		return page.YouTubeSetup;
	}
	static string RuleRequestType(CoreWebView2WebResourceContext context) {
		switch(context) {
			case CoreWebView2WebResourceContext.Document: return "sub_frame";
			case CoreWebView2WebResourceContext.Stylesheet: return "stylesheet";
			case CoreWebView2WebResourceContext.Image: return "image";
			case CoreWebView2WebResourceContext.Media: return "media";
			case CoreWebView2WebResourceContext.Font: return "font";
			case CoreWebView2WebResourceContext.Script: return "script";
			// XmlHttpRequest, Fetch and EventSource share one rule type. Any context not listed
			// maps to "other".
			case CoreWebView2WebResourceContext.XmlHttpRequest:
			case CoreWebView2WebResourceContext.Fetch:
			case CoreWebView2WebResourceContext.EventSource:
				return "xmlhttprequest";
			case CoreWebView2WebResourceContext.Websocket: return "websocket";
			case CoreWebView2WebResourceContext.Ping: return "ping";
			default: return "other";
		}
	}
	/// <summary>
	/// Returns null when no tab is selected, when the tab content is not a WebView2, or when the
	/// view has no registered protection page.
	/// </summary>
	ProtectionPage ActiveProtectionPage() {
		TabItem item=tabs.SelectedItem as TabItem;
		WebView2 view=item==null?null:item.Content as WebView2;
		ProtectionPage result;
		return view!=null && protectionPages.TryGetValue(view, out result) ? result : null;
	}
	void RefreshShield() {
		if(shield==null) return;
		ProtectionPage page=ActiveProtectionPage();
		bool running=!filterFailed && filterProcess!=null && filterProcess.IsRunning;
		bool global=preferences.Enabled("ProtectionEnabled", true);
		bool active=page!=null && page.Url!=null;
		bool on=active && ProtectionEnabled(page.Url) && running;
		((System.Windows.Controls.Image)shield.Content).Opacity=active && !on ? 0.48 : 1;
		if(shieldCount==null) return;
		int count=active ? page.Blocked : 0;
		// Formats with group separators, for example 1234 becomes "1,234" under en-US. The
		// singular label is used only when the count is exactly 1.
		shieldCount.Text=count.ToString("N0", CultureInfo.CurrentCulture);
		shieldLabel.Text=count==1 ? "pedido de anúncio ou rastreador bloqueado nesta página" : "pedidos de anúncios ou rastreadores bloqueados nesta página";
		shieldToggle.IsEnabled=active && running && global;
		shieldToggle.IsChecked=on;
		// Messages are checked in priority order: no site, engine down, global switch off, then
		// the per-site state. Example: on an open site with the engine down, the icon is dimmed,
		// the toggle is disabled and unchecked, and the engine message is shown.
		shieldState.Text=!active ? "Abre um site para gerir a proteção." : !running ? "Motor de filtros indisponível." : !global ? "Proteção global desativada." : on ? "Proteção ativa neste site" : "Proteção desativada neste site";
	}
}
