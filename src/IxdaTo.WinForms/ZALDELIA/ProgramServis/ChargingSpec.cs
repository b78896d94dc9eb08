using System.Globalization;
using System.Text.Json;

namespace ZALDELIA.ProgramServis;

/// <summary>
/// Spesifikasi pengisian daya satu tipe HP: SoC, kapasitas baterai, daya charger standar dan fast charge.
/// <see cref="Found"/> false + <see cref="Description"/> = tidak ditemukan / alasan gagal.
/// </summary>
public sealed class ChargingSpec
{
    public bool Found { get; set; }
    public string Merk { get; set; } = "";
    public string Type { get; set; } = "";
    public string SocType { get; set; } = "";
    public string ChargingTech { get; set; } = "";
    public string Description { get; set; } = "";
    public double BatteryCapacityMah { get; set; }
    public double StandardWatt { get; set; }
    public double StandardVoltage { get; set; }
    public double StandardCurrentA { get; set; }
    public double FastChargeWatt { get; set; }
    public double FastChargeVoltage { get; set; }
    public double FastChargeCurrentA { get; set; }
    public double EstimatedChargeTimeStdH { get; set; }
    public double EstimatedChargeTimeFastH { get; set; }

    /// <summary>Arus yang wajar ditarik HP pada tegangan bus terukur:
    /// min(daya spek / V bus, batas arus rel charger di V itu).</summary>
    public double ExpectedCurrentAt(double busV)
    {
        if (busV <= 0) return 0;
        double specW = FastChargeWatt > 0 ? FastChargeWatt : StandardWatt;
        if (specW <= 0) return 0;
        return Math.Min(specW / busV, MaxCurrentAtBusVoltage(busV));
    }

    /// <summary>Batas arus rel charger pada tegangan bus (QC 2.0/3.0: 5V 3A, 9V 2A, 12V 1.5A;
    /// di atas itu rel USB-PD 15/20V 3A).</summary>
    public static double MaxCurrentAtBusVoltage(double busV)
    {
        if (busV <= 6.5) return 3.0;
        if (busV <= 10.5) return 2.0;
        if (busV <= 13.5) return 1.5;
        return 3.0;
    }
}

/// <summary>
/// Ambil spek pengisian daya + SoC dari AI (GLM / Gemini lewat <see cref="UsbAiAnalyzer"/>):
/// AI diminta menjawab satu objek JSON, jawabannya dibaca di sini. Tidak pernah mengembalikan null.
/// </summary>
public static class ChargingSpecFetcher
{
    /// <summary>Tegangan nominal sel Li-ion untuk menghitung Wh baterai.</summary>
    const double NominalCellV = 3.85;
    /// <summary>Efisiensi pengisian rata-rata (rugi konversi + fase CV).</summary>
    const double ChargeEfficiency = 0.8;

    public static async Task<ChargingSpec> FetchAsync(string merk, string type)
    {
        merk = (merk ?? "").Trim();
        type = (type ?? "").Trim();
        var spec = new ChargingSpec { Merk = merk, Type = type };
        if (!UsbAiAnalyzer.HasKeys())
        {
            spec.Description = "Belum ada API key AI (GLM / Gemini) — isi lewat tombol ⚙ di panel ANALISA AI.";
            return spec;
        }

        var prompt = "SPEK CHARGING: " + merk + " " + type + "\n" +
                     "Berikan spesifikasi pengisian daya HP di atas. Balas HANYA satu objek JSON tanpa teks lain:\n" +
                     "{\"found\": true/false, \"soc\": \"chipset\", \"battery_mah\": angka, \"standard_w\": angka, " +
                     "\"standard_v\": angka, \"fast_w\": angka, \"fast_v\": angka, \"charging_tech\": \"nama teknologi\", " +
                     "\"catatan\": \"ringkas\"}\n" +
                     "Bila tipe tidak dikenal: {\"found\": false}.";
        var jawab = await UsbAiAnalyzer.TanyaAsync(prompt).ConfigureAwait(true);
        if (!jawab.Success)
        {
            spec.Description = "Spek AI gagal (" + jawab.Provider + "): " + jawab.Error;
            return spec;
        }
        return Parse(merk, type, jawab.Analysis, jawab.Provider);
    }

