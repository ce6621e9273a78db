/*
 * Exercises the licensing plugin in two ways: over HTTP through a TestHost, and directly through
 * LicenseState, LicenseClient and LicenseCrypto. Each HTTP test starts its own host on a fresh
 * temporary data directory and expects the licensing server to answer with the Refusal message.
 * Those tests then check how each refusal shows up in the status JSON. The unit tests build state
 * by hand, or feed raw status codes and JSON bodies to Apply, to cover modes, rollback offers,
 * signature checks and sealed payloads.
 */
using System.Text.Json.Nodes;
using AccessLog.Licensing;
using Xunit;

namespace AccessLog.Tests;

public class LicenseTests
{
    /// <summary>
    /// The exact refusal text is compared verbatim in several tests, so it has to match the
    /// server's wording character for character.
    /// </summary>
    private const string Refusal = "The licensing stand-in refuses every request: no licence can be issued on this machine.";

    /// <summary>
    /// Parses and casts in one step, so malformed JSON or a non-object root throws instead of
    /// returning null.
    /// </summary>
    private static JsonObject Json(string text) => (JsonObject)JsonNode.Parse(text)!;

    /// <summary>
    /// Each call gets a new temporary directory, so clients built here never share files with one
    /// another.
    /// </summary>
    private static LicenseClient Client() => new("server-1", TestHost.Temp(), null, _ => { });

    [Fact]
    public async Task Status_without_a_key_is_None_with_its_reason()
    {
        await using var host = await TestHost.StartAsync();
        var status = await host.GetJson("AccessLog/License/Status");
        Assert.Equal("None", (string?)status["Mode"]);
        // The expected reason is read from LicenseGate itself, so this test does not depend on the
        // text of that reason.
        Assert.Equal(LicenseGate.Reason, (string?)status["Reason"]);
        Assert.False((bool)status["AllowsFull"]!);
    }

    [Fact]
    public async Task A_trial_reaches_the_licensing_server_and_comes_back_refused()
    {
        await using var host = await TestHost.StartAsync();
        var result = await host.PostJson("AccessLog/License/Trial", new { Email = "maria@example.org", Plan = "yearly" });
        Assert.Equal("refused", (string?)result["Status"]);
        Assert.Equal(Refusal, (string?)result["Message"]);
    }

    [Fact]
    public async Task Activating_a_key_that_the_server_refuses_leaves_Limited_with_its_message()
    {
        await using var host = await TestHost.StartAsync();
        var status = await host.PostJson("AccessLog/License/Activate", new { Key = "abcd-efgh-ijkl-mnop" });
        Assert.Equal("Limited", (string?)status["Mode"]);
        Assert.Equal(Refusal, (string?)status["LastError"]);
        // Masking uppercases the key, keeps its first 9 and last 5 characters, and puts an
        // ellipsis between them. So abcd-efgh-ijkl-mnop becomes ABCD-EFGH…-MNOP.
        Assert.Equal("ABCD-EFGH…-MNOP", (string?)status["KeyMasked"]);
        // A refused activation must leave the process-wide gate closed.
        Assert.False(LicenseGate.AllowsFull);
        // A key shorter than the kept lengths is not shortened: both ends of the mask are the
        // whole key, so abc gives ABC…ABC.
        Assert.Equal("ABC…ABC", (string?)(await host.PostJson("AccessLog/License/Activate", new { Key = "abc" }))["KeyMasked"]);
    }

    [Fact]
    public async Task Rollback_and_update_without_a_licence_are_refused_and_forget_clears_the_state()
    {
        await using var host = await TestHost.StartAsync();
        // Activates first so that rollback and update run with a key present but no licence.
        await host.PostJson("AccessLog/License/Activate", new { Key = "ABCD-EFGH-IJKL-MNOP" });
        foreach (var action in new[] { "Rollback", "Update" })
        {
            var status = await host.PostJson("AccessLog/License/" + action, new { });
            // These actions report through LastAction and ActionError, not through LastError.
            Assert.Equal("refused", (string?)status["LastAction"]);
            Assert.Equal(Refusal, (string?)status["ActionError"]);
        }

        // Forget returns to None and drops both the masked key and the last error.
        var forgotten = await host.PostJson("AccessLog/License/Forget", new { });
        Assert.Equal("None", (string?)forgotten["Mode"]);
        Assert.Null(forgotten["KeyMasked"]);
        Assert.Null(forgotten["LastError"]);
    }

    [Fact]
    public async Task Consent_switches_automatic_uploads_and_sending_without_a_session_answers_no_session()
    {
        await using var host = await TestHost.StartAsync();
        Assert.True((bool)(await host.PostJson("AccessLog/License/Logs/Consent", new { Enabled = true }))["AutoSendLogs"]!);
        // Reading the flag back through Status shows that the consent call changed the stored
        // state, not just its own reply.
        Assert.True((bool)(await host.GetJson("AccessLog/License/Status"))["AutoSendLogs"]!);
        Assert.False((bool)(await host.PostJson("AccessLog/License/Logs/Consent", new { Enabled = false }))["AutoSendLogs"]!);

        // With no session open, Send answers no_session and records no upload time.
        var sent = await host.PostJson("AccessLog/License/Logs/Send", new { Note = "hello" });
        Assert.Equal("no_session", (string?)sent["Status"]);
        Assert.Null(sent["LastLogUploadAt"]);
    }

