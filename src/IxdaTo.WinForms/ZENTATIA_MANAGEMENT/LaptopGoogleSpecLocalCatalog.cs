using System.Text.Json;

namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Katalog lokal spesifikasi laptop dari Google spec sheet (termasuk dropdown lengkap).
/// </summary>
public static class LaptopGoogleSpecLocalCatalog
{
    /// <summary>
    /// Serializes every read-modify-write of the JSON file within this process, so two Upserts
    /// cannot overwrite each other's changes.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keys are written in camelCase, and reads use the same options, so changing the policy would
    /// leave existing files' fields unread.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static string FilePath
    {
        get
        {
            // The folder is created on every access, so the first read or write works on a fresh
            // install.
            var dir = Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "katalog");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "laptop_google_spec_local.json");
        }
    }

    public sealed class Entry
    {
        public string Merk { get; set; } = "";
        public string Type { get; set; } = "";
        public string Processor { get; set; } = "";
        public string Graphics { get; set; } = "";
        public string Ram { get; set; } = "";
        public string StorageType { get; set; } = "";
        public string StorageKapasitas { get; set; } = "";
        public string DisplaySize { get; set; } = "";
        public string DisplayResolusi { get; set; } = "";
        public string DisplayJenis { get; set; } = "";
        public string PortCharger { get; set; } = "";
        public string Connectivity { get; set; } = "";
        public string Tahun { get; set; } = "";
        public List<string> ProcessorOptions { get; set; } = new();
        public List<string> GraphicsOptions { get; set; } = new();
        public List<string> RamOptions { get; set; } = new();
        public List<string> StorageTypeOptions { get; set; } = new();
        public List<string> StorageKapasitasOptions { get; set; } = new();
        public List<string> DisplaySizeOptions { get; set; } = new();
        public List<string> DisplayResolusiOptions { get; set; } = new();
        public List<string> DisplayJenisOptions { get; set; } = new();
        public List<string> PortChargerOptions { get; set; } = new();
        public List<string> ConnectivityOptions { get; set; } = new();

        public string Source { get; set; } = "local";
        public string UpdatedAt { get; set; } = DateTime.UtcNow.ToString("o");
    }

    private sealed class Store
    {
        public List<Entry> Items { get; set; } = new();
    }

    /// <summary>
    /// Matches loosely through MerkTypeLooseEquals, but Upsert matches on exact case-insensitive
    /// merk and type. Find can therefore return an entry that Upsert would not treat as the same
    /// one. Blank merk or type returns null.
    /// </summary>
    public static Entry? Find(string merk, string type)
    {
        merk = (merk ?? "").Trim();
        type = (type ?? "").Trim();
        if (merk.Length == 0 || type.Length == 0) return null;
        lock (Gate)
            return ReadUnlocked().Items.FirstOrDefault(e =>
                MarketPriceEstimates.MerkTypeLooseEquals(e.Merk, e.Type, merk, type));
    }

    /// <summary>
    /// Mutates the caller's entry: it trims Merk and Type and stamps UpdatedAt. When no match
    /// exists, that same instance is stored. Null or blank merk or type is ignored without writing.
    /// </summary>
    public static void Upsert(Entry entry)
    {
        if (entry is null) return;
        entry.Merk = (entry.Merk ?? "").Trim();
        entry.Type = (entry.Type ?? "").Trim();
        if (entry.Merk.Length == 0 || entry.Type.Length == 0) return;
        entry.UpdatedAt = DateTime.UtcNow.ToString("o");
        lock (Gate)
        {
            var store = ReadUnlocked();
            var existing = store.Items.FirstOrDefault(e =>
                string.Equals(e.Merk, entry.Merk, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Type, entry.Type, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                store.Items.Add(entry);
            else
            {
                // Selected values are merged first and option lists second. Then Source and
                // UpdatedAt always take the incoming values.
                MergeSelected(existing, entry);
                MergeOptions(existing, entry);
                existing.Source = entry.Source;
                existing.UpdatedAt = entry.UpdatedAt;
            }
            WriteUnlocked(store);
        }
    }

    /// <summary>
    /// Maps phone-snapshot fields onto laptop slots: Chipset goes to Processor, DisplayShape to
    /// Graphics, DisplayPanel to DisplaySize and UsbType to PortCharger. Ram takes the first
    /// non-blank RAM among the pairs. Option lists are copied, so the entry shares no list with the
    /// snapshot. Merk and Type are left untrimmed until Upsert.
    /// </summary>
    public static Entry FromSnapshot(GsmArenaMemoryVariants.PhoneSnapshot snap, string source = "google-spek")
    {
        snap ??= new GsmArenaMemoryVariants.PhoneSnapshot();
        var e = new Entry
        {
            Merk = snap.Merk,
            Type = snap.Type,
            Processor = snap.Chipset ?? "",
            Graphics = snap.DisplayShape ?? "",
            Ram = snap.Pairs?.Select(p => p.Ram).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r)) ?? "",
            StorageType = snap.StorageType ?? "",
            StorageKapasitas = snap.StorageKapasitas ?? "",
            DisplaySize = snap.DisplayPanel ?? "",
            DisplayResolusi = snap.DisplayResolusi ?? "",
            DisplayJenis = snap.DisplayJenis ?? "",
            PortCharger = snap.UsbType ?? "",
            Connectivity = snap.Connectivity ?? "",
            Tahun = snap.TahunPembuatan ?? "",
            ProcessorOptions = snap.ProcessorOptions?.ToList() ?? new(),
            GraphicsOptions = snap.GraphicsOptions?.ToList() ?? new(),
            RamOptions = snap.RamOptions?.ToList() ?? new(),
            StorageTypeOptions = snap.StorageTypeOptions?.ToList() ?? new(),
            StorageKapasitasOptions = snap.StorageKapasitasOptions?.ToList() ?? new(),
            DisplaySizeOptions = snap.DisplaySizeOptions?.ToList() ?? new(),
            DisplayResolusiOptions = snap.DisplayResolusiOptions?.ToList() ?? new(),
            DisplayJenisOptions = snap.DisplayJenisOptions?.ToList() ?? new(),
            PortChargerOptions = snap.PortChargerOptions?.ToList() ?? new(),
            ConnectivityOptions = snap.ConnectivityOptions?.ToList() ?? new(),
            Source = source,
        };
        return e;
    }

    /// <summary>
    /// A blank or whitespace value in src never clears dest, so a partial update keeps earlier
    /// specs.
    /// </summary>
    private static void MergeSelected(Entry dest, Entry src)
    {
        if (!string.IsNullOrWhiteSpace(src.Processor)) dest.Processor = src.Processor;
        if (!string.IsNullOrWhiteSpace(src.Graphics)) dest.Graphics = src.Graphics;
        if (!string.IsNullOrWhiteSpace(src.Ram)) dest.Ram = src.Ram;
        if (!string.IsNullOrWhiteSpace(src.StorageType)) dest.StorageType = src.StorageType;
        if (!string.IsNullOrWhiteSpace(src.StorageKapasitas)) dest.StorageKapasitas = src.StorageKapasitas;
        if (!string.IsNullOrWhiteSpace(src.DisplaySize)) dest.DisplaySize = src.DisplaySize;
        if (!string.IsNullOrWhiteSpace(src.DisplayResolusi)) dest.DisplayResolusi = src.DisplayResolusi;
        if (!string.IsNullOrWhiteSpace(src.DisplayJenis)) dest.DisplayJenis = src.DisplayJenis;
        if (!string.IsNullOrWhiteSpace(src.PortCharger)) dest.PortCharger = src.PortCharger;
        if (!string.IsNullOrWhiteSpace(src.Connectivity)) dest.Connectivity = src.Connectivity;
        if (!string.IsNullOrWhiteSpace(src.Tahun)) dest.Tahun = src.Tahun;
    }

    private static void MergeOptions(Entry dest, Entry src)
    {
        dest.ProcessorOptions = Union(dest.ProcessorOptions, src.ProcessorOptions);
        dest.GraphicsOptions = Union(dest.GraphicsOptions, src.GraphicsOptions);
        dest.RamOptions = Union(dest.RamOptions, src.RamOptions);
        dest.StorageTypeOptions = Union(dest.StorageTypeOptions, src.StorageTypeOptions);
        dest.StorageKapasitasOptions = Union(dest.StorageKapasitasOptions, src.StorageKapasitasOptions);
        dest.DisplaySizeOptions = Union(dest.DisplaySizeOptions, src.DisplaySizeOptions);
        dest.DisplayResolusiOptions = Union(dest.DisplayResolusiOptions, src.DisplayResolusiOptions);
        dest.DisplayJenisOptions = Union(dest.DisplayJenisOptions, src.DisplayJenisOptions);
        dest.PortChargerOptions = Union(dest.PortChargerOptions, src.PortChargerOptions);
        dest.ConnectivityOptions = Union(dest.ConnectivityOptions, src.ConnectivityOptions);
    }

    /// <summary>
    /// Keeps a's items first, then b's new ones. Items are trimmed, blanks are dropped and
    /// duplicates are skipped ignoring case, with the first spelling kept. Example: a = ["8GB", "
    /// 16gb"], b = ["16GB", "", "32GB"] gives ["8GB", "16gb", "32GB"].
    /// </summary>
    private static List<string> Union(List<string> a, List<string> b)
    {
        var outList = new List<string>();
        foreach (var list in new[] { a, b })
        {
            if (list is null) continue;
            foreach (var x in list)
            {
                var t = (x ?? "").Trim();
                if (t.Length == 0) continue;
                if (!outList.Contains(t, StringComparer.OrdinalIgnoreCase))
                    outList.Add(t);
            }
        }
        return outList;
    }

    /// <summary>
    /// The caller must hold Gate. A missing, unreadable or unparsable file yields an empty store.
    /// The next Upsert then writes a file holding only that one entry.
    /// </summary>
    private static Store ReadUnlocked()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Store();
            return JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), JsonOpts) ?? new Store();
        }
        catch
        {
            return new Store();
        }
    }

    /// <summary>
    /// Rewrites the whole file. IO errors are not caught here and reach Upsert's caller.
    /// </summary>
    private static void WriteUnlocked(Store store)
    {
        var json = JsonSerializer.Serialize(store, JsonOpts);
        File.WriteAllText(FilePath, json);
    }
}
