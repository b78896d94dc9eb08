/*
 * Stores a signing secret and an optional device secret per device ID in one file, encrypted with
 * Windows DPAPI for the current user. Every call reloads and decrypts the whole file under one
 * shared lock, and Save merges one entry before rewriting the file in full. Device IDs are matched
 * ignoring case.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxdaTo.WinForms;

public static class DeviceKeyStore
{
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect, or decryption fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ATLAS-AMS-device-keys-v1");
    private static readonly object Gate = new();
    private sealed class Entry { public string Sig { get; set; } = ""; public string? Dsec { get; set; } }

    private static string FilePath => Path.Combine(ZENTATIA_MANAGEMENT.AppDataPaths.Root, "device_keys.dat");

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new(StringComparer.OrdinalIgnoreCase);
            // Any read, decryption or JSON failure falls into the catch and yields an empty
            // dictionary.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            var dict = JsonSerializer.Deserialize<Dictionary<string, Entry>>(data);
            // The dictionary is rebuilt because the deserialized one compares keys
            // case-sensitively.
            return dict != null ? new(dict, StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    public static void Save(string deviceId, string sigSecret, string? deviceSecret)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(sigSecret)) return;
        lock (Gate)
        {
            var dict = Load();
            var entry = dict.TryGetValue(deviceId, out var existing) ? existing : new Entry();
            entry.Sig = sigSecret;
            // A null or empty deviceSecret keeps the stored value, so saving only a new signing
            // secret leaves Dsec as it was.
            if (!string.IsNullOrEmpty(deviceSecret)) entry.Dsec = deviceSecret;
            dict[deviceId] = entry;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(dict), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, encrypted);
        }
    }

    public static string? SigSecret(string deviceId)
    {
        // An empty Sig is returned as null, the same as for an unknown device.
        lock (Gate)
            return Load().TryGetValue(deviceId, out var e) && e.Sig.Length > 0 ? e.Sig : null;
    }

    public static string? DeviceSecret(string deviceId)
    {
        lock (Gate)
            return Load().TryGetValue(deviceId, out var e) ? e.Dsec : null;
    }
}
