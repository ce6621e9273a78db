/*
 * Integration tests on a TestHost without a licence, plus a unit test of the event search filter.
 * An event is stored directly so that an empty list proves gating and not missing data. Every
 * gated route must answer 500 with LicenseGate.Reason as its body.
 */
using System.Net;
using AccessLog.Api;
using AccessLog.Geo;
using AccessLog.Licensing;
using AccessLog.Network;
using AccessLog.Storage;
using Xunit;

namespace AccessLog.Tests;

public class AccessApiTests
{
    [Fact]
    public async Task Without_a_licence_events_are_empty_and_the_gated_routes_refuse_with_the_reason()
    {
        await using var host = await TestHost.StartAsync();
        Collector.Instance!.Store!.Add(new AccessEvent { At = DateTimeOffset.UtcNow, Kind = EventKinds.Login, UserId = "u1", Ip = "82.76.1.1" });

        // The exact serialized body: zero total and no items, even though one event is stored.
        Assert.Equal("{\"Total\":0,\"Items\":[]}", await host.Http.GetStringAsync("AccessLog/Events?Days=0"));
        foreach (var path in new[] { "AccessLog/Devices", "AccessLog/Summary?Days=7", "AccessLog/Events/Csv", "AccessLog/Lookup?Ip=82.76.1.1" })
        {
            var response = await host.Http.GetAsync(path);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(LicenseGate.Reason, await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public void Matches_searches_every_listed_field_case_insensitively()
    {
        var e = new AccessEvent
        {
            UserName = "Maria", Ip = "82.76.1.1", Client = "Jellyfin Web", AppVersion = "10.11.0", DeviceName = "Firefox", DeviceId = "dev-42", Detail = "The Show — Pilot",
            Geo = new GeoInfo { Country = "Romania", CountryCode = "RO", Region = "Cluj", City = "Cluj-Napoca", Organization = "RCS & RDS" },
            Access = new AccessPath { Host = "jf.example", UserAgent = "Mozilla/5.0", CloudflareColo = "OTP", ViaCloudflare = true },
        };
        // Each term hits a different field, in a different case from the stored value.
        // "CloudFlare" matches while ViaCloudflare is true.
        foreach (var search in new[] { "maria", "82.76", "romania", "cluj", "napoca", "rds", "jellyfin web", "10.11", "firefox", "DEV-42", "pilot", "JF.EXAMPLE", "mozilla", "otp", "CloudFlare" })
        {
            Assert.True(AccessController.Matches(e, search), search);
        }

        // "direct" matches only once ViaCloudflare is false, and never on an empty event.
        Assert.False(AccessController.Matches(e, "direct"));
        e.Access.ViaCloudflare = false;
        Assert.True(AccessController.Matches(e, "Direct"));
        Assert.False(AccessController.Matches(new AccessEvent(), "direct"));
    }
}
