/*
 * Keeps these settings as indented JSON in a file beside the executable. Load falls back to a new
 * instance with the initializer defaults whenever the file is missing, unreadable or invalid, or
 * deserializes to null.
 */
using System.Text.Json;

namespace IxdaTo.WinForms;

/// <summary>Setting Asisten Ukur (offline).</summary>
public sealed class AsistenShortSetting
{
    private static string PathFile => Path.Combine(AppContext.BaseDirectory, "pustaka_jalur_setting.json");

    public static AsistenShortSetting Load()
    {
        try
        {
            if (File.Exists(PathFile))
                return JsonSerializer.Deserialize<AsistenShortSetting>(File.ReadAllText(PathFile)) ?? new AsistenShortSetting();
        }
        catch { }
        return new AsistenShortSetting();
    }

    public void Save()
    {
        // Write errors are swallowed, so a failed save goes unnoticed until the next Load returns
        // the older or default values.
        try { File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    public bool Aktif { get; set; } = true;
    public double AmbangOhm { get; set; } = 5.0;
    public double AmbangDiodeMv { get; set; } = 200.0;
    public int JedaDetik { get; set; } = 30;
    public bool Buzzer { get; set; } = true;
    public bool Suara { get; set; } = true;
    public bool SumberOtomatis { get; set; } = true;
}
