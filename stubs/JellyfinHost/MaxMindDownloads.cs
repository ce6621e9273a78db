// Stand-in for MaxMind's GeoLite2 download server. It answers the download URL with a tar.gz
// holding <edition>_<yyyymmdd>/<edition>.mmdb, built from stubs/geolite2/networks.json by
// Debian's libmaxmind-db-writer-perl, for the stand-in's own account and key only.
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace JellyfinHost;

public static class MaxMindDownloads
{
    private static readonly string[] Editions = ["GeoLite2-City", "GeoLite2-ASN"];

    /// <summary>
    /// Ignores the suffix query parameter and answers every authorized request for a known edition
    /// with the archive itself. MaxMind's endpoint uses suffix to choose between the tar.gz and its
    /// sha256 checksum file.
    /// </summary>
    public static void Map(WebApplication app) => app.MapGet("/geoip/databases/{edition}/download", async (string edition, HttpRequest request, IConfiguration configuration) =>
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration["MaxMindStandIn:AccountId"] + ":" + configuration["MaxMindStandIn:LicenseKey"]));
        if (request.Headers.Authorization.ToString() != expected)
        {
            return Results.Text("Invalid account ID or license key", statusCode: 401);
        }

        if (!Editions.Contains(edition))
        {
            return Results.Text("Database edition not found", statusCode: 404);
        }

        var work = Directory.CreateTempSubdirectory("geolite2-");
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "geolite2");
            var mmdb = Path.Combine(work.FullName, edition + ".mmdb");
            using (var perl = Process.Start(new ProcessStartInfo("perl", [Path.Combine(folder, "write-mmdb.pl"), edition, Path.Combine(folder, "networks.json"), mmdb]) { RedirectStandardError = true })!)
            {
                var error = await perl.StandardError.ReadToEndAsync();
                await perl.WaitForExitAsync();
                if (perl.ExitCode != 0)
                {
                    return Results.Text(error, statusCode: 500);
                }
            }

            var folderName = $"{edition}_{DateTime.UtcNow:yyyyMMdd}";
            var buffer = new MemoryStream();
            await using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            await using (var tar = new TarWriter(gzip))
            {
                await tar.WriteEntryAsync(mmdb, folderName + "/" + edition + ".mmdb");
            }

            return Results.File(buffer.ToArray(), "application/gzip", folderName + ".tar.gz");
        }
        finally
        {
            work.Delete(true);
        }
    });
}
