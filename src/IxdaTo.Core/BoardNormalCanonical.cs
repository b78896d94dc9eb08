using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxdaTo.Core;

/// <summary>
/// SATU definisi format kanonik untuk data board normal yang ditandatangani
/// ECDSA P-256. Dipakai baik oleh AMS (penandatangan, .exe) maupun aplikasi
/// (verifikator) — format ini dibekukan melalui vektor uji: setiap perubahan
/// pada urutan field atau pemisah HARUS memecahkan test. Memisahkan format di
/// dua sisi adalah kegagalan klasik yang membuat seluruh board lama berubah
/// menjadi "tidak dipercaya" secara diam-diam setelah satu update.
/// </summary>
public static class BoardNormalCanonical
{
    public const string Version = "BN1";
    public const string Collection = "ams_board_normal";

    /// <summary>SHA-256 vektor uji beku (lihat TestVectorCanonical).</summary>
    public const string TestVectorSha256 =
        "a6efcb13fe407deca769ec7267e20570cd0e6f038504f26c2d1246916cd7cecf";

    // 15 field berurutan dimulai "BN1", dipisah Unit Separator (U+001F).
    public static string Build(string id, string model, string boardRev, string net,
        string titikUkur, string mode, string nilaiBase, string nilaiTampil, string probe,
        string catatan, string teknisi, string tanggalIso, string approvedBy, string approvedAt)
    {
        // Fields are joined without escaping, so the separator character itself must not appear
        // inside a field value.
        const string S = "\u001F";
        // Only model, boardRev, net and titikUkur are trimmed, and only net is upper-cased; the
        // rest are signed exactly as given. Null becomes empty, so null and "" sign identically.
        // Any change here changes TestVectorSha256.
        return string.Join(S,
            Version,
            id ?? "",
            (model ?? "").Trim(),
            (boardRev ?? "").Trim(),
            (net ?? "").Trim().ToUpperInvariant(),
            (titikUkur ?? "").Trim(),
            mode ?? "",
            nilaiBase ?? "",
            nilaiTampil ?? "",
            probe ?? "",
            catatan ?? "",
            teknisi ?? "",
            tanggalIso ?? "",
            approvedBy ?? "",
            approvedAt ?? "");
    }

    /// <summary>Bentuk string angka yang sama persis di kedua sisi.</summary>
    public static string NumberText(double? v) =>
        v is { } x ? x.ToString("R", CultureInfo.InvariantCulture) : "";

    /// <summary>Tanda tangan pada data kanonik (penandatangan: AMS).</summary>
    public static string Sign(ECDsa privateKey, string canonical) =>
        Convert.ToBase64String(
            privateKey.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256));

    /// <summary>Verifikasi tanda tangan atas data kanonik (verifikator: aplikasi).</summary>
    public static bool Verify(string publicKeyB64, string canonical, string signatureB64)
    {
        // Blank key or signature is rejected up front; malformed Base64 or key bytes are caught
        // below and also return false.
        if (string.IsNullOrWhiteSpace(publicKeyB64) || string.IsNullOrWhiteSpace(signatureB64))
            return false;
        try
        {
            using var ec = ECDsa.Create();
            // Expects Base64 SubjectPublicKeyInfo, the same encoding SelfTest exports.
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);
            // Uses the default ECDsa signature format, the same one Sign produces.
            return ec.VerifyData(Encoding.UTF8.GetBytes(canonical),
                Convert.FromBase64String(signatureB64), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>
    /// Vektor uji yang ikut dalam kode: membuktikan format kanonik.
    /// </summary>
    public static string TestVectorCanonical() =>
        Build(
            id: "0123456789abcdef0123456789abcdef",
            model: " SM-A075F ",
            boardRev: "REV1.0",
            net: " csi0_rdp ",
            titikUkur: "AL1",
            mode: "Dioda",
            nilaiBase: "0.452",
            nilaiTampil: "0.452 V",
            probe: "Merah ke GND, Hitam ke jalur",
            catatan: "uji",
            teknisi: "Teknisi Uji",
            tanggalIso: "2026-10-15T07:00:00.0000000+09:00",
            approvedBy: "Admin AMS - admin@contoh",
            approvedAt: "2026-10-15 07:05");

    /// <summary>Tes mandiri saat startup (kedua sisi pakai ini).</summary>
    public static bool SelfTest(out string detail)
    {
        var canonical = TestVectorCanonical();
        // Lower-case hex so it compares directly with the stored constant.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))
                          .ToLowerInvariant();
        // The frozen-hash check comes first, so a format drift is reported separately from a
        // signing failure.
        if (hash != TestVectorSha256)
        {
            detail = "Format kanonik berbeda (hash " + hash + ")";
            return false;
        }
        // round-trip tanda tangan
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A fresh throwaway P-256 key each run; it only proves Sign and Verify agree.
        var pub = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
        var sig = Sign(ec, canonical);
        if (!Verify(pub, canonical, sig))
        {
            detail = "Tanda tangan uji gagal diverifikasi";
            return false;
        }
        // One appended character must make verification fail.
        if (Verify(pub, canonical + "x", sig))     // data berubah harus ditolak
        {
            detail = "Data yang diubah masih lolos verifikasi";
            return false;
        }
        detail = "OK";
        return true;
    }
}
