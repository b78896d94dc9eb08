using System.Security.Cryptography;
using System.Text;

namespace IxdaTo.Core;

/// <summary>
/// Hashing sandi ber-salt + key-stretching (PBKDF2-SHA256, 210.000 iterasi OWASP).
/// Sandi mentah TIDAK pernah disimpan; format modern:
///   pbkdf2$&lt;iter&gt;$&lt;saltB64&gt;$&lt;hashB64&gt;
/// Verifikasi juga menerima hash legasi lama (SHA256(salt+"|"+sandi), hex) supaya
/// akun yang sudah ada tetap bisa masuk; caller DISARANKAN memigrasi ke format modern
/// setelah verifikasi sukses.
/// </summary>
public static class SandiHasher
{
    public const int Iterations = 210_000;

    public static string Hash(string sandi)
    {
        // Fresh 16-byte salt per call, so the same password never produces the same stored string.
        var salt = RandomNumberGenerator.GetBytes(16);
        var dk = Rfc2898DeriveBytes.Pbkdf2(sandi, salt, Iterations,
            HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(dk)}";
    }

    /// <summary>
    /// Null returns false rather than throwing.
    /// </summary>
    public static bool IsModern(string stored) =>
        stored?.StartsWith("pbkdf2$", StringComparison.Ordinal) == true;

    /// <summary>
    /// Verifikasi sandi terhadap hash tersimpan (modern maupun legasi).
    /// </summary>
    public static bool Verify(string sandi, string stored, string legacySalt)
    {
        if (string.IsNullOrEmpty(stored))
            return false;
        if (IsModern(stored))
        {
            var parts = stored.Split('$');
            // The iteration count comes from the stored string, so hashes made with an older count
            // still verify after Iterations changes.
            if (parts.Length != 4 || !int.TryParse(parts[1], out var iter))
                return false;
            // Malformed Base64 in the stored string throws FormatException here rather than
            // returning false.
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            // Derives exactly as many bytes as were stored, so the two arrays have equal length.
            var actual = Rfc2898DeriveBytes.Pbkdf2(sandi, salt, iter, HashAlgorithmName.SHA256,
                expected.Length);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        // Legasi: SHA256(salt + "|" + sandi) lalu UPPER hex, perbandingan invariant-case.
        var legacy = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(legacySalt + "|" + sandi)));
        // Both sides are lower-cased, so stored hex matches in either case; FixedTimeEquals
        // returns false on a length mismatch.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(legacy.ToLowerInvariant()),
            Encoding.ASCII.GetBytes(stored.ToLowerInvariant()));
    }
}
