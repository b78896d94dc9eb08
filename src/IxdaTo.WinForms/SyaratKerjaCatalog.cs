/*
 * Maps free-text mode, storage and SoC strings onto a few canonical mode codes and component keys.
 * It then turns those into titles, section headings and ordered lists of measurement point names.
 * KomponenDari is checked before the substring rules in Normalize, so a component match always
 * wins. Point lists come from the fixed arrays here, from RincianKomponen entries keyed by
 * component and SoC, or from the pipe-separated file named by AmsToolContext.ArgSyaratRelFile.
 * Rows parsed from that file are cached in static fields and reused until its path, write time or
 * length changes.
 */
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

/// <summary>
/// Katalog titik ukur admin per komponen/mode.
/// </summary>
public static class SyaratKerjaCatalog
{
    public const string Cpu = "CPU";
    public const string Ufs = "UFS";
    public const string Emmc = "EMMC";
    public const string Nand = "NAND";
    public const string Pasif = "PASIF";
    public const string Bitmap = "PASIF-BITMAP";
    public const string Hws = "HWS";
    public const string Lainnya = "Lainnya";
    /// <summary>
    /// Normalize returns this prefix plus Kunci for component modes, and KomponenDari drops
    /// everything up to the first colon, so "KOMPONEN:lcd" and "lcd" resolve to the same component.
    /// </summary>
    public const string KomponenPrefix = "KOMPONEN:";
    public sealed class KomponenUkur
    {
        public string Kunci { get; init; } = "";
        public string Label { get; init; } = "";
    }
    public sealed class KomponenRincian
    {
        public string Soc { get; init; } = SocUmum;
        public string Acuan { get; init; } = "";
        public string[] Aktif { get; init; } = Array.Empty<string>();
        public string[] Pasif { get; init; } = Array.Empty<string>();
    }
    public static readonly string[] SocOptions = { "UMUM", "MEDIATEK", "SPREADTRUM", "QUALCOMM", "BIONIC" };
    public const string SocUmum = "UMUM";
    public static readonly KomponenUkur[] KomponenSemua =
    {
        new() { Kunci = "lcd_light", Label = "LCD LIGHT" }, new() { Kunci = "lcd", Label = "LCD" },
        new() { Kunci = "charger_data", Label = "CHARGER DATA" }, new() { Kunci = "back_camera", Label = "BACK CAMERA" },
        new() { Kunci = "front_camera", Label = "FRONT CAMERA" }, new() { Kunci = "fingerprint", Label = "FINGERPRINT" },
        new() { Kunci = "handsfree", Label = "HANDSFREE" }, new() { Kunci = "audio", Label = "MIC SPEAKER EARPHONE" },
        new() { Kunci = "network", Label = "NETWORK" }, new() { Kunci = "tombol", Label = "ON OFF VOLUME" },
        new() { Kunci = "sd_card", Label = "SD CARD" }, new() { Kunci = "sim_card", Label = "SIM CARD" },
        new() { Kunci = "touchscreen", Label = "TOUCHSCREEN" }, new() { Kunci = "wifi_bt_gps", Label = "WIFI BLUETOOTH GPS" }
    };
    /// <summary>
    /// Keys have the form "Kunci|SOC", with SOC in NormalizeSoc's canonical form and compared
    /// case-insensitively; TitikKomponen falls back to the "Kunci|UMUM" entry.
    /// </summary>
    private static readonly Dictionary<string, KomponenRincian> RincianKomponen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The order of these arrays is the measuring order, because TitikBerikutnya returns the first
    /// entry not yet measured.
    /// </summary>
    public static readonly string[] CpuTitik =
        { "VDDCORE", "VDDCPU0", "VDDCPU1", "VDDQ", "VDDMEM", "VDDSDRAM", "AVDD1V2", "AVDD1V8",
          "VDDMODEM", "VDDUSB", "VDDPMCORE", "VDD1V85" };
    /// <summary>
    /// Entries starting with "Arus" are dropped by TitikSyarat when the passive flag is set.
    /// </summary>
    public static readonly string[] EmmcTitik =
        { "VDD_SIM0", "VDD_SIM1", "VDD_SDIO", "VDD1V85", "VCC", "VCCQ", "VDDI", "CLK", "CMD", "DAT0",
          "RESET", "Arus storage" };
    public static readonly string[] UfsTitik =
        { "VDD_SIM0", "VDD_SIM1", "VDD_SDIO", "VDD1V85", "VCC", "VCCQ", "VDD_VCCQ2_1P8", "VREG_L7B_2P952",
          "REF_CLK", "RESET", "UFS_TX_D0_P", "UFS_TX_D0_N", "UFS_RX_D0_P", "UFS_RX_D0_N", "Arus storage" };
    public static readonly string[] NandTitik =
        { "VDD_SIM0", "VDD_SIM1", "VDD_SDIO", "VDD1V85", "VCC", "VCCQ", "CLK", "CMD / ALE", "DAT0 / RB",
          "WP", "Arus storage" };
    public static readonly string[] PasifTitik = { "BATERAI", "BAT ID", "BAT TEMP", "GND" };
    /// <summary>
    /// Checks run in a fixed order because they are substring tests. "PASIF-BITMAP" contains PASIF
    /// but is caught by the BITMAP test first, and "EMMC 5.1" reaches the MMC test only after UFS
    /// and NAND fail. An unrecognised mode returns "", which makes Ada false.
    /// </summary>
    public static string Normalize(string mode)
    {
        // A component key or label takes precedence, while "KOMPONEN:CPU" finds no component and
        // falls through to the CPU substring rule.
        var komponenUkur = KomponenDari(mode);
        if (komponenUkur != null)
        {
            return KomponenPrefix + komponenUkur.Kunci;
        }
        var v = (mode ?? "").Trim().ToUpperInvariant();
        if (v.Contains("BITMAP")) return Bitmap;
        if (v.Contains(Hws) || v.Contains("HARDWARE SOLUTION")) return Hws;
        if (v.Contains(Pasif) || v.Contains("DIOD") || v.Contains("OHM")) return Pasif;
        if (v.Contains(Ufs)) return Ufs;
        if (v.Contains(Nand)) return Nand;
        if (v.Contains(Emmc) || v.Contains("MMC")) return Emmc;
        if (v.Contains(Cpu)) return Cpu;
        // Mode yang belum memiliki katalog titik (mis. NVME) tidak dijatuhkan ke kartu PASIF.
        return "";
    }

