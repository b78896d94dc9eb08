/*
 * Keeps a local JSON catalog of phone specs keyed by merk and type, stored as one file that is
 * fully reloaded on every call and fully rewritten on every change. All file access happens under
 * a single lock. Find looks up an entry with loose name matching and skips entries whose fields
 * hold printer option values. Upsert merges only the non-blank fields of an incoming entry.
 * Seeding from the local SQLite service records and importing hosted snapshots both funnel their
 * data through Upsert.
 */
using System.Text.Json;

namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Katalog spek HP/merk/tipe yang tersimpan lokal (seed dari riwayat servis + import).
/// </summary>
public static class LocalDeviceSpecCatalog
{
    /// <summary>
    /// Serializes each read-modify-write of the file within this process; ReadUnlocked and
    /// WriteUnlocked assume the caller already holds it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Recomputed on each access and creates the folder first, so the first write also works on a
    /// fresh install.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "katalog");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "device_spec_local.json");
        }
    }

    public sealed class Entry
    {
        public string Merk { get; set; } = "";
        public string Type { get; set; } = "";
        public string SocType { get; set; } = "";
        public string StorageType { get; set; } = "";
        public string StorageBga { get; set; } = "";
        public string UsbType { get; set; } = "";
        public string DisplayPanel { get; set; } = "";
        public string DisplayShape { get; set; } = "";
        public string Source { get; set; } = "local";
        /// <summary>
        /// Round-trip ("o") format in UTC, so stored timestamps sort as plain strings.
        /// </summary>
        public string UpdatedAt { get; set; } = DateTime.UtcNow.ToString("o");

        /// <summary>
        /// Counts only the six spec fields; an entry carrying just Merk and Type reports false.
        /// </summary>
        public bool HasAny => !string.IsNullOrWhiteSpace(SocType)
                              || !string.IsNullOrWhiteSpace(StorageType)
                              || !string.IsNullOrWhiteSpace(StorageBga)
                              || !string.IsNullOrWhiteSpace(UsbType)
                              || !string.IsNullOrWhiteSpace(DisplayPanel)
                              || !string.IsNullOrWhiteSpace(DisplayShape);
    }

    /// <summary>
    /// Wrapper that makes the JSON root an object with an "items" array, since the options use
    /// camelCase.
    /// </summary>
    private sealed class Store
    {
        public List<Entry> Items { get; set; } = new();
    }

    /// <summary>
    /// Blank merk or type returns null without reading the file; otherwise it returns the first
    /// entry that matches loosely, has specs and is not printer-like.
    /// </summary>
    public static Entry? Find(string merk, string type)
    {
        merk = (merk ?? "").Trim();
        type = (type ?? "").Trim();
        if (merk.Length == 0 || type.Length == 0) return null;
        lock (Gate)
            return ReadUnlocked().Items.FirstOrDefault(e =>
                MarketPriceEstimates.MerkTypeLooseEquals(e.Merk, e.Type, merk, type) &&
                e.HasAny &&
                !LooksLikePrinterValues(e.SocType, e.UsbType, e.DisplayShape));
    }

    /// <summary>
    /// Blank incoming fields never erase stored ones, while Source and UpdatedAt are always
    /// replaced. Example: if the stored entry has SocType "A" and UsbType "B" and the call passes
    /// soc "C" with usb "", the result is SocType "C" and UsbType "B".
    /// </summary>
    public static void Upsert(string merk, string type, string soc, string storage, string usb,
        string displayPanel, string displayShape, string source = "local", string? storageBga = null)
    {
        merk = (merk ?? "").Trim();
        type = (type ?? "").Trim();
        if (merk.Length == 0 || type.Length == 0) return;

        var incoming = new Entry
        {
            Merk = merk,
            Type = type,
            SocType = (soc ?? "").Trim(),
            StorageType = (storage ?? "").Trim(),
            StorageBga = (storageBga ?? "").Trim(),
            UsbType = (usb ?? "").Trim(),
            DisplayPanel = (displayPanel ?? "").Trim(),
            DisplayShape = (displayShape ?? "").Trim(),
            Source = source,
            UpdatedAt = DateTime.UtcNow.ToString("o"),
        };
        // Avoids writing entries that carry names only.
        if (!incoming.HasAny) return;

        lock (Gate)
        {
            var store = ReadUnlocked();
            // Matches exactly on the trimmed names, ignoring case, which is stricter than the
            // loose comparison in Find. Two spellings that Find treats as equal can therefore end
            // up as separate entries.
            var existing = store.Items.FirstOrDefault(e =>
                string.Equals(e.Merk, merk, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase));

            if (existing is null)
                store.Items.Add(incoming);
            else
            {
                if (!string.IsNullOrWhiteSpace(incoming.SocType)) existing.SocType = incoming.SocType;
                if (!string.IsNullOrWhiteSpace(incoming.StorageType)) existing.StorageType = incoming.StorageType;
                if (!string.IsNullOrWhiteSpace(incoming.StorageBga)) existing.StorageBga = incoming.StorageBga;
                if (!string.IsNullOrWhiteSpace(incoming.UsbType)) existing.UsbType = incoming.UsbType;
                if (!string.IsNullOrWhiteSpace(incoming.DisplayPanel)) existing.DisplayPanel = incoming.DisplayPanel;
                if (!string.IsNullOrWhiteSpace(incoming.DisplayShape)) existing.DisplayShape = incoming.DisplayShape;
                existing.Source = source;
                existing.UpdatedAt = incoming.UpdatedAt;
            }

            // Rewrites the whole file, even when the merge changed nothing.
            WriteUnlocked(store);
        }
    }

    /// <summary>Seed dari SQLite servis lokal (offline).</summary>
    public static int SeedFromLocalServis(int limit = 400)
    {
        // Any exception stops seeding and returns 0, even if some records were already written.
        try
        {
            var n = 0;
            foreach (var rec in LocalServisDb.ListRecent(limit))
            {
                if (string.IsNullOrWhiteSpace(rec.Merk) || string.IsNullOrWhiteSpace(rec.Type))
                    continue;
                if (PrinterSpecCatalog.IsPrinter(rec.Jenis))
                    continue;
                if (string.IsNullOrWhiteSpace(rec.SocType) && string.IsNullOrWhiteSpace(rec.StorageType)
                    && string.IsNullOrWhiteSpace(rec.StorageBga) && string.IsNullOrWhiteSpace(rec.UsbType)
                    && string.IsNullOrWhiteSpace(rec.DisplayPanel) && string.IsNullOrWhiteSpace(rec.DisplayShape))
                    continue;
                Upsert(rec.Merk, rec.Type, rec.SocType, rec.StorageType, rec.UsbType,
                    rec.DisplayPanel, rec.DisplayShape, "sqlite-local", rec.StorageBga);
                // Counts records passed to Upsert, not distinct catalog entries.
                n++;
            }
            return n;
        }
        catch
        {
            return 0;
        }
    }

    private static bool InOptions(string[] opts, string? value)
    {
        var v = (value ?? "").Trim();
        // A blank value never counts as a match.
        if (v.Length == 0) return false;
        return opts.Any(o => string.Equals(o, v, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Detects printer data stored in phone fields by checking soc against FungsiOptions, usb
    /// against TipeTintaOptions and shape against TeknologiCetakOptions.
    /// </summary>
    internal static bool LooksLikePrinterValues(string? soc, string? usb, string? shape) =>
        InOptions(PrinterSpecCatalog.FungsiOptions, soc)
        || InOptions(PrinterSpecCatalog.TipeTintaOptions, usb)
        || InOptions(PrinterSpecCatalog.TeknologiCetakOptions, shape);

    internal static bool LooksLikePrinterSnapshot(GsmArenaMemoryVariants.PhoneSnapshot? snap) =>
        snap is not null && LooksLikePrinterValues(snap.Chipset, snap.UsbType, snap.DisplayShape);

    /// <summary>
    /// Excludes entries without any spec values, which matches the filter used by Find.
    /// </summary>
    public static int CountItems()
    {
        lock (Gate)
            return ReadUnlocked().Items.Count(e => e.HasAny);
    }

    /// <summary>Import hasil crawl GSMArena yang sudah ada di hosting ke katalog lokal.</summary>
    public static int ImportFromHostingerCatalog(IEnumerable<GsmArenaMemoryVariants.PhoneSnapshot> items,
        string source = "hostinger-catalog")
    {
        if (items is null) return 0;
        var n = 0;
        foreach (var snap in items)
        {
            if (snap is null || string.IsNullOrWhiteSpace(snap.Merk) || string.IsNullOrWhiteSpace(snap.Type))
                continue;
            if (!snap.HasAnyUseful || LooksLikePrinterSnapshot(snap))
                continue;
            // StorageBga is not passed here, so an existing StorageBga value is kept by the merge.
            if (snap.HasDeviceSpecs)
                Upsert(snap.Merk, snap.Type, snap.Chipset, snap.StorageType, snap.UsbType,
                    snap.DisplayPanel, snap.DisplayShape, source);
            if (snap.HasMemory || snap.HasColors || snap.HasDeviceSpecs)
            {
                // Failures while saving a snapshot are ignored, so they do not stop the import.
                try { GsmArenaMemoryVariants.SaveSnapshot(snap); } catch { /* abaikan */ }
            }
            // Counts every snapshot that passed the filters, whether or not it was written.
            n++;
        }
        return n;
    }

    private static Store ReadUnlocked()
    {
        try
        {
            // A missing, blank, unparsable or null JSON file all produce an empty store. The next
            // Upsert then replaces the file with that one entry.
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

    private static void WriteUnlocked(Store store)
    {
        // Has no exception handling, so disk errors propagate out of Upsert.
        var json = JsonSerializer.Serialize(store, JsonOpts);
        File.WriteAllText(FilePath, json);
    }
}
