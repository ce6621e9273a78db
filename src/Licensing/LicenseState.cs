using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AccessLog.Licensing;

/// <summary>
/// Starea locală a licenței: cheie, activare, secret de sesiune și licența semnată.
/// Pe sistemele non-Windows fișierul se salvează cu drepturi 600.
/// </summary>
public sealed class LicenseState
{
    /// <summary>Cât timp un răspuns semnat e considerat proaspăt fără refresh (3600 s).</summary>
    public int FreshForSeconds { get; set; } = 3600;
    /// <summary>Cheia de licență.</summary>
    public string? LicenseKey { get; set; }
    /// <summary>Id-ul activării acestei licențe (null = nu e activată).</summary>
    public long? ActivationId { get; set; }
    /// <summary>Secretul de sesiune primit la activare.</summary>
    public string? SessionSecret { get; set; }

    /// <summary>
    /// Checked together with Signature in Mode; a license without a matching signature gives
    /// Pending or Limited, never an active mode.
    /// </summary>
    public string? LicenseJson { get; set; }
    public string? Signature { get; set; }

    // Rezultatul ultimei verificări.
    public DateTimeOffset? LastCheckAt { get; set; }
    public DateTimeOffset? LastCheckOkAt { get; set; }
    public string? LastStatus { get; set; }
    public string? LastError { get; set; }

    /// <summary>Flow-ul de plată: plugin-ul îl ține minte ca să știe când cheia a apărut.</summary>
    public string? ClaimToken { get; set; }
    public DateTimeOffset? ClaimExpiresAt { get; set; }
    public string? CheckoutUrl { get; set; }

    /// <summary>Oferta de update/rollback (când serverul rulează o versiune neacoperită).</summary>
    public string? LatestVersion { get; set; }
    public bool LatestDownloadAllowed { get; set; }
    public string? LatestDownloadUrl { get; set; }
    public string? LatestSha256 { get; set; }
    public long? LatestSize { get; set; }
    public string? LatestMd5 { get; set; }
    /// <summary>ABI-ul țintă al ultimei versiuni.</summary>
    public string? LatestTargetAbi { get; set; }
    public string? LatestReason { get; set; }

