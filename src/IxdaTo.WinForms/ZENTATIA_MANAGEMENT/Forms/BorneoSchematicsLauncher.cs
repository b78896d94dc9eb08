using System.Diagnostics;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>
/// Buka Borneo Schematics (program Windows) atau bawa jendelanya ke depan, lalu pilih panelnya (mis. VOLTAGES).
/// Kembali false bila Borneo tidak terbuka dan tidak ditemukan terpasang.
/// </summary>
internal static class BorneoSchematicsLauncher
{
    static readonly string[] ExeNames = { "Borneo.exe", "BorneoSchematics.exe", "Borneo Schematics.exe" };
    static readonly string[] InstallDirs = { "Borneo Schematics", "BorneoSchematics", "Borneo" };

    public static bool TryLaunch(IWin32Window? owner, string? merk, string? type, string? nota, string panel,
        string? berkasBoard, bool keDepan, string? berkasRel, bool tungguJendela, bool diam, string? hwsDokumen)
    {
        var jendela = IntPtr.Zero;
        try { jendela = BorneoAlat.JendelaUtama(); } catch { }
        if (jendela != IntPtr.Zero)
        {
            PilihPanel(jendela, panel, keDepan);
            return true;
        }

        var exe = FindExe();
        if (exe == null)
        {
            if (!diam)
                AmsNotify.Show(owner, "BORNEO SCHEMATICS belum terbuka dan tidak ditemukan di PC ini.\n\n" +
                    "Instal Borneo Schematics (atau buka manual), lalu klik tombol ini lagi.",
                    "Borneo Schematics", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        try
        {
            var args = !string.IsNullOrWhiteSpace(berkasBoard) && File.Exists(berkasBoard) ? $"\"{berkasBoard}\"" : "";
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });
        }
        catch (Exception ex)
        {
            if (!diam)
                AmsNotify.Show(owner, "Gagal membuka Borneo Schematics:\n" + ex.Message,
                    "Borneo Schematics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Jendela Borneo muncul beberapa detik sesudah start; panel dipilih begitu jendelanya ada.
        var tunggu = Task.Run(() =>
        {
            for (var i = 0; i < 100; i++)
            {
                Thread.Sleep(200);
                var h = IntPtr.Zero;
                try { h = BorneoAlat.JendelaUtama(); } catch { return; }
                if (h == IntPtr.Zero) continue;
                PilihPanel(h, panel, keDepan);
                return;
            }
        });
        if (tungguJendela) tunggu.Wait();
        return true;
    }

    static void PilihPanel(IntPtr jendela, string panel, bool keDepan)
    {
        try
        {
            if (keDepan) BorneoAlat.Depankan(jendela);
            if (!string.IsNullOrWhiteSpace(panel)) BorneoAlat.KlikTeks(jendela, panel);
        }
        catch { }
    }

    public static string? FindExe()
    {
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Path.Combine(AppDataPaths.Root, "Apps"),
                 })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            foreach (var dir in InstallDirs)
            foreach (var n in ExeNames)
            {
                var p = Path.Combine(root, dir, n);
                if (File.Exists(p)) return p;
            }
        }
        return null;
    }
}
