/*
 * Runs the Jellyfin host with the plugin in the test process and gives tests JSON GET and POST
 * helpers plus a polling wait. The port is chosen once per test run and reused by every host. The
 * assembly attribute therefore turns off parallel tests, so hosts start and stop one at a time.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using JellyfinHost;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessLog.Tests;

/// <summary>The stand-in Jellyfin server with the plugin, on one loopback port for the whole run.</summary>
internal sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// Computed once when the type is first used, then shared by every host and HttpClient in the
    /// run.
    /// </summary>
    private static readonly int Port = FreePort();

    private TestHost(WebApplication app, string dataDir)
    {
        App = app;
        DataDir = dataDir;
    }

    public WebApplication App { get; }

    public string DataDir { get; }

    public HttpClient Http { get; } = new() { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };

    /// <summary>
    /// Each call makes a new, uniquely named directory. Nothing here deletes it.
    /// </summary>
    public static string Temp() => Directory.CreateTempSubdirectory("accesslog-tests-").FullName;

    public static async Task<TestHost> StartAsync(string? dataDir = null)
    {
        dataDir ??= Temp();
        // The port and data directory reach the host as command-line arguments.
        var app = JellyfinServer.Build([$"--urls=http://127.0.0.1:{Port}", $"--datadir={dataDir}"]);
        await app.StartAsync();
        return new TestHost(app, dataDir);
    }

    public async Task<JsonObject> GetJson(string path) => (await Http.GetFromJsonAsync<JsonObject>(path))!;

    public async Task<JsonObject> PostJson(string path, object body)
    {
        var response = await Http.PostAsJsonAsync(path, body);
        // A non-success status throws here, so callers only ever parse successful bodies.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    public static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, for about 10 seconds in all. It then asserts once
        // more, so a condition that turns true on the last wait still passes.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        // The app is stopped before it is disposed, which releases the shared port for the next
        // host.
        await App.StopAsync();
        await App.DisposeAsync();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system pick a free port. The listener is disposed
        // on return, leaving that port free for the host.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
