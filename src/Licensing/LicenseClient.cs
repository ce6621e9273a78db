/*
 * Talks to a remote licensing platform to activate a key, recheck it, upload logs, report
 * installs, install the latest or previous plugin release, and run trial, checkout and claim
 * flows. Activation derives a key from a value produced by LicenseCrypto.EcdhWithServer plus a
 * hash of the license key. Later check, log and report calls derive their key from the stored
 * session secret, seal the payload into an envelope and post it through PostEnvelopeAsync. Apply
 * folds each answer into the shared LicenseState, and Save writes that state to disk and raises
 * Changed. Updates and rollbacks first pass EnsureFreshAsync, which reuses a recent good check or
 * runs a new one. Trial, checkout and claim send plain JSON, and a successful claim ends in
 * ActivateAsync with the returned key.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AccessLog.Licensing;

/// <summary>
/// Client de licențiere: activare, validare periodică, actualizare cu descărcare directă
/// și verificarea amprentei (hash DLL).
/// </summary>
public sealed partial class LicenseClient
{
	/// <summary>
	/// Built either by Release from a response node or, in InstallAsync, from the cached State
	/// fields; any field other than Allowed is null when the platform left it out.
	/// </summary>
	public sealed record ReleaseInfo(string? Version, bool Allowed, string? Url, string? Sha256, long? Size, string? Md5, string? TargetAbi, string? Kind, string? Reason);

	/// <summary>Linkul de descărcare a expirat.</summary>
	public sealed class LinkExpiredException(string message) : Exception(message) { }

	/// <summary>
	/// Set only by CheckAsync on a rate-limited answer, to at least 60 seconds, and it keeps its
	/// last value after later successful checks.
	/// </summary>
	public TimeSpan? RetryAfter { get; private set; }
	/// <summary>Mesajul ultimei acțiuni (update/rollback/verificare manuală) dacă a eșuat, altfel null.</summary>
	public string? ActionError { get; private set; }
	/// <summary>Instalator alternativ: primește informațiile release-ului și pune plugin-ul.</summary>
	public Func<ReleaseInfo, CancellationToken, Task<string>>? Installer { get; set; }

	/// <summary>
	/// One static client is shared by every instance, so the 30 second timeout and the default
	/// headers apply to envelope calls, public flows and plugin downloads alike.
	/// </summary>
	private static readonly HttpClient Http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) }) { Timeout = TimeSpan.FromSeconds(30) };
	private readonly string _dataFolder;
	private readonly string? _assemblyPath;
	/// <summary>
	/// Shared by both failure branches of Fingerprint, so at most one warning per instance is
	/// logged, whichever cause comes first.
	/// </summary>
	private bool _fingerprintWarned;
	private readonly Action<string> _log;
	/// <summary>
	/// Guards only the disk write in Save; the State properties themselves are changed outside it.
	/// </summary>
	private readonly object _lock = new();
	/// <summary>
	/// Lets only one EnsureFreshAsync run at a time, so an update and a rollback requested together
	/// trigger one platform check and the second one sees the refreshed timestamps.
	/// </summary>
	private readonly SemaphoreSlim _fresh = new(1, 1);
	public const string UnknownFingerprint = "unknown";

	/// <summary>
	/// Read again on every request; trailing slashes are trimmed so that a configured base ending
	/// in '/' joined with "/api/license/check" yields a single slash.
	/// </summary>
	private static string BaseUrl => Environment.GetEnvironmentVariable("ACCESSLOG_LICENSING_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://licensing.example";
	/// <summary>
	/// Sent as "v" in every envelope and also used as the first field of each AAD string, so both
	/// sides must agree on it.
	/// </summary>
	private const int ProtocolVersion = 2;
	/// <summary>
	/// These labels are passed to DeriveKey so that the activation key and the session key come out
	/// different even from the same input bytes.
	/// </summary>
	private const string InfoActivate = "taldero-activate-v1";
	private const string InfoSession = "taldero-session-v1";

	public LicenseClient(string serverId, string dataFolder, string? assemblyPath, Action<string> log)
	{
		ServerId = serverId;
		_dataFolder = dataFolder;
		_assemblyPath = assemblyPath;
		_log = log;
		HwHash = LicenseCrypto.HardwareHash();
		State = LicenseState.Load(dataFolder);
		// Adds to the default headers of the static client, so it affects every request made by
		// every instance.
		Http.DefaultRequestHeaders.UserAgent.ParseAdd(LicenseConfig.UserAgent);
	}

	public string ServerId { get; }
	public string HwHash { get; }
	public LicenseState State { get; private set; }

	/// <summary>
	/// Recomputed from State on each access, using this server's id and hardware hash.
	/// </summary>
	public LicenseMode Mode => State.Mode(ServerId, HwHash);
	/// <summary>
	/// Active, PastDue and Trial give full use; any other mode, Locked included, does not.
	/// </summary>
	public bool AllowsFull => Mode is LicenseMode.Active or LicenseMode.PastDue or LicenseMode.Trial;
	public bool IsLocked => Mode == LicenseMode.Locked;

	/// <summary>De ce e licența limitată — pentru UI.</summary>
	public string? LimitedCause => State.LimitedCause(ServerId, HwHash);

	public event Action? Changed;

	/// <summary>
	/// Changed fires after the lock is released, on the caller's thread, once the state is on disk.
	/// </summary>
	private void Save()
	{
		lock (_lock) State.Save(_dataFolder);
		Changed?.Invoke();
	}

	/// <summary>Payload comun: identitatea serverului + amprenta fișierului + nonce; opțional action/purpose.</summary>
	private JsonObject Payload(string? action = null, string? purpose = null)
	{
		// The fingerprint is read again for every payload, and the nonce and timestamp are new
		// each time, so no two payloads are identical.
		var (sha, size) = Fingerprint();
		var p = new JsonObject
		{
			["server_id"] = ServerId,
			["hw_hash"] = HwHash,
			["product"] = "jf-accesslog",
			["version"] = LicenseConfig.PluginVersion,
			["dll_sha256"] = sha,
			["dll_size"] = size,
			["nonce"] = LicenseCrypto.Nonce(),
			["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
		};
		// Only added when given, so a plain automatic check carries neither key.
		if (action is not null) p["action"] = action;
		if (purpose is not null) p["purpose"] = purpose;
		return p;
	}

	/// <summary>
	/// Returns ("unknown", 0) when no assembly path is set or when LicenseCrypto.FileFingerprint
	/// throws; in both cases the platform still receives a payload.
	/// </summary>
	internal (string Sha256, long Size) Fingerprint()
	{
		try
		{
			if (!string.IsNullOrEmpty(_assemblyPath)) return LicenseCrypto.FileFingerprint(_assemblyPath);
		}
		catch (Exception ex)
		{
			if (!_fingerprintWarned)
			{
				_fingerprintWarned = true;
				_log("Licențiere: amprenta DLL-ului nu a putut fi citită (" + _assemblyPath + "): " + ex.Message + "; se trimite „unknown”.");
			}
			return (UnknownFingerprint, 0);
		}
		if (!_fingerprintWarned)
		{
			_fingerprintWarned = true;
			_log("Licențiere: calea DLL-ului plugin-ului nu este cunoscută; amprenta se trimite ca „unknown”.");
		}
		return (UnknownFingerprint, 0);
	}

	// ------------------------------------------------------------------ public API

	/// <summary>Activează cheia: returnează codul stării (vezi LicenseState.StatusLabels).</summary>
	public async Task<string> ActivateAsync(string key, CancellationToken ct)
	{
		// Normalises the key so that " abcd-12 " and "ABCD-12" produce the same kid and the same
		// derived secret.
		key = key.Trim().ToUpperInvariant();
		var keyBytes = Encoding.UTF8.GetBytes(key);
		// Only the public part (epk) goes into the envelope; the shared value stays local and
		// feeds the key derivation.
		var (epk, shared) = LicenseCrypto.EcdhWithServer();
		// The derivation input is the shared bytes followed by the SHA-256 of the key, so
		// producing the same secret requires both the exchange and the key.
		var secret = LicenseCrypto.DeriveKey([.. shared, .. SHA256.HashData(keyBytes)], ServerId, InfoActivate);
		// The kid is the hex SHA-256 of the key bytes; the envelope carries this hash rather than
		// the key itself.
		var kid = LicenseCrypto.Sha256Hex(keyBytes);
		var env = new JsonObject
		{
			["v"] = ProtocolVersion,
			["kid"] = kid,
			["sid"] = ServerId,
			["epk"] = epk,
		};
		// The AAD layout is v|kid|sid|aid|epk. Activation leaves aid empty, and session calls
		// leave kid and epk empty. For example, v=2, kid "ab", sid "s1" and epk "E" give
		// "2|ab|s1||E".
		var aad = $"{ProtocolVersion}|{kid}|{ServerId}||{epk}";

		var (http, body) = await PostEnvelopeAsync("/api/license/activate", env, Payload(), secret, aad, ct).ConfigureAwait(false);
		// The key is stored before the answer is examined, so even a failed activation leaves a
		// key that CheckAsync can use to activate again later.
		State.LicenseKey = key;
		State.LastCheckAt = DateTimeOffset.UtcNow;
		var st = Apply(http, body, isActivate: true);
		Save();
		return st;
	}

	/// <summary>Re-verifică licența semnată. Recuperează singur sesiunea dacă e
	/// necunoscută: re-activează cu aceeași cheie. Acțiunile de service
	/// (check manual, deactivate) cer action/purpose atașate în payload.</summary>
	public async Task<string> CheckAsync(CancellationToken ct, string action = "check", string? purpose = null)
	{
		// With no session, it falls back to a full activation when a key is stored; otherwise it
		// returns "no_license" without any network call.
		if (State.ActivationId is null || State.SessionSecret is null)
		{
			if (!string.IsNullOrEmpty(State.LicenseKey)) return await ActivateAsync(State.LicenseKey!, ct).ConfigureAwait(false);
			return "no_license";
		}

		var key = LicenseCrypto.DeriveKey(Convert.FromBase64String(State.SessionSecret), ServerId, InfoSession);
		var env = new JsonObject
		{
			["v"] = ProtocolVersion,
			["aid"] = State.ActivationId,
			["sid"] = ServerId,
		};
		var aad = $"{ProtocolVersion}||{ServerId}|{State.ActivationId}|";
		var (http, body) = await PostEnvelopeAsync("/api/license/check", env, Payload(action, purpose), key, aad, ct).ConfigureAwait(false);

		// 429 rate_limited: nu atinge LastCheckAt.
		if (http == 429 || (string?)body?["status"] == "rate_limited")
		{
			// The wait is at least 60 seconds and defaults to 3600. For example, retry_after 30
			// gives 60 s, 120 gives 120 s, and a missing value gives 3600 s.
			RetryAfter = TimeSpan.FromSeconds(Math.Max(60, (int?)body?["retry_after"] ?? 3600));
			return "rate_limited";
		}
		// Updated for every answer that is not rate limited, including errors and empty bodies.
		State.LastCheckAt = DateTimeOffset.UtcNow;
		// The platform no longer knows this activation, so the session is dropped and saved before
		// the same key is activated again. Without a stored key, the 404 falls through to Apply.
		if (http == 404 && (string?)body?["error"] == "unknown_activation" && !string.IsNullOrEmpty(State.LicenseKey))
		{
			State.ActivationId = null; State.SessionSecret = null;
			Save();
			return await ActivateAsync(State.LicenseKey!, ct).ConfigureAwait(false);
		}

		// A deactivate confirmed by the platform wipes the session, the cached signed license and
		// the key, so a later CheckAsync returns "no_license".
		var st = Apply(http, body, isActivate: false);
		// Deactivate: sesiunea și licența cache-uită sunt curățate.
		if (action == "deactivate" && st == "deactivated")
		{
			State.ActivationId = null;
			State.SessionSecret = null;
			State.LicenseJson = null;
			State.Signature = null;
			State.LicenseKey = null;
		}
		Save();
		return st;
	}

	/// <summary>Dezactivare voluntară a acestui server.</summary>
	public Task<string> DeactivateAsync(CancellationToken ct)
		=> CheckAsync(ct, action: "deactivate");

	public void SetAutoSendLogs(bool enabled)
	{
		State.AutoSendLogs = enabled;
		Save();
	}

	/// <summary>Trimite jurnalele operatorului într-o cerere check (body cifrat, gzip, max 2 MB
	/// comprimat). Marchează ultimul upload reușit.</summary>
	public async Task<string> SendLogsAsync(string logText, string reason, string? note, CancellationToken ct)
	{
		// Unlike CheckAsync, it does not try to activate again when the session is missing.
		if (State.ActivationId is null || State.SessionSecret is null) return "no_session";
		byte[] gz;
		using (var mem = new MemoryStream())
		{
			// The inner using disposes the gzip stream before ToArray, which flushes its final
			// block; leaveOpen keeps mem readable afterwards.
			using (var gzip = new GZipStream(mem, CompressionLevel.Optimal, leaveOpen: true))
			{
				var raw = Encoding.UTF8.GetBytes(logText);
				gzip.Write(raw, 0, raw.Length);
			}
			gz = mem.ToArray();
		}
		// The limit is checked on the compressed size: 2 * 1024 * 1024 = 2,097,152 bytes.
		if (gz.Length > 2 * 1024 * 1024) return "log_too_large";

		var key = LicenseCrypto.DeriveKey(Convert.FromBase64String(State.SessionSecret), ServerId, InfoSession);
		var env = new JsonObject
		{
			["v"] = ProtocolVersion,
			["aid"] = State.ActivationId,
			["sid"] = ServerId,
		};
		var aad = $"{ProtocolVersion}||{ServerId}|{State.ActivationId}|";
		var plain = Payload("logs");
		plain["log_gz_b64"] = Convert.ToBase64String(gz);
		plain["reason"] = reason;
		// Counts '\n' characters, so "a\nb" reports 1 line and text ending in a newline counts
		// that line.
		plain["lines"] = logText.Count(c => c == '\n');
		if (!string.IsNullOrWhiteSpace(note)) plain["note"] = note.Trim();

		var (http, body) = await PostEnvelopeAsync("/api/license/check", env, plain, key, aad, ct).ConfigureAwait(false);
		// The result falls back from "status" to "error" to a text such as "HTTP 502" when the
		// body is missing or has neither field.
		var st = (string?)body?["status"] ?? (string?)body?["error"] ?? $"HTTP {http}";
		if (st == "logs_received") { State.LastLogUploadAt = DateTimeOffset.UtcNow; Save(); }
		return st;
	}

	/// <summary>Aplică răspunsul platformei asupra stării (semnătura e verificată aici).</summary>
	internal string Apply(int http, JsonObject? body, bool isActivate)
	{
		// A missing body records the HTTP code as the error, but sets LastStatus to "error" only
		// when no status was recorded before.
		if (body is null) { State.LastError = $"HTTP {http}"; State.LastStatus ??= "error"; return "error"; }
		var status = (string?)body["status"] ?? (string?)body["error"] ?? "error";
		State.LastStatus = status;
		// For a non-ok status, a "message" field wins over the status code as the error text shown
		// to the user.
		State.LastError = status == "ok" ? null : (string?)body["message"] ?? status;

		// The cache is refreshed only for "ok" with both a license object and a signature. An "ok"
		// missing either one falls to the final return and leaves the cached license untouched.
		if (status == "ok" && body["license"] is JsonObject license && body["signature"] is { } sigNode)
		{
			var sigHex = (string?)sigNode;
			// On a failed verification, the previously cached license and signature are kept.
			if (!LicenseCrypto.VerifySignature(license, sigHex!))
			{
				State.LastStatus = "bad_signature";
				State.LastError = AccessLog.Localization.L.T("Semnătura licenței nu este validă.", "The license signature is not valid.");
				return "bad_signature";
			}
			// Stores the license in LicenseCrypto.Canonical form next to the hex signature that
			// was just verified.
			State.LicenseJson = LicenseCrypto.Canonical(license);
			State.Signature = sigHex;
			State.LastCheckOkAt = DateTimeOffset.UtcNow;
			// A verified license ends any pending trial or checkout claim and clears the
			// locked-version marker.
			State.ClaimToken = null; State.CheckoutUrl = null;
			State.LockedRunning = null;
			// A positive fresh_for is kept as sent (FreshWindow clamps it later); zero, a negative
			// value or a missing value gives 3600.
			State.FreshForSeconds = (int?)body["fresh_for"] is > 0 and var ff ? ff : 3600;
			// The cast to long throws if the platform sends a non-numeric activation_id.
			if (body["activation_id"] is not null) State.ActivationId = (long)body["activation_id"]!;
			if (body["session_secret"] is not null) State.SessionSecret = (string?)body["session_secret"];
			// Release info (latest + previous).
			var latest = Release(body["latest"]);
			// Every verified answer overwrites all Latest fields, setting them to null and not
			// allowed when "latest" is absent.
			State.LatestVersion = latest.Version; State.LatestDownloadAllowed = latest.Allowed; State.LatestDownloadUrl = latest.Url;
			State.LatestSha256 = latest.Sha256; State.LatestSize = latest.Size; State.LatestMd5 = latest.Md5; State.LatestTargetAbi = latest.TargetAbi; State.LatestReason = latest.Reason;
			var previous = Release(body["previous"]);
			State.RollbackVersion = previous.Version; State.RollbackAllowed = previous.Allowed; State.RollbackUrl = previous.Url; State.RollbackSha256 = previous.Sha256;
			// When there is no previous version and no reason, "no_previous" is recorded so that
			// ReasonText has a message to show.
			State.RollbackSize = previous.Size; State.RollbackMd5 = previous.Md5; State.RollbackTargetAbi = previous.TargetAbi; State.RollbackReason = previous.Reason ?? (previous.Version is null ? "no_previous" : null);
			return "ok";
		}
		// A locked answer still refreshes the session and records which version is running and
		// where to upgrade.
		if (status == "version_not_licensed")
		{
			if (body["activation_id"] is not null) State.ActivationId = (long)body["activation_id"]!;
			if (body["session_secret"] is not null) State.SessionSecret = (string?)body["session_secret"];
			State.LockedRunning = (string?)body["running"];
			State.UpgradeUrl = (string?)body["upgrade"]?["url"];
			// Prefers a "previous" object and falls back to "rollback" when "previous" is not an
			// object.
			var rb = Release(body["previous"] is JsonObject ? body["previous"] : body["rollback"]);
			// When neither node gives a version, the rollback fields from earlier answers are
			// kept.
			if (rb.Version is not null)
			{
				State.RollbackVersion = rb.Version; State.RollbackUrl = rb.Url; State.RollbackSha256 = rb.Sha256; State.RollbackSize = rb.Size;
				State.RollbackMd5 = rb.Md5; State.RollbackTargetAbi = rb.TargetAbi;
				// Rollback stays allowed when a URL exists and either no reason is given or the
				// flag allows it. For example, a URL with reason "expired" and a false flag is
				// refused, while a URL with no reason is allowed.
				State.RollbackAllowed = rb.Url is not null && (rb.Reason is null || rb.Allowed);
				State.RollbackReason = rb.Reason;
			}
			State.LockedCheckAt = DateTimeOffset.UtcNow; // confirmat locked de platformă
			return status;
		}
		// Any other status changes only LastStatus and LastError.
		return status;
	}

	// ------------------------------------------------------------------ criptare transport

	private async Task<(int Http, JsonObject? Body)> PostEnvelopeAsync(string path, JsonObject env, JsonObject plain, byte[] key, string aad, CancellationToken ct)
	{
		// Copies each sealed field into the envelope; DeepClone is needed because a JsonNode can
		// belong to only one parent.
		foreach (var kv in LicenseCrypto.Seal(plain, key, aad)) env[kv.Key] = kv.Value?.DeepClone();
		using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
		{
			Content = new StringContent(env.ToJsonString(), Encoding.UTF8, "application/json"),
		};
		req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		// A non-success status does not throw, and its code is returned to the caller. Network
		// failures and timeouts do throw, as HttpRequestException or TaskCanceledException.
		using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
		var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		JsonObject? outer = null;
		// Text that is not a JSON object is treated as a missing body.
		try { outer = JsonNode.Parse(text) as JsonObject; } catch { }
		JsonObject? body = outer;
		// Only a response with a "ct" field is opened, with the same key and an empty AAD; any
		// other object, such as a plain error, is used as it is.
		if (outer is not null && outer["ct"] is not null)
			body = LicenseCrypto.Open(outer, key, ""); // răspunsul e criptat ca atare (fără AAD)
		if (body is null) _log($"Licențiere: răspuns neașteptat {(int)res.StatusCode} de la {path}");
		return ((int)res.StatusCode, body);
	}

	internal static ReleaseInfo Release(JsonNode? node)
	{
		// A missing node or a non-object node gives a release with no version that is not allowed.
		if (node is not JsonObject o) return new(null, false, null, null, null, null, null, null, null);
		var url = (string?)o["download_url"];
		bool allowed;
		// TryGetValue citește corect valoarea booleană din JsonValue.
		allowed = o["download_allowed"] is JsonValue av && av.TryGetValue<bool>(out var b) ? b : url is not null;
		// Allowed also requires a URL, so a true flag without download_url still yields false.
		return new((string?)o["version"], allowed && url is not null, url, (string?)o["sha256"], (long?)o["size"], (string?)o["md5"], (string?)o["target_abi"], (string?)o["kind"], (string?)o["reason"]);
	}

	/// <summary>
	/// Example: fresh_for 30 gives 60 s, 600 gives 600 s, and 7200 gives 3600 s.
	/// </summary>
	internal TimeSpan FreshWindow => TimeSpan.FromSeconds(Math.Clamp(State.FreshForSeconds, 60, 3600));

	/// <summary>Operația e permisă: licență completă sau rollback cu locked confirmat și link de rollback.</summary>
	private bool Usable(string purpose)
		=> AllowsFull || (purpose == "rollback" && IsLocked && State.RollbackUrl is not null);

	/// <summary>
	/// In locked mode, a rollback is timed by the last confirmed lock; other operations without
	/// full use get null, which forces a new check.
	/// </summary>
	private DateTimeOffset? LastUsableAt(string purpose)
		=> AllowsFull ? State.LastCheckOkAt : (purpose == "rollback" ? State.LockedCheckAt : null);

	/// <summary>Verificare cerută de operator: mereu un round-trip real (fără fereastra de prospețime).</summary>
	public async Task<string> ManualCheckAsync(CancellationToken ct)
	{
		// The "manual" purpose goes to the platform, and the freshness window is not consulted.
		var st = await CheckAsync(ct, "check", "manual").ConfigureAwait(false);
		if (st == "rate_limited")
		{
			ActionError = RateLimitedText();
			return "refused";
		}
		// Cleared whenever the check was not rate limited, even if the check itself failed; that
		// failure is in the returned code and in State.LastError.
		ActionError = null;
		return st;
	}

	private string RateLimitedText()
	{
		// Rounds up to whole minutes with a minimum of 1. For example, 90 s gives 2, 20 s gives 1,
		// and no RetryAfter gives 60.
		var mins = Math.Max(1, (int)Math.Ceiling((RetryAfter ?? TimeSpan.FromHours(1)).TotalMinutes));
		return AccessLog.Localization.L.T($"Licența a fost verificată de prea multe ori în ultima oră; încearcă din nou peste {mins} minute.", $"The license was checked too many times in the last hour; try again in {mins} minutes.");
	}

	/// <summary>Operația cere o verificare recentă; întoarce motivul refuzului sau null.</summary>
	private async Task<string?> EnsureFreshAsync(string op, CancellationToken ct)
	{
		await _fresh.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			// Fast path: the operation is already usable and its last confirmation is inside
			// FreshWindow, so no request is made.
			if (Usable(op) && LastUsableAt(op) is { } at && DateTimeOffset.UtcNow - at < FreshWindow) return null;
			var st = await CheckAsync(ct, "check", op).ConfigureAwait(false);
			if (Usable(op)) return null;
			// The refusal text comes from the rate-limit message, then the last platform error,
			// then LicenseGate.Reason.
			return st == "rate_limited" ? RateLimitedText() : State.LastError ?? LicenseGate.Reason;
		}
		finally
		{
			_fresh.Release();
		}
	}

	/// <summary>Update la versiunea ultimă (Latest).</summary>
	public Task<string> UpdateAsync(CancellationToken ct) => InstallAsync("update", ct);
	/// <summary>Rollback LIMITAT la ultima versiune anterioară permisă de licență (Previous).</summary>
	public Task<string> RollbackAsync(CancellationToken ct) => InstallAsync("rollback", ct);

	private async Task<string> InstallAsync(string op, CancellationToken ct)
	{
		// ActionError is overwritten here, which clears any message left by an earlier action when
		// the gate passes.
		var gate = await EnsureFreshAsync(op, ct).ConfigureAwait(false);
		ActionError = gate;
		if (gate is not null) return "refused";
		// Runs at most two passes: the second happens only after an expired link on the first, and
		// a second expiry leaves the method as an exception.
		for (var attempt = 0; ; attempt++)
		{
			ReleaseInfo release;
			// The release is rebuilt from State on every pass, so a retry uses the URLs fetched by
			// the new check.
			if (op == "update")
				release = new(State.LatestVersion, State.LatestDownloadAllowed, State.LatestDownloadUrl, State.LatestSha256, State.LatestSize, State.LatestMd5, State.LatestTargetAbi, null, State.LatestReason);
			else
				release = new(State.RollbackVersion, State.RollbackAllowed || (IsLocked && State.RollbackUrl is not null), State.RollbackUrl, State.RollbackSha256, State.RollbackSize, State.RollbackMd5, State.RollbackTargetAbi, null, State.RollbackReason);
			if (release.Version is null || !release.Allowed || release.Url is null)
			{
				ActionError = op == "update"
					? (release.Version is null ? AccessLog.Localization.L.T("Nu există o versiune publicată.", "There is no published version.") : ReasonText(release.Reason))
					: (release.Version is null ? AccessLog.Localization.L.T("Nu există o versiune anterioară permisă de licență.", "There is no previous version allowed by the license.") : ReasonText(release.Reason));
				// "none" is returned only when no update is published at all; every other refusal
				// is "refused", with the reason in ActionError.
				return op == "update" && release.Version is null ? "none" : "refused";
			}
			// Example: latest 1.3.0 against a running 1.2.0 proceeds, while 1.3.0 against 1.3.0
			// returns "up_to_date". If either version fails to parse, the comparison is skipped.
			if (op == "update" && System.Version.TryParse(release.Version, out var rv) && System.Version.TryParse(LicenseConfig.PluginVersion, out var lv) && rv <= lv) return "up_to_date";

			try
			{
				string result;
				// A configured Installer replaces the built-in download and file swap entirely.
				if (Installer is not null) result = await Installer(release, ct).ConfigureAwait(false);
				else result = await DownloadReplaceAsync(release.Url!, release.Sha256 ?? string.Empty, release.Size ?? -1, ct).ConfigureAwait(false);
				// The success report is not awaited; ReportAsync catches and logs its own
				// failures.
				_ = ReportAsync(op, LicenseConfig.PluginVersion, release.Version, true, null);
				return result;
			}
			catch (LinkExpiredException) when (attempt == 0)
			{
				// Clearing both timestamps defeats the fast path, so EnsureFreshAsync must ask the
				// platform and obtain new download links.
				State.LastCheckOkAt = null; State.LockedCheckAt = null;
				ActionError = await EnsureFreshAsync(op, ct).ConfigureAwait(false);
				if (ActionError is not null) return "refused";
			}
			catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
			{
				ActionError = ex.Message;
				_ = ReportAsync(op, LicenseConfig.PluginVersion, release.Version, false, ex.Message);
				return "failed";
			}
		}
	}

	/// <summary>
	/// An unrecognised reason is shown after a generic prefix; null or empty gets a generic
	/// refusal.
	/// </summary>
	private static string ReasonText(string? reason) => reason switch
	{
		"expired" => AccessLog.Localization.L.T("Licența a expirat.", "The license has expired."),
		"suspended" => AccessLog.Localization.L.T("Licența este suspendată.", "The license is suspended."),
		"updates_expired" => AccessLog.Localization.L.T("Perioada de actualizări a licenței s-a încheiat; cumpără update pass-ul.", "The license's update period has ended; buy the update pass."),
		"major_not_covered" => AccessLog.Localization.L.T("Versiunea nouă (majoră) nu e acoperită de licență.", "The new (major) version is not covered by the license."),
		"not_covered" => AccessLog.Localization.L.T("Versiunea nu e acoperită de licență.", "The version is not covered by the license."),
		"revoked" => AccessLog.Localization.L.T("Versiunea a fost retrasă.", "The version was withdrawn."),
		"no_previous" => AccessLog.Localization.L.T("Nu există o versiune anterioară permisă de licență.", "There is no previous version allowed by the license."),
		null or "" => AccessLog.Localization.L.T("Descărcarea nu e permisă de licență.", "The license does not allow the download."),
		_ => AccessLog.Localization.L.T("Descărcarea nu e permisă: ", "Download not allowed: ") + reason,
	};

	/// <summary>
	/// Returns silently without a session. It uses CancellationToken.None so the report is not cut
	/// short by the caller's token, and any exception is only logged.
	/// </summary>
	public async Task ReportAsync(string op, string from, string to, bool ok, string? error)
	{
		try
		{
			if (State.ActivationId is null || State.SessionSecret is null) return;
			var key = LicenseCrypto.DeriveKey(Convert.FromBase64String(State.SessionSecret), ServerId, InfoSession);
			var env = new JsonObject
			{
				["v"] = ProtocolVersion,
				["aid"] = State.ActivationId,
				["sid"] = ServerId,
			};
			var aad = $"{ProtocolVersion}||{ServerId}|{State.ActivationId}|";
			var plain = Payload("report");
			plain["report"] = new JsonObject { ["op"] = op, ["from"] = from, ["to"] = to, ["ok"] = ok, ["error"] = error };
			await PostEnvelopeAsync("/api/license/check", env, plain, key, aad, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_log("Licențiere: raportul " + op + " nu a ajuns la platformă: " + ex.Message);
		}
	}

	/// <summary>
	/// Replaces the state with a fresh instance and saves it, which overwrites the stored license,
	/// key and session on disk and raises Changed.
	/// </summary>
	public void Forget()
	{
		State = new LicenseState();
		Save();
	}

	// ------------------------------------------------------------------ descărcare directă

	public async Task<string> DownloadReplaceAsync(string url, string expectedSha, long expectedSize, CancellationToken ct)
	{
		// Headers are read first so that a 403 or 410 is classed before the body is downloaded;
		// the whole body is then held in memory.
		using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
		// Forbidden or Gone counts as an expired link, which InstallAsync retries once after a new
		// check.
		if (res.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Gone)
			throw new LinkExpiredException(AccessLog.Localization.L.T("Linkul de descărcare a expirat.", "The download link has expired."));
		if (!res.IsSuccessStatusCode)
			throw new InvalidOperationException(AccessLog.Localization.L.T($"Descărcarea a eșuat: HTTP {(int)res.StatusCode}", $"Download failed: HTTP {(int)res.StatusCode}"));
		var data = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
		// The length and the hex SHA-256 must both match, with the hex compared
		// case-insensitively; nothing is written to disk when they do not.
		if (data.Length != expectedSize || !string.Equals(LicenseCrypto.Sha256Hex(data), expectedSha, StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException(AccessLog.Localization.L.T("Fișierul descărcat nu corespunde amprentei publicate; a fost ignorat.", "The downloaded file does not match the published fingerprint; it was ignored."));

		var target = _assemblyPath;
		if (string.IsNullOrEmpty(target) || !File.Exists(target))
			throw new InvalidOperationException(AccessLog.Localization.L.T("Fișierul DLL al plugin-ului nu a fost găsit; actualizează manual din contul licensing.example.", "The plugin DLL file was not found; update manually from your licensing.example account."));
		// The new file is written beside the plugin before anything is moved, so a failed write
		// leaves the current DLL untouched.
		var tmp = target + ".new";
		await File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);
		try
		{
			// The current DLL becomes the .bak file, replacing any earlier backup, and then the
			// .new file takes its name.
			File.Move(target, target + ".bak", overwrite: true);
			File.Move(tmp, target, overwrite: true);
		}
		catch (Exception ex)
		{
			// DLL-ul încărcat blochează înlocuirea; fișierul nou rămâne lângă plugin.
			_log("Licențiere: DLL-ul nu a putut fi înlocuit acum (" + ex.Message + "); fișierul nou este " + tmp);
			// When a move throws, "staged" is returned and the .new file stays beside the plugin.
			return "staged";
		}
		return "replaced";
	}

	/// <summary>
	/// Sent as plain JSON without the file fingerprint or a nonce; the result carries the HTTP
	/// status under "http".
	/// </summary>
	public async Task<JsonObject?> StartTrialAsync(string email, string plan, string planProduct, string locale, CancellationToken ct)
	{
		var body = new JsonObject
		{
			["email"] = email,
			["plan"] = plan,
			["plan_product"] = planProduct,
			["product"] = "jf-accesslog",
			["server_id"] = ServerId,
			["hw_hash"] = HwHash,
			["plugin_version"] = LicenseConfig.PluginVersion,
			["locale"] = locale,
		};
		return await PublicFlowAsync("/api/license/trial", body, ct).ConfigureAwait(false);
	}

	public async Task<JsonObject?> StartCheckoutAsync(string email, string kind, string product, string? renewKey, string locale, CancellationToken ct)
	{
		var body = new JsonObject
		{
			["email"] = email,
			["product"] = product,
			["kind"] = kind,
			["server_id"] = ServerId,
			["hw_hash"] = HwHash,
			["locale"] = locale,
		};
		// A renewal key is included only when non-empty.
		if (!string.IsNullOrEmpty(renewKey)) body["license_key"] = renewKey;
		return await PublicFlowAsync("/api/license/checkout", body, ct).ConfigureAwait(false);
	}

	private async Task<JsonObject?> PublicFlowAsync(string path, JsonObject body, CancellationToken ct)
	{
		var (http, resp) = await PostJsonAsync(path, body, ct).ConfigureAwait(false);
		// Only a 201 with a body records a pending claim; other answers are returned without
		// changing state.
		if (http == 201 && resp is not null)
		{
			State.ClaimToken = (string?)resp["claim_token"];
			State.ClaimExpiresAt = LicenseState.ParseDate((string?)resp["claim_expires_at"]);
			State.CheckoutUrl = (string?)resp["checkout_url"];
			State.LastStatus = "pending";
			State.LastError = null;
			Save();
		}
		// Never returns null: a missing body becomes an empty object that carries just the "http"
		// code.
		resp ??= new JsonObject();
		resp["http"] = http;
		return resp;
	}

	/// <summary>Revendică licența de pe platformă când checkout-ul e confirmat.</summary>
	public async Task<string> ClaimAsync(CancellationToken ct)
	{
		// Without a pending claim token, there is nothing to claim and no network call is made.
		if (string.IsNullOrEmpty(State.ClaimToken)) return "none";
		// The expiry is checked locally first, so an expired token is dropped without asking the
		// platform.
		if (State.ClaimExpiresAt is { } exp && exp < DateTimeOffset.UtcNow)
		{
			State.ClaimToken = null; State.CheckoutUrl = null;
			State.LastStatus = "claim_expired"; Save();
			return "claim_expired";
		}
		var (http, body) = await PostJsonAsync("/api/license/claim", new JsonObject
		{
			["claim_token"] = State.ClaimToken,
			["server_id"] = ServerId,
		}, ct).ConfigureAwait(false);
		var status = (string?)body?["status"] ?? "error";
		// A returned license key ends the claim and flows straight into a normal activation, whose
		// status becomes the result.
		if (http == 200 && body?["license_key"] is not null)
		{
			State.ClaimToken = null; State.CheckoutUrl = null;
			Save();
			return await ActivateAsync((string)body["license_key"]!, ct).ConfigureAwait(false);
		}
		// A 404 means the platform does not know the token, so it is dropped; other statuses keep
		// it for a later try.
		if (http == 404) { State.ClaimToken = null; State.CheckoutUrl = null; State.LastStatus = "claim_invalid"; Save(); }
		return status;
	}

	/// <summary>
	/// Same transport as PostEnvelopeAsync but without sealing or opening. A non-success code is
	/// returned, not thrown, and unparseable text becomes a null body.
	/// </summary>
	private async Task<(int Http, JsonObject? Body)> PostJsonAsync(string path, JsonObject body, CancellationToken ct)
	{
		using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
		{
			Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
		};
		req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
		var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		JsonObject? resp = null;
		try { resp = JsonNode.Parse(text) as JsonObject; } catch { }
		return ((int)res.StatusCode, resp);
	}
}
