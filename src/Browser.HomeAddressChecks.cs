/*
 * Holds self-checks that drive the browser's own UI and pages as a user would, and throw
 * InvalidOperationException with a Portuguese message at the first unexpected state. The wallpaper
 * check switches on bundled home-page wallpapers from the settings page. It then checks that two
 * new tabs get different JPEG backgrounds that survive a refresh. The address check covers typed
 * suggestions, keyboard handling in the popup, inline completion from visit counts, hiding a
 * suggestion, and navigating to a local fixture address. Each check restores what it changed, such
 * as preferences, visits and opened tabs, before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

/// <summary>Small WPF browser that hosts Chromium through Microsoft's WebView2 runtime.</summary>
sealed partial class Browser : Window
{
    async Task CheckHomeWallpaperRotation()
    {
        // A 1×1 image is built from one BGRA pixel and encoded as JPEG, then stored as an extra
        // wallpaper. That gives rotation a second image to alternate with.
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 12, 144, 192, 255 }, 4)));
        using (var stream = new MemoryStream())
        {
            encoder.Save(stream);
            SaveAdditionalWallpaper("fundo-rotativo.png", stream.ToArray());
        }
        // Both older preferences are switched off first, so the later check proves the button
        // alone enables them.
        preferences.SetMany(new[] { new KeyValuePair<string, string>("UseWallpaper", "False"), new KeyValuePair<string, string>("RotateHomeWallpapers", "False") });
        OpenSettings();
        var settingsPage = (FrameworkElement)settingsTab.Content;
        var sections = (ListBox)settingsPage.FindName("Sections");
        // Index 2 selects the third settings section; its card's child panel holds the controls
        // searched next.
        sections.SelectedIndex = 2;
        IEnumerable<FrameworkElement> controls = SettingControls((Panel)((SettingsSection)((ListBoxItem)sections.SelectedItem).Tag).Card.Child);
        // The button is found by its automation name and clicked by raising ClickEvent directly.
        // Single throws if no button or more than one carries that name.
        controls.OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Ativar paisagens do Horizonte").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (!UseIncludedWallpapers() || !WallpaperEnabled() || !preferences.Enabled("RotateHomeWallpapers", false)) throw new InvalidOperationException("As paisagens não ficaram ativas com as preferências antigas desligadas.");
        // OpenTab is called with true and false for its last two arguments. The selected tab is
        // read right after each call to capture that tab's TabItem for closing later.
        CoreWebView2 first = await OpenTab(null, true, false);
        TabItem firstTab = (TabItem)tabs.SelectedItem;
        CoreWebView2 second = await OpenTab(null, true, false);
        TabItem secondTab = (TabItem)tabs.SelectedItem;
        string background = "getComputedStyle(document.body).backgroundImage";
        await WaitForScriptValue(first, "document.title", "\"Nova aba\"");
        await WaitForScriptValue(second, "document.title", "\"Nova aba\"");
        string firstImage = await first.ExecuteScriptAsync(background);
        string secondImage = await second.ExecuteScriptAsync(background);
        // Both backgrounds must be inline JPEG data URIs and must differ from each other. Equal
        // strings mean the two tabs did not rotate.
        if (!firstImage.Contains("data:image/jpeg;base64,") || !secondImage.Contains("data:image/jpeg;base64,") || firstImage == secondImage) throw new InvalidOperationException("As novas abas não alternaram as imagens de fundo.");
        UpdateLayout();
        // UpdateLayout forces a layout pass first, so ActualHeight reflects the current state. An
        // empty status bar must be collapsed and take zero height.
        if (status.Visibility != Visibility.Collapsed || status.ActualHeight != 0) throw new InvalidOperationException("A barra de estado vazia ocupou espaço na Nova aba.");
        RefreshHomePages();
        // After RefreshHomePages each tab must settle back to the exact image it had, not pick a
        // new one.
        await WaitForScriptValue(first, background, firstImage);
        await WaitForScriptValue(second, background, secondImage);
        CloseTabItem(secondTab);
        CloseTabItem(firstTab);
        // Returning to personal images is the final restore step; a false result is treated as
        // failure.
        if (!SelectWallpaperSource(false)) throw new InvalidOperationException("Não foi possível voltar às imagens pessoais.");
    }

    async Task CheckAddressSuggestions()
    {
        // With no active WebView there is nothing to check, so the method returns without error.
        if (ActiveCore == null) return;
        address.Focus(); address.Text = "teste de pesquisa";
        if (!addressPopup.IsOpen || !address.IsKeyboardFocused || addressResults.Items.Count < 1) throw new InvalidOperationException("As sugestões não abriram durante a escrita.");
        AddressResult suggestion = (AddressResult)addressResults.Items[0];
        // The search destination must carry the typed words URL-encoded, with spaces as %20.
        if (!suggestion.Label.Contains("teste de pesquisa") || !suggestion.Destination.Contains("teste%20de%20pesquisa")) throw new InvalidOperationException("A sugestão de pesquisa está incorreta.");
        // A toolbar refresh while the box is being edited must leave the typed text in place.
        RefreshToolbar(true);
        if (address.Text != "teste de pesquisa") throw new InvalidOperationException("Uma atualização da página apagou a pesquisa em edição.");
        // Keys are raised as PreviewKeyDown on the box itself. Down must select the first result
        // while focus stays in the text box.
        address.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(address), Environment.TickCount, Key.Down) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        if (addressResults.SelectedIndex != 0 || !address.IsKeyboardFocused) throw new InvalidOperationException("A lista não respondeu à seta para baixo.");
        address.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(address), Environment.TickCount, Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        if (addressPopup.IsOpen) throw new InvalidOperationException("Escape não fechou as sugestões.");
        preferences.Set("Suggestions", "True");
        const string typed = "historico-compl", frequent = "https://historico-completo.example/";
        // Setting a visit count of 4 makes the address a frequent site. With the caret at the end
        // of "historico-compl", completion should suggest it inline and select the rest of the
        // host, "eto.example".
        visits[frequent] = 4; address.Text = typed; address.CaretIndex = typed.Length; CompleteAddress();
        if (inlineAddress != frequent || address.SelectedText != "eto.example") throw new InvalidOperationException("O endereço habitual não foi completado.");
        ForgetAddressSuggestion(frequent); CompleteAddress();
        // Forgetting the suggestion must stop inline completion while leaving its visit count in
        // place.
        if (inlineAddress != null || !visits.ContainsKey(frequent)) throw new InvalidOperationException("A sugestão ocultada reapareceu ou a visita foi apagada.");
        // The fake visit, the preference and the box text are reset, so later checks start clean.
        visits.Remove(frequent); preferences.Set("Suggestions", "False"); address.Clear();
        // The fixture is disposed by the using block once the navigation check ends.
        using (var fixture = new ProtectionFixture())
        {
            CoreWebView2 core = await OpenTab(null, true, false);
            TabItem tab = (TabItem)tabs.SelectedItem;
            await WaitForScriptValue(core, "document.title", "\"Nova aba\"");
            address.Focus(); address.Text = fixture.Address("localhost");
            // A typed address that is valid must appear first in the list, labelled with "Abrir ".
            if (!addressPopup.IsOpen || !((AddressResult)addressResults.Items[0]).Label.StartsWith("Abrir ")) throw new InvalidOperationException("Um endereço válido não apareceu na lista.");
            address.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(address), Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            // Enter should navigate the new tab. The check then waits until the fixture page's
            // script sets window.normal to 1.
            await WaitForScriptValue(core, "window.normal === 1", "true");
            if (core.Source != fixture.Address("localhost")) throw new InvalidOperationException("O endereço selecionado não carregou.");
            CloseTabItem(tab);
        }
        // RefreshToolbar(false) runs last, after the remaining glyph and frequent-site checks.
        CheckAddressGlyphs(); await CheckFrequentSiteSuggestion(); RefreshToolbar(false);
    }
}
