using System.Text.Encodings.Web;
using System.Text.Json;

namespace IxdaTo.WinForms;

/// <summary>
/// RUJUKAN NILAI JALUR DIODE + OHM → rel short dekat diode (disarankan jika bingung).
/// Nilai per merk/tipe — TAMBAH baris bila dapat nilai dari board asli.
/// </summary>
public static partial class PustakaJalurData
{
    /// <summary>Tipe yang sudah ada nilai.</summary>
    private const string A07 = "SM-A07 (A075F)";

    private const string Catatan =
        "(Nilai = panduan umum, bukan hasil ukur board A075F asli.)";

    /// <summary>
    /// This must remain a compile-time constant because it serves as E's default parameter value.
    /// </summary>
    private const string VerUmum =
        "Bandingkan dengan board normal tipe sama (titik yang sama, probe & mode yang sama). " +
        "Jika curiga short: injeksi tegangan sesuai rail (mulai rendah, batasi arus) lalu cari komponen panas " +
        "dengan thermal kamera / rosin / freeze spray. Angkat komponen yang dicurigai (kapasitor/IC) lalu ukur ulang.";

    /// <summary>
    /// All arguments are strings and bound by position, so swapping two of them still compiles and
    /// silently fills the wrong field. Entries that omit ver get the shared VerUmum text.
    /// </summary>
    static JalurEntry E(string kat, string jenis, string contoh, string diode, string ohm,
        string normal, string shortT, string ver = VerUmum)
        => new()
        {
            Kategori = kat,
            Jenis = jenis,
            Contoh = contoh,
            NilaiDiode = diode,
            NilaiOhm = ohm,
            RendahNormal = normal,
            TandaShort = shortT,
            Verifikasi = ver,
        };
}
