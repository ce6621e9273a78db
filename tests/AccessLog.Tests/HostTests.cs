/*
 * End-to-end tests on a TestHost. They check that licensing starts before the collector, that
 * settings and the downloaded database survive a restart on the same data directory, and that a
 * settings change triggers maintenance. They also check that every embedded page is served, that
 * sign-ins, sessions and playback record nothing without a licence, and that log tail and export
 * routes keep the plugin's lines.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AccessLog.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace AccessLog.Tests;

public class HostTests
{
    /// <summary>
    /// A Jellyfin-style Authorization header carrying client, device, device id and version.
    /// </summary>
    private const string Auth = "MediaBrowser Client=\"Jellyfin Web\", Device=\"Firefox\", DeviceId=\"dev-1\", Version=\"10.11.0\"";

    private static string ConfigurationPath => $"Plugins/{Plugin.PluginId}/Configuration";

    /// <summary>
    /// POSTs JSON, with {} when no body is given. Headers are added without validation so custom
    /// schemes like the one above pass as written.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(TestHost host, string path, object? body, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body ?? new { }) };
        foreach (var (name, value) in headers)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        return await host.Http.SendAsync(request);
    }

    [Fact]
    public async Task Plugin_starts_in_the_host_keeps_its_settings_and_a_change_triggers_maintenance()
    {
        var dataDir = TestHost.Temp();
        await using (var host = await TestHost.StartAsync(dataDir))
        {
            var hosted = host.App.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToList();
            // Hosted services start in registration order, so this ensures licensing is ready
            // before the collector.
            Assert.True(hosted.IndexOf(typeof(LicenseEntryPoint)) < hosted.IndexOf(typeof(Collector)));
            Assert.Same(LicenseEntryPoint.Instance!.Client, LicenseGate.Client);
            Assert.NotNull(Collector.Instance!.Store);

            var configuration = await host.GetJson(ConfigurationPath);
            configuration["RetentionDays"] = 90;
            configuration["MaxMindAccountId"] = "100001";
            configuration["MaxMindLicenseKey"] = "standin-geolite2-key";
            // Saving returns 204 and starts maintenance in the background, so the test polls until
            // the city database appears.
            Assert.Equal(HttpStatusCode.NoContent, (await host.Http.PostAsJsonAsync(ConfigurationPath, configuration)).StatusCode);
            await TestHost.Eventually(() => Collector.Instance.Geo!.HasCity);
        }

        // A second host on the same data directory must read back the settings and the downloaded
        // database from disk.
        await using (var host = await TestHost.StartAsync(dataDir))
        {
            var configuration = await host.GetJson(ConfigurationPath);
            Assert.Equal(90, (int)configuration["RetentionDays"]!);
            Assert.Equal("100001", (string?)configuration["MaxMindAccountId"]);
            Assert.True(Collector.Instance!.Geo!.HasCity);
        }
    }

    [Fact]
    public async Task Every_page_is_served_with_its_content_and_type()
    {
        await using var host = await TestHost.StartAsync();
        var plugin = Plugin.Instance!;
        foreach (var page in plugin.GetPages())
        {
            var response = await host.Http.GetAsync("web/configurationpage?name=" + page.Name);
            using var resource = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath)!);
            Assert.Equal(await resource.ReadToEndAsync(), await response.Content.ReadAsStringAsync());
            // Pages ending in .js must be served as text/javascript, all others as text/html.
            Assert.Equal(page.EmbeddedResourcePath.EndsWith(".js", StringComparison.Ordinal) ? "text/javascript" : "text/html", response.Content.Headers.ContentType?.MediaType);
        }
    }

    [Fact]
    public async Task Without_a_licence_sign_ins_sessions_and_playback_record_nothing()
    {
        await using var host = await TestHost.StartAsync();
        var good = await Send(host, "Users/AuthenticateByName", new { Username = "maria", Pw = "maria" }, ("Authorization", Auth), ("X-Forwarded-For", "82.76.1.1"));
        Assert.Equal(HttpStatusCode.OK, good.StatusCode);
        var token = (string)(await good.Content.ReadFromJsonAsync<JsonObject>())!["AccessToken"]!;
        // Five failed sign-ins from a second address, which would count as repeated failures if
        // anything were recorded.
        for (var i = 0; i < 5; i++)
        {
            var bad = await Send(host, "Users/AuthenticateByName", new { Username = "maria", Pw = "wrong" }, ("Authorization", Auth), ("X-Forwarded-For", "91.64.1.1"));
            Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        }

        Assert.Equal(HttpStatusCode.NoContent, (await Send(host, "Sessions/Playing", new { ItemId = "5f1c2a3b-0d4e-4f60-9a71-8b92c3d4e5f6" }, ("X-Emby-Token", token), ("X-Forwarded-For", "91.64.1.2"))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Send(host, "Sessions/Logout", null, ("X-Emby-Token", token))).StatusCode);
        // The wait gives background event handling time to finish before asserting that nothing
        // was stored.
        await Task.Delay(1500);

        Assert.Empty(Collector.Instance!.Store!.Events(_ => true));
        // The host's activity log also stays empty.
        Assert.Equal(0, (int)(await host.GetJson("System/ActivityLog/Entries"))["TotalRecordCount"]!);
    }

    [Fact]
    public async Task Log_tail_and_exports_hold_the_plugin_lines()
    {
        await using var host = await TestHost.StartAsync();
        var tail = (string)(await host.GetJson("AccessLog/License/Logs/Tail"))["Text"]!;
        // The tail holds the plugin's lines but not host lines such as "Now listening".
        Assert.Contains("Loaded plugin: Access Log by TaldeRo", tail);
        Assert.DoesNotContain("Now listening", tail);

        // The zip export has exactly one entry, headed by "# Access Log" and the plugin version.
        using var zip = new ZipArchive(await host.Http.GetStreamAsync("AccessLog/License/Logs/Export?Format=zip"));
        var ours = await new StreamReader(zip.Entries.Single().Open()).ReadToEndAsync();
        Assert.StartsWith("# Access Log " + LicenseConfig.PluginVersion, ours);
        Assert.Contains("Loaded plugin: Access Log by TaldeRo", ours);
        Assert.DoesNotContain("Now listening", ours);

        // Full=true exports the whole log, host lines included, as gzip.
        await using var gz = new GZipStream(await host.Http.GetStreamAsync("AccessLog/License/Logs/Export?Format=gz&Full=true"), CompressionMode.Decompress);
        var full = await new StreamReader(gz).ReadToEndAsync();
        Assert.StartsWith("# Access Log", full);
        Assert.Contains("Now listening", full);
    }
}
