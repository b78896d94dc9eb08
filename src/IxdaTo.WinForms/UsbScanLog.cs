using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

/// <summary>
/// Log pemindaian USB: satu baris per kejadian, dengan rotasi satu tingkat di 256 KB.
/// </summary>
internal static class UsbScanLog
{
    static readonly object Sync = new();
    const long MaxBytes = 256 * 1024;
    static string FilePath => Path.Combine(AppDataPaths.Root, "ams_usb_scan.log");

    public static void Line(string text)
    {
        lock (Sync)
        {
            try
            {
                var path = FilePath;
                // The size is checked before appending, so the live file can grow a little past
                // 256 KB (262,144 bytes). On disk there are at most the live file and one ".1"
                // file.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true); // rotasi satu tingkat
                // Local time, unlike the UTC timestamps in UsbPortHistory.
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}", System.Text.Encoding.UTF8);
            }
            catch { } // log diagnostik tidak boleh menjatuhkan alurnya
        }
    }
}
