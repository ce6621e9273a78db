/*
 * Serves an HTTP API under the AccessLog route, behind the RequiresElevation policy. It reads
 * recorded access events from the collector's store and returns them as a paged list, as a
 * semicolon-separated CSV download, and as per-user, per-country and failed-login summaries. It
 * also reports the geolocation databases' status, starts a database update and looks up a single
 * address. Every action except the geo status checks the license, either by returning an empty
 * page or by calling LicenseGate.Require. The event list and the CSV share Query, which combines a
 * day window from Since, an optional user id, a comma-separated kind list and a free-text search
 * through Matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AccessLog.Licensing;
using AccessLog.Localization;
using AccessLog.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AccessLog.Api;

/// <summary>
/// API-ul jurnalului de acces: evenimentele, dispozitivele și localizarea.
/// </summary>
[ApiController]
[Route("AccessLog")]
[Authorize(Policy = "RequiresElevation")]
public sealed class AccessController : ControllerBase
{
    /// <summary>
    /// Resolved on every read rather than cached, so any action that reaches it fails with a
    /// localized InvalidOperationException while Collector.Instance is null.
    /// </summary>
    private static Collector Collector =>
        Collector.Instance ?? throw new InvalidOperationException(L.T("Jurnalul de acces nu e pornit.", "The access log is not running."));

    /// <summary>
    /// Evenimentele filtrate, în pagini.
    /// </summary>
    [HttpGet("Events")]
    public object GetEvents([FromQuery] GetEvents? request)
    {
        // A request with no query parameters can bind as null; a default request keeps the member
        // reads below from throwing.
        request ??= new GetEvents();

        // Fără licență activă, jurnalul rămâne nevăzut.
        if (!LicenseGate.AllowsFull)
        {
            // The store is never queried here, so without the license nothing about the events
            // leaks.
            return new EventPage();
        }

        var matching = Query(request);
        // Total counts every match before paging. A negative Offset acts as 0 and Limit is held to
        // 1..5000, so Offset -3 with Limit 0 returns only the first event, and Limit 9000 returns
        // at most 5000.
        return new EventPage
        {
            Total = matching.Count,
            Items = matching.Skip(Math.Max(0, request.Offset)).Take(Math.Clamp(request.Limit, 1, 5000)).ToList(),
        };
    }

    /// <summary>
    /// Aceleași evenimente descărcabile, în format CSV.
    /// </summary>
    [HttpGet("Events/Csv")]
    public object GetEventsCsv([FromQuery] GetEventsCsv? request)
    {
        request ??= new GetEventsCsv();

        LicenseGate.Require();
        var export = new StringBuilder();
        // The header has 26 columns in the same order as the row array below; adding or moving a
        // field means changing both.
        export.AppendLine(L.T(
            "Data (UTC);Tip;Utilizator;IP;Rețea locală;Țara;Regiune;Oraș;Latitudine;Longitudine;Precizie km;ASN;Furnizor;Prin Cloudflare;Centru Cloudflare;Țara Cloudflare;Adresa folosită;User-Agent;Antete proxy suspecte;Aplicație;Versiune;Dispozitiv;Id dispozitiv;Detaliu;Dispozitiv nou;Țară nouă",
            "Date (UTC);Type;User;IP;Local network;Country;Region;City;Latitude;Longitude;Accuracy km;ASN;Provider;Via Cloudflare;Cloudflare data center;Cloudflare country;Address used;User-Agent;Suspicious proxy headers;App;Version;Device;Device ID;Detail;New device;New country"));

        // The localized yes/no words are computed once and reused for every row.
        var yes = L.T("da", "yes");
        var no = L.T("nu", "no");
        foreach (var e in Query(request))
        {
            // Numbers use the invariant culture, so decimals keep a point and cannot clash with
            // the ';' separator. Via Cloudflare stays empty when there is no access info rather
            // than saying no, and the suspicious-headers column holds only yes or empty.
            export.AppendLine(string.Join(';', new string?[]
            {
                e.At.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                e.Kind,
                e.UserName,
                e.Ip,
                e.Geo.IsLocal ? yes : no,
                e.Geo.Country,
                e.Geo.Region,
                e.Geo.City,
                e.Geo.Latitude?.ToString(CultureInfo.InvariantCulture),
                e.Geo.Longitude?.ToString(CultureInfo.InvariantCulture),
                e.Geo.AccuracyKm?.ToString(CultureInfo.InvariantCulture),
                e.Geo.Asn?.ToString(CultureInfo.InvariantCulture),
                e.Geo.Organization,
                e.Access is null ? null : (e.Access.ViaCloudflare ? yes : no),
                e.Access?.CloudflareColo,
                e.Access?.CloudflareCountry,
                e.Access?.Host,
                e.Access?.UserAgent,
                (e.Access?.SpoofedHeaders ?? false) ? yes : null,
                e.Client,
                e.AppVersion,
                e.DeviceName,
                e.DeviceId,
                e.Detail,
                e.NewDevice ? yes : no,
                e.NewCountry ? yes : no,
            }.Select(Cell)));
        }

        // The byte order mark flags the bytes as UTF-8 for readers that look for it. The file name
        // uses the server's local date, while the rows are in UTC.
        return File(
            Encoding.UTF8.GetBytes("\uFEFF" + export),
            "text/csv; charset=utf-8",
            L.T("jurnal-acces-", "access-log-") + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv");
    }

    /// <summary>
    /// Dispozitivele cunoscute.
    /// </summary>
    [HttpGet("Devices")]
    public object GetDevices([FromQuery] GetDevices? request)
    {
        request ??= new GetDevices();

        LicenseGate.Require();
        // The device list comes straight from the store, with no day window or other filter.
        return Collector.Store.Devices();
    }

    /// <summary>
    /// Rezumat pentru interval: evenimente, utilizatori, adrese, localizări, încercări eșuate.
    /// </summary>
    [HttpGet("Summary")]
    public object GetSummary([FromQuery] GetSummary? request)
    {
        request ??= new GetSummary();

        LicenseGate.Require();
        // Only the day window applies here; user, kind and search filters are not used by the
        // summary.
        var matching = Collector.Store.Events(Since(request.Days));
        // Users and Addresses count distinct non-null values across the whole window.
        var summary = new AccessSummary
        {
            Events = matching.Count,
            Users = matching.Where(e => e.UserId is not null).Select(e => e.UserId).Distinct().Count(),
            Addresses = matching.Where(e => e.Ip is not null).Select(e => e.Ip).Distinct().Count(),
            FailedLogins = matching.Count(e => e.Kind == EventKinds.LoginFailed),
        };

        // Fiecare utilizator: ultima activitate, adresa, localizarea, câte înregistrări
        // și câte sesiuni.
        var knownDevices = Collector.Store.Devices();
        // Events with a null or empty user id get no per-user row.
        foreach (var group in matching.Where(e => !string.IsNullOrEmpty(e.UserId)).GroupBy(e => e.UserId!))
        {
            // GroupBy keeps the source order, so this is whichever of the user's events the store
            // listed first, and the Last* fields below come from it.
            var last = group.First();
            // LastSeen is the latest LastSeen among the user's known devices, which the window
            // does not limit, and it falls back to this event's time when the user has no devices.
            // For example, devices seen at 10:00 and 12:00 with an event at 11:00 give 12:00.
            summary.PerUser.Add(new UserSummary
            {
                UserId = group.Key,
                UserName = last.UserName,
                LastSeen = knownDevices
                    .Where(d => d.UserId == group.Key)
                    .Select(d => d.LastSeen)
                    .DefaultIfEmpty(last.At)
                    .Max(),
                LastIp = last.Ip,
                LastGeo = last.Geo,
                LastClient = last.Client,
                LastDevice = last.DeviceName,
                Logins = group.Count(e => e.Kind == EventKinds.Login),
                Sessions = group.Count(e => e.Kind == EventKinds.SessionStart),
                Playbacks = group.Count(e => e.Kind == EventKinds.Playback),
                Devices = group.Where(e => e.DeviceId is not null).Select(e => e.DeviceId).Distinct().Count(),
                Addresses = group.Where(e => e.Ip is not null).Select(e => e.Ip).Distinct().Count(),
                Countries = group.Where(e => e.Geo.Country is not null).Select(e => e.Geo.Country!).Distinct().ToList(),
            });
        }

        // Sorted after the loop so the most recently seen users come first.
        summary.PerUser = [.. summary.PerUser.OrderByDescending(u => u.LastSeen)];

        // Events without a country code are left out. The name comes from the group's first event,
        // and names from failed logins are excluded so attempted user names are not listed as real
        // users.
        summary.PerCountry = [..matching.Where(e => e.Geo.CountryCode is not null)
            .GroupBy(e => e.Geo.CountryCode!)
            .Select(g => new CountrySummary
            {
                Code = g.Key,
                Name = g.First().Geo.Country,
                Events = g.Count(),
                Users = g.Where(e => e.UserName is not null && e.Kind != EventKinds.LoginFailed)
                    .Select(e => e.UserName!).Distinct().ToList(),
            })
            .OrderByDescending(c => c.Events)];

        // One row per address with failed logins, holding the user names tried. Sorting is stable,
        // so ties keep group order, and only the 50 busiest addresses are kept.
        summary.Failed =
        [
            ..matching.Where(e => e.Kind == EventKinds.LoginFailed && e.Ip is not null)
                .GroupBy(e => e.Ip!)
                .Select(g => new FailedSummary
                {
                    Ip = g.Key,
                    Geo = g.First().Geo,
                    Attempts = g.Count(),
                    UserNames = [.. g.Where(e => e.UserName is not null).Select(e => e.UserName!).Distinct()],
                    Last = g.First().At,
                })
                .OrderByDescending(f => f.Attempts)
                .Take(50),
        ];

        return summary;
    }

    /// <summary>
    /// Starea bazelor de localizare: dacă sunt active, ce versiune au, când s-au actualizat.
    /// </summary>
    [HttpGet("Geo")]
    public object GetGeoStatus([FromQuery] GetGeoStatus? request)
    {
        request ??= new GetGeoStatus();

        // No license check here, but Status still throws if the collector is not running.
        return Status();
    }

    /// <summary>
    /// Descarcă acum ultimele baze de localizare de la MaxMind.
    /// </summary>
    [HttpPost("Geo/Update")]
    public async Task<object> PostUpdateGeo([FromBody] UpdateGeo? request)
    {
        request ??= new UpdateGeo();

        LicenseGate.Require();
        try
        {
            // CancellationToken.None lets the download run on even if the caller disconnects. Only
            // the listed exception types are swallowed and end in a status reply; any other
            // exception propagates.
            await Collector.UpdateGeoAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or TaskCanceledException)
        {
            // Eroarea e deja reținută de serviciu; o întoarcem în stare.
        }

        return Status();
    }

    /// <summary>
    /// Localizează o adresă cu bazele active.
    /// </summary>
    [HttpGet("Lookup")]
    public object GetLookupAddress([FromQuery] LookupAddress? request)
    {
        request ??= new LookupAddress();

        LicenseGate.Require();
        return Collector.Geo.Locate(request.Ip);
    }

    private static GeoStatus Status()
    {
        // With no plugin instance, a default configuration is read instead. Configured needs both
        // the account id and the license key to be non-blank.
        var configuration = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        var collector = Collector;

        // Ready reflects only the city database; the ASN build is reported but does not affect it.
        return new GeoStatus
        {
            Configured = !string.IsNullOrWhiteSpace(configuration.MaxMindAccountId) && !string.IsNullOrWhiteSpace(configuration.MaxMindLicenseKey),
            Ready = collector.Geo.HasCity,
            CityBuild = collector.Geo.CityBuild,
            AsnBuild = collector.Geo.AsnBuild,
            Updated = collector.GeoUpdated,
            Error = collector.GeoError,
        };
    }

    private static List<AccessEvent> Query(EventQuery query)
    {
        var since = Since(query.Days);
        // "login, Playback,," yields {login, Playback}: entries are trimmed, empty ones dropped
        // and matching ignores case. An empty set means every kind.
        var kinds = (query.Kinds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A search of only spaces trims to empty and turns the text filter off.
        var search = query.Search?.Trim();

        // All four conditions must hold; the user id comparison ignores case.
        return Collector.Store.Events(e =>
            since(e)
            && (string.IsNullOrEmpty(query.UserId) || string.Equals(e.UserId, query.UserId, StringComparison.OrdinalIgnoreCase))
            && (kinds.Count == 0 || kinds.Contains(e.Kind))
            && (string.IsNullOrEmpty(search) || Matches(e, search)));
    }

    private static Func<AccessEvent, bool> Since(int days)
    {
        // Zero or a negative day count means no time limit.
        if (days <= 0)
        {
            return static _ => true;
        }

        // The cutoff is fixed when the filter is built. Days = 7 keeps events at or after now
        // minus seven days.
        var since = DateTimeOffset.UtcNow.AddDays(-days);
        return e => e.At >= since;
    }

    /// <summary>
    /// Case-insensitive substring match over the listed fields. The synthetic "cloudflare"/"direct"
    /// value lets a search pick the connection route, and events without access info match neither
    /// word.
    /// </summary>
    internal static bool Matches(AccessEvent e, string search) =>
        new[]
        {
            e.UserName,
            e.Ip,
            e.Geo.Country,
            e.Geo.CountryCode,
            e.Geo.Region,
            e.Geo.City,
            e.Geo.Organization,
            e.Client,
            e.AppVersion,
            e.DeviceName,
            e.DeviceId,
            e.Detail,
            e.Access?.Host,
            e.Access?.UserAgent,
            e.Access?.CloudflareColo,
            e.Access is null ? null : (e.Access.ViaCloudflare ? "cloudflare" : "direct"),
        }.Any(v => v is not null && v.Contains(search, StringComparison.OrdinalIgnoreCase));

    private static string Cell(string? value)
    {
        // Null and empty values both become an empty cell.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Protejăm împotriva execuției de formule în Excel.
        if (value[0] is '=' or '+' or '-' or '@')
        {
            // A leading =, +, - or @ gets an apostrophe, so a value such as "-26.2" is written as
            // "'-26.2".
            value = "'" + value;
        }

        // Values holding a quote, semicolon or line break are wrapped in quotes with inner quotes
        // doubled, so a"b;c becomes "a""b;c".
        return value.IndexOfAny(['"', ';', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    }
}
