/*
 * Handles the browser's address bar and parts of its home page. Typing in the address box runs
 * UpdateAddressSuggestions to fill a popup list and CompleteAddress to insert an inline host
 * completion. HandleAddressKey and mouse clicks then pick a row, and GoFromAddress navigates the
 * active WebView2 core. The flags syncingAddress, editingAddress and suppressInlineAddress,
 * together with inlineAddress, coordinate these handlers, so any programmatic text change must set
 * syncingAddress first. Search clicks are tracked per core and stored as tab-separated records,
 * which FindFrequentSite later ranks with PreferredOrigin. Wallpapers are shrunk to a JPEG of at
 * most 800 KB and written through a temporary file.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal sealed partial class Browser {
        /// <summary>
        /// Re-encodes an image file as a JPEG no larger than 800 KB. It tries longest-side caps of
        /// 3840, 2560 and 1600 pixels and, for each cap, qualities 90, 84 and 76, and returns the
        /// first encoding that fits. A 5000×3000 photo, for example, is first decoded at 3840 wide,
        /// while images within a cap keep their size. Throws IOException for missing, empty or
        /// over-20 MB files, for pixel counts beyond 15360×4096, and when all nine attempts exceed
        /// the limit.
        /// </summary>
        private static byte[] PrepareWallpaper(string file) {
            FileInfo source = new FileInfo(file);
            if (!source.Exists || source.Length == 0 || source.Length > 20 * 1024 * 1024)
                throw new IOException("Escolhe uma imagem válida até 20 MB.");
            using (FileStream fs = File.OpenRead(file)) {
                // Only the first frame's header is read here (DelayCreation, no cache), so the
                // size checks run before any full decode.
                BitmapFrame meta = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None).Frames[0];
                int width = meta.PixelWidth, height = meta.PixelHeight;
                // The product is computed as long so that two large dimensions cannot overflow int
                // before the comparison.
                if (width <= 0 || height <= 0 || (long)width * height > 15360L * 4096L)
                    throw new IOException("A resolução excede o limite suportado.");
                foreach (int limit in new[] { 3840, 2560, 1600 }) {
                    // Each attempt re-reads the same stream, so it must be rewound. OnLoad decodes
                    // fully during EndInit, before the stream is disposed.
                    fs.Position = 0;
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = fs;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the longer side is constrained, which lets WPF keep the aspect ratio; a
                    // square image is capped by width.
                    if (width >= height && width > limit) image.DecodePixelWidth = limit;
                    if (height > width && height > limit) image.DecodePixelHeight = limit;
                    image.EndInit();
                    foreach (int quality in new[] { 90, 84, 76 }) {
                        JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = quality };
                        encoder.Frames.Add(BitmapFrame.Create(image));
                        using (MemoryStream output = new MemoryStream()) {
                            encoder.Save(output);
                            if (output.Length <= 800 * 1024L) return output.ToArray();
                        }
                    }
                }
            }
            throw new IOException("A imagem é demasiado pesada para a nova aba.");
        }

        /// <summary>
        /// Writes the bytes to a uniquely named temporary file beside wallpaperPath, then replaces
        /// or moves it into place, so the existing wallpaper is swapped as a whole. The cached
        /// Base64 copy and the loaded flag change only after the file operation succeeds;
        /// exceptions reach the caller.
        /// </summary>
        private void SaveWallpaper(byte[] picture) {
            Directory.CreateDirectory(Path.GetDirectoryName(wallpaperPath));
            string temporary = wallpaperPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temporary, picture);
                if (File.Exists(wallpaperPath)) File.Replace(temporary, wallpaperPath, null);
                else File.Move(temporary, wallpaperPath);
                wallpaperBase64 = Convert.ToBase64String(picture);
                wallpaperLoaded = true;
            } finally {
                // Runs on success too, when the temporary file has already been consumed, and on
                // failure removes any leftover.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Builds the suggestion list and its popup under the address box and wires the box's
        /// events. It must run before any handler that uses addressResults or addressPopup.
        /// </summary>
        private void InitializeAddressBar() {
            addressResults = new ListBox {
                DisplayMemberPath = "Label", Focusable = false, IsTabStop = false, BorderThickness = new Thickness(0),
                MaxHeight = 250, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(addressResults, ScrollBarVisibility.Disabled);
            // Handles the click in the preview phase and marks it handled, so the ListBox does not
            // first take focus or change its selection. Clicks on padding outside any item are
            // ignored.
            addressResults.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                DependencyObject source = e.OriginalSource as DependencyObject;
                if (source == null) return;
                ListBoxItem item = ItemsControl.ContainerFromElement(addressResults, source) as ListBoxItem;
                if (item == null) return;
                e.Handled = true;
                GoFromAddress(((AddressResult)item.Content).Destination);
            };
            AutomationProperties.SetName(addressResults, "Opções de pesquisa e endereços");
            Border frame = new Border { Child = addressResults, Padding = new Thickness(7), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14) };
            // StaysOpen is true, so the popup closes only through CloseAddressSuggestions, which
            // is called on focus loss, window deactivation, navigation and Escape.
            addressPopup = new Popup { PlacementTarget = address, Placement = PlacementMode.Bottom, VerticalOffset = 5, AllowsTransparency = true, StaysOpen = true, Child = frame };
            address.TextChanged += delegate(object sender, TextChangedEventArgs e) {
                // Automatic changes while focus moves to the page must never commit a typed fragment.
                if (syncingAddress || !address.IsKeyboardFocused) return;
                inlineAddress = null;
                editingAddress = true;
                UpdateAddressSuggestions();
                // suppressInlineAddress is set by Backspace or Delete, so deleting a completed
                // tail does not immediately complete it again. It is cleared here after one
                // change.
                if (!suppressInlineAddress) CompleteAddress();
                suppressInlineAddress = false;
            };
            address.SizeChanged += Address_SizeChanged;
            address.LostKeyboardFocus += delegate(object sender, KeyboardFocusChangedEventArgs e) { editingAddress = false; CloseAddressSuggestions(); };
            address.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { HandleAddressKey(e); };
            Deactivated += delegate(object sender, EventArgs e) { CloseAddressSuggestions(); };
        }

        /// <summary>
        /// Replaces the text from code. syncingAddress makes the TextChanged handler skip this
        /// change, and the inline completion and editing state are dropped so that a later Enter
        /// uses the new text.
        /// </summary>
        private void SetAddress(string text) {
            CloseAddressSuggestions();
            editingAddress = false;
            inlineAddress = null;
            syncingAddress = true;
            try { address.Text = text; } finally { syncingAddress = false; }
        }

        /// <summary>
        /// Rebuilds the popup rows from the trimmed text. An optional frequent-site row comes
        /// first, then one open-or-search row pointing to ResolveAddress's result. When the
        /// Suggestions preference is on and the input has at least two characters, up to five
        /// visited URLs starting with the input follow, most visited first. Only the frequent row
        /// is preselected, so Enter otherwise falls through to the inline completion or the typed
        /// text. Colors are set on every call to follow the current theme.
        /// </summary>
        private void UpdateAddressSuggestions() {
            string input = address.Text.Trim();
            if (input.Length == 0 || !address.IsEnabled || ActiveCore == null) { CloseAddressSuggestions(); return; }
            string destination = ResolveAddress(input);
            Uri target;
            bool isAddress = TryAddress(input, out target);
            // A frequent site is looked up only when the input does not itself parse as an
            // address.
            string frequent = isAddress || !preferences.Enabled("FrequentSites", true)
                ? null : FindFrequentSite(input);
            if (AddressSuggestionHidden(frequent)) frequent = null;
            addressResults.Items.Clear();
            if (frequent != null) addressResults.Items.Add(new AddressResult(
                "Ir para " + new Uri(frequent).IdnHost + " · Site frequente", frequent));
            addressResults.Items.Add(new AddressResult(isAddress ? "Abrir " + input : "Pesquisar por “" + input + "”",
                destination));
            if (preferences.Enabled("Suggestions", false) && input.Length >= 2) {
                foreach (string match in visits.Keys.Where(delegate(string key) { return key.StartsWith(input, StringComparison.OrdinalIgnoreCase) && !AddressSuggestionHidden(key); })
                        .OrderByDescending(delegate(string key) { return visits[key]; }).Take(5))
                    addressResults.Items.Add(new AddressResult(match, match));
            }
            addressResults.SelectedIndex = frequent == null ? -1 : 0;
            bool light = UseLightTheme();
            Border addressFrame = (Border)addressPopup.Child;
            addressFrame.Background = addressResults.Background = Brush(light ? "#FAFAFA" : "#292929");
            addressFrame.BorderBrush = Brush(light ? "#C6C6C6" : "#505050");
            addressResults.Foreground = Brush(light ? "#202020" : "#F1F1F1");
            // Overriding the system highlight keys keeps the selected row readable in both focused
            // and inactive states, since the list never takes focus.
            addressResults.Resources[SystemColors.HighlightBrushKey] = Brush(light ? "#DEDEDE" : "#484848");
            addressResults.Resources[SystemColors.HighlightTextBrushKey] = addressResults.Foreground;
            addressResults.Resources[SystemColors.InactiveSelectionHighlightBrushKey] =
                Brush(light ? "#DEDEDE" : "#484848");
            addressResults.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = addressResults.Foreground;
            addressPopup.IsOpen = true;
        }

        /// <summary>
        /// Appends the rest of a visited host to the typed text and selects the appended part. This
        /// happens only while the caret is at the end with no selection, and the text has at least
        /// two characters and no whitespace. Candidates are URLs visited at least twice, tried from
        /// most to least visited; for input "wik", the most-visited host starting with "wik" fills
        /// in its tail, which is left selected. inlineAddress keeps that site's origin with a
        /// trailing slash, for Enter to use.
        /// </summary>
        private void CompleteAddress() {
            if (!preferences.Enabled("Suggestions", false) || address.SelectionLength != 0
                    || address.CaretIndex != address.Text.Length || address.Text.Length < 2)
                return;
            string input = address.Text;
            if (input.Any(char.IsWhiteSpace)) return;
            Uri match = visits.Where(delegate(KeyValuePair<string, int> pair) {
                    return pair.Value >= 2 && !AddressSuggestionHidden(pair.Key);
                })
                .OrderByDescending(delegate(KeyValuePair<string, int> pair) { return pair.Value; })
                .Select(delegate(KeyValuePair<string, int> pair) { return new Uri(pair.Key); })
                .FirstOrDefault(delegate(Uri candidate) { return candidate.IdnHost.StartsWith(input, StringComparison.OrdinalIgnoreCase); });
            if (match == null) return;
            inlineAddress = match.GetLeftPart(UriPartial.Authority) + "/";
            syncingAddress = true;
            try {
                // Keeps the user's own casing for the typed prefix and adds only the host's
                // remaining characters.
                address.Text = input + match.IdnHost.Substring(input.Length);
                address.Select(input.Length, address.Text.Length - input.Length);
            } finally { syncingAddress = false; }
        }

        private bool AddressSuggestionHidden(string value) {
            if (value == null) return false;
            Uri site = ParseHttp(value);
            // Entries equal to the host (ignoring case) or to the full URL match. Null and non-HTTP
            // values are never hidden.
            return site != null && Lines(preferences.Get("HiddenAddressSuggestions", ""))
                .Any(delegate(string line) { return string.Equals(line, site.IdnHost, StringComparison.OrdinalIgnoreCase) || string.Equals(line, site.AbsoluteUri, StringComparison.Ordinal); });
        }

        /// <summary>
        /// Adds a URL to the HiddenAddressSuggestions list. A bare site root with no query is
        /// stored as its host, hiding the whole site; any other URL is stored as the full
        /// normalized URL. The new entry goes first, duplicates are dropped and at most 300 entries
        /// are kept, so the oldest fall off. If saving fails nothing else changes; otherwise a
        /// selected inline tail is removed and the popup is rebuilt without the entry.
        /// </summary>
        private void ForgetAddressSuggestion(string url) {
            List<string> hiddenEntries = Lines(preferences.Get("HiddenAddressSuggestions", "")).ToList();
            string normalized;
            if (!TryWebUrl(url, out normalized)) return;
            Uri target = new Uri(normalized);
            string entry = target.AbsolutePath == "/" && string.IsNullOrEmpty(target.Query)
                ? target.IdnHost : normalized;
            if (!SaveOption("HiddenAddressSuggestions", string.Join("\n", new[] { entry }.Concat(hiddenEntries)
                    .Distinct().Take(300)))) return;
            if (inlineAddress != null && address.SelectionLength > 0) {
                syncingAddress = true;
                // Deleting the selected tail leaves only what was typed, and syncingAddress stops
                // this edit from retriggering suggestions.
                try { address.SelectedText = ""; } finally { syncingAddress = false; }
            }
            inlineAddress = null;
            UpdateAddressSuggestions();
        }

        /// <summary>
        /// Handles keys in the address box before the TextBox does. Keys the method acts on are
        /// marked handled at the end, except Backspace and Delete, which return early so that the
        /// TextBox still deletes the text.
        /// </summary>
        private void HandleAddressKey(KeyEventArgs e) {
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Shift && addressPopup.IsOpen) {
                AddressResult selected = addressResults.SelectedItem as AddressResult;
                string url = selected == null ? inlineAddress : selected.Destination;
                // With no row selected, the inline completion is forgotten. A selected row is
                // forgotten only if a visited address starts with it (a frequent row holds a site's
                // origin) or it is a search choice; any other row is ignored.
                if (url == null || selected != null && !visits.Keys.Any(key => key.StartsWith(url, StringComparison.OrdinalIgnoreCase))
                        && !searchChoices.Values.Any(delegate(Dictionary<string, int> choices) {
                            return choices.ContainsKey(url);
                        }))
                    return;
                ForgetAddressSuggestion(url);
            } else if (e.Key == Key.Back || e.Key == Key.Delete) {
                suppressInlineAddress = true;
                // Queued on the dispatcher, so the flag is cleared after the TextChanged this key
                // causes, and it does not linger when no text changes.
                this.Dispatcher.BeginInvoke(new Action(delegate { suppressInlineAddress = false; }));
                return;
            } else if (e.Key == Key.Return) {
                string input = address.Text.Trim();
                if (input.Length == 0) return;
                AddressResult selected = addressPopup.IsOpen ? addressResults.SelectedItem as AddressResult : null;
                // Order of choice: a selected popup row, then the inline completion's origin, then
                // ResolveAddress on the trimmed text.
                GoFromAddress(selected == null ? inlineAddress ?? ResolveAddress(input) : selected.Destination);
            } else if (e.Key == Key.Down || e.Key == Key.Up) {
                // Arrow keys reopen the list while the user is still editing, for example after
                // Escape has closed it.
                if (!addressPopup.IsOpen && editingAddress) UpdateAddressSuggestions();
                if (!addressPopup.IsOpen || addressResults.Items.Count == 0) return;
                int selected = addressResults.SelectedIndex;
                // Selection is clamped to the ends of the list; from no selection (-1), both Down
                // and Up land on row 0.
                addressResults.SelectedIndex = e.Key == Key.Down ? Math.Min(selected + 1, addressResults.Items.Count - 1) : Math.Max(selected - 1, 0);
                addressResults.ScrollIntoView(addressResults.SelectedItem);
            } else if (e.Key == Key.Escape && addressPopup.IsOpen) {
                if (inlineAddress != null && address.SelectionLength > 0) {
                    syncingAddress = true;
                    try { address.SelectedText = ""; } finally { syncingAddress = false; }
                }
                inlineAddress = null;
                CloseAddressSuggestions();
            } else return;
            e.Handled = true;
        }

        /// <summary>
        /// ActiveCore is read before the popup closes, and the text is left unchanged; without an
        /// active core nothing is navigated.
        /// </summary>
        private void GoFromAddress(string destination) {
            CoreWebView2 core = ActiveCore;
            CloseAddressSuggestions();
            editingAddress = false;
            if (core != null) core.Navigate(destination);
        }

        private void CloseAddressSuggestions() {
            if (addressPopup != null) addressPopup.IsOpen = false;
        }

        /// <summary>
        /// At font sizes 14 and 17, renders the box with "oooo" and "gggg" and compares the lowest
        /// changed pixel rows. It throws unless descenders reach lower than the round letters and
        /// still end above the box's bottom edge. The address text is overwritten through
        /// SetAddress, while the font size is restored and the toolbar refreshed even when it
        /// throws.
        /// </summary>
        private void CheckAddressGlyphs() {
            double size = address.FontSize;
            try {
                foreach (double tested in new[] {14d, 17d}) {
                    address.FontSize = tested;
                    int upper = AddressTextBottom("oooo"), descender = AddressTextBottom("gggg");
                    if (upper < 0 || descender <= upper || descender >= address.ActualHeight - 1)
                        throw new InvalidOperationException("A barra não mostra as letras descendentes por inteiro (" + tested + ": " + upper + ", " + descender + ").");
                }
            } finally {
                address.FontSize = size;
                RefreshToolbar(false);
            }
        }

        /// <summary>
        /// Returns the lowest pixel row where the rendered sample differs from the empty box by
        /// more than 50 in some byte, within columns 14 to 71. Scanning starts three rows above the
        /// bottom and moves upward, and the method returns -1 when nothing differs. Only the first
        /// byte of each Pbgra32 pixel, the blue channel, is compared.
        /// </summary>
        private int AddressTextBottom(string sample) {
            SetAddress("");
            this.UpdateLayout();
            byte[] clear = RenderAddressPixels();
            SetAddress(sample);
            address.CaretIndex = 0;
            this.UpdateLayout();
            // The text must first be measured at the same scrolling position a typed URL gets.
            address.GetRectFromCharacterIndex(0);
            byte[] typed = RenderAddressPixels();
            int width = (int)address.ActualWidth;
            // A pixel difference is required; checking containers or tokens cannot detect a clipped glyph.
            for (int y = (int)address.ActualHeight - 3; y > 2; y--) {
                for (int x = 14; x < Math.Min(width - 3, 72); x++) {
                    int offset = (y * width + x) * 4;
                    if (Math.Abs(typed[offset] - clear[offset]) > 50) return y;
                }
            }
            return -1;
        }

        /// <summary>
        /// Draws the address box through a VisualBrush into a 96-DPI Pbgra32 bitmap of its actual
        /// size, truncated to whole pixels. It returns the bytes row by row, four per pixel, with a
        /// stride of width×4.
        /// </summary>
        private byte[] RenderAddressPixels() {
            int width = (int)address.ActualWidth, height = (int)address.ActualHeight;
            DrawingVisual drawing = new DrawingVisual();
            using (DrawingContext context = drawing.RenderOpen())
                context.DrawRectangle(new VisualBrush(address), null, new Rect(0, 0, width, height));
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            byte[] pixels = new byte[width * height * 4];
            bitmap.CopyPixels(pixels, width * 4, 0);
            return pixels;
        }

        /// <summary>
        /// Builds the key used for search choices: runs of whitespace collapse to single spaces,
        /// and the text is NFC-normalized and lowercased with the invariant culture, so "  Foo
        /// BAR " becomes "foo bar". Returns null for blank text, for text over 120 characters and
        /// for text that Normalize rejects with ArgumentException.
        /// </summary>
        private static string NormalizeSearch(string input) {
            if (string.IsNullOrWhiteSpace(input) || input.Length > 120) return null;
            try { return string.Join(" ", input.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Normalize(NormalizationForm.FormC).ToLowerInvariant(); }
            catch (ArgumentException) { return null; }
        }

        private static string HttpsOrigin(string url) {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort
                    || uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns
                    || !string.IsNullOrEmpty(uri.UserInfo)) return null;
            return uri.GetLeftPart(UriPartial.Authority) + "/";
        }

        /// <summary>
        /// Picks the top-counted key only when it clearly leads: its count is at least 3 and at
        /// least 2 ahead of the runner-up. Counts of 5 and 4 give null, while 5 and 3 return the
        /// first key.
        /// </summary>
        private static string PreferredOrigin(IEnumerable<KeyValuePair<string, long>> candidates) {
            var ranked = candidates.OrderByDescending(delegate(KeyValuePair<string, long> candidate) {
                return candidate.Value;
            }).Take(2).ToArray();
            if (ranked.Length == 0 || ranked[0].Value < 3) return null;
            if (ranked.Length > 1 && ranked[0].Value - ranked[1].Value < 2) return null;
            return ranked[0].Key;
        }

        /// <summary>
        /// First tries the origin recorded from search clicks for this exact normalized query.
        /// Otherwise, for one-word queries of four or more characters, it groups URLs visited at
        /// least 8 times by origin and keeps origins whose host contains the query. Their visits
        /// are summed and the same PreferredOrigin rule applied; for "news", origins with 12 and 9
        /// total visits give the 12-visit one.
        /// </summary>
        private string FindFrequentSite(string input) {
            string query = NormalizeSearch(input);
            if (query == null) return null;
            Dictionary<string, int> choices;
            if (searchChoices.TryGetValue(query, out choices)) {
                string preferred = PreferredOrigin(choices.Select(delegate(KeyValuePair<string, int> pair) {
                    return new KeyValuePair<string, long>(pair.Key, pair.Value);
                }));
                if (preferred != null) return preferred;
            }
            if (query.Length < 4 || query.Any(char.IsWhiteSpace)) return null;
            var frequentVisits = this.visits
                .Where(delegate(KeyValuePair<string, int> pair) {
                    return pair.Value >= 8;
                });
            var grouped = frequentVisits.GroupBy(delegate(KeyValuePair<string, int> pair) {
                    Uri candidate = ParseHttp(pair.Key);
                    // URLs that do not parse as HTTP group under a null key, which the next filter
                    // drops.
                    return candidate == null ? null : candidate.GetLeftPart(UriPartial.Authority) + "/";
                }, StringComparer.OrdinalIgnoreCase)
                .Where(delegate(IGrouping<string, KeyValuePair<string, int>> group) {
                    return group.Key != null
                        && new Uri(group.Key).IdnHost.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            return PreferredOrigin(grouped.Select(delegate(IGrouping<string, KeyValuePair<string, int>> group) {
                return new KeyValuePair<string, long>(group.Key,
                    group.Sum(delegate(KeyValuePair<string, int> pair) { return (long)pair.Value; }));
            }));
        }

        /// <summary>
        /// Records which site a user reaches from a search results page, keeping pendingSearch
        /// separately for each core. A user-initiated navigation that starts while
        /// TrustedSearchNavigation accepts the current page stores that page's query. The next
        /// successful completion turns it into a +1 count for the landing origin under the
        /// normalized query and saves the counts. A failed completion leaves the pending query
        /// waiting for a later success.
        /// </summary>
        private void TrackSearchClicks(CoreWebView2 core) {
            string pendingSearch = null;
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                string query;
                if (e.IsUserInitiated && TrustedSearchNavigation(core.Source) && SearchQuery(core.Source, out query))
                    pendingSearch = query;
            };
            core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                if (!e.IsSuccess || pendingSearch == null) return;
                string query = pendingSearch;
                pendingSearch = null;
                string origin = HttpsOrigin(core.Source), normalized = NormalizeSearch(query);
                // The pending query has already been consumed here, so a landing page without an
                // https origin, or a core that is no longer active, discards it.
                if (origin == null || normalized == null || !ReferenceEquals(core, ActiveCore)) return;
                RememberSearchChoice(normalized, origin, 1);
                SaveSearchChoices();
            };
        }

        /// <summary>
        /// Adds count to the origin's tally under the query, creating the inner dictionary with
        /// case-insensitive origin keys. The total saturates at int.MaxValue instead of wrapping.
        /// </summary>
        private void RememberSearchChoice(string query, string origin, int count) {
            Dictionary<string, int> choices;
            if (!searchChoices.TryGetValue(query, out choices)) {
                choices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                searchChoices.Add(query, choices);
            }
            int current;
            choices.TryGetValue(origin, out current);
            choices[origin] = (int)Math.Min(int.MaxValue, (long)current + count);
        }

        /// <summary>
        /// Reads lines of count, origin and query separated by tabs, the format SaveSearchChoices
        /// writes. A line is skipped if it has a field count other than 3 or a count that is not
        /// plain positive digits, or if HttpsOrigin or NormalizeSearch rejects its origin or query.
        /// Repeated entries add up.
        /// </summary>
        private void LoadSearchChoices() {
            foreach (string line in Lines(preferences.Get("SearchChoices", ""))) {
                string[] fields = line.Split('\t');
                int count;
                if (fields.Length != 3 || !int.TryParse(fields[0],
                        System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out count)
                        || count <= 0) continue;
                string origin = HttpsOrigin(fields[1]), query = NormalizeSearch(fields[2]);
                if (origin != null && query != null) RememberSearchChoice(query, origin, count);
            }
        }

        private void SaveSearchChoices() {
            // Flattens all query-origin counts and keeps the 500 largest, so the rarest pairs are
            // not written.
            var records = searchChoices.SelectMany(query => query.Value.Select(pair =>
                    new { query.Key, Origin = pair.Key, Count = pair.Value }))
                .OrderByDescending(record => record.Count).Take(500);
            SaveOption("SearchChoices", string.Join("\n", records.Select(record =>
                record.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + record.Origin + "\t" + record.Key)));
        }

        /// <summary>
        /// Throws InvalidOperationException unless each listed home-page preference holds its one
        /// expected value and exactly one additional wallpaper exists. The home page HTML must also
        /// embed a JPEG data URI, and the rendered shortcuts must contain one expected link but not
        /// the other. It only reads state.
        /// </summary>
        private void CheckHomeCustomizationRestart() {
            if (preferences.Enabled("HomeShowLogo", true) || preferences.Enabled("HomeShowName", true)
                    || !preferences.Enabled("HomeCompactShortcuts", false)
                    || preferences.Enabled("HomeWallpaperBlur", false)
                    || preferences.Get("HomeWallpaperDim", "") != "0"
                    || preferences.Get("HomeWallpaperFit", "") != "Ajustar"
                    || !preferences.Enabled("RotateHomeWallpapers", false)
                    || AdditionalWallpapers().Length != 1
                    || !preferences.Enabled("HomeSearchCustom", false)
                    || preferences.Get("HomeSearchX", "") != "24"
                    || preferences.Get("HomeSearchY", "") != "77"
                    || preferences.Get("HomeSearchWidth", "") != "52"
                    || preferences.Get("HomeColor", "") != "Verde"
                    || !HomePage.Contains("data:image/jpeg;base64,")
                    || !RenderHomeShortcuts().Contains("https://example.test/atalho")
                    || RenderHomeShortcuts().Contains("https://example.test/tela"))
                throw new InvalidOperationException("A personalização da tela inicial não persistiu.");
        }
        /// <summary>
        /// Rebinds the settings list to fresh rows built from HomeShortcuts, and does nothing while
        /// that list has not been created.
        /// </summary>
        private void RefreshHomeShortcutList() {
            if (homeShortcutList != null) homeShortcutList.ItemsSource = HomeShortcuts().Select(delegate(string line) {
                return new ShortcutRow(line);
            }).ToArray();
        }

        /// <summary>
        /// Stores the lines joined by newlines and, only if saving succeeded, refreshes the
        /// settings list and the home pages; returns false otherwise.
        /// </summary>
        private bool SaveHomeShortcuts(IEnumerable<string> lines) {
            if (!SaveOption("HomeShortcuts", string.Join("\n", lines))) return false;
            RefreshHomeShortcutList();
            RefreshHomePages();
            return true;
        }
}
