namespace AccessLog.Licensing;

/// <summary>Full license state: Free or Pro, the cause, and the visible clocks. Admin only.</summary>
public sealed class GetLicenseStatus;

/// <summary>Start the card-free plugin trial for an email.</summary>
public sealed class PostLicenseTrial
{
    /// <summary>
    /// Taken as given: nothing in this type checks its format.
    /// </summary>
    public string Email { get; set; } = string.Empty;
    /// <summary>"monthly" || "yearly".</summary>
    public string Plan { get; set; } = "monthly";
    /// <summary>
    /// Defaults to the bundle slug, while PostLicenseCheckout.Product defaults to the single-plugin
    /// slug, so the two requests pick different products when left unset.
    /// </summary>
    public string PlanProduct { get; set; } = "jf-bundle";
    /// <summary>Checkout locale: "en", "es" or "ro".</summary>
    public string Locale { get; set; } = "en";
}

/// <summary>Start checkout for a chosen plugin set.</summary>
public sealed class PostLicenseCheckout
{
    public string Email { get; set; } = string.Empty;
    /// <summary>"monthly" || "yearly" || "unlimited".</summary>
    public string Kind { get; set; } = "monthly";
    /// <summary>Present in catalogs: jf-bundle (Complete Kit) or a single-plugin slug.</summary>
    public string Product { get; set; } = "jf-accesslog";
    /// <summary>Checkout locale: "en", "es" or "ro".</summary>
    public string Locale { get; set; } = "en";
}

/// <summary>
/// Carries the full license key, while status responses carry it only as KeyMasked.
/// </summary>
public sealed class PostLicenseActivate
{
    public string Key { get; set; } = string.Empty;
}

/// <summary>
/// Has no fields, like the other bodyless actions below: the request is its route alone.
/// </summary>
public sealed class PostLicenseCheck;

public sealed class PostLicenseDeactivate;

/// <summary>Bind a pending purchase to this server after returning from checkout.</summary>
public sealed class PostLicenseClaim;

/// <summary>Switch to the seat's rollback core; an update re-locks.</summary>
public sealed class PostLicenseRollback;

/// <summary>Update action: latest build while the seat covers new releases.</summary>
public sealed class PostLicenseUpdate;

/// <summary>Forget unactivated UI drafts and reset this browser's card-free trial marker.</summary>
public sealed class PostLicenseForget;

/// <summary>Outcome of an async seat action: claim, rollback or update.</summary>
public sealed class LicenseFlowResult
{
    /// <summary>
    /// Status starts empty; CheckoutUrl, Message and Errors stay null unless the action sets them.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string? CheckoutUrl { get; set; }
    public string? Message { get; set; }
    public Dictionary<string, string[]>? Errors { get; set; }
}

/// <summary>
/// Everything the screen shows. Never carries a secret: the key is
/// masked, the installation id travels only in checkout URLs.
/// </summary>
public sealed class LicenseStatusDto
{
    /// <summary>
    /// Mode and Reason are never null and default to empty. The nullable fields below stay null
    /// when the state has no such clock or value.
    /// </summary>
    public string Mode { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public bool AllowsFull { get; set; }
    public string? Cause { get; set; }
    public string? KeyMasked { get; set; }
    public string? Kind { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? GraceUntil { get; set; }
    public DateTimeOffset? UpdatesUntil { get; set; }
    public DateTimeOffset? LastCheckAt { get; set; }
    public DateTimeOffset? LastCheckOkAt { get; set; }
    public string? LastError { get; set; }
    /// <summary>Product echoed by the gateway.</summary>
    public string Product { get; set; } = "jf-accesslog";
    /// <summary>
    /// Filled from the running plugin's constant, not from the gateway, unlike Product.
    /// </summary>
    public string PluginVersion { get; set; } = LicenseConfig.PluginVersion;
    public string ServerId { get; set; } = string.Empty;
    public string? CheckoutUrl { get; set; }
    /// <summary>Catalog slugs this license covers.</summary>
    public string[] Products { get; set; } = [];
    public bool ClaimPending { get; set; }
    public string? LatestVersion { get; set; }
    public bool UpdateAvailable { get; set; }
    public bool LatestDownloadAllowed { get; set; }
    public string? LockedRunning { get; set; }
    public string? RollbackVersion { get; set; }
    public bool RollbackAllowed { get; set; }
    public string? LatestReason { get; set; }
    public string? ActionError { get; set; }
    /// <summary>
    /// Nullable, so an unknown setting stays distinct from an explicit false.
    /// </summary>
    public bool? AutoUpdate { get; set; }
    /// <summary>Per-product upgrade page for products above this seat.</summary>
    public string? UpgradeUrl { get; set; }
    /// <summary>Last claim/rollback/update continuation result.</summary>
    public string? LastAction { get; set; }
    /// <summary>This plugin's support-report uploads are switched on.</summary>
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }
    /// <summary>
    /// These two always start with a value, unlike CheckoutUrl and UpgradeUrl.
    /// </summary>
    public string AccountUrl { get; set; } = "https://vendor.example/account";
    public string PricingUrl { get; set; } = "https://vendor.example/pricing";
}
