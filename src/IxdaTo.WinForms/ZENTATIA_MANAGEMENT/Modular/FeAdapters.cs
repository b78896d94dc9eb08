namespace ZENTATIA_MANAGEMENT.Modular;

// Adapter modul live/overlay yang dipegang ModularComposition (ModularComposition.cs).
// Hanya anggota yang dipanggil kode video; perilaku live/RTMP sendiri milik kode REKAM VIDEO.

/// <summary>Sesi live RTMP (ffmpeg) dari form rekam video: frame BGR mentah lewat stdin → H.264/FLV ke RTMP.</summary>
public sealed class FeVideoLiveRtmpSessionAdapter
{
    private System.Diagnostics.Process? _ffmpeg;
    private System.Collections.Concurrent.BlockingCollection<byte[]>? _antre;
    private int _w, _h;

    public bool IsActive { get; private set; }

    /// <summary>Mulai ffmpeg ke <paramref name="rtmpUrl"/>; null = jalan, selain itu pesan gagal.</summary>
    public string? Start(string rtmpUrl, int w, int h, int fps)
    {
        Stop();
        var ffmpeg = FindFfmpegPath();
        if (ffmpeg == null) return "ffmpeg tidak ditemukan (taruh ffmpeg di folder program atau PATH).";
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = ffmpeg,
            Arguments = $"-nostdin -hide_banner -loglevel error -f rawvideo -pix_fmt bgr24 -s {w}x{h} -r {fps} -i pipe:0 "
                      + $"-c:v libx264 -preset veryfast -tune zerolatency -pix_fmt yuv420p -g {fps * 2} -f flv \"{rtmpUrl}\"",
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardError = true,
        });
        if (p == null) return "ffmpeg tidak bisa dijalankan.";
        var err = new System.Text.StringBuilder();
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        // -nostdin hanya mematikan kontrol keyboard; pipe:0 tetap dibaca sebagai input video.
        if (p.WaitForExit(1500))
        {
            lock (err) return "ffmpeg berhenti: " + err.ToString().Trim();
        }
        _ffmpeg = p; _w = w; _h = h;
        var antre = new System.Collections.Concurrent.BlockingCollection<byte[]>(2);
        _antre = antre;
        var stdin = p.StandardInput.BaseStream;
        new Thread(() =>
        {
            try { foreach (var data in antre.GetConsumingEnumerable()) stdin.Write(data, 0, data.Length); }
            catch { }
            IsActive = false;
        }) { IsBackground = true, Name = "LiveRtmp" }.Start();
        IsActive = true;
        return null;
    }

    /// <summary>Kirim satu frame BGR (diskalakan ke ukuran sesi); frame dibuang kalau ffmpeg tertinggal.</summary>
    public void PushFrame(OpenCvSharp.Mat frame)
    {
        var antre = _antre;
        if (!IsActive || antre == null || antre.IsAddingCompleted) return;
        using var pas = frame.Width == _w && frame.Height == _h
            ? frame.Clone()
            : frame.Resize(new OpenCvSharp.Size(_w, _h));
        var data = new byte[_w * _h * 3];
        System.Runtime.InteropServices.Marshal.Copy(pas.Data, data, 0, data.Length);
        try { antre.TryAdd(data); } catch (InvalidOperationException) { }
    }

    public void Stop()
    {
        IsActive = false;
        var antre = _antre; _antre = null;
        var p = _ffmpeg; _ffmpeg = null;
        try { antre?.CompleteAdding(); } catch { }
        if (p == null) return;
        try { p.StandardInput.Close(); } catch { }
        try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
        p.Dispose();
    }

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
    public string BuildWatchUrl(string? nota)
        => ProgramServis.WaForumCollections.GroupChatUrl + "/live/" + Uri.EscapeDataString(ProgramServis.ServisDokStore.SafeNotaName(nota));
}

/// <summary>Overlay data USB di atas video (belum ada anggota yang dipanggil).</summary>
public sealed class FeUsbOverlayPaintAdapter
{
}
