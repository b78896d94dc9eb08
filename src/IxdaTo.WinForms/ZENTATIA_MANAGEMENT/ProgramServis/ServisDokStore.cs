/*
 * Builds folder and file names for per-nota service documentation under
 * AppDataPaths.Root/dokumentasi/servis. Stage names map onto one of five phase folders, and nota
 * and phase strings are made safe for file names. PhaseDir creates each folder on demand, and
 * FileBase joins the non-blank name parts with underscores.
 */
using System.Text.Json;

namespace ZENTATIA_MANAGEMENT.ProgramServis;

/// <summary>Folder dokumentasi per nota (dokumentasi/servis).</summary>
public static class ServisDokStore
{
    public const string PhaseAnalisa = "ANALISA";
    public const string PhasePengerjaan = "PENGERJAAN";
    public const string PhaseKonfirmasi = "KONFIRMASI";
    public const string PhaseBerhasil = "BERHASIL";
    public const string PhaseGagal = "GAGAL";

    /// <summary>
    /// Input is trimmed and upper-cased first; both spellings of pre-service, KERUSAKAN, and any
    /// unknown, blank or null stage all give ANALISA.
    /// </summary>
    public static string PhaseFromStage(string? stage) => (stage ?? "").Trim().ToUpperInvariant() switch
    {
        "PRA_SERVIS" or "PRA SERVIS" => PhaseAnalisa,
        "KERUSAKAN" => PhaseAnalisa,
        PhaseAnalisa => PhaseAnalisa,
        PhaseKonfirmasi => PhaseKonfirmasi,
        PhasePengerjaan => PhasePengerjaan,
        PhaseBerhasil => PhaseBerhasil,
        PhaseGagal => PhaseGagal,
        _ => PhaseAnalisa,
    };

    static string Root => Path.Combine(AppDataPaths.Root, "dokumentasi", "servis");

    public static string SafeNotaName(string? nota)
    {
        var s = (nota ?? "").Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '-');
        // Each invalid file-name character becomes '-', e.g. "A/1" gives "A-1" on Windows; blank
        // input gives "tanpa-nota".
        return string.IsNullOrWhiteSpace(s) ? "tanpa-nota" : s;
    }

    /// <summary>Folder tahap: .../nota/ANALISA/ atau .../nota/PENGERJAAN/</summary>
    public static string PhaseDir(string? nota, string phase)
    {
        var dir = Path.Combine(Root, SafeNotaName(nota), SafeNotaName(phase));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>nota_pemilik_merk_tipe_kerusakan_tag</summary>
    public static string FileBase(
        string? nota, string? pemilik, string? merk, string? tipe, string? kerusakan, string tag)
    {
        // Blank parts are dropped before sanitising, so there are no empty segments: nota "N1" and
        // tag "foto" with the rest null give "N1_foto".
        var parts = new[] { nota, pemilik, merk, tipe, kerusakan, tag }
            .Select(p => (p ?? "").Trim())
            .Where(p => p.Length > 0)
            .Select(SafeNotaName);
        return string.Join("_", parts);
    }
}
