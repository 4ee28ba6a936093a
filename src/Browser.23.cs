using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Toolkit.Uwp.Notifications;
using forms = System.Windows.Forms;

internal sealed partial class Browser : Window {

  // The Library ▸ History page: every page visited, grouped by day; opening a
  // visit re-opens the page in a new tab. Typing searches, Down moves from the
  // box into the list, Return opens the highlighted visit.
  private void BuildHistoryLibraryPage() {
    // The counter is bumped here and again on Unloaded, so any value captured from an earlier
    // build of this page no longer matches.
    historyLoadGeneration++;

    FrameworkElement body = LoadConfigMarkup("HistoryPageMarkup");
    ThemeChrome(body);
    Page page;
    if (body == null) {
      page = new Page {
        Title = "Library",
        KeepAlive = false
      };
      TextBlock message = new TextBlock {
        Text = Texto("library_load_failed"),
        Margin = new Thickness(28),
        TextWrapping = TextWrapping.Wrap
      };
      ThemeChrome(message);
      page.Content = message;
    } else {
      page = new Page {
        Content = body,
        Title = "Library",
        KeepAlive = false
      };
      WinFormsHost.SetBackgroundColor(page,
        (Settings.PageBg != null || Settings.Theme != "") ? UiTones().PageBg.Color : SystemColors.ControlColor);
      TextBox field = (TextBox)body.FindName("HistoryField");
      TextBlock hint = (TextBlock)body.FindName("HistoryHint");
      Button clear = (Button)body.FindName("HistoryClear");
      TextBlock countLabel = (TextBlock)body.FindName("HistoryCount");
      Border empty = (Border)body.FindName("HistoryEmpty");
      TextBlock message = (TextBlock)body.FindName("HistoryMessage");
      ListBox list = (ListBox)body.FindName("HistoryList");
      Button openButton = (Button)body.FindName("HistoryOpen");
      Button removeButton = (Button)body.FindName("HistoryRemove");
      Button removeSiteButton = (Button)body.FindName("HistoryRemoveSite");
      VirtualizingStackPanel.SetScrollUnit(list, ScrollUnit.Pixel);
      Action open = async delegate {
        HistoryVisit visit = list.SelectedItem as HistoryVisit;
        string url;
        // Only a visit whose URL passes TryWebUrl is reopened; otherwise nothing happens.
        if (visit == null || !TryWebUrl(visit.Url, out url)) return;
        await OpenTab(url, true, false);
      };
      Action<bool> remove = delegate(bool bySite) {
        HistoryVisit visit = list.SelectedItem as HistoryVisit;
        if (visit == null) return;
        // Hosts are compared by IdnHost on both sides, so a host matches however it was written.
        string host = new Uri(visit.Url).IdnHost;
        string question = bySite
          ? "Eliminar do histórico do Horizonte as visitas a " + host + "?"
          : "Eliminar esta visita do histórico do Horizonte?";
        if (MessageBox.Show(this, question, "Histórico", MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        HistoryVisit[] removed = bySite
          ? historyVisits.Where(delegate(HistoryVisit item) { return new Uri(item.Url).IdnHost == host; }).ToArray()
          : new HistoryVisit[] { visit };
        foreach (HistoryVisit item in removed) {
          historyVisits.Remove(item);
          int count;
          if (!visits.TryGetValue(item.Url, out count)) continue;
          // The visits map keeps a count per URL: each removed visit takes one off, and the entry
          // goes at zero, so a URL seen 3 times keeps a count of 2 after one removal.
          if (count > 1) visits[item.Url] = count - 1; else visits.Remove(item.Url);
        }
        // Removing a site also clears every count left for that host, including URLs that have no
        // listed visit.
        if (bySite) {
          foreach (string url in visits.Keys.Where(delegate(string item) { return new Uri(item).IdnHost == host; }).ToArray())
            visits.Remove(url);
        }
        // The visits are saved before the home pages and this list are refreshed, so both read the
        // updated data.
        SaveVisits();
        RefreshHomePages();
        refreshHistory();
      };
      RoutedEventHandler removeVisit = delegate { remove(false); };
      RoutedEventHandler removeSite = delegate { remove(true); };
      clear.Click += delegate { field.Clear(); field.Focus(); };
      openButton.Click += delegate { open(); };
      removeButton.Click += removeVisit;
      removeSiteButton.Click += removeSite;
      Action updateActions = delegate {
        bool any = list.SelectedItem != null;
        openButton.IsEnabled = removeButton.IsEnabled = removeSiteButton.IsEnabled = any;
      };
      SelectionChangedEventHandler selectionChanged = delegate { updateActions(); };
      list.SelectionChanged += selectionChanged;
      refreshHistory = delegate {
        string term = field.Text.Trim();
        HistoryVisit previous = list.SelectedItem as HistoryVisit;
        List<HistoryVisit> matches = historyVisits.Where(
          delegate(HistoryVisit visit) { return MatchesSetting(visit.Title + " " + visit.Url, term); }).ToList();
        var view = new ListCollectionView(matches);
        // The view is rebuilt on every refresh, so the visits are grouped under their DayLabel
        // again each time.
        view.GroupDescriptions.Add(new PropertyGroupDescription("DayLabel"));
        list.ItemsSource = view;
        // The selection survives a refresh only if the visit still matches the search; otherwise
        // nothing is selected and updateActions disables the three buttons.
        if (previous != null && matches.Contains(previous)) list.SelectedItem = previous;
        // The label reads "" for 0 matches, "1 visita" for 1, and "5 visitas" for 5.
        countLabel.Text = matches.Count == 0 ? ""
          : (matches.Count == 1 ? "1 visita" : matches.Count + " visitas");
        message.Text = term.Length == 0 ? "As páginas que visitares aparecem aqui." : "Nenhuma visita corresponde à pesquisa.";
        empty.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        list.Visibility = matches.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ((Border)body.FindName("HistoryActions")).Visibility = list.Visibility;
        clear.Visibility = field.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        hint.Visibility = field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        updateActions();
      };
      field.TextChanged += delegate { refreshHistory(); };
      field.KeyDown += delegate(object sender, KeyEventArgs e) {
        // Escape is handled only when there is text, so on an empty box the key still reaches
        // other handlers.
        if (e.Key == Key.Escape && field.Text.Length > 0) { field.Clear(); e.Handled = true; }
        else if (e.Key == Key.Down && list.Items.Count > 0) {
          // A virtualized list may not have created the first row's container yet, so the layout
          // pass must run before ContainerFromItem can return it; if it still returns null, focus
          // stays in the box.
          list.SelectedIndex = 0;
          list.ScrollIntoView(list.SelectedItem);
          list.UpdateLayout();
          ListBoxItem container = list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem;
          if (container != null) container.Focus();
          e.Handled = true;
        }
      };
      list.PreviewMouseDown += delegate(object sender, MouseButtonEventArgs e) {
        // ContainerFromElement is null for clicks outside a row, such as on the scrollbar or a day
        // header, so only a click on a visit opens it.
        if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) != null) open();
      };
      list.KeyDown += delegate(object sender, KeyEventArgs e) {
        if (e.Key == Key.Return) { e.Handled = true; open(); }
      };
    }
    WinFormsHost.SetBackgroundColor(page,
      (Settings.PageBg != null || Settings.Theme != "") ? UiTones().PageBg.Color : SystemColors.ControlColor);
    page.Unloaded += delegate(object sender, RoutedEventArgs e) { historyLoadGeneration++; };
    AddLibraryPageTab(Texto("library_history_tab"),
      GeoIcon("Yl1dUAUAAA==", "55E4E2B2AA"), page);
  }

