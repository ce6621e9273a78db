/*
 * Records sign-ins, failed sign-ins, session starts and ends, address changes and playback starts
 * into an AccessStore, adds geolocation and request details, and raises Jellyfin activity alerts
 * for suspicious cases. StartAsync creates the store and locator, publishes Instance for the login
 * consumers and subscribes to session events. Each event is built as a draft on the calling thread
 * and finished on a background task after a short delay, one draft at a time. A timer and
 * configuration changes drive MaintainAsync, which flushes and prunes the store and re-downloads
 * GeoLite2 when it is stale; Dispose unsubscribes and flushes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AccessLog.Geo;
using AccessLog.Licensing;
using AccessLog.Localization;
using AccessLog.Network;
using AccessLog.Storage;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Dto;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AccessLog;

/// <summary>
/// Asculta evenimentele de autentificare si de sesiune si scrie cine, cand si de unde s-a
/// conectat. Foloseste numai API-ul public Jellyfin: ISessionManager (SessionInfo), evenimentul
/// AuthenticationResult si evenimentele de sesiune.
/// </summary>
public sealed class Collector : IHostedService, IDisposable
{
    /// <summary>
    /// Window for counting failed sign-ins from one address; the alert text says "15 minutes"
    /// literally, so both must change together.
    /// </summary>
    private static readonly TimeSpan FailedWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Pause in Later between building a draft and geolocating it, matching it against Requests and
    /// adding it to the store.
    /// </summary>
    private static readonly TimeSpan RequestLogDelay = TimeSpan.FromSeconds(1);

    private readonly ISessionManager _sessions;
    private readonly IActivityManager _activity;
    private readonly ILogger _logger;
    private Timer? _timer;
    /// <summary>
    /// Starts at the default value, so the first stale check in MaintainAsync always passes the
    /// retry interval.
    /// </summary>
    private DateTimeOffset _lastGeoUpdate;

    // Scrierile in jurnal se fac pe rand, in ordinea in care au sosit
    private readonly SemaphoreSlim _order = new(1, 1);

    /// <summary>
    /// Supplies the device's last address when a session reports none, and the request details
    /// matched by device and address.
    /// </summary>
    public RequestTracker Requests { get; } = new();
    // ASN-ul public al Cloudflare; o conexiune de aici e WARP/VPN si ascunde adresa reala.
    public const long CloudflareAsn = 13335;

    /// <summary>
    /// Only keeps the dependencies; the store, locator, subscriptions and timer are created in Run
    /// when the host starts.
    /// </summary>
    public Collector(
        ISessionManager sessions,
        IActivityManager activity,
        ILoggerFactory loggerFactory,
        IServerConfigurationManager configuration)
    {
        L.Use(configuration);
        _sessions = sessions;
        _activity = activity;
        _logger = loggerFactory.CreateLogger("AccessLog");
    }

    /// <summary>
    /// Set at the end of Run, after Store and Geo are loaded; the login consumers reach the
    /// collector only through it, so events arriving before that are dropped.
    /// </summary>
    public static Collector? Instance { get; private set; }
    public AccessStore? Store { get; private set; }
    public GeoLocator? Geo { get; private set; }
    /// <summary>
    /// Message of the last failed download, null after a success; while set, MaintainAsync retries
    /// after 14 minutes instead of 6 hours.
    /// </summary>
    public string? GeoError { get; private set; }
    public DateTimeOffset? GeoUpdated { get; private set; }

    /// <summary>
    /// Read anew on each use; with no plugin instance, the defaults of a fresh PluginConfiguration
    /// apply, for example a threshold of 5.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        // Store and Geo must exist before Instance is published and handlers subscribe, because
        // the handlers dereference them with the null-forgiving operator.
        var plugin = Plugin.Instance ?? throw new InvalidOperationException(L.T("Plugin-ul nu e încărcat.", "The plugin is not loaded."));
        Store = new AccessStore(plugin.StoreDirectory);
        Store.Load(Settings.RetentionDays);
        Geo = new GeoLocator(plugin.GeoDirectory);
        Geo.Load();
        Instance = this;

        _sessions.SessionStarted += OnSessionStarted;
        _sessions.SessionEnded += OnSessionEnded;
        _sessions.SessionActivity += OnSessionActivity;
        _sessions.PlaybackStart += OnPlaybackStart;

        Plugin.ConfigurationChanged += OnConfigurationChanged;

        // First maintenance runs 30 seconds after start, then every 15 minutes; the task is
        // discarded because MaintainAsync catches its own exceptions.
        _timer = new Timer(_ => _ = MaintainAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(15));
    }

    /// <summary>
    /// Also called from StopAsync; removes the same handlers added in Run and flushes the store.
    /// </summary>
    public void Dispose()
    {
        _sessions.SessionStarted -= OnSessionStarted;
        _sessions.SessionEnded -= OnSessionEnded;
        _sessions.SessionActivity -= OnSessionActivity;
        _sessions.PlaybackStart -= OnPlaybackStart;
        Plugin.ConfigurationChanged -= OnConfigurationChanged;
        _timer?.Dispose();
        Store?.Flush();
    }

    private void OnConfigurationChanged(object? sender, EventArgs e)
    {
        // force skips both the staleness and the retry checks, so new MaxMind credentials trigger
        // a download at once.
        _ = MaintainAsync(force: true);
    }

    // --- evenimente ---------------------------------------------------------

    public void OnLogin(AuthenticationResultEventArgs e)
    {
        // The event carries only a DTO; the live SessionInfo is found by id, and if the session is
        // gone Record gets null and drops the event.
        var dto = e.SessionInfo;
        var session = dto is null
            ? null
            : _sessions.Sessions.FirstOrDefault(x => x.Id == dto.Id);
        Record(
            EventKinds.Login,
            session,
            e.User?.Id is { } id && id != Guid.Empty ? id.ToString("N") : null,
            e.User?.Name);
    }

    // O autentificare esuata nu are sesiune si nici utilizator valid, insa are adresa, aplicatia
    // si dispozitivul.
    public void OnLoginFailed(AuthenticationRequestEventArgs request)
    {
        var ip = request.RemoteEndPoint;
        var draft = new AccessEvent
        {
            At = DateTimeOffset.UtcNow,
            Kind = EventKinds.LoginFailed,
            UserName = request.Username,
            Ip = ip,
            Client = request.App,
            AppVersion = request.AppVersion,
            DeviceName = request.DeviceName,
            DeviceId = request.DeviceId,
        };
        // Runs after Store.Add, so the store already holds this attempt when counting. The alert
        // fires only when the count equals the threshold exactly: with 5, the fifth failure within
        // 15 minutes alerts and the sixth does not; 0 turns it off.
        Later(draft, item =>
        {
            var threshold = Settings.FailedLoginAlertThreshold;
            if (threshold > 0 && ip is not null && Store!.FailedLogins(ip, FailedWindow) == threshold)
            {
                Alert(
                    L.T("Parole greșite repetate de la " + ip, "Repeated wrong passwords from " + ip),
                    L.T($"{threshold} autentificări eșuate în 15 minute de la {ip}{Place(item)}, ultima pentru „{request.Username}” ({request.App}, {request.DeviceName}).", $"{threshold} failed sign-ins in 15 minutes from {ip}{Place(item)}, the last one for \"{request.Username}\" ({request.App}, {request.DeviceName})."),
                    error: true);
            }
        });
    }

    private void OnSessionStarted(object? sender, SessionEventArgs e)
    {
        Record(EventKinds.SessionStart, e.SessionInfo, UserKey(e.SessionInfo), e.SessionInfo?.UserName);
    }

    private void OnSessionEnded(object? sender, SessionEventArgs e)
    {
        Record(EventKinds.SessionEnd, e.SessionInfo, UserKey(e.SessionInfo), e.SessionInfo?.UserName);
    }

    private void OnSessionActivity(object? sender, SessionEventArgs e)
    {
        var s = e.SessionInfo;
        // Activity without a user or a device id is ignored entirely, including the last-seen
        // update.
        if (s is null || s.UserId == Guid.Empty || string.IsNullOrEmpty(s.DeviceId))
        {
            return;
        }

        Safe(() =>
        {
            // Keys the last-seen time by user in 32-digit form without hyphens and by device.
            Store!.Touch(s.UserId.ToString("N"), s.DeviceId, DateTimeOffset.UtcNow);

            var ip = s.RemoteEndPoint?.ToString();
            if (!Settings.LogAddressChanges || ip is null)
            {
                return;
            }
            // Compared with the last stored event of this session; an event with no address never
            // triggers a change, and the old address goes into Detail.
            var last = Store.LastForSession(s.Id);
            if (last?.Ip is not null && last.Ip != ip)
            {
                Record(EventKinds.AddressChange, s, s.UserId.ToString("N"), s.UserName, detail: last.Ip);
            }
        });
    }

    private void OnPlaybackStart(object? sender, PlaybackProgressEventArgs e)
    {
        if (!Settings.LogPlayback || e.Session is null)
        {
            return;
        }

        // An episode with a series name gives "Series — Episode"; any other item gives its name;
        // no item leaves the title null.
        var title = e.Item switch
        {
            Episode ep when !string.IsNullOrEmpty(ep.SeriesName)
                => ep.SeriesName + " — " + ep.Name,
            not null => e.Item.Name,
            _ => null,
        };

        Record(EventKinds.Playback, e.Session, UserKey(e.Session), e.Session.UserName, detail: title);
    }

    private static string? UserKey(SessionInfo? session) =>
        session is null || session.UserId == Guid.Empty ? null : session.UserId.ToString("N");

    /// <summary>
    /// Scrie un eveniment si, daca e ceva demn de avertizare (tara noua, dispozitiv nou, antete de
    /// proxy), creeaza o alerta in Dashboard -&gt; Activity.
    /// </summary>
    private void Record(
        string kind,
        SessionInfo? session,
        string? userId,
        string? userName,
        string? detail = null)
    {
        // Sign-ins whose session is no longer listed arrive here as null and are not recorded.
        if (session is null)
        {
            return;
        }

        // Cheia API si conexiunile interne intra ca sesiuni fara utilizator
        if (Settings.IgnoreApiKeySessions && session.UserId == Guid.Empty && string.IsNullOrEmpty(userId))
        {
            return;
        }

        // When the session has no remote address, the last address Requests saw for the device is
        // used instead.
        var draft = new AccessEvent
        {
            At = DateTimeOffset.UtcNow,
            Kind = kind,
            UserId = userId,
            UserName = userName,
            Ip = string.IsNullOrEmpty(session.RemoteEndPoint) ? Requests.LastIp(session.DeviceId) : session.RemoteEndPoint,
            Client = session.Client,
            AppVersion = session.ApplicationVersion,
            DeviceName = session.DeviceName,
            DeviceId = session.DeviceId,
            SessionId = session.Id,
            Detail = detail,
        };

        Later(draft, item =>
        {
            // No alerts while Store.Learning is true, and never for playback or session end
            // events.
            if (Store!.Learning || kind is EventKinds.Playback or EventKinds.SessionEnd)
            {
                return;
            }
            var settings = Settings;

            // O cerere care nu a trecut prin Cloudflare, dar are antete de proxy, poate avea adresa falsificata
            if (item.Access?.SpoofedHeaders == true && kind is EventKinds.Login or EventKinds.SessionStart)
            {
                // Only sign-ins and session starts are checked for proxy headers on a direct
                // connection.
                Alert(
                    L.T("Conexiune directă cu antete de proxy pentru " + userName,
                        "Direct connection with proxy headers for " + userName),
                    L.T($"Cererea nu a trecut prin Cloudflare, dar are antete de proxy ({item.Access.ForwardedFor ?? "CF-Connecting-IP"}), deci adresa raportată {item.Ip} poate fi falsă. Adresa folosită: {item.Access.Host}. ",
                        $"The request did not go through Cloudflare but carries proxy headers ({item.Access.ForwardedFor ?? "CF-Connecting-IP"}), so the reported address {item.Ip} may be forged. Address used: {item.Access.Host}. ")
                    + Describe(item),
                    error: true);
            }

            // A new country takes precedence: a new device in a new country raises only the
            // country alert.
            if (item.NewCountry && settings.AlertNewCountry)
            {
                Alert(L.T(userName + " s-a conectat dintr-o țară nouă: " + item.Geo.Country, userName + " signed in from a new country: " + item.Geo.Country), Describe(item), error: true);
            }
            else if (item.NewDevice && settings.AlertNewDevice)
            {
                Alert(L.T(userName + " s-a conectat de pe un dispozitiv nou", userName + " signed in from a new device"), Describe(item), error: false);
            }
        });
    }

    // Evenimentul se scrie dupa o scurta asteptare, pe rand, iar apoi se evalueaza avertizarile
    private void Later(AccessEvent draft, Action<AccessEvent> after)
    {
        // Without a full license nothing is written, so failed-login counts and alerts stop as
        // well.
        if (!LicenseGate.AllowsFull)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            await Task.Delay(RequestLogDelay).ConfigureAwait(false);
            // The single slot lets one draft at a time be located, matched, added and checked for
            // alerts, so each failed-login count sees the earlier writes.
            await _order.WaitAsync().ConfigureAwait(false);
            try
            {
                // Safe keeps an exception from ending the task, and the finally releases the slot
                // even when the callback fails.
                Safe(() =>
                {
                    draft.Geo = Geo!.Locate(draft.Ip);
                    draft.Access = Requests.Find(draft.DeviceId, draft.Ip);
                    after(Store!.Add(draft));
                });
            }
            finally
            {
                _order.Release();
            }
        });
    }

    /// <summary>
    /// Builds the parenthesized suffix for alert texts, for example " (City, Country; Org; direct
    /// to host)"; a missing city leaves only the country, and with nothing known it returns an
    /// empty string.
    /// </summary>
    private static string Place(AccessEvent item)
    {
        var g = item.Geo;
        var parts = new List<string>();
        if (g.IsLocal)
        {
            parts.Add(L.T("rețeaua locală", "local network"));
        }
        else if (g.Country is not null)
        {
            parts.Add(string.Join(", ", new[] { g.City, g.Country }.Where(x => !string.IsNullOrEmpty(x))));
        }
        if (g.Organization is not null)
        {
            // For the Cloudflare ASN the organization name is replaced by a note that the real
            // address is hidden.
            parts.Add(g.Asn == CloudflareAsn
                ? L.T("Cloudflare WARP/VPN, adresa reală ascunsă", "Cloudflare WARP/VPN, real address hidden")
                : g.Organization);
        }
        if (item.Access is { } access)
        {
            parts.Add(access.ViaCloudflare ? L.T("prin Cloudflare ", "via Cloudflare ") + access.CloudflareColo : L.T("direct pe ", "direct to ") + access.Host);
        }
        return parts.Count == 0 ? string.Empty : " (" + string.Join("; ", parts) + ")";
    }

    private static string Describe(AccessEvent item)
        => L.T($"{item.Client} {item.AppVersion} pe „{item.DeviceName}”, de la {item.Ip}{Place(item)}.", $"{item.Client} {item.AppVersion} on \"{item.DeviceName}\", from {item.Ip}{Place(item)}.");

    /// <summary>
    /// Waits synchronously for the activity entry while the caller still holds the ordering slot;
    /// failures are only logged.
    /// </summary>
    private void Alert(string name, string overview, bool error)
    {
        try
        {
            // ShortOverview is kept to 120 characters: 117 characters followed by "...".
            _activity.CreateAsync(new Jellyfin.Database.Implementations.Entities.ActivityLog(name, "AccessLogAlert", Guid.Empty)
                {
                    Overview = overview,
                    ShortOverview = overview.Length > 120 ? overview[..117] + "..." : overview,
                    LogSeverity = error ? LogLevel.Error : LogLevel.Warning,
                })
                .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Jurnal de acces: alerta nu a putut fi scrisa");
        }
    }

    // Un esec nu are voie sa ajunga la handlerul Jellyfin: ar putea intrerupe autentificarea
    private void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Jurnal de acces: evenimentul nu a putut fi inregistrat");
        }
    }

    // --- intretinere --------------------------------------------------------

    public async Task MaintainAsync(bool force = false)
    {
        try
        {
            var settings = Settings;
            // Flush and prune run on every pass, even when no MaxMind credentials are set.
            Store!.Flush();
            Store.Prune(settings.RetentionDays);

            // Fara cont si cheie bazele nu pot fi descarcate
            if (string.IsNullOrWhiteSpace(settings.MaxMindAccountId) || string.IsNullOrWhiteSpace(settings.MaxMindLicenseKey))
            {
                return;
            }

            // Baza City se reinnoieste la GeoUpdateDays; dupa un esec se reincearca mai des.
            var now = DateTimeOffset.UtcNow;
            // The city database is stale when missing or older than GeoUpdateDays, with at least
            // one day; a setting of 0 acts as 1.
            var cityStale = !Geo!.HasCity
                || (now - (Geo.CityBuild ?? DateTimeOffset.MinValue)) > TimeSpan.FromDays(Math.Max(1, settings.GeoUpdateDays));
            // 14 minutes is shorter than the 15-minute timer period, so after a failure every tick
            // retries.
            var retry = GeoError is null ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(14);
            if ((cityStale || force) && (force || DateTimeOffset.UtcNow - _lastGeoUpdate >= retry))
            {
                await UpdateGeoAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Jurnal de acces: intretinerea a esuat");
        }
    }

    public async Task UpdateGeoAsync(CancellationToken cancellationToken)
    {
        var settings = Settings;
        // Set before downloading, so failed attempts also count toward the retry spacing.
        _lastGeoUpdate = DateTimeOffset.UtcNow;

        try
        {
            // City is downloaded before ASN; if City fails, ASN is not attempted.
            await Geo!.DownloadAsync("GeoLite2-City", settings.MaxMindAccountId, settings.MaxMindLicenseKey, cancellationToken).ConfigureAwait(false);
            await Geo.DownloadAsync("GeoLite2-ASN", settings.MaxMindAccountId, settings.MaxMindLicenseKey, cancellationToken).ConfigureAwait(false);
            GeoError = null;
            GeoUpdated = DateTimeOffset.UtcNow;

            // After a successful download, older events without a location are located with the
            // new databases.
            var filled = Store!.FillMissingLocations(Geo.Locate);
            if (filled > 0)
            {
                _logger.LogInformation("Jurnal de acces: locatie completata pentru {0} evenimente mai vechi", filled);
            }
            _logger.LogInformation("Jurnal de acces: bazele GeoLite2 actualizate ({0})", Geo.CityBuild);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or TaskCanceledException)
        {
            // Only the listed exception types set GeoError; the rethrow is caught by MaintainAsync
            // when called from there.
            GeoError = ex.Message;
            _logger.LogWarning("Jurnal de acces: bazele GeoLite2 nu au putut fi descarcate: {0}", ex.Message);
            throw;
        }
    }
}
