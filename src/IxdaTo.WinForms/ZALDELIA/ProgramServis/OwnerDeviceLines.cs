namespace ZALDELIA.ProgramServis;

/// <summary>
/// Lini perangkat yang dibuka owner konter (JENIS PERANGKAT aktif).
/// data/config/owner_device_lines.txt: satu jenis per baris (boleh "PC/AIO"); tanpa berkas / kosong = semua jenis aktif.
/// data/config/device_lines_developer.flag ada = developer boleh mempertahankan jenis yang tidak aktif.
/// </summary>
internal static class OwnerDeviceLines
{
    private static string ConfigDir => Path.Combine(AppDataPaths.Root, "config");

    public static bool IsActiveJenis(string jenis)
    {
        var lines = ReadLines();
        return lines.Count == 0
            ? JenisPerangkatHardcode.IsKnown(NormalizeJenis(jenis))
            : lines.Any(line => MatchesJenis(line, jenis));
    }

    public static bool IsDeveloperDeviceLinesUnlocked()
        => File.Exists(Path.Combine(ConfigDir, "device_lines_developer.flag"));

    /// <summary>Nilai cocok dengan pola jenis; pola boleh beberapa jenis dipisah "/" ("PC/AIO").</summary>
    public static bool MatchesJenis(string pattern, string value)
    {
        var norm = NormalizeJenis(value);
        if (norm.Length == 0) return false;
        return NormalizeJenis(pattern) == norm
               || (pattern ?? "").Split('/').Any(p => NormalizeJenis(p) == norm);
    }

    public static string NormalizeJenis(string value) => KerusakanHardcode.NormalizeJenisKey(value);

    private static List<string> ReadLines()
    {
        try
        {
            var path = Path.Combine(ConfigDir, "owner_device_lines.txt");
            if (!File.Exists(path)) return new List<string>();
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }
}
