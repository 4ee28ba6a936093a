/*
 * Runs a self-check of the home page widgets that drives both the WPF settings page and a WebView2
 * tab, and throws InvalidOperationException at the first mismatch. CheckHomeWidgets first toggles
 * and reorders widgets through the settings controls, then opens a tab and scripts the page:
 * adding, dragging, removing and restyling widgets, working offline, and answering forecast
 * requests with a canned reply. WaitForScriptValue polls a page expression until it matches, and
 * ClickHomeControl clicks one exact element. Every await resumes on the UI thread, because tabs,
 * settings controls and the preference store are touched between awaits.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using System.IO.Compression;

using Microsoft.Web.WebView2.Core;


internal sealed partial class Browser : Window {
    /// <summary>
    /// Ends in the finally block by closing the test tab and restoring the saved shortcuts
    /// preference, so the preference is put back even when a check throws inside the try.
    /// </summary>
    async System.Threading.Tasks.Task CheckHomeWidgets() {
        // The shortcuts widget is forced on because later checks expect it in the widget order and
        // wait for its links.
        string shortcutsWereEnabled = preferences.Get("shortcuts", "True");
        preferences.Set("shortcuts", "True");
        // Records whether a settings tab already existed, so that the tab is closed at the end
        // only if this check opened it.
        bool settingsWereOpen = settingsTab != null;
        OpenSettings();
        var settingsPage = (FrameworkElement)settingsTab.Content;
        var sections = (ListBox)settingsPage.FindName("Sections");
        sections.SelectedIndex = 2;
        // Gathers the controls on the card of the third settings section (index 2); the toggle,
        // list and button below are all looked up in this array.
        FrameworkElement[] controls = SettingControls((Panel)((SettingsSection)((ListBoxItem)sections.SelectedItem).Tag).Card.Child).ToArray();
        // Single throws unless exactly one checkbox carries this label, so a renamed or duplicated
        // toggle fails here.
        var clockToggle = controls.OfType<CheckBox>().Single(toggle => (string)toggle.Content == "Mostrar widget de Relógio");
        clockToggle.IsChecked = true;
        // Setting IsChecked does not raise Click, so the Click event is raised by hand to run the
        // same handlers as a real click.
        clockToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var widgetOrder = controls.OfType<ListBox>().Single(list => AutomationProperties.GetName(list) == "Ordem dos widgets da Nova aba");
        // The check below expects clock before shortcuts, so the newly added widget is taken to
        // sit at index 1, and the move-up button lifts it to the top.
        widgetOrder.SelectedIndex = 1;
        controls.OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Subir widget").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if(!HomeWidgetOrder().SequenceEqual(new[] { "clock", "shortcuts" }))
            throw new InvalidOperationException("As Configurações não adicionaram ou moveram o widget.");
        clockToggle.IsChecked = false;
        clockToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if(!HomeWidgetOrder().SequenceEqual(new[] { "shortcuts" }))
            throw new InvalidOperationException("As Configurações não removeram o widget.");
        if(!settingsWereOpen) CloseTabItem(settingsTab);

        // Opens a new tab, and the selected tab is kept so that the finally block can close it.
        var core = await OpenTab(null, true, false).ConfigureAwait(true);
        var tab = (TabItem)tabs.SelectedItem;
        try {
            // Puts the tab offline through the DevTools protocol, so the widgets below must render
            // and save without network access.
            await core.CallDevToolsProtocolMethodAsync("Network.emulateNetworkConditions", "{\"offline\":true,\"latency\":0,\"downloadThroughput\":0,\"uploadThroughput\":0}").ConfigureAwait(true);
            await WaitForScriptValue(core, "!!document.querySelector('[data-widget=shortcuts] a')", "true").ConfigureAwait(true);
            customizeHomeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await WaitForScriptValue(core, "!document.getElementById('home-widgets').parentElement.hidden", "true").ConfigureAwait(true);
            await ClickHomeControl(core, "#home-widgets").ConfigureAwait(true);
            await WaitForScriptValue(core, "document.getElementById('widget-library').open", "true").ConfigureAwait(true);
            // Three clicks on the weather toggle leave it as one click would, and the button in
            // the tasks item is pressed twice.
            await core.ExecuteScriptAsync(@"document.querySelector('[data-toggle=clock]').click();
                document.querySelector('[data-toggle=tasks]').click();
                document.querySelector('[data-toggle=weather]').click();
                document.querySelector('[data-toggle=weather]').click();
                document.querySelector('[data-toggle=weather]').click();
                document.querySelector('[data-id=tasks] button').click();
                document.querySelector('[data-id=tasks] button').click();").ConfigureAwait(true);
            // One DataTransfer object is shared by dragstart and drop, so whatever the page stores
            // when the clock drag starts can be read on the drop onto tasks.
            await core.ExecuteScriptAsync(@"const transfer = new DataTransfer();
                document.querySelector('[data-id=clock]').dispatchEvent(new DragEvent('dragstart', {dataTransfer:transfer,bubbles:true}));
                document.querySelector('[data-id=tasks]').dispatchEvent(new DragEvent('drop', {dataTransfer:transfer,bubbles:true}));").ConfigureAwait(true);
            await WaitForScriptValue(core, "document.querySelector('#widget-order li').dataset.id", "\"clock\"").ConfigureAwait(true);
            await core.ExecuteScriptAsync("document.querySelector('[data-id=clock] button:last-child').click(); document.querySelector('[data-id=clock] button:last-child').click();").ConfigureAwait(true);
            await ClickHomeControl(core, "#widget-order-form button").ConfigureAwait(true);
            // ExecuteScriptAsync returns results as JSON, so the array is compared as its JSON
            // text and a string value keeps its quotes.
            await WaitForScriptValue(core, "Array.from(document.querySelectorAll('[data-widget]'), n=>n.dataset.widget)", "[\"tasks\",\"shortcuts\",\"clock\",\"weather\"]").ConfigureAwait(true);
            // Checks that the clock still renders while offline: the time must match two digits, a
            // colon and two digits, and the date must be longer than 4 characters.
            await WaitForScriptValue(core, "navigator.onLine === false && /^\\d{2}:\\d{2}$/.test(document.getElementById('widget-time').textContent) && document.getElementById('widget-date').textContent.length > 4", "true").ConfigureAwait(true);
            await core.ExecuteScriptAsync("document.querySelector('.widget-card [name=text]').value='Tarefa offline'").ConfigureAwait(true);
            await ClickHomeControl(core, ".widget-card[data-widget=tasks] form button").ConfigureAwait(true);
            await WaitForScriptValue(core, "document.querySelector('.widget-tasks').textContent.includes('Tarefa offline')", "true").ConfigureAwait(true);
            await ClickHomeControl(core, ".widget-task-toggle").ConfigureAwait(true);
            await WaitForScriptValue(core, "!!document.querySelector('.widget-task-done')", "true").ConfigureAwait(true);
            // Confirms on the host side that the task added in the page was stored: exactly one
            // task, marked done.
            if(HomeTasks().Count != 1 || !HomeTasks()[0].Done)
                throw new InvalidOperationException("A tarefa offline não foi guardada.");

            // Adds a link to the weather widget carrying a city name and coordinates; clicking it
            // should make the widget show that city.
            await core.ExecuteScriptAsync(@"const link = document.createElement('a');
                link.href='https://horizonte.invalid/widgets/weather?city=Lisboa&lat=38.72&lon=-9.14';
                link.id='widget-test-city'; link.textContent='Lisboa'; document.querySelector('[data-widget=weather]').append(link);").ConfigureAwait(true);
            await ClickHomeControl(core, "#widget-test-city").ConfigureAwait(true);
            await WaitForScriptValue(core, "document.querySelector('.widget-city')?.textContent === 'Lisboa'", "true").ConfigureAwait(true);

            await core.CallDevToolsProtocolMethodAsync("Network.emulateNetworkConditions", "{\"offline\":true,\"latency\":0,\"downloadThroughput\":0,\"uploadThroughput\":0}").ConfigureAwait(true);
            await core.ExecuteScriptAsync("document.getElementById('widget-forecast').click()").ConfigureAwait(true);
            // With the network off, asking for the forecast should show the unavailable message.
            await WaitForScriptValue(core, "document.getElementById('widget-current').textContent.includes('indisponível')", "true").ConfigureAwait(true);
            // Only document-kind requests to the forecast endpoint are intercepted, and the
            // handler below answers each of them with the same fixed JSON.
            core.AddWebResourceRequestedFilter("https://api.open-meteo.com/v1/forecast*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.Document);
            core.WebResourceRequested += (_, args) => { args.Response = core.Environment.CreateWebResourceResponse(Utf8Stream("{\"timezone\":\"Europe/Lisbon\",\"current\":{\"temperature_2m\":19,\"weather_code\":0,\"time\":\"2026-01-01T12:00\"},\"hourly\":{\"time\":[\"2026-01-01T12:00\",\"2026-01-01T13:00\"],\"temperature_2m\":[19,20],\"weather_code\":[0,2],\"precipitation_probability\":[0,40],\"precipitation\":[0,0.2],\"wind_speed_10m\":[7,10],\"relative_humidity_2m\":[45,50]},\"daily\":{\"time\":[\"2026-01-01\"],\"weather_code\":[0],\"temperature_2m_max\":[21],\"temperature_2m_min\":[12],\"precipitation_probability_max\":[40]}}"), 200, "OK", "Content-Type: application/json; charset=utf-8"); };
            // Back online with no throttling, since -1 turns throughput limits off.
            await core.CallDevToolsProtocolMethodAsync("Network.emulateNetworkConditions", "{\"offline\":false,\"latency\":0,\"downloadThroughput\":-1,\"uploadThroughput\":-1}").ConfigureAwait(true);
            await core.ExecuteScriptAsync("document.getElementById('widget-forecast').click()").ConfigureAwait(true);
            // The canned reply has a current temperature of 19 and weather code 0, so the widget
            // is expected to read 19 °C with a clear sky.
            await WaitForScriptValue(core, "document.getElementById('widget-current').textContent", "\"19 °C · Céu limpo\"").ConfigureAwait(true);

            customizeHomeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await WaitForScriptValue(core, "!document.getElementById('save-home').hidden", "true").ConfigureAwait(true);
            await ClickHomeControl(core, "#home-widgets").ConfigureAwait(true);
            await ClickHomeControl(core, "[data-toggle=weather]").ConfigureAwait(true);
            await WaitForScriptValue(core, "!document.querySelector('[data-id=weather]')", "true").ConfigureAwait(true);
            await ClickHomeControl(core, "#widget-order-form button").ConfigureAwait(true);
            await WaitForScriptValue(core, "!document.querySelector('[data-widget=weather]')", "true").ConfigureAwait(true);
            // Removing the weather widget must leave the chosen city saved in the preferences.
            if(preferences.Get("WidgetWeatherCity", "") != "Lisboa")
                throw new InvalidOperationException("O widget perdeu a cidade ao ser removido.");

            customizeHomeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await WaitForScriptValue(core, "!document.getElementById('save-home').hidden", "true").ConfigureAwait(true);
            await ClickHomeControl(core, "#home-widgets").ConfigureAwait(true);
            await WaitForScriptValue(core, "document.getElementById('widget-library').open", "true").ConfigureAwait(true);
            // Turns on the notes, calendar, gaming and stats widgets, and picks the analog clock
            // style in the form's select.
            await core.ExecuteScriptAsync("document.querySelector('[data-toggle=notes]').click(); document.querySelector('[data-toggle=calendar]').click(); document.querySelector('[data-toggle=gaming]').click(); document.querySelector('[data-toggle=stats]').click(); document.querySelector('#widget-order-form select').value='Analógico';").ConfigureAwait(true);
            await ClickHomeControl(core, "#widget-order-form button").ConfigureAwait(true);
            await WaitForScriptValue(core, "document.querySelector('[data-widget=clock]')?.dataset.clock === 'analog' && !!document.querySelector('.calendar-today') && document.querySelectorAll('[data-widget=gaming] a').length === 4", "true").ConfigureAwait(true);
            // Drops every non-digit before converting, so a count shown as 1.234 is read as 1234
            // and must be above zero.
            await WaitForScriptValue(core, "Number(document.querySelector('.stats-blocked')?.textContent.replace(/[^0-9]/g, '')) > 0", "true").ConfigureAwait(true);
            await core.ExecuteScriptAsync("document.querySelector('[data-widget=notes] textarea').value='Nota visual'").ConfigureAwait(true);
            await ClickHomeControl(core, "[data-widget=notes] form button").ConfigureAwait(true);
            // defaultValue changes only when the textarea is rebuilt with its stored text, so a
            // match shows that the note was saved and rendered again.
            await WaitForScriptValue(core, "document.querySelector('[data-widget=notes] textarea')?.defaultValue === 'Nota visual'", "true").ConfigureAwait(true);

            customizeHomeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await WaitForScriptValue(core, "!document.getElementById('save-home').hidden", "true").ConfigureAwait(true);
            // Arrow keys on the grips move the clock and the stats widgets, and the enlarge button
            // resizes the clock.
            await core.ExecuteScriptAsync(@"const grip=document.querySelector('[data-widget=clock] .widget-grip');
                grip.dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowRight',bubbles:true}));
                document.querySelector('[data-widget=stats] .widget-grip').dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowLeft',bubbles:true}));
                document.querySelector('[aria-label=""Aumentar widget Relógio""]').click();").ConfigureAwait(true);
            // A moved clock is positioned as fixed, and the hidden widgets field of the save form
            // must hold a value.
            await WaitForScriptValue(core, "getComputedStyle(document.querySelector('[data-widget=clock]')).position === 'fixed' && !!document.querySelector('#save-home [name=widgets]').value", "true").ConfigureAwait(true);
            await core.ExecuteScriptAsync("document.querySelector('[aria-label=\"Repor posição de Relógio\"]').click()").ConfigureAwait(true);
            await WaitForScriptValue(core, "!document.querySelector('[data-widget=clock]').classList.contains('widget-floating')", "true").ConfigureAwait(true);
            // Undo should restore the floating state that the reset just removed.
            await core.ExecuteScriptAsync("document.getElementById('widget-undo').click()").ConfigureAwait(true);
            await WaitForScriptValue(core, "document.querySelector('[data-widget=clock]').classList.contains('widget-floating')", "true").ConfigureAwait(true);
            await ClickHomeControl(core, "#save-home button[type=submit]").ConfigureAwait(true);
            // After saving, the stored positions must include the clock, both moved widgets must
            // still float, and the save form must be hidden again.
            await WaitForScriptValue(core, "document.getElementById('widget-library').dataset.positions.includes('clock,') && document.querySelector('[data-widget=clock]')?.classList.contains('widget-floating') && document.querySelector('[data-widget=stats]')?.classList.contains('widget-floating') && document.getElementById('save-home').hidden", "true").ConfigureAwait(true);

            string[] saved = HomeWidgetOrder();
            // Hides stats through the host instead of the page, then restores the saved order; the
            // final wait checks that stats comes back still floating, so its position outlives
            // being hidden.
            if(!SaveWidgetOrder(saved.Where(widget => widget != "stats").ToArray()))
                throw new InvalidOperationException("Não foi possível ocultar as estatísticas.");
            await WaitForScriptValue(core, "!document.querySelector('[data-widget=stats]')", "true").ConfigureAwait(true);
            if(!SaveWidgetOrder(saved))
                throw new InvalidOperationException("Não foi possível voltar a mostrar as estatísticas.");
            await WaitForScriptValue(core, "document.querySelector('[data-widget=stats]')?.classList.contains('widget-floating')", "true").ConfigureAwait(true);
        } finally {
            CloseTabItem(tab);
            preferences.Set("shortcuts", shortcutsWereEnabled);
        }
    }
    /// <summary>For isolated widget tests, wait until the live page has a known consistent value.</summary>
    static async System.Threading.Tasks.Task WaitForScriptValue(CoreWebView2 core, string expression, string expected) {
        // 80 attempts with 100 ms pauses between them give the page about eight seconds, plus
        // script time, to reach the value.
        for(int attempt = 0;attempt < 80;++attempt) {
            string value = await core.ExecuteScriptAsync(expression).ConfigureAwait(true);
            // Comparison is on the JSON text that ExecuteScriptAsync returns, so booleans are
            // passed as true and strings with their quotes.
            if(value == expected) return;
            await System.Threading.Tasks.Task.Delay(100).ConfigureAwait(true);
        }
        // The error message shows the expression along with the page-status text, or the whole
        // body text when there is no such element.
        throw new InvalidOperationException("Widgets: " + expression + " = " + await core.ExecuteScriptAsync("document.getElementById('page-status')?.textContent || document.body.textContent"));
    }
    /// <summary>The widget buttons may be covered by their full-size links, so tests must click the actual control they intend.</summary>
    static async System.Threading.Tasks.Task ClickHomeControl(CoreWebView2 core, string selector) {
        // The selector is passed through ScriptString rather than spliced in raw, because selectors
        // such as [data-toggle=weather] and ones with quotes would otherwise end up inside the
        // script source.
        await core.ExecuteScriptAsync($"document.querySelector({ScriptString(selector)}).click()").ConfigureAwait(true);
    }
}
