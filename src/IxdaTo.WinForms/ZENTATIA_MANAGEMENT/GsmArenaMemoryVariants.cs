using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Cache lokal hasil crawl GSMArena / Google spek per merk+type (varian RAM/ROM, warna, spek perangkat).
/// Berkas: data/MANAJEMEN SERVIS/katalog/gsmarena_snapshots.json.
/// </summary>
public static class GsmArenaMemoryVariants
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "katalog");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "gsmarena_snapshots.json");
        }
    }

    public sealed class MemoryPair
    {
        public string Ram { get; set; } = "";
        public string Rom { get; set; } = "";
    }

    /// <summary>
    /// Satu merk+type. Laptop: DisplayShape = grafis, DisplayPanel = ukuran layar.
    /// Printer: Chipset = fungsi, UsbType = tipe tinta, DisplayShape = teknologi cetak.
    /// </summary>
    public sealed class PhoneSnapshot
    {
        public string Merk { get; set; } = "";
        public string Type { get; set; } = "";
        public List<MemoryPair> Pairs { get; set; } = new();
        public List<string> Colors { get; set; } = new();
        public string? Chipset { get; set; }
        public string? BoardChipset { get; set; }
        public string? StorageType { get; set; }
        public string? StorageKapasitas { get; set; }
        public string? StorageBga { get; set; }
        public string? UsbType { get; set; }
        public string? DisplayPanel { get; set; }
        public string? DisplayShape { get; set; }
        public string? DisplayResolusi { get; set; }
        public string? DisplayJenis { get; set; }
        public string? Connectivity { get; set; }
        public string? TahunPembuatan { get; set; }
        public List<string>? ProcessorOptions { get; set; }
        public List<string>? GraphicsOptions { get; set; }
        public List<string>? RamOptions { get; set; }
        public List<string>? StorageTypeOptions { get; set; }
        public List<string>? StorageKapasitasOptions { get; set; }
        public List<string>? DisplaySizeOptions { get; set; }
        public List<string>? DisplayResolusiOptions { get; set; }
        public List<string>? DisplayJenisOptions { get; set; }
        public List<string>? PortChargerOptions { get; set; }
        public List<string>? ConnectivityOptions { get; set; }
        public string UpdatedAt { get; set; } = "";

        [JsonIgnore]
        public bool HasMemory => Pairs?.Any(p => !string.IsNullOrWhiteSpace(p?.Ram) || !string.IsNullOrWhiteSpace(p?.Rom)) == true;

        [JsonIgnore]
        public bool HasColors => Colors?.Any(c => !string.IsNullOrWhiteSpace(c)) == true;

        [JsonIgnore]
        public bool HasDeviceSpecs => SpecFields().Any(v => !string.IsNullOrWhiteSpace(v));

        [JsonIgnore]
        public bool HasAnyUseful => HasMemory || HasColors || HasDeviceSpecs;

        internal IEnumerable<string?> SpecFields() => new[]
        {
            Chipset, BoardChipset, StorageType, StorageKapasitas, StorageBga, UsbType,
            DisplayPanel, DisplayShape, DisplayResolusi, DisplayJenis, Connectivity, TahunPembuatan,
        };
    }

    private sealed class Store
    {
        public List<PhoneSnapshot> Items { get; set; } = new();
    }

    public static PhoneSnapshot? GetCachedSnapshot(string merk, string type)
    {
        merk = (merk ?? "").Trim();
        type = (type ?? "").Trim();
        if (merk.Length == 0 || type.Length == 0) return null;
        lock (Gate)
            return ReadUnlocked().Items.FirstOrDefault(s =>
                MarketPriceEstimates.MerkTypeLooseEquals(s.Merk, s.Type, merk, type));
    }

    /// <summary>Simpan/gabung snapshot: isian kosong tidak menimpa isian lama.</summary>
    public static void SaveSnapshot(PhoneSnapshot snap)
    {
        if (snap is null) return;
        var merk = (snap.Merk ?? "").Trim();
        var type = (snap.Type ?? "").Trim();
        if (merk.Length == 0 || type.Length == 0 || !snap.HasAnyUseful) return;

        lock (Gate)
        {
            var store = ReadUnlocked();
            var existing = store.Items.FirstOrDefault(s =>
                string.Equals(s.Merk, merk, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.Type, type, StringComparison.OrdinalIgnoreCase));
            var incoming = JsonSerializer.Deserialize<PhoneSnapshot>(JsonSerializer.Serialize(snap, JsonOpts), JsonOpts)!;
            incoming.Merk = merk;
            incoming.Type = type;
            incoming.UpdatedAt = DateTime.UtcNow.ToString("o");
            if (existing is not null)
            {
                store.Items.Remove(existing);
                Keep(incoming, existing);
            }
            store.Items.Add(incoming);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(store, JsonOpts));
        }
    }

    /// <summary>Isi bagian kosong snapshot baru dari snapshot lama.</summary>
    private static void Keep(PhoneSnapshot dest, PhoneSnapshot old)
    {
        foreach (var p in typeof(PhoneSnapshot).GetProperties())
        {
            if (!p.CanWrite || p.Name is nameof(PhoneSnapshot.Merk) or nameof(PhoneSnapshot.Type)) continue;
            var cur = p.GetValue(dest);
            var empty = cur switch
            {
                null => true,
                string s => string.IsNullOrWhiteSpace(s),
                System.Collections.ICollection c => c.Count == 0,
                _ => false,
            };
            if (empty) p.SetValue(dest, p.GetValue(old));
        }
    }

    private static Store ReadUnlocked()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Store();
            var json = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(json)) return new Store();
            return JsonSerializer.Deserialize<Store>(json, JsonOpts) ?? new Store();
        }
        catch
        {
            return new Store();
        }
    }
}
