namespace AccessLog.Licensing;

/// <summary>Versiunea plugin-ului și agentul HTTP folosite față de serviciul de licențiere.</summary>
public static class LicenseConfig
{
    public static string PluginVersion { get; } = typeof(LicenseConfig).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public static string UserAgent => "AccessLog/" + PluginVersion;
}
