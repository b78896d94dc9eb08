/*
 * Gives a per-user installation id that lasts across runs. On first access it reads the JSON file
 * in the roaming application data folder. If that fails, it makes a new GUID and tries to save it.
 * The result is cached in a static field for the rest of the process.
 */
using System.IO;
using System.Text.Json;

namespace IxdaTo.Core;

/// <summary>
/// Identitas instalasi — GUID per mesin, disimpan sekali di profil data
/// aplikasi, sebagai jangkar identitas yang stabil.
/// </summary>
public static class InstallIdentity
{
    private const string FileName = "install_identity.json";
    private static string? _cached;

    public static string InstallId
    {
        get
        {
            // Later reads skip all file access.
            if (_cached != null)
                return _cached;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZentaTia", "Measurement");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, FileName);
            try
            {
                if (File.Exists(path))
                {
                    var doc = JsonSerializer.Deserialize<InstallIdentityDoc>(File.ReadAllText(path));
                    // A missing, whitespace-only or unparsable id falls through to making a new
                    // one, which then overwrites the file.
                    if (!string.IsNullOrWhiteSpace(doc?.InstallId))
                    {
                        _cached = doc!.InstallId!;
                        return _cached;
                    }
                }
            }
            catch { /* identitas rusak → buat ulang */ }

            // Format "D" gives 36 characters with hyphens.
            _cached = Guid.NewGuid().ToString("D");
            try
            {
                // If this write fails, the id lasts only for this process and the next run makes a
                // different one.
                File.WriteAllText(path,
                    JsonSerializer.Serialize(new InstallIdentityDoc { InstallId = _cached }));
            }
            catch { /* best-effort: identitas tetap per-proses */ }
            return _cached;
        }
    }

    private sealed class InstallIdentityDoc
    {
        /// <summary>
        /// The file key must stay "install_id", or stored ids read as empty and get replaced.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("install_id")]
        public string InstallId { get; set; } = "";
    }
}
