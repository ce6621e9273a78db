// Stand-in for the Jellyfin 10.11 server: creates the plugin, registers its services, serves its
// controllers and pages, and raises the sign-in, session and playback events its collector consumes.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AccessLog;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;

namespace JellyfinHost;

public static partial class JellyfinServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settings = builder.Configuration.GetSection("Jellyfin");
        var data = builder.Configuration["datadir"] ?? (Environment.GetEnvironmentVariable("JELLYFIN_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jellyfin-standin"));
        if (builder.Configuration["urls"] is null)
        {
            builder.WebHost.UseUrls("http://127.0.0.1:8096");
        }

        var paths = new ApplicationPaths(data);
        builder.Logging.AddProvider(new FileLoggerProvider(paths.LogDirectoryPath));

        var appPaths = StandIn<IApplicationPaths>.For(paths);
        var sessions = new SessionManager();
        sessions.Proxy = StandIn<ISessionManager>.For(sessions);
        var activity = new ActivityManager();
        var serverHost = StandIn<IServerApplicationHost>.For(new ServerApplicationHost(data));
        var plugin = new Plugin(appPaths, StandIn<IXmlSerializer>.For(new XmlSerializerStandIn()));
        var manifest = new PluginManifest { Id = plugin.Id, Name = plugin.Name, Version = plugin.Version.ToString(), AutoUpdate = settings.GetValue("AutoUpdate", true) };

        builder.Services.AddSingleton(appPaths);
        builder.Services.AddSingleton(sessions.Proxy);
        builder.Services.AddSingleton(StandIn<IActivityManager>.For(activity));
        builder.Services.AddSingleton(StandIn<IServerConfigurationManager>.For(new ServerConfigurationManager(settings["UICulture"] ?? "en-US")));
        builder.Services.AddSingleton(serverHost);
        builder.Services.AddSingleton(StandIn<IPluginManager>.For(new PluginManager(new LocalPlugin(plugin.DataFolderPath, true, manifest))));
        builder.Services.AddSingleton(plugin);
        foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IPluginServiceRegistrator).IsAssignableFrom(t)))
        {
            ((IPluginServiceRegistrator)Activator.CreateInstance(type)!).RegisterServices(builder.Services, serverHost);
        }

        builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly)
            .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        // Sign-in to the dashboard is not rebuilt here: every caller counts as the administrator.
        builder.Services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireAssertion(_ => true)));
        builder.Services.Configure<ForwardedHeadersOptions>(o => o.ForwardedHeaders = ForwardedHeaders.XForwardedFor);

        var app = builder.Build();
        app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Emby.Server.Implementations.Plugins.PluginManager")
            .LogInformation("Loaded plugin: {PluginName} {PluginVersion}", plugin.Name, plugin.Version);
        var users = settings.GetSection("Users").Get<List<HostUser>>() ?? [];
        var library = settings.GetSection("Library").Get<List<HostItem>>() ?? [];

        app.UseForwardedHeaders();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                // Handles fewer exception types than Jellyfin's error middleware, which also turns
                // an authentication failure into 401 and a missing directory into 404. In this
                // stub both of those give 500.
                context.Response.StatusCode = ex switch
                {
                    ArgumentException => 400,
                    System.Security.SecurityException => 403,
                    FileNotFoundException or ResourceNotFoundException => 404,
                    _ => 500,
                };
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(ex.Message);
            }
        });
        app.Use(async (context, next) =>
        {
            if (sessions.ByToken(Token(context.Request)) is { } session)
            {
                sessions.Activity(session, context.GetNormalizedRemoteIP().ToString());
            }

            await next(context);
        });
        app.UseAuthorization();
        app.MapControllers();

        app.MapGet("/web/", () => Results.Stream(typeof(JellyfinServer).Assembly.GetManifestResourceStream("web.index.html")!, "text/html; charset=utf-8"));
        app.MapGet("/web/configurationpage", (string name) =>
        {
            var page = plugin.GetPages().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            var stream = page is null ? null : plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            if (stream is null)
            {
                return Results.NotFound();
            }

            new FileExtensionContentTypeProvider().TryGetContentType(page!.EmbeddedResourcePath, out var type);
            return Results.Stream(stream, type ?? "application/octet-stream");
        });
        app.MapGet("/Plugins/{id:guid}/Configuration", (Guid id) => id == plugin.Id ? Results.Ok(plugin.Configuration) : Results.NotFound());
        app.MapPost("/Plugins/{id:guid}/Configuration", async (Guid id, HttpRequest request) =>
        {
            if (id != plugin.Id || await request.ReadFromJsonAsync<PluginConfiguration>() is not { } configuration)
            {
                return Results.NotFound();
            }

            plugin.UpdateConfiguration(configuration);
            return Results.NoContent();
        });
        // Takes no paging, date or user query parameters, unlike Jellyfin's endpoint. It returns
        // every stored entry, newest first, because reversing the queue's first-in order puts the
        // latest entry at the front.
        app.MapGet("/System/ActivityLog/Entries", () =>
        {
            var entries = activity.Entries.Reverse().Select(e => new { e.Id, e.Name, e.Overview, e.ShortOverview, e.Type, e.DateCreated, Severity = e.LogSeverity.ToString() }).ToList();
            return Results.Ok(new { Items = entries, TotalRecordCount = entries.Count });
        });

        app.MapPost("/Users/AuthenticateByName", async (HttpContext context, AuthenticateUserByName body) =>
        {
            var auth = AuthValues(context.Request);
            var ip = context.GetNormalizedRemoteIP().ToString();
            var user = users.FirstOrDefault(u => string.Equals(u.Name, body.Username, StringComparison.OrdinalIgnoreCase) && u.Password == (body.Pw ?? string.Empty));
            if (user is null)
            {
                await Publish(context.RequestServices, new AuthenticationRequestEventArgs(new AuthenticationRequest
                {
                    Username = body.Username,
                    App = auth.GetValueOrDefault("Client"),
                    AppVersion = auth.GetValueOrDefault("Version"),
                    DeviceId = auth.GetValueOrDefault("DeviceId"),
                    DeviceName = auth.GetValueOrDefault("Device"),
                    RemoteEndPoint = ip,
                }));
                return Results.Text("Error processing request.", statusCode: 401);
            }

            var (token, session) = sessions.SignIn(user.Id, user.Name, auth, ip);
            var result = new AuthenticationResult
            {
                User = new UserDto { Id = user.Id, Name = user.Name, ServerId = serverHost.SystemId },
                SessionInfo = new SessionInfoDto
                {
                    Id = session.Id, UserId = session.UserId, UserName = session.UserName, Client = session.Client, DeviceId = session.DeviceId,
                    DeviceName = session.DeviceName, ApplicationVersion = session.ApplicationVersion, RemoteEndPoint = session.RemoteEndPoint,
                },
                AccessToken = token,
                ServerId = serverHost.SystemId,
            };
            await Publish(context.RequestServices, new AuthenticationResultEventArgs(result));
            return Results.Ok(result);
        });
        app.MapPost("/Sessions/Playing", (HttpRequest request, PlaybackStartInfo body) =>
        {
            if (sessions.ByToken(Token(request)) is not { } session)
            {
                return Results.Unauthorized();
            }

            if (library.FirstOrDefault(i => i.Id == body.ItemId) is not { } item)
            {
                return Results.NotFound();
            }

            sessions.Playing(session, item.Type == "Episode"
                ? new Episode { Id = item.Id, Name = item.Name, SeriesName = item.SeriesName }
                : new Movie { Id = item.Id, Name = item.Name });
            return Results.NoContent();
        });
        app.MapPost("/Sessions/Logout", (HttpRequest request) =>
        {
            if (Token(request) is { } token)
            {
                sessions.Logout(token);
            }

            return Results.NoContent();
        });

        MaxMindDownloads.Map(app);
        LicensingServer.Map(app);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            foreach (var name in new[] { "ACCESSLOG_MAXMIND_URL", "ACCESSLOG_LICENSING_URL" })
            {
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                {
                    Environment.SetEnvironmentVariable(name, app.Urls.First());
                }
            }
        });
        return app;
    }

    /// <summary>
    /// Runs the consumers one after another, awaiting each in turn. A consumer that throws stops
    /// the ones after it, and its exception goes on to the request's error middleware. Jellyfin's
    /// event manager catches and logs each consumer's exception and then goes on to the next
    /// consumer.
    /// </summary>
    private static async Task Publish<T>(IServiceProvider services, T args)
        where T : EventArgs
    {
        using var scope = services.CreateScope();
        foreach (var consumer in scope.ServiceProvider.GetServices<IEventConsumer<T>>())
        {
            await consumer.OnEvent(args);
        }
    }

    /// <summary>The fields of a <c>MediaBrowser Client="…", Device="…", DeviceId="…", Version="…"</c> header.</summary>
    private static Dictionary<string, string> AuthValues(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString() + " " + request.Headers["X-Emby-Authorization"];
        return AuthField().Matches(header).ToDictionary(m => m.Groups[1].Value, m => Uri.UnescapeDataString(m.Groups[2].Value), StringComparer.OrdinalIgnoreCase);
    }

    private static string? Token(HttpRequest request)
        => AuthValues(request).GetValueOrDefault("Token") ?? request.Headers["X-Emby-Token"].FirstOrDefault() ?? request.Query["api_key"].FirstOrDefault();

    [GeneratedRegex("(\\w+)=\"([^\"]*)\"")]
    private static partial Regex AuthField();

    public sealed record AuthenticateUserByName(string? Username, string? Pw);

    public sealed record PlaybackStartInfo(Guid ItemId);

    public sealed class HostUser
    {
        public string Name { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public Guid Id => new(MD5.HashData(Encoding.UTF8.GetBytes(Name.ToLowerInvariant())));
    }

    public sealed class HostItem
    {
        public Guid Id { get; set; }
        public string Type { get; set; } = "Movie";
        public string Name { get; set; } = string.Empty;
        public string? SeriesName { get; set; }
    }
}
