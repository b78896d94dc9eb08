namespace IxdaTo.Core;

/// <summary>
/// Versi firmware — satu kebijakan; semua pintu (serial/WiFi/USB/TCP) membaca
/// hasil dari SATU validator.
/// </summary>
public static class FwVersion
{
    public const string Minimum = "2.1.3"; // min_ok
    public const string Recommended = "2.2.0"; // rekomendasi stabilitas
    public const string DevOverrideTarget = "2.2.4";

    /// <summary>"2.2.0-rc" / "v2.1.3+b7" → [2,2,0] / [2,1,3].</summary>
    public static int[] Parse(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return Array.Empty<int>();
        // Strips a leading v and any "-" or "+" suffix: "v2.1.3+b7" becomes "2.1.3".
        var head = v.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        // Non-numeric parts count as 0, so "2.x" parses as [2,0].
        return head.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
    }

    /// <summary>+1 jika a&gt;b, 0 sama, -1 jika a&lt;b (format titik).</summary>
    public static int Compare(string a, string b)
    {
        var x = Parse(a);
        var y = Parse(b);
        int n = Math.Max(x.Length, y.Length);
        for (int i = 0; i < n; i++)
        {
            // Missing trailing parts count as 0, so "2.2" equals "2.2.0".
            int cmp = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (cmp != 0) return cmp;
        }

        return 0;
    }

    /// <summary>
    /// A blank version never qualifies, even though its empty array would compare equal to an
    /// all-zero minimum.
    /// </summary>
    public static bool AtLeast(string version, string minimum) =>
        Parse(version).Length > 0 && Compare(version, minimum) >= 0;

    public static string? FromStatusLine(string line) => KeyValue(line, "fw");

    /// <summary>Nilai `key=` dari baris k=v (status_line/identity/state_line).</summary>
    public static string? KeyValue(string line, string key)
    {
        if (string.IsNullOrEmpty(line))
            return null;
        // key=value dipisah spasi.
        foreach (var tok in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Key match ignores case and needs the '='; the first matching token wins and its
            // value runs only to the next space.
            if (tok.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return tok[(key.Length + 1)..];
        }

        return null;
    }
}
