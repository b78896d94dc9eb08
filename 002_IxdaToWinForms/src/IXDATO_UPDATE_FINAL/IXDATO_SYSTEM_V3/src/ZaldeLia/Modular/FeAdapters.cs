namespace ZENTATIA_MANAGEMENT.Modular;

// Adapter modul live/overlay yang dipegang ModularComposition (UsbLiveReadOptional.cs).
// Hanya anggota yang dipanggil kode video; perilaku live/RTMP sendiri milik kode REKAM VIDEO.

/// <summary>Sesi live RTMP (ffmpeg) dari form rekam video.</summary>
public sealed class FeVideoLiveRtmpSessionAdapter
{
    public bool IsActive { get; private set; }

    public void Stop() => IsActive = false;

    /// <summary>Path ffmpeg: di folder program lalu PATH; null bila tidak ada.</summary>
    public string? FindFfmpegPath()
    {
        var exe = Environment.OSVersion.Platform == PlatformID.Win32NT ? "ffmpeg.exe" : "ffmpeg";
        var dirs = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries));
        foreach (var d in dirs)
        {
            try
            {
                var p = Path.Combine(d.Trim(), exe);
                if (File.Exists(p)) return p;
            }
            catch
            {
            }
        }
        return null;
    }
}

/// <summary>Link tonton live per nota.</summary>
public sealed class FeLiveAdapter
{
    public string BuildWatchUrl(string? nota) => "";
}

/// <summary>Overlay data USB di atas video (belum ada anggota yang dipanggil).</summary>
public sealed class FeUsbOverlayPaintAdapter
{
}
