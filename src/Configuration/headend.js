// Headend admin page: the plugin settings (one form, saved through the plugin configuration) and the cards
// driven by the /Headend endpoints.
const ID = '41e69d3c-6751-45ae-abc4-53ff9ba528d7';
let ro = /^ro/i.test(navigator.language);
const T = (r, e) => ro ? r : e;
const esc = s => String(s ?? '').replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const dt = v => v ? new Date(v).toLocaleString() : '—';
const size = b => b >= 1073741824 ? (b / 1073741824).toFixed(1) + ' GB' : (b / 1048576).toFixed(1) + ' MB';
const norm = id => String(id || '').replace(/-/g, '').toLowerCase();
const api = (path, body, query) => ApiClient.ajax({
    type: body === undefined ? 'GET' : 'POST',
    url: ApiClient.getUrl(path, query),
    data: body === undefined ? undefined : JSON.stringify(body),
    contentType: 'application/json',
    dataType: 'json'
});

// The server's text for a failed call (ApiClient rejects with the Response).
async function message(e) {
    if (e && typeof e.text === 'function') {
        try {
            const text = await e.text();
            if (text) return text;
        } catch (x) { /* no body */ }
        return e.status + ' ' + (e.statusText || '');
    }
    return (e && e.message) || String(e);
}

async function run(work) {
    Dashboard.showLoadingMsg();
    try {
        return await work();
    } catch (e) {
        Dashboard.alert(await message(e));
    } finally {
        Dashboard.hideLoadingMsg();
    }
}

const kv = rows => '<table>' + rows.filter(r => r[1] !== null && r[1] !== undefined && r[1] !== '')
    .map(([k, v]) => `<tr><th>${esc(k)}</th><td>${esc(v)}</td></tr>`).join('') + '</table>';
const table = (head, rows) => rows.length ? `<table><tr>${head.map(h => `<th>${esc(h)}</th>`).join('')}</tr>${rows.map(r => `<tr>${r.map(c => `<td>${esc(c)}</td>`).join('')}</tr>`).join('')}</table>` : '';
const button = (action, text, extra) => `<button is="emby-button" type="button" class="raised emby-button" data-a="${action}"${extra || ''}><span>${esc(text)}</span></button>`;
const note = text => `<p class="hNote">${esc(text)}</p>`;

// One field bound to property k of the object named by attr (k = plugin settings, r = tuner, o = receiver
// options, l = Live TV options). opts: a list of choices (a value or
// [value, Romanian, English]) or an input type.
function field(attr, k, label, v, opts) {
    const id = 'h' + attr + k;
    if (typeof v === 'boolean') {
        return `<div class="checkboxContainer"><label class="emby-checkbox-label"><input type="checkbox" is="emby-checkbox" id="${id}" data-${attr}="${k}"${v ? ' checked' : ''}><span>${esc(label)}</span></label></div>`;
    }
    if (Array.isArray(opts)) {
        const choices = opts.map(o => Array.isArray(o) ? o : [o, o, o]), sel = typeof v === 'number' ? choices[v][0] : v;
        return `<div class="selectContainer"><label class="selectLabel" for="${id}">${esc(label)}</label><select is="emby-select" id="${id}" data-${attr}="${k}">${choices.map(([o, r, e]) => `<option value="${esc(o)}"${o === sel ? ' selected' : ''}>${esc(T(r, e))}</option>`).join('')}</select></div>`;
    }
    const type = opts || (typeof v === 'number' ? 'number' : 'text');
    return `<div class="inputContainer"><label class="inputLabel inputLabelUnfocused" for="${id}">${esc(label)}</label><input is="emby-input" id="${id}" type="${type}" data-${attr}="${k}" value="${esc(v)}"><div class="fieldDescription" data-p="${k}"></div></div>`;
}

// Reads every field of attr into target; numbers stay numbers, an emptied number keeps its value.
function read(view, attr, target) {
    view.querySelectorAll(`[data-${attr}]`).forEach(el => {
        const k = el.dataset[attr], old = target[k];
        let v = el.type === 'checkbox' ? el.checked : el.type === 'number' ? (el.value === '' ? null : Number(el.value)) : el.value;
        if (el.tagName === 'SELECT' && typeof old === 'number') v = el.selectedIndex;
        target[k] = v === null && typeof old === 'number' ? old : v;
    });
    return target;
}

const PATHS = ['PiconsPath', 'EpgStoragePath', 'FfmpegPath', 'FfprobePath', 'BoxSshKeyPath', 'EpgXmltvLocation'];

