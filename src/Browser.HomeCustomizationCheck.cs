/*
 * Runs an end-to-end self-check of home page customization, throwing InvalidOperationException
 * with a Portuguese message at the first mismatch. It resets the home preferences, drives the
 * settings page controls directly, then opens a new tab and polls the WebView2 page by script
 * until the rendered DOM shows each change. Changes also flow the other way: the page's shortcut
 * editor and direct layout editor write back into preferences, which are read through
 * HomeShortcuts and preferences.Get. At the end it restores the shortcut list, search X, name flag
 * and shortcuts preference, closes the tab, and continues into CheckHomeWallpaperRotation.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal sealed partial class Browser : Window {
    async Task CheckHomeCustomization() {
        // Sets a known baseline: the first home color, wallpaper off, and the default shortcuts
        // joined by newlines.
        preferences.SetMany(new[] { new KeyValuePair<string, string>("HomeColor", HomeColors[0]), new KeyValuePair<string, string>("UseWallpaper", "False"), new KeyValuePair<string, string>("HomeShortcuts", string.Join("\n", DefaultShortcuts)) });
        // Raising Click opens the settings tab, so settingsTab.Content holds the page whose named
        // elements FindName looks up.
        settings.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var settingsPage = (FrameworkElement)settingsTab.Content;
        ((ListBox)settingsPage.FindName("Sections")).SelectedIndex = 2;
        var panel = settingsOptions.Children.OfType<Border>().Where(card => card.Visibility == Visibility.Visible).Select(card => (StackPanel)card.Child).Single();
        var quickLinks = (WrapPanel)settingsPage.FindName("SettingsQuickLinks");
        // The quick links must be visible and include the search-box entry, and the panel must
        // hold at least five Border cards.
        if (quickLinks.Visibility != Visibility.Visible || !quickLinks.Children.OfType<Button>().Any(button => AutomationProperties.GetName(button) == "Caixa de pesquisa") || panel.Children.OfType<Border>().Count() < 5) throw new InvalidOperationException("A tela inicial não apresentou cartões e atalhos de secção.");
        // Controls are found by automation name, so a renamed AutomationProperties.Name breaks the
        // lookup, and Single throws on zero or duplicate matches.
        var color = SettingControls(panel).OfType<ComboBox>().Single(combo => AutomationProperties.GetName(combo) == "Cor de fundo quando a imagem está desligada");
        color.SelectedItem = "Verde";
        // Setting SelectedItem without a click must already update the generated HomePage markup,
        // which is searched for the hex color text.
        if (!HomePage.Contains("#205c52")) throw new InvalidOperationException("A cor escolhida não foi aplicada.");
        // ToDictionary throws if two text boxes share an automation name.
        var fields = SettingControls(panel).OfType<TextBox>().ToDictionary(field => AutomationProperties.GetName(field));
        fields["Nome do atalho"].Text = "Teste & atalhos";
        fields["Endereço HTTP ou HTTPS"].Text = "https://example.test/atalho";
        var addShortcut = SettingControls(panel).OfType<Button>().First(button => AutomationProperties.GetName(button) == "Adicionar atalho");
        addShortcut.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (!RenderHomeShortcuts().Contains("Teste &amp; atalhos")) throw new InvalidOperationException("O atalho não foi guardado e codificado.");
        // The temporary image sits beside the test log and is deleted in finally, whether
        // ApplyHomeWallpaper returns false or throws.
        var testImage = Path.Combine(Path.GetDirectoryName(testLog), "teste-fundo.png");
        try {
            var encoder = new PngBitmapEncoder();
            // A 2x2 Bgra32 bitmap has a stride of 8 (2 pixels × 4 bytes), so its buffer needs 16
            // bytes (2 rows × 8).
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, new byte[] { 137, 40, 100, 255, 40, 60, 120, 255, 137, 40, 100, 255, 40, 60, 120, 255 }, 8)));
            using (var output = File.Create(testImage))
                encoder.Save(output);
            if (!await ApplyHomeWallpaper(testImage))
                throw new InvalidOperationException("Guardar imagem de fundo.");
        } finally {
            if (File.Exists(testImage))
                File.Delete(testImage);
        }
        var originalShortcutPreference = preferences.Get("shortcuts", "True");
        preferences.Set("shortcuts", "True");
        // The new tab becomes the selected item, which is captured so the code can switch back to
        // it later and close it.
        var core = await OpenTab(null, true, false);
        var homeTab = (TabItem)tabs.SelectedItem;
        // WaitForScriptValue compares the JSON text from the script, so strings carry their quotes
        // ("\"Nova aba\"") and booleans are true or false.
        await WaitForScriptValue(core, "document.title", "\"Nova aba\"");
        // Although a PNG was supplied, the body background is expected to be a JPEG data URL.
        await WaitForScriptValue(core, "getComputedStyle(document.body).backgroundImage.includes('data:image/jpeg;base64,')", "true");
        await WaitForScriptValue(core, "getComputedStyle(document.querySelector('form')).backgroundColor", "\"rgb(48, 48, 48)\"");
        await WaitForScriptValue(core, "getComputedStyle(document.querySelector('.links a')).backgroundColor", "\"rgb(48, 48, 48)\"");
        // The link text is checked in decoded form, confirming that &amp; in the markup renders as
        // &.
        await WaitForScriptValue(core, "Array.from(document.links).some(link => link.href === 'https://example.test/atalho' && link.textContent.includes('Teste & atalhos'))", "true");
        await core.ExecuteScriptAsync(@"(() => {
            const editor = document.querySelector('.shortcut-editor');
            editor.open = true;
            editor.querySelector('[name=nome]').value = 'Atalho da tela';
            editor.querySelector('[name=endereco]').value = 'https://example.test/tela';
        })()");
        await ClickHomeControl(core, ".shortcut-editor button");
        await WaitForScriptValue(core, "Array.from(document.links).some(link => link.href === 'https://example.test/tela')", "true");
        await ClickHomeControl(core, "[aria-label='Remover Atalho da tela']");
        await WaitForScriptValue(core, "Array.from(document.links).some(link => link.href === 'https://example.test/tela')", "false");
        var removedShortcuts = HomeShortcuts();
        if (removedShortcuts.Any(line => line.EndsWith("https://example.test/tela", StringComparison.Ordinal)))
            throw new InvalidOperationException("O atalho removido ainda consta nas preferências.");
        var shortcutWidth = await core.ExecuteScriptAsync("document.querySelector('.shortcut').offsetWidth");
        var originalShortcutOrder = HomeShortcuts();
        try {
            // Only the first shortcut is kept for a moment; finally restores the full list even if
            // a wait fails.
            SaveHomeShortcuts(originalShortcutOrder.Take(1));
            await WaitForScriptValue(core, "document.querySelectorAll('.shortcut').length", "1");
            await WaitForScriptValue(core, "document.querySelector('.shortcut').offsetWidth", shortcutWidth);
        } finally { SaveHomeShortcuts(originalShortcutOrder); }
        // Keys are the checkbox Content cast to string, so non-string content would throw here.
        var checkboxes = SettingControls(panel).OfType<CheckBox>().ToDictionary(toggle => (string)toggle.Content);
        foreach (var name in new[] { "Mostrar logótipo do Horizonte", "Mostrar nome do Horizonte", "Usar atalhos compactos", "Desfocar imagem de fundo" }) {
            var toggle = checkboxes[name];
            toggle.IsChecked = !(toggle.IsChecked ?? false);
            toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        var sliders = SettingControls(panel).OfType<Slider>().ToDictionary(item => AutomationProperties.GetName(item));
        Action<string> clickButton = caption => ClickSettingButton(panel, caption);
        sliders["Camada cinzenta sobre a imagem (0% desliga)"].Value = 0;
        clickButton("Aplicar camada do fundo");
        // The settings tab is shown and laid out so the Thumb and its Canvas have actual sizes for
        // the drag.
        tabs.SelectedItem = settingsTab;
        UpdateLayout();
        var searchHandle = SettingControls(panel).OfType<Thumb>().Single();
        var searchCanvas = (Canvas)searchHandle.Parent;
        sliders["Largura da caixa de pesquisa"].Value = 52;
        UpdateLayout();
        // The drag moves by fractions of the free travel. For example, a 400-wide canvas with a
        // 40-wide handle moves (400 - 40) × -0.26 = -93.6 px horizontally.
        searchHandle.RaiseEvent(new DragDeltaEventArgs((searchCanvas.ActualWidth - searchHandle.Width) * -0.26, (searchCanvas.ActualHeight - searchHandle.Height) * 0.27) { RoutedEvent = Thumb.DragDeltaEvent });
        clickButton("Guardar posição da pesquisa");
        tabs.SelectedItem = homeTab;
        // Passes when the zone is fixed, the form is narrower than 53% of the zone (the width
        // slider is 52), and the form's points at 24% and 77% meet the zone's within 2 px.
        await WaitForScriptValue(core, "(() => { const zone=document.querySelector('.home-search-zone'); const form=zone.querySelector('form'); return getComputedStyle(zone).position==='fixed' && form.getBoundingClientRect().width < zone.getBoundingClientRect().width * .53 && HomeSearchPosition(); function HomeSearchPosition() { const z=zone.getBoundingClientRect(), r=form.getBoundingClientRect(); return Math.abs(r.x+0.24*r.width-z.x-0.24*z.width)<2 && Math.abs(r.y+0.77*r.height-z.y-0.77*z.height)<2; } })()", "true");
        // Hiding and then re-showing the search box each need IsChecked plus a raised Click.
        checkboxes["Mostrar caixa de pesquisa na nova aba"].IsChecked = false;
        checkboxes["Mostrar caixa de pesquisa na nova aba"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitForScriptValue(core, "!document.querySelector('.home-search')", "true");
        checkboxes["Mostrar caixa de pesquisa na nova aba"].IsChecked = true;
        checkboxes["Mostrar caixa de pesquisa na nova aba"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // "Ajustar" is expected to produce background-size contain in the check that follows.
        SettingControls(panel).OfType<ComboBox>().Single(combo => AutomationProperties.GetName(combo) == "Enquadramento da imagem").SelectedItem = "Ajustar";
        await WaitForScriptValue(core, "!document.querySelector('.mark,h1') && getComputedStyle(document.body,'::before').filter === 'blur(8px)' && getComputedStyle(document.body).backgroundSize === 'contain' && !getComputedStyle(document.body).backgroundImage.includes('linear-gradient') && document.querySelector('.links--shortcuts').classList.contains('compact')", "true");
        checkboxes["Desfocar imagem de fundo"].IsChecked = false;
        checkboxes["Desfocar imagem de fundo"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitForScriptValue(core, "getComputedStyle(document.body,'::before').filter === 'none'", "true");
        // Setting the preference directly needs RefreshHomePages to re-render the open page.
        preferences.Set("HomeShowName", "True");
        RefreshHomePages();
        await WaitForScriptValue(core, "!!document.querySelector('.brand h1')", "true");
        // Outside editing mode, the toolbar button must be visible, the page must have no
        // #edit-home, and neither zone may carry tabindex.
        if (customizeHomeButton.Visibility != Visibility.Visible)
            throw new InvalidOperationException("O botão de personalização não apareceu na barra da Nova aba.");
        await WaitForScriptValue(core, "!document.querySelector('#edit-home')", "true");
        await WaitForScriptValue(core, "Array.from(document.querySelectorAll('.home-search-zone,.brand-zone')).every(zone => !zone.hasAttribute('tabindex'))", "true");
        // In editing mode, both zones become focusable with tabIndex 0 and the focused element has
        // no outline.
        customizeHomeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitForScriptValue(core, "document.body.classList.contains('editing-home') && ['.home-search-zone','.brand-zone'].every(selector => document.querySelector(selector).tabIndex === 0) && getComputedStyle(document.activeElement).outlineStyle === 'none'", "true");
        await core.ExecuteScriptAsync("document.querySelector('.home-search-zone').dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowRight',bubbles:true})); document.querySelector('.shortcut').dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowRight',bubbles:true})); document.querySelector('.brand-zone').dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowDown',bubbles:true}));");
        // The returned text is kept unparsed so it can be compared character for character with
        // the stored HomeSearchX.
        var savedX = await core.ExecuteScriptAsync("parseInt(document.querySelector('#save-home [name=x]').value,10)");
        await ClickHomeControl(core, "#save-home button[type=submit]");
        await WaitForScriptValue(core, "!document.body.classList.contains('editing-home') && !!document.querySelector('.home-search')", "true");
        if (int.Parse(savedX) <= 24 || preferences.Get("HomeSearchX", "") != savedX || HomeShortcuts().First() == originalShortcutOrder.First())
            throw new InvalidOperationException("O editor direto da Nova aba não guardou a posição ou a ordem dos atalhos.");
        // After saving, the brand zone is fixed and tabindex is removed again. The preferences
        // must record a custom brand and a non-empty HomeBrandY.
        await WaitForScriptValue(core, "getComputedStyle(document.querySelector('.brand-zone')).position === 'fixed' && !document.querySelector('.brand-zone').hasAttribute('tabindex') && !document.querySelector('.home-search-zone').hasAttribute('tabindex')", "true");
        if (!preferences.Enabled("HomeBrandCustom", false) || preferences.Get("HomeBrandY", "").Length == 0)
            throw new InvalidOperationException("A posição do logótipo e nome não foi guardada.");
        // Restores the name flag, search X, shortcut order and shortcuts preference, and closes
        // the home tab before the wallpaper rotation check runs.
        preferences.Set("HomeShowName", "False");
        preferences.Set("HomeSearchX", "24");
        SaveHomeShortcuts(originalShortcutOrder);
        CloseTabItem(homeTab);
        preferences.Set("shortcuts", originalShortcutPreference);
        await CheckHomeWallpaperRotation();
    }
}
