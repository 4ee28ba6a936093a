// Widgets and in-page editor of the Nova aba. The page reaches the browser only through its own
// links and forms on the home action host; this script never navigates.
(() => {
    'use strict';
    const names = { clock: 'Relógio', shortcuts: 'Atalhos', tasks: 'Tarefas', weather: 'Meteorologia', notes: 'Notas', calendar: 'Calendário', gaming: 'Gaming', stats: 'Estatísticas' };
    let editing = false;
    function byId(id) { return document.getElementById(id); }
    function field(form, name) { return form ? form.querySelector('[name=' + name + ']') : null; }
    function clamp(value, low, high) { return Math.max(low, Math.min(high, value)); }
    function pad(value) { return (value < 10 ? '0' : '') + value; }
    const saveForm = byId('save-home');

    // Clock: digital text, long date and the analogue hands, every second.
    function rotate(id, degrees) { const hand = byId(id); if (hand) hand.style.transform = 'rotate(' + degrees + 'deg)'; }
    function tick() {
        const now = new Date(), h = now.getHours(), m = now.getMinutes(), s = now.getSeconds();
        const time = byId('widget-time'), date = byId('widget-date');
        if (time) time.textContent = pad(h) + ':' + pad(m);
        if (date) date.textContent = now.toLocaleDateString('pt-PT', { weekday: 'long', day: 'numeric', month: 'long' });
        rotate('clock-hours', h % 12 * 30 + m / 2);
        rotate('clock-minutes', m * 6);
        rotate('clock-seconds', s * 6);
    }
    tick();
    setInterval(tick, 1000);

    // Calendar: the current month, Monday first.
    const calendar = byId('widget-calendar');
    if (calendar) {
        const today = new Date(), year = today.getFullYear(), month = today.getMonth();
        const title = byId('widget-month');
        if (title) title.textContent = today.toLocaleDateString('pt-PT', { month: 'long', year: 'numeric' });
        ['S', 'T', 'Q', 'Q', 'S', 'S', 'D'].forEach(initial => {
            const cell = document.createElement('b'); cell.textContent = initial; calendar.appendChild(cell);
        });
        const offset = (new Date(year, month, 1).getDay() + 6) % 7, days = new Date(year, month + 1, 0).getDate();
        for (let blank = 0; blank < offset; blank++) calendar.appendChild(document.createElement('span'));
        for (let day = 1; day <= days; day++) {
            const cell = document.createElement('span');
            cell.textContent = day;
            if (day === today.getDate()) cell.className = 'calendar-today';
            calendar.appendChild(cell);
        }
    }

    // Weather: current conditions from Open-Meteo for the saved city; city search lists links the
    // browser handles.
    const weather = document.querySelector('[data-widget=weather]');
    function label(code) {
        if (code === 0) return 'Céu limpo';
        if (code >= 1 && code <= 3) return 'Nuvens';
        if (code === 45 || code === 48) return 'Nevoeiro';
        if (code >= 51 && code <= 57) return 'Chuvisco';
        if (code >= 61 && code <= 67) return 'Chuva';
        if (code >= 71 && code <= 77) return 'Neve';
        if (code >= 80 && code <= 82) return 'Aguaceiros';
        if (code === 85 || code === 86) return 'Aguaceiros de neve';
        if (code >= 95 && code <= 99) return 'Trovoada';
        return 'Tempo variável';
    }
    function forecast() {
        const current = byId('widget-current');
        if (!weather || !current || !weather.dataset.lat || !weather.dataset.lon) return;
        fetch('https://api.open-meteo.com/v1/forecast?latitude=' + encodeURIComponent(weather.dataset.lat) + '&longitude=' + encodeURIComponent(weather.dataset.lon) + '&current=temperature_2m,weather_code&timezone=auto')
            .then(response => { if (!response.ok) throw new Error(response.status); return response.json(); })
            .then(data => { current.textContent = Math.round(data.current.temperature_2m) + ' °C · ' + label(data.current.weather_code); })
            .catch(() => { current.textContent = 'Previsão indisponível'; });
    }
    forecast();
    const forecastButton = byId('widget-forecast');
    if (forecastButton) forecastButton.addEventListener('click', forecast);
    const citySearch = byId('widget-city-search');
    if (citySearch) citySearch.addEventListener('submit', e => {
        e.preventDefault();
        const results = byId('widget-city-results'), consent = byId('widget-weather-consent'), query = byId('widget-city-query');
        if (!results) return;
        if (!consent || !consent.checked) { results.textContent = 'Marca a opção acima para procurar a cidade no Open-Meteo.'; return; }
        results.textContent = 'A procurar…';
        fetch('https://geocoding-api.open-meteo.com/v1/search?name=' + encodeURIComponent(query ? query.value.trim() : '') + '&count=5&language=pt&format=json')
            .then(response => { if (!response.ok) throw new Error(response.status); return response.json(); })
            .then(data => {
                results.textContent = '';
                (data.results || []).forEach(city => {
                    const link = document.createElement('a');
                    link.href = 'https://horizonte.invalid/widgets/weather?city=' + encodeURIComponent(city.name) + '&lat=' + encodeURIComponent(city.latitude) + '&lon=' + encodeURIComponent(city.longitude);
                    link.textContent = city.name + (city.admin1 ? ', ' + city.admin1 : '') + (city.country ? ' · ' + city.country : '');
                    results.appendChild(link);
                });
                if (!results.firstChild) results.textContent = 'Nenhuma cidade encontrada.';
            })
            .catch(() => { results.textContent = 'Pesquisa de cidades indisponível.'; });
    });

    // Shortcuts: "Editar" fills the shortcut editor; closing the editor clears it.
    const shortcutEditor = document.querySelector('.shortcut-editor');
    const shortcutForm = shortcutEditor ? shortcutEditor.querySelector('form') : null;
    document.addEventListener('click', e => {
        const edit = e.target.closest ? e.target.closest('.shortcut-edit') : null;
        const item = edit ? edit.closest('.shortcut') : null;
        if (!item || !shortcutForm) return;
        const nameText = item.querySelector('.shortcut-name'), link = item.querySelector('a');
        field(shortcutForm, 'nome').value = nameText ? nameText.textContent : '';
        field(shortcutForm, 'endereco').value = link ? link.href : '';
        field(shortcutForm, 'id').value = item.dataset.shortcut || '';
        shortcutEditor.open = true;
        field(shortcutForm, 'nome').focus();
    });
    if (shortcutEditor) shortcutEditor.addEventListener('toggle', () => {
        if (shortcutEditor.open || !shortcutForm) return;
        shortcutForm.reset();
        field(shortcutForm, 'id').value = '';
    });

    // Floating widgets: x and y in % of the window, z the width in vw.
    const positions = new Map(), undoStack = [];
    function cards() { return Array.prototype.slice.call(document.querySelectorAll('[data-widget]')); }
    function place(card, spot) {
        if (spot) {
            positions.set(card, spot);
            card.classList.add('widget-floating');
            card.style.left = spot.x + '%'; card.style.top = spot.y + '%'; card.style.width = spot.z + 'vw';
        } else {
            positions.delete(card);
            card.classList.remove('widget-floating');
            card.style.left = ''; card.style.top = ''; card.style.width = '';
        }
    }
    function spotOf(card) {
        const spot = positions.get(card);
        if (spot) return { x: spot.x, y: spot.y, z: spot.z };
        const rect = card.getBoundingClientRect();
        return {
            x: clamp(Math.round(rect.left / innerWidth * 100), 0, 100),
            y: clamp(Math.round(rect.top / innerHeight * 100), 0, 100),
            z: clamp(Math.round(rect.width / innerWidth * 100), 18, 96)
        };
    }
    function writeWidgets() {
        const target = field(saveForm, 'widgets');
        if (target) target.value = cards().map(card => {
            const spot = positions.get(card);
            return card.dataset.widget + ',' + (spot ? spot.x + ',' + spot.y + ',' + spot.z : 'grid');
        }).join(';');
    }
    function change(card, action) {
        const spot = positions.get(card);
        undoStack.push({ card: card, spot: spot ? { x: spot.x, y: spot.y, z: spot.z } : null });
        action();
        writeWidgets();
    }
    function moveCard(card, dx, dy) {
        change(card, () => { const spot = spotOf(card); spot.x = clamp(spot.x + dx, 0, 100); spot.y = clamp(spot.y + dy, 0, 100); place(card, spot); });
    }
    function tool(label, text) {
        const button = document.createElement('button');
        button.type = 'button'; button.setAttribute('aria-label', label); button.title = label; button.textContent = text;
        return button;
    }
    cards().forEach(card => {
        const name = names[card.dataset.widget] || card.dataset.widget;
        const tools = document.createElement('div'), grip = document.createElement('span');
        tools.className = 'widget-tools';
        grip.className = 'widget-grip'; grip.tabIndex = 0; grip.setAttribute('aria-label', 'Mover widget ' + name); grip.textContent = '✥';
        const grow = tool('Aumentar widget ' + name, '+'), reset = tool('Repor posição de ' + name, '↺');
        grow.addEventListener('click', () => {
            change(card, () => { const spot = spotOf(card); spot.z = Math.min(96, spot.z + 6); place(card, spot); });
        });
        reset.addEventListener('click', () => { change(card, () => { place(card, null); }); });
        tools.appendChild(grip); tools.appendChild(grow); tools.appendChild(reset);
        card.insertBefore(tools, card.firstChild);
    });
    const library = byId('widget-library');
    if (library) (library.dataset.positions || '').split(';').forEach(entry => {
        const parts = entry.split(','), card = parts.length === 4 ? document.querySelector('[data-widget=' + parts[0] + ']') : null;
        if (card) place(card, { x: Number(parts[1]), y: Number(parts[2]), z: Number(parts[3]) });
    });
    const undo = byId('widget-undo');
    if (undo) undo.addEventListener('click', () => {
        const last = undoStack.pop();
        if (!last) return;
        place(last.card, last.spot);
        writeWidgets();
    });

    // Editor: arrows move the search box, the brand, the shortcuts and the widgets.
    window.horizonteToggleHomeEditor = () => {
        editing = !editing;
        document.body.classList.toggle('editing-home', editing);
        if (saveForm) saveForm.hidden = !editing;
        Array.prototype.forEach.call(document.querySelectorAll('.home-search-zone,.brand-zone,.shortcut'), item => {
            if (editing) item.setAttribute('tabindex', '0'); else item.removeAttribute('tabindex');
        });
        if (document.activeElement && document.activeElement.blur) document.activeElement.blur();
    };
    function moveZone(zone, box, xName, yName, dx, dy) {
        const xField = field(saveForm, xName), yField = field(saveForm, yName);
        if (!box || !xField || !yField) return;
        const x = clamp(parseInt(xField.value || zone.dataset.x, 10) + dx, 0, 100);
        const y = clamp(parseInt(yField.value || zone.dataset.y, 10) + dy, 0, 100);
        xField.value = x; yField.value = y;
        zone.style.cssText = 'display:block;position:fixed;inset:12px;padding:0;z-index:2;pointer-events:none';
        box.style.position = 'absolute'; box.style.margin = '0'; box.style.pointerEvents = 'auto';
        box.style.left = x + '%'; box.style.top = y + '%'; box.style.transform = 'translate(-' + x + '%,-' + y + '%)';
    }
    function moveShortcut(item, forward) {
        const all = Array.prototype.slice.call(document.querySelectorAll('.shortcut')), other = all[all.indexOf(item) + (forward ? 1 : -1)];
        if (other) {
            if (forward) other.parentNode.insertBefore(item, other.nextSibling); else other.parentNode.insertBefore(item, other);
            item.focus();
        }
        const order = field(saveForm, 'ordem');
        if (order) order.value = Array.prototype.map.call(document.querySelectorAll('.shortcut'), entry => entry.dataset.shortcut).join(',');
    }
    document.addEventListener('keydown', e => {
        const steps = { ArrowLeft: [-2, 0], ArrowRight: [2, 0], ArrowUp: [0, -2], ArrowDown: [0, 2] }[e.key];
        const target = e.target;
        if (!editing || !steps || !target || !target.closest || target.closest('input,textarea,select')) return;
        let item;
        if ((item = target.closest('.widget-grip'))) moveCard(item.closest('[data-widget]'), steps[0], steps[1]);
        else if ((item = target.closest('.shortcut'))) moveShortcut(item, steps[0] + steps[1] > 0);
        else if ((item = target.closest('.home-search-zone'))) moveZone(item, item.querySelector('.home-search'), 'x', 'y', steps[0], steps[1]);
        else if ((item = target.closest('.brand-zone'))) moveZone(item, item.querySelector('.brand'), 'brandX', 'brandY', steps[0], steps[1]);
        else return;
        e.preventDefault();
    });

    // Widget library: show, hide and order the widgets, and choose the clock style.
    const list = byId('widget-order');
    let dragged = null;
    function entry(id) {
        const item = document.createElement('li'), text = document.createElement('span');
        item.dataset.id = id; item.draggable = true;
        text.textContent = names[id] || id;
        item.appendChild(text); item.appendChild(tool('Subir ' + (names[id] || id), 'Subir')); item.appendChild(tool('Descer ' + (names[id] || id), 'Descer'));
        return item;
    }
    function itemOf(id) { return list ? list.querySelector('li[data-id="' + id + '"]') : null; }
    const widgetsButton = byId('home-widgets');
    if (widgetsButton && library) widgetsButton.addEventListener('click', () => { library.open = !library.open; });
    if (list && library) {
        (library.dataset.order || '').split(',').forEach(id => { if (id && names[id] && !itemOf(id)) list.appendChild(entry(id)); });
        Array.prototype.forEach.call(document.querySelectorAll('[data-toggle]'), button => {
            button.addEventListener('click', () => {
                const id = button.dataset.toggle, item = itemOf(id);
                if (item) item.remove(); else list.appendChild(entry(id));
            });
        });
        list.addEventListener('click', e => {
            const button = e.target.closest('button'), item = button ? button.closest('li') : null;
            if (!item) return;
            if (button === item.querySelector('button')) { if (item.previousElementSibling) list.insertBefore(item, item.previousElementSibling); }
            else if (item.nextElementSibling) list.insertBefore(item.nextElementSibling, item);
        });
        list.addEventListener('dragstart', e => {
            const item = e.target.closest ? e.target.closest('li') : null;
            if (!item) return;
            dragged = item.dataset.id;
            if (e.dataTransfer) e.dataTransfer.setData('text/plain', dragged);
        });
        list.addEventListener('dragover', e => { e.preventDefault(); });
        list.addEventListener('drop', e => {
            e.preventDefault();
            const target = e.target.closest ? e.target.closest('li') : null;
            const source = itemOf((e.dataTransfer && e.dataTransfer.getData('text/plain')) || dragged);
            if (target && source && target !== source) list.insertBefore(source, target);
            dragged = null;
        });
    }
    const orderForm = byId('widget-order-form');
    if (orderForm) {
        const clock = field(orderForm, 'clock');
        if (clock && clock.dataset.value) clock.value = clock.dataset.value;
        orderForm.addEventListener('submit', () => {
            const order = field(orderForm, 'order');
            if (order && list) order.value = Array.prototype.map.call(list.querySelectorAll('li'), item => item.dataset.id).join(',');
        });
    }
})();
