using MediaBrowser.Controller.Configuration;

namespace AccessLog.Localization;

/// <summary>
/// The plugin's two languages. Romanian goes to users whose Jellyfin interface
/// is set to Romanian, or when no interface culture is known; everything else
/// is English.
/// </summary>
public static class L
{
    /// <summary>
    /// Null until Use or UseCulture runs. A null source reads as no culture, which selects
    /// Romanian.
    /// </summary>
    private static Func<string?>? _culture;

    /// <summary>Live culture source for request-time lookups (API handlers).</summary>
    public static void Use(IServerConfigurationManager configuration)
        => _culture = () => configuration.Configuration?.UICulture;

    /// <summary>Test hook: pin the culture without a server configuration.</summary>
    internal static void UseCulture(string? culture)
        => _culture = culture is null ? null : () => culture;

    public static bool IsRomanian
    {
        get
        {
            string? culture;
            // A throwing configuration read counts as an unknown culture instead of failing the
            // lookup.
            try { culture = _culture?.Invoke(); }
            catch (Exception) { culture = null; }
            return string.IsNullOrWhiteSpace(culture) || culture.StartsWith("ro", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string T(string ro, string en) => IsRomanian ? ro : en;
}