    [Fact]
    public void Mode_follows_key_claim_status_and_signature()
    {
        var license = "{\"serverId\":\"server-1\",\"status\":\"active\",\"products\":[\"jf-accesslog\"],\"expiresAt\":\"2099-01-01T00:00:00Z\"}";
        // Mode is worked out from the fields present. Nothing gives None, a claim token alone
        // gives Pending, and a key gives Limited. A key with the version_not_licensed status gives
        // Locked.
        Assert.Equal(LicenseMode.None, new LicenseState().Mode("server-1", "hw"));
        Assert.Equal(LicenseMode.Pending, new LicenseState { ClaimToken = "claim" }.Mode("server-1", "hw"));
        Assert.Equal(LicenseMode.Limited, new LicenseState { LicenseKey = "KEY" }.Mode("server-1", "hw"));
        Assert.Equal(LicenseMode.Locked, new LicenseState { LicenseKey = "KEY", LastStatus = "version_not_licensed" }.Mode("server-1", "hw"));
        // Licence JSON with a 128-character signature that does not verify still leaves Limited,
        // so a stored licence only counts once its signature checks out.
        Assert.Equal(LicenseMode.Limited, new LicenseState { LicenseKey = "KEY", LicenseJson = license, Signature = new string('0', 128) }.Mode("server-1", "hw"));
    }

    [Fact]
    public void Apply_keeps_refusals_rollback_offers_and_rejects_bad_signatures()
    {
        var refused = Client();
        // On a refusal, Apply returns the body's status and copies its message into LastError.
        Assert.Equal("refused", refused.Apply(403, Json("{\"status\":\"refused\",\"message\":\"no\"}"), isActivate: true));
        Assert.Equal("no", refused.State.LastError);

        var locked = Client();
        Assert.Equal("version_not_licensed", locked.Apply(200, Json("""
            {"status":"version_not_licensed","running":"1.0.0.0","activation_id":7,"session_secret":"c2VjcmV0",
             "previous":{"version":"0.9.0.0","download_url":"https://vendor.example/0.9.zip","sha256":"ab","size":10}}
            """), isActivate: false));
        // A version_not_licensed body with a previous block locks the client and offers that
        // previous version as a rollback. The running version and activation_id are recorded too,
        // with the activation id read as a long.
        Assert.Equal(LicenseMode.Locked, locked.Mode);
        Assert.Equal(("0.9.0.0", true, "1.0.0.0", 7L), (locked.State.RollbackVersion, locked.State.RollbackAllowed, locked.State.LockedRunning, locked.State.ActivationId));

        var forged = Client();
        var body = Json("{\"status\":\"ok\",\"license\":{\"serverId\":\"server-1\",\"status\":\"active\",\"products\":[\"jf-accesslog\"]},\"signature\":\"" + new string('1', 128) + "\"}");
        // A signed licence whose signature fails is reported as bad_signature and is never stored,
        // so full access stays off.
        Assert.Equal("bad_signature", forged.Apply(200, body, isActivate: true));
        Assert.Null(forged.State.LicenseJson);
        Assert.False(forged.AllowsFull);
    }

    [Fact]
    public void Seal_and_Open_round_trip_and_refuse_tampering_or_another_aad()
    {
        var key = LicenseCrypto.DeriveKey([1, 2, 3], "server-1", "taldero-session-v1");
        // DeriveKey turns the input bytes, the server id and a context label into a 32-byte key.
        Assert.Equal(32, key.Length);
        // Keys are out of order and one value is non-ASCII, so both the canonical ordering and the
        // canonical encoding get tested.
        var plain = new JsonObject { ["b"] = 1, ["a"] = "ț" };
        // The last argument is associated data, and Open must be given the same string to succeed.
        var sealedData = LicenseCrypto.Seal(plain, key, "2||server-1|7|");

        Assert.Equal(LicenseCrypto.Canonical(plain), LicenseCrypto.Canonical(LicenseCrypto.Open(sealedData, key, "2||server-1|7|")!));
        // Changing one field of the associated data from 7 to 8 makes Open return null rather than
        // throw.
        Assert.Null(LicenseCrypto.Open(sealedData, key, "2||server-1|8|"));
        var ct = Convert.FromBase64String((string)sealedData["ct"]!);
        // Flipping a single bit of the ciphertext must also make Open return null.
        ct[0] ^= 1;
        sealedData["ct"] = Convert.ToBase64String(ct);
        Assert.Null(LicenseCrypto.Open(sealedData, key, "2||server-1|7|"));
        // Canonical sorts the keys, so a comes before b whatever the insertion order.
        Assert.StartsWith("{\"a\":", LicenseCrypto.Canonical(plain));
    }
}