  private void BuildWidgetSettingsPage() {
    FrameworkElement body = LoadConfigMarkup("WidgetsPageMarkup");
    Page page;
    if (body == null) {
      page = new Page { Title = Texto("widget_settings_tab") };
      page.Content = CreateConfigMessage(Texto("widget_settings_details"));
    } else {
      ThemeChrome(body);
      page = new Page { Content = body, Title = Texto("widget_settings_tab") };
      WinFormsHost.SetBackgroundColor(page,
      (Settings.PageBg != null || Settings.Theme != "") ? UiTones().PageBg.Color : SystemColors.ControlColor);
      ListBox list = (ListBox)body.FindName("WidgetList");
      Button up = (Button)body.FindName("WidgetUp");
      Button down = (Button)body.FindName("WidgetDown");
      ComboBox clockStyle = (ComboBox)body.FindName("ClockStyle");
      var names = new Dictionary<string, string>();
      var toggles = new Dictionary<string, CheckBox>();
      names[Home.ClockId] = Texto("home_clock");
      foreach (HomeTask task in Home.Tasks)
        names[task.Id] = task.Label;
      refreshWidgetSettings = delegate {
        string[] order = HomeWidgetOrder();
        clockStyle.SelectedItem = WidgetClockStyle();
        foreach (KeyValuePair<string, CheckBox> item in toggles)
          item.Value.IsChecked = order.Contains(item.Key);
        int selected = list.SelectedIndex;
        list.ItemsSource = order.Select(delegate(string id) { return names[id]; }).ToArray();
        // The old index is clamped into range: -1 becomes 0, and 5 with three widgets becomes 2.
        // An empty order leaves the selection as it is.
        if (order.Length > 0)
          list.SelectedIndex = Math.Max(0, Math.Min(selected, order.Length - 1));
      };
      Action<int> move = delegate(int delta) {
        int selected = list.SelectedIndex;
        string[] order = HomeWidgetOrder();
        int target = selected + delta;
        // Moving past either end, or with nothing selected, does nothing.
        if (selected < 0 || target < 0 || target >= order.Length) return;
        string value = order[selected];
        order[selected] = order[target];
        order[target] = value;
        // The selection follows the widget only when the new order was saved.
        if (SaveWidgetOrder(order)) list.SelectedIndex = target;
      };
      up.Click += delegate { move(-1); };
      down.Click += delegate { move(1); };
      foreach (string id in names.Keys) {
        CheckBox toggle = null;
        foreach (Border stack in body.Descendants<Border>())
          if (id.Equals(stack.Tag)) toggle = stack.Descendants<CheckBox>().First();
        if (toggle == null) continue;
        toggles[id] = toggle;
        RoutedEventHandler toggleChanged = delegate {
          // Enabling a widget appends it to the end of the order, and disabling it drops it.
          List<string> order = HomeWidgetOrder().Where(delegate(string value) { return value != id; }).ToList();
          if (toggle.IsChecked == true) order.Add(id);
          // If the save fails, the refresh puts the checkbox back to match the stored order.
          if (!SaveWidgetOrder(order.ToArray())) refreshWidgetSettings();
        };
        toggle.Checked += toggleChanged;
        toggle.Unchecked += toggleChanged;
      }
      WidgetSettingsChanged = delegate { refreshWidgetSettings(); RefreshHomePages(); };
      // The first fill runs at Loaded priority, after the page's controls have been laid out.
      Dispatcher.InvokeAsync(delegate { refreshWidgetSettings(); }, DispatcherPriority.Loaded);
    }
    ThemeChrome(page);
    tabTree.Items.Add(new TreeViewItem { Header = Texto("widget_settings_tab"), Tag = "native:widget-settings" });
  }

