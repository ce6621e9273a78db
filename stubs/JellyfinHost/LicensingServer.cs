// Stand-in for the vendor's licensing server. It answers the licence routes the plugin calls and
// refuses every one of them: no licence, key or signature is ever issued here.
namespace JellyfinHost;

public static class LicensingServer
{
    public static void Map(WebApplication app)
        => app.MapPost("/api/license/{action:regex(^(activate|check|trial|checkout|claim)$)}", () => Results.Json(
            new { status = "refused", message = "The licensing stand-in refuses every request: no licence can be issued on this machine." },
            statusCode: 403));
}
