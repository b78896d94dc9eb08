/*
 * Works out a storage BGA ball count as a digit string. Resolve tries the iPhone catalog first,
 * then parses page text, then guesses from the storage type, and the first non-blank result wins.
 * Catalog and text results pass through NormalizeCount; the heuristic returns fixed values.
 * EnrichSnapshot fills a snapshot's StorageBga only when it is empty, and otherwise just
 * normalizes the value already there.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Resolusi BGA / PIN storage: katalog iPhone, teks halaman, lalu heuristik dari tipe storage.
/// </summary>
public static class StorageBgaResolver
{
    /// <summary>
    /// Values accepted by NormalizeCount as they stand, before the range test.
    /// </summary>
    private static readonly string[] KnownCounts = { "60", "70", "110", "153", "162", "186", "221", "254", "315" };

    public static string? Resolve(string? merk, string? type, string? storageType = null, string? pageText = null)
    {
        var bga = IphoneBgaCatalog.TryResolveBga(merk, type);
        if (!string.IsNullOrWhiteSpace(bga))
        {
            return NormalizeCount(bga);
        }

        var fromText = ParseFromText(pageText);
        if (!string.IsNullOrWhiteSpace(fromText))
        {
            return fromText;
        }

        return HeuristicFromStorage(storageType, merk);
    }

    public static string? ParseFromText(string? text)
    {
        // Text shorter than 6 characters is skipped as too short to hold a count.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 6)
        {
            return null;
        }

        // Tags are stripped, entities decoded and whitespace collapsed, so a label and its number
        // split across markup or lines can still match.
        var plain = Regex.Replace(text, "<[^>]+>", " ");
        plain = WebUtility.HtmlDecode(plain);
        plain = Regex.Replace(plain, @"\s+", " ");

        string[] patterns =
        {
            @"\bBGA\s*[-:]?\s*(\d{2,3})\b",
            @"\b(\d{2,3})\s*[-]?\s*(?:ball|balls|pin|pins)\b",
            @"\b(?:eMMC|UFS|NAND|storage|NVMe)\b.{0,48}\bBGA\s*[-:]?\s*(\d{2,3})\b",
            @"\bBGA\s*[-:]?\s*(\d{2,3}).{0,48}\b(?:eMMC|UFS|NAND|storage|NVMe)\b",
            @"\b(\d{2,3})\s*[-]?\s*ball\b.{0,24}\b(?:eMMC|UFS|NAND)\b",
        };

        // Patterns are tried in order, and the first match that normalizes wins. Example: "UFS
        // 3.1, BGA-153" yields "153" from the first pattern.
        foreach (var pattern in patterns)
        {
            foreach (Match m in Regex.Matches(plain, pattern, RegexOptions.IgnoreCase))
            {
                // Every pattern has exactly one capture group, so the last group is always the
                // number.
                var candidate = m.Groups[m.Groups.Count - 1].Value;
                var normalized = NormalizeCount(candidate);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    return normalized;
                }
            }
        }

        return null;
    }

    public static string? NormalizeCount(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Takes the first run of 2 or 3 digits with no word boundary, so "1234" gives "123" and
        // "BGA153" gives "153".
        var digits = Regex.Match(raw.Trim(), @"\d{2,3}");
        if (!digits.Success)
        {
            return null;
        }

        var value = digits.Value;
        if (KnownCounts.Any(k => k == value))
        {
            return value;
        }

        // A value outside the list is kept if it lies between 50 and 400. "40" gives null.
        if (int.TryParse(value, out var n) && n >= 50 && n <= 400)
        {
            return value;
        }

        return null;
    }

    public static string? HeuristicFromStorage(string? storageType, string? merk = null)
    {
        var t = (storageType ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0)
        {
            return null;
        }

        // NVMe maps to a value only for an Apple merk; on any other brand it falls through and
        // returns null.
        if (t.Contains("nvme") && IphoneBgaCatalog.IsAppleMerk(merk))
        {
            return "110";
        }

        if (t.Contains("emmc") || t.Contains("mmc"))
        {
            return "153";
        }

        // UFS 3 or 4 is tested before the general ufs check. "ufs 3.1" gives "254", while "ufs
        // 2.2" or plain "ufs" gives "153".
        if (Regex.IsMatch(t, @"ufs\s*[34]") || t.Contains("ufs4") || t.Contains("ufs3"))
        {
            return "254";
        }

        if (Regex.IsMatch(t, @"ufs\s*2") || t.Contains("ufs2") || t.Contains("ufs"))
        {
            return "153";
        }

        return null;
    }

    public static void EnrichSnapshot(GsmArenaMemoryVariants.PhoneSnapshot? snap, string? pageText = null)
    {
        if (snap == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(snap.StorageBga))
        {
            // An existing value is kept. If it doesn't normalize, it stays as trimmed text.
            snap.StorageBga = NormalizeCount(snap.StorageBga) ?? snap.StorageBga.Trim();
            return;
        }

        // The snapshot is changed in place, and only when a value was found.
        var resolved = Resolve(snap.Merk, snap.Type, snap.StorageType, pageText);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            snap.StorageBga = resolved;
        }
    }
}
