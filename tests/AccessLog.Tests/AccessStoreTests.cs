/*
 * Unit tests of AccessStore on fresh temporary directories. They cover new-device and new-country
 * flags and the capped recent-address list per device. They also cover reloading monthly JSONL
 * files with a torn last line, pruning by retention, back-filling locations, and failed-login
 * counting and per-session lookup.
 */
using System.Text.Json;
using AccessLog.Geo;
using AccessLog.Storage;
using Xunit;

namespace AccessLog.Tests;

public class AccessStoreTests
{
    /// <summary>
    /// Builds an event for user u1 with device d1, session s1 and the current time unless
    /// overridden.
    /// </summary>
    private static AccessEvent Event(string kind, string? ip = null, string? country = null, string device = "d1", DateTimeOffset? at = null, string session = "s1")
        => new() { At = at ?? DateTimeOffset.UtcNow, Kind = kind, UserId = "u1", UserName = "maria", DeviceId = device, SessionId = session, Ip = ip, Geo = new GeoInfo { CountryCode = country } };

    private static AccessStore Loaded(string directory)
    {
        var store = new AccessStore(directory);
        store.Load(365);
        return store;
    }

    [Fact]
    public void Tracks_new_devices_new_countries_and_recent_addresses()
    {
        var store = Loaded(TestHost.Temp());
        var first = store.Add(Event("login", "82.76.1.1", "RO"));
        Assert.True(first.NewDevice);
        // The very first country is not flagged as new; a second distinct one (DE after RO) is.
        Assert.False(first.NewCountry);

        var second = store.Add(Event("login", "91.64.1.1", "DE"));
        Assert.False(second.NewDevice);
        Assert.True(second.NewCountry);

        for (var i = 0; i < 25; i++)
        {
            store.Add(Event("session-start", $"10.0.0.{i}"));
        }

        store.Add(Event("session-start", "10.0.0.7"));
        var device = Assert.Single(store.Devices());
        Assert.Equal(20, device.RecentIps.Count);
        Assert.Equal(20, device.RecentIps.Distinct().Count());
        Assert.Equal(["10.0.0.7", "10.0.0.24", "10.0.0.23"], device.RecentIps.Take(3));

        // A failed login from an unseen device d2 does not register that device.
        var failed = store.Add(Event("login-failed", "82.76.1.1", device: "d2"));
        Assert.False(failed.NewDevice);
        Assert.Single(store.Devices());
    }

    [Fact]
    public void Load_reads_back_months_and_known_devices_and_drops_a_torn_line()
    {
        var directory = TestHost.Temp();
        var store = Loaded(directory);
        // An event a month back gives a second monthly file.
        store.Add(Event("login", "82.76.1.1", at: DateTimeOffset.UtcNow.AddMonths(-1)));
        store.Add(Event("login", "82.76.1.2"));
        store.Flush();
        // Appends a half-written line with Id 9 to the file whose name sorts last. Reloading must
        // drop it, which is why the next Id below is 3, not 10.
        File.AppendAllText(Directory.GetFiles(directory, "events-*.jsonl").Max()!, "{\"Id\":9,\"At\":\"20");

        var reloaded = Loaded(directory);
        Assert.Equal(2, Directory.GetFiles(directory, "events-*.jsonl").Length);
        // Events come back newest first.
        Assert.Equal(["82.76.1.2", "82.76.1.1"], reloaded.Events(_ => true).Select(e => e.Ip));
        Assert.Equal("82.76.1.2", Assert.Single(reloaded.Devices()).LastIp);
        var next = reloaded.Add(Event("login", "82.76.1.3"));
        Assert.Equal(3, next.Id);
        Assert.False(next.NewDevice);
    }

    [Fact]
    public void Prune_deletes_months_past_retention()
    {
        var directory = TestHost.Temp();
        var store = Loaded(directory);
        // This event is 100 days old, so pruning at 30 days deletes its month file and leaves only
        // the current one.
        store.Add(Event("login", "82.76.1.1", at: DateTimeOffset.UtcNow.AddDays(-100)));
        store.Add(Event("login", "82.76.1.2"));

        store.Prune(30);

        Assert.Single(Directory.GetFiles(directory, "events-*.jsonl"));
        Assert.Equal("82.76.1.2", Assert.Single(store.Events(_ => true)).Ip);
    }

    [Fact]
    public void FillMissingLocations_fills_and_rewrites_the_month_in_id_order()
    {
        var directory = TestHost.Temp();
        var store = Loaded(directory);
        store.Add(Event("login", "82.76.1.1"));
        store.Add(Event("login", "10.0.0.1"));
        store.Add(Event("login", "82.76.1.2"));

        var filled = store.FillMissingLocations(ip => ip.StartsWith("82.", StringComparison.Ordinal) ? new GeoInfo { CountryCode = "RO" } : new GeoInfo());

        Assert.Equal(2, filled);
        var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(directory, "events-*.jsonl")))
            .Select(l => JsonSerializer.Deserialize<AccessEvent>(l)!).ToList();
        // The rewritten month file stays in Id order.
        Assert.Equal([1L, 2L, 3L], lines.Select(e => e.Id));
        Assert.Equal(["RO", null, "RO"], lines.Select(e => e.Geo.CountryCode));
        // The device's last location is updated by the back-fill as well.
        Assert.Equal("RO", Assert.Single(store.Devices()).LastGeo.CountryCode);
    }

    [Fact]
    public void FailedLogins_counts_inside_the_window_and_LastForSession_skips_playback()
    {
        var store = Loaded(TestHost.Temp());
        store.Add(Event("login-failed", "82.76.1.1", at: DateTimeOffset.UtcNow.AddMinutes(-20)));
        store.Add(Event("login-failed", "82.76.1.1"));
        store.Add(Event("login-failed", "82.76.1.9"));
        Assert.Equal(1, store.FailedLogins("82.76.1.1", TimeSpan.FromMinutes(15)));

        store.Add(Event("login", "91.64.1.1", session: "s2"));
        store.Add(Event("playback", "91.64.1.2", session: "s2"));
        // The later playback event is skipped, so the login's address is returned. An unknown
        // session gives null.
        Assert.Equal("91.64.1.1", store.LastForSession("s2")?.Ip);
        Assert.Null(store.LastForSession("s3"));
    }
}