    /// <summary>Baca objek JSON dari jawaban AI (boleh dibungkus ```json atau teks lain).</summary>
    internal static ChargingSpec Parse(string merk, string type, string answer, string provider)
    {
        var spec = new ChargingSpec { Merk = merk, Type = type };
        string text = answer ?? "";
        int a = text.IndexOf('{'), b = text.LastIndexOf('}');
        if (a < 0 || b <= a)
        {
            spec.Description = "Jawaban AI bukan JSON spek: " + Potong(text);
            return spec;
        }
        try
        {
            using var doc = JsonDocument.Parse(text.Substring(a, b - a + 1));
            var root = doc.RootElement;
            bool found = !root.TryGetProperty("found", out var f) || f.ValueKind != JsonValueKind.False;
            spec.SocType = Teks(root, "soc");
            spec.ChargingTech = Teks(root, "charging_tech");
            spec.BatteryCapacityMah = Angka(root, "battery_mah");
            spec.StandardWatt = Angka(root, "standard_w");
            spec.StandardVoltage = Angka(root, "standard_v");
            spec.FastChargeWatt = Angka(root, "fast_w");
            spec.FastChargeVoltage = Angka(root, "fast_v");
            var catatan = Teks(root, "catatan");

            if (!found || (spec.StandardWatt <= 0 && spec.FastChargeWatt <= 0))
            {
                spec.Description = $"{provider}: spek charging {merk} {type} tidak dikenal." +
                                   (catatan.Length > 0 ? " " + catatan : "");
                return spec;
            }

            if (spec.StandardWatt > 0 && spec.StandardVoltage <= 0) spec.StandardVoltage = 5;
            if (spec.FastChargeWatt > 0 && spec.FastChargeVoltage <= 0) spec.FastChargeVoltage = 9;
            if (spec.StandardVoltage > 0) spec.StandardCurrentA = spec.StandardWatt / spec.StandardVoltage;
            if (spec.FastChargeVoltage > 0) spec.FastChargeCurrentA = spec.FastChargeWatt / spec.FastChargeVoltage;
            double batWh = spec.BatteryCapacityMah / 1000.0 * NominalCellV;
            if (batWh > 0 && spec.StandardWatt > 0)
                spec.EstimatedChargeTimeStdH = batWh / (spec.StandardWatt * ChargeEfficiency);
            if (batWh > 0 && spec.FastChargeWatt > 0)
                spec.EstimatedChargeTimeFastH = batWh / (spec.FastChargeWatt * ChargeEfficiency);

            spec.Found = true;
            var inv = CultureInfo.InvariantCulture;
            spec.Description = $"Spek AI ({provider}): baterai {spec.BatteryCapacityMah.ToString("F0", inv)} mAh, " +
                               $"standar {spec.StandardWatt.ToString("F0", inv)}W, fast {spec.FastChargeWatt.ToString("F0", inv)}W" +
                               (spec.ChargingTech.Length > 0 ? " (" + spec.ChargingTech + ")" : "") +
                               (spec.SocType.Length > 0 ? " · SoC: " + spec.SocType : "") +
                               (catatan.Length > 0 ? " · " + catatan : "");
        }
        catch (JsonException ex)
        {
            spec.Description = "JSON spek dari AI tidak terbaca: " + ex.Message;
        }
        return spec;
    }

    static string Teks(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "").Trim() : "";

    /// <summary>Angka JSON, atau teks berangka ("25W", "4500 mAh"); selain itu 0.</summary>
    static double Angka(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el)) return 0;
        if (el.ValueKind == JsonValueKind.Number) return el.GetDouble();
        if (el.ValueKind != JsonValueKind.String) return 0;
        var s = el.GetString() ?? "";
        int i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == ',')) i++;
        return double.TryParse(s.Substring(0, i).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    static string Potong(string s) => s.Length <= 120 ? s : s.Substring(0, 120) + "…";
}
