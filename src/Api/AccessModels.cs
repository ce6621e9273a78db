/*
 * Defines the request and response types of the access log API, which carry data only and hold no
 * logic. EventQuery holds the filters shared by the event list and the CSV export, and the list
 * request adds paging on top of them. Requests that take no arguments are empty classes. The
 * result types are a page of events, a summary with per-user, per-country and failed-sign-in
 * breakdowns, and the state of the location databases.
 */
using AccessLog.Geo;
using AccessLog.Storage;

namespace AccessLog.Api;

/// <summary>Filtrele comune listei de evenimente și exportului CSV.</summary>
public class EventQuery
{
    /// <summary>Câte zile în urmă; 0 sau mai puțin înseamnă toate.</summary>
    public int Days { get; set; } = 30;

    /// <summary>Tipurile de evenimente, separate prin virgulă.</summary>
    public string? Kinds { get; set; }

    public string? Search { get; set; }

    public string? UserId { get; set; }
}

/// <summary>
/// Adds paging to the shared filters: Offset starts at 0 and Limit defaults to 100.
/// </summary>
public sealed class GetEvents : EventQuery
{
    public int Offset { get; set; }

    public int Limit { get; set; } = 100;
}

/// <summary>
/// Has no members of its own, so the CSV export takes the same filters as the list but has no
/// Offset or Limit.
/// </summary>
public sealed class GetEventsCsv : EventQuery;

public sealed class GetDevices;

/// <summary>
/// Does not derive from EventQuery, so the summary takes only a day window, which defaults to 30,
/// and none of the kind, search or user filters.
/// </summary>
public sealed class GetSummary
{
    public int Days { get; set; } = 30;
}

public sealed class GetGeoStatus;

public sealed class UpdateGeo;

public sealed class LookupAddress
{
    public string? Ip { get; set; }
}

public sealed class EventPage
{
    public int Total { get; set; }

    public List<AccessEvent> Items { get; set; } = [];
}

public sealed class AccessSummary
{
    public int Events { get; set; }
    public int Users { get; set; }
    public int Addresses { get; set; }
    public int FailedLogins { get; set; }
    public List<UserSummary> PerUser { get; set; } = [];
    public List<CountrySummary> PerCountry { get; set; } = [];
    public List<FailedSummary> Failed { get; set; } = [];
}

public sealed class UserSummary
{
    public string UserId { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public string? LastIp { get; set; }
    /// <summary>
    /// Starts as an empty GeoInfo rather than null, so it is never null unless a caller sets it to
    /// null.
    /// </summary>
    public GeoInfo LastGeo { get; set; } = new();
    public string? LastClient { get; set; }
    public string? LastDevice { get; set; }
    public int Logins { get; set; }
    public int Sessions { get; set; }
    public int Playbacks { get; set; }
    public int Devices { get; set; }
    public int Addresses { get; set; }
    public List<string> Countries { get; set; } = [];
}

public sealed class CountrySummary
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public int Events { get; set; }
    public List<string> Users { get; set; } = [];
}

public sealed class FailedSummary
{
    public string Ip { get; set; } = string.Empty;
    /// <summary>
    /// Like LastGeo in UserSummary, this starts as an empty GeoInfo rather than null.
    /// </summary>
    public GeoInfo Geo { get; set; } = new();
    public int Attempts { get; set; }
    public List<string> UserNames { get; set; } = [];
    public DateTimeOffset Last { get; set; }
}

/// <summary>Starea bazelor de localizare.</summary>
public sealed class GeoStatus
{
    public bool Configured { get; set; }
    public bool Ready { get; set; }
    public DateTimeOffset? CityBuild { get; set; }
    public DateTimeOffset? AsnBuild { get; set; }
    public DateTimeOffset? Updated { get; set; }
    public string? Error { get; set; }
}
