using MediaBrowser.Common.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;

namespace AccessLog.Network;

/// <summary>
/// Registered through a startup filter so it sits ahead of the host's own
/// endpoints and sees requests before the route layer.
/// </summary>
public sealed class RequestTrackingStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        => app =>
        {
            // Added before next(app), so it wraps every middleware and endpoint registered after
            // it.
            app.UseMiddleware<RequestTrackingMiddleware>();
            next(app);
        };
}

public sealed class RequestTrackingMiddleware
{
    private readonly RequestDelegate _next;

    public RequestTrackingMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            // Recording runs in finally, after the response, so failed requests are still
            // observed. Their exception still propagates.
            await _next(context).ConfigureAwait(false);
        }
        finally
        {
            Observe(context);
        }
    }

    /// <summary>
    /// Observe rather than inspect: swallows every exception so a malformed
    /// header can never fail the request it was looking at.
    /// </summary>
    private static void Observe(HttpContext context)
    {
        try
        {
            if (Collector.Instance?.Requests is not { } tracker)
            {
                return;
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only the headers that DeviceId and Build read are copied.
            string[] wanted =
            [
                "Authorization", "X-Emby-Authorization", "Host", "User-Agent",
                "cf-ray", "cdn-loop", "cf-ipcountry", "x-forwarded-for", "cf-connecting-ip", "x-real-ip",
            ];
            foreach (var name in wanted)
            {
                if (context.Request.Headers.TryGetValue(name, out var values) && values.Count > 0)
                {
                    // Repeated headers arrive as one comma-joined string.
                    headers[name] = values.ToString();
                }
            }

            tracker.Observe(context.GetNormalizedRemoteIP()?.ToString(), headers, context.Request.QueryString.Value);
        }
        catch (Exception)
        {
        }
    }
}