    /// <summary>
    /// Uppercases the text, turns every non-letter/digit into a space and collapses runs. For
    /// example, "Mic/Speaker, Earphone" becomes "MIC SPEAKER EARPHONE" and "wifi_bt_gps" becomes
    /// "WIFI BT GPS"; null or whitespace gives "".
    /// </summary>
    private static string NormalizeTeks(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }
        var spasi = string.Concat((raw ?? "").ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' '));
        return string.Join(" ", spasi.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Resolves a component in two passes: an exact case-insensitive Kunci match, then a match on
    /// normalised labels. For example, "KOMPONEN:On-Off Volume" normalises to "ON OFF VOLUME" and
    /// returns tombol. Returns null on empty input, on a bare prefix, or when nothing matches.
    /// </summary>
    public static KomponenUkur? KomponenDari(string? mode)
    {
        var v = (mode ?? "").Trim();
        if (v.Length == 0)
        {
            return null;
        }
        // Only the first colon counts, so "a:b:c" is looked up as "b:c".
        var i = v.IndexOf(':');
        var tanpaPrefix = (i >= 0 ? v[(i + 1)..] : v).Trim();
        if (tanpaPrefix.Length == 0)
        {
            return null;
        }
        foreach (var kk in KomponenSemua)
        {
            if (kk.Kunci.Equals(tanpaPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return kk;
            }
        }
        var target = NormalizeTeks(tanpaPrefix);
        foreach (var kk in KomponenSemua)
        {
            if (NormalizeTeks(kk.Label) == target)
            {
                return kk;
            }
        }
        return null;
    }
    /// <summary>
    /// The result is always one of SocOptions. An empty value gives UMUM; otherwise an exact
    /// normalised option is tried first, then aliases in the fixed order MEDIATEK, SPREADTRUM,
    /// QUALCOMM, BIONIC. For example, "mtk helio g85" contains MTK and maps to MEDIATEK.
    /// </summary>
    public static string NormalizeSoc(string? soc)
    {
        var v = NormalizeTeks(soc);
        if (v.Length == 0)
        {
            return SocUmum;
        }
        foreach (var opsi in SocOptions)
        {
            if (NormalizeTeks(opsi) == v)
            {
                return opsi;
            }
        }
        if (v.Contains("MEDIATEK") || v.Contains("MTK") || v.Contains("HELIO"))
        {
            return "MEDIATEK";
        }
        if (v.Contains("SPREADTRUM") || v.Contains("UNISOC") || v.Contains("SPRD"))
        {
            return "SPREADTRUM";
        }
        if (v.Contains("QUALCOMM") || v.Contains("SNAPDRAGON") || v.Contains("QCOM"))
        {
            return "QUALCOMM";
        }
        if (v.Contains("BIONIC"))
        {
            return "BIONIC";
        }
        return SocUmum;
    }

    /// <summary>
    /// The function text is uppercased but the unit is not, so the trailing "O" test is
    /// case-sensitive; anything else yields "".
    /// </summary>
    public static string ModeDariFungsi(string fungsi, string unit)
    {
        var f = (fungsi ?? "").ToUpperInvariant();
        var u = (unit ?? "").Trim();
        if (f.Contains("DIOD") || f.Contains("OHM") || u.EndsWith("Ω") || u.EndsWith("O"))
        {
            return Pasif;
        }
        return "";
    }

    /// <summary>
    /// Empty, NVME, SSD and HDD give "". NAND is tested before UFS and MMC, so "eMMC" (uppercased
    /// to "EMMC") reaches the MMC test and maps to Emmc.
    /// </summary>
    public static string DariStorage(string storageType)
    {
        var v = (storageType ?? "").Trim().ToUpperInvariant();
        if (v.Length == 0 || v.Contains("NVME") || v.Contains("SSD") || v.Contains("HDD"))
        {
            return "";
        }
        if (v.Contains(Nand))
        {
            return Nand;
        }
        if (v.Contains(Ufs))
        {
            return Ufs;
        }
        if (v.Contains("MMC"))
        {
            return Emmc;
        }
        return "";
    }
    /// <summary>
    /// Component modes also count, since Normalize returns the prefixed key for them.
    /// </summary>
    public static bool Ada(string mode) => Normalize(mode).Length > 0;

    public static string Judul(string mode)
    {
        var komponenUkur = KomponenDari(mode);
        if (komponenUkur != null)
        {
            return "SYARAT KERJA " + komponenUkur.Label;
        }
        // Modes Normalize cannot place return "" and land on the generic title.
        return Normalize(mode) switch
        {
            Cpu => "SYARAT KERJA CPU",
            Ufs => "SYARAT KERJA UFS",
            Emmc => "SYARAT KERJA eMMC",
            Nand => "SYARAT KERJA NAND",
            Pasif => "PENGUKURAN PASIF",
            Bitmap => "PENGUKURAN PASIF UNIVERSAL",
            Hws => "SYARAT KERJA HARDWARE SOLUTION",
            _ => "SYARAT KERJA KOMPONEN"
        };
    }

    public static string Bagian(string mode)
    {
        var komponenUkur = KomponenDari(mode);
        if (komponenUkur != null)
        {
            return "KOMPONEN — " + komponenUkur.Label;
        }
        // UFS, EMMC, NAND and every unrecognised mode all share the default heading.
        return Normalize(mode) switch
        {
            Cpu => "IC SOC",
            Pasif => "PENGUKURAN PASIF",
            Bitmap => "PENGUKURAN PASIF UNIVERSAL",
            Hws => "HARDWARE SOLUTION (BORNEO)",
            _ => "IC EMMC / UFS / NAND"
        };
    }

    /// <summary>
    /// Reads the passive flag and SoC from AmsToolContext on every call, so results follow the
    /// current context.
    /// </summary>
    public static IReadOnlyList<string> Titik(string mode) =>
        TitikSyarat(mode, AmsToolContext.SyaratPasif, AmsToolContext.ArgSoc);

    /// <summary>
    /// Resolves points in priority order. For a component, the Borneo list is used when that same
    /// component is the active AmsToolContext.SyaratKerja and the file yields rows; otherwise
    /// TitikKomponen is used. HWS always uses the Borneo list, even if it is empty. Borneo lists
    /// are returned without the passive filter.
    /// </summary>
    public static IReadOnlyList<string> TitikSyarat(string mode, bool pasif, string? soc = null)
    {
        var komponenUkur = KomponenDari(mode);
        if (komponenUkur != null)
        {
            var fokusKomponen = TitikBorneo();
            var komponenKerja = KomponenDari(AmsToolContext.SyaratKerja);
            if (fokusKomponen.Count > 0
                && komponenKerja != null
                && string.Equals(komponenKerja.Kunci, komponenUkur.Kunci, StringComparison.OrdinalIgnoreCase))
            {
                return fokusKomponen;
            }
            return TitikKomponen(komponenUkur.Kunci, pasif, soc);
        }
        var n = Normalize(mode);
        if (n == Hws)
        {
            // Mode "Hardware Solution" memakai titik dari relation Borneo.
            return TitikBorneo();
        }
        var ic = n == Cpu || n == Ufs || n == Emmc || n == Nand;
        // Both sides go through Normalize, so mode "eMMC" and SyaratKerja "EMMC 5.1" count as the
        // same IC.
        if (ic && n == Normalize(AmsToolContext.SyaratKerja))
        {
            // Titik IC di-ukur = titik dari relation table_borneo bila ada.
            var fokus = TitikBorneo();
            // An empty relation file falls back to the fixed array instead of returning nothing.
            if (fokus.Count > 0)
            {
                return fokus;
            }
        }
        IReadOnlyList<string> daftar = n switch
        {
            Cpu => CpuTitik,
            Ufs => UfsTitik,
            Emmc => EmmcTitik,
            Nand => NandTitik,
            Pasif => PasifTitik,
            Bitmap => Array.Empty<string>(),
            _ => Array.Empty<string>()
        };
        if (!pasif)
        {
            return daftar;
        }
        // For example, EMMC with pasif true gives 11 of EmmcTitik's 12 names, with "Arus storage"
        // removed.
        return daftar.Where(t => !t.StartsWith("Arus", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>Daftar nama titik dari relation BORNEO (urutan file).</summary>
    public static IReadOnlyList<string> TitikBorneo() => RelBorneo().Select(t => t.Nama).ToArray();

    /// <summary>
    /// Holds one relation-file row: column one is Nama, column two Kapasitor, and the optional
    /// column three Volt.
    /// </summary>
    public sealed class TitikRel
    {
        public string Nama { get; init; } = "";
        public string Kapasitor { get; init; } = "";
        public string Volt { get; init; } = "";
    }
    /// <summary>
    /// These four fields form the shared cache for RelBorneo; the MinValue and -1 defaults make the
    /// first call read the file.
    /// </summary>
    private static string _relPath = "";
    private static DateTime _relWaktu = DateTime.MinValue;
    private static long _relPanjang = -1;
    private static IReadOnlyList<TitikRel> _rel = Array.Empty<TitikRel>();

    /// <summary>Daftar titik + kapasitor + standar volt dari relation file Borneo. Cache per isi file.</summary>
    public static IReadOnlyList<TitikRel> RelBorneo()
    {
        var path = (AmsToolContext.ArgSyaratRelFile ?? "").Trim();
        if (path.Length == 0)
        {
            return Array.Empty<TitikRel>();
        }
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists)
            {
                return Array.Empty<TitikRel>();
            }
            // A cache hit needs the same trimmed path string, compared case-sensitively, plus the
            // same UTC write time and length.
            if (path == _relPath && fi.LastWriteTimeUtc == _relWaktu && fi.Length == _relPanjang)
            {
                return _rel;
            }
            var hasil = BacaRel(path);
            _relPath = path;
            _relWaktu = fi.LastWriteTimeUtc;
            _relPanjang = fi.Length;
            _rel = hasil;
            return hasil;
        }
        catch
        {
            // A failure here returns an empty list and leaves the cached fields unchanged.
            return Array.Empty<TitikRel>();
        }
    }

    /// <summary>Standar tegangan admin untuk titik ini (mis. "1.8"); kosong kalau tak ada standar.</summary>
    public static string NilaiStandar(string nama)
    {
        // Only the first row with a non-empty Volt counts, matched by case-insensitive name;
        // BacaRel already merges duplicate names.
        var k = (nama ?? "").Trim();
        if (k.Length == 0)
        {
            return "";
        }
        foreach (var t in RelBorneo())
        {
            if (t.Nama.Equals(k, StringComparison.OrdinalIgnoreCase) && t.Volt.Length > 0)
            {
                return t.Volt;
            }
        }
        return "";
    }

    /// <summary>
    /// Splits each line on '|' and skips lines with fewer than two fields or an empty name. A
    /// repeated name keeps its first position and is replaced only when the earlier row lacks Volt
    /// and the later row has one. For example, "VCC|C12|" then "vcc|C15|1.8" leaves one row: Nama
    /// "vcc", Kapasitor "C15", Volt "1.8". Fields after the third are ignored.
    /// </summary>
    private static IReadOnlyList<TitikRel> BacaRel(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return Array.Empty<TitikRel>();
            }
            var hasil = new List<TitikRel>();
            var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var baris in File.ReadAllLines(path))
            {
                var b = (baris ?? "").Split('|');
                if (b.Length >= 2)
                {
                    var nama = b[0].Trim();
                    if (nama.Length == 0)
                    {
                        continue;
                    }
                    var volt = b.Length > 2 ? b[2].Trim() : "";
                    if (idx.TryGetValue(nama, out var posIndeks))
                    {
                        if (hasil[posIndeks].Volt.Length == 0 && volt.Length > 0)
                        {
                            hasil[posIndeks] = new TitikRel { Nama = nama, Kapasitor = b[1].Trim(), Volt = volt };
                        }
                        continue;
                    }
                    idx[nama] = hasil.Count;
                    hasil.Add(new TitikRel { Nama = nama, Kapasitor = b[1].Trim(), Volt = volt });
                }
            }
            return hasil;
        }
        catch { return Array.Empty<TitikRel>(); }
    }

    /// <summary>
    /// Accepts either a key or a label, because it resolves through KomponenDari before building
    /// the dictionary key.
    /// </summary>
    public static IReadOnlyList<string> TitikKomponen(string kunci, bool pasif, string? soc)
    {
        var komponenUkur = KomponenDari(kunci);
        if (komponenUkur == null)
        {
            return Array.Empty<string>();
        }
        KomponenRincian? rincian;
        if (!RincianKomponen.TryGetValue(komponenUkur.Kunci + "|" + NormalizeSoc(soc), out rincian))
        {
            // SOC tidak dikenal → pakai acuan umum komponen.
            RincianKomponen.TryGetValue(komponenUkur.Kunci + "|UMUM", out rincian);
        }
        // The result is empty when neither the SoC-specific entry nor the UMUM entry exists.
        if (rincian == null)
        {
            return Array.Empty<string>();
        }
        return pasif ? rincian.Pasif : rincian.Aktif;
    }

    /// <summary>
    /// Titik pertama dalam urutan katalog mode aktif yang belum diukur. Semua selesai → "".
    /// </summary>
    public static string TitikBerikutnya(string mode, IEnumerable<string> sudahDiukur)
    {
        // Trims each measured name and compares case-insensitively; a null sequence or null
        // entries are treated as empty.
        var terukur = new HashSet<string>(
            (sudahDiukur ?? Array.Empty<string>()).Select(x => (x ?? "").Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Catalog names are compared as stored, without trimming.
        foreach (var t in Titik(mode))
        {
            if (!terukur.Contains(t))
            {
                return t;
            }
        }
        return "";
    }
}