// The plugin's simple settings, per card: [property, Romanian label, English label, choices].
const SETTINGS = {
    receiver: [
        ['BoxRequestTimeoutSeconds', 'Timp de răspuns al receptorului (s)', 'Receiver request timeout (s)'],
        ['BoxWatchdogEnabled', 'Paznicul receptorului (repornește enigma2 când se blochează)', 'Receiver watchdog (restarts enigma2 when it hangs)'],
        ['BoxWatchdogIntervalMinutes', 'Verificare la fiecare (minute)', 'Check every (minutes)'],
        ['BoxWatchdogFailuresBeforeRestart', 'Eșecuri până la restart', 'Failures before a restart'],
        ['BoxWatchdogRetryMinutes', 'Reîncercare după (minute)', 'Retry after (minutes)'],
        ['BoxWatchdogMaxWaitForViewersMinutes', 'Așteptare maximă după privitori (minute)', 'Longest wait for viewers (minutes)'],
        ['BoxWatchdogProbeTimeoutSeconds', 'Timp pentru o verificare (s)', 'Probe timeout (s)'],
        ['BoxRebootAfterFailedRestarts', 'Reboot după atâtea restarturi eșuate', 'Reboot after this many failed restarts'],
        ['BoxKeepStandby', 'Standby când nu mai privește nimeni', 'Standby when nobody watches'],
        ['BoxStandbyAfterMinutes', 'Standby după (minute)', 'Standby after (minutes)'],
        ['BoxCollectDiagnostics', 'Adună diagnostic prin SSH', 'Collect diagnostics over SSH'],
        ['BoxSshUser', 'Utilizator SSH', 'SSH user'],
        ['BoxSshPort', 'Port SSH', 'SSH port'],
        ['BoxSshKeyPath', 'Cheie SSH (cale pe server)', 'SSH key (path on the server)'],
        ['BoxRestartCommand', 'Comanda de restart', 'Restart command'],
        ['BoxRebootCommand', 'Comanda de reboot', 'Reboot command']
    ],
    channels: [
        ['ShowChannelNumbers', 'Arată numerele canalelor', 'Show channel numbers'],
        ['ChannelSortMode', 'Ordinea canalelor', 'Channel order', [['Alphabetical', 'Alfabetic', 'Alphabetical'], ['Bouquet', 'Ca în bouquet', 'As in the bouquet'], ['Custom', 'Ordinea mea', 'My own order']]],
        ['HideUnnamedChannels', 'Ascunde canalele fără nume', 'Hide unnamed channels'],
        ['HideSdWhenHdExists', 'Ascunde SD când există HD', 'Hide SD when an HD twin exists'],
        ['ChannelGenresFromIptvOrg', 'Genuri din iptv-org', 'Genres from iptv-org'],
        ['ChannelGenreTags', 'Etichete de gen în Jellyfin', 'Genre tags in Jellyfin'],
        ['ChannelScanEnabled', 'Scanarea nocturnă a canalelor', 'Nightly channel scan'],
        ['ChannelScanStartHour', 'Scanare de la ora', 'Scan from hour'],
        ['ChannelScanEndHour', 'Scanare până la ora', 'Scan until hour'],
        ['ChannelScanMaxPerRun', 'Canale scanate pe noapte', 'Channels scanned per night'],
        ['PiconsPath', 'Director picons (gol = implicit)', 'Picons folder (empty = default)'],
        ['PiconWidth', 'Lățime picon', 'Picon width'],
        ['PiconHeight', 'Înălțime picon', 'Picon height'],
        ['PiconPaddingPercent', 'Margine picon (%)', 'Picon padding (%)'],
        ['PiconTrimMargins', 'Taie marginile goale ale logo-urilor', 'Trim empty logo margins'],
        ['PiconMaxSizeMb', 'Mărime maximă a unei imagini (MB)', 'Largest image (MB)'],
        ['SyncPiconsToJellyfin', 'Trimite logo-urile în Jellyfin', 'Send the logos to Jellyfin']
    ],
    guide: [
        ['EpgStoragePath', 'Director ghid (gol = implicit)', 'Guide folder (empty = default)'],
        ['EpgSyncIntervalMinutes', 'Sincronizare la fiecare (minute)', 'Sync every (minutes)'],
        ['EpgHistoryHours', 'Păstrează trecutul (ore)', 'Keep the past (hours)'],
        ['EpgDaysAhead', 'Zile înainte', 'Days ahead'],
        ['EpgRequestTimeoutSeconds', 'Timp de răspuns EPG (s)', 'EPG request timeout (s)'],
        ['GuideRefreshHours', 'Reîmprospătează ghidul Jellyfin la (ore)', 'Refresh the Jellyfin guide every (hours)'],
        ['EpgProgrameTvEnabled', 'programe-tv.net', 'programe-tv.net'],
        ['EpgProgrameTvDays', 'programe-tv.net: zile', 'programe-tv.net: days'],
        ['EpgCinemagiaEnabled', 'Cinemagia', 'Cinemagia'],
        ['EpgEpgshare01Enabled', 'epgshare01', 'epgshare01'],
        ['EpgOpenEpgEnabled', 'open-epg', 'open-epg'],
        ['EpgXmltvEnabled', 'XMLTV propriu', 'Own XMLTV'],
        ['EpgXmltvLocation', 'XMLTV: adresă sau cale', 'XMLTV: URL or path'],
        ['EpgSourceOrder', 'Ordinea surselor', 'Source order'],
        ['EpgExternalSyncHour', 'Ghiduri externe: ora sincronizării', 'External guides: sync hour'],
        ['EpgExternalRequestDelaySeconds', 'Pauză între cereri (s)', 'Delay between requests (s)']
    ],
    iptv: [
        ['IptvEnabled', 'Canale de pe internet', 'Internet channels'],
        ['IptvRefreshHours', 'Actualizare la fiecare (ore)', 'Refresh every (hours)'],
        ['IptvOrgEnabled', 'Lista iptv-org', 'The iptv-org list'],
        ['IptvOrgCountries', 'Țări (coduri, cu virgulă)', 'Countries (codes, comma separated)'],
        ['IptvOrgCategories', 'Categorii', 'Categories'],
        ['IptvOrgLanguages', 'Limbi', 'Languages'],
        ['IptvOrgNsfw', 'Include canale pentru adulți', 'Include adult channels'],
        ['IptvPlaylists', 'Liste M3U proprii (adrese sau căi, cu virgulă)', 'Own M3U playlists (URLs or paths, comma separated)'],
        ['IptvHideDuplicates', 'Ascunde duplicatele', 'Hide duplicates'],
        ['IptvAllowLanSources', 'Permite surse din rețeaua locală', 'Allow local-network sources']
    ],
    streams: [
        ['FirstDataTimeoutSeconds', 'Așteptare primele date (s)', 'Wait for the first data (s)'],
        ['JoinBufferSeconds', 'Tampon la alăturare (s)', 'Join buffer (s)'],
        ['LiveSegmentSeconds', 'Segment live (s)', 'Live segment (s)'],
        ['HeadendStartupBufferSeconds', 'Tampon la pornire (s, -1 = automat)', 'Startup buffer (s, -1 = automatic)'],
        ['WarmChannelSeconds', 'Canal ținut cald (s)', 'Keep a channel warm (s)'],
        ['WarmChannelMax', 'Canale calde', 'Warm channels'],
        ['UnclaimedStreamSeconds', 'Flux nerevendicat închis după (s)', 'Close an unclaimed stream after (s)'],
        ['BurnImageSubtitles', 'Arde subtitrările imagine (DVB)', 'Burn image subtitles (DVB)'],
        ['ConversionBitrateKbps', 'Bitrate conversie (kbps)', 'Conversion bitrate (kbps)'],
        ['StreamProfileCacheHours', 'Profilul fluxului păstrat (ore)', 'Keep stream profiles (hours)'],
        ['FfmpegPath', 'ffmpeg (gol = al serverului)', 'ffmpeg (empty = the server\'s)'],
        ['FfprobePath', 'ffprobe (gol = lângă ffmpeg)', 'ffprobe (empty = next to ffmpeg)'],
        ['UpscaleEnabled', 'Upscale pe GPU', 'GPU upscale'],
        ['UpscaleBelowHeight', 'Upscale sub înălțimea', 'Upscale below height'],
        ['UpscaleHeight', 'Înălțimea țintă', 'Target height'],
        ['UpscaleFrameRate', 'Cadre pe secundă', 'Frame rate'],
        ['UpscaleBitrateKbps', 'Bitrate upscale (kbps)', 'Upscale bitrate (kbps)'],
        ['UpscaleInterpolation', 'Interpolare', 'Interpolation', ['lanczos', 'bicubic', 'bilinear']],
        ['UpscalePreset', 'Preset NVENC', 'NVENC preset', ['p1', 'p2', 'p3', 'p4', 'p5', 'p6', 'p7']],
        ['UpscaleSpatialAq', 'Spatial AQ', 'Spatial AQ'],
        ['UpscaleSkipHdChannels', 'Fără upscale pe canalele HD', 'No upscale on HD channels'],
        ['UpscaleMaxSessions', 'Sesiuni upscale simultane', 'Concurrent upscale sessions'],
        ['UpscaleStartTimeoutSeconds', 'Așteptare pornire upscale (s)', 'Upscale start timeout (s)'],
        ['UpscaleGpuIndex', 'Indexul GPU', 'GPU index'],
        ['VerboseLogging', 'Jurnal detaliat', 'Verbose logging']
    ],
    adult: [
        ['AdultProtectionEnabled', 'Protecția canalelor pentru adulți', 'Adult channel protection'],
        ['AdultUnlockMinutes', 'Deblocat pentru (minute)', 'Unlocked for (minutes)'],
        ['AdultMaxAttempts', 'Încercări greșite permise', 'Wrong attempts allowed'],
        ['AdultLockoutMinutes', 'Blocare după încercări greșite (minute)', 'Lockout after wrong attempts (minutes)'],
        ['AdultKeywords', 'Cuvinte care marchează un canal pentru adulți', 'Words that mark an adult channel']
    ],
    users: [
        ['DisableForNewUsers', 'Utilizatorii noi pornesc fără Live TV', 'New users start without Live TV'],
        ['ApplyPlaybackPreferencesToNewUsers', 'Preferințele de redare pentru utilizatorii noi', 'Playback preferences for new users'],
        ['PlayDefaultAudioTrack', 'Pista audio implicită', 'Play the default audio track'],
        ['AudioLanguages', 'Limbi audio (coduri, cu virgulă)', 'Audio languages (codes, comma separated)'],
        ['SubtitleLanguages', 'Limbi subtitrare', 'Subtitle languages'],
        ['SubtitleMode', 'Mod subtitrare', 'Subtitle mode', [['Default', 'Implicit', 'Default'], ['Always', 'Mereu', 'Always'], ['OnlyForced', 'Doar forțate', 'Only forced'], ['None', 'Niciodată', 'None'], ['Smart', 'Inteligent', 'Smart']]]
    ]
};

