/*
 * Holds the partial-class members behind the browser's settings page, address-bar editor and
 * translation popup, plus a self-check that two profiles keep separate preferences and cookies.
 * The small nested classes hold the controls and delegates that their event handlers share, so a
 * handler can be attached directly to a control. The settings search indexes SettingMatch entries
 * and either lists results or jumps to a section and control. Edits to the address actions are
 * always saved to preferences before the in-memory order and hidden set change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

internal sealed partial class Browser : Window {
	/// <summary>
	/// Uses a catalog under the current profile's "TestePerfis" folder, reusing the first non-main
	/// profile or creating one. It then checks that preferences, the remembered last profile and
	/// cookies stay separate between the two profiles, and throws InvalidOperationException on the
	/// first leak.
	/// </summary>
	private async Task VerifyProfileIsolation() {
		ProfileCatalog catalog = new ProfileCatalog(Path.Combine(browserProfile.Folder, "TestePerfis"));
		BrowserProfile main = catalog.Resolve(ProfileCatalog.MainId);
		BrowserProfile other = catalog.List().FirstOrDefault(profile => profile.Id != ProfileCatalog.MainId);
		if (other == null) other = catalog.Create("Outro perfil");
		Preferences mainPreferences = new Preferences(main.Folder, false);
		Preferences otherPreferences = new Preferences(other.Folder, false);
		mainPreferences.Set("Search", "Google");
		otherPreferences.Set("Search", "Bing");
		mainPreferences.Set("Session", "https://example.test/primeiro");
		catalog.Remember(other);
		// Builds a new catalog from the main folder, so the checks read what was persisted rather
		// than what the first catalog holds in memory.
		ProfileCatalog reloaded = new ProfileCatalog(main.Folder);
		if (reloaded.LastProfile() != other.Id
			|| reloaded.Resolve(other.Id).Folder == main.Folder
			|| new Preferences(reloaded.Resolve(other.Id).Folder, false).Provider != "Bing"
			|| new Preferences(reloaded.Resolve(other.Id).Folder, false).Get("Session", "") != ""
			|| new Preferences(main.Folder, false).Provider != "Google")
			throw new InvalidOperationException("Os dados dos perfis não estão separados.");
		// Captured before the test tab is added and selected, so the cookie comparison uses the
		// core that was active on entry.
		CoreWebView2 activeCore = ActiveCore;
		WebView2 view = new WebView2();
		TabItem tab = AddTab("Teste de perfil", view);
		tabs.SelectedItem = tab;
		try {
			// The environment's data folder is "Perfil" inside the other profile's folder, so its
			// cookie store is that profile's own.
			CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(other.Folder, "Perfil"), EnvironmentOptions());
			await view.EnsureCoreWebView2Async(environment);
			CoreWebView2CookieManager cookies = view.CoreWebView2.CookieManager;
			string address = "https://perfil-horizonte.test/";
			cookies.AddOrUpdateCookie(cookies.CreateCookie("teste_perfil", "outro", "perfil-horizonte.test", "/"));
			// The check passes only if the cookie is visible in the test view (count 1) and absent
			// from the previously active page (count 0).
			bool separated = (await cookies.GetCookiesAsync(address)).Count == 1
				&& (await activeCore.CookieManager.GetCookiesAsync(address)).Count == 0;
			if (!separated) throw new InvalidOperationException("Um cookie passou entre os perfis.");
		} finally {
			// Runs even when a check throws, so the temporary tab never stays open.
			CloseTabItem(tab);
		}
	}

	/// <summary>
	/// Flattens the tree depth-first, recursing into Panels and into Borders whose Child is a
	/// Panel. Only leaves are yielded, so a Border holding a non-Panel is returned itself and
	/// container panels never are.
	/// </summary>
	private static IEnumerable<FrameworkElement> SettingControls(Panel panel) {
		foreach (FrameworkElement child in panel.Children.OfType<FrameworkElement>()) {
			Border border = child as Border;
			Panel nested = child as Panel ?? (border == null ? null : border.Child as Panel);
			if (nested != null) {
				foreach (FrameworkElement control in SettingControls(nested)) yield return control;
			} else yield return child;
		}
	}

	private sealed class SettingsPageState {
		public TextBox field;
		public StackPanel results;
		public StackPanel options;
		public Button clear;
		public List<SettingMatch> index;
		public Action<SettingMatch> jump;
		public StackPanel popular;
		public WrapPanel quick;
		public Action sectionLinks;
		public Browser owner;
		public ListBox sections;
		public TextBlock title;
		public TextBlock description;
		public ScrollViewer scroll;

		/// <summary>
		/// Clearing raises TextChanged, so SearchChanged restores the normal section view.
		/// </summary>
		public void ClearSearch(object sender, RoutedEventArgs e) {
			field.Clear();
			field.Focus();
		}

		public void JumpTo(SettingMatch match) {
			field.Clear();
			sections.SelectedItem = match.Section;
			// Deferred to Loaded priority so it runs after the newly selected section has been
			// laid out; focus is only tried on enabled targets, while scrolling happens either
			// way.
			if (match.Target != null) owner.Dispatcher.BeginInvoke(new Action(delegate {
				if (match.Target.IsEnabled) match.Target.Focus();
				match.Target.BringIntoView();
			}), DispatcherPriority.Loaded);
		}

		public void RefreshSectionLinks() {
			quick.Children.Clear();
			ListBoxItem item = sections.SelectedItem as ListBoxItem;
			if (item == null) return;
			SettingsSection section = (SettingsSection)item.Tag;
			// Expects every heading found by IsSettingsHeading to be a TextBlock; each becomes a
			// quick-link button that scrolls to it.
			foreach (TextBlock heading in SettingControls((Panel)section.Card.Child).Where(IsSettingsHeading).Cast<TextBlock>()) {
				Button button = owner.SettingButton(quick, heading.Text, () => heading.BringIntoView());
				button.MinHeight = 28;
				button.Margin = new Thickness(0, 0, 7, 5);
			}
			// A single heading gives no link bar; two or more show it.
			quick.Visibility = quick.Children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
		}

		public void SectionChanged(object sender, SelectionChangedEventArgs e) {
			// SelectionChanged bubbles up from nested selectors such as combo boxes inside a
			// section, so only changes from the section list rebuild the links.
			if (e.OriginalSource == sections) sectionLinks();
		}

		public void SearchChanged(object sender, TextChangedEventArgs e) {
			ListBoxItem selected = sections.SelectedItem as ListBoxItem;
			// A null separator splits on whitespace, so "  " yields no words; the clear button
			// still shows for it because it checks raw length.
			string[] words = field.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			bool searching = words.Length > 0;
			popular.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
			quick.Visibility = !searching && quick.Children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
			clear.Visibility = field.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
			options.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
			results.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
			results.Children.Clear();
			if (!searching) {
				if (selected == null) return;
				SettingsSection current = (SettingsSection)selected.Tag;
				title.Text = current.Title;
				description.Text = current.Description;
				return;
			}
			title.Text = "Resultados da pesquisa";
			description.Text = "Escolhe uma opção para abrir a secção correspondente.";
			// Every word must match the label or keywords. Results are ranked by how many words
			// match the label itself, so with two words a label matching both comes before one
			// matching a single word, and entries with a Target come before whole-section entries
			// (false sorts first). At most 15 are shown.
			SettingMatch[] matches = index
				.Where(match => words.All(word => MatchesSetting(match.Label + " " + match.Keywords, word)))
				.OrderByDescending(match => words.Count(word => MatchesSetting(match.Label, word)))
				.ThenBy(match => match.Target == null)
				.Take(15)
				.ToArray();
			if (matches.Length == 0) owner.Label(results, "Nenhuma opção encontrada.");
			foreach (SettingMatch match in matches) {
				SettingsSection section = (SettingsSection)match.Section.Tag;
				string text = match.Target == null ? match.Label : match.Label + " · " + section.Title;
				Button button = owner.SettingButton(results, text, () => jump(match));
				((TextBlock)button.Content).TextWrapping = TextWrapping.Wrap;
			}
			scroll.ScrollToTop();
		}

		public void SearchKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Escape && field.Text.Length > 0) field.Clear();
			else if (e.Key == Key.Return && results.Children.OfType<Button>().FirstOrDefault() != null) results.Children.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			else return;
			e.Handled = true;
		}
	}

	private sealed class PopularSettingLookup {
		public SettingsPageState page;
		public SettingShortcut<string, string> target;

		public bool IsTarget(SettingMatch item) {
			return item.Label == target.Control;
		}
	}

	private sealed class PopularSettingJump {
		public PopularSettingLookup lookup;
		public SettingsPageState page;
		public SettingMatch match;

		public void Jump() {
			page.jump(match);
		}
	}

	private sealed class HostMatcher {
		public string host;

		/// <summary>
		/// Matches the exception itself or any subdomain: "mail.example.com" matches "example.com",
		/// but the leading dot stops "badexample.com" from matching.
		/// </summary>
		public bool Matches(string exception) {
			return host.Equals(exception, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + exception, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class ButtonLookup {
		public Dictionary<string, Button> byName;

		public Button Find(string name) {
			// The indexer throws KeyNotFoundException for an unknown name.
			return byName[name];
		}
	}

	private sealed class AddressActionEditor {
		public ListBox list;
		public Action<Button> show;
		public Action<List<Button>, HashSet<Button>, Button> save;
		public Action<int> move;
		public Button toggle;
		public Browser owner;

		public void Show(Button selected) {
			list.ItemsSource = owner.addressActionOrder.Select(button => string.Concat(owner.hiddenAddressActions.Contains(button) ? "Oculto · " : "", button.ToolTip)).ToArray();
			// IndexOf gives -1 for a button not in the order, which leaves the list unselected.
			list.SelectedIndex = selected == null ? 0 : owner.addressActionOrder.IndexOf(selected);
		}

		public void Save(List<Button> order, HashSet<Button> hidden, Button selected) {
			try {
				// Both lists are written in one call, keyed by each button's tooltip and joined
				// with newlines; the in-memory state below only changes if that write succeeds.
				owner.preferences.SetMany(new[] {
					new KeyValuePair<string, string>("AddressActionOrder", string.Join("\n", order.Select(button => button.ToolTip))),
					new KeyValuePair<string, string>("HiddenAddressActions", string.Join("\n", hidden.Select(button => button.ToolTip)))
				});
				owner.addressActionOrder = order;
				// Callers pass a copy of the hidden set, since clearing the live set first would
				// empty the argument before UnionWith read it.
				owner.hiddenAddressActions.Clear();
				owner.hiddenAddressActions.UnionWith(hidden);
				owner.RefreshAddressActions();
				show(selected);
			} catch (IOException) {
				owner.Feedback("Não foi possível guardar a barra.");
			} catch (UnauthorizedAccessException) {
				owner.Feedback("Sem acesso às preferências.");
			}
		}

		public void Move(int delta) {
			int current = list.SelectedIndex;
			int next = current + delta;
			// Example: with order [A, B, C], index 2 and delta -1 give [A, C, B]; moves past
			// either end are ignored.
			if (current < 0 || next < 0 || next >= owner.addressActionOrder.Count) return;
			List<Button> order = owner.addressActionOrder.ToList();
			Button button = order[current];
			order.RemoveAt(current);
			order.Insert(next, button);
			// The moved button is passed so Show reselects it at its new index.
			save(order, new HashSet<Button>(owner.hiddenAddressActions), button);
		}

		public void MoveUp() {
			move(-1);
		}

		public void MoveDown() {
			move(1);
		}

		public void ToggleSelected() {
			if (list.SelectedIndex < 0) return;
			Button button = owner.addressActionOrder[list.SelectedIndex];
			HashSet<Button> hidden = new HashSet<Button>(owner.hiddenAddressActions);
			// Remove returns false when the button was visible, so one call toggles either way.
			if (!hidden.Remove(button)) hidden.Add(button);
			save(owner.addressActionOrder, hidden, button);
		}

		public void SelectionChanged(object sender, SelectionChangedEventArgs e) {
			int selected = list.SelectedIndex;
			if (selected >= 0) ((TextBlock)toggle.Content).Text = owner.hiddenAddressActions.Contains(owner.addressActionOrder[selected]) ? "Mostrar botão" : "Ocultar botão";
		}

		public void Reset() {
			// Restores a fixed order of four buttons with none hidden.
			save(new List<Button> { owner.shield, owner.translateButton, owner.tabSearchButton, owner.downloadsButton }, new HashSet<Button>(), owner.shield);
		}
	}

	private sealed class TranslationPopupState {
		public CoreWebView2 core;
		public Uri page;
		public ComboBox choice;
		public Popup popup;
		public Browser owner;

		public void TargetChanged(object sender, SelectionChangedEventArgs e) {
			// The combo box items are indexed in step with TranslationCodes.
			if (choice.SelectedIndex >= 0) owner.SaveOption("TranslationTarget", TranslationCodes[choice.SelectedIndex]);
		}

		public void PopupKeyDown(object sender, KeyEventArgs e) {
			// While the drop-down is open, Escape is left to close the drop-down first.
			if (e.Key != Key.Escape || choice.IsDropDownOpen) return;
			e.Handled = true;
			popup.IsOpen = false;
			owner.translateButton.Focus();
		}

		public async void Translate(object sender, RoutedEventArgs e) {
			Uri current;
			// Does nothing if the user has switched tabs or navigated since the popup opened, so
			// the translation always targets the page it was opened for.
			if (owner.ActiveCore != core || !TryPageForTranslation(core.Source, out current) || current != page) return;
			if (choice.SelectedIndex < 0) return;
			popup.IsOpen = false;
			await owner.OpenTab(PageTranslationAddress(current, TranslationCodes[choice.SelectedIndex]), true, false);
		}
	}
}
