/*
 * Registers the plugin's services with the server's container: two hosted services, consumers for
 * authentication events, and a startup filter for request tracking.
 */
using AccessLog.Geo;
using AccessLog.Licensing;
using AccessLog.Network;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AccessLog;

// Înregistrarea serviciilor plugin-ului.
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        // Licența e primul serviciu gazduit, înaintea Collector.
        serviceCollection.AddHostedService<LicenseEntryPoint>();
        serviceCollection.AddHostedService<Collector>();
        // Consumers are scoped, so each resolution scope gets its own instance.
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<
            MediaBrowser.Controller.Events.Authentication.AuthenticationResultEventArgs>, LoginConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<
            MediaBrowser.Controller.Events.Authentication.AuthenticationRequestEventArgs>, LoginFailedConsumer>();
        // As an IStartupFilter it can add middleware to the ASP.NET Core pipeline when the app is
        // built.
        serviceCollection.AddTransient<IStartupFilter, RequestTrackingStartupFilter>();
    }
}
