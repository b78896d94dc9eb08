using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

/// <summary>Versi program dan info versi terbaru dari server AMS.</summary>
public static class MeasurementUpdateService
{
    private const string UpdateUrl = "https://ams-api.example/api/ams/update";

    public sealed class UpdateInfo
    {
        public string Version { get; set; } = "";
        public bool Mandatory { get; set; }
        public string Url { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    /// <summary>Versi terpasang (boleh berisi "+build").</summary>
    public static string LocalVersion =>
        typeof(MeasurementUpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(MeasurementUpdateService).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>Info versi terbaru; null bila server tak terjangkau.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var json = await http.GetStringAsync(UpdateUrl + "?version=" + Uri.EscapeDataString(LocalVersion));
            return JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch { return null; }
    }
}

/// <summary>Tawarkan update ke pengguna. False = update wajib belum dipasang → AMS ditutup.</summary>
public static class MeasurementUpdateUiHelper
{
    public static async Task<bool> CheckAndPromptAsync(Form owner)
    {
        var info = await MeasurementUpdateService.CheckAsync();
        var local = MeasurementUpdateService.LocalVersion.Split('+')[0];
        if (info == null || FwVersion.Compare(info.Version, local) <= 0) return true;
        var jawab = AmsNotify.Show(owner,
            $"IXDATO SYSTEM v{info.Version} tersedia (terpasang v{local}).\n\n{info.Notes}\n\n" +
            (info.Mandatory ? "Update ini WAJIB — AMS ditutup bila tidak dipasang.\n\n" : "") + "Unduh sekarang?",
            "Update AMS", MessageBoxButtons.YesNo, info.Mandatory ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        if (jawab == DialogResult.Yes && info.Url.Length > 0)
        {
            try { Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true }); } catch { }
        }
        return !info.Mandatory;
    }
}
