using System.Diagnostics;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>Buka WuXinJi (program schematic Windows) untuk merk/type nota. Kembali false bila tidak terpasang.</summary>
internal static class WuXinJiLauncher
{
    static readonly string[] ExeNames = { "WUXINJI.exe", "WuXinJi.exe", "wxj.exe" };
    static readonly string[] InstallDirs = { "WUXINJI", "WuXinJi", "WXJ" };

    public static bool TryLaunch(IWin32Window? owner, string? merk, string? type)
    {
        var perangkat = string.Join(" ", new[] { merk, type }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        var exe = FindExe();
        if (exe == null)
        {
            AmsNotify.Show(owner, "WUXINJI belum terinstal di PC ini." +
                (perangkat.Length > 0 ? "\n\nSchematic " + perangkat + " dicari manual di WuXinJi setelah terinstal." : ""),
                "WuXinJi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });
            return true;
        }
        catch (Exception ex)
        {
            AmsNotify.Show(owner, "Gagal membuka WuXinJi:\n" + ex.Message, "WuXinJi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    public static string? FindExe()
    {
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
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
