/*
 * Remembers, per port name, the last device that sent a bind line carrying a device value, along
 * with its firmware text and UTC time, in a JSON file under the app data root. Every public call
 * takes the same lock and loads the file once into a case-insensitive dictionary, and Record then
 * rewrites the whole file.
 */
using System.Text.Json;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

/// <summary>
/// Mengingat port USB mana yang pernah dijawab alat ukur AMS (baris bind dengan
/// device id). Disimpan di usb_last_seen.json.
/// </summary>
internal static class UsbPortHistory
{
    static readonly object Sync = new();
    /// <summary>
    /// Null until the first Load, then kept for the life of the process, so later changes to the
    /// file on disk are not reread.
    /// </summary>
    static Dictionary<string, Sighting>? _cache;

    internal sealed class Sighting
    {
        public string   Port     { get; set; } = "";
        public string   DeviceId { get; set; } = "";
        public string   Fw       { get; set; } = "";
        public DateTime SeenUtc  { get; set; }
    }

    static string FilePath => Path.Combine(AppDataPaths.Root, "usb_last_seen.json");

    public static bool EverAnswered(string port)
    {
        lock (Sync) { Load(); return _cache!.ContainsKey(port); }
    }

    public static void Record(string port, string bindLine)
    {
        var device = IxdaTo.Core.FwVersion.KeyValue(bindLine, "device") ?? "";
        if (device.Length == 0) return;  // tidak punya id → tidak dicatat

        var fw = IxdaTo.Core.FwVersion.FromStatusLine(bindLine) ?? "";
        lock (Sync)
        {
            Load();
            // Replaces any earlier sighting for the port, so only the newest one survives; COM3
            // and com3 share one entry.
            _cache![port] = new Sighting { Port = port, DeviceId = device, Fw = fw, SeenUtc = DateTime.UtcNow };
            Save();
        }
    }

    /// <summary>Device id terakhir yang menjawab di port ini, atau null.</summary>
    public static string? LastDeviceId(string port)
    {
        lock (Sync) { Load(); return _cache!.TryGetValue(port, out var s) ? s.DeviceId : null; }
    }

    static void Load()
    {
        if (_cache != null) return;
        _cache = new Dictionary<string, Sighting>(StringComparer.OrdinalIgnoreCase);
        // Any read or parse failure leaves an empty history, and the next Save writes that over
        // the file.
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Sighting>>(File.ReadAllText(path));
            if (loaded != null)
                foreach (var kv in loaded) _cache[kv.Key] = kv.Value;
        }
        catch { _cache = new Dictionary<string, Sighting>(StringComparer.OrdinalIgnoreCase); }
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataPaths.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_cache));
        }
        catch { }
    }
}
