using System.IO;
using System.Text.Json;

namespace IxdaTo.Broker;

/// <summary>
/// Hub binding to a konter.
/// Stored at %APPDATA%\ZentaTia\Measurement\hub_binding.json
/// </summary>
public sealed class HubBinding
{
    public string KodeKonter { get; set; } = "";
    public string Email { get; set; } = "";
    public string BoundBy { get; set; } = "";
    public string Status { get; set; } = "active";
    public DateTime BoundAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? BoundUntilUtc { get; set; }

    public bool IsActive =>
        Status == "active" && (BoundUntilUtc == null || BoundUntilUtc > DateTime.UtcNow);

    public string StatusText => Status switch
    {
        "revoked" => "REVOKED",
        _ => BoundUntilUtc == null || BoundUntilUtc > DateTime.UtcNow ? "AKTIF" : "KEDALUWARSA"
    };

    public static HubBinding? Load()
    {
        try
        {
            return File.Exists(PathFile) ? JsonSerializer.Deserialize<HubBinding>(File.ReadAllText(PathFile)) : null;
        }
        catch { return null; }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
            File.WriteAllText(PathFile, JsonSerializer.Serialize(this));
        }
        catch { /* ignore */ }
    }

    private static string PathFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZentaTia", "Measurement", "hub_binding.json");
}
