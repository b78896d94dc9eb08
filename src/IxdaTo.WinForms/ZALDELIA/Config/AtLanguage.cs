namespace ZALDELIA.Config;

/// <summary>
/// Teks UI yang ditandai "bukan hardcode" (calon terjemahan). Program hanya berbahasa Indonesia
/// dan tidak punya berkas bahasa, jadi teks aslinya yang tampil.
/// </summary>
public static class AtLanguage
{
    public static string NonHardcod(string teks) => teks ?? "";
}
