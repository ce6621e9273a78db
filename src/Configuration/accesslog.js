const pluginId = '8b3f1a88-df36-4085-9245-e100d91908ce';
const pageSize = 50;
const numbers = ['GeoUpdateDays', 'RetentionDays', 'FailedLoginAlertThreshold'];
const texts = ['MaxMindAccountId', 'MaxMindLicenseKey'];
const flags = ['LogPlayback', 'LogAddressChanges', 'IgnoreApiKeySessions', 'AlertNewDevice', 'AlertNewCountry'];

function escape(value) {
    return value === null || value === undefined ? '' : String(value).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
}

function place(geo) {
    if (!geo) return '';
    if (geo.IsLocal) return 'local network';
    return [geo.City, geo.Country, geo.Organization].filter(x => x).join(', ');
}

function rows(body, items, cells) {
    body.innerHTML = items.map(item => '<tr>' + cells(item).map(c => '<td>' + escape(c) + '</td>').join('') + '</tr>').join('');
}

function date(value) {
    return value ? new Date(value).toLocaleString() : '';
}

export default function (view) {
    const $ = id => view.querySelector('#' + id);
    let offset = 0;

    async function showError(error) {
        $('accessLogError').textContent = error && typeof error.text === 'function' ? await error.text() : String(error);
    }

    function get(path, params) {
        return ApiClient.ajax({ type: 'GET', url: ApiClient.getUrl(path, params), dataType: 'json' });
    }

    function eventFilter() {
        return { Days: $('eventsDays').value, Kinds: $('eventsKinds').value, UserId: $('eventsUser').value, Search: $('eventsSearch').value };
    }

    function showGeo(status) {
        $('geoStatus').textContent = (status.Configured ? 'Account set. ' : 'No MaxMind account set. ')
            + (status.Ready ? 'Ready: City ' + date(status.CityBuild) + ', ASN ' + date(status.AsnBuild) + '.' : 'Not downloaded.')
            + (status.Updated ? ' Updated ' + date(status.Updated) + '.' : '')
            + (status.Error ? ' Error: ' + status.Error : '');
    }

    async function loadSettings() {
        const config = await ApiClient.getPluginConfiguration(pluginId);
        texts.concat(numbers).forEach(name => { $(name).value = config[name]; });
        flags.forEach(name => { $(name).checked = config[name]; });
    }

    async function loadEvents() {
        $('eventsCsv').href = ApiClient.getUrl('AccessLog/Events/Csv', Object.assign(eventFilter(), { api_key: ApiClient.accessToken() }));
        const page = await get('AccessLog/Events', Object.assign(eventFilter(), { Offset: offset, Limit: pageSize }));
        rows($('events'), page.Items, e => [date(e.At), e.Kind, e.UserName, e.Ip, place(e.Geo),
            e.Access ? (e.Access.ViaCloudflare ? 'Cloudflare ' + (e.Access.CloudflareColo || '') : 'direct ' + (e.Access.Host || '')) + (e.Access.SpoofedHeaders ? ' (proxy headers!)' : '') : '',
            [e.Client, e.AppVersion].filter(x => x).join(' '), e.DeviceName, e.Detail]);
        $('eventsPage').textContent = page.Total === 0 ? 'No events' : (offset + 1) + '–' + Math.min(offset + pageSize, page.Total) + ' of ' + page.Total;
        $('eventsPrev').disabled = offset === 0;
        $('eventsNext').disabled = offset + pageSize >= page.Total;
    }

    async function loadSummary() {
        const s = await get('AccessLog/Summary', { Days: $('summaryDays').value });
        $('summaryTotals').textContent = s.Events + ' events, ' + s.Users + ' users, ' + s.Addresses + ' addresses, ' + s.FailedLogins + ' failed sign-ins';
        rows($('perUser'), s.PerUser, u => [u.UserName, date(u.LastSeen), u.LastIp, place(u.LastGeo), u.Logins, u.Sessions, u.Playbacks, u.Devices, u.Countries.join(', ')]);
        rows($('perCountry'), s.PerCountry, c => [c.Name || c.Code, c.Events, c.Users.join(', ')]);
        rows($('failed'), s.Failed, f => [f.Ip, place(f.Geo), f.Attempts, f.UserNames.join(', '), date(f.Last)]);
    }

    async function loadDevices() {
        const devices = await get('AccessLog/Devices');
        rows($('devices'), devices, d => [d.UserName, d.DeviceName, [d.Client, d.AppVersion].filter(x => x).join(' '), date(d.FirstSeen), date(d.LastSeen), d.LastIp, place(d.LastGeo), d.Sessions]);
    }

    function run(action) {
        return () => {
            $('accessLogError').textContent = '';
            return action().catch(showError);
        };
    }

    $('accessLogSettings').addEventListener('submit', event => {
        event.preventDefault();
        Dashboard.showLoadingMsg();
        ApiClient.getPluginConfiguration(pluginId).then(config => {
            texts.forEach(name => { config[name] = $(name).value.trim(); });
            numbers.forEach(name => { const value = parseInt($(name).value, 10); if (!isNaN(value)) config[name] = value; });
            flags.forEach(name => { config[name] = $(name).checked; });
            return ApiClient.updatePluginConfiguration(pluginId, config);
        }).then(result => Dashboard.processPluginConfigurationUpdateResult(result), showError).finally(() => Dashboard.hideLoadingMsg());
        return false;
    });
    $('geoUpdate').addEventListener('click', run(async () => {
        Dashboard.showLoadingMsg();
        try {
            showGeo(await ApiClient.ajax({ type: 'POST', url: ApiClient.getUrl('AccessLog/Geo/Update'), dataType: 'json' }));
        } finally {
            Dashboard.hideLoadingMsg();
        }
    }));
    $('lookup').addEventListener('click', run(async () => {
        $('lookupResult').textContent = JSON.stringify(await get('AccessLog/Lookup', { Ip: $('lookupIp').value.trim() }), null, 2);
    }));
    $('summaryLoad').addEventListener('click', run(loadSummary));
    $('eventsLoad').addEventListener('click', run(() => { offset = 0; return loadEvents(); }));
    $('eventsPrev').addEventListener('click', run(() => { offset = Math.max(0, offset - pageSize); return loadEvents(); }));
    $('eventsNext').addEventListener('click', run(() => { offset += pageSize; return loadEvents(); }));
    $('devicesLoad').addEventListener('click', run(loadDevices));

    view.addEventListener('viewshow', () => {
        $('accessLogError').textContent = '';
        loadSettings().catch(showError);
        get('AccessLog/Geo').then(showGeo, showError);
        loadSummary().then(loadEvents).then(loadDevices).catch(showError);
    });
}
