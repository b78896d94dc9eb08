/*
 * Maps SoC text, or an Apple device label, to the list of Tool PC detection options. DetectBrand
 * reduces free text to one brand key. DeteksiPcOptionsForDevice checks jenis and merk for Apple
 * first and otherwise passes socType to DeteksiPcOptionsForSoc. FillComboPreserving reloads a
 * ComboBox with such a list and keeps the earlier choice if the new list still contains it.
 */
using System.Text.RegularExpressions;

namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Menentukan opsi Tool PC dari merk SOC (dan jenis/merk perangkat).
/// MediaTek = MTK PORT · Qualcomm = QS 9008 · Spreadtrum = SPD PORT · Exynos = EXYNOS PORT · Apple = DFU/Recovery.
/// </summary>
internal static class SocBrandHelper
{
    /// <summary>
    /// Lowercase internal keys that DetectBrand returns and the switch below compares; they are not
    /// display text.
    /// </summary>
    public const string BrandMediaTek = "mediatek";
    public const string BrandQualcomm = "qualcomm";
    public const string BrandSpreadtrum = "spreadtrum";
    public const string BrandExynos = "exynos";
    public const string BrandApple = "apple";
    public const string BrandUnknown = "unknown";

    /// <summary>
    /// The Opt constants are compile-time values, so this initializer can use them even though they
    /// are declared after it.
    /// </summary>
    public static readonly string[] AdaTidakAdaOptions = { OptAda, OptTidakAda };

    /// <summary>Nilai Tool PC.</summary>
    public const string OptMtkPort = "MTK PORT";
    public const string OptQc9008 = "QS 9008";
    public const string OptSpreadtrumCom = "SPD PORT";
    public const string OptExynos = "EXYNOS PORT";
    public const string OptDfuMode = "DFU MODE";
    public const string OptRecoveryMode = "RECOVERY MODE";
    public const string OptTidakTerdeteksi = "Tidak terdeteksi";
    public const string OptAda = "Ada";
    public const string OptTidakAda = "Tidak ada";

    public static bool IsAppleDevice(string? jenis, string? merk)
    {
        return IsAppleLabel(jenis) || IsAppleLabel(merk);
    }

    /// <summary>
    /// Matching runs on uppercased text. A label that only starts with APPLE and has no space after
    /// it fails every test, unless it also contains IPHONE.
    /// </summary>
    public static bool IsAppleLabel(string? raw)
    {
        var t = (raw ?? string.Empty).Trim().ToUpperInvariant();
        if (t.Length == 0)
        {
            return false;
        }
        return t.Contains("IPHONE")
            || t.Equals("APPLE", StringComparison.Ordinal)
            || t.Contains("APPLE ")
            || t.StartsWith("IOS")
            || t.Contains(" IPAD")
            || t.Equals("IPAD", StringComparison.Ordinal)
            || t.StartsWith("IPAD");
    }

    /// <summary>
    /// The brand tests run in a fixed order and the first hit wins. Text containing both MTK and
    /// QUALCOMM returns BrandMediaTek.
    /// </summary>
    public static string DetectBrand(string? socType)
    {
        var raw = (socType ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return BrandUnknown;
        }

        var t = raw.ToUpperInvariant();
        // The regex needs MT followed by 3 to 5 digits as a whole word, so "MT1234" matches but
        // "MT12" does not.
        if (t.Contains("MEDIATEK") || t.Contains("MTK") || t.Contains("DIMENSITY")
            || t.Contains("HELIO") || Regex.IsMatch(t, @"\bMT\d{3,5}\b"))
        {
            return BrandMediaTek;
        }

        if (t.Contains("QUALCOMM") || t.Contains("SNAPDRAGON") || t.Contains("QDLOADER")
            || Regex.IsMatch(t, @"\bQC\b") || Regex.IsMatch(t, @"\bSDM\d+")
            || Regex.IsMatch(t, @"\bSM\d{3,}"))
        {
            return BrandQualcomm;
        }

        if (t.Contains("SPREADTRUM") || t.Contains("UNISOC") || t.Contains("TIGER")
            || Regex.IsMatch(t, @"\bSC\d{3,}"))
        {
            return BrandSpreadtrum;
        }

        if (t.Contains("EXYNOS") || t.Contains("SAMSUNG EXYNOS"))
        {
            return BrandExynos;
        }

        // The A-number pattern accepts only A10 through A19 as a whole word.
        if (t.Contains("APPLE") || Regex.IsMatch(t, @"\bA1[0-9]\b")
            || t.Contains("BIONIC"))
        {
            return BrandApple;
        }

        return BrandUnknown;
    }

    public static string[] DeteksiPcOptionsForDevice(
        string? jenis,
        string? merk,
        string? socType)
    {
        // The Apple check on jenis and merk comes before the SoC lookup, so an iPhone gets the DFU
        // and Recovery options whatever socType says.
        if (IsAppleDevice(jenis, merk))
        {
            return new[]
            {
                OptDfuMode,
                OptRecoveryMode,
                OptTidakTerdeteksi,
            };
        }

        return DeteksiPcOptionsForSoc(socType);
    }

    public static string[] DeteksiPcOptionsForSoc(string? socType)
    {
        var brand = DetectBrand(socType);
        // A known brand gives its own port option plus "Tidak terdeteksi". An unknown brand gives
        // every option, because nothing narrows the list down.
        var biasa = brand switch
        {
            BrandMediaTek => new[] { OptMtkPort, OptTidakTerdeteksi },
            BrandQualcomm => new[] { OptQc9008, OptTidakTerdeteksi },
            BrandSpreadtrum => new[] { OptSpreadtrumCom, OptTidakTerdeteksi },
            BrandExynos => new[] { OptExynos, OptTidakTerdeteksi },
            BrandApple => new[] { OptDfuMode, OptRecoveryMode, OptTidakTerdeteksi },
            _ => new[] { OptMtkPort, OptQc9008, OptSpreadtrumCom, OptExynos, OptDfuMode, OptRecoveryMode, OptTidakTerdeteksi },
        };

        return biasa;
    }

    public static void FillComboPreserving(
        ComboBox combo,
        IEnumerable<string> options)
    {
        // The earlier choice comes from SelectedItem when that is a string, and from the typed
        // Text otherwise.
        var previous = (combo.SelectedItem as string ?? combo.Text ?? string.Empty).Trim();
        // BeginUpdate keeps the control from redrawing while it is cleared and refilled.
        combo.BeginUpdate();
        try
        {
            combo.Items.Clear();
            foreach (var opt in options)
            {
                combo.Items.Add(opt);
            }

            if (!string.IsNullOrEmpty(previous))
            {
                // FindStringExact ignores case, so a saved "mtk port" selects "MTK PORT".
                var match = combo.FindStringExact(previous);
                if (match >= 0)
                {
                    combo.SelectedIndex = match;
                    // Returning here still runs the finally block, so EndUpdate is always called.
                    return;
                }
            }

            combo.SelectedIndex = -1;
        }
        finally
        {
            combo.EndUpdate();
        }
    }
}
