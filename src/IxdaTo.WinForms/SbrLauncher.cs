using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// Cari & jalankan SBR (Schematic Boardview Reader) — companion app AMS.
/// Lokasi: Program Files\ATLAS dahulu, lalu salinan dev. SBR menerima
/// file board sebagai argumen.
/// </summary>
public static class SbrLauncher
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Order is priority: the first path that exists wins.
    /// </summary>
    static readonly string[] Candidates =
    {
        @"C:\Program Files\ATLAS\SchematicBoardviewReader\SchematicBoardviewReader.exe",
        @"C:\Program Files (x86)\ATLAS\SchematicBoardviewReader\SchematicBoardviewReader.exe",
        @"E:\SCHEMATIC BOARDVIEW READER\publish\SchematicBoardviewReader.exe",
    };

    public static string? FindExe() => Candidates.FirstOrDefault(File.Exists);

    /// <summary>File konteks nota di folder TEMP.</summary>
    public static string NotaFile => Path.Combine(Path.GetTempPath(), "atlas-sbr-nota.txt");

    /// <summary>
    /// Tulis konteks nota (atau "-" bila kosong / null).
    /// </summary>
    public static void SetNotaContext(NotaKonteks? k)
    {
        try
        {
            // Jenis is ignored here. The context counts as empty when Nota, Merk and Type are all
            // blank.
            bool kosong = k == null || (string.IsNullOrWhiteSpace(k.Nota)
                && string.IsNullOrWhiteSpace(k.Merk) && string.IsNullOrWhiteSpace(k.Type));
            // Every call overwrites the file, so an earlier context never lingers. I/O errors are
            // swallowed.
            File.WriteAllText(NotaFile, kosong ? "-" : JsonSerializer.Serialize(k, JsonOpts));
        }
        catch { }
    }

    /// <summary>
    /// Buka SBR dgn konteks nota (tulis dulu SEBELUM start agar terbaca saat mulai).
    /// </summary>
    public static bool OpenNota(System.Windows.Forms.IWin32Window? owner, NotaKonteks? k, params string[] paths)
    {
        SetNotaContext(k);
        return Open(owner, paths);
    }

    /// <summary>
    /// Serialized in camelCase, so the keys are nota, merk, type and jenis.
    /// </summary>
    public sealed record NotaKonteks(string? Nota, string? Merk, string? Type, string? Jenis);

    /// <summary>Buka SBR dengan file-file board (boleh kosong → SBR tanpa argumen). Kembali false jika tak terpasang.</summary>
    public static bool Open(System.Windows.Forms.IWin32Window? owner = null, params string[] paths)
    {
        string? exe = FindExe();
        if (exe == null)
        {
            AmsNotify.Show(owner, "SCHEMATIC BOARDVIEW READER belum terinstal.\n\n" +
                "Unduh dari zentatia.pro/downloads/schematic-bv-reader lalu instal — " +
                "setelah itu tombol ini langsung membukanya.",
                "SBR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // Blank or missing paths are dropped, and each remaining path is quoted for spaces. If
        // none remain, args is empty.
        string args = string.Join(" ", paths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).Select(p => $"\"{p}\""));
        try { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true }); return true; }
        catch (Exception ex) { AmsNotify.Show(owner, "Gagal membuka SBR:\n" + ex.Message, "SBR", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
    }
}
