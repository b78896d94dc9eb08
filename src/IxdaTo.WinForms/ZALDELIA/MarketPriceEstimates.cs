using System.Text.RegularExpressions;

namespace ZALDELIA;

/// <summary>
/// Tampilan dan pencocokan MERK/TYPE untuk estimasi harga pasar dan katalog spek (master, lokal, cache GSMArena).
/// Longgar: abaikan huruf besar/kecil, spasi dan tanda baca, merk yang diulang di TYPE, Apple = iPhone.
/// </summary>
public static class MarketPriceEstimates
{
    /// <summary>Ejaan tampilan merk (kunci huruf kecil).</summary>
    private static readonly IReadOnlyDictionary<string, string> MerkDisplay =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["samsung"] = "Samsung", ["xiaomi"] = "Xiaomi", ["oppo"] = "OPPO", ["vivo"] = "vivo",
            ["realme"] = "realme", ["infinix"] = "Infinix", ["tecno"] = "TECNO", ["itel"] = "itel",
            ["huawei"] = "Huawei", ["nokia"] = "Nokia", ["asus"] = "ASUS", ["lenovo"] = "Lenovo",
            ["acer"] = "Acer", ["hp"] = "HP", ["dell"] = "Dell", ["epson"] = "Epson", ["canon"] = "Canon",
            ["brother"] = "Brother",
        };

    public static bool IsIphoneMerk(string? merk) => IphoneBgaCatalog.IsAppleMerk(merk);

    /// <summary>Merk untuk tampilan ("iphone" → "Apple", "SAMSUNG" → "Samsung"); "" bila kosong.</summary>
    public static string ToDisplayMerk(string merk)
    {
        var m = Collapse(merk);
        if (m.Length == 0) return "";
        if (IsIphoneMerk(m)) return "Apple";
        return MerkDisplay.TryGetValue(m, out var d) ? d : m;
    }

    /// <summary>Type untuk tampilan: tanpa merk yang diulang di depan, "iphone" → "iPhone", "32gb" → "32 GB".</summary>
    public static string ToDisplayType(string type, string? merk)
    {
        var t = Collapse(type);
        if (t.Length == 0) return "";
        if (IsIphoneMerk(merk))
        {
            t = StripWord(t, "Apple");
            if (t.StartsWith("iphone", StringComparison.OrdinalIgnoreCase))
                t = "iPhone" + t.Substring(6);
        }
        else
        {
            t = StripWord(StripWord(t, Collapse(merk)), ToDisplayMerk(merk ?? ""));
        }
        return Regex.Replace(t, @"\b(\d+)\s*(GB|TB)\b", m => m.Groups[1].Value + " " + m.Groups[2].Value.ToUpperInvariant(),
            RegexOptions.IgnoreCase);
    }

    /// <summary>Baris katalog (merkA/typeA) sama dengan pilihan user (merkB/typeB)?</summary>
    public static bool MerkTypeLooseEquals(string? merkA, string? typeA, string? merkB, string? typeB)
    {
        var mA = Key(ToDisplayMerk(merkA ?? ""));
        if (mA.Length == 0 || mA != Key(ToDisplayMerk(merkB ?? ""))) return false;
        var tA = TypeKey(typeA, merkA);
        return tA.Length > 0 && tA == TypeKey(typeB, merkB);
    }

    private static string TypeKey(string? type, string? merk)
    {
        var k = Key(ToDisplayType(type ?? "", merk));
        return IsIphoneMerk(merk) && k.StartsWith("iphone", StringComparison.Ordinal) ? k.Substring(6) : k;
    }

    private static string Key(string s) => new((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static string Collapse(string? s) => Regex.Replace(s ?? "", @"\s+", " ").Trim();

    private static string StripWord(string text, string word) =>
        word.Length > 0 && text.Length > word.Length && text.StartsWith(word + " ", StringComparison.OrdinalIgnoreCase)
            ? text.Substring(word.Length + 1).Trim()
            : text;
}
