/*
 * Integration tests on a TestHost whose download route serves both GeoLite2 editions for the key
 * "standin-geolite2-key" and rejects "wrong-key". They check that maintenance downloads and
 * back-fills locations and that the status route reports readiness. They also check that Locate
 * separates local addresses from public ones filled from both databases, and that a failed
 * download leaves the previous database working.
 */
using AccessLog.Geo;
using AccessLog.Storage;
using Xunit;

namespace AccessLog.Tests;

public class GeoTests
{
    private static void UseMaxMindAccount(string key)
    {
        // Only the key varies between cases; the account id stays fixed.
        Plugin.Instance!.Configuration.MaxMindAccountId = "100001";
        Plugin.Instance.Configuration.MaxMindLicenseKey = key;
    }

    [Fact]
    public async Task Maintenance_downloads_both_databases_and_fills_missing_locations()
    {
        await using var host = await TestHost.StartAsync();
        var collector = Collector.Instance!;
        Assert.False(collector.Geo!.HasCity);
        // Stored before any database exists, so its location can only come from the back-fill.
        var earlier = collector.Store!.Add(new AccessEvent { At = DateTimeOffset.UtcNow, Kind = EventKinds.Login, UserId = "u1", DeviceId = "d1", Ip = "82.76.1.1" });

        UseMaxMindAccount("standin-geolite2-key");
        await collector.MaintainAsync();

        Assert.True(collector.Geo.HasCity);
        Assert.NotNull(collector.Geo.AsnBuild);
        Assert.Null(collector.GeoError);
        // The same object handed back by Add is updated in place.
        Assert.Equal("Bucharest", earlier.Geo.City);
        Assert.True(File.Exists(Path.Combine(host.DataDir, "plugins", "AccessLog", "geoip", "GeoLite2-City.mmdb")));

        UseMaxMindAccount("wrong-key");
        // force: true makes maintenance download again despite fresh databases. The failure lands
        // in GeoError while the loaded database keeps answering.
        await collector.MaintainAsync(force: true);

        Assert.NotNull(collector.GeoError);
        Assert.Equal("RO", collector.Geo.Locate("82.76.1.1").CountryCode);
    }

    [Fact]
    public async Task Geo_status_reports_configuration_readiness_and_build_dates()
    {
        await using var host = await TestHost.StartAsync();
        var before = await host.GetJson("AccessLog/Geo");
        Assert.False((bool)before["Configured"]!);
        Assert.False((bool)before["Ready"]!);

        UseMaxMindAccount("standin-geolite2-key");
        await Collector.Instance!.UpdateGeoAsync(CancellationToken.None);

        var after = await host.GetJson("AccessLog/Geo");
        Assert.True((bool)after["Configured"]!);
        Assert.True((bool)after["Ready"]!);
        // The served city database's build date is expected to be today in UTC.
        Assert.Equal(DateTimeOffset.UtcNow.Date, ((DateTimeOffset)after["CityBuild"]!).UtcDateTime.Date);
        Assert.NotNull(after["AsnBuild"]);
    }

    [Fact]
    public async Task Locate_marks_local_addresses_and_fills_public_ones_from_both_databases()
    {
        await using var host = await TestHost.StartAsync();
        var geo = new GeoLocator(TestHost.Temp());
        Assert.Null(geo.Locate("82.76.1.1").CountryCode);
        await geo.DownloadAsync("GeoLite2-City", "100001", "standin-geolite2-key", CancellationToken.None);
        await geo.DownloadAsync("GeoLite2-ASN", "100001", "standin-geolite2-key", CancellationToken.None);

        // One case for each IsLocal branch: loopback, 10/8, 172.16/12, 192.168/16, 169.254/16,
        // ::1, link-local, unique local, and an IPv4-mapped private address.
        foreach (var local in new[] { "127.0.0.1", "10.1.2.3", "172.20.0.1", "192.168.1.10", "169.254.1.1", "::1", "fe80::1", "fd00::1", "::ffff:192.168.1.10" })
        {
            Assert.True(geo.Locate(local).IsLocal, local);
        }

        // The mapped public address is unwrapped and found under its IPv4 form.
        var bucharest = geo.Locate("::ffff:82.76.1.1");
        Assert.False(bucharest.IsLocal);
        Assert.Equal(("RO", "Romania", "Bucuresti", "Bucharest", 20), (bucharest.CountryCode, bucharest.Country, bucharest.Region, bucharest.City, bucharest.AccuracyKm));
        Assert.Equal((8708L, "RCS & RDS SA"), (bucharest.Asn, bucharest.Organization));
        Assert.Equal(Collector.CloudflareAsn, geo.Locate("104.16.1.1").Asn);
        Assert.Equal("RO", geo.Locate("2a02:2f0c::1").CountryCode);

        // Found in neither database: not local, and every geo field stays null.
        var unknown = geo.Locate("8.8.8.8");
        Assert.False(unknown.IsLocal);
        Assert.Null(unknown.CountryCode ?? unknown.City ?? unknown.Organization);
        Assert.Null(geo.Locate("not an address").CountryCode);
        Assert.False(geo.Locate(null).IsLocal);

        // The rejected download throws HttpRequestException, yet the city database loaded earlier
        // still answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => geo.DownloadAsync("GeoLite2-City", "100001", "wrong-key", CancellationToken.None));
        Assert.Equal("Bucharest", geo.Locate("82.76.1.1").City);
    }
}
