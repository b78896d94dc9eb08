/*
 * Checks a license token made of two base64url parts, a payload and an RSA signature. It checks
 * the signature against the built-in public key or a given one, then reads the payload JSON into
 * an AmsLicense and checks install id, optional email, expiry and how far ahead the issue time is.
 * Verify returns null on every failure, including exceptions from decoding, key import or missing
 * JSON fields, so callers get either a fully checked license or nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxdaTo.Core;

/// <summary>
/// Isi token LISENSI AMS yang sudah terverifikasi.
///
/// Format AMS: RSA-2048 PKCS#1 v1.5 + SHA-256.
/// </summary>
public sealed class AmsLicense
{
    public string Email { get; init; } = "";
    public string InstallId { get; init; } = "";
    public IReadOnlyList<string> DeviceIds { get; init; } = Array.Empty<string>();
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Expiry is inclusive: at exactly ExpiresAt the license already counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;
}

public static class AmsLicenseToken
{
    /// <summary>PEM publik AMS — DIBEKUKAN di sini (bukan dari jaringan).</summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA05cwg7fdXJ5jfoMyPjgV
P6YXVXy2r6krZ+95LdqdZhw7kaRPIwNaKq3Q0j4jw1BZ4T6vhoxH8MT6ZUEENDeu
JQ+xGQAJnUPSYzEATiQWXm4yDPnhMCmYO4fvzEJaFHTamGbYItPTGD/JMovG6qJp
Q7rUWgDPijwki8x4W3ZPoNPYNbnB7pKykaxSZbspTIs4efSyW41hOrlVAOCbNzLn
RasAbg8iTsID310ksdUlfNlUTTZs3IFPAZM5MJC0dLBX8LVDn80tgA90IsL2DucM
7/6J3GkZ4nGUfU+qQ1QKOFwJ1zQ5z1ukNv+p359PJABnR8UtIOfxwhCnjy/8mjzN
mwIDAQAB
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Verifikasi token AMS. Return null kalau INVALID (sengaja tidak melempar ke
    /// pemanggil). Urutan cek:
    /// 1. format "{payload}.{signature}"
    /// 2. signature RSA vs PublicKeyPem
    /// 3. payload parse JSON
    /// 4. install_id == expectedInstallId
    /// 5. expectedEmail (kalau diberikan)
    /// 6. belum expired (now &lt; exp)
    /// 7. iat tidak lebih dari 10 menit di masa depan
    /// </summary>
    public static AmsLicense? Verify(string token, string expectedInstallId,
        string? expectedEmail, DateTimeOffset now, string? publicKeyPem = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var parts = token.Trim().Split('.');
            // A token with an extra dot, such as "a.b.c", splits into three parts and is rejected.
            if (parts.Length != 2) return null;
            using var rsa = RSA.Create();
            rsa.ImportFromPem((publicKeyPem ?? PublicKeyPem).AsSpan());
            var sig = B64UrlDecode(parts[1]);
            // The signature covers the ASCII text of the encoded payload, not the decoded JSON, so
            // it is checked before any parsing.
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), sig,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            // GetProperty throws when email, install_id, iat or exp is missing, and GetInt64
            // throws on non-integers; the catch turns both into null.
            using var doc = JsonDocument.Parse(B64UrlDecode(parts[0]));
            var root = doc.RootElement;
            var lic = new AmsLicense
            {
                Email = root.GetProperty("email").GetString() ?? "",
                InstallId = root.GetProperty("install_id").GetString() ?? "",
                DeviceIds = root.TryGetProperty("device_ids", out var ids) && ids.ValueKind == JsonValueKind.Array
                    ? ids.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                    : new List<string>(),
                IssuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64()),
                ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()),
            };
            if (!string.Equals(lic.InstallId, expectedInstallId, StringComparison.OrdinalIgnoreCase))
                return null;
            if (expectedEmail != null && !string.Equals(lic.Email, expectedEmail, StringComparison.OrdinalIgnoreCase))
                return null;
            if (lic.IsExpired(now)) return null;
            // Allows clock skew: with now at 12:00, an iat of 12:09 passes and 12:11 is rejected.
            if (lic.IssuedAt > now.AddMinutes(10)) return null;
            return lic;
        }
        catch
        {
            return null;
        }
    }

    public static byte[] B64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 22-character input (22 % 4 = 2) gets "==", and 23 gets "="; a
        // remainder of 1 is left as is and FromBase64String throws.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }

        return Convert.FromBase64String(s);
    }
}
