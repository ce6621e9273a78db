/*
 * Exposes administrator endpoints under AccessLog/License that pass licensing actions to one
 * shared license client and turn its replies into response objects. Trial and checkout send the
 * client's JSON reply through Flow, which builds a status, a checkout link, a message and
 * per-field errors. The status request and all other actions return a snapshot from Status, built
 * from the client's stored state and labelled with the action's result string. Every endpoint
 * reaches the client through a property that throws until the license gate has created it.
 */
using System.Text.Json.Nodes;
using AccessLog.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AccessLog.Licensing;

/// <summary>
/// Controale licență pentru panoul AccessLog, disponibile doar administratorilor.
/// Apelurile către serviciul de licențiere rulează <em>server-side</em>; secretele nu trec niciodată în browser.
/// </summary>
[ApiController]
[Route("AccessLog")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LicenseController : ControllerBase
{
    /// <summary>
    /// LicenseGate.Client is read again on each access, so a handler called before the gate has set
    /// it fails with InvalidOperationException and a localized message.
    /// </summary>
    private static LicenseClient Client => LicenseGate.Client
        ?? throw new InvalidOperationException(L.T("Licențierea nu a pornit încă.", "Licensing has not started yet."));

    [HttpGet("License/Status")]
    public object GetLicenseStatus([FromQuery] GetLicenseStatus request)
    {
        // The request is only replaced when null and its fields are never read, because the
        // snapshot comes entirely from client state.
        request ??= new GetLicenseStatus();
        return Status(lastAction: null);
    }

    [HttpPost("License/Trial")]
    public async Task<object> PostLicenseTrial([FromBody] PostLicenseTrial request)
    {
        request ??= new PostLicenseTrial();
        // The plan product passes through JellyfinProduct first, so a short name such as accesslog
        // reaches the client as jf-accesslog.
        var r = await Client.StartTrialAsync(request.Email.Trim(), request.Plan,
            JellyfinProduct(request.PlanProduct), request.Locale, default).ConfigureAwait(false);
        return Flow(r);
    }

    [HttpPost("License/Checkout")]
    public async Task<object> PostLicenseCheckout([FromBody] PostLicenseCheckout request)
    {
        request ??= new PostLicenseCheckout();
        // Besides the request fields, the license key already stored in the client state is sent
        // with the checkout call.
        var r = await Client.StartCheckoutAsync(request.Email.Trim(), request.Kind,
            JellyfinProduct(request.Product), Client.State.LicenseKey,
            request.Locale, default).ConfigureAwait(false);
        return Flow(r);
    }

    [HttpPost("License/Activate")]
    public async Task<object> PostLicenseActivate([FromBody] PostLicenseActivate request)
    {
        request ??= new PostLicenseActivate();
        // The string the client returns becomes LastAction in the snapshot, and the values
        // refused, failed or none also bring the client's ActionError with it.
        var action = await Client.ActivateAsync(request.Key, default).ConfigureAwait(false);
        return Status(action);
    }

    [HttpPost("License/Check")]
    public async Task<object> PostLicenseCheck([FromBody] PostLicenseCheck request)
    {
        request ??= new PostLicenseCheck();
        var action = await Client.ManualCheckAsync(default).ConfigureAwait(false);
        return Status(action);
    }

    [HttpPost("License/Deactivate")]
    public async Task<object> PostLicenseDeactivate([FromBody] PostLicenseDeactivate request)
    {
        request ??= new PostLicenseDeactivate();
        var action = await Client.DeactivateAsync(default).ConfigureAwait(false);
        return Status(action);
    }

    [HttpPost("License/Claim")]
    public async Task<object> PostLicenseClaim([FromBody] PostLicenseClaim request)
    {
        request ??= new PostLicenseClaim();
        var action = await Client.ClaimAsync(default).ConfigureAwait(false);
        return Status(action);
    }

    [HttpPost("License/Rollback")]
    public async Task<object> PostLicenseRollback([FromBody] PostLicenseRollback request)
    {
        request ??= new PostLicenseRollback();
        var action = await Client.RollbackAsync(default).ConfigureAwait(false);
        return Status(action);
    }

    [HttpPost("License/Update")]
    public async Task<object> PostLicenseUpdate([FromBody] PostLicenseUpdate request)
    {
        request ??= new PostLicenseUpdate();
        var action = await Client.UpdateAsync(default).ConfigureAwait(false);
        return Status(action);
    }

    [HttpPost("License/Forget")]
    public object PostLicenseForget([FromBody] PostLicenseForget request)
    {
        request ??= new PostLicenseForget();
        Client.Forget();
        // Forget runs synchronously, and the label forgotten is not an error value, so ActionError
        // stays null in this response.
        return Status("forgotten");
    }

    private static LicenseFlowResult Flow(JsonObject r)
    {
        var errors = new Dictionary<string, string[]>();
        // Each error entry becomes a string array. An array keeps its items, with null items
        // turned into empty strings, and any other value becomes a single item, so
        // {"email":["bad"],"plan":"x"} gives email:["bad"] and plan:["x"].
        if (r["errors"] is JsonObject errObj)
        {
            foreach (var kv in errObj)
            {
                errors[kv.Key] = kv.Value is JsonArray arr
                    ? [.. arr.Select(x => (string?)x ?? string.Empty)]
                    : [kv.Value?.ToString() ?? string.Empty];
            }
        }
        // With no status in the reply, an http value of 201 means pending and anything else means
        // error. Errors stays null when the reply held none.
        return new LicenseFlowResult
        {
            Status = (string?)r["status"] ?? ((int?)r["http"] == 201 ? "pending" : "error"),
            CheckoutUrl = (string?)r["checkout_url"],
            Message = (string?)r["message"],
            Errors = errors.Count > 0 ? errors : null
        };
    }

    private static LicenseStatusDto Status(string? lastAction)
    {
        var client = Client;
        var s = client.State;
        // The mask keeps up to 9 leading and up to 5 trailing characters around an ellipsis, so
        // ABCDEFGHIJKLMNOPQRST becomes ABCDEFGHI…PQRST. A 4-character key ABCD gives ABCD…ABCD,
        // because both slices cover the whole key.
        var licenseKey = s.LicenseKey;
        // Actualizare disponibilă: versiunea publicată e mai nouă decât cea care rulează.
        bool updateAvailable = s.LatestVersion is not null
            && Version.TryParse(s.LatestVersion, out var latest)
            && Version.TryParse(LicenseConfig.PluginVersion, out var current)
            && latest > current;
        // UpdateAvailable is false when either version string fails Version.TryParse.
        // RollbackAllowed is true when the state allows it, or when the client is locked and a
        // rollback URL is stored.
        return new LicenseStatusDto
        {
            Mode = client.Mode.ToString(),
            AllowsFull = client.AllowsFull,
            Reason = LicenseGate.Reason,
            Cause = client.LimitedCause,
            ServerId = client.ServerId,
            KeyMasked = string.IsNullOrEmpty(licenseKey) ? null : licenseKey[..Math.Min(9, licenseKey.Length)] + "…" + licenseKey[^Math.Min(5, licenseKey.Length)..],
            Kind = s.Kind,
            Status = (string?)s.License?["status"],
            Products = s.Products,
            ExpiresAt = s.ExpiresAt,
            GraceUntil = s.GraceUntil,
            UpdatesUntil = s.UpdatesUntil,
            LastCheckAt = s.LastCheckAt,
            LastCheckOkAt = s.LastCheckOkAt,
            LastError = s.LastError,
            CheckoutUrl = s.CheckoutUrl,
            ClaimPending = !string.IsNullOrEmpty(s.ClaimToken),
            LatestVersion = s.LatestVersion,
            LatestDownloadAllowed = s.LatestDownloadAllowed,
            UpdateAvailable = updateAvailable,
            LockedRunning = s.LockedRunning,
            RollbackVersion = s.RollbackVersion,
            RollbackAllowed = s.RollbackAllowed || (client.IsLocked && s.RollbackUrl is not null),
            LatestReason = s.LatestReason,
            ActionError = lastAction is "refused" or "failed" or "none" ? client.ActionError : null,
            AutoUpdate = LicenseEntryPoint.Instance?.AutoUpdate,
            UpgradeUrl = s.UpgradeUrl,
            LastAction = lastAction,
            AutoSendLogs = s.AutoSendLogs,
            LastLogUploadAt = s.LastLogUploadAt
        };
    }

    /// <summary>Jellyfin cheamă produsul canonic (<c>jf-accesslog</c>); accept și forma scurtă <c>accesslog</c>.</summary>
    private static string JellyfinProduct(string product)
    {
        // Blank input becomes jf-accesslog. Any other input is trimmed and lowercased, and it gets
        // the jf- prefix only if it lacks one, so " AccessLog " and "JF-AccessLog" both become
        // jf-accesslog.
        var p = string.IsNullOrWhiteSpace(product) ? "jf-accesslog" : product.Trim().ToLowerInvariant();
        return p.StartsWith("jf-", StringComparison.Ordinal) ? p : "jf-" + p;
    }
}
