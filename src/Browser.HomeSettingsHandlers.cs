/*
 * Handlers and helper objects for the browser's home-page settings, built on WPF and WebView2. Two
 * helpers poll a page script or wait on a task with a time limit, and a waiter class turns
 * NavigationCompleted into a one-shot task. The small sealed classes hold state in public fields
 * that must be set before their methods are hooked up as event handlers or predicates. The
 * search-box editor keeps its position as fractions of the free canvas space and saves it as whole
 * percentages. The wallpaper and shortcut classes save through owner's preferences and then call
 * RefreshHomePages so open home tabs show the change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

internal sealed partial class Browser : Window
{
    /// <summary>
    /// Polls up to 60 times with a 90 ms pause, so about 5.4 s plus script time. It compares the
    /// raw JSON string from ExecuteScriptAsync, so expected must be in JSON form, such as true or a
    /// quoted string. The exception reports the last result received.
    /// </summary>
    static async Task WaitForScriptResult(CoreWebView2 browser, string expression, string expected)
    {
        string result = null;
        for (int attempt = 0; attempt < 60; attempt++)
        {
            result = await browser.ExecuteScriptAsync(expression);
            if (result == expected) return;
            await Task.Delay(90);
        }
        throw new InvalidOperationException(expression + ": esperado " + expected + ", recebido " + result);
    }

    /// <summary>
    /// Completed removes handler from core's NavigationCompleted, so it fires at most once. This
    /// only works if handler holds the same delegate that was subscribed. TrySetResult ignores a
    /// second completion rather than throwing.
    /// </summary>
    sealed class NavigationWaiter
    {
        public TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs> completion;
        public EventHandler<CoreWebView2NavigationCompletedEventArgs> handler;
        public CoreWebView2 core;

        public void Completed(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            core.NavigationCompleted -= handler;
            completion.TrySetResult(e);
        }
    }

    /// <summary>
    /// Races task against a 6 s delay. On timeout it throws, but task itself is not cancelled.
    /// Awaiting the finished task rethrows its own exception.
    /// </summary>
    static async Task<T> WithTimeout<T>(Task<T> task, string message)
    {
        Task finished = await Task.WhenAny(task, Task.Delay(6000));
        if (finished != task) throw new InvalidOperationException(message);
        return await task;
    }

    /// <summary>
    /// Acts only when the active tab shows about:blank and is one of currentHomeDocuments. The
    /// script checks that the toggle function exists. Because the method is async void, exceptions
    /// from a closed or busy WebView are caught here and ignored.
    /// </summary>
    async void ToggleHomeEditor()
    {
        CoreWebView2 core = ActiveCore;
        if (core == null || core.Source != "about:blank" || !currentHomeDocuments.Contains(core)) return;
        try
        {
            await core.ExecuteScriptAsync("if (typeof window.horizonteToggleHomeEditor === 'function') window.horizonteToggleHomeEditor()");
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    /// <summary>
    /// Holds state for LINQ predicates. MatchesId compares a line's ShortcutId with the query's id
    /// value. IsNotEditing is meant for the indexed Where overload and drops only the entry at
    /// position editing.
    /// </summary>
    sealed class DocumentQuery
    {
        public NameValueCollection query;
        public int editing;

        public bool MatchesId(string line) => ShortcutId(line) == query["id"];
        public bool IsNotEditing(string line, int index) => index != editing;
    }

    sealed class DocumentKey
    {
        public string key;

        public bool Matches(string line) => ShortcutId(line) == key;
    }

    sealed class OriginalDocuments
    {
        public string[] original;

        /// <summary>
        /// Returns null when no entry has the given id.
        /// </summary>
        public string Find(string id) => original.FirstOrDefault(entry => ShortcutId(entry) == id);
    }

    sealed class ProgressLabel
    {
        public TextBlock label;
        public string title;

        /// <summary>
        /// The value is truncated, not rounded: with title "Download" and 42.7 the text becomes
        /// "Download · 42%".
        /// </summary>
        public void Update(object sender, RoutedPropertyChangedEventArgs<double> e) => label.Text = title + " · " + (int)e.NewValue + "%";
    }

    /// <summary>
    /// x and y run from 0 to 1 and give the handle's place within the canvas space it does not
    /// cover. Move and the key and size handlers call the position and move delegates, not the
    /// methods directly.
    /// </summary>
    sealed class HomeSearchEditor
    {
        public double x;
        public double y;
        public Grid frame;
        public Image image;
        public Border shade;
        public Image logo;
        public TextBlock name;
        public Canvas canvas;
        public Thumb handle;
        public Slider width;
        public Action position;
        public Action<double, double> move;
        public Browser owner;
        public CheckBox customSearch;

        public void Position()
        {
            // The handle's width is the smaller of the slider's percentage and the share that 660
            // px takes of the tab strip minus 24. With tabs 1024 wide, available is 1000 and the
            // cap is 0.66. With a slider of 100 and a canvas 500 wide, the handle is 330 and its
            // left is x·170.
            double available = Math.Max(1, owner.tabs.ActualWidth - 24);
            handle.Width = canvas.ActualWidth * Math.Min(width.Value / 100, 660 / available);
            Canvas.SetLeft(handle, x * Math.Max(0, canvas.ActualWidth - handle.Width));
            Canvas.SetTop(handle, y * Math.Max(0, canvas.ActualHeight - handle.Height));
        }

        public void Move(double dx, double dy)
        {
            // Turns a pixel change into a fraction of the free travel and clamps it to 0–1. With
            // 170 px free, dx 5 adds about 0.029. An axis with no free room keeps its value.
            double horizontal = canvas.ActualWidth - handle.Width;
            double vertical = canvas.ActualHeight - handle.Height;
            if (horizontal > 0) x = Math.Max(0, Math.Min(1, x + dx / horizontal));
            if (vertical > 0) y = Math.Max(0, Math.Min(1, y + dy / vertical));
            position();
        }

        public void HandleDragDelta(object sender, DragDeltaEventArgs e) => move(e.HorizontalChange, e.VerticalChange);

        /// <summary>
        /// Arrow keys move the handle by 5 px. Other keys are left unhandled so they keep their
        /// normal behaviour.
        /// </summary>
        public void HandleKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left: move(-5, 0); break;
                case Key.Right: move(5, 0); break;
                case Key.Up: move(0, -5); break;
                case Key.Down: move(0, 5); break;
                default: return;
            }
            e.Handled = true;
        }

        public void HandleSizeChanged(object sender, SizeChangedEventArgs e) => position();

        public void HandleWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => position();

        public void HandleFrameVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reloads every value from preferences each time the frame becomes visible, so edits
            // that were not saved are dropped. Position defaults to 50%, and width defaults to 100
            // with a floor of 35.
            if (!frame.IsVisible) return;
            x = owner.HomePercentage("HomeSearchX", 50, 0, 100) / 100d;
            y = owner.HomePercentage("HomeSearchY", 50, 0, 100) / 100d;
            width.Value = owner.HomePercentage("HomeSearchWidth", 100, 35, 100);
            if (owner.WallpaperEnabled()) owner.UpdateWallpaperPreview(image); else image.Visibility = Visibility.Collapsed;
            image.Stretch = owner.preferences.Get("HomeWallpaperFit", "") == "Ajustar" ? Stretch.Uniform : Stretch.UniformToFill;
            string shadeSetting = owner.preferences.Get("HomeWallpaperShade", "Normal");
            // The default dim follows the shade choice: 0, 26 or 63 (the last for any other
            // value). The stored dim is clamped to 0–90 and used only when the image ended up
            // visible after the preview update.
            int defaultDim = shadeSetting == "Sem escurecer" ? 0 : shadeSetting == "Suave" ? 26 : 63;
            shade.Opacity = image.Visibility == Visibility.Visible ? owner.HomePercentage("HomeWallpaperDim", defaultDim, 0, 90) / 100d : 0;
            image.Effect = owner.preferences.Enabled("HomeWallpaperBlur", false) ? new BlurEffect { Radius = 8 } : null;
            logo.Visibility = owner.preferences.Enabled("HomeShowLogo", true) ? Visibility.Visible : Visibility.Collapsed;
            name.Visibility = owner.preferences.Enabled("HomeShowName", true) ? Visibility.Visible : Visibility.Collapsed;
            position();
        }

        /// <summary>
        /// Position is saved as rounded percentages, so an x of 0.4967 is stored as 50. Width is
        /// truncated. All four keys, including the custom flag, go in one SetMany call. The
        /// checkbox and the home pages change only if that call does not throw.
        /// </summary>
        public void Save()
        {
            try
            {
                owner.preferences.SetMany(new[]
                {
                    new KeyValuePair<string, string>("HomeSearchCustom", "True"),
                    new KeyValuePair<string, string>("HomeSearchX", ((int)Math.Round(x * 100)).ToString()),
                    new KeyValuePair<string, string>("HomeSearchY", ((int)Math.Round(y * 100)).ToString()),
                    new KeyValuePair<string, string>("HomeSearchWidth", ((int)width.Value).ToString())
                });
                customSearch.IsChecked = true;
                owner.Feedback("Posição e largura guardadas.");
                owner.RefreshHomePages();
            }
            catch (IOException)
            {
                owner.Feedback("Não foi possível guardar a posição e a largura.");
            }
            catch (UnauthorizedAccessException)
            {
                owner.Feedback("Sem acesso às preferências.");
            }
        }

        public void Center()
        {
            x = 0.5;
            y = 0.5;
            position();
            handle.Focus();
        }
    }

    sealed class WallpaperSettings
    {
        public Image preview;
        public Func<string> wallpaperSummary;
        public TextBlock wallpaperStatus;
        public CheckBox imageToggle;
        public CheckBox rotate;
        public Button usePersonal;
        public Action refreshWallpaperControls;
        public Button pick;
        public Slider dim;
        public ListBox list;
        public TextBox name;
        public TextBox site;
        public Action<bool> save;
        public Browser owner;

        public void ImageToggleClicked(object sender, RoutedEventArgs e)
        {
            // If saving fails, the checkbox goes back to the stored state.
            if (owner.SaveOption("UseWallpaper", (imageToggle.IsChecked == true).ToString())) owner.RefreshHomePages();
            else imageToggle.IsChecked = owner.WallpaperEnabled();
        }

        public void Refresh()
        {
            // The toggle stays usable if included wallpapers are in use or a personal image
            // exists. rotate and usePersonal may be absent, so both are checked for null.
            bool hasPersonal = !string.IsNullOrEmpty(owner.LoadWallpaper()) || owner.AdditionalWallpapers().Length > 0;
            imageToggle.IsEnabled = owner.UseIncludedWallpapers() || hasPersonal;
            imageToggle.IsChecked = owner.WallpaperEnabled();
            if (rotate != null) rotate.IsChecked = owner.preferences.Enabled("RotateHomeWallpapers", true);
            if (usePersonal != null) usePersonal.Visibility = hasPersonal ? Visibility.Visible : Visibility.Collapsed;
            owner.UpdateWallpaperPreview(preview);
            wallpaperStatus.Text = wallpaperSummary();
        }

        public void UseIncludedSource()
        {
            if (owner.SelectWallpaperSource(true)) refreshWallpaperControls();
        }

        public void UsePersonalSource()
        {
            if (owner.SelectWallpaperSource(false)) refreshWallpaperControls();
        }

        public async void PickClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Escolher imagem da tela inicial",
                Filter = "Imagens|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff"
            };
            if (dialog.ShowDialog(owner) != true) return;
            // The button stays disabled while the image is applied, so it cannot be applied twice
            // at once. Any failure is reported, and finally always turns the button back on.
            pick.IsEnabled = false;
            try
            {
                await owner.ApplyHomeWallpaper(dialog.FileName);
                refreshWallpaperControls();
            }
            catch (Exception exception)
            {
                owner.Feedback("Não foi possível usar a imagem. " + exception.Message);
            }
            finally
            {
                pick.IsEnabled = true;
            }
        }

        public void SaveDim()
        {
            // The slider value is truncated, and home pages refresh only if the save succeeded.
            if (owner.SaveOption("HomeWallpaperDim", ((int)dim.Value).ToString())) owner.RefreshHomePages();
        }

        public void ShortcutSelected(object sender, SelectionChangedEventArgs e)
        {
            var row = list.SelectedItem as ShortcutRow;
            if (row == null) return;
            string title, address;
            if (ParseShortcut(row.Line, out title, out address))
            {
                name.Text = title;
                site.Text = address;
            }
        }

        /// <summary>
        /// Replacing needs a selected row, and adding is capped at 12 entries. The fields are
        /// joined with a tab and checked by ParseShortcut, the same parser used for stored lines.
        /// </summary>
        public void SaveShortcut(bool replace)
        {
            var row = list.SelectedItem as ShortcutRow;
            if (replace && row == null)
            {
                owner.Feedback("Seleciona um atalho para editar.");
                return;
            }
            List<string> shortcuts = owner.HomeShortcuts().ToList();
            if (!replace && shortcuts.Count >= 12)
            {
                owner.Feedback("Podes guardar até 12 atalhos.");
                return;
            }
            string title, address;
            if (!ParseShortcut(name.Text.Trim() + "\t" + site.Text.Trim(), out title, out address))
            {
                owner.Feedback("Indica um nome com até 32 caracteres e um endereço HTTP ou HTTPS.");
                return;
            }
            string line = title + "\t" + address;
            // A duplicate is allowed only when a row is replaced by its own unchanged text.
            if (shortcuts.Contains(line) && (!replace || row.Line != line))
            {
                owner.Feedback("Este atalho já existe.");
                return;
            }
            // IndexOf finds the first stored line equal to the row, so only that copy is replaced.
            if (replace) shortcuts[shortcuts.IndexOf(row.Line)] = line; else shortcuts.Add(line);
            if (owner.SaveHomeShortcuts(shortcuts))
            {
                // The inputs are cleared only when the save reports success.
                name.Clear();
                site.Clear();
            }
        }

        public void AddShortcut() => save(false);

        public void ReplaceShortcut() => save(true);

        public void RemoveShortcut()
        {
            var row = list.SelectedItem as ShortcutRow;
            if (row == null) owner.Feedback("Seleciona um atalho para remover.");
            else owner.SaveHomeShortcuts(owner.HomeShortcuts().Where(line => line != row.Line));
        }
    }

    sealed class AdditionalWallpaperList
    {
        public ListBox list;
        public Action refresh;
        public Button add;
        public Button remove;
        public Browser owner;
        public Action refreshWallpaperControls;

        public void Refresh()
        {
            // Each item shows the file name without extension and keeps the full path in Tag for
            // deletion.
            list.ItemsSource = owner.AdditionalWallpapers().Select(path => new ListBoxItem { Content = Path.GetFileNameWithoutExtension(path), Tag = path }).ToArray();
            list.Visibility = list.HasItems ? Visibility.Visible : Visibility.Collapsed;
            refreshWallpaperControls();
        }

        public async void AddClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Adicionar imagens para novas abas",
                Filter = "Imagens|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
                Multiselect = true
            };
            if (dialog.ShowDialog(owner) != true) return;
            add.IsEnabled = false;
            // The free slots are the limit minus the images already stored. Take with zero or a
            // negative count yields nothing. Files are prepared one by one off the UI thread and
            // saved in order. If one fails, the ones already saved stay.
            int available = MaxAdditionalWallpapers - owner.AdditionalWallpapers().Length;
            int added = 0;
            try
            {
                foreach (string file in dialog.FileNames.Take(available))
                {
                    byte[] data = await Task.Run(() => PrepareWallpaper(file));
                    owner.SaveAdditionalWallpaper(file, data);
                    added++;
                }
                // The limit note is added only when more files were chosen than would fit.
                owner.Feedback(added + (added == 1 ? " imagem adicionada." : " imagens adicionadas.") + (dialog.FileNames.Length > available ? " A coleção aceita até 11 imagens adicionais." : ""));
            }
            catch (Exception exception)
            {
                owner.Feedback("Não foi possível adicionar todas as imagens. " + exception.Message);
            }
            finally
            {
                // The source switches to personal images only if at least one was added. The list
                // refresh and home-page update run on both success and failure.
                if (added > 0) owner.SelectWallpaperSource(false);
                refresh();
                owner.RefreshHomePages();
                add.IsEnabled = true;
            }
        }

        public void RemoveSelected()
        {
            var item = list.SelectedItem as ListBoxItem;
            if (item == null) return;
            // The dialog's default answer is No, so the file is deleted only after an explicit
            // Yes.
            if (MessageBox.Show(owner, "Remover «" + item.Content + "» da rotação?", "Imagens da Nova aba", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            try
            {
                File.Delete((string)item.Tag);
                refresh();
                owner.RefreshHomePages();
            }
            catch (IOException)
            {
                owner.Feedback("Não foi possível remover a imagem.");
            }
            catch (UnauthorizedAccessException)
            {
                owner.Feedback("Sem acesso à imagem guardada.");
            }
        }

        /// <summary>
        /// The remove button is enabled only while an item is selected.
        /// </summary>
        public void SelectionChanged(object sender, SelectionChangedEventArgs e) => remove.IsEnabled = list.SelectedItem != null;
    }
}
