/*
 * Builds the New Tab customization: it chooses and encodes the wallpaper for each tab, renders and
 * edits home shortcuts, turns the page's own action links into saved preferences, and lays out the
 * settings page with its drag preview and rotation list. Preferences are the shared state: both
 * the page links routed through HandleHomeAction and the settings controls write them, and then
 * RefreshHomePages is called. WallpaperForTab keeps a per-tab pick in tabWallpapers and advances
 * lastRotatedWallpaper, while LoadWallpaper caches the personal image once. BuildHomeCustomization
 * stores homeShortcutList and, through BuildWallpaperRotation, refreshWallpaperList, which later
 * saves use to update those lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

internal sealed partial class Browser : Window
{
  /// <summary>
  /// Returns the wallpaper as a Base64 string, or null when none is available. A null tab, as used
  /// by the settings preview, turns rotation off, so the preview gets the personal image or the
  /// first choice without touching per-tab state.
  /// </summary>
  private string WallpaperForTab(CoreWebView2 tab)
  {
    bool included = UseIncludedWallpapers();
    string personal = included ? null : LoadWallpaper();
    bool rotate = tab != null && preferences.Enabled("RotateHomeWallpapers", true);
    // With rotation off, a stored personal image always wins over the collection.
    if (!rotate && !string.IsNullOrEmpty(personal)) return personal;

    List<string> choices = included
      ? new List<string>(IncludedWallpapers)
      : new List<string>(AdditionalWallpapers());
    // The personal image joins the rotation at the front under wallpaperPath; the check below maps
    // that entry back to the cached Base64 instead of reading the file again.
    if (!string.IsNullOrEmpty(personal)) choices.Insert(0, wallpaperPath);
    if (choices.Count == 0) return null;

    string selected = choices[0];
    // A tab keeps its earlier pick while that pick is still among the choices; otherwise it takes
    // the entry after the last one handed out. IndexOf gives -1 for a missing or null
    // lastRotatedWallpaper, so the count restarts at 0. Example: three choices with the last at
    // index 2 gives (2 + 1) % 3 = 0.
    if (rotate && (!tabWallpapers.TryGetValue(tab, out selected) || !choices.Contains(selected))) {
      selected = choices[(choices.IndexOf(lastRotatedWallpaper) + 1) % choices.Count];
      tabWallpapers[tab] = selected;
      lastRotatedWallpaper = selected;
    }
    try {
      if (included) return ReadIncludedWallpaper(selected);
      if (selected == wallpaperPath) return personal;
      using (FileStream stream = File.OpenRead(selected)) {
        // 819200 bytes is 800 × 1024, the same limit LoadWallpaper uses; empty or larger files
        // fall back to the personal image, so the int cast below cannot overflow.
        if (stream.Length == 0 || stream.Length > 819200) return personal;
        using (BinaryReader reader = new BinaryReader(stream)) {
          return Convert.ToBase64String(reader.ReadBytes((int)stream.Length));
        }
      }
    } catch (IOException) {
      // On a read failure the personal image is returned, which is null in included mode.
      return personal;
    } catch (UnauthorizedAccessException) {
      return personal;
    }
  }

  /// <summary>
  /// Reads the personal wallpaper once per window; wallpaperLoaded is set before the read so a
  /// missing, oversized or unreadable file is not retried, and the cached value, possibly null, is
  /// returned on later calls.
  /// </summary>
  private string LoadWallpaper()
  {
    if (wallpaperLoaded) return wallpaperBase64;
    wallpaperLoaded = true;
    try {
      FileInfo file = new FileInfo(wallpaperPath);
      if (file.Exists && file.Length > 0 && file.Length <= 819200) wallpaperBase64 = Convert.ToBase64String(File.ReadAllBytes(wallpaperPath));
    } catch (IOException) {
    } catch (UnauthorizedAccessException) {
    }
    return wallpaperBase64;
  }

  private string[] HomeShortcuts()
  {
    // The stored value, or the default list joined by newlines when nothing is stored, is split by
    // Lines; each entry has the form name, tab, address.
    return Lines(preferences.Get("HomeShortcuts", string.Join("\n", DefaultShortcuts)));
  }

  /// <summary>
  /// Validates one entry and returns its name and normalized address. A line with no tab, or with a
  /// tab first, gives separator -1 or 0, an empty name, and false before TryWebUrl is reached. The
  /// name must be 1 to 32 characters with no control characters; the address must pass TryWebUrl
  /// and be at most 2048 characters.
  /// </summary>
  private static bool ParseShortcut(string line, out string name, out string address)
  {
    int separator = line.IndexOf('\t');
    name = separator > 0 ? line.Substring(0, separator) : "";
    address = null;
    return name.Length > 0 && name.Length <= 32 && !name.Any(char.IsControl) &&
      TryWebUrl(line.Substring(separator + 1), out address) && address.Length <= 2048;
  }

  private string RenderHomeShortcuts()
  {
    System.Text.StringBuilder html = new System.Text.StringBuilder();
    // Take runs before validation, so only the first 12 stored lines are considered and an invalid
    // one among them is skipped without being replaced.
    foreach (string item in HomeShortcuts().Take(12)) {
      string name; string address;
      if (!ParseShortcut(item, out name, out address)) continue;
      // Each tile links to the address, shows the first text element of the name upper-cased as
      // its initial (GetNextTextElement keeps a surrogate pair or combining sequence whole), and
      // has a remove link back to HomeActionHost that HandleHomeAction reads as /atalhos/remover
      // with the entry's ShortcutId.
      html.Append("<div class='shortcut' data-shortcut='").Append(ShortcutId(item)).Append("'>")
        .Append("<a href='").Append(WebUtility.HtmlEncode(address)).Append("'>")
        .Append("<span aria-hidden='true'>").Append(WebUtility.HtmlEncode(System.Globalization.StringInfo.GetNextTextElement(name).ToUpperInvariant())).Append("</span>")
        .Append("<b class='shortcut-name'>").Append(WebUtility.HtmlEncode(name)).Append("</b></a>")
        .Append("<a class='shortcut-remove' href='https://").Append(HomeActionHost).Append("/atalhos/remover?id=")
        .Append(Uri.EscapeDataString(ShortcutId(item))).Append("' aria-label='Remover ").Append(WebUtility.HtmlEncode(name))
        .Append("' title='Remover atalho'>×</a>")
        .Append(preferences.Enabled("HomeShortcutControls", true) ? "<button class='shortcut-edit' type='button'>Editar</button>" : "")
        .Append("</div>");
    }
    return html.ToString();
  }

  /// <summary>
  /// Dispatches links the home page opens on HomeActionHost. Any explicit non-default port is
  /// ignored. Widget and layout paths go to their own handlers; shortcut paths need the "shortcuts"
  /// preference on, and each successful change saves the whole list.
  /// </summary>
  private void HandleHomeAction(Uri destination)
  {
    if (!destination.IsDefaultPort) return;
    if (destination.AbsolutePath.StartsWith("/widgets/", StringComparison.Ordinal)) {
      HandleHomeWidgetAction(destination);
      return;
    }
    if (destination.AbsolutePath == "/personalizar") {
      SaveHomeDirectEdits(destination);
      return;
    }
    if (!preferences.Enabled("shortcuts", true)) return;
    System.Collections.Specialized.NameValueCollection query =
      System.Web.HttpUtility.ParseQueryString(destination.Query);
    List<string> shortcuts = new List<string>(HomeShortcuts());
    if (destination.AbsolutePath == "/atalhos/remover") {
      string key = query["id"];
      // Only the first entry with a matching ShortcutId is removed; an unknown id changes nothing
      // and saves nothing.
      int index = shortcuts.FindIndex(item => ShortcutId(item) == key);
      if (index >= 0) {
        shortcuts.RemoveAt(index);
        SaveHomeShortcuts(shortcuts);
      }
    } else if (destination.AbsolutePath == "/atalhos/adicionar") {
      // An id that matches an entry turns the request into an edit of that entry, which is allowed
      // even when 12 are stored; otherwise it is an add and counts against the limit.
      int editing = shortcuts.FindIndex(item => ShortcutId(item) == query["id"]);
      if (editing < 0 && shortcuts.Count >= 12) {
        status.Text = "Podes guardar até 12 atalhos.";
        return;
      }
      // Name and address are rebuilt into the stored tab form so ParseShortcut can validate them
      // and return the normalized address that is saved.
      string line = (query["nome"] ?? "").Trim() + "\t" + (query["endereco"] ?? "").Trim();
      string name; string address;
      if (!ParseShortcut(line, out name, out address)) {
        status.Text = "Indica um nome e um endereço HTTP ou HTTPS válido.";
        return;
      }
      string value = name + "\t" + address;
      // Duplicates are compared as exact normalized name-and-address strings, leaving out the
      // entry being edited, so saving an edit unchanged is not reported as a duplicate.
      if (shortcuts.Where((item, index) => index != editing)
        .Contains(value)) {
        status.Text = "Este atalho já existe.";
        return;
      }
      if (editing < 0) shortcuts.Add(value); else shortcuts[editing] = value;
      SaveHomeShortcuts(shortcuts);
    }
  }

  /// <summary>
  /// Applies the positions and order sent from the page after a direct edit. Each value is checked
  /// on its own and only valid ones enter changes, which are then written in one SetMany call.
  /// </summary>
  private void SaveHomeDirectEdits(Uri destination)
  {
    // Queries over 4200 characters are dropped whole.
    if (destination.Query.Length > 4200) return;
    System.Collections.Specialized.NameValueCollection query =
      System.Web.HttpUtility.ParseQueryString(destination.Query);
    List<KeyValuePair<string, string>> changes = new List<KeyValuePair<string, string>>();
    int x; int y;
    // The search position counts only while the search box is shown, and both coordinates must be
    // percentages from 0 to 100.
    if (preferences.Enabled("search", true) && int.TryParse(query["x"], out x) && int.TryParse(query["y"], out y) &&
        x >= 0 && x <= 100 && y >= 0 && y <= 100) {
      changes.Add(new KeyValuePair<string, string>("HomeSearchCustom", "True"));
      changes.Add(new KeyValuePair<string, string>("HomeSearchX", x.ToString()));
      changes.Add(new KeyValuePair<string, string>("HomeSearchY", y.ToString()));
    }
    // A reset wins over any positions in the same query: search entries already added are removed,
    // search and brand go back to their defaults, and brand coordinates are not read.
    if (query["repor"] == "1") {
      changes.RemoveAll(pair => pair.Key.StartsWith("HomeSearch", StringComparison.Ordinal));
      changes.Add(new KeyValuePair<string, string>("HomeSearchCustom", "False"));
      changes.Add(new KeyValuePair<string, string>("HomeSearchX", "50"));
      changes.Add(new KeyValuePair<string, string>("HomeSearchY", "50"));
      changes.Add(new KeyValuePair<string, string>("HomeBrandCustom", "False"));
    } else if (int.TryParse(query["brandX"], out x) && int.TryParse(query["brandY"], out y) &&
        x >= 0 && x <= 100 && y >= 0 && y <= 100) {
      changes.Add(new KeyValuePair<string, string>("HomeBrandCustom", "True"));
      changes.Add(new KeyValuePair<string, string>("HomeBrandX", x.ToString()));
      changes.Add(new KeyValuePair<string, string>("HomeBrandY", y.ToString()));
    }
    // Widget positions receive the same changes list and the same reset flag, so they are handled
    // together with the rest.
    SaveWidgetPositions(query["widgets"], query["repor"] == "1", changes);
    string[] original = HomeShortcuts();
    // ordem is a comma-separated list of ShortcutId values, used only when it names every stored
    // shortcut exactly once; for three shortcuts a, b, c, "b,a,c" reorders them, while "a,a,c"
    // fails the Distinct check and "b,a" fails the count.
    string[] order = (query["ordem"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    if (preferences.Enabled("shortcuts", true) && order.Length > 0 && order.Length == original.Length &&
        order.Distinct().Count() == order.Length) {
      string[] sorted = order.Select(key => original.FirstOrDefault(item => ShortcutId(item) == key)).ToArray();
      // An id that matches no stored entry yields null and drops the whole reorder.
      if (sorted.All(entry => entry != null)) changes.Add(new KeyValuePair<string, string>("HomeShortcuts", string.Join("\n", sorted)));
    }
    try {
      // The refresh calls below run even when changes is empty.
      if (changes.Count > 0) preferences.SetMany(changes.ToArray());
      // The settings list of shortcuts follows a reorder made on the page.
      RefreshHomeShortcutList();
      RefreshHomePages();
    } catch (System.IO.IOException) {
      Feedback("Não foi possível guardar a personalização.");
    } catch (UnauthorizedAccessException) {
      Feedback("Sem acesso às preferências.");
    }
  }

  /// <summary>
  /// Reads an integer preference and returns fallback when it is missing, not a number or outside
  /// minimum to maximum inclusive; for example "120" with a maximum of 100 gives the fallback.
  /// </summary>
  private int HomePercentage(string key, int fallback, int minimum, int maximum)
  {
    int value;
    return int.TryParse(preferences.Get(key, ""), out value) && value >= minimum && value <= maximum ? value : fallback;
  }

  /// <summary>
  /// Adds a labelled slider of whole percentages whose caption shows the title and current value.
  /// The value is not saved here, so callers read it when they save.
  /// </summary>
  private Slider HomeSlider(Panel panel, string title, int minimum, int maximum, int value)
  {
    var label = Label(panel, title + " · " + value + "%");
    Slider slider = new Slider {
      Minimum = minimum,
      Maximum = maximum,
      Value = value,
      TickFrequency = 1,
      IsSnapToTickEnabled = true,
      SmallChange = 1,
      LargeChange = 10,
      MaxWidth = 390,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
      Margin = new Thickness(0, 0, 0, 9)
    };
    AutomationProperties.SetName(slider, title);
    slider.ValueChanged += delegate {
      // The null check lets the slider work when Label gives no caption.
      if (label != null) label.Text = title + " · " + Math.Round(slider.Value) + "%";
    };
    panel.Children.Add(slider);
    return slider;
  }

  /// <summary>
  /// Builds the CSS that sizes and places the search box and brand from preferences, wrapped in a
  /// style element; invalid stored numbers fall back through HomePercentage.
  /// </summary>
  private string HomeSearchStyle()
  {
    int width = HomePercentage("HomeSearchWidth", 100, 35, 100);
    string value = ".home-search{width:" + width + "%;margin-inline:auto}";
    if (preferences.Enabled("HomeSearchCustom", false)) {
      int x = HomePercentage("HomeSearchX", 50, 0, 100);
      int y = HomePercentage("HomeSearchY", 50, 0, 100);
      // Left and top put the box's corner at x% and y% of a fixed zone inset 12px, and
      // translate(-x%, -y%) shifts it back by the same share of its own size. So 0 puts the left
      // edge at the zone's left, 100 puts the right edge at the zone's right, and 50 centers it.
      // The zone ignores pointer events so only the box stays clickable.
      value += ".home-search-zone{display:block;position:fixed;inset:12px;z-index:2;pointer-events:none}" +
        ".home-search{position:absolute;pointer-events:auto;margin:0;max-width:660px;left:" + x + "%;top:" + y +
        "%;transform:translate(-" + x + "%,-" + y + "%)}";
    }
    if (preferences.Enabled("HomeBrandCustom", false)) {
      int x = HomePercentage("HomeBrandX", 50, 0, 100);
      // The brand uses the same placement, defaulting to 30% from the top and sitting one layer
      // below the search box.
      int y = HomePercentage("HomeBrandY", 30, 0, 100);
      value += ".brand-zone{display:block;position:fixed;inset:12px;z-index:1;pointer-events:none}" +
        ".brand{position:absolute;margin:0;pointer-events:auto;left:" + x + "%;top:" + y +
        "%;transform:translate(-" + x + "%,-" + y + "%)}";
    }
    // Only the exact stored value "Translúcida" switches the surface; any other value keeps the
    // default look.
    if (preferences.Get("HomeSearchSurface", "") == "Translúcida") value +=
      ".home-search{background:#242424cc;color:#fff;border-color:#aaa8}" +
      ".home-search input::placeholder{color:#eee}";
    return "<style>" + value + "</style>";
  }

  /// <summary>
  /// Builds a small draggable mock of the New Tab page whose handle represents the search box. x
  /// and y hold the position as fractions from 0 to 1 and are shared by the drag, keyboard and
  /// button handlers; nothing is stored until the save button is pressed.
  /// </summary>
  private void BuildHomeSearchPreview(Panel panel, CheckBox customSearch)
  {
    double x = HomePercentage("HomeSearchX", 50, 0, 100) / 100d;
    double y = HomePercentage("HomeSearchY", 50, 0, 100) / 100d;
    Label(panel, "Arrasta a pesquisa na pré-visualização. Também podes movê-la com as setas do teclado.");
    Grid frame = new Grid {
      Height = 226,
      ClipToBounds = true,
      Background = Brush("#222222")
    };
    Image wallpaper = new Image { IsHitTestVisible = false };
    frame.Children.Add(wallpaper);
    Border shade = new Border { Background = Brush("#000000"), IsHitTestVisible = false };
    frame.Children.Add(shade);

    StackPanel branding = new StackPanel {
      Orientation = Orientation.Horizontal,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(0, 26, 0, 0),
      IsHitTestVisible = false
    };
    Image logo = new Image { Source = WindowLogo, Width = 34, Height = 34, Margin = new Thickness(0, 0, 7, 0) };
    TextBlock name = new TextBlock { Text = "Horizonte", FontSize = 23, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brush("#F4F4F4") };
    branding.Children.Add(logo);
    branding.Children.Add(name);
    frame.Children.Add(branding);

    Canvas surface = new Canvas { ClipToBounds = true, Margin = new Thickness(9) };
    frame.Children.Add(surface);
    Thumb handle = new Thumb { Height = 34, Cursor = System.Windows.Input.Cursors.SizeAll, Focusable = true };
    // The template draws the handle as a rounded search field and gives it a white, thicker border
    // while it has keyboard focus.
    handle.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"
          <ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Thumb'>
            <Border x:Name='Surface' Background='#333333' BorderBrush='#999999' BorderThickness='1' CornerRadius='11' Padding='9,0'>
              <DockPanel>
                <TextBlock DockPanel.Dock='Right' Text='✥' Foreground='#D5D5D5' VerticalAlignment='Center' Margin='5,0,0,0'/>
                <TextBlock Text='Pesquisar na web' TextTrimming='CharacterEllipsis' Foreground='#F4F4F4' VerticalAlignment='Center'/>
              </DockPanel>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsKeyboardFocused' Value='True'>
                <Setter TargetName='Surface' Property='BorderBrush' Value='White'/>
                <Setter TargetName='Surface' Property='BorderThickness' Value='2'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>");
    AutomationProperties.SetName(handle, "Arrastar caixa de pesquisa");
    surface.Children.Add(handle);

    panel.Children.Add(new Border {
      CornerRadius = new CornerRadius(12),
      BorderBrush = Brush("#525252"),
      BorderThickness = new Thickness(1),
      Child = frame,
      Margin = new Thickness(0, 4, 0, 9)
    });
    Slider width = HomeSlider(panel, "Largura da caixa de pesquisa", 35, 100, HomePercentage("HomeSearchWidth", 100, 35, 100));
    // Mirrors the CSS placement: the handle's left edge moves over the free width, surface width
    // minus handle width. Example: a 400-pixel surface with the slider at 50 gives a 200-pixel
    // handle, and x = 0.5 gives center 100 + 0.5 × 200 = 200 and left 100. Math.Max(1, ...) keeps
    // the math defined before the first layout, when ActualWidth is 0.
    Action position = delegate {
      double surfaceWidth = Math.Max(1, surface.ActualWidth);
      double surfaceHeight = Math.Max(1, surface.ActualHeight);
      // The slider percentage of the surface, kept between 70 and the surface width.
      double searchWidth = Math.Max(70, Math.Min(surfaceWidth * width.Value / 100, surfaceWidth));
      double left = searchWidth / 2 +
        x * Math.Max(0, surfaceWidth - searchWidth);
      double top = handle.Height / 2 + y * Math.Max(0, surfaceHeight - handle.Height);
      handle.Width = searchWidth;
      Canvas.SetLeft(handle, left - searchWidth / 2);
      Canvas.SetTop(handle, top - handle.Height / 2);
    };
    // Both fractions are clamped to 0..1, so a drag past an edge pins the handle to it.
    Action<double, double> move = (changeX, changeY) => {
      x = Math.Max(0, Math.Min(1, x + changeX));
      y = Math.Max(0, Math.Min(1, y + changeY));
      position();
    };
    handle.DragDelta += delegate(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
      // Pixel deltas are turned into fractions of the free travel, the units position() places by.
      move(e.HorizontalChange / Math.Max(1, surface.ActualWidth - handle.Width), e.VerticalChange / Math.Max(1, surface.ActualHeight - handle.Height));
    };
    // Each arrow key moves 2% of the free travel; other keys return before Handled is set, so Tab
    // and the rest keep their normal behavior.
    handle.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs key) {
      const double step = .02;
      if (key.Key == System.Windows.Input.Key.Left) move(-step, 0);
      else if (key.Key == System.Windows.Input.Key.Right) move(step, 0);
      else if (key.Key == System.Windows.Input.Key.Up) move(0, -step);
      else if (key.Key == System.Windows.Input.Key.Down) move(0, step);
      else return;
      key.Handled = true;
    };
    surface.SizeChanged += delegate { position(); };
    width.ValueChanged += delegate { position(); };
    // The wallpaper is loaded only when the preview becomes visible, and never in a private
    // window; the handle is placed again once the frame shows, since sizes are 0 before layout.
    frame.IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs e) {
      if ((bool)e.NewValue && !privateWindow) UpdateWallpaperPreview(wallpaper);
      if ((bool)e.NewValue) position();
    };

    WrapPanel actions = new WrapPanel();
    panel.Children.Add(actions);
    // Saves width and position as rounded whole percentages, the form HomePercentage reads back;
    // for example x = 0.236 is saved as 24. On a write error it returns before RefreshHomePages is
    // called.
    SettingButton(actions, "Guardar posição da pesquisa", delegate {
      customSearch.IsChecked = true;
      try {
      preferences.SetMany(
        new KeyValuePair<string, string>("HomeSearchCustom", "True"),
        new KeyValuePair<string, string>("HomeSearchWidth", Math.Round(width.Value).ToString()),
        new KeyValuePair<string, string>("HomeSearchX", Math.Round(x * 100).ToString()),
        new KeyValuePair<string, string>("HomeSearchY", Math.Round(y * 100).ToString()));
      } catch (System.IO.IOException) { Feedback("Não foi possível guardar a posição."); return; } catch (UnauthorizedAccessException) { Feedback("Sem acesso às preferências."); return; }
      RefreshHomePages();
      Feedback("Pesquisa personalizada guardada.");
    });
    // Only moves the preview handle; the centered position is kept only after the save button.
    SettingButton(actions, "Centrar na pré-visualização", delegate {
      x = .5; y = .5; position();
    });
  }

  /// <summary>
  /// Builds the "Tela inicial" settings section. Most controls save their own preference and call
  /// RefreshHomePages, while the dim slider and search preview save through their buttons. In a
  /// private window the wallpaper preview is not loaded, the source buttons and rotation list are
  /// not built and the image picker is disabled.
  /// </summary>
  private void BuildHomeCustomization(ListBox navigation)
  {
    StackPanel page = Section(navigation, "Tela inicial", "Tela inicial", "Personaliza o fundo, a pesquisa e o conteúdo da Nova aba.");
    BuildHomeWidgetSettings(page);
    SettingsHeading(page, "Fundo e imagem");
    Image preview = new Image {
      Height = 142,
      Stretch = Stretch.UniformToFill,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
      Visibility = Visibility.Collapsed
    };
    Border frame = new Border {
      Child = preview,
      CornerRadius = new CornerRadius(10),
      ClipToBounds = true,
      Margin = new Thickness(0, 0, 0, 10)
    };
    page.Children.Add(frame);
    if (!privateWindow) UpdateWallpaperPreview(preview);
    // Calling this summary once below also runs LoadWallpaper in personal mode, so wallpaperBase64
    // is filled before the image toggle reads it.
    Func<string> wallpaperSummary = () => UseIncludedWallpapers()
      ? "Coleção do Horizonte: três paisagens em 4K"
      : string.IsNullOrEmpty(LoadWallpaper()) ? "Sem imagem pessoal principal" : "Imagem pessoal guardada";
    var wallpaperStatus = Label(page, wallpaperSummary());
    CheckBox imageToggle = new CheckBox {
      Content = "Usar imagem de fundo",
      Margin = new Thickness(0, 6, 0, 6),
      IsEnabled = !(!UseIncludedWallpapers() && string.IsNullOrEmpty(wallpaperBase64)) ||
                  AdditionalWallpapers().Length > 0,
      IsChecked = WallpaperEnabled()
    };
    imageToggle.SetResourceReference(FrameworkElement.StyleProperty, "PreferenceToggle");
    imageToggle.Click += delegate {
      Feedback(SaveOption("UseWallpaper", (imageToggle.IsChecked == true).ToString())
        ? "Alterações guardadas."
        : "Não foi possível guardar a alteração.");
      RefreshHomePages();
    };
    page.Children.Add(imageToggle);
    // Both are assigned after refreshWallpaperControls exists, so the delegate skips work while
    // either is still null; the first call below does nothing and the call after
    // BuildWallpaperRotation is the one that sets them.
    CheckBox rotate = null;
    Button usePersonal = null;
    Action refreshWallpaperControls = delegate {
      if (!privateWindow && rotate != null && usePersonal != null) {
        // Rotation is disabled only while included landscapes are active with the image on; the
        // personal-source button is disabled only in personal mode with the image on and no extra
        // images.
        rotate.IsEnabled = !UseIncludedWallpapers() || imageToggle.IsChecked != true;
        usePersonal.IsEnabled = AdditionalWallpapers().Length > 0 || UseIncludedWallpapers() || imageToggle.IsChecked != true;
      }
    };
    if (!privateWindow) {
      SettingButton(page, "Ativar paisagens do Horizonte", delegate {
        // Controls are refreshed only when the source was saved.
        if (SelectWallpaperSource(true)) refreshWallpaperControls();
      });
      usePersonal = SettingButton(page, "Usar imagens pessoais guardadas", delegate {
        if (SelectWallpaperSource(false)) refreshWallpaperControls();
      });
      refreshWallpaperControls();
    }
    Button pick = SettingButton(page, "Trocar imagem de fundo", null);
    AutomationProperties.SetHelpText(pick, "wallpaper papel de parede foto imagem personalizar");
    pick.IsEnabled = !privateWindow;
    // ApplyHomeWallpaper decides whether the chosen file is accepted; only on success are the
    // preview, summary and toggle updated.
    pick.Click += async delegate {
      OpenFileDialog dialog = new OpenFileDialog {
        Filter = "Imagens (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
        CheckFileExists = true
      };
      if (dialog.ShowDialog(this) != true) return;
      if (await ApplyHomeWallpaper(dialog.FileName)) {
        UpdateWallpaperPreview(preview);
        wallpaperStatus.Text = wallpaperSummary();
        imageToggle.IsEnabled = true;
        refreshWallpaperControls();
        Feedback("Imagem da Nova aba atualizada.");
      } else Feedback("Escolhe uma imagem PNG, JPEG ou WebP de até 800 KB.");
    };
    if (!privateWindow) rotate = BuildWallpaperRotation(page, refreshWallpaperControls);
    refreshWallpaperControls();
    ComboBox color = Choice(page, "Cor de fundo quando a imagem está desligada", HomeColors, preferences.Get("HomeColor", HomeColors[0]));
    SelectOption(color, "HomeColor", HomeColors[0], RefreshHomePages);
    SettingsHeading(page, "Efeitos da imagem");
    Toggle(page, "Desfocar imagem de fundo", "HomeWallpaperBlur", false, RefreshHomePages);
    string shade = preferences.Get("HomeWallpaperShade", "Normal");
    // The default dim comes from the HomeWallpaperShade choice: "Sem escurecer" gives 0, "Suave"
    // 26 and anything else 63; it is used only when HomeWallpaperDim is missing or outside 0 to
    // 90.
    int defaultDim = shade == "Sem escurecer" ? 0 : shade == "Suave" ? 26 : 63;
    Slider dim = HomeSlider(page, "Camada cinzenta sobre a imagem (0% desliga)", 0, 90, HomePercentage("HomeWallpaperDim", defaultDim, 0, 90));
    // The slider value is stored only when this button is pressed, rounded to a whole percent.
    SettingButton(page, "Aplicar camada do fundo", delegate {
      SaveOption("HomeWallpaperDim", Math.Round(dim.Value).ToString());
      RefreshHomePages();
    });
    ComboBox fit = Choice(page, "Enquadramento da imagem", new[] { "Preencher", "Ajustar" }, preferences.Get("HomeWallpaperFit", "Preencher"));
    SelectOption(fit, "HomeWallpaperFit", "Preencher", RefreshHomePages);
    SettingsHeading(page, "Logótipo e nome");
    Toggle(page, "Mostrar logótipo do Horizonte", "HomeShowLogo", true, RefreshHomePages);
    Toggle(page, "Mostrar nome do Horizonte", "HomeShowName", true, RefreshHomePages);
    SettingsHeading(page, "Caixa de pesquisa");
    Toggle(page, "Mostrar caixa de pesquisa na nova aba", "search", true, RefreshHomePages);
    CheckBox customSearch = Toggle(page, "Usar posição personalizada", "HomeSearchCustom", false, RefreshHomePages);
    BuildHomeSearchPreview(page, customSearch);
    ComboBox searchSurface = Choice(page, "Aspeto da caixa de pesquisa", new[] { "Opaca", "Translúcida" }, preferences.Get("HomeSearchSurface", "Opaca"));
    SelectOption(searchSurface, "HomeSearchSurface", "Opaca", RefreshHomePages);
    SettingsHeading(page, "Atalhos e sites");
    Toggle(page, "Usar atalhos compactos", "HomeCompactShortcuts", false, RefreshHomePages);
    Toggle(page, "Mostrar controlos para editar atalhos", "HomeShortcutControls", true, RefreshHomePages);
    Toggle(page, "Mostrar sites mais visitados na nova aba", "MostVisited", false, RefreshHomePages);
    SettingsHeading(page, "Gerir atalhos");
    ListBox list = new ListBox { MinHeight = 38, MaxHeight = 162, DisplayMemberPath = "Label" };
    AutomationProperties.SetName(list, "Atalhos da tela inicial");
    page.Children.Add(list);
    TextBox name = Field(page, "Nome do atalho", "", false);
    TextBox site = Field(page, "Endereço HTTP ou HTTPS", "", false);
    // The field is set before RefreshHomeShortcutList runs; SaveHomeDirectEdits calls that method
    // as well.
    homeShortcutList = list;
    RefreshHomeShortcutList();
    // The selected row index is used directly as an index into HomeShortcuts(), so rows must stay
    // in stored order; a line without a tab leaves the fields unchanged.
    list.SelectionChanged += delegate {
      int selected = list.SelectedIndex;
      if (selected < 0) return;
      string[] values = HomeShortcuts();
      string item = values[selected];
      int separator = item.IndexOf('\t');
      if (separator < 0) return;
      name.Text = item.Substring(0, separator);
      site.Text = item.Substring(separator + 1);
    };
    // Adds an entry when create is true, otherwise replaces the selected one. Unlike page edits,
    // duplicates are matched by address alone through WebUrlEquals, so the same site under another
    // name is rejected. With nothing selected, an update falls through to the add branch and its
    // limit of 12.
    Action<bool> save = delegate(bool create) {
      List<string> values = new List<string>(HomeShortcuts());
      string item = name.Text.Trim() + "\t" + site.Text.Trim();
      string parsedName; string parsedAddress;
      int editing = create ? -1 : list.SelectedIndex;
      if (!ParseShortcut(item, out parsedName, out parsedAddress)) {
        status.Text = "Indica um nome e um endereço HTTP ou HTTPS válido.";
        return;
      }
      string normalized = parsedName + "\t" + parsedAddress;
      if (values.Where((value, index) => index != editing)
        .Any(value => value.IndexOf('\t') > 0 && WebUrlEquals(value.Substring(value.IndexOf('\t') + 1), parsedAddress))) {
        status.Text = "Este atalho já existe.";
        return;
      }
      if (!create && list.SelectedIndex >= 0) values[list.SelectedIndex] = normalized;
      else {
        if (values.Count >= 12) {
          status.Text = "Podes guardar até 12 atalhos.";
          return;
        }
        values.Add(normalized);
      }
      SaveHomeShortcuts(values);
    };
    WrapPanel row = new WrapPanel();
    page.Children.Add(row);
    SettingButton(row, "Adicionar atalho", delegate { save(true); });
    SettingButton(row, "Atualizar selecionado", delegate { save(false); });
    // Removes by the selected row's index in HomeShortcuts(); with no selection nothing happens.
    SettingButton(row, "Remover selecionado", delegate {
      List<string> values = new List<string>(HomeShortcuts());
      int selected = list.SelectedIndex;
      if (selected < 0) return;
      values.RemoveAt(selected);
      SaveHomeShortcuts(values);
    });
    // Replaces the whole list with DefaultShortcuts, dropping any custom entries.
    SettingButton(row, "Repor atalhos originais", delegate { SaveHomeShortcuts(DefaultShortcuts); });
  }

  /// <summary>
  /// Writes the chosen source with the image switched on, and for the included landscapes also
  /// turns rotation on, in one SetMany call. Returns true only when the write succeeded, so callers
  /// refresh their controls only then.
  /// </summary>
  private bool SelectWallpaperSource(bool included)
  {
    List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>> {
      new KeyValuePair<string, string>("UseIncludedWallpapers", included.ToString()),
      new KeyValuePair<string, string>("UseWallpaper", "True")
    };
    if (included) values.Add(new KeyValuePair<string, string>("RotateHomeWallpapers", "True"));
    try {
      preferences.SetMany(values.ToArray());
      // The rotation list shows the images of the chosen source; its rows index into them.
      if (refreshWallpaperList != null) refreshWallpaperList();
      RefreshHomePages();
      Feedback(included ? "Paisagens do Horizonte ativadas." : "Imagens pessoais ativadas.");
      return true;
    } catch (System.IO.IOException) {
      Feedback("Não foi possível guardar a escolha do fundo.");
    } catch (UnauthorizedAccessException) {
      Feedback("Sem acesso às preferências do fundo.");
    }
    return false;
  }

  /// <summary>
  /// Builds the rotation toggle, the list of images the active source rotates through, and add and
  /// remove buttons. Rows follow the order of IncludedWallpapers or AdditionalWallpapers(), and the
  /// remove handlers rely on that to map a row back to a file.
  /// </summary>
  private CheckBox BuildWallpaperRotation(Panel panel, Action refreshWallpaperControls)
  {
    CheckBox rotate = Toggle(panel, "Alternar imagens em cada nova aba", "RotateHomeWallpapers", true, RefreshHomePages);
    Label(panel, "Cada aba mantém a sua imagem. Podes usar os fundos incluídos ou alternar entre as tuas imagens.");
    ListBox list = new ListBox { MinHeight = 32, MaxHeight = 119 };
    AutomationProperties.SetName(list, "Imagens adicionais da Nova aba");
    panel.Children.Add(list);
    TextBlock unsafeNote = null;
    // Rebuilds the rows from the active source and keeps the earlier selection index, clamped to
    // the new row count; a previous index of -1 becomes 0.
    Action refresh = delegate {
      int selected = list.SelectedIndex;
      list.Items.Clear();
      DeleteWallpaperTempFiles();
      string[] additional = AdditionalWallpapers();
      string[] choices = UseIncludedWallpapers() ? IncludedWallpapers : additional;
      // The note is created once; later refreshes find unsafeNote set and add no second label.
      if (preferences.Enabled("UnsafeWallpapers", false) && unsafeNote == null)
        unsafeNote = Label(panel, "Esta importação usa o modo não recomendado de imagens sem representação segura.");
      foreach (string path in choices)
        list.Items.Add(UseIncludedWallpapers()
          ? "Horizonte · " + Path.GetFileNameWithoutExtension(path)
          : Path.GetFileNameWithoutExtension(path));
      if (list.HasItems) list.SelectedIndex = Math.Max(0, Math.Min(selected, list.Items.Count - 1));
    };
    // Saved in a field so SelectWallpaperSource can rebuild these rows after the source changes.
    refreshWallpaperList = refresh;
    WrapPanel row = new WrapPanel();
    panel.Children.Add(row);
    Button add = SettingButton(row, "Adicionar imagens", null);
    add.Click += async delegate {
      int before = AdditionalWallpapers().Length;
      WallpaperAudit result = await AddWallpaperImages();
      // AdditionalCount from the audit is compared with the count taken before the import; the
      // difference, never below 0, is the number reported. Example: 3 before and 5 after reports
      // 2.
      int added = Math.Max(0, result.AdditionalCount - before);
      refresh();
      refreshWallpaperControls();
      Feedback(added == 0 ? "Não foram adicionadas imagens novas."
        : added == 1 ? "Foi adicionada 1 imagem à rotação."
        : "Foram adicionadas " + added + " imagens à rotação.");
    };
    Button remove = SettingButton(row, "Remover imagem da rotação", delegate {
      int selected = list.SelectedIndex;
      if (!privateWindow && selected >= 0) {
        bool included = UseIncludedWallpapers();
        string[] choices = included ? IncludedWallpapers : AdditionalWallpapers();
        string file = choices[selected];
        string name = included
          ? "Horizonte · " + Path.GetFileNameWithoutExtension(file)
          : Path.GetFileNameWithoutExtension(file);
        // The dialog defaults to No, and anything but Yes cancels.
        if (System.Windows.MessageBox.Show(this, "Remover " + name + " da rotação?", "Horizonte",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return;
        // File.Delete runs only for personal images; included landscapes are not deleted from
        // disk.
        if (!included) { try { File.Delete(file); } catch (IOException) { Feedback("Não foi possível remover a imagem."); return; } catch (UnauthorizedAccessException) { Feedback("Sem acesso à imagem guardada."); return; } }
        refresh();
        refreshWallpaperControls();
        Feedback("Imagem removida da rotação.");
      }
    });
    remove.IsEnabled = false;
    // Removal is enabled for included rows within range, and for personal rows only when
    // IsCollectionPath accepts the file.
    list.SelectionChanged += delegate {
      bool included = UseIncludedWallpapers();
      int selected = list.SelectedIndex;
      remove.IsEnabled = selected >= 0 &&
        (included ? selected >= 0 && selected < IncludedWallpapers.Length : IsCollectionPath(AdditionalWallpapers()[selected]));
    };
    refresh();
    return rotate;
  }

  /// <summary>
  /// Stores an imported image in the wallpaper collection folder under a name based on the source
  /// file. The name is cut to 48 characters, trailing spaces and dots are trimmed, "Imagem"
  /// replaces an empty result and the extension is always .jpg; a taken name gets a counter, so an
  /// existing "Praia.jpg" leads to "Praia (2).jpg".
  /// </summary>
  private void SaveAdditionalWallpaper(string source, byte[] image)
  {
    string destination = WallpaperCollectionPath;
    Directory.CreateDirectory(destination);
    string name = Path.GetFileNameWithoutExtension(source);
    name = name.Substring(0, Math.Min(name.Length, 48)).TrimEnd(' ', '.');
    if (name.Length == 0) name = "Imagem";
    string output = Path.Combine(destination, name + ".jpg");
    for (int copy = 2; File.Exists(output); copy++) output = Path.Combine(destination, name + " (" + copy + ").jpg");
    // The bytes go to a uniquely named temporary file first and are then moved into place, so the
    // final name appears only with the full content; the finally block removes the temporary file
    // if the move did not happen.
    string temporary = Path.Combine(destination, Guid.NewGuid().ToString("N") + ".tmp");
    try {
      File.WriteAllBytes(temporary, image);
      File.Move(temporary, output);
    } finally {
      if (File.Exists(temporary)) File.Delete(temporary);
    }
  }

  /// <summary>
  /// Shows the current wallpaper in preview. WallpaperForTab(null) leaves per-tab rotation
  /// untouched; with no wallpaper or an image WPF cannot decode, the preview keeps its earlier
  /// source and visibility.
  /// </summary>
  private void UpdateWallpaperPreview(Image preview)
  {
    string wallpaper = WallpaperForTab(null);
    if (string.IsNullOrEmpty(wallpaper)) return;
    try {
      using (var stream = new System.IO.MemoryStream(Convert.FromBase64String(wallpaper))) {
        // OnLoad decodes the whole image now, so the frame stays valid after the stream is
        // disposed.
        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        preview.Source = decoder.Frames[0];
        preview.Visibility = Visibility.Visible;
      }
    } catch (NotSupportedException) {
    } catch (FileFormatException) {
    }
  }
}