  private async void OpenNewTabPageSettings() {
    await OpenTab(null, true, false);
  }

  private void BuildNewTabPageSettings() {
    FrameworkElement body = LoadConfigMarkup("SettingsPageMarkup");
    Page page;
    if (body == null) {
      page = new Page { Title = Texto("home_page_title") };
      page.Content = CreateConfigMessage(Texto("homepage_load_failed"));
    } else {
      // The map is emptied first, so only groups bound to this page's markup stay registered.
      RatioGroupsById.Clear();
      page = new Page {
        Content = body,
        Title = Texto("home_page_title"),
        KeepAlive = false
      };
      WinFormsHost.SetBackgroundColor(page,
      (Settings.PageBg != null || Settings.Theme != "") ? UiTones().PageBg.Color : SystemColors.ControlColor);
      BuildHomeLetterRatioSettings(body);
      ThemeChrome(page);
    }
    tabTree.Items.Add(new TreeViewItem { Header = Texto("home_page_title"), Tag = "native:settings" });
  }

  private async Task HomePageHost(HttpListenerContext context, string path) {
    // Only POST is accepted; any other method gets 405.
    if (context.Request.HttpMethod != "POST") {
      await WriteJson(context.Response, 405, "{\"ok\":false,\"error\":\"method\"}");
      return;
    }
    string body;
    using (StreamReader reader = new StreamReader(context.Request.InputStream,
        context.Request.ContentEncoding ?? Encoding.UTF8, true)) {
      body = await reader.ReadToEndAsync();
    }
    bool ok = false;
    // The body is read as form fields; each action is picked by the presence of its key.
    NameValueCollection query = HttpUtility.ParseQueryString(body ?? "");
    // This key sits outside the else-if chain, so one request can carry it together with one other
    // action. Its JSON goes to the active tab's response.
    if (query["imageMeta"] != null) await SendHomeImageMeta();
    if (query["window"] != null) await MinimizeActiveHorizonteWindow();
    else if (query["restore"] != null) {
      foreach (Window window in Application.Current.Windows.OfType<Window>()
          .Where(delegate(Window item) { return item != this && item.GetType() == GetType(); })) {
        window.Activate();
        window.WindowState = WindowState.Normal;
      }
    } else if (query["digitalTime"] != null) ok = ApplyHomeClockSetting("style", HomeWidgetClockStyle.Digital) ||
                                             ApplyHomeClockSetting("style", HomeWidgetClockStyle.Analog);
    else if (query["search"] != null) ok = ApplyHomeClockSetting("search", query["value"] == "true");
    else if (query["taskToggled"] != null) {
        HomeTask item = Home.Tasks.First(delegate(HomeTask value) { return value.Id == query["toggle"]; });
        // Done is read before Toggle runs, so ok means the toggle changed the task's state.
        ok = item.Done != Home.Toggle(query["date"], item);
      }
      else if (query["taskRemoved"] != null) {
        HomeTask item = Home.Tasks.First(delegate(HomeTask value) { return value.Id == query["remove"]; });
        ok = Home.Remove(query["date"], item);
      }
      else if (query["addTask"] != null)
        ok = Home.Add(query["date"], query["label"], query["checked"] == "true");
    // Home pages are refreshed only after an action succeeds.
    if (ok) RefreshHomePages();
    await WriteJson(context.Response, ok ? 200 : 400, "{\"ok\":" + (ok ? "true" : "false") + "}");
  }

