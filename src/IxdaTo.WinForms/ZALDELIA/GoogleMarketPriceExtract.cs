/*
 * Pulls rupiah price ranges for new and used units out of the plain text of a Google results page,
 * and builds the query and URL used to reach that page. ParseFromPageText collapses whitespace and
 * cuts a focus block that starts at an AI Overview heading, or else takes the first 8000
 * characters. It prefers labelled ranges such as "kondisi baru … X hingga Y", and falls back to
 * sorting each amount by its nearest new or used keyword for any side still empty. Unlabelled
 * amounts are split or assigned, each list becomes a trimmed min/max, the used range is capped
 * against the new one, and the brand/type label is prefixed to SourceHint.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZALDELIA;

/// <summary>
/// Mengambil rentang harga baru/bekas dari teks halaman hasil Google (setelah search MERK+TYPE+lokasi).
/// Prioritas teks: AI Overview → hasil pencarian utama. Bukan scrape JSON internal Google.
/// </summary>
public static class GoogleMarketPriceExtract
{
    /// <summary>
    /// Holds the raw ranges, where 0 means that bound was not found; ToHargaRange turns them into a
    /// HargaPasarKisaran.Result.
    /// </summary>
    public sealed class Result
    {
        public double BaruMin { get; set; }
        public double BaruMax { get; set; }
        public double BekasMin { get; set; }
        public double BekasMax { get; set; }
        /// <summary>
        /// Counts amounts between 400,000 and 80,000,000 found by the contextual scan; it is set to
        /// 4 when labelled ranges supplied both sides.
        /// </summary>
        public int HitCount { get; set; }
        public string SourceHint { get; set; } = "";

        public bool HasAny =>
            BaruMin > 0 || BaruMax > 0 || BekasMin > 0 || BekasMax > 0;

        public HargaPasarKisaran.Result ToHargaRange()
        {
            // A missing bound is copied from the other one, so BaruMin 0 with BaruMax 9,000,000
            // becomes a single-point range of 9,000,000.
            var bMin = BaruMin > 0 ? BaruMin : BaruMax;
            var bMax = BaruMax > 0 ? BaruMax : BaruMin;
            var kMin = BekasMin > 0 ? BekasMin : BekasMax;
            var kMax = BekasMax > 0 ? BekasMax : BekasMin;
            // Swaps the bounds if they are inverted, but only when the upper bound is nonzero.
            if (bMax > 0 && bMin > bMax) (bMin, bMax) = (bMax, bMin);
            if (kMax > 0 && kMin > kMax) (kMin, kMax) = (kMax, kMin);

            return new HargaPasarKisaran.Result
            {
                BaruMin = bMin,
                BaruMax = bMax > 0 ? bMax : bMin,
                BekasMin = kMin,
                BekasMax = kMax > 0 ? kMax : kMin,
                SpekRendah = "",
                SpekTinggi = "",
                Source = "google-live-overview",
                Hint = "Diambil dari teks Google (AI Overview / hasil pencarian) untuk MERK+TYPE+lokasi. Bukan API resmi — sesuaikan manual jika beda dengan toko lokal." +
                       (string.IsNullOrWhiteSpace(SourceHint) ? "" : " " + SourceHint)
            };
        }
    }

    /// <summary>
    /// Group 1 is either digits grouped in threes by dots or spaces (for example "8.371.000" or "8
    /// 371 000") or a bare run of 6 to 9 digits; the "Rp" prefix is optional and is part of the
    /// match, so the match index points at "Rp" when it is present.
    /// </summary>
    private static readonly Regex RpRx = new(
        @"(?:Rp\.?\s*)?(\d{1,3}(?:[.\s]\d{3}){1,3}|\d{6,9})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The keywords are word-bounded and case-insensitive, so "new", "official" and "resmi" also
    /// count as signs of a new-unit price.
    /// </summary>
    private static readonly Regex BaruRx = new(
        @"\b(baru|official|resmi|harga\s*baru|unit\s*baru|bnib|new|kondisi\s*baru)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BekasRx = new(
        @"\b(bekas|bekasnya|second|seken|used|preloved|fullset\s*mulus|harga\s*bekas|unit\s*bekas|kondisi\s*bekas)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // "Kondisi baru (LN 128GB): Rp8.371.000 hingga Rp8.859.000 … Kondisi bekas ... Rp6.490.000 hingga Rp6.990.000"
    private static readonly Regex ExplicitBaruRangeRx = new(
        @"(?:harga\s*baru|kondisi\s*baru(?:\s*\([^)]*\))?|unit\s*baru|bnib|resmi).{0,80}?(?:Rp\.?\s*)?(\d{1,3}(?:[.\s]\d{3}){1,3}|\d{6,9}).{0,40}?(?:hingga|sampai|s\.?d\.?|–|-|—|to).{0,20}?(?:Rp\.?\s*)?(\d{1,3}(?:[.\s]\d{3}){1,3}|\d{6,9})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// After the label, the lazy gaps allow at most 80 characters before the first amount, 40
    /// before the separator and 20 before the second amount; hyphens and dashes count as range
    /// separators.
    /// </summary>
    private static readonly Regex ExplicitBekasRangeRx = new(
        @"(?:harga\s*bekas(?:nya)?|kondisi\s*bekas(?:\s*/\s*second)?|unit\s*bekas|second(?:hand)?|seken|preloved).{0,80}?(?:Rp\.?\s*)?(\d{1,3}(?:[.\s]\d{3}){1,3}|\d{6,9}).{0,40}?(?:hingga|sampai|s\.?d\.?|–|-|—|to).{0,20}?(?:Rp\.?\s*)?(\d{1,3}(?:[.\s]\d{3}){1,3}|\d{6,9})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Parse gabungan teks fokus (AI Overview + hasil tengah).</summary>
    public static Result ParseFromPageText(string pageText, string? merk = null, string? type = null)
    {
        // Whitespace is collapsed first so that the character limits in the regexes and the
        // context windows measure text rather than line breaks.
        var clean = NormalizeWs(pageText ?? "");
        var r = new Result();
        // Text shorter than 20 characters returns an empty Result with no hint and no label.
        if (clean.Length < 20) return r;

        var (focus, fromAiOverview) = ExtractFocusBlock(clean);
        r.SourceHint = fromAiOverview ? "(sumber teks: AI Overview / ringkasan Google)" : "(sumber teks: halaman hasil Google)";

        // Pola eksplisit AI Overview: selalu menang atas heuristik keyword per angka
        var explicitBaru = TryExtractExplicitRanges(focus, ExplicitBaruRangeRx);
        // For each side, the labelled ranges combine to the lowest low and the highest high found
        // in the focus block.
        var explicitBekas = TryExtractExplicitRanges(focus, ExplicitBekasRangeRx);
        if (explicitBaru != null || explicitBekas != null)
        {
            if (explicitBaru != null)
            {
                r.BaruMin = explicitBaru.Value.min;
                r.BaruMax = explicitBaru.Value.max;
            }
            if (explicitBekas != null)
            {
                r.BekasMin = explicitBekas.Value.min;
                r.BekasMax = explicitBekas.Value.max;
            }
            // A side that has no labelled range is filled from the keyword scan, while a side that
            // has one keeps it.
            if (r.BaruMin <= 0 || r.BekasMin <= 0)
            {
                // The scan runs over the whole focus block, so amounts that already belong to a
                // labelled range are counted again in the hit count.
                ScanContextualAmounts(focus, out var ob, out var ok, out var ou, out var hc);
                r.HitCount = Math.Max(r.HitCount, hc);
                if (r.BaruMin <= 0)
                {
                    FillRange(ob, out var a, out var az);
                    r.BaruMin = a; r.BaruMax = az;
                }
                if (r.BekasMin <= 0)
                {
                    // Used prices come from the amounts tagged as used, or, when none are tagged,
                    // from all unlabelled amounts.
                    FillRange(ok.Count > 0 ? ok : ou, out var a, out var az);
                    r.BekasMin = a; r.BekasMax = az;
                }
            }
            else
                r.HitCount = 4;

            SanitizeBekasAgainstBaru(r);
            AttachLabel(r, merk, type);
            return r;
        }

        // This heuristic path runs only when neither side has a labelled range.
        ScanContextualAmounts(focus, out var baList, out var boList, out var unList, out var hits);
        r.HitCount = hits;

        // When both lists are empty, the unlabelled amounts are split by size; when only the new
        // list is empty, they all count as new; when only the used list is empty, they count as
        // used only if they fall below the new prices.
        if (baList.Count == 0 && boList.Count == 0 && unList.Count > 0)
            AssignUnknownSplit(unList, baList, boList);
        else if (baList.Count == 0 && unList.Count > 0)
            baList.AddRange(unList);
        else if (boList.Count == 0 && unList.Count > 0)
        {
            if (baList.Count > 0) AssignUnknownAsBekasBelowBaru(unList, baList, boList);
            else boList.AddRange(unList);
        }

        FillRange(baList, out var bMin, out var bMax);
        FillRange(boList, out var kMin, out var kMax);

        r.BaruMin = bMin;
        r.BaruMax = bMax;
        r.BekasMin = kMin;
        r.BekasMax = kMax;
        SanitizeBekasAgainstBaru(r);
        AttachLabel(r, merk, type);
        return r;
    }

    /// <summary>
    /// For example, merk "Samsung" and type "A54" give "Samsung A54 · (sumber teks: …)". The label
    /// runs after the sanitizing step, so it comes before any notes that step appended.
    /// </summary>
    private static void AttachLabel(Result result, string? merk, string? type)
    {
        if (string.IsNullOrWhiteSpace(merk) && string.IsNullOrWhiteSpace(type)) return;
        var label = string.Join(" ", new[] { merk, type }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (label.Length > 0)
            result.SourceHint = label.Trim() + " · " + result.SourceHint;
    }

    /// <summary>
    /// Tries an administrative prefix in the address first, then a comma-separated address part,
    /// then a known city name in the store name, and returns "Indonesia" if none of these match.
    /// </summary>
    public static string GuessLocationHint(string? storeAddress, string? storeName = null)
    {
        var addr = NormalizeWs(storeAddress ?? "");
        if (addr.Length > 0)
        {
            // The capture allows only letters, spaces, dots and apostrophes, so it stops at a
            // comma or a digit; "Jl. Merdeka 5, Kota Bandung, Jawa Barat" gives "Bandung".
            var mKota = Regex.Match(addr, @"(?:Kota|Kab\.?|Kabupaten|Kec\.?|Kecamatan)\s+([A-Za-z .']{3,40})", RegexOptions.IgnoreCase);
            if (mKota.Success) return CleanLoc(mKota.Groups[1].Value);

            var parts = addr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length >= 2)
            {
                // With three or more parts the second-to-last part is taken, and with two parts
                // the last one; "Jl. A No 1, Sleman, DIY 55281" gives "Sleman".
                var cand = parts.Length >= 3 ? parts[^2] : parts[^1];
                cand = Regex.Replace(cand, @"\b\d{5}\b", "").Trim();
                cand = CleanLoc(cand);
                // A candidate is rejected when it contains a street marker such as Jl, No, RT or
                // Gang.
                if (cand.Length >= 3 && !LooksLikeStreet(cand))
                    return cand;
            }
        }

        var sn = NormalizeWs(storeName ?? "");
        if (sn.Length >= 3)
        {
            var mCity = Regex.Match(sn, @"\b(Jakarta|Surabaya|Bandung|Medan|Semarang|Makassar|Denpasar|Yogyakarta|Jogja|Malang|Palembang|Balikpapan|Manado|Padang|Bogor|Depok|Tangerang|Bekasi|Solo|Pontianak|Samarinda)\b", RegexOptions.IgnoreCase);
            if (mCity.Success) return mCity.Groups[1].Value;
        }

        return "Indonesia";
    }

    public static string BuildGoogleSearchQuery(string? merk, string? type, string? location)
        => BuildGoogleSearchQuery(merk, type, location, null);

    /// <summary>
    /// Terms are added in a fixed order: brand, type, each spec value with its label, then "harga
    /// baru bekas", then the location. For example, "Samsung A54 8GB RAM harga baru bekas
    /// Indonesia".
    /// </summary>
    public static string BuildGoogleSearchQuery(string? merk, string? type, string? location, DeviceSpecForSearch? spec)
    {
        var parts = new List<string>();
        var m = (merk ?? "").Trim();
        var t = (type ?? "").Trim();
        var loc = (location ?? "").Trim();
        if (m.Length > 0) parts.Add(m);
        if (t.Length > 0) parts.Add(t);
        if (spec != null)
        {
            AddIfHasText(parts, spec.Ram, "RAM");
            AddIfHasText(parts, spec.Rom, "ROM");
            AddIfHasText(parts, spec.Soc, "prosesor");
            AddIfHasText(parts, spec.Storage, "storage");
            AddIfHasText(parts, spec.StorageKapasitas, "kapasitas");
            AddIfHasText(parts, spec.Display, "layar");
            AddIfHasText(parts, spec.JenisLayar);
            AddIfHasText(parts, spec.Resolusi, "resolusi");
            AddIfHasText(parts, spec.Usb, "USB");
            AddIfHasText(parts, spec.Konektivitas, "konektivitas");
            AddIfHasText(parts, spec.BentukDisplay);
        }

        parts.Add("harga");
        parts.Add("baru");
        parts.Add("bekas");
        // An empty location and "Indonesia" both end the query with "Indonesia".
        if (loc.Length > 0 && !loc.Equals("Indonesia", StringComparison.OrdinalIgnoreCase))
            parts.Add(loc);
        else
            parts.Add("Indonesia");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Empty values and the placeholders "-", "Tidak Ada", "N/A" and "Tidak Tahu" are left out, so
    /// unknown specs do not become search words.
    /// </summary>
    private static void AddIfHasText(List<string> parts, string? value, string? label = null)
    {
        var v = (value ?? "").Trim();
        if (v.Length == 0) return;
        if (v.Equals("-", StringComparison.Ordinal) || v.Equals("Tidak Ada", StringComparison.OrdinalIgnoreCase)
            || v.Equals("N/A", StringComparison.OrdinalIgnoreCase) || v.Equals("Tidak Tahu", StringComparison.OrdinalIgnoreCase))
            return;
        parts.Add(label != null ? v + " " + label : v);
    }

    public static string BuildGoogleSearchUrl(string query)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) q = "harga HP baru bekas Indonesia";
        // The hl and gl parameters ask for the Indonesian interface and region, and the query is
        // escaped with Uri.EscapeDataString.
        return "https://www.google.com/search?hl=id&gl=id&pws=0&q=" + Uri.EscapeDataString(q);
    }

    /// <summary>
    /// All fields are public strings that default to empty, and BuildGoogleSearchQuery skips any
    /// that are empty.
    /// </summary>
    public sealed class DeviceSpecForSearch
    {
        public string Ram = "";
        public string Rom = "";
        public string Soc = "";
        public string Storage = "";
        public string StorageKapasitas = "";
        public string Display = "";
        public string JenisLayar = "";
        public string Resolusi = "";
        public string Usb = "";
        public string Konektivitas = "";
        public string BentukDisplay = "";
        public string Imei = "";
    }

    // ---------------- private ----------------

    private static (string FocusBlock, bool AiOverview) ExtractFocusBlock(string text)
    {
        // The English heading is searched for first, and the Indonesian heading only if the
        // English one is absent.
        var idxAi = text.IndexOf("AI Overview", StringComparison.OrdinalIgnoreCase);
        if (idxAi < 0)
            idxAi = text.IndexOf("Ringkasan AI", StringComparison.OrdinalIgnoreCase);
        if (idxAi >= 0)
        {
            // The block is at most 3500 characters long, measured from the heading.
            var tail = text.Substring(idxAi, Math.Min(3500, text.Length - idxAi));
            var stops = new[]
            {
                "People also ask", "Orang juga bertanya", "Related searches", "Penelusuran terkait",
                "Shopping results", "Hasil belanja", "Web results", "Hasil web", "Videos", "Video"
            };
            var end = tail.Length;
            foreach (var st in stops)
            {
                // The search for stop phrases starts at offset 80, and a hit only counts past
                // offset 120, so the heading area is never cut; the earliest valid stop sets the
                // end.
                var si = tail.IndexOf(st, Math.Min(80, tail.Length), StringComparison.OrdinalIgnoreCase);
                if (si > 120 && si < end) end = si;
            }
            return (tail[..end], true);
        }
        // With no AI heading, only the first 8000 characters are used.
        if (text.Length > 8000) return (text[..8000], false);
        return (text, false);
    }

    private static (double min, double max)? TryExtractExplicitRanges(string text, Regex rx)
    {
        double? min = null, max = null;
        foreach (Match m in rx.Matches(text))
        {
            if (!TryParseRp(m.Groups[1].Value, out var v1)) continue;
            if (!TryParseRp(m.Groups[2].Value, out var v2)) continue;
            // Pairs with either amount outside 400,000 to 80,000,000 are skipped.
            if (v1 < 400_000 || v2 < 400_000 || v1 > 80_000_000 || v2 > 80_000_000) continue;
            if (v1 > v2) (v1, v2) = (v2, v1);
            // Pairs whose high is more than four times the low are dropped; for example, 500,000
            // and 3,000,000 is dropped because 3,000,000 exceeds 2,000,000.
            if (v2 > v1 * 4) continue;
            if (min == null || v1 < min) min = v1;
            if (max == null || v2 > max) max = v2;
        }
        // Returns null unless at least one pair survives the filters.
        return min != null && max != null ? (min.Value, max.Value) : null;
    }

    private static void ScanContextualAmounts(
        string text,
        out List<double> baru,
        out List<double> bekas,
        out List<double> unknown,
        out int hitCount)
    {
        baru = new List<double>();
        bekas = new List<double>();
        unknown = new List<double>();
        hitCount = 0;

        foreach (Match m in RpRx.Matches(text))
        {
            if (!TryParseRp(m.Groups[1].Value, out var amt)) continue;
            if (amt < 400_000 || amt > 80_000_000) continue;
            hitCount++;
            // The window reaches 120 characters before the amount and 160 past its length, clamped
            // to the text, and the amount's offset inside the window is at most 120.
            var start = Math.Max(0, m.Index - 120);
            var len = Math.Min(text.Length - start, m.Length + 160);
            var ctx = text.Substring(start, len);
            var kind = ClassifyByNearestKeyword(ctx, m.Index - start);
            if (kind == PriceKind.Baru) baru.Add(amt);
            else if (kind == PriceKind.Bekas) bekas.Add(amt);
            else unknown.Add(amt);
        }
    }

    private enum PriceKind { Unknown, Baru, Bekas }

    /// <summary>
    /// The distance is measured from the start of the keyword match to the start of the amount. In
    /// "harga baru Rp9.000.000, bekas Rp7.000.000", the first amount is 11 from the new keyword and
    /// 13 from the used one, so it stays Unknown; the second is 6 from the used keyword and 30 from
    /// the new one, so it is Bekas.
    /// </summary>
    private static PriceKind ClassifyByNearestKeyword(string ctx, int amountOffsetInCtx)
    {
        int dBaru = int.MaxValue, dBekas = int.MaxValue;
        foreach (Match kb in BaruRx.Matches(ctx))
            dBaru = Math.Min(dBaru, Math.Abs(kb.Index - amountOffsetInCtx));
        foreach (Match kb in BekasRx.Matches(ctx))
            dBekas = Math.Min(dBekas, Math.Abs(kb.Index - amountOffsetInCtx));
        if (dBaru == int.MaxValue && dBekas == int.MaxValue) return PriceKind.Unknown;
        if (dBaru == int.MaxValue) return PriceKind.Bekas;
        if (dBekas == int.MaxValue) return PriceKind.Baru;
        // If the two keywords are within 8 characters of equal distance, the amount is treated as
        // ambiguous.
        if (Math.Abs(dBaru - dBekas) <= 8) return PriceKind.Unknown;
        return dBekas < dBaru ? PriceKind.Bekas : PriceKind.Baru;
    }

    private static void AssignUnknownSplit(List<double> unknown, List<double> baru, List<double> bekas)
    {
        // A single amount becomes the new price, and the used price is set to 85% of it rounded to
        // the nearest thousand, so 8,000,000 gives 6,800,000. Otherwise the lower half of the
        // sorted amounts counts as used, and with an odd count the extra amount goes to new.
        var sorted = unknown.OrderBy(x => x).ToList();
        if (sorted.Count == 1)
        {
            baru.Add(sorted[0]);
            bekas.Add(Math.Round(sorted[0] * 0.85 / 1000) * 1000);
            return;
        }
        var mid = sorted.Count / 2;
        for (var i = 0; i < sorted.Count; i++)
        {
            if (i < mid) bekas.Add(sorted[i]);
            else baru.Add(sorted[i]);
        }
    }

    /// <summary>
    /// Only unlabelled amounts below 98% of the lowest new price become used; with a new low of
    /// 9,000,000 the threshold is 8,820,000, and any amount above it is discarded.
    /// </summary>
    private static void AssignUnknownAsBekasBelowBaru(List<double> unknown, List<double> baru, List<double> bekas)
    {
        var baruMin = baru.Where(x => x > 0).DefaultIfEmpty(0).Min();
        if (baruMin <= 0)
        {
            foreach (var u in unknown) bekas.Add(u);
            return;
        }
        foreach (var u in unknown)
        {
            if (u < baruMin * 0.98) bekas.Add(u);
        }
    }

    /// <summary>Bekas tidak boleh (hampir) sama atau lebih tinggi dari unit baru.</summary>
    private static void SanitizeBekasAgainstBaru(Result result)
    {
        // This only adds a warning to the hint when the used maximum is more than 115% of the new
        // maximum; the values are left unchanged.
        if (result.BaruMax > 0 && result.BekasMax > result.BaruMax * 1.15)
            result.SourceHint += " Perhatian: bekas tampak lebih tinggi dari baru — cek ulang.";

        // When the used maximum reaches 98% of the new maximum, it is capped at 92% of the new
        // minimum. For new 8M–9M and used up to 8.9M, the cap is 7,360,000; if the used minimum
        // then exceeds it, the minimum is set to 70% of the cap, 5,152,000.
        if (result.BaruMax > 0 && result.BekasMax > 0 && result.BekasMax >= result.BaruMax * 0.98)
        {
            var cap = Math.Round((result.BaruMin > 0 ? Math.Min(result.BekasMax, result.BaruMin * 0.92) : result.BaruMax * 0.75));
            cap = Math.Round(cap / 1000.0) * 1000.0;
            // A cap below 400,000, or one not below the new maximum, leaves the values unchanged.
            if (cap >= 400_000 && cap < result.BaruMax)
            {
                result.BekasMax = cap;
                if (result.BekasMin > result.BekasMax)
                    result.BekasMin = Math.Round(result.BekasMax * 0.70 / 1000.0) * 1000.0;
                result.SourceHint += " Bekas atas disesuaikan agar tidak menyamai harga baru.";
            }
        }
    }

    /// <summary>
    /// Only positive values are kept. From six values upward, 10% (at least one) is trimmed from
    /// each end, so 12 values keep 10. A single value becomes a ±5% range rounded to the nearest
    /// thousand, so 7,000,000 gives 6,650,000 to 7,350,000.
    /// </summary>
    private static void FillRange(List<double> amounts, out double min, out double max)
    {
        min = 0;
        max = 0;
        if (amounts == null || amounts.Count == 0) return;
        var sorted = amounts.Where(x => x > 0).OrderBy(x => x).ToList();
        if (sorted.Count == 0) return;

        if (sorted.Count >= 6)
        {
            var trim = Math.Max(1, sorted.Count / 10);
            sorted = sorted.Skip(trim).Take(sorted.Count - trim * 2).ToList();
        }

        min = sorted[0];
        max = sorted[^1];
        // Several identical values keep a single-point range instead of being widened.
        if (min == max && sorted.Count == 1)
        {
            max = Math.Round(min * 1.05 / 1000) * 1000;
            min = Math.Round(min * 0.95 / 1000) * 1000;
        }
    }

    /// <summary>
    /// Spaces are removed first, so "8 371 000" fails the dotted pattern and falls to the
    /// digits-only strip, giving 8,371,000. Returns false for zero or for a digit run too long for
    /// a long.
    /// </summary>
    private static bool TryParseRp(string raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var t = raw.Trim().Replace(" ", "", StringComparison.Ordinal);
        if (Regex.IsMatch(t, @"^\d{1,3}(\.\d{3})+$"))
            t = t.Replace(".", "", StringComparison.Ordinal);
        else if (Regex.IsMatch(t, @"^\d{1,3}(,\d{3})+$"))
            t = t.Replace(",", "", StringComparison.Ordinal);
        else
            t = Regex.Replace(t, @"[^\d]", "");

        if (!long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) return false;
        value = n;
        return n > 0;
    }

    private static string NormalizeWs(string s)
        => Regex.Replace(s ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// Removes a leading administrative prefix such as Kota, Kab or Provinsi, then trims spaces,
    /// dots, hyphens and commas from both ends.
    /// </summary>
    private static string CleanLoc(string s)
    {
        s = NormalizeWs(s);
        s = Regex.Replace(s, @"^(Kota|Kab\.?|Kabupaten|Provinsi|Prov\.?)\s+", "", RegexOptions.IgnoreCase);
        return s.Trim(' ', '.', '-', ',');
    }

    private static bool LooksLikeStreet(string s)
        => Regex.IsMatch(s, @"\b(Jl\.?|Jalan|No\.?|RT|RW|Gang)\b", RegexOptions.IgnoreCase);
}
