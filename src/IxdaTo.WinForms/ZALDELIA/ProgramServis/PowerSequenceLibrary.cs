using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALDELIA.ProgramServis;

/// <summary>
/// Library POWER SEQUENCE: profil arus HP dari PSU M3005D (satu berkas JSON per rekaman) di
/// data/MANAJEMEN SERVIS/power_sequence, ringkasan (idle / peak / burst) dan pembanding baseline↔suspect.
/// </summary>
public static class PowerSequenceLibrary
{
    /// <summary>Deviasi (%) di atas ini = ABNORMAL (sama dengan tanda merah di grid).</summary>
    public const double AmbangDeviasiPct = 40;
    /// <summary>Lebar jendela burst (detik): arus rata-rata tertinggi selama jendela ini.</summary>
    const double JendelaBurstDetik = 1.0;

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public sealed class Sample
    {
        public double T { get; set; }
        public double V { get; set; }
        public double I { get; set; }
    }

    public sealed class Summary
    {
        public double IdleAvgA { get; set; }
        public double PeakA { get; set; }
        public double BurstMaxA { get; set; }
    }

    public sealed class Profile
    {
        public string Merk { get; set; } = "";
        public string Type { get; set; } = "";
        public string Ram { get; set; } = "";
        public string Rom { get; set; } = "";
        public string Sim { get; set; } = "";
        public string Wifi { get; set; } = "";
        public string Fase { get; set; } = "";
        public string RecordedAt { get; set; } = "";
        public string Teknisi { get; set; } = "";
        public List<Sample> Samples { get; set; } = new();
        public Summary Stats { get; set; } = new();
    }

    public sealed class CompareResult
    {
        public double IdleDevPct { get; set; }
        public double PeakDevPct { get; set; }
        public double BurstDevPct { get; set; }
        public string Verdict { get; set; } = "";
    }

    public static string RootDir => Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "power_sequence");

    public static IEnumerable<string> ListFiles()
    {
        if (!Directory.Exists(RootDir)) return Array.Empty<string>();
        return Directory.GetFiles(RootDir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static Profile? Load(string path)
    {
        try { return JsonSerializer.Deserialize<Profile>(File.ReadAllText(path), Json); }
        catch { return null; }
    }

    /// <summary>Simpan profil ke library; nama berkas dari identitas + waktu rekam.</summary>
    public static void Save(Profile p)
    {
        Directory.CreateDirectory(RootDir);
        var stamp = DateTime.TryParse(p.RecordedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.Now;
        var nama = string.Join("_", new[] { p.Merk, p.Type, p.Ram, p.Rom, "SIM-" + p.Sim, "WiFi-" + p.Wifi, p.Fase }
                       .Where(x => !string.IsNullOrWhiteSpace(x)).Select(Aman))
                   + "_" + stamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(RootDir, nama + ".json"), JsonSerializer.Serialize(p, Json));
    }

    static string Aman(string s)
    {
        var t = s.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) t = t.Replace(c, '_');
        return t.Replace(' ', '-');
    }

    /// <summary>
    /// Idle = rata-rata sampel di bawah/sama median (arus dasar tanpa lonjakan);
    /// Peak = arus sesaat tertinggi; Burst = rata-rata tertinggi dalam jendela 1 detik (lonjakan yang bertahan).
    /// </summary>
    public static Summary ComputeSummary(List<Sample> samples)
    {
        var s = new Summary();
        var valid = (samples ?? new List<Sample>()).Where(x => !double.IsNaN(x.I)).OrderBy(x => x.T).ToList();
        if (valid.Count == 0) return s;

        var urut = valid.Select(x => x.I).OrderBy(x => x).ToList();
        double median = urut[(urut.Count - 1) / 2];
        s.IdleAvgA = urut.Where(x => x <= median).Average();
        s.PeakA = urut[urut.Count - 1];

        double burst = 0;
        for (int a = 0, b = 0; a < valid.Count; a++)
        {
            while (b < valid.Count && valid[b].T - valid[a].T < JendelaBurstDetik) b++;
            double rata = 0;
            for (int k = a; k < b; k++) rata += valid[k].I;
            rata /= Math.Max(1, b - a);
            if (rata > burst) burst = rata;
        }
        s.BurstMaxA = burst;
        return s;
    }

    /// <summary>Deviasi suspect terhadap baseline per metrik (%); ABNORMAL bila salah satu melewati ±40%.</summary>
    public static CompareResult Compare(Profile baseline, Profile suspect)
    {
        var b = baseline.Stats;
        var s = suspect.Stats;
        var r = new CompareResult
        {
            IdleDevPct = Deviasi(b.IdleAvgA, s.IdleAvgA),
            PeakDevPct = Deviasi(b.PeakA, s.PeakA),
            BurstDevPct = Deviasi(b.BurstMaxA, s.BurstMaxA),
        };
        var catatan = new List<string>();
        void Cek(string nama, double dev)
        {
            if (Math.Abs(dev) > AmbangDeviasiPct)
                catatan.Add($"{nama} {(dev > 0 ? "lebih tinggi" : "lebih rendah")} {Math.Abs(dev).ToString("0", CultureInfo.InvariantCulture)}%");
        }
        Cek("arus idle", r.IdleDevPct);
        Cek("peak", r.PeakDevPct);
        Cek("burst", r.BurstDevPct);
        r.Verdict = catatan.Count == 0
            ? $"NORMAL — idle/peak/burst dalam ±{AmbangDeviasiPct:0}% baseline {baseline.Merk} {baseline.Type}".TrimEnd()
            : "ABNORMAL — " + string.Join(", ", catatan)
              + (r.IdleDevPct > AmbangDeviasiPct ? ". Idle tinggi: curigai bocor/short parsial di jalur VPH." : "")
              + (r.BurstDevPct < -AmbangDeviasiPct || r.PeakDevPct < -AmbangDeviasiPct ? ". Lonjakan kurang: tahap boot tidak tercapai (CPU/RAM/storage)." : "");
        return r;
    }

    static double Deviasi(double baseline, double ukur)
    {
        if (baseline <= 0) return ukur <= 0 ? 0 : 100;
        return (ukur - baseline) / baseline * 100.0;
    }
}
