/*
 * Holds the fixed choice lists for printer spec fields, a test for whether a device type counts as
 * a printer, and a builder for a Google search link used to look up a printer's specs.
 */
namespace ZENTATIA_MANAGEMENT;

/// <summary>Field spesifik printer + URL pencarian spesifikasi.</summary>
internal static class PrinterSpecCatalog
{
    /// <summary>
    /// Blank input is never a printer. Otherwise the text qualifies if EqualsJenis accepts it or it
    /// contains "PRINTER" in any case, so "Printer Inkjet" counts.
    /// </summary>
    public static bool IsPrinter(string? jenis)
    {
        var t = (jenis ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return false;
        }
        return JenisPerangkatHardcode.EqualsJenis(t, "PRINTER")
            || t.Contains("PRINTER", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each list is one array built once, and its getter returns that same instance on every call.
    /// </summary>
    public static string[] FungsiOptions { get; } =
    {
        "CETAK",
        "SCAN",
        "COPY",
        "CETAK + SCAN",
        "CETAK + COPY",
        "SCAN + COPY",
        "CETAK + SCAN + COPY",
    };

    public static string[] TeknologiCetakOptions { get; } =
    {
        "Inkjet",
        "Inkjet Tank / Infus",
        "Laser mono",
        "Laser warna",
        "LED",
        "Dot matrix",
        "Thermal",
        "Sublimasi",
    };

    public static string[] ResolusiMaksimumOptions { get; } =
    {
        "600 x 600 dpi",
        "1200 x 600 dpi",
        "1200 x 1200 dpi",
        "2400 x 600 dpi",
        "4800 x 1200 dpi",
        "4800 x 2400 dpi",
        "5760 x 1440 dpi",
    };

    /// <summary>Kecepatan cetak (ISO-style label; sama dengan daftar ppm).</summary>
    public static string[] KecepatanCetakIsoOptions => PpmOptions;

    /// <summary>
    /// KecepatanCetakIsoOptions returns this same array, so both properties always list identical
    /// values.
    /// </summary>
    public static string[] PpmOptions { get; } =
    {
        "4 ppm",
        "5 ppm",
        "6 ppm",
        "7 ppm",
        "8 ppm",
        "10 ppm",
        "12 ppm",
        "15 ppm",
        "18 ppm",
        "20 ppm",
        "25 ppm",
        "30 ppm",
        "33 ppm",
        "38 ppm",
        "40 ppm",
    };

    public static string[] ResolusiScanOptions { get; } =
    {
        "300 dpi",
        "600 dpi",
        "1200 dpi",
        "2400 dpi",
        "4800 dpi",
    };

    public static string[] KonektivitasOptions { get; } =
    {
        "USB",
        "Wi-Fi",
        "Wi-Fi Direct",
        "Ethernet",
        "Bluetooth",
        "USB + Wi-Fi",
        "USB + Ethernet",
        "USB + Wi-Fi + Ethernet",
        "USB + Wi-Fi + Bluetooth",
    };

    public static string[] TipeTintaOptions { get; } =
    {
        "Cartridge",
        "Infus / Tank",
        "Toner",
        "Pita (ribbon)",
        "Thermal (tanpa tinta)",
    };

    /// <summary>
    /// Trims each part, drops empty or null ones and joins the rest with single spaces. Example:
    /// merk " Merk " and type "" give "Merk spesifikasi printer". The fixed suffix means the query
    /// is never empty.
    /// </summary>
    public static string BuildSearchUrl(string merk, string type)
        => GoogleMarketPriceExtract.BuildGoogleSearchUrl(
            string.Join(" ", new[] { merk, type, "spesifikasi printer" }.Select(s => (s ?? string.Empty).Trim()).Where(s => s.Length > 0)));
}
