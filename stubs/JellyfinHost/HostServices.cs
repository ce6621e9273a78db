// Stand-ins for the Jellyfin 10.11 server services that the Access Log plugin asks for.
// Each class holds only what the plugin or this host calls; StandIn<T> hands it out as the
// Jellyfin interface, and any other member of that interface throws NotImplementedException.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Configuration;

namespace JellyfinHost;

public class StandIn<T> : DispatchProxy
    where T : class
{
    private object _target = null!;

    public static T For(object target)
    {
        var proxy = Create<T, StandIn<T>>();
        ((StandIn<T>)(object)proxy)._target = target;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var own = _target.GetType().GetMethod(method!.Name, [.. method.GetParameters().Select(p => p.ParameterType)])
            ?? throw new NotImplementedException(typeof(T).Name + "." + method.Name);
        try
        {
            return own.Invoke(_target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }
    }
}

public sealed class ApplicationPaths(string root)
{
    public string PluginsPath => Path.Combine(root, "plugins");
    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");
    public string LogDirectoryPath => Path.Combine(root, "log");
}

public sealed class XmlSerializerStandIn
{
    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream);
    }

    public void SerializeToFile(object obj, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var stream = File.Create(file);
        new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }
}

public sealed class ServerConfigurationManager(string uiCulture)
{
    public ServerConfiguration Configuration { get; } = new() { UICulture = uiCulture };
}

public sealed class ServerApplicationHost(string dataDirectory)
{
    public string SystemId { get; } = LoadSystemId(Path.Combine(dataDirectory, "system_id.txt"));

    private static string LoadSystemId(string path)
    {
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        }

        return File.ReadAllText(path).Trim();
    }
}

public sealed class PluginManager(LocalPlugin plugin)
{
    /// <summary>
    /// The version argument is ignored, so this stub returns its one plugin for a matching id
    /// whatever version is asked for. Jellyfin's plugin manager requires an exact version match
    /// when one is given and takes the newest version otherwise.
    /// </summary>
    public LocalPlugin? GetPlugin(Guid id, Version? version) => plugin.Id == id ? plugin : null;
}

public sealed class ActivityManager
{
    public ConcurrentQueue<ActivityLog> Entries { get; } = new();

    /// <summary>
    /// Entries are kept only in this in-memory queue and no EntryCreated event is raised.
    /// Jellyfin's activity manager saves them to its database and then raises that event.
    /// </summary>
    public Task CreateAsync(ActivityLog entry)
    {
        Entries.Enqueue(entry);
        return Task.CompletedTask;
    }
}

/// <summary>The live sessions, keyed by access token, and the events Jellyfin raises for them.</summary>
public sealed class SessionManager
{
    private readonly ConcurrentDictionary<string, SessionInfo> _byToken = new();

    public event EventHandler<SessionEventArgs>? SessionStarted;
    public event EventHandler<SessionEventArgs>? SessionEnded;
    public event EventHandler<SessionEventArgs>? SessionActivity;
    public event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;

    public ISessionManager Proxy { get; set; } = null!;

    public IEnumerable<SessionInfo> Sessions => _byToken.Values;

    public SessionInfo? ByToken(string? token) => token is not null && _byToken.TryGetValue(token, out var s) ? s : null;

    /// <summary>The device's session for this user, created and announced when it is new.</summary>
    public (string Token, SessionInfo Session) SignIn(Guid userId, string userName, Dictionary<string, string> auth, string? ip)
    {
        var existing = _byToken.FirstOrDefault(kv => kv.Value.DeviceId == auth.GetValueOrDefault("DeviceId") && kv.Value.UserId == userId);
        if (existing.Value is { } known)
        {
            known.RemoteEndPoint = ip;
            known.LastActivityDate = DateTime.UtcNow;
            return (existing.Key, known);
        }

        var session = new SessionInfo(Proxy, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance)
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = userId,
            UserName = userName,
            Client = auth.GetValueOrDefault("Client"),
            DeviceName = auth.GetValueOrDefault("Device"),
            DeviceId = auth.GetValueOrDefault("DeviceId"),
            ApplicationVersion = auth.GetValueOrDefault("Version"),
            RemoteEndPoint = ip,
            LastActivityDate = DateTime.UtcNow,
        };
        var token = Guid.NewGuid().ToString("N");
        _byToken[token] = session;
        SessionStarted?.Invoke(Proxy, new SessionEventArgs { SessionInfo = session });
        return (token, session);
    }

    public void Activity(SessionInfo session, string? ip)
    {
        session.RemoteEndPoint = ip;
        session.LastActivityDate = DateTime.UtcNow;
        SessionActivity?.Invoke(Proxy, new SessionEventArgs { SessionInfo = session });
    }

    public void Playing(SessionInfo session, BaseItem item)
        => PlaybackStart?.Invoke(Proxy, new PlaybackProgressEventArgs { Session = session, Item = item, Users = [] });

    public void Logout(string token)
    {
        if (_byToken.TryRemove(token, out var session))
        {
            SessionEnded?.Invoke(Proxy, new SessionEventArgs { SessionInfo = session });
        }
    }
}
