// Horizonte: removes the ad fields from the YouTube player data before the page reads them.
// Installed by InstallYouTubeFilter, which replaces the two tokens below. It never clicks or
// hides anything: the skip button and ad slots are handled by ApplyYouTubeProtection.
(() => {
    const TEST = __TEST__, EXCEPTIONS = __EXCEPTIONS__;
    const host = location.hostname.toLowerCase();
    const youtube = host === 'youtube.com' || host.endsWith('.youtube.com');
    const localTest = TEST && (host === '127.0.0.1' || host === 'localhost' || host === '[::1]') &&
        location.pathname === '/youtube-ad-test';
    if ((!youtube && !localTest) || EXCEPTIONS.includes(host)) return;

    const KEYS = ['adPlacements', 'playerAds', 'adSlots'];
    const parse = JSON.parse, stringify = JSON.stringify;
    const isObject = value => value !== null && typeof value === 'object';
    const hasAds = value => isObject(value) && KEYS.some(key => key in value);
    const clean = value => {
        if (isObject(value)) for (const key of KEYS) delete value[key];
        return value;
    };
    // Text of a player response without the ad fields; anything else is returned unchanged.
    const cleanText = text => {
        try {
            const data = parse(text);
            return hasAds(data) ? stringify(clean(data)) : text;
        } catch (_) {
            return text;
        }
    };
    const isPlayerAddress = address => String(address).includes('/youtubei/v1/player');

    // 1. The initial player response, assigned by a page script (var ytInitialPlayerResponse = …).
    let initial;
    try {
        Object.defineProperty(window, 'ytInitialPlayerResponse', {
            configurable: true,
            enumerable: true,
            get: () => initial,
            set: value => { initial = clean(value); }
        });
    } catch (_) { }

    // 2. Player-shaped objects parsed from JSON; other objects keep every field.
    JSON.parse = function () {
        const value = parse.apply(this, arguments);
        return isObject(value) && ('playabilityStatus' in value || 'streamingData' in value) ? clean(value) : value;
    };

    // 3. Later player requests through fetch and XMLHttpRequest.
    const originalFetch = window.fetch;
    if (typeof originalFetch === 'function') {
        window.fetch = function (resource) {
            const result = originalFetch.apply(this, arguments);
            const address = resource instanceof Request ? resource.url : resource;
            if (!isPlayerAddress(address)) return result;
            return result.then(response => response.clone().text().then(text => {
                const cleaned = cleanText(text);
                if (cleaned === text) return response;
                const copy = new Response(cleaned, { status: response.status, statusText: response.statusText, headers: response.headers });
                Object.defineProperty(copy, 'url', { value: response.url });
                return copy;
            }).catch(() => response));
        };
    }

    const proto = XMLHttpRequest.prototype;
    const players = new WeakSet();
    const open = proto.open;
    proto.open = function (method, address) {
        if (isPlayerAddress(address)) players.add(this); else players.delete(this);
        return open.apply(this, arguments);
    };
    const responseDescriptor = Object.getOwnPropertyDescriptor(proto, 'response');
    const responseTextDescriptor = Object.getOwnPropertyDescriptor(proto, 'responseText');
    if (responseDescriptor && responseDescriptor.get) {
        Object.defineProperty(proto, 'response', {
            configurable: true,
            enumerable: responseDescriptor.enumerable,
            get: function () {
                const value = responseDescriptor.get.call(this);
                if (!players.has(this) || this.readyState !== 4) return value;
                if (this.responseType === 'json') return clean(value);
                if (this.responseType === '' || this.responseType === 'text') return cleanText(value);
                return value;
            }
        });
    }
    if (responseTextDescriptor && responseTextDescriptor.get) {
        Object.defineProperty(proto, 'responseText', {
            configurable: true,
            enumerable: responseTextDescriptor.enumerable,
            get: function () {
                const value = responseTextDescriptor.get.call(this);
                return players.has(this) && this.readyState === 4 ? cleanText(value) : value;
            }
        });
    }
})();
