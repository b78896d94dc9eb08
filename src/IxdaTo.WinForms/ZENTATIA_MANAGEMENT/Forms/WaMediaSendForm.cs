using System.Diagnostics;
using System.Text.Json;
using ZENTATIA_MANAGEMENT.ProgramServis;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>"KIRIM FOTO / VIDEO KE WA": pilih media nota per tahap, lalu folder dibuka untuk dilampirkan di WhatsApp.
/// Pilihan terakhir per nota+tahap disimpan di <c>data/ZENTATIA/wa_media/</c>.</summary>
internal sealed class WaMediaSendForm : Form
{
    private readonly CheckedListBox _lst = new() { Dock = DockStyle.Fill, CheckOnClick = true, HorizontalScrollbar = true };
    private readonly Label _lblStatus = new() { Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.DimGray };

    private static string PreferredPath(LocalServisRecord rec, string phase)
    {
        var nota = (rec.NomerKasus ?? "").Trim().Length > 0 ? rec.NomerKasus : rec.NoNota;
        return Path.Combine(AppDataPaths.Root, "ZENTATIA", "wa_media",
            ServisDokStore.SafeNotaName(nota) + "_" + ServisDokStore.SafeNotaName(phase) + ".json");
    }

    /// <summary>Ingat media pilihan untuk dikirim nanti (mis. video pengerjaan setelah WA hasil servis).</summary>
    public static void RememberPreferred(LocalServisRecord rec, string phase, List<string> paths)
    {
        var path = PreferredPath(rec, phase);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(paths));
    }

    internal static List<string> LoadPreferred(LocalServisRecord rec, string phase)
    {
        try
        {
            var path = PreferredPath(rec, phase);
            return File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new() : new();
        }
        catch { return new(); }
    }

    public static void ShowFromRecorder(IWin32Window owner, LocalServisRecord rec, string phase, List<string> media)
        => new WaMediaSendForm(rec, phase, media).Show(owner);

    private WaMediaSendForm(LocalServisRecord rec, string phase, List<string> media)
    {
        Text = "KIRIM FOTO / VIDEO KE WA — " + (rec.NomerKasus ?? rec.NoNota) + " · " + phase;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 320);
        Font = new Font("Segoe UI", 9f);
        var semua = media.Concat(LoadPreferred(rec, phase)).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var p in semua) _lst.Items.Add(p, media.Contains(p));
        var btnKirim = new Button { Text = "KIRIM KE WA", Dock = DockStyle.Bottom, Height = 32, ForeColor = Color.DarkGreen, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        btnKirim.Click += (_, _) =>
        {
            var pilih = _lst.CheckedItems.Cast<string>().ToList();
            if (pilih.Count == 0) { _lblStatus.Text = "Pilih file dulu."; return; }
            RememberPreferred(rec, phase, pilih);
            try
            {
                var dir = Path.GetDirectoryName(pilih[0])!;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start("explorer.exe", "/select,\"" + pilih[0] + "\"");
                else Process.Start("xdg-open", "\"" + dir + "\"");
                _lblStatus.Text = pilih.Count + " file siap — lampirkan di chat WhatsApp pelanggan.";
            }
            catch (Exception ex) { _lblStatus.Text = "Buka folder gagal: " + ex.Message; }
        };
        Controls.Add(_lst);
        Controls.Add(btnKirim);
        Controls.Add(_lblStatus);
    }
}
