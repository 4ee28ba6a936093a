/*
 * Holds a nested editor that keeps a favorites list box, its empty-state text, the URL, name and
 * folder fields and three action buttons in step with the owner's stored favorites. It also holds
 * a session-restart check and a matcher that finds a button by its automation name. Add and update
 * go through the edit delegate, which matches EditFavorite. Every change goes through the save
 * delegate, which matches SaveFavorites: it is given the new list and the URL to select
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;

internal sealed partial class Browser : System.Windows.Window
{
    /// <summary>
    /// The methods use every field without null checks, so all fields must be assigned before any
    /// handler runs.
    /// </summary>
    private sealed class FavoritesEditor
    {
        public ListBox list;
        public TextBlock empty;
        public Action refreshEmpty;
        public TextBox urlField;
        public TextBox name;
        public TextBox folder;
        public Action<IEnumerable<FavoriteEntry>, string> save;
        public Action<bool> edit;
        public Button editFavorite;
        public Button openFavorite;
        public Button removeFavorite;
        public Action refreshFavoriteActions;
        public Browser owner;

        public void RefreshEmpty()
        {
            // The list and the placeholder text are always shown opposite each other, so exactly
            // one of them is visible.
            list.Visibility = list.HasItems ? Visibility.Visible : Visibility.Collapsed;
            empty.Visibility = list.HasItems ? Visibility.Collapsed : Visibility.Visible;
        }

        public void ShowFavorite(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item that is not a FavoriteEntry, leaves the fields
            // holding their last values.
            if (!(list.SelectedItem is FavoriteEntry entry)) return;
            urlField.Text = entry.Url;
            name.Text = entry.Name;
            folder.Text = entry.Folder ?? "";
        }

        public void SaveFavorites(IEnumerable<FavoriteEntry> items,
            string select)
        {
            // If the owner fails to save, the method returns at once and the list keeps showing
            // the old items.
            if (!owner.SaveFavorites(items)) return;

            // The list is reloaded from what ReadFavorites returns after the save, not from items,
            // so it shows the stored state.
            var entries = owner.ReadFavorites();
            list.ItemsSource = entries;
            // With no entry whose URL equals select, SelectedItem becomes null.
            list.SelectedItem = entries.FirstOrDefault(entry => entry.Url == select);
            refreshEmpty();
        }

        public void EditFavorite(bool replacing)
        {
            var previous = list.SelectedItem as FavoriteEntry;
            // Updating needs a selected entry; adding does not.
            if (replacing && previous == null)
            {
                owner.Feedback("Seleciona um favorito para editar.");
                return;
            }
            // The URL that TryWebUrl returns, not the raw text, is what gets stored and compared
            // below.
            if (!TryWebUrl(urlField.Text.Trim(), out var url))
            {
                owner.Feedback("Indica um endereço HTTP ou HTTPS válido.");
                return;
            }

            var items = owner.ReadFavorites();
            var index = items.FindIndex(item => item.Url == (replacing ? previous.Url : url));
            // This rejects the change when some other position already holds the new URL. For
            // example, changing the entry at index 1 to the URL of the entry at index 0 is
            // refused.
            if (items.Any(item => item.Url == url && items.IndexOf(item) != index))
            {
                owner.Feedback("Esse endereço já está nos favoritos.");
                return;
            }

            var entry = new FavoriteEntry
            {
                Url = url,
                Name = name.Text.Trim(),
                Folder = folder.Text.Trim()
            };
            if (entry.Name.Length == 0) entry.Name = new Uri(url).Host;
            if (index >= 0) items[index] = entry;
            else items.Add(entry);
            // Passing url makes the new or edited entry the selected one after the reload.
            save(items, url);
        }

        public void AddFavorite()
        {
            edit(false);
        }

        public void UpdateFavorite()
        {
            edit(true);
        }

        public async void OpenSelectedFavorite()
        {
            // The entry opens through owner.OpenTab; because the method is async void, its caller
            // cannot await the call or catch its errors.
            if (list.SelectedItem is FavoriteEntry entry)
                await owner.OpenTab(entry.Url, true, false);
            else
                owner.Feedback("Seleciona um favorito.");
        }

        public void RemoveFavorite()
        {
            if (!(list.SelectedItem is FavoriteEntry entry))
            {
                owner.Feedback("Seleciona um favorito.");
                return;
            }

            // No is the default button, and any result other than Yes cancels the removal.
            if (MessageBox.Show(owner,
                $"Eliminar o favorito «{entry.Name}»?", "Remover favorito",
                MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // The filter is by URL, so every stored entry with that URL is dropped, and null
            // select leaves nothing selected.
            save(owner.ReadFavorites().Where(item => item.Url != entry.Url), null);
        }

        public void RefreshFavoriteActions()
        {
            // Edit, open and remove are shown only while an entry is selected.
            editFavorite.Visibility = openFavorite.Visibility = removeFavorite.Visibility =
                list.SelectedItem == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SelectFavorite(object sender, SelectionChangedEventArgs e)
        {
            refreshFavoriteActions();
        }

        public void ImportFavorites()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Favoritos HTML|*.html;*.htm"
            };
            // ShowDialog returns false or null when the user cancels, and only true goes on.
            if (dialog.ShowDialog(owner) != true) return;

            try
            {
                var imported = ReadBookmarkFile(dialog.FileName);
                // An empty import result leaves the stored favorites untouched.
                if (imported.Count == 0)
                {
                    owner.Feedback("O ficheiro não contém favoritos HTTP ou HTTPS.");
                    return;
                }
                // Imported entries go after the existing ones, and the first imported entry is
                // selected.
                save(owner.ReadFavorites().Concat(imported), imported[0].Url);
            }
            catch (IOException)
            {
                owner.Feedback("Não foi possível ler o ficheiro de favoritos.");
            }
            catch (UnauthorizedAccessException)
            {
                owner.Feedback("Sem acesso ao ficheiro de favoritos.");
            }
        }
    }

    /// <summary>
    /// Checks the state restored after a restart, one item after another, by throwing
    /// InvalidOperationException at the first mismatch. Success writes an OK line to testLog and
    /// closes the window. Any exception writes its text to testLog instead and shuts the
    /// application down with exit code 1.
    /// </summary>
    private async Task CheckSessionRestart()
    {
        try
        {
            await OpenStartupPagesAsync();
            // The expected state is exactly two tabs with the first selected, a stored zoom of
            // 110, and every web view at 1.1 to within 0.001.
            if (tabs.Items.Count != 2 || tabs.SelectedIndex != 0 || ReadZoom() != 110
                || WebTabs().Any(view => Math.Abs(view.ZoomFactor - 1.1) > 0.001))
                throw new InvalidOperationException("A sessão ou o zoom padrão não foi restaurado.");
            if (!pinnedTabs.Contains((TabItem)tabs.Items[0]) || pinnedTabs.Count != 1
                || !KeepSiteActive("https://sub.exemplo.pt/", Lines(preferences.Get("NeverSuspendHosts", ""))))
                throw new InvalidOperationException("A aba fixada ou a exceção de suspensão não foi restaurada.");
            if (TranslationLanguage() != "es" || !tabGroups.TryGetValue((TabItem)tabs.Items[0], out var group)
                || group.Name != "Trabalho" || group.Color != 2 || !group.Collapsed)
                throw new InvalidOperationException("O grupo de abas ou o idioma de tradução não foi restaurado.");

            // A Click event is raised on the settings button before its controls and preferences
            // are checked.
            settings.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (!preferences.Enabled("ConfirmClose", false) || preferences.Enabled("shortcuts", true)
                || HomePage.Contains("data-widget='shortcuts'"))
                throw new InvalidOperationException("As opções da nova aba e de fecho não persistiram.");
            if (settingsDefaultZoom.SelectedItem == null || (int)settingsDefaultZoom.SelectedItem != 110
                || settingsSearch.SelectedItem as string != "DuckDuckGo")
                throw new InvalidOperationException("A aba não mostra as preferências guardadas.");

            var permissions = await Profile().GetNonDefaultPermissionSettingsAsync();
            if (!permissions.Any(entry => entry.PermissionOrigin.Contains("example.test")
                && entry.PermissionState == CoreWebView2PermissionState.Deny))
                throw new InvalidOperationException("A permissão por site não persistiu.");
            if (downloadsButton.Visibility != Visibility.Collapsed || addressActionOrder.IndexOf(downloadsButton) != 2
                || !historyVisits.Any(visit => visit.Url == "https://historico-teste.example/relatorio"))
                throw new InvalidOperationException("A barra ou o histórico não foram conservados.");
            if (!preferences.Enabled("ShowFavoritesBar", false) || ReadFavorites().Single().Name != "Página & notícias")
                throw new InvalidOperationException("A barra ou o nome do favorito não foi restaurado.");

            // These helpers run in this order, and an exception from any of them lands in the same
            // catch.
            CheckProtectionRestart();
            CheckHomeCustomizationRestart();
            CheckHomeWidgetsRestart();
            if (Workspaces(WorkspaceStore()).Single().Name != "Estudo")
                throw new InvalidOperationException("O espaço de trabalho não persistiu.");
            if (ReadClosedWindow() == null)
                throw new InvalidOperationException("A última janela fechada não foi conservada.");
            if (!preferences.Enabled("GamingMode", false))
                throw new InvalidOperationException("O modo Gaming não persistiu.");
            CheckFrequentSitesRestart();
            CheckUpdateFixtureRestart();

            File.WriteAllText(testLog, "OK — sessão, abas fixadas, exceções de suspensão, zoom, motor, permissões, proteção e personalização restaurados");
            Close();
        }
        catch (Exception e)
        {
            // e.ToString() records the type, message and stack trace.
            File.WriteAllText(testLog, e.ToString());
            Application.Current.Shutdown(1);
        }
    }

    /// <summary>
    /// Matches a button whose automation name is exactly the shortcut text, using C#'s ordinal,
    /// case-sensitive string equality.
    /// </summary>
    private sealed class ShortcutMatch
    {
        public string shortcut;

        public bool Matches(Button button) => AutomationProperties.GetName(button) == shortcut;
    }
}
