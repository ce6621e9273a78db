const shown = ['Mode', 'AllowsFull', 'Cause', 'KeyMasked', 'Kind', 'Status', 'Products', 'ExpiresAt', 'GraceUntil', 'UpdatesUntil',
    'LastCheckAt', 'LastCheckOkAt', 'LastError', 'ActionError', 'LastAction', 'PluginVersion', 'LatestVersion', 'UpdateAvailable',
    'LatestReason', 'LockedRunning', 'RollbackVersion', 'RollbackAllowed', 'AutoUpdate', 'ClaimPending', 'ServerId', 'LastLogUploadAt'];

function escape(value) {
    return value === null || value === undefined ? '' : String(value).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
}

function link(url, text) {
    return url ? '<a href="' + escape(url) + '" target="_blank" rel="noopener">' + escape(text) + '</a> ' : '';
}

export default function (view) {
    const $ = id => view.querySelector('#' + id);

    async function showError(error) {
        $('licenseError').textContent = error && typeof error.text === 'function' ? await error.text() : String(error);
    }

    function post(path, body) {
        return ApiClient.ajax({ type: 'POST', url: ApiClient.getUrl('AccessLog/License/' + path), data: JSON.stringify(body || {}), contentType: 'application/json', dataType: 'json' });
    }

    function showStatus(s) {
        $('licenseReason').textContent = s.Reason;
        $('licenseStatus').innerHTML = shown.filter(k => s[k] !== null && s[k] !== undefined && s[k] !== '')
            .map(k => '<tr><th>' + k + '</th><td>' + escape(Array.isArray(s[k]) ? s[k].join(', ') : s[k]) + '</td></tr>').join('');
        $('licenseLinks').innerHTML = link(s.CheckoutUrl, 'Finish the payment') + link(s.UpgradeUrl, 'Upgrade') + link(s.AccountUrl, 'Account') + link(s.PricingUrl, 'Pricing');
        $('consent').checked = s.AutoSendLogs;
    }

    function run(action) {
        return () => {
            $('licenseError').textContent = '';
            Dashboard.showLoadingMsg();
            return action().catch(showError).finally(() => Dashboard.hideLoadingMsg());
        };
    }

    function load() {
        return ApiClient.ajax({ type: 'GET', url: ApiClient.getUrl('AccessLog/License/Status'), dataType: 'json' }).then(showStatus);
    }

    function flow(path, body) {
        return run(async () => {
            const r = await post(path, body());
            $('flowResult').textContent = [r.Status, r.Message].concat(Object.entries(r.Errors || {}).map(([k, v]) => k + ': ' + v.join(' '))).filter(x => x).join('\n');
            if (r.CheckoutUrl) window.open(r.CheckoutUrl, '_blank', 'noopener');
            await load();
        });
    }

    function exportUrl() {
        return ApiClient.getUrl('AccessLog/License/Logs/Export', { Format: $('exportFormat').value, Full: $('exportFull').checked, api_key: ApiClient.accessToken() });
    }

    $('activate').addEventListener('click', run(async () => showStatus(await post('Activate', { Key: $('licenseKey').value.trim() }))));
    $('trial').addEventListener('click', flow('Trial', () => ({ Email: $('email').value.trim(), Plan: $('plan').value, PlanProduct: $('product').value })));
    $('checkout').addEventListener('click', flow('Checkout', () => ({ Email: $('email').value.trim(), Kind: $('kind').value, Product: $('product').value })));
    view.querySelectorAll('[data-action]').forEach(button => button.addEventListener('click', run(async () => showStatus(await post(button.getAttribute('data-action'))))));
    $('tail').addEventListener('click', run(async () => {
        const tail = await ApiClient.ajax({ type: 'GET', url: ApiClient.getUrl('AccessLog/License/Logs/Tail', { Lines: 400 }), dataType: 'json' });
        $('logTail').textContent = tail.File + ' (' + tail.TotalLines + ')\n' + tail.Text;
    }));
    $('exportFormat').addEventListener('change', () => { $('export').href = exportUrl(); });
    $('exportFull').addEventListener('change', () => { $('export').href = exportUrl(); });
    $('send').addEventListener('click', run(async () => {
        const r = await ApiClient.ajax({ type: 'POST', url: ApiClient.getUrl('AccessLog/License/Logs/Send'), data: JSON.stringify({ Note: $('sendNote').value }), contentType: 'application/json', dataType: 'json' });
        $('logResult').textContent = r.Status;
    }));
    $('consent').addEventListener('change', run(async () => {
        const r = await post('Logs/Consent', { Enabled: $('consent').checked });
        $('logResult').textContent = r.AutoSendLogs ? 'Automatic sending is on.' : 'Automatic sending is off.';
    }));

    view.addEventListener('viewshow', () => {
        $('licenseError').textContent = '';
        $('export').href = exportUrl();
        load().catch(showError);
    });
}
