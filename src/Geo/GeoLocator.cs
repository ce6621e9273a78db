/*
 * Looks up IP addresses in two MaxMind GeoLite2 databases, a city one and an ASN one, each held as
 * an in-memory reader in its own field. Load opens whatever .mmdb files already sit in the
 * directory. DownloadAsync streams a tar.gz edition, extracts its first .mmdb entry to a temporary
 * file and checks that it opens. Only then does it move the file over the old one and swap the
 * reader. Locate parses and normalizes the address, returns early for private or loopback ones,
 * and fills a GeoInfo from whichever readers are present. Each swap replaces a field with
 * Interlocked.Exchange and disposes the reader it displaced.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using AccessLog.Localization;
using MaxMind.Db;
using MaxMind.GeoIP2;

namespace AccessLog.Geo;

/// <summary>
/// Localizează adresele cu bazele gratuite MaxMind GeoLite2 (City și ASN) și le descarcă
/// de la MaxMind cu contul și cheia din setări.
/// </summary>
public sealed class GeoLocator
{
    /// <summary>
    /// Edition names also serve as file names (edition + ".mmdb") and as the URL path segment in
    /// DownloadAsync.
    /// </summary>
    private const string CityEdition = "GeoLite2-City";
    private const string AsnEdition = "GeoLite2-ASN";

    /// <summary>
    /// Static, so every locator shares one client and its connection pool.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly string _directory;
    private DatabaseReader? _city;
    private DatabaseReader? _asn;

    public GeoLocator(string directory) => _directory = directory;

    private static string BaseUrl => (Environment.GetEnvironmentVariable("ACCESSLOG_MAXMIND_URL") is { Length: > 0 } url ? url : "https://download.maxmind.com").TrimEnd('/');

    /// <summary>
    /// Reports the city reader only; an ASN reader can be loaded without it.
    /// </summary>
    public bool HasCity => _city is not null;

    public DateTimeOffset? CityBuild => Build(_city);

    public DateTimeOffset? AsnBuild => Build(_asn);

    public void Load()
    {
        // A missing or unreadable file gives null, and Swap stores that null, so reloading clears
        // a reader whose file has gone.
        Swap(CityEdition, Open(Path.Combine(_directory, CityEdition + ".mmdb")));
        Swap(AsnEdition, Open(Path.Combine(_directory, AsnEdition + ".mmdb")));
    }

    public GeoInfo Locate(string? ip)
    {
        // Null, blank or unparsable input gives an empty GeoInfo with IsLocal false, not an
        // exception.
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var address))
        {
            return new GeoInfo();
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        // Local addresses get no database lookup at all, so their geo fields stay empty.
        if (IsLocal(address))
        {
            return new GeoInfo { IsLocal = true };
        }

        var geo = new GeoInfo();
        // Each database fills its own fields independently, so a missing ASN database still yields
        // city data. An address with no record (TryCity false) leaves those fields null.
        if (_city is { } cityReader && cityReader.TryCity(address, out var city) && city is not null)
        {
            geo.CountryCode = city.Country.IsoCode;
            geo.Country = city.Country.Name;
            geo.Region = city.MostSpecificSubdivision.Name;
            geo.City = city.City.Name;
            geo.Latitude = city.Location.Latitude;
            geo.Longitude = city.Location.Longitude;
            geo.AccuracyKm = city.Location.AccuracyRadius;
        }

        if (_asn is { } asnReader && asnReader.TryAsn(address, out var asn) && asn is not null)
        {
            geo.Asn = asn.AutonomousSystemNumber;
            geo.Organization = asn.AutonomousSystemOrganization;
        }

        return geo;
    }

    /// <summary>
    /// Descarcă o ediție GeoLite2 (arhivă tar.gz) și înlocuiește baza de pe disc doar dacă
    /// arhiva conține o bază care se deschide; altfel baza veche rămâne în uz.
    /// </summary>
    public async Task DownloadAsync(string edition, string accountId, string licenseKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/geoip/databases/{edition}/download?suffix=tar.gz");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(accountId.Trim() + ":" + licenseKey.Trim())));
        // ResponseHeadersRead lets the body stream straight into decompression instead of being
        // buffered. EnsureSuccessStatusCode throws on a non-success status before any file is
        // touched, so the current database stays in use.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        Directory.CreateDirectory(_directory);
        var target = Path.Combine(_directory, edition + ".mmdb");
        // The temporary file sits beside the target, so the later File.Move stays within one
        // directory.
        var tmp = target + ".tmp";
        var found = false;
        await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var gzip = new GZipStream(body, CompressionMode.Decompress))
        await using (var tar = new TarReader(gzip))
        {
            // Stops at the first .mmdb entry and leaves later entries unread. Entries without a
            // data stream, such as directories, are skipped.
            while (!found && await tar.GetNextEntryAsync(cancellationToken: cancellationToken).ConfigureAwait(false) is { } entry)
            {
                if (entry.DataStream is not null && entry.Name.EndsWith(".mmdb", StringComparison.OrdinalIgnoreCase))
                {
                    await using var file = File.Create(tmp);
                    await entry.DataStream.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
                    found = true;
                }
            }
        }

        if (!found)
        {
            throw new InvalidDataException(L.T($"Arhiva {edition} nu conține o bază .mmdb.", $"The {edition} archive holds no .mmdb database."));
        }

        DatabaseReader reader;
        try
        {
            // Opening the temporary file is the validity check. Memory mode loads the whole file,
            // so the reader keeps no handle on tmp and the move below can rename it.
            reader = new DatabaseReader(tmp, FileAccessMode.Memory);
        }
        catch (InvalidDatabaseException ex)
        {
            // A file that does not parse is removed, and the library error is rewrapped as
            // InvalidDataException. The old file and reader remain untouched.
            File.Delete(tmp);
            throw new InvalidDataException(ex.Message, ex);
        }

        // overwrite: true replaces the previous database file. The new reader already holds the
        // data it loaded from tmp.
        File.Move(tmp, target, overwrite: true);
        Swap(edition, reader);
    }

    private static DatabaseReader? Open(string path)
    {
        try
        {
            // An absent file gives null. IOException and InvalidDatabaseException also give null,
            // while any other exception propagates.
            return File.Exists(path) ? new DatabaseReader(path, FileAccessMode.Memory) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDatabaseException)
        {
            return null;
        }
    }

    private void Swap(string edition, DatabaseReader? reader)
    {
        // Any edition other than the ASN one lands in the city field.
        var old = edition == AsnEdition ? Interlocked.Exchange(ref _asn, reader) : Interlocked.Exchange(ref _city, reader);
        // The displaced reader is null when nothing was loaded before.
        old?.Dispose();
    }

    private static DateTimeOffset? Build(DatabaseReader? reader)
        => reader is null ? null : new DateTimeOffset(DateTime.SpecifyKind(reader.Metadata.BuildDate, DateTimeKind.Utc));

    private static bool IsLocal(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Link-local is fe80::/10, site-local is fec0::/10, and unique local is fc00::/7, e.g.
            // fd00::1.
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        }

        var b = address.GetAddressBytes();
        // Only IPv4 reaches here, so there are four bytes. The ranges are 10/8, 172.16/12,
        // 192.168/16 and 169.254/16. The mask keeps the top four bits of the second byte: 172.20
        // gives 20 & 0xF0 = 16, which is local, while 172.32 gives 32, which is not.
        return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }
}
