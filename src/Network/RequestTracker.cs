using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace AccessLog.Network;

/// <summary>
/// What a request said about where it came from, read the possibly forged
/// headers and all. Not proof of origin, but it is what actually distinguishes
/// a viewer on the Cloudflare path from one on the bypass path.
/// </summary>
public sealed class AccessPath
{
    public bool ViaCloudflare { get; set; }
    public string? CloudflareCountry { get; set; }
    public string? CloudflareColo { get; set; }
    /// <summary>What the edge was asked for.</summary>
    public string? Host { get; set; }
    public string? UserAgent { get; set; }
    public string? ForwardedFor { get; set; }
    /// <summary>
    /// An address-forwarding header is present but Cloudflare is not vouching
    /// for this request. That combination is what a pasted header looks like.
    /// </summary>
    public bool SpoofedHeaders { get; set; }
}

/// <summary>
/// Remembers, for a short while, what each device and address looked like at
/// the server. Playback reports carry an address but no path at all, and the
/// same viewer holds both an IPv4 and an IPv6 address, so a request's path is
/// looked up by device first and falls back to the address it was seen from.
/// Entries are short-lived and capped.
/// </summary>
public sealed class RequestTracker
{
    /// <summary>
    /// One window for lookups and pruning. An entry older than 30 minutes is ignored at once and
    /// removed at the next prune.
    /// </summary>
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(30);

    private static readonly Regex DeviceInHeader = new(
        "DeviceId=\"(?<id>[^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The device entry keeps its address so Find can spot a device seen elsewhere.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, string Ip, AccessPath Path)> _byDevice = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, AccessPath Path)> _byIp = new(StringComparer.Ordinal);
    private DateTimeOffset _lastPrune = DateTimeOffset.UtcNow;

    public AccessPath? Find(string? deviceId, string? ip)
    {
        var now = DateTimeOffset.UtcNow;
        // A device hit counts only if it was recorded at the caller's address, or the caller gives
        // none. Otherwise the address map decides.
        if (!string.IsNullOrEmpty(deviceId) && _byDevice.TryGetValue(deviceId, out var byDevice) && now - byDevice.At < Keep &&
            (ip is null || byDevice.Ip == ip))
        {
            return byDevice.Path;
        }

        return ip is not null && _byIp.TryGetValue(ip, out var byIp) && now - byIp.At < Keep ? byIp.Path : null;
    }

    /// <summary>The address a device was last recorded at.</summary>
    public string? LastIp(string? deviceId)
        => !string.IsNullOrEmpty(deviceId) && _byDevice.TryGetValue(deviceId, out var entry) && DateTimeOffset.UtcNow - entry.At < Keep ? entry.Ip : null;

    public void Observe(string? ip, IDictionary<string, string> headers, string? query)
    {
        var deviceId = DeviceId(headers, query);
        var path = Build(headers);
        var now = DateTimeOffset.UtcNow;
        if (deviceId is not null)
        {
            // ip may be null despite the `!`. Such an entry matches only lookups that pass no
            // address.
            _byDevice[deviceId] = (now, ip!, path);
        }

        if (ip is not null)
        {
            _byIp[ip] = (now, path);
        }

        // Pruning rides on observations, at most about every five minutes, so stale entries linger
        // until traffic resumes.
        if (now - _lastPrune > TimeSpan.FromMinutes(5))
        {
            _lastPrune = now;
            Prune();
        }
    }

    internal static string? DeviceId(IDictionary<string, string> headers, string? query)
    {
        // The authorization headers win over the query string. Both values are percent-unescaped.
        foreach (var name in new[] { "Authorization", "X-Emby-Authorization" })
        {
            if (headers.TryGetValue(name, out var header) && DeviceInHeader.Match(header) is { Success: true } match)
            {
                return Uri.UnescapeDataString(match.Groups["id"].Value);
            }
        }

        if (!string.IsNullOrEmpty(query))
        {
            // "?deviceId=abc&x=1" yields "abc". Pairs with no key or no '=' are skipped, and the
            // first matching key wins.
            foreach (var pair in query.TrimStart('?').Split('&'))
            {
                var split = pair.IndexOf('=');
                if (split > 0 && pair[..split] is var key && (key.Equals("deviceId", StringComparison.OrdinalIgnoreCase) || key.Equals("X-Emby-Device-Id", StringComparison.OrdinalIgnoreCase)))
                {
                    return Uri.UnescapeDataString(pair[(split + 1)..]);
                }
            }
        }

        return null;
    }

    internal static AccessPath Build(IDictionary<string, string> raw)
    {
        // Copied with case-insensitive keys so lookups match however the caller cased the names.
        var headers = new Dictionary<string, string>(raw, StringComparer.OrdinalIgnoreCase);
        var ray = headers.GetValueOrDefault("cf-ray");
        // Cloudflare is assumed only when cf-ray and a cdn-loop naming cloudflare are both
        // present.
        var cloudflare = ray is not null && headers.TryGetValue("cdn-loop", out var loop) && loop.Contains("cloudflare", StringComparison.OrdinalIgnoreCase);
        var forwarding = headers.ContainsKey("x-forwarded-for") || headers.ContainsKey("cf-connecting-ip") || headers.ContainsKey("x-real-ip");
        return new()
        {
            ViaCloudflare = cloudflare,
            CloudflareCountry = cloudflare ? headers.GetValueOrDefault("cf-ipcountry") : null,
            CloudflareColo = cloudflare && ray!.LastIndexOf('-') is > 0 and var dash ? ray[(dash + 1)..] : null,
            Host = headers.GetValueOrDefault("Host"),
            UserAgent = headers.GetValueOrDefault("User-Agent"),
            ForwardedFor = headers.GetValueOrDefault("x-forwarded-for"),
            SpoofedHeaders = forwarding && !cloudflare,
        };
    }

    private void Prune()
    {
        var cutoff = DateTimeOffset.UtcNow - Keep;
        foreach (var (key, entry) in _byDevice)
        {
            if (entry.At < cutoff)
            {
                _byDevice.TryRemove(key, out _);
            }
        }

        foreach (var (key, entry) in _byIp)
        {
            if (entry.At < cutoff)
            {
                _byIp.TryRemove(key, out _);
            }
        }
    }
}
