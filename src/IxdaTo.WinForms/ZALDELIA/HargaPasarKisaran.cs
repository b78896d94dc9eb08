/*
 * Builds new and used market-price ranges (min/max) from a local master catalog of brand/type
 * records. FilterVariants narrows the catalog by brand/type, device kind and, optionally, RAM/ROM.
 * FromVariants reduces the matches to one record per RAM/ROM spec and reads prices from the lowest
 * and highest spec. FromExactVariant takes the min/max spread over records of a single spec.
 * FromMasterList picks between the two from forceMode and whether both RAM and ROM were given, and
 * can fall back from the SKU price to the model range. Everything is static and shares no state.
 */
using System.Text.RegularExpressions;
using ZALDELIA.Models;

namespace ZALDELIA;

/// <summary>
/// Ringkasan kisaran harga pasar dari snapshot master lokal (bukan scrape live di app klien).
/// </summary>
public static class HargaPasarKisaran
{
    /// <summary>
    /// Price ranges in which zero means "no price"; Mode is "model" or "variant" depending on which
    /// builder produced it.
    /// </summary>
    public sealed class Result
    {
        public double BaruMin { get; init; }
        public double BaruMax { get; init; }
        public double BekasMin { get; init; }
        public double BekasMax { get; init; }
        public string SpekRendah { get; init; } = "";
        public string SpekTinggi { get; init; } = "";
        public int VariantCount { get; init; }
        public string Source { get; init; } = "master";
        /// <summary>model = snapshot satu merk/tipe; variant = per RAM/ROM.</summary>
        public string Mode { get; init; } = "model";
        public string Hint { get; init; } = "";

        /// <summary>
        /// True as soon as any one of the four prices is positive.
        /// </summary>
        public bool HasAny =>
            BaruMin > 0 || BaruMax > 0 || BekasMin > 0 || BekasMax > 0;
    }

    /// <summary>Filter katalog master lokal + jenis komoditas.</summary>
    public static IReadOnlyList<MasterMerkType> FilterVariants(
        IEnumerable<MasterMerkType> source,
        string jenis,
        string merk,
        string type,
        string? ram = null,
        string? rom = null)
    {
        // Null arguments become empty strings so the comparisons below never see null.
        merk = merk?.Trim() ?? "";
        type = type?.Trim() ?? "";
        jenis = jenis?.Trim() ?? "";
        ram = ram?.Trim() ?? "";
        rom = rom?.Trim() ?? "";

        // An empty brand or type gives no matches, not the whole catalog.
        if (merk.Length == 0 || type.Length == 0 || source == null)
            return Array.Empty<MasterMerkType>();

        // A printer request matches only printer records. Any other kind also accepts records with
        // an empty kind, the same kind, or a kind containing "SMARTPHONE" or "HP". For example, a
        // "LAPTOP" request still matches a "SMARTPHONE" record.
        var wantPrinter = PrinterSpecCatalog.IsPrinter(jenis);
        var query = from x in source
                    where MarketPriceEstimates.MerkTypeLooseEquals(x.Merk, x.Type, merk, type)
                          && (wantPrinter
                              ? PrinterSpecCatalog.IsPrinter(x.Jenis)
                              : string.IsNullOrWhiteSpace(jenis)
                                || string.IsNullOrWhiteSpace(x.Jenis)
                                || string.Equals((x.Jenis ?? "").Trim(), jenis, StringComparison.OrdinalIgnoreCase)
                                || (x.Jenis ?? "").Contains("SMARTPHONE", StringComparison.OrdinalIgnoreCase)
                                || (x.Jenis ?? "").Contains("HP", StringComparison.OrdinalIgnoreCase))
                    select x;

        // Each of RAM and ROM filters only when it is non-empty. The match is exact trimmed text
        // ignoring case, without capacity parsing, so "8GB" does not match "8 GB".
        if (ram.Length > 0 && rom.Length > 0)
            query = query.Where(x =>
                string.Equals((x.Ram ?? "").Trim(), ram, StringComparison.OrdinalIgnoreCase)
                && string.Equals((x.Rom ?? "").Trim(), rom, StringComparison.OrdinalIgnoreCase));
        else if (ram.Length > 0)
            query = query.Where(x => string.Equals((x.Ram ?? "").Trim(), ram, StringComparison.OrdinalIgnoreCase));
        else if (rom.Length > 0)
            query = query.Where(x => string.Equals((x.Rom ?? "").Trim(), rom, StringComparison.OrdinalIgnoreCase));

        // Materialises the deferred query so callers enumerate a fixed list.
        return query.ToList();
    }

