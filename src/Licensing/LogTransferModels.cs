namespace AccessLog.Licensing;

/// <summary>Cererea pentru coada jurnalului.</summary>
public sealed class GetPluginLogTail
{
    /// <summary>Câte linii din coadă (între 20 și 5000).</summary>
    public int Lines { get; set; } = 400;
}

/// <summary>Exportul jurnalului: gz sau zip, opțional cu tot fișierul.</summary>
public sealed class GetPluginLogExport
{
    /// <summary>gz | zip (implicit zip).</summary>
    public string Format { get; set; } = "zip";
    /// <summary>false = doar liniile noastre din log-ul Jellyfin curent; true = tot fișierul</summary>
    public bool Full { get; set; } = false;
}

/// <summary>Cererea de trimitere manuală a logurilor.</summary>
public sealed class PostPluginLogSend
{
    /// <summary>Notă opțională.</summary>
    public string? Note { get; set; }
}

/// <summary>Liniile upload-ului automat au nevoie de consimțământ explicit.</summary>
public sealed class PostPluginLogConsent
{
    /// <summary>false e default-ul de siguranță: upload automat oprit.</summary>
    public bool Enabled { get; set; } = false;
}

/// <summary>
/// AutoSendLogs and LastLogUploadAt mirror the LicenseState fields of the same names.
/// </summary>
public sealed class PluginLogSendResult
{
    public string Status { get; set; } = string.Empty;
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }
}

/// <summary>Coada liniilor noastre (din log-ul curent). TotalLines = câte linii ale noastre există în fișier.</summary>
public sealed class PluginLogTail
{
    public string File { get; set; } = string.Empty;
    /// <summary>
    /// Can exceed the number of lines in Text, which holds only the requested tail.
    /// </summary>
    public int TotalLines { get; set; }
    public string Text { get; set; } = string.Empty;
}
