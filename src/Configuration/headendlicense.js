// Pagina Licență: statusul licenței, cererile către serverul de licențe și jurnalul pentru suport.
// Limba serverului (UICulture), ca pagina principală; altfel a browserului.
let ro = (document.documentElement.lang || navigator.language || '').toLowerCase().startsWith('ro');
const t = (r, e) => (ro ? r : e);
// Jellyfin răspunde cu PascalCase; se acceptă și camelCase.
const v = (o, k) => (o[k] !== undefined ? o[k] : o[k.charAt(0).toLowerCase() + k.slice(1)]);
const when = (d) => (d ? new Date(d).toLocaleString() : '—');

function api(path, method, body, dataType) {
    return ApiClient.fetch({
        url: ApiClient.getUrl('Headend/License/' + path),
        type: method,
        data: body ? JSON.stringify(body) : undefined,
        contentType: 'application/json',
        dataType: dataType === undefined ? 'json' : dataType
    });
}

export default function (view) {
    const $ = (id) => view.querySelector('#' + id);
    const translate = () => view.querySelectorAll('[data-ro]').forEach((el) => { el.textContent = t(el.dataset.ro, el.dataset.en); });

    const fail = (target) => (e) => { $(target).textContent = t('Eroare: ', 'Error: ') + (e && (e.status || e.message) || e); };

    async function load() {
        const s = await api('Status', 'GET');
        $('hlVersion').textContent = v(s, 'PluginVersion');
        $('hlConsent').checked = !!v(s, 'AutoSendLogs');
        $('hlStatus').textContent = [
            t('Mod: ', 'Mode: ') + v(s, 'Mode') + (v(s, 'AllowsFull') ? '' : ' — ' + v(s, 'Reason')),
            t('Cheie: ', 'Key: ') + (v(s, 'KeyMasked') || '—'),
            t('Expiră: ', 'Expires: ') + when(v(s, 'ExpiresAt')),
            t('Grație până la: ', 'Grace until: ') + when(v(s, 'GraceUntil')),
            t('Ultima verificare: ', 'Last check: ') + when(v(s, 'LastCheckAt')) + (v(s, 'LastError') ? ' — ' + v(s, 'LastError') : ''),
            t('Id server: ', 'Server id: ') + v(s, 'ServerId'),
            t('Ultimul jurnal trimis: ', 'Last log sent: ') + when(v(s, 'LastLogUploadAt'))
        ].join('\n');
    }

    async function flow(name) {
        const body = { Email: $('hlEmail').value, Key: $('hlKey').value, Locale: ro ? 'ro' : 'en' };
        const r = await api(name, 'POST', body);
        const url = v(r, 'CheckoutUrl');
        $('hlResult').textContent = v(r, 'Status') + (v(r, 'Message') ? ': ' + v(r, 'Message') : '') + (url ? ' — ' + url : '');
        if (url) {
            window.open(url, '_blank');
        }
        await load();
    }

    async function download(format) {
        const url = ApiClient.getUrl('Headend/License/Logs/Export', { format: format, full: $('hlFull').checked });
        const response = await ApiClient.fetch({ url: url, type: 'GET' });
        const link = document.createElement('a');
        link.href = URL.createObjectURL(await response.blob());
        link.download = 'jf-headend-log.' + (format === 'gz' ? 'txt.gz' : 'zip');
        link.click();
        URL.revokeObjectURL(link.href);
    }

    view.querySelectorAll('[data-flow]').forEach((b) => {
        b.addEventListener('click', () => flow(b.dataset.flow).catch(fail('hlResult')));
    });
    $('hlTail').addEventListener('click', () => {
        ApiClient.fetch({ url: ApiClient.getUrl('Headend/License/Logs/Tail', { lines: 500 }), type: 'GET', dataType: 'json' })
            .then((r) => { $('hlLog').textContent = v(r, 'File') + '\n\n' + v(r, 'Text'); })
            .catch(fail('hlLogResult'));
    });
    $('hlZip').addEventListener('click', () => download('zip').catch(fail('hlLogResult')));
    $('hlGz').addEventListener('click', () => download('gz').catch(fail('hlLogResult')));
    $('hlSend').addEventListener('click', () => {
        api('Logs/Send', 'POST', { Note: $('hlNote').value })
            .then((r) => { $('hlLogResult').textContent = v(r, 'Status'); return load(); })
            .catch(fail('hlLogResult'));
    });
    $('hlConsent').addEventListener('change', () => {
        api('Logs/Consent', 'POST', { Enabled: $('hlConsent').checked }).then(load).catch(fail('hlLogResult'));
    });

    view.addEventListener('viewshow', () => {
        ApiClient.fetch({ url: ApiClient.getUrl('System/Configuration'), type: 'GET', dataType: 'json' })
            .then((c) => { ro = /^ro/i.test(c.UICulture || ''); }, () => {})
            .then(() => { translate(); return load(); }).catch(fail('hlResult'));
    });
}
