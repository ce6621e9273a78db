/*
 * Provides the plugin's entry object. When the host constructs it, it publishes itself through the
 * static Instance and supplies the plugin's identity, the data folders for events and GeoIP files,
 * and the embedded dashboard pages. Saving settings through UpdateConfiguration raises the static
 * ConfigurationChanged event so listeners can reload them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AccessLog.Localization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace AccessLog;

/// <summary>
/// Istoric al conexiunilor: cine, cand si de unde, cu adresa localizata din datele gratuite MaxMind
/// GeoLite2 si alerte la conexiuni din tara noua sau de pe dispozitive necunoscute
/// </summary>
public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public static readonly Guid PluginId = new("8b3f1a88-df36-4085-9245-e100d91908ce");

    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        // This is the static access point for code that is not handed the plugin, and it stays
        // null until the host constructs it.
        Instance = this;
    }

    public static Plugin? Instance { get; private set; }

    /// <summary>
    /// Static, so subscribers need no plugin reference; only UpdateConfiguration raises it.
    /// </summary>
    public static event EventHandler? ConfigurationChanged;

    public override string Name => "Access Log by TaldeRo";

    public override string Description =>
        L.T("Cine se conectează la server, când, de unde (IP, țară, oraș, furnizor) și de pe ce aplicație și dispozitiv. Locația din bazele gratuite MaxMind GeoLite2.", "Who connects to the server, when, from where (IP, country, city, provider) and from which app and device. Location from the free MaxMind GeoLite2 databases.");

    public override Guid Id => PluginId;

    /// <summary>
    /// Both folder paths are rebuilt under DataFolderPath on every read, and nothing here creates
    /// the folders.
    /// </summary>
    public string StoreDirectory => Path.Combine(DataFolderPath, "events");

    public string GeoDirectory => Path.Combine(DataFolderPath, "geoip");

    public override void UpdateConfiguration(BasePluginConfiguration configuration)
    {
        base.UpdateConfiguration(configuration);
        // Raised after the base call so handlers that read Configuration see the new values.
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerable<PluginPageInfo> GetPages()
    {
        return new[]
        {
            new PluginPageInfo
            {
                // EmbeddedResourcePath must match a resource name compiled into the assembly. Only
                // the main page is put in the menu, and the script entries carry no DisplayName.
                Name = "accesslog",
                DisplayName = L.T("Jurnal de acces", "Access Log"),
                EmbeddedResourcePath = "AccessLog.Configuration.accesslog.html",
                EnableInMainMenu = true,
                MenuIcon = "travel_explore",
            },
            new PluginPageInfo
            {
                Name = "accesslogjs",
                EmbeddedResourcePath = "AccessLog.Configuration.accesslog.js",
            },
            new PluginPageInfo
            {
                Name = "accessloglicense",
                DisplayName = L.T("Licență", "License"),
                EmbeddedResourcePath = "AccessLog.Configuration.accessloglicense.html",
                EnableInMainMenu = false,
            },
            new PluginPageInfo
            {
                Name = "accessloglicensejs",
                EmbeddedResourcePath = "AccessLog.Configuration.accessloglicense.js",
            },
        };
    }
}