    /// <summary>Versiunea care rulează acum (pentru mesajele de blocare).</summary>
    public string? LockedRunning { get; set; }
    public string? RollbackVersion { get; set; }
    public string? RollbackUrl { get; set; }
    public string? RollbackSha256 { get; set; }
    public long? RollbackSize { get; set; }
    public string? RollbackMd5 { get; set; }
    public string? RollbackTargetAbi { get; set; }
    public bool RollbackAllowed { get; set; }
    public string? RollbackReason { get; set; }
    public DateTimeOffset? LockedCheckAt { get; set; }
    public string? UpgradeUrl { get; set; }
    public string? ServerSeenIp { get; set; }
    /// <summary>Consimțământul pentru trimiterea automată a logurilor (implicit oprit).</summary>
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }

    [JsonIgnore]
    public JsonObject? License => LicenseJson is null ? null : JsonNode.Parse(LicenseJson) as JsonObject;
    [JsonIgnore]
    public string? Kind => (string?)License?["kind"];
    [JsonIgnore]
    public DateTimeOffset? ExpiresAt => ParseDate((string?)License?["expiresAt"]);
    [JsonIgnore]
    public DateTimeOffset? GraceUntil => ParseDate((string?)License?["graceUntil"]);
    [JsonIgnore]
    public DateTimeOffset? UpdatesUntil => ParseDate((string?)License?["updatesUntil"]);
    [JsonIgnore]
    public string[] Products => (License?["products"] as JsonArray)?.Select(x => (string?)x ?? string.Empty).ToArray()
        ?? Array.Empty<string>();

    /// <summary>Citește o dată (fără offset = UTC); null pe gol sau invalid.</summary>
    public static DateTimeOffset? ParseDate(string? s) =>
        DateTimeOffset.TryParse(s, null,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>Motivul „Limited" (doar în Limited): released | expired | server | hardware.</summary>
    public string? LimitedCause(string serverId, string? hwHash)
    {
        // Mode runs first, so every mode other than Limited returns null.
        if (Mode(serverId, hwHash) != LicenseMode.Limited)
        {
            return null;
        }
        var lic = License;
        if (lic is null)
        {
            return null;
        }
        // Checked before the server binding, so a released license bound elsewhere still reports
        // "released".
        if ((string?)lic["status"] == "released")
        {
            return "released";
        }
        if ((string?)lic["serverId"] != serverId)
        {
            return "server";
        }
        var hw = (string?)lic["hwHash"];
        if (!string.IsNullOrEmpty(hw) && hw != hwHash)
        {
            return "hardware";
        }
        // Every other Limited cause, such as expiry, passed grace, missing product or unknown
        // status, reports "expired".
        return "expired";
    }

    public LicenseMode Mode(string serverId, string? hwHash)
    {
        // Versiunea serverului nu e acoperită de licență.
        if (LastStatus == "version_not_licensed")
        {
            return LicenseMode.Locked;
        }

        if (string.IsNullOrEmpty(LicenseKey) && string.IsNullOrEmpty(LicenseJson))
        {
            // Fără cheie și fără licență: Pending dacă există un claim în curs, altfel None.
            return !string.IsNullOrEmpty(ClaimToken) ? LicenseMode.Pending : LicenseMode.None;
        }
        var lic = License;
        // An unsigned or tampered license never reaches the status checks below.
        if (lic is null || Signature is null || !LicenseCrypto.VerifySignature(lic, Signature))
        {
            // Nu clipim pe „Limited": cât există un claim pentru cheie, e doar Pending.
            return !string.IsNullOrEmpty(ClaimToken) ? LicenseMode.Pending : LicenseMode.Limited;
        }
        if ((string?)lic["serverId"] != serverId)
        {
            return LicenseMode.Limited;
        }
        var boundHw = (string?)lic["hwHash"];
        // The hardware binding applies only when the license carries a hash; without one, any
        // hardware under this serverId passes.
        if (!string.IsNullOrEmpty(boundHw) && boundHw != hwHash)
        {
            return LicenseMode.Limited;
        }
        if (!lic["products"].AsArray().Any(p => (string?)p == "jf-accesslog"))
        {
            return LicenseMode.Limited;
        }

        var status = (string?)lic["status"];
        var now = DateTimeOffset.UtcNow;
        // GraceUntil is a hard stop even for past_due; ExpiresAt is tolerated only while the
        // status is past_due.
        if (GraceUntil is { } hard && hard < now)
        {
            return LicenseMode.Limited; // dincolo de grace nu mai există bunăvoință
        }
        if (ExpiresAt is { } soft && soft < now && status != "past_due")
        {
            return LicenseMode.Limited;
        }
        return status switch
        {
            "trialing" => LicenseMode.Trial,
            "active" => LicenseMode.Active,
            "past_due" => LicenseMode.PastDue, // plata a eșuat
            _ => LicenseMode.Limited,
        };
    }

    public static string PathFor(string dataFolder) =>
        Path.Combine(dataFolder, "license", "license.json");

    public static LicenseState Load(string dataFolder)
    {
        try
        {
            var path = PathFor(dataFolder);
            if (File.Exists(path))
            {
                // Any read or parse failure yields a fresh state, dropping the key and activation.
                return JsonSerializer.Deserialize<LicenseState>(Protect.Unprotect(File.ReadAllBytes(path)), Json) ?? new LicenseState();
            }
        }
        catch
        {
            // corupt → pornim curat
        }
        return new LicenseState();
    }

    public void Save(string dataFolder)
    {
        var path = PathFor(dataFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var protectedBytes = Protect.ProtectBytes(JsonSerializer.SerializeToUtf8Bytes(this, Json));
        // Writing to a temporary file and then moving it means the previous file is replaced only
        // after the new content is written in full.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, path, overwrite: true);
        try
        {
            // Permission errors are ignored; the file has already been saved.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch { }
    }

    /// <summary>
    /// Null fields are left out of the file, and JsonIgnore keeps the computed license views from
    /// being written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
