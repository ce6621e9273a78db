/*
 * Provides the primitives for talking to the licensing service: a hashed machine fingerprint, an
 * ephemeral P-256 ECDH agreement with the service's fixed key, and HKDF-SHA256 that stretches a
 * secret into 32-byte keys. It also builds an AES-256-GCM envelope as a JSON object of base64
 * iv/ct/tag fields and checks ECDSA signatures over a canonical JSON form. Seal and Open must be
 * given the same key and the same aad. Open and VerifySignature turn every failure into null or
 * false rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AccessLog.Licensing;

/// <summary>
/// Criptografia licențierii: amprenta mașinii, ECDH cu serverul, HKDF, plicul AES-GCM
/// și verificarea semnăturii licenței. Conține doar cheile publice ale serviciului.
/// </summary>
public static class LicenseCrypto
{
    // Cheia publică ECDH P-256 a serviciului de licențiere (SubjectPublicKeyInfo).
    private const string ServerAgreementKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7rAXnmnkLRB+tHVUmBshrv0W3BhPGbgo/ZjL17EtUxs44US1+ORJPl/yJb0jBSNTl216IBIGH5/g8l51bf3bJQ==";

    // Cheia publică ECDSA P-256 cu care se verifică licențele semnate.
    private const string SigningKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5h2S8w9ozaTrajr9hVHn9ijvAeOm08jQ6Eb5MsbC7J+ZdG0xJnJBnhWPq7acj8Hz+6AwAHveLR1RGKGBB0LGGg==";

    public static string HardwareHash()
    {
        // Without /etc/machine-id the last part is empty, e.g. "host|Unix|8|". Changing any input
        // (host name, platform, processor count, id) changes the hash.
        var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
        var parts = string.Join('|', Environment.MachineName, Environment.OSVersion.Platform, Environment.ProcessorCount, machineId);
        return Sha256Hex(Encoding.UTF8.GetBytes(parts));
    }

    /// <summary>O cheie efemeră P-256 convenită cu cheia publică a serverului.</summary>
    public static (string Epk, byte[] Shared) EcdhWithServer()
    {
        using var server = ECDiffieHellman.Create();
        // The server key's curve comes from its SubjectPublicKeyInfo.
        server.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServerAgreementKey), out _);
        // A fresh key pair on each call. Its public half is returned as base64
        // SubjectPublicKeyInfo (Epk) so the other side can derive the same secret.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The raw agreement is unhashed, so it should go through DeriveKey before use as a key.
        return (Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()), ephemeral.DeriveRawSecretAgreement(server.PublicKey));
    }

    /// <summary>
    /// serverId is the HKDF salt and info the context. The 32-byte output matches the AES-256 key
    /// size used by Seal and Open.
    /// </summary>
    public static byte[] DeriveKey(byte[] ikm, string serverId, string info)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, Encoding.UTF8.GetBytes(serverId), Encoding.UTF8.GetBytes(info));

    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Sixteen random bytes give 32 lowercase hex characters.
    /// </summary>
    public static string Nonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static (string Sha256, long Size) FileFingerprint(string path)
    {
        using var file = File.OpenRead(path);
        // The hash is streamed from the file, and Length is read from the same open stream.
        return (Convert.ToHexStringLower(SHA256.HashData(file)), file.Length);
    }

    /// <summary>AES-256-GCM peste JSON-ul compact; câmpurile plicului: iv, ct, tag.</summary>
    public static JsonObject Seal(JsonObject plain, byte[] key, string aad)
    {
        // A new random 12-byte nonce on every call, the standard GCM size, so one key never
        // repeats a nonce by design.
        var iv = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain.ToJsonString());
        // GCM ciphertext is exactly as long as the plaintext; the 16-byte tag is kept separately.
        var ct = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, tag.Length);
        // The aad is authenticated but not encrypted; a different aad in Open makes decryption
        // fail.
        aes.Encrypt(iv, data, ct, tag, Encoding.UTF8.GetBytes(aad));
        return new JsonObject
        {
            ["iv"] = Convert.ToBase64String(iv),
            ["ct"] = Convert.ToBase64String(ct),
            ["tag"] = Convert.ToBase64String(tag),
        };
    }

    /// <summary>Obiectul din plic, sau null dacă nu se autentifică ori nu se citește.</summary>
    public static JsonObject? Open(JsonObject sealedData, byte[] key, string aad)
    {
        try
        {
            // A missing or non-base64 field throws here and ends in the catch below.
            var iv = Convert.FromBase64String((string)sealedData["iv"]!);
            var ct = Convert.FromBase64String((string)sealedData["ct"]!);
            var tag = Convert.FromBase64String((string)sealedData["tag"]!);
            var data = new byte[ct.Length];
            using var aes = new AesGcm(key, tag.Length);
            // A wrong key, a wrong aad or altered data throws. A payload that parses but is not a
            // JSON object becomes null through the as cast.
            aes.Decrypt(iv, ct, tag, data, Encoding.UTF8.GetBytes(aad));
            return JsonNode.Parse(data) as JsonObject;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>JSON compact cu cheile ordonate ordinal la fiecare nivel.</summary>
    public static string Canonical(JsonObject value) => Sorted(value)!.ToJsonString();

    public static bool VerifySignature(JsonObject license, string signatureHex)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SigningKey), out _);
            // The signature is hex and verified over the UTF-8 bytes of Canonical(license) with
            // SHA-256. A malformed hex string or key ends in the catch and returns false.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(license)), Convert.FromHexString(signatureHex), HashAlgorithmName.SHA256);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sorts keys ordinally and recursively, while arrays keep their order. For example
    /// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}. Leaves are deep-cloned because
    /// a JsonNode can belong to only one parent.
    /// </summary>
    private static JsonNode? Sorted(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, Sorted(kv.Value)))),
        JsonArray a => new JsonArray([.. a.Select(Sorted)]),
        _ => node?.DeepClone(),
    };
}
