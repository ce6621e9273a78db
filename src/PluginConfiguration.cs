using MediaBrowser.Model.Plugins;

namespace AccessLog;

/// <summary>
/// Public configuration of Access Log. Edited in Dashboard -&gt; Plugins -&gt; Access Log.
/// </summary>
public class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>
    /// Account ID for MaxMind GeoLite2. Free, required so that the connection can be located.
    /// </summary>
    public string MaxMindAccountId { get; set; } = string.Empty;

    /// <summary>
    /// License key for MaxMind GeoLite2.
    /// </summary>
    public string MaxMindLicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// How often the GeoLite2 database is re-downloaded, in days.
    /// </summary>
    public int GeoUpdateDays { get; set; } = 7;

    /// <summary>
    /// Access history retention in days.
    /// </summary>
    public int RetentionDays { get; set; } = 365;

    /// <summary>
    /// Log which item each user starts playing.
    /// </summary>
    public bool LogPlayback { get; set; } = true;

    /// <summary>
    /// Record any change of the address an active session connects from.
    /// </summary>
    public bool LogAddressChanges { get; set; } = true;

    /// <summary>
    /// Hide API key sessions and internal connections, which have no user.
    /// </summary>
    public bool IgnoreApiKeySessions { get; set; } = true;

    /// <summary>
    /// Alert when a user connects from a device the server has not seen before.
    /// </summary>
    public bool AlertNewDevice { get; set; } = true;

    /// <summary>
    /// Alert when a user connects from a country the server has not seen before.
    /// </summary>
    public bool AlertNewCountry { get; set; } = true;

    /// <summary>
    /// Alert after this many failed logins from the same address within 15 minutes. 0 disables it.
    /// </summary>
    public int FailedLoginAlertThreshold { get; set; } = 5;
}
