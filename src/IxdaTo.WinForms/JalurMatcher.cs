using System.Text.RegularExpressions;

namespace IxdaTo.WinForms;

/// <summary>
/// Pencocokan net probe dengan pustaka_jalur. Mendukung THREE-SHIFT:
///  - tilde     : CS1~0_CTL                 (varian p_i1bus)
///  - wildcard  : CAM*PWRDN_PUF ↔ CAM0/CAM1C_PWRDN_PUF
///  - XXX       : PP*_DRV_I2C_XXX_SCL/SDA   → PP_DRV_I2C_BUFF_0_SCL / _SDA
///  - kanal     : CHARGER_SOC_I2C_SDA1      ↔ CHARGER_SOC_I2C_SDA
///  - fuzzy     : VIO12_MDM_ON_MDMr1 (1 karakter beda)
/// </summary>
public static class JalurMatcher
{
    public sealed record Hit(JalurEntry Entry, int Score, string Token);

    private static string Norm(string s) => s.Trim().ToUpperInvariant();

    private static string NoDigit(string s) => Regex.Replace(s, "[0-9]", "");

    /// <summary>Pecah 'Contoh' jadi token-token bermakna (pisah koma, garis miring, titik koma, kurung, spasi).</summary>
    public static IEnumerable<string> Tokens(JalurEntry e) =>
        e.Contoh.Split(new[] { ',', '/', ';', ' ', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Norm)
                .Where(t => t.Length >= 2);

    private static Regex? ToRegex(string pat)
    {
        try
        {
            // Konversi glob sederhana: * → .* , ? → .
            if (pat.IndexOfAny(new[] { '*', '?' }) >= 0 && !pat.Contains(".*"))
                pat = "^" + Regex.Escape(pat).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return new Regex(pat, RegexOptions.IgnoreCase);
        }
        catch { return null; }
    }

    private static int Lev(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                   d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>Skor kecocokan q (net probe) terhadap token tok. 0 = bukan.</summary>
    private static int ScoreToken(string q, string tok, Regex? qRx)
    {
        if (q == tok) return 100;

        // wildcard dari QUERY (contoh query: SIM*)
        if (qRx is not null && (q.Contains('*') || q.Contains('?') || q.Contains('[') || q.Contains('|')))
        {
            if (qRx.IsMatch(tok)) return 90;
        }

        // wildcard/THREE-SHIFT di ENTRI  (CAM*PWRDN_PUF ↔ CAM0/CAM1C_PWRDN_PUF)
        string tg = tok.Replace("_X_", "_*_").Replace("XXX", "*").Replace("_X", "_*").Replace("..", "*");
        if (tg.Contains('*'))
        {
            var rx = ToRegex(tg);
            if (rx != null && rx.IsMatch(q)) return 88;
        }

        // sama setelah digit dihilangkan (THREE-SHIFT: MDMr1 ↔ MDMr, I2C SDA1 ↔ SDA)
        if (NoDigit(q) == NoDigit(tok)) return 85;

        // awalan (CS1~0_ vs CS1~)
        if (q.StartsWith(tok) || tok.StartsWith(q))
            return 70 - Math.Min(20, Math.Abs(q.Length - tok.Length));
        if (NoDigit(q).Length > 0 && NoDigit(tok).Length > 0 && (NoDigit(q).StartsWith(NoDigit(tok)) || NoDigit(tok).StartsWith(NoDigit(q))))
            return 60;

        if (tok.Length >= 3 && q.Contains(tok)) return 55;
        if (q.Length >= 3 && tok.Contains(q)) return 50;

        // fuzzy: satu karakter beda (ON_MDMr1 vs ON_MDMr)
        int d = Lev(q, tok);
        return (int)((1.0 - (double)d / Math.Max(q.Length, tok.Length)) * 45);
    }

    public static List<Hit> Find(IEnumerable<JalurEntry> entries, string query, int max = 8)
    {
        string q = Norm(query);
        if (q.Length == 0) return new List<Hit>();
        var qRx = ToRegex(q);
        var hits = new List<Hit>();

        foreach (var e in entries)
        {
            int best = 0; string btok = "";
            foreach (var tok in Tokens(e))
            {
                int sc = ScoreToken(q, tok, qRx);
                if (sc > best) { best = sc; btok = tok; }
            }
            // cocok pada nama jalur (Jenis) juga
            var jn = Norm(e.Jenis);
            if (best < 50 && q.Length >= 3 && jn.Contains(q)) { best = 50; btok = e.Jenis; }

            hits.Add(new Hit(e, best, btok));
        }
        return hits.OrderByDescending(h => h.Score)
                   .ThenBy(h => h.Entry.Kategori.StartsWith("SM-") ? 0 : 1) // utamakan pustaka ANDROID
                   .Take(max).ToList();
    }
}