  private async Task SendHomeImageMeta() {
    // The anonymous object's property names become the JSON keys as written.
    await WriteJson(activeTab.Context.Response, 200,
      new JavaScriptSerializer().Serialize(
        new {
          images = HomeBackgrounds,
          ratio = HomeImageRatio,
          cleared = (bool)HomeBackgroundsCleared,
          letterRatios = HomeLetterRatios(),
          lastUsedLetterRatioValues = LastUsedLetterRatioValues()
        }));
  }

  private RatioTextSnapshot[] HomeLetterRatios() {
    return Home.LetterPreferences().Select(delegate(NormalizedLetterTextPreference preference) {
      return new RatioTextSnapshot {
        letter = preference.Letter,
        ratio = preference.Ratio,
        fontFamily = preference.FontFamily
      };
    }).ToArray();
  }

  private RatioTextSnapshot[] LastUsedLetterRatioValues() {
    return new[] { normal, spaceRight, spaceBelow, xHeightWithinCaps, reverseCaps, capsWithinLowercase }
      .Select(delegate(NormalizedHomeLetterPreference preference) {
        return new RatioTextSnapshot {
          letter = preference.Letter,
          ratio = preference.Ratio,
          fontFamily = preference.FontFamily
        };
      }).ToArray();
  }

  /// <summary>
  /// This always returns true and refreshes the home pages after each setting.
  /// </summary>
  private bool ApplyHomeClockSetting(string name, object value) {
    Home.Setting(name, value);
    RefreshHomePages();
    return true;
  }

  private void BuildHomeLetterRatioSettings(FrameworkElement scope) {
    foreach (string id in RatioGroupItemNames) {
      HomeLetterRatioGroup group = new HomeLetterRatioGroup(scope, id);
      RatioGroupsById[id] = group;
      group.RatioLoaded += OnHomeLetterRatioLoaded;
      group.RatioRefreshStarted += OnHomeLetterRatioRefreshStarted;
      // A failure raises two handlers: one reacts to it and one logs it.
      group.RatioLoadFailed += OnHomeLetterRatioLoadFailed;
      group.RatioLoadFailed += LogHomeLetterRatioLoadFailed;
    }
  }
}
