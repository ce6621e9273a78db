using System;
using System.Collections.Generic;
using AccessLog.Geo;

namespace AccessLog.Storage;

/// <summary>Un eveniment inregistrat. <see cref="GeoInfo"/> vine din geoip.</summary>
public sealed class AccessEvent
{
    public long Id { get; set; }

    /// <summary>Time of the event.</summary>
    public DateTimeOffset At { get; set; }

    /// <summary>Which account is acting, for display and alerts.</summary>
    public string? UserId { get; set; }
    public string? UserName { get; set; }

    /// <summary>Address the connection came from.</summary>
    public string? Ip { get; set; }

    /// <summary>How the request reached the server.</summary>
    public AccessLog.Network.AccessPath? Access { get; set; }

    /// <summary>
    /// Starts as an empty GeoInfo, so it is non-null unless a caller assigns null.
    /// </summary>
    public GeoInfo Geo { get; set; } = new();

    /// <summary>
    /// Defaults to empty, not null, when no kind has been set.
    /// </summary>
    public string Kind { get; set; } = string.Empty;
    public string? Client { get; set; }
    public string? AppVersion { get; set; }
    public string? DeviceName { get; set; }
    public string? DeviceId { get; set; }
    public string? SessionId { get; set; }
    public string? Detail { get; set; }

    public bool NewDevice { get; set; }
    public bool NewCountry { get; set; }
}

/// <summary>
/// A device the admin has seen, for the Known devices list. One row per account and device.
/// </summary>
public sealed class KnownDevice
{
    /// <summary>
    /// UserId and DeviceId together identify a row; both default to empty, not null.
    /// </summary>
    public string UserId { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string? Client { get; set; }
    public string? AppVersion { get; set; }
    public DateTimeOffset FirstSeen { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public string? LastIp { get; set; }
    /// <summary>
    /// LastGeo and RecentIps start as empty objects rather than null.
    /// </summary>
    public GeoInfo LastGeo { get; set; } = new();
    public List<string> RecentIps { get; set; } = [];
    public int Sessions { get; set; }
}