const LIVETV = [
    ['GuideDays', 'Zile de ghid în Jellyfin (gol = automat)', 'Guide days in Jellyfin (empty = automatic)', 'number'],
    ['BufferLimitInMinutes', 'Limita tamponului (minute)', 'Buffer limit (minutes)', 'number'],
    ['PrePaddingSeconds', 'Înregistrare: începe mai devreme (s)', 'Recording: start early (s)', 'number'],
    ['PostPaddingSeconds', 'Înregistrare: termină mai târziu (s)', 'Recording: end late (s)', 'number'],
    ['RecordingPostProcessor', 'Program după înregistrare', 'Recording post-processor'],
    ['RecordingPostProcessorArguments', 'Argumentele lui', 'Its arguments']
];

export default function (view) {
    const $ = s => view.querySelector(s);
    // picked: the receiver in the editor ('' = a new one), undefined until the first status.
    let cfg = {}, genres = [], tuner = {}, options = {}, bouquets = [], poll, picked;
    let channelsShown = false, usersShown = false;
    // piconFor: the channel whose picker is open; previewToken: its last preview.
    let piconFor, previewToken, typing;

    const settings = card => SETTINGS[card].map(([k, r, e, o]) => field('k', k, T(r, e), cfg[k], o)).join('');
    const section = (title, body) => `<div class="verticalSection"><h2 class="sectionTitle">${esc(title)}</h2>${body}</div>`;

    // Fills one element with what a loader returns, or with the server's error text.
    async function load(selector, loader) {
        try {
            $(selector).innerHTML = await loader();
        } catch (e) {
            $(selector).innerHTML = note(await message(e));
        }
    }

    function render() {
        $('.hSaveText').textContent = T('Salvează setările', 'Save the settings');
        $('.hCards').innerHTML = [
            `<p><a is="emby-linkbutton" class="button-link" href="#/configurationpage?name=headendlicense">${esc(T('Licență', 'License'))}</a></p>`,
            section(T('Stare', 'Status'), `<div class="hStatus"></div><h3>${esc(T('Scanarea nocturnă a canalelor', 'Nightly channel scan'))}</h3><div class="hScan"></div><h3>${esc(T('Paznicul receptorului', 'Receiver watchdog'))}</h3><div class="hWatchdog"></div>`
                + `<div class="hButtons">${button('status', T('Reîmprospătează', 'Refresh'))}${button('restart', T('Restart enigma2', 'Restart enigma2'))}${button('reboot', T('Reboot receptor', 'Reboot the receiver'))}</div>`
                + `<h3>${esc(T('Cheile SSH ale receptorului', 'Receiver SSH host keys'))}</h3><div class="hKeys"></div>${button('resetKeys', T('Uită cheile', 'Forget the keys'))}`
                + `<h3>${esc(T('Alerte (24 h)', 'Alerts (24 h)'))}</h3><div class="hAlerts"></div>`),
            section(T('Receptor', 'Receiver'), `<div class="selectContainer"><label class="selectLabel" for="hTunerPick">${esc(T('Sursa', 'Source'))}</label><select is="emby-select" id="hTunerPick" class="hTunerPick"></select></div>`
                + `<div class="hTuner"></div><div class="hButtons">${button('probe', T('Încearcă conexiunea', 'Test the connection'))}${button('saveTuner', T('Salvează receptorul', 'Save the receiver'))}</div><div class="hProbe"></div>`
                + `<h3>${esc(T('Setări', 'Settings'))}</h3>${settings('receiver')}`),
            section(T('Canale', 'Channels'), `<div class="hButtons">${button('reload', T('Citește din nou de pe receptor', 'Read again from the receiver'))}${button('refresh', T('Reîmprospătează ghidul și logo-urile', 'Refresh the guide and logos'))}${button('missing', T('Canale fără logo', 'Channels without a logo'))}`
                + `<input type="text" class="hFilter" placeholder="${esc(T('Caută', 'Search'))}"></div>`
                + note(T('Alegerile se salvează cu „Salvează setările”. Auto = decizia pluginului.', 'The choices are saved with "Save the settings". Auto = the plugin decides.'))
                + `<div class="hMissing"></div><div class="hChannels hScroll"></div><h3>${esc(T('Setări', 'Settings'))}</h3>${settings('channels')}`),
            section(T('Ghid de programe', 'Program guide'), `<div class="hEpg"></div><div class="hButtons">${button('syncEpg', T('Sincronizează ghidul acum', 'Sync the guide now'))}</div>`
                + `<h3>${esc(T('Ghiduri externe', 'External guides'))}</h3><div class="hExternal"></div><div class="hButtons">${button('syncExternal', T('Sincronizează ghidurile externe', 'Sync the external guides'))}</div>`
                + `<h3>${esc(T('Setări', 'Settings'))}</h3>${settings('guide')}`),
            section(T('Canale de pe internet', 'Internet channels'), `<div class="hIptv"></div><div class="hButtons">${button('syncIptv', T('Actualizează lista', 'Refresh the list'))}${button('addIptv', T('Adaugă sursa în Live TV', 'Add the source to Live TV'))}</div>${settings('iptv')}`),
            section(T('Fluxuri și upscale', 'Streams and upscale'), settings('streams')),
            section(T('Canale pentru adulți', 'Adult channels'), `<div class="hPin"></div><div class="inputContainer"><label class="inputLabel inputLabelUnfocused" for="hPinInput">${esc(T('PIN nou (6–12 cifre)', 'New PIN (6–12 digits)'))}</label><input is="emby-input" id="hPinInput" type="password" inputmode="numeric" autocomplete="new-password"></div>`
                + `<div class="hButtons">${button('setPin', T('Setează PIN-ul', 'Set the PIN'))}${button('clearPin', T('Scoate PIN-ul', 'Remove the PIN'))}</div>${settings('adult')}`),
            section(T('Utilizatori', 'Users'), note(T('Genurile permise fiecărui utilizator (niciunul bifat = toate) și cine poate debloca canalele pentru adulți. Se salvează cu „Salvează setările”.',
                'The genres each user may watch (none ticked = all) and who may unlock adult channels. Saved with "Save the settings".'))
                + `<div class="hUsers hScroll"></div>${settings('users')}<div class="hButtons">${button('applyPrefs', T('Aplică preferințele salvate tuturor utilizatorilor', 'Apply the saved preferences to all users'))}</div>`),
            section('Live TV', `<div class="hLiveTv"></div>${button('saveLiveTv', T('Salvează opțiunile Live TV', 'Save the Live TV options'))}`)
        ].join('');
    }

    // Status card, the guide state per tuner, the PIN state and the receiver list.
    const status = () => load('.hStatus', async () => {
        const s = await api('Headend/Status');
        const w = s.BoxWatchdog;
        $('.hWatchdog').innerHTML = w ? kv([
            [T('Stare', 'State'), w.Enabled ? (w.Restarting ? T('repornește', 'restarting') : w.LastResult || '—') : T('oprit', 'off')],
            [T('Ultima verificare', 'Last probe'), dt(w.LastProbe)],
            [T('Eroare', 'Error'), w.LastError],
            [T('Blocat din', 'Hung since'), w.HungSince && dt(w.HungSince)],
            [T('Ultima intervenție', 'Last intervention'), w.LastRestart && dt(w.LastRestart) + ' ' + (w.LastRestartKind || '')],
            [T('Intervenții în 24 h', 'Interventions in 24 h'), w.Restarts24h],
            ['Standby', w.InStandby == null ? null : w.InStandby ? T('da', 'yes') : T('nu', 'no')]
        ]) + (w.LastDiagnostics ? `<details><summary>${esc(T('Diagnostic', 'Diagnostics'))}</summary><pre>${esc(w.LastDiagnostics)}</pre></details>` : '') : note(T('Paznicul nu este pornit.', 'The watchdog is not running.'));

        const c = s.ChannelScan;
        $('.hScan').innerHTML = c ? kv([
            [T('Stare', 'State'), c.Enabled ? (c.Running ? T('rulează', 'running') + (c.Current ? ': ' + c.Current : '') : T('pornită', 'on')) : T('oprită', 'off')],
            [T('Canale la zi', 'Channels up to date'), c.Fresh],
            [T('Canale de scanat', 'Channels to scan'), c.Pending],
            [T('Ultima rundă', 'Last round'), c.LastRun && dt(c.LastRun) + (c.LastStop ? ' (' + c.LastStop + ')' : '')],
            [T('Scanate / eșuate în ultima rundă', 'Scanned / failed in the last round'), c.ScannedLastRun + ' / ' + c.FailedLastRun]
        ]) + (c.LastErrors.length ? `<pre>${esc(c.LastErrors.join('\n'))}</pre>` : '') : note(T('Scanarea nu este pornită.', 'The scan is not running.'));

        $('.hEpg').innerHTML = kv([
            [T('Următoarea sincronizare', 'Next sync'), dt(s.EpgNextSync)],
            [T('Ultima eroare', 'Last error'), s.EpgLastError],
            [T('Zile de ghid în Jellyfin', 'Guide days in Jellyfin'), s.ServerGuideDays]
        ]) + table([T('Sursa', 'Source'), T('Sincronizat', 'Synced'), T('Schimbat', 'Changed'), T('Canale', 'Channels'), T('Programe', 'Programs'), T('Interval', 'Span'), T('Pe disc', 'On disk')],
            s.Tuners.map(t => [t.Name, dt(t.EpgLastSync), dt(t.EpgLastChange), t.EpgChannels, t.EpgPrograms, t.EpgFirst ? dt(t.EpgFirst) + ' – ' + dt(t.EpgLast) : '—', size(t.EpgBytes)]));

        $('.hPin').innerHTML = note(s.AdultPinSet ? T('Un PIN este setat.', 'A PIN is set.') : T('Niciun PIN setat: canalele pentru adulți nu sunt blocate.', 'No PIN is set: adult channels are not locked.'));

        const pick = $('.hTunerPick');
        pick.innerHTML = s.Tuners.map(t => `<option value="${esc(t.Id)}">${esc(t.Name)}</option>`).join('') + `<option value="">${esc(T('+ receptor nou', '+ new receiver'))}</option>`;
        if (picked === undefined) {
            picked = (s.Tuners[0] || {}).Id || '';
            tunerLoad(picked);
        }
        pick.value = picked;

        return kv([
            [T('Versiune', 'Version'), s.Version],
            [T('Sesiuni deschise', 'Open sessions'), s.OpenSessions],
            [T('Tunere ocupate', 'Tuners in use'), s.TunersInUse + ' / ' + s.Tuners.reduce((n, t) => n + t.TunerCount, 0)],
            [T('Sesiuni upscale', 'Upscale sessions'), s.UpscaleSessions],
            ['Picons', `${s.PiconCount} (${s.CustomPiconCount} ${T('proprii', 'custom')}) ${s.PiconsDirectory}`],
            [T('Ghid pe disc', 'Guide on disk'), `${s.EpgDirectory} (${size(s.EpgFreeBytes)} ${T('liberi', 'free')})`],
            ['ffmpeg', s.ServerFfmpegPath || '—'],
            ['ffprobe', s.ServerFfprobePath || '—']
        ]) + table([T('Canal', 'Channel'), T('Privitori', 'Viewers'), T('Deschis (s)', 'Open (s)'), T('Cald (s)', 'Warm (s)'), T('Date', 'Data')],
            s.Feeds.map(f => [f.Name, f.Viewers, f.OpenSeconds, f.WarmSeconds ?? '—', size(f.Bytes)]));
    });

    const keys = () => load('.hKeys', async () => {
        const k = await api('Headend/Box/HostKey');
        return k.Fingerprints.length ? '<pre>' + esc(k.Fingerprints.join('\n')) + '</pre>' : note(T('Nicio cheie salvată.', 'No key saved.'));
    });

    const alerts = () => load('.hAlerts', async () => {
        const h = await api('Headend/History');
        return table([T('Când', 'When'), T('Alertă', 'Alert'), T('Detalii', 'Details'), T('De câte ori', 'Times')],
            h.Alerts.map(a => [dt(a.At), (a.Error ? '⚠ ' : '') + a.Title, a.Detail, a.Count])) || note(T('Nicio alertă.', 'No alerts.'));
    });

    // Receiver editor: the tuner's own fields and its receiver options (ProviderOptions).
    function tunerForm() {
        const chosen = new Set(options.Bouquets || []);
        const list = bouquets.concat([...chosen].filter(r => !bouquets.some(b => b.Reference === r)).map(r => ({ Reference: r, Name: r })));
        $('.hTuner').innerHTML = field('r', 'FriendlyName', T('Nume', 'Name'), tuner.FriendlyName || '')
            + field('r', 'Url', T('Adresa receptorului (ex. http://192.168.1.10)', 'Receiver address (e.g. http://192.168.1.10)'), tuner.Url || '')
            + field('o', 'WebPort', T('Port web', 'Web port'), options.WebPort ?? 80)
            + field('o', 'StreamPort', T('Port flux', 'Stream port'), options.StreamPort ?? 8001)
            + field('o', 'UseHttps', 'HTTPS', !!options.UseHttps)
            + field('o', 'Username', T('Utilizator OpenWebif', 'OpenWebif user'), options.Username || '')
            + field('o', 'Password', T('Parola OpenWebif', 'OpenWebif password') + (options.PasswordSet ? T(' (salvată; gol = o păstrează)', ' (saved; empty keeps it)') : ''), options.Password || '', 'password')
            + (options.PasswordSet ? field('o', 'PasswordClear', T('Șterge parola salvată', 'Clear the saved password'), false) : '')
            + field('r', 'TunerCount', T('Tunere', 'Tuners'), tuner.TunerCount ?? 8)
            + field('r', 'AllowHWTranscoding', T('Permite transcodarea hardware', 'Allow hardware transcoding'), tuner.AllowHWTranscoding !== false)
            + field('o', 'IncludeRadio', T('Include radio când nu e ales niciun bouquet', 'Include radio when no bouquet is chosen'), !!options.IncludeRadio)
            + `<h3>Bouquets</h3>` + (list.length ? list.map(b => `<div class="checkboxContainer"><label class="emby-checkbox-label"><input type="checkbox" is="emby-checkbox" data-b="${esc(b.Reference)}"${chosen.has(b.Reference) ? ' checked' : ''}><span>${esc(b.Name)}${b.IsRadio ? ' (radio)' : ''}</span></label></div>`).join('')
                : note(T('Toate. „Încearcă conexiunea” arată bouquet-urile receptorului.', 'All of them. "Test the connection" lists the receiver\'s bouquets.')));
    }

    async function tunerLoad(id) {
        try {
            tuner = await api('Headend/Tuner', undefined, id ? { id } : undefined);
            options = JSON.parse(tuner.ProviderOptions || '{}');
        } catch (e) {
            tuner = {};
            options = {};
            $('.hProbe').innerHTML = note(await message(e));
        }
        bouquets = [];
        tunerForm();
    }

    function tunerRead() {
        const o = read(view, 'o', { ...options });
        o.Bouquets = [...view.querySelectorAll('[data-b]:checked')].map(b => b.dataset.b);
        return o;
    }

    const probe = () => run(async () => {
        const o = tunerRead(), t = read(view, 'r', { ...tuner });
        const p = await api('Headend/Probe', { Url: t.Url, WebPort: o.WebPort, Username: o.Username, Password: o.Password, TunerId: tuner.Id, UseHttps: o.UseHttps });
        if (!p.Success) {
            $('.hProbe').innerHTML = note(p.Error);
            return;
        }
        tuner = t;
        options = o;
        bouquets = p.Bouquets;
        tunerForm();
        $('.hProbe').innerHTML = kv([[T('Model', 'Model'), p.Model], ['Image', p.Image], ['OpenWebif', p.Webif],
            [T('Tunere', 'Tuners'), p.Tuners.map(g => `${g.Type} ×${g.Count} (${g.Busy} ${T('ocupate', 'busy')})`).join(', ')]]);
    });

    const saveTuner = () => run(async () => {
        const body = read(view, 'r', { ...tuner });
        body.ProviderOptions = JSON.stringify(tunerRead());
        tuner = await api('Headend/Tuner', body);
        options = JSON.parse(tuner.ProviderOptions || '{}');
        tunerForm();
        picked = tuner.Id;
        status();
        channels(false);
        Dashboard.alert(T('Receptorul a fost salvat.', 'The receiver was saved.'));
    });

    // Channels table: per-channel choices saved as ChannelOverrides.
    const tri = (f, v) => `<select data-f="${f}"><option value="">auto</option><option value="1"${v === true ? ' selected' : ''}>${T('da', 'yes')}</option><option value="0"${v === false ? ' selected' : ''}>${T('nu', 'no')}</option></select>`;
    const genreName = id => (genres.find(g => g.Id === id) || { Name: id }).Name;

    const channels = reload => load('.hChannels', async () => {
        const sources = await api('Headend/Channels', undefined, reload ? { Reload: true } : undefined);
        const overrides = Object.fromEntries((cfg.ChannelOverrides || []).map(o => [o.Id, o]));
        channelsShown = true;
        return sources.map(s => `<h3>${esc(s.TunerName)}</h3>${s.Error ? note(s.Error) : ''}<table><tr>${['#', T('Nume', 'Name'), T('Ascuns', 'Hidden'), T('Adulți', 'Adult'), 'Upscale', T('Subtitrare arsă', 'Burn subtitles'), T('Gen', 'Genre'), 'Picon', ''].map(h => `<th>${esc(h)}</th>`).join('')}</tr>`
            + s.Channels.map(c => {
                const o = overrides[c.Id] || {};
                const info = [c.Visible ? '' : T('ascuns', 'hidden') + (c.HiddenReason ? ': ' + c.HiddenReason : ''), c.IsAdult ? '18+' : '', c.Resolution,
                    c.UpscaleTarget && '→ ' + c.UpscaleTarget, c.BurnedSubtitle && 'sub ' + c.BurnedSubtitle, c.ImageSubtitles && 'DVB-sub ' + c.ImageSubtitles,
                    `EPG ${c.EpgPrograms}/${c.ExternalPrograms}`, c.Picon && c.Picon + ' (' + c.PiconSource + ')', c.StreamAlive === false ? 'offline' : '',
                    c.StreamError, c.StreamDuplicateOf && T('duplicat', 'duplicate')].filter(Boolean).join(' · ');
                return `<tr data-id="${esc(c.Id)}" data-n="${esc((c.Name + ' ' + c.BoxName).toLowerCase())}"><td>${c.Position}</td>`
                    + `<td><input type="text" data-f="Name" value="${esc(o.Name)}" placeholder="${esc(c.BoxName)}"></td>`
                    + `<td>${tri('Hidden', o.Hidden)}</td><td>${tri('Adult', o.Adult)}</td><td>${tri('Upscale', o.Upscale)}</td><td>${tri('BurnSubtitles', o.BurnSubtitles)}</td>`
                    + `<td><select data-f="Genre"><option value="">auto (${esc(genreName(c.AutoGenre))})</option>${genres.map(g => `<option value="${esc(g.Id)}"${g.Id === o.Genre ? ' selected' : ''}>${esc(g.Name)}</option>`).join('')}</select></td>`
                    + `<td><input type="text" data-f="Picon" value="${esc(o.Picon)}" placeholder="${esc(c.Picon || '')}">${button('picker', T('Alege', 'Choose'), ` data-name="${esc(c.Name)}"`)}</td><td class="hNote">${esc(info)}</td></tr>`;
            }).join('') + '</table>').join('') || note(T('Nicio sursă Headend în Live TV.', 'No Headend source in Live TV.'));
    });

    function channelOverrides(saved) {
        const all = new Map((saved || []).map(o => [o.Id, o]));
        const choice = { '': null, 1: true, 0: false };
        view.querySelectorAll('.hChannels tr[data-id]').forEach(tr => {
            const v = f => tr.querySelector(`[data-f="${f}"]`).value.trim();
            const o = { Id: tr.dataset.id, Name: v('Name') || null, Upscale: choice[v('Upscale')], Picon: v('Picon') || null, Hidden: choice[v('Hidden')], Adult: choice[v('Adult')], BurnSubtitles: choice[v('BurnSubtitles')], Genre: v('Genre') || null };
            if (Object.keys(o).some(k => k !== 'Id' && o[k] !== null)) all.set(o.Id, o);
            else all.delete(o.Id);
        });
        return [...all.values()];
    }

    // Picons: the picker of one channel (suggestions, a search of the folder, a preview from an address or a file)
    // and the channels without a logo; each picon drawn from its image (an <img> carries the token as api_key).
    const PAGE = 24;
    const imageRoute = path => 'Headend/Picons/Image/' + path.split('/').map(encodeURIComponent).join('/');
    const image = (route, query) => esc(ApiClient.getUrl(route, { api_key: ApiClient.accessToken(), ...query }));
    const grid = items => items.map(p => `<button type="button" data-a="choose" data-p="${esc(p.Path)}" title="${esc(p.Path)}"><img src="${image(imageRoute(p.Path))}" alt="">${esc(p.Label)}</button>`).join('')
        || note(T('Niciun picon.', 'No picon.'));

    function picker(b) {
        piconFor = b.closest('tr[data-id]').dataset.id;
        previewToken = null;
        $('.hPicker').innerHTML = `<h2>${esc(T('Logo pentru ', 'Logo for ') + b.dataset.name)}</h2>`
            + `<h3>${esc(T('Potriviri', 'Suggestions'))}</h3><div class="hGrid hSuggest"></div>`
            + `<h3>${esc(T('Caută în dosarul de picon-uri', 'Search the picons folder'))}</h3><input type="text" class="hPiconSearch" placeholder="${esc(T('Caută', 'Search'))}"><div class="hGrid hFound"></div><div class="hButtons hPages"></div>`
            + `<h3>${esc(T('Imagine de la o adresă sau de pe disc', 'An image from an address or from disk'))}</h3><input type="text" class="hPiconUrl" placeholder="https://…">${button('previewUrl', T('Previzualizează', 'Preview'))}`
            + `<input type="file" class="hPiconFile" accept="image/*"><div class="hPreview"></div>`
            + `<div class="hButtons">${button('clearPicon', T('Șterge logo-ul ales', 'Clear the chosen logo'))}${button('closePicker', T('Închide', 'Close'))}</div>`;
        $('.hPicker').show();
        load('.hSuggest', async () => grid(await api('Headend/Picons/Suggest', undefined, { ChannelId: piconFor })));
        search(0);
    }

    const search = start => load('.hFound', async () => {
        const r = await api('Headend/Picons', undefined, { Search: $('.hPiconSearch').value.trim(), StartIndex: start, Limit: PAGE });
        $('.hPages').innerHTML = r.TotalRecordCount ? (start > 0 ? button('page', '‹', ` data-s="${start - PAGE}"`) : '')
            + esc(`${start + 1}–${start + r.Items.length} ${T('din', 'of')} ${r.TotalRecordCount}`)
            + (start + PAGE < r.TotalRecordCount ? button('page', '›', ` data-s="${start + PAGE}"`) : '') : '';
        return grid(r.Items);
    });

    async function preview(work) {
        const p = await run(work);
        if (p) {
            previewToken = p.Success ? p.Token : null;
            $('.hPreview').innerHTML = p.Success ? `<img src="${esc(p.Image)}" alt="">`
                + note(`${T('Sursa', 'Source')} ${p.SourceWidth} × ${p.SourceHeight}, picon ${p.Width} × ${p.Height}`)
                + button('savePreview', T('Salvează această imagine', 'Save this image')) : note(p.Error || T('Eroare.', 'Error.'));
        }
    }

    const upload = file => preview(() => fetch(ApiClient.getUrl('Headend/Picons/Preview/Upload'), {
        method: 'POST',
        headers: { Authorization: `MediaBrowser Token="${ApiClient.accessToken()}"`, 'Content-Type': file.type || 'application/octet-stream' },
        body: file
    }).then(r => r.ok ? r.json() : Promise.reject(r)));

    // After a picon save: the configuration as the server has it now, and each changed row shows its picon
    // (url: the image the answer points at, else the chosen one's).
    async function piconsSaved(ids, url) {
        cfg = await ApiClient.getPluginConfiguration(ID);
        const saved = Object.fromEntries((cfg.ChannelOverrides || []).map(o => [o.Id, o.Picon]));
        view.querySelectorAll('.hChannels tr[data-id]').forEach(tr => {
            if (!ids.includes(tr.dataset.id)) return;
            const input = tr.querySelector('[data-f="Picon"]'), name = saved[tr.dataset.id] || '', src = url || (name && imageRoute(name));
            input.value = name;
            input.parentNode.querySelector('img')?.remove();
            if (src) input.insertAdjacentHTML('beforebegin', `<img src="${image(src, { v: Date.now() })}" alt="">`);
        });
    }

    const savePicon = body => run(async () => {
        const r = await api('Headend/Channels/Picon', { ChannelId: piconFor, ...body });
        await piconsSaved([piconFor], r.Picon);
        if (r.Success) $('.hPicker').close();
        else $('.hPreview').innerHTML = note(r.Error || T('Eroare.', 'Error.'));
    });

    const missing = () => load('.hMissing', async () => {
        const list = await api('Headend/Picons/Missing');
        return list.length ? `<h3>${esc(T('Canale fără logo', 'Channels without a logo'))}</h3><table>` + list.map((m, i) => `<tr><td>${esc(m.Name)}</td><td class="hGrid">`
            + [{ Path: '', Label: T('niciunul', 'none') }].concat(m.Suggestions).map(p => `<label><input type="radio" name="hMissing${i}" data-m="${esc(m.ChannelId)}" value="${esc(p.Path)}"${p.Path ? '' : ' checked'}>`
                + (p.Path ? `<img src="${image(imageRoute(p.Path))}" alt="">` : '') + `${esc(p.Label)}</label>`).join('') + '</td></tr>').join('')
            + `</table><div class="hButtons">${button('saveMissing', T('Salvează logo-urile alese', 'Save the chosen logos'))}</div>`
            : note(T('Toate canalele vizibile au logo.', 'Every visible channel has a logo.'));
    });

    const saveMissing = () => run(async () => {
        const items = [...view.querySelectorAll('.hMissing input:checked')].filter(r => r.value).map(r => ({ ChannelId: r.dataset.m, Name: r.value }));
        const r = await api('Headend/Channels/Picons', { Items: items });
        await piconsSaved(items.map(i => i.ChannelId));
        if (!r.Success) Dashboard.alert(r.Error || T('Eroare.', 'Error.'));
        await missing();
    });

    // External guides and the internet list; while one of them runs, both are read again.
    const again = running => {
        if (running) {
            clearTimeout(poll);
            poll = setTimeout(() => { external(); iptv(); }, 3000);
        }
    };

    const external = () => load('.hExternal', async () => {
        const x = await api('Headend/Epg/External/Status');
        again(x.Running);
        return (x.Running ? note(T('Rulează: ', 'Running: ') + (x.Progress || '')) : x.Progress ? note(x.Progress) : '')
            + table([T('Sursa', 'Source'), T('Activă', 'On'), T('Canale', 'Channels'), T('Potrivite', 'Matched'), T('Programe', 'Programs'), T('Sincronizat', 'Synced'), T('Eroare', 'Error')],
                x.Sources.map(s => [s.Name, s.Enabled ? '✓' : '—', s.SourceChannels, s.MappedChannels, s.Programs, dt(s.LastSync), s.LastError || '']));
    });

    const iptv = () => load('.hIptv', async () => {
        const i = await api('Headend/Iptv/Status');
        again(i.Running);
        $('[data-a="addIptv"]').style.display = i.TunerAdded ? 'none' : '';
        return kv([
            [T('Stare', 'State'), i.Enabled ? (i.Running ? T('se actualizează', 'refreshing') + ' ' + (i.Progress || '') : T('activă', 'on')) : T('oprită', 'off')],
            [T('Canale', 'Channels'), `${i.Channels} (${i.Visible} ${T('vizibile', 'visible')}, ${i.Alive} ${T('merg', 'alive')}, ${i.Dead} ${T('nu merg', 'dead')}, ${i.Duplicates} ${T('duplicate', 'duplicates')})`],
            [T('Citită', 'Fetched'), dt(i.Fetched)],
            [T('Sursa Live TV', 'Live TV source'), i.TunerAdded ? T('adăugată', 'added') : T('neadăugată', 'not added')],
            [T('Ultima eroare', 'Last error'), i.LastError]
        ]);
    });

    // Users: allowed genres and who may unlock adult channels.
    const users = () => load('.hUsers', async () => {
        const list = await api('Users');
        const access = Object.fromEntries((cfg.UserChannelAccess || []).map(a => [norm(a.UserId), a.Genres || []]));
        const denied = new Set((cfg.AdultUnlockDeniedUsers || []).map(norm));
        usersShown = true;
        return `<table><tr><th>${esc(T('Utilizator', 'User'))}</th><th>${esc(T('Poate debloca 18+', 'May unlock 18+'))}</th><th>${esc(T('Genuri permise', 'Allowed genres'))}</th></tr>`
            + list.map(u => {
                const id = norm(u.Id), mine = access[id] || [];
                return `<tr data-u="${esc(id)}"><td>${esc(u.Name)}</td><td><input type="checkbox" data-f="unlock"${denied.has(id) ? '' : ' checked'}></td><td>`
                    + genres.map(g => `<label><input type="checkbox" data-g="${esc(g.Id)}"${mine.includes(g.Id) ? ' checked' : ''}>${esc(g.Name)}</label> `).join('') + '</td></tr>';
            }).join('') + '</table>';
    });

    function userSettings(c) {
        const access = new Map((c.UserChannelAccess || []).map(a => [norm(a.UserId), a]));
        const denied = new Set((c.AdultUnlockDeniedUsers || []).map(norm));
        view.querySelectorAll('.hUsers tr[data-u]').forEach(tr => {
            const id = tr.dataset.u, picked = [...tr.querySelectorAll('[data-g]:checked')].map(g => g.dataset.g);
            if (picked.length) access.set(id, { UserId: id, Genres: picked });
            else access.delete(id);
            if (tr.querySelector('[data-f="unlock"]').checked) denied.delete(id);
            else denied.add(id);
        });
        c.UserChannelAccess = [...access.values()];
        c.AdultUnlockDeniedUsers = [...denied];
    }

    const liveTv = () => load('.hLiveTv', async () => {
        const o = await api('Headend/LiveTvOptions');
        return LIVETV.map(([k, r, e, type]) => field('l', k, T(r, e), o[k] ?? '', type)).join('');
    });

    // Saves the plugin settings onto the configuration as the server has it now (the PIN and the
    // Live TV buffer are written by their own endpoints).
    const save = () => run(async () => {
        const c = read(view, 'k', await ApiClient.getPluginConfiguration(ID));
        if (channelsShown) c.ChannelOverrides = channelOverrides(c.ChannelOverrides);
        if (usersShown) userSettings(c);
        Dashboard.processPluginConfigurationUpdateResult(await ApiClient.updatePluginConfiguration(ID, c));
        cfg = c;
    });

    const simple = (path, body, done) => () => run(async () => {
        const r = await api(path, body());
        if (r && r.Success === false) Dashboard.alert(r.Error || T('Eroare.', 'Error.'));
        else if (done) await done(r);
    });

    const actions = {
        status: () => { status(); keys(); alerts(); },
        restart: b => confirm(b.textContent + '?') && run(async () => {
            const r = await api('Headend/Box/Restart', { Reboot: b.dataset.a === 'reboot' });
            Dashboard.alert(r.Output || T('Gata.', 'Done.'));
            status();
        }),
        resetKeys: () => confirm(T('Uiți cheile SSH salvate?', 'Forget the saved SSH keys?')) && simple('Headend/Box/HostKey/Reset', () => ({}), keys)(),
        probe,
        saveTuner,
        reload: () => run(() => channels(true)),
        refresh: simple('Headend/Channels/Refresh', () => ({}), () => Dashboard.alert(T('Ghidul și logo-urile se reîmprospătează.', 'The guide and logos are being refreshed.'))),
        syncEpg: simple('Headend/Epg/Sync', () => ({ RefreshGuide: true }), r => {
            Dashboard.alert(r.Error || T(`Ghid sincronizat (${r.ChangedTuners} surse schimbate).`, `Guide synced (${r.ChangedTuners} sources changed).`));
            status();
        }),
        syncExternal: simple('Headend/Epg/External/Sync', () => ({}), external),
        syncIptv: simple('Headend/Iptv/Refresh', () => ({}), iptv),
        addIptv: simple('Headend/Iptv/AddTuner', () => ({}), iptv),
        setPin: simple('Headend/Adult/Pin', () => ({ Pin: $('#hPinInput').value }), () => {
            $('#hPinInput').value = '';
            status();
        }),
        clearPin: () => confirm(T('Scoți PIN-ul?', 'Remove the PIN?')) && simple('Headend/Adult/Pin', () => ({ Pin: '' }), status)(),
        applyPrefs: simple('Headend/Preferences/Apply', () => ({}), r => Dashboard.alert(T(`Aplicat pentru ${r.Count} utilizatori.`, `Applied to ${r.Count} users.`))),
        saveLiveTv: simple('Headend/LiveTvOptions', () => read(view, 'l', {}), () => Dashboard.alert(T('Opțiunile Live TV au fost salvate.', 'The Live TV options were saved.'))),
        picker,
        page: b => search(Number(b.dataset.s)),
        choose: b => savePicon({ Name: b.dataset.p }),
        clearPicon: () => savePicon({ Name: '' }),
        previewUrl: () => preview(() => api('Headend/Picons/Preview/Url', { Url: $('.hPiconUrl').value.trim() })),
        savePreview: () => savePicon({ PreviewToken: previewToken }),
        closePicker: () => $('.hPicker').close(),
        missing: () => run(missing),
        saveMissing
    };
    actions.reboot = actions.restart;

    view.addEventListener('click', e => {
        const b = e.target.closest('[data-a]');
        if (b) {
            e.preventDefault();
            actions[b.dataset.a](b);
        }
    });

    view.addEventListener('change', e => {
        const el = e.target;
        if (el.classList.contains('hTunerPick')) {
            $('.hProbe').innerHTML = '';
            picked = el.value;
            tunerLoad(picked);
        } else if (el.classList.contains('hPiconFile') && el.files[0]) {
            upload(el.files[0]);
        } else if (PATHS.includes(el.dataset.k) && el.value.trim()) {
            api('Headend/PathInfo', undefined, { Path: el.value.trim() }).then(p => {
                view.querySelector(`[data-p="${el.dataset.k}"]`).textContent = p.IsFile ? T('fișier', 'file') : p.IsDirectory ? T('director', 'folder') : T('nu există pe server (sau nu e o cale absolută)', 'not found on the server (or not an absolute path)');
            }, () => {});
        }
    });

    view.addEventListener('input', e => {
        if (e.target.classList.contains('hFilter')) {
            const q = e.target.value.trim().toLowerCase();
            view.querySelectorAll('.hChannels tr[data-n]').forEach(tr => { tr.hidden = !!q && !tr.dataset.n.includes(q); });
        } else if (e.target.classList.contains('hPiconSearch')) {
            clearTimeout(typing);
            typing = setTimeout(() => search(0), 300);
        }
    });

    view.querySelector('.headendForm').addEventListener('submit', e => {
        e.preventDefault();
        save();
        return false;
    });

    view.addEventListener('viewhide', () => clearTimeout(poll));

    view.addEventListener('viewshow', () => run(async () => {
        try {
            ro = /^ro/i.test((await api('System/Configuration')).UICulture || '');
        } catch (e) { /* keep the browser's language */ }
        cfg = await ApiClient.getPluginConfiguration(ID);
        genres = await api('Headend/Genres').catch(() => []);
        channelsShown = usersShown = false;
        picked = undefined;
        render();
        status();
        keys();
        alerts();
        channels(false);
        external();
        iptv();
        users();
        liveTv();
    }));
}
