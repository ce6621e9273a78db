/*
 * Tests RequestTracker, which reads request headers into a record of proxy details, host and
 * device id, and remembers records by device and by address. Build and DeviceId take plain
 * dictionaries and a query string, so no HTTP host is needed.
 */
using AccessLog.Network;
using Xunit;

namespace AccessLog.Tests;

public class RequestTrackerTests
{
    private static Dictionary<string, string> Headers(params (string Name, string Value)[] pairs) => pairs.ToDictionary(p => p.Name, p => p.Value);

    [Fact]
    public void Cloudflare_needs_both_ray_and_cdn_loop_and_forwarding_without_it_is_spoofed()
    {
        // A request counts as proxied by Cloudflare only when CF-Ray and a CDN-Loop naming
        // cloudflare are both present. The colo is the part of the ray after the hyphen, so
        // 8a1b2c3d4e5f6a7b-OTP gives OTP.
        var cloudflare = RequestTracker.Build(Headers(("CF-Ray", "8a1b2c3d4e5f6a7b-OTP"), ("CDN-Loop", "cloudflare; loops=1"), ("CF-IPCountry", "RO"), ("X-Forwarded-For", "82.76.1.1")));
        Assert.True(cloudflare.ViaCloudflare);
        Assert.Equal("OTP", cloudflare.CloudflareColo);
        Assert.Equal("RO", cloudflare.CloudflareCountry);
        Assert.False(cloudflare.SpoofedHeaders);

        // Header names match in lowercase too. A ray without CDN-Loop is not trusted, and the
        // forwarding header is then flagged as spoofed, though its value is still kept.
        var rayOnly = RequestTracker.Build(Headers(("cf-ray", "8a1b2c3d4e5f6a7b-OTP"), ("x-forwarded-for", "82.76.1.1")));
        Assert.False(rayOnly.ViaCloudflare);
        Assert.Null(rayOnly.CloudflareColo);
        Assert.True(rayOnly.SpoofedHeaders);
        Assert.Equal("82.76.1.1", rayOnly.ForwardedFor);

        var direct = RequestTracker.Build(Headers(("Host", "jf.example"), ("User-Agent", "Firefox")));
        // Without any forwarding or Cloudflare headers, nothing is flagged.
        Assert.False(direct.ViaCloudflare || direct.SpoofedHeaders);
        Assert.Equal("jf.example", direct.Host);
    }

    [Fact]
    public void DeviceId_comes_from_either_authorization_header_or_the_query()
    {
        // The id is URL-decoded, so a%20b becomes a b. It can come from Authorization or
        // X-Emby-Authorization.
        Assert.Equal("a b", RequestTracker.DeviceId(Headers(("Authorization", "MediaBrowser Client=\"Web\", DeviceId=\"a%20b\"")), null));
        // A header id wins over the query, the query is read only when no header carries one, and
        // null means neither does.
        Assert.Equal("tv", RequestTracker.DeviceId(Headers(("X-Emby-Authorization", "MediaBrowser DeviceId=\"tv\"")), "?deviceId=other"));
        Assert.Equal("phone 1", RequestTracker.DeviceId(Headers(), "?api_key=x&DeviceId=phone%201"));
        Assert.Null(RequestTracker.DeviceId(Headers(), "?api_key=x"));
    }

    [Fact]
    public void Find_looks_up_by_device_first_then_by_address()
    {
        var tracker = new RequestTracker();
        tracker.Observe("82.76.1.1", Headers(("Authorization", "MediaBrowser DeviceId=\"d1\""), ("cf-ray", "1-OTP"), ("cdn-loop", "cloudflare")), null);
        tracker.Observe("91.64.1.1", Headers(("Host", "direct.example")), null);

        // With no address, or d1's own address, d1's record comes back. With an address d1 was
        // never seen from, that address's record is returned instead. An unknown device and
        // address give null.
        Assert.True(tracker.Find("d1", null)?.ViaCloudflare);
        Assert.True(tracker.Find("d1", "82.76.1.1")?.ViaCloudflare);
        Assert.Equal("direct.example", tracker.Find("d1", "91.64.1.1")?.Host);
        Assert.Equal("direct.example", tracker.Find(null, "91.64.1.1")?.Host);
        Assert.Null(tracker.Find("d9", "8.8.8.8"));
        // LastIp gives the address a device was last observed from, or null for a device never
        // seen.
        Assert.Equal("82.76.1.1", tracker.LastIp("d1"));
        Assert.Null(tracker.LastIp("d9"));
    }
}
