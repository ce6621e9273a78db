/*
 * Admin-only endpoints (RequiresElevation policy) under AccessLog/License/Logs for viewing,
 * exporting and sending the plugin's log output. Tail and Export take the newest server log file
 * from CurrentLog, stream it with ReadShared and keep only lines that IsOurs matches; Export can
 * instead keep every line. Send and Consent hand off to LicenseEntryPoint.Instance and throw if
 * licensing has not started. Both return the client's stored AutoSendLogs and LastLogUploadAt
 * values.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AccessLog.Licensing;

/// <summary>
/// Jurnalul plugin-ului, vizibil și exportabil din Dashboard (pagina de licență → secțiunea
/// Loguri): din jurnalul Jellyfin se păstrează doar liniile noastre (sau, la cerere, tot fișierul).
/// </summary>
[ApiController]
[Route("AccessLog")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LogsController : ControllerBase
{
    private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;
    // Marcajele după care recunoaștem liniile noastre în jurnalul Jellyfin.
    private static readonly string[] Markers =
        { "Access Log", "AccessLog", typeof(Plugin).Namespace ?? "Access Log" };

    public LogsController(MediaBrowser.Common.Configuration.IApplicationPaths paths) => _paths = paths;

    /// <summary>Cel mai recent fișier de jurnal (embyserver*.txt sau *.log).</summary>
    internal FileInfo? CurrentLog()
    {
        var dir = new DirectoryInfo(_paths.LogDirectoryPath);
        if (!dir.Exists)
        {
            return null;
        }
        // Gathers both file patterns and picks the one written most recently. The result is null
        // if the directory is missing or no file matches.
        return dir.GetFiles("embyserver*.txt").Concat(dir.GetFiles("*.log"))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>Citește fișierul fără a-l bloca pentru serverul care încă scrie în el.</summary>
    internal static IEnumerable<string> ReadShared(FileInfo f)
    {
        // Sharing ReadWrite and Delete lets the server keep writing to or rotating the file while
        // it is read. Because this is an iterator, the file opens only when enumeration starts and
        // closes when it ends.
        using var s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var r = new StreamReader(s, System.Text.Encoding.UTF8);
        while (r.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    /// <summary>
    /// This is a case-insensitive substring test, so any line that mentions a marker anywhere
    /// counts as ours.
    /// </summary>
    internal static bool IsOurs(string line) =>
        Markers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>Trimite manual logurile.</summary>
    [HttpPost("License/Logs/Send")]
    public async Task<object> PostPluginLogSend([FromBody] PostPluginLogSend? request)
    {
        // A missing body falls back to the default request with no note.
        request ??= new PostPluginLogSend();
        var ep = LicenseEntryPoint.Instance ?? throw new InvalidOperationException(Localization.L.T("Licențierea nu a pornit.", "Licensing has not started."));
        // State is read after the await, so the response shows whatever the send left stored.
        var status = await ep.SendLogsAsync("manual", request.Note).ConfigureAwait(false);
        return new PluginLogSendResult
        {
            Status = status,
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Consimțământul de upload automat (default NE).</summary>
    [HttpPost("License/Logs/Consent")]
    public object PostPluginLogConsent([FromBody] PostPluginLogConsent? request)
    {
        request ??= new PostPluginLogConsent();
        var ep = LicenseEntryPoint.Instance ?? throw new InvalidOperationException(Localization.L.T("Licențierea nu a pornit.", "Licensing has not started."));
        ep.Client.SetAutoSendLogs(request.Enabled);
        return new PluginLogSendResult
        {
            Status = "ok",
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Coada liniilor noastre pentru preview-ul din dashboard.</summary>
    [HttpGet("License/Logs/Tail")]
    public object GetPluginLogTail([FromQuery] GetPluginLogTail? request)
    {
        request ??= new GetPluginLogTail();
        var f = CurrentLog();
        if (f is null)
        {
            return new PluginLogTail { File = "—", Text = Localization.L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found.") };
        }
        // The whole file is filtered into memory first, so the tail is taken from the last
        // matching lines. For example, with 1000 matches and Lines = 10, n becomes 20 and the
        // first 980 lines are skipped.
        var ours = ReadShared(f).Where(IsOurs).ToList();
        var n = Math.Clamp(request.Lines, 20, 5000);
        return new PluginLogTail
        {
            File = f.Name,
            TotalLines = ours.Count,
            Text = string.Join('\n', ours.Skip(Math.Max(0, ours.Count - n))),
        };
    }

    /// <summary>Exportul: liniile noastre sau întreg fișierul, ca .txt arhivat gz/zip.</summary>
    [HttpGet("License/Logs/Export")]
    public object GetPluginLogExport([FromQuery] GetPluginLogExport? request)
    {
        request ??= new GetPluginLogExport();
        var f = CurrentLog() ?? throw new FileNotFoundException(Localization.L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found."));
        // If no license client exists, the server id interpolates as empty.
        var header = $"# Access Log {LicenseConfig.PluginVersion} · Jellyfin log {f.Name} · exportat {DateTimeOffset.UtcNow:u} · server {LicenseGate.Client?.ServerId}\n";
        var body = request.Full
            ? string.Join('\n', ReadShared(f))
            : string.Join('\n', ReadShared(f).Where(IsOurs));
        var bytes = System.Text.Encoding.UTF8.GetBytes(header + body);
        var baseName = $"jf-accesslog-log-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        using var buffer = new MemoryStream();
        string name, mime;
        // Any value other than gz, including typos, produces a zip.
        if (string.Equals(request.Format, "gz", StringComparison.OrdinalIgnoreCase))
        {
            // leaveOpen keeps the buffer usable. Disposing the compressor before ToArray writes
            // the gzip trailer; otherwise the archive would be truncated.
            using (var gz = new System.IO.Compression.GZipStream(buffer, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                gz.Write(bytes);
            }
            name = baseName + ".txt.gz";
            mime = "application/gzip";
        }
        else
        {
            // The entry and archive are disposed before ToArray, which writes the zip central
            // directory.
            using (var zip = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            using (var entry = zip.CreateEntry(baseName + ".txt", System.IO.Compression.CompressionLevel.Optimal).Open())
            {
                entry.Write(bytes);
            }
            name = baseName + ".zip";
            mime = "application/zip";
        }
        return File(buffer.ToArray(), mime, name);
    }
}
