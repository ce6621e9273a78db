/*
 * A hosted service that creates the LicenseClient at startup and publishes it both through
 * LicenseGate.Client and the static Instance. It then runs a timer whose first tick comes after
 * one minute and later ones every 30 minutes. On each tick, a pending claim takes precedence over
 * the periodic key check. That check runs at most every 12 hours and pauses after a rate-limited
 * answer until RetryAfter has passed. Independently, when the state allows it, the plugin's lines
 * from the current Jellyfin log are sent at most once a day.
 */
using AccessLog.Localization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AccessLog.Licensing;

/// <summary>
/// Pornește licențierea înaintea colectorului și o ține la zi: revendică un claim în curs,
/// verifică o cheie salvată la 12 ore și, cu consimțământ, trimite jurnalul o dată pe zi.
/// </summary>
public sealed class LicenseEntryPoint : IHostedService, IDisposable
{
    /// <summary>
    /// Checks run only on ticks, so with 30-minute ticks one can start up to half an hour after
    /// falling due.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(12);
    private static readonly TimeSpan AutoSendEvery = TimeSpan.FromDays(1);

    private readonly IServerApplicationHost _host;
    private readonly IPluginManager _plugins;
    private readonly IApplicationPaths _paths;
    private readonly ILogger _logger;
    private Timer? _timer;
    /// <summary>
    /// Kept in memory only, so a restart clears the rate-limit pause.
    /// </summary>
    private DateTimeOffset? _retryAt;
    /// <summary>
    /// In-memory baseline for auto-send; before the first send it falls back to the state's
    /// LastLogUploadAt.
    /// </summary>
    private DateTimeOffset? _lastAutoSend;

    public LicenseEntryPoint(IServerApplicationHost host, IPluginManager plugins, IApplicationPaths paths, ILogger<LicenseEntryPoint> logger)
    {
        _host = host;
        _plugins = plugins;
        _paths = paths;
        _logger = logger;
    }

    public static LicenseEntryPoint? Instance { get; private set; }

    public LicenseClient Client { get; private set; } = null!;

    /// <summary>Actualizarea automată a plugin-ului, din manifestul lui în Jellyfin.</summary>
    public bool? AutoUpdate => _plugins.GetPlugin(Plugin.PluginId)?.Manifest.AutoUpdate;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A missing plugin instance makes StartAsync throw, so the client is never created.
        var plugin = Plugin.Instance ?? throw new InvalidOperationException(L.T("Plugin-ul nu e încărcat.", "The plugin is not loaded."));
        // The client's own log lines go to this logger at Information level.
        Client = new LicenseClient(_host.SystemId, plugin.DataFolderPath, typeof(Plugin).Assembly.Location, line => _logger.LogInformation("{Line}", line));
        LicenseGate.Client = Client;
        Instance = this;
        // The callback discards the task. TickAsync catches and logs its own exceptions, so none
        // escape the timer.
        _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(30));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only stops the timer; Client, LicenseGate.Client and Instance stay set.
    /// </summary>
    public void Dispose() => _timer?.Dispose();

    /// <summary>Trimite liniile plugin-ului din jurnalul Jellyfin curent.</summary>
    public Task<string> SendLogsAsync(string reason, string? note)
    {
        var logs = new LogsController(_paths);
        var file = logs.CurrentLog();
        // With no current log file, an empty text is still sent. Only lines that IsOurs accepts
        // are kept, joined with '\n'.
        var text = file is null ? string.Empty : string.Join('\n', LogsController.ReadShared(file).Where(LogsController.IsOurs));
        return Client.SendLogsAsync(text, reason, note, CancellationToken.None);
    }

    private async Task TickAsync()
    {
        try
        {
            var state = Client.State;
            var now = DateTimeOffset.UtcNow;
            // While a claim token exists, only the claim runs and the key check waits.
            if (!string.IsNullOrEmpty(state.ClaimToken))
            {
                _logger.LogInformation("Licențiere: claim în curs: {Status}", await Client.ClaimAsync(CancellationToken.None).ConfigureAwait(false));
            }
            else if (!string.IsNullOrEmpty(state.LicenseKey) && (state.LastCheckAt is null || now - state.LastCheckAt > CheckEvery) && (_retryAt is null || now >= _retryAt))
            {
                // Reached only with a saved key, more than 12 hours since the last check (or no
                // check yet), and no active rate-limit pause.
                var status = await Client.CheckAsync(CancellationToken.None).ConfigureAwait(false);
                // "rate_limited" holds further checks until now + RetryAfter; any other status
                // lifts the pause.
                _retryAt = status == "rate_limited" ? now + Client.RetryAfter : null;
                _logger.LogInformation("Licențiere: verificare periodică: {Status}", status);
            }

            // Runs whatever the branch above did. With nothing ever sent, MinValue makes the first
            // eligible tick send. A last upload 20 hours ago is under a day and skips this tick.
            if (Client.State.AutoSendLogs && now - (_lastAutoSend ?? Client.State.LastLogUploadAt ?? DateTimeOffset.MinValue) >= AutoSendEvery)
            {
                // Set before sending, so a failed send also waits a full day before the next try.
                _lastAutoSend = now;
                _logger.LogInformation("Licențiere: jurnal trimis automat: {Status}", await SendLogsAsync("auto", null).ConfigureAwait(false));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Licențiere: verificarea în fundal a eșuat");
        }
    }
}