    /// <summary>Kisaran model: RAM/ROM terendah–tertinggi, harga dari agregat per spek + cross-check katalog.</summary>
    public static Result? FromVariants(IEnumerable<MasterMerkType> matching, string source = "master")
    {
        // Keeps one record per trimmed RAM|ROM pair, compared ignoring case: the one with the
        // larger of new or used price. Records are then sorted by numeric capacity, then by text.
        // For example, two 8GB/128GB rows with new prices 3,000,000 and 3,200,000 keep the
        // 3,200,000 row.
        var list = (matching ?? Array.Empty<MasterMerkType>())
            .Where(x => x != null)
            .GroupBy(x => SpecKey(x.Ram, x.Rom), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => Math.Max(x.NewPrice, x.SecondPrice)).First())
            .OrderBy(x => SpecRank(x.Ram, x.Rom))
            .ThenBy(x => (x.Ram ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => (x.Rom ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (list.Count == 0)
            return null;

        // After the sort, the first record is the smallest spec and the last is the largest. With
        // one record, both are the same row.
        var low = list[0];
        var high = list[^1];

        double baruMin = low.NewPrice;
        double baruMax = high.NewPrice;
        double bekasMin = low.SecondPrice;
        double bekasMax = high.SecondPrice;

        // If an endpoint spec lacks a new price, the positive new prices across all kept specs
        // fill the gap. A missing min takes their minimum and a missing max takes their maximum.
        if (baruMin <= 0 || baruMax <= 0)
        {
            var newPrices = list
                .Select(x => x.NewPrice)
                .Where(p => p > 0)
                .ToList();
            if (newPrices.Count > 0)
            {
                if (baruMin <= 0) baruMin = newPrices.Min();
                if (baruMax <= 0) baruMax = newPrices.Max();
            }
        }

        // Same fill-in for used prices.
        if (bekasMin <= 0 || bekasMax <= 0)
        {
            var usedPrices = list
                .Select(x => x.SecondPrice)
                .Where(p => p > 0)
                .ToList();
            if (usedPrices.Count > 0)
            {
                if (bekasMin <= 0) bekasMin = usedPrices.Min();
                if (bekasMax <= 0) bekasMax = usedPrices.Max();
            }
        }

        // Swaps inverted pairs (a high-end spec can be cheaper) and copies one side into a missing
        // other side.
        OrderPair(ref baruMin, ref baruMax);
        OrderPair(ref bekasMin, ref bekasMax);

        // Returns null when no positive price exists anywhere, so callers never receive an
        // all-zero range.
        if (baruMin <= 0 && baruMax <= 0 && bekasMin <= 0 && bekasMax <= 0)
            return null;

        var rendah = FormatSpek(low.Ram, low.Rom);
        var tinggi = FormatSpek(high.Ram, high.Rom);

        return new Result
        {
            BaruMin = baruMin,
            BaruMax = baruMax > 0 ? baruMax : baruMin,
            BekasMin = bekasMin,
            BekasMax = bekasMax > 0 ? bekasMax : bekasMin,
            SpekRendah = rendah,
            SpekTinggi = tinggi,
            VariantCount = list.Count,
            Source = source,
            Mode = "model",
            Hint = list.Count <= 1
                ? $"Snapshot model ({rendah}) dari katalog — akurasi tergantung data master."
                : $"Snapshot model: spek {rendah} → {tinggi} (abaikan varian tengah). Dari katalog, bukan live Google."
        };
    }

    /// <summary>Harga satu SKU persis — katalog bisa punya banyak varian, bukan 1 harga seri.</summary>
    public static Result? FromExactVariant(IEnumerable<MasterMerkType> matching, string ram, string rom, string source = "master-sku")
    {
        // Does not filter by RAM/ROM itself; it relies on the caller's pre-filtered list. ram and
        // rom only label the result. Rows with neither price positive are dropped.
        var list = (matching ?? Array.Empty<MasterMerkType>())
            .Where(x => x != null && (x.NewPrice > 0 || x.SecondPrice > 0))
            .ToList();
        if (list.Count == 0)
            return null;

        var baruPrices = list.Select(x => x.NewPrice).Where(p => p > 0).ToList();
        var bekasPrices = list.Select(x => x.SecondPrice).Where(p => p > 0).ToList();

        // New and used min/max are taken independently, so they can come from different rows.
        // VariantCount stays 1 because all rows are treated as one SKU.
        double baruMin = 0, baruMax = 0, bekasMin = 0, bekasMax = 0;
        if (baruPrices.Count > 0)
        {
            baruMin = baruPrices.Min();
            baruMax = baruPrices.Max();
        }
        if (bekasPrices.Count > 0)
        {
            bekasMin = bekasPrices.Min();
            bekasMax = bekasPrices.Max();
        }

        if (baruMin <= 0 && baruMax <= 0 && bekasMin <= 0 && bekasMax <= 0)
            return null;

        var spek = FormatSpek(ram, rom);
        var hint = $"Snapshot SKU {spek} (spread katalog untuk RAM/ROM ini). Akurasi tergantung data master — bukan scrape Google live.";
        return new Result
        {
            BaruMin = baruMin,
            BaruMax = baruMax > 0 ? baruMax : baruMin,
            BekasMin = bekasMin,
            BekasMax = bekasMax > 0 ? bekasMax : bekasMin,
            SpekRendah = spek,
            SpekTinggi = spek,
            VariantCount = 1,
            Source = source,
            Mode = "variant",
            Hint = hint
        };
    }

    /// <summary>
    /// Buat <see cref="Result"/> dari katalog master: per SKU bila RAM/ROM lengkap (atau mode "variant"),
    /// selain itu kisaran model.
    /// </summary>
    public static Result? FromMasterList(
        IEnumerable<MasterMerkType> source,
        string jenis,
        string merk,
        string type,
        string? ram = null,
        string? rom = null,
        string sourceLabel = "katalog-master",
        string? forceMode = null)
    {
        ram = (ram ?? "").Trim();
        rom = (rom ?? "").Trim();
        // forceMode is compared lowercased, so "Model" and "MODEL" behave like "model".
        var mode = (forceMode ?? "").Trim().ToLowerInvariant();

        // Forced model mode ignores RAM/ROM entirely.
        if (mode == "model")
        {
            var allVariants = FilterVariants(source, jenis, merk, type, null, null);
            return FromVariants(allVariants, sourceLabel + "-model");
        }

        bool hasSpec = ram.Length > 0 && rom.Length > 0;
        // Without forceMode, the SKU path needs both RAM and ROM. An unrecognised forceMode never
        // takes the SKU path and ends in the model range.
        bool wantVariant = mode == "variant" || (mode.Length == 0 && hasSpec);

        if (wantVariant)
        {
            // Forced variant mode without a full spec gives no result.
            if (!hasSpec)
                return null;

            var filteredSku = FilterVariants(source, jenis, merk, type, ram, rom);
            var sku = FromExactVariant(filteredSku, ram, rom, sourceLabel + "-sku");
            if (sku != null && sku.HasAny)
                return sku;

            // Only forced variant mode stops here. The automatic path falls through to the model
            // range when the SKU has no price.
            if (mode == "variant")
                return null;
        }

        var variants = FilterVariants(source, jenis, merk, type, null, null);
        return FromVariants(variants, sourceLabel + "-model");
    }

    /// <summary>Skor spek untuk urutan RAM/ROM: nilai numerik GB, bukan teks.</summary>
    public static long SpecRank(string? ram, string? rom)
    {
        // RAM is weighted by 1,000,000 so it outranks ROM: 8GB/256GB scores 8,000,256 and
        // 12GB/128GB scores 12,000,128.
        long ramGb = ParseCapacityGb(ram);
        long romGb = ParseCapacityGb(rom);
        return ramGb * 1000000L + romGb;
    }

    public static long ParseCapacityGb(string? raw)
    {
        var t = (raw ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0)
            return 0;

        // Text is uppercased first, so lowercase units match. Only the first number in the text is
        // read, with its optional unit. A missing unit counts as GB, and a decimal comma is
        // accepted ("1,5 TB" becomes 1.5).
        var match = Regex.Match(t, @"(\d+(?:[.,]\d+)?)\s*(TB|GB|MB)?");
        if (!match.Success)
            return 0;

        var numberRaw = match.Groups[1].Value.Replace(',', '.');
        if (!double.TryParse(numberRaw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var num))
            return 0;

        var unit = match.Groups[2].Success ? match.Groups[2].Value : "GB";
        // TB is multiplied by 1024 ("1TB" gives 1024). MB is divided by 1024 with a floor of 1, so
        // "512MB" gives 1 rather than 0.
        return unit switch
        {
            "TB" => (long)Math.Round(num * 1024),
            "MB" => (long)Math.Max(1, Math.Round(num / 1024.0)),
            _ => (long)Math.Round(num)
        };
    }

    /// <summary>
    /// Case is not folded here; the OrdinalIgnoreCase comparer in FromVariants handles it.
    /// </summary>
    private static string SpecKey(string? ram, string? rom)
        => $"{(ram ?? "").Trim()}|{(rom ?? "").Trim()}";

    private static string FormatSpek(string? ram, string? rom)
    {
        var r = (ram ?? "").Trim();
        var o = (rom ?? "").Trim();
        if (r.Length == 0 && o.Length == 0)
            return "(tanpa RAM/ROM)";
        if (r.Length == 0) return o;
        if (o.Length == 0) return r;
        return $"{r} / {o}";
    }

    /// <summary>
    /// A fully positive inverted pair is swapped. Otherwise a missing (≤0) side takes the other
    /// side's value, and a pair with both sides missing stays as it is.
    /// </summary>
    private static void OrderPair(ref double min, ref double max)
    {
        if (min > 0 && max > 0 && min > max)
        {
            (min, max) = (max, min);
            return;
        }
        if (min <= 0 && max > 0) min = max;
        if (max <= 0 && min > 0) max = min;
    }
}
