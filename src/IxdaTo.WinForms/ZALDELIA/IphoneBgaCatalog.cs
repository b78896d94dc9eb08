/*
 * Maps iPhone model names to a BGA column value held as a string. TryResolveBga first accepts only
 * Apple-like brands. It then strips a leading "iphone" from the type and tries an exact key. If
 * that fails, it takes the longest dictionary key the input starts with, so spec suffixes after
 * the model name are ignored.
 */
namespace ZALDELIA;

/// <summary>
/// Estimasi kolom BGA dari nama tipe resmi (bukan dari harga LF).
/// </summary>
public static class IphoneBgaCatalog
{
    /// <summary>Key: segmen setelah kata iPhone, lowercase.</summary>
    public static readonly IReadOnlyDictionary<string, string> BgaByType =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // iPhone 5s, 6, 6+ — standard BGA 60
            ["5s"] = "60", ["6"] = "60", ["6 plus"] = "60",
            // iPhone 6s, 7, 7+ — standard BGA 70
            ["6s"] = "70", ["6s plus"] = "70", ["se"] = "70", ["se gen 1"] = "70", ["se (gen 1)"] = "70", ["se 2016"] = "70",
            ["7"] = "70", ["7 plus"] = "70",
            // iPhone 8, X, 11, 12, 13 — standard BGA 110
            ["8"] = "110", ["8 plus"] = "110", ["x"] = "110", ["10"] = "110", ["xr"] = "110",
            ["xs"] = "110", ["xs max"] = "110",
            ["11"] = "110", ["11 pro"] = "110", ["11 pro max"] = "110",
            ["se gen 2"] = "110", ["se (gen 2)"] = "110", ["se2"] = "110", ["se 2"] = "110", ["se 2020"] = "110",
            ["12"] = "110", ["12 mini"] = "110", ["12 pro"] = "110", ["12 pro max"] = "110",
            ["13"] = "110", ["13 mini"] = "110", ["13 pro"] = "110", ["13 pro max"] = "110",
            // iPhone 14, 15, 16 — standard BGA 315
            ["14"] = "315", ["14 plus"] = "315", ["14 pro"] = "315", ["14 pro max"] = "315",
            ["15"] = "315", ["15 plus"] = "315", ["15 pro"] = "315", ["15 pro max"] = "315",
            ["16"] = "315", ["16 plus"] = "315", ["16 pro"] = "315", ["16 pro max"] = "315",
            ["16e"] = "315",
            ["se gen 3"] = "110", ["se (gen 3)"] = "110", ["se3"] = "110", ["se 3"] = "110", ["se 2022"] = "110",
            ["17"] = "315", ["17 air"] = "315", ["17 pro"] = "315", ["17 pro max"] = "315",
            ["air"] = "315"
        };

    /// <summary>
    /// Cocokkan tipe dari input user (mis. "iPhone 14 pro max") ke kolom BGA katalog.
    /// </summary>
    public static string? TryResolveBga(string? merk, string? type)
    {
        if (string.IsNullOrWhiteSpace(type)) return null;
        if (!IsAppleMerk(merk)) return null;

        // Example: "iPhone 14 Pro Max" loses its first six characters, becomes "14 pro max" after
        // lowercasing, and resolves to "315".
        var key = type.Trim();
        if (key.StartsWith("iphone", StringComparison.OrdinalIgnoreCase))
            key = key[6..].Trim();
        // A type that was only the word "iphone" has nothing left to look up.
        if (key.Length == 0) return null;

        var normalized = key.ToLowerInvariant();
        // Keys are written in lowercase, so the exact lookup and the Ordinal prefix test below
        // both work on the lowercased input.
        if (BgaByType.TryGetValue(normalized, out var bga))
            return bga;

        // fallback: cocokkan prefiks terpanjang (mis. input "14 pro max 256gb" → "14 pro max")
        string? best = null;
        string? bestBga = null;
        // Example: for "6s plus 32gb", the keys "6", "6s" and "6s plus" all match as prefixes, and
        // the longest, "6s plus", wins with "70". Input without spaces such as "14promax" only
        // reaches "14".
        foreach (var kvp in BgaByType)
        {
            if (!normalized.StartsWith(kvp.Key, StringComparison.Ordinal)) continue;
            if (best == null || kvp.Key.Length > best.Length)
            {
                best = kvp.Key;
                bestBga = kvp.Value;
            }
        }
        // Null when no key is a prefix of the input.
        return bestBga;
    }

    public static bool IsAppleMerk(string? merk)
    {
        var m = (merk ?? "").Trim();
        if (m.Length == 0) return false;
        // Accepts any brand text containing "apple" or "iphone", ignoring case, not just exact
        // names.
        return m.Equals("Apple", StringComparison.OrdinalIgnoreCase)
               || m.Equals("iPhone", StringComparison.OrdinalIgnoreCase)
               || m.Contains("apple", StringComparison.OrdinalIgnoreCase)
               || m.Contains("iphone", StringComparison.OrdinalIgnoreCase);
    }
}
