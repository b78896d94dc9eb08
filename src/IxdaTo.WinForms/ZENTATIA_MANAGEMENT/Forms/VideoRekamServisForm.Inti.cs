using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using OpenCvSharp;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>
/// Inti perekam: putaran frame (ambil → efek → preview → tulis → kolase → live),
/// susunan sel, sumber jendela/program, bingkai PSU/USB, dan tipe bantu.
/// </summary>
public sealed partial class VideoRekamServisForm
{
    private static double _psuV, _psuI;                 // bacaan PSU terakhir (SetPsuReading)
    private static DateTime _psuAt = DateTime.MinValue;
    private static readonly Dictionary<string, InfoVideo> _infoVideoCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object PwKunci = new();
    private static readonly Dictionary<IntPtr, PwKerja> PwPeta = new();

    private static bool DiWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>Satu putaran timer: ambil frame tiap sel aktif, tampilkan, tulis saat merekam,
    /// susun kolase (rekam / preview mengambang / live).</summary>
    private void PumpFramesInti()
    {
        if (IsDisposed) return;
        long t0 = Stopwatch.GetTimestamp();
        long nowMs = Environment.TickCount64;
        bool tulis = _recording && !_recordPaused;
        if (tulis) _tkDue = (long)Math.Round(_recordSw.Elapsed.TotalSeconds * RecordFps);
        bool perluQuad = (tulis && _quadWriter != null) || _quadPrevWanted || _live.IsActive;
        // Tanpa rekaman, kolase mengikuti sumber aktif (urut sel); saat merekam susunan StartRecord yang dipakai.
        if (!_recording && perluQuad)
        {
            PrepareLiveLayout();
            int k = 0;
            for (int i = 0; i < 4; i++)
            {
                bool aktif = _camEnabled[i] && (IsScreenSource(_screenIdx[i]) || (_caps[i] != null && _caps[i]!.IsOpened()));
                _quadCellCol[i] = aktif ? k % _quadCols : -1;
                _quadCellRow[i] = aktif ? k / _quadCols : -1;
                if (aktif) k++;
            }
        }
        bool previewSekarang = !_recording || nowMs - _lastPreviewMs >= 200;
        if (previewSekarang) _lastPreviewMs = nowMs;

        Mat? quad = perluQuad ? new Mat(_quadH, _quadW, MatType.CV_8UC3, Scalar.Black) : null;
        long grabTicks = 0, writeTicks = 0;
        try
        {
            for (int i = 0; i < 4; i++)
            {
                if (!_camEnabled[i]) continue;
                long g0 = Stopwatch.GetTimestamp();
                Mat? mentah = AmbilFrameSel(i);
                Mat? frame = null;
                if (mentah != null)
                {
                    try { frame = ApplyFrameFx(mentah, i); }
                    finally { mentah.Dispose(); }
                }
                grabTicks += Stopwatch.GetTimestamp() - g0;

                if (frame != null && previewSekarang && _screenIdx[i] != ScreenThermalPane)
                {
                    var lama = _preview[i].Image;
                    _preview[i].Image = MatToBitmap(frame);
                    lama?.Dispose();
                }

                long w0 = Stopwatch.GetTimestamp();
                if (tulis && _writers[i] != null) TulisSel(i, frame);
                writeTicks += Stopwatch.GetTimestamp() - w0;

                Mat? isiSel = frame ?? _lastWritten[i];
                if (quad != null && isiSel != null) TempelSel(quad, i, isiSel);
                frame?.Dispose();
            }

            long q0 = Stopwatch.GetTimestamp();
            if (quad != null)
            {
                if (tulis && _quadWriter != null)
                {
                    long due = Math.Max(1, _tkDue);
                    while (_quadFramesWritten < due) { _quadWriter.Write(quad); _quadFramesWritten++; }
                    _quadLastWritten?.Dispose();
                    _quadLastWritten = quad.Clone();
                }
                IngatQuadPreview(quad);
                if (_live.IsActive)
                {
                    if (!_liveLayoutReady && !_recording) PrepareLiveLayout();
                    _live.PushFrame(quad);
                }
            }
            _tkQuad += Stopwatch.GetTimestamp() - q0;
        }
        catch (Exception ex) { DiagLog("PumpFrames: " + ex.GetType().Name + " " + ex.Message); }
        finally { quad?.Dispose(); }

        _tkGrab += grabTicks;
        _tkWrite += writeTicks;
        _tkTotal += Stopwatch.GetTimestamp() - t0;
        if (_recording && ++_tkTicks % 150 == 0)
        {
            double ms(long t) => t * 1000.0 / Stopwatch.Frequency / _tkTicks;
            DiagLog($"tick {_tkTicks}: rata-rata {ms(_tkTotal):0.0} ms (ambil {ms(_tkGrab):0.0}, tulis {ms(_tkWrite):0.0}, kolase {ms(_tkQuad):0.0}), frame wajib {_tkDue}, kolase {_quadFramesWritten}");
        }
    }

    /// <summary>Frame mentah satu sel menurut sumbernya; null = belum ada gambar.</summary>
    private Mat? AmbilFrameSel(int i)
    {
        int s = _screenIdx[i];
        if (s >= 0) return CaptureScreen(s);
        switch (s)
        {
            case ScreenUsbAnalyzer: return CaptureUsbAnalyzerWindow(i, CamW, CamH);
            case ScreenWindow: return CaptureWindowSlot(i, _windowHwnd[i], CamW, CamH);
            case ScreenProgram: return CaptureProgramWindow(i, CamW, CamH);
            case ScreenPsu: return CapturePsuWindow(i, CamW, CamH);
            case ScreenMeter: return RenderMeterFrame(CamW, CamH);
            case ScreenAsisten: return RenderAlatUkurFrame(CamW, CamH);
            case ScreenHasilUkur: return CaptureHasilUkurWindow(i, CamW, CamH);
            case ScreenInjeksi: return RenderInjeksiFrame(CamW, CamH);
            case ScreenThermalPane: return CaptureCellPixels(i, CamW, CamH);
        }

        var cap = _caps[i];
        if (cap == null) return null;
        var m = new Mat();
        bool ok = cap.Read(m) && !m.Empty();
        if (!ok)
        {
            // Berkas video pengganti kamera habis → putar dari awal.
            try { cap.Set(VideoCaptureProperties.PosFrames, 0); ok = cap.Read(m) && !m.Empty(); } catch { }
        }
        if (ok)
        {
            _emptyGrabs[i] = 0;
            _reopenTries[i] = 0;
            _lastFrameAt[i] = DateTime.Now;
            _grabTerakhir[i]?.Dispose();
            _grabTerakhir[i] = m.Clone();
            return m;
        }
        m.Dispose();
        // Kamera diam > 3 s → buka ulang (maks. 3 kali berturut-turut).
        if (++_emptyGrabs[i] >= 45 && (DateTime.Now - _lastFrameAt[i]).TotalSeconds > 3 && _reopenTries[i] < 3 && _camIndex[i] >= 0)
        {
            _reopenTries[i]++;
            _emptyGrabs[i] = 0;
            DiagLog($"sel{i + 1}: kamera tanpa frame → buka ulang ({_reopenTries[i]})");
            try { cap.Release(); cap.Dispose(); } catch { }
            _caps[i] = TryOpen(_camIndex[i], false);
        }
        return _grabTerakhir[i]?.Clone();
    }

    /// <summary>Tulis frame sel ke writer-nya; jumlah frame dijaga ≈ durasi × 15 (frame terakhir diulang).</summary>
    private void TulisSel(int i, Mat? frame)
    {
        var w = _writers[i]!;
        if (frame != null)
        {
            var ukuran = _writerSize[i].IsEmpty ? new System.Drawing.Size(CamW, CamH) : _writerSize[i];
            Mat siap = frame;
            if (frame.Width != ukuran.Width || frame.Height != ukuran.Height)
            {
                if (!_sizeWarned[i])
                {
                    _sizeWarned[i] = true;
                    DiagLog($"sel{i + 1}: frame {frame.Width}x{frame.Height} ≠ writer {ukuran.Width}x{ukuran.Height} → diskalakan");
                }
                siap = frame.Resize(new OpenCvSharp.Size(ukuran.Width, ukuran.Height), 0, 0, InterpolationFlags.Linear);
            }
            _lastWritten[i]?.Dispose();
            _lastWritten[i] = ReferenceEquals(siap, frame) ? frame.Clone() : siap;
            _audioCapture?.MulaiJam();   // jam suara mulai bersama frame pertama yang ditulis
        }
        var akhir = _lastWritten[i];
        if (akhir == null) return;
        long due = Math.Max(1, _tkDue);
        while (_framesWritten[i] < due) { w.Write(akhir); _framesWritten[i]++; }
    }

    private void TempelSel(Mat quad, int i, Mat frame)
    {
        int col = _quadCellCol[i], row = _quadCellRow[i];
        if (col < 0 || row < 0) return;
        var roi = new Rect(col * _quadCellW, row * _quadCellH, _quadCellW, _quadCellH);
        if (roi.Right > quad.Width || roi.Bottom > quad.Height) return;
        using var kecil = frame.Resize(new OpenCvSharp.Size(_quadCellW, _quadCellH), 0, 0, InterpolationFlags.Linear);
        using var tujuan = new Mat(quad, roi);
        kecil.CopyTo(tujuan);
    }

    /// <summary>Bersihkan semua sumber/penulis saat form ditutup.</summary>
    private void Cleanup()
    {
        _timer.Stop();
        StopLiveInternal();
        StopAudioCapture();
        for (int i = 0; i < 4; i++)
        {
            try { _writers[i]?.Release(); _writers[i]?.Dispose(); } catch { }
            _writers[i] = null;
            try { _caps[i]?.Release(); _caps[i]?.Dispose(); } catch { }
            _caps[i] = null;
            ReleaseThumb(i);
            _lastWritten[i]?.Dispose();
            _lastWritten[i] = null;
        }
        try { _quadWriter?.Release(); _quadWriter?.Dispose(); } catch { }
        _quadWriter = null;
        _quadLastWritten?.Dispose();
        _quadLastWritten = null;
        foreach (var (x, y) in _wideMaps.Values) { x.Dispose(); y.Dispose(); }
        _wideMaps.Clear();
        HapusQuadPrev();
        _recording = false;
    }

    /// <summary>Sumber bukan kamera: monitor (≥ 0) atau sumber jendela/virtual (-2, -4 … -11).</summary>
    private static bool IsScreenSource(int screenIdx) => screenIdx >= 0 || screenIdx <= ScreenUsbAnalyzer;

    /// <summary>Baca hingga <paramref name="tries"/> frame; frame pertama yang berisi memberi ukuran nyata.</summary>
    private static bool TryReadFrame(VideoCapture cap, int tries, ref int w, ref int h)
    {
        using var m = new Mat();
        for (int t = 0; t < tries; t++)
        {
            if (cap.Read(m) && !m.Empty()) { w = m.Width; h = m.Height; return true; }
            Thread.Sleep(80);
        }
        return false;
    }

    /// <summary>Jendela program lain yang tertutup jendela program ini digambar ulang (PrintWindow) di
    /// posisinya, supaya perekam sendiri tidak ikut terekam di LAYAR.</summary>
    private static void PaintWindowsBeneathOwn(Graphics g, System.Drawing.Point origin)
    {
        if (!DiWindows) return;
        try
        {
            int myPid = Environment.ProcessId;
            bool adaMilikSendiri = false;
            var asing = new List<IntPtr>();
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                GetWindowThreadProcessId(h, out int pid);
                if (pid == myPid) adaMilikSendiri = true;
                else if (adaMilikSendiri) asing.Add(h);   // di bawah jendela sendiri (urutan Z atas → bawah)
                return true;
            }, IntPtr.Zero);
            for (int k = asing.Count - 1; k >= 0; k--)
            {
                var h = asing[k];
                if (!GetWindowRect(h, out var r)) continue;
                int w = r.Right - r.Left, t = r.Bottom - r.Top;
                if (w <= 4 || t <= 4) continue;
                using var off = new Bitmap(w, t, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var og = Graphics.FromImage(off))
                {
                    IntPtr dc = og.GetHdc();
                    bool ok = PrintWindow(h, dc, 2);
                    og.ReleaseHdc(dc);
                    if (!ok) continue;
                }
                g.DrawImage(off, r.Left - origin.X, r.Top - origin.Y, w, t);
            }
        }
        catch { }
    }

    private static IntPtr FindWindowByTitle(string judulCari)
    {
        foreach (var (h, judul) in EnumTopWindows())
            if (judul.IndexOf(judulCari, StringComparison.OrdinalIgnoreCase) >= 0) return h;
        return IntPtr.Zero;
    }

    private static IntPtr FindProcessWindowHwnd(string? procName)
    {
        if (string.IsNullOrWhiteSpace(procName)) return IntPtr.Zero;
        try
        {
            foreach (var p in Process.GetProcessesByName(procName))
                using (p)
                    if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
        }
        catch { }
        return IntPtr.Zero;
    }

    /// <summary>Jendela top-level yang tampak dan berjudul (kosong di luar Windows).</summary>
    private static IEnumerable<(IntPtr h, string judul)> EnumTopWindows()
    {
        var hasil = new List<(IntPtr, string)>();
        if (!DiWindows) return hasil;
        try
        {
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                var sb = new System.Text.StringBuilder(256);
                GetWindowText(h, sb, sb.Capacity);
                var judul = sb.ToString().Trim();
                if (judul.Length > 0) hasil.Add((h, judul));
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return hasil;
    }

    /// <summary>Nama proses pemilik jendela berjudul yang tampak (unik, urut abjad).</summary>
    private static IEnumerable<string> EnumWindowProcesses()
    {
        var nama = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (h, _) in EnumTopWindows())
        {
            try
            {
                GetWindowThreadProcessId(h, out int pid);
                using var p = Process.GetProcessById(pid);
                nama.Add(p.ProcessName);
            }
            catch { }
        }
        return nama;
    }

    /// <summary>Centang hanya sel yang diberikan lalu susun ulang kisi.</summary>
    private void PilihSel(params int[] slots)
    {
        _susunGuard = true;
        try
        {
            for (int i = 0; i < 4; i++) _chkSel[i].Checked = slots.Contains(i);
        }
        finally { _susunGuard = false; }
        SusunTataLetakSel();
    }

    /// <summary>Kisi layar mengikuti sel yang dicentang: 1 = penuh, 2 = pita 2 kolom, 3 = 3 kolom, 4 = 2×2.</summary>
    private void SusunTataLetakSel()
    {
        if (_susunGuard || _tblQuad == null) return;
        var grid = _tblQuad;
        _selAktif = Enumerable.Range(0, 4).Where(i => _chkSel[i].Checked).ToArray();
        _jumlahSelAktif = _selAktif.Length;
        int n = _jumlahSelAktif;
        int cols = n == 4 ? 2 : Math.Max(1, n);
        int rows = n == 4 ? 2 : 1;
        grid.SuspendLayout();
        try
        {
            grid.Controls.Clear();
            grid.ColumnStyles.Clear();
            grid.RowStyles.Clear();
            grid.ColumnCount = cols;
            grid.RowCount = rows + (n == 2 ? 1 : 0);
            for (int c = 0; c < cols; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            if (n == 2)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, TinggiPita(grid, 2)));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            }
            else
                for (int r = 0; r < rows; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            for (int k = 0; k < n; k++)
            {
                var sel = _cellHost[_selAktif[k]];
                sel.Visible = true;
                grid.Controls.Add(sel, k % cols, k / cols);
            }
        }
        finally { grid.ResumeLayout(true); }
        if (!_rasioTerpasang)
        {
            _rasioTerpasang = true;
            grid.Resize += (_, _) =>
            {
                if (_jumlahSelAktif == 2 && grid.RowStyles.Count > 0) grid.RowStyles[0].Height = TinggiPita(grid, 2);
            };
        }
    }

    private static Mat RenderPsuFrame(int w, int h)
    {
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.FromArgb(14, 18, 28));
            bool valid = (DateTime.Now - _psuAt).TotalSeconds < 3;
            using var lbl = new Font("Segoe UI", Math.Max(10, h / 18f), FontStyle.Bold);
            using var big = new Font("Consolas", Math.Max(16, h / 7f), FontStyle.Bold);
            g.DrawString("POWER SUPPLY M3005D", lbl, Brushes.LightGray, 10, 10);
            if (valid)
            {
                g.DrawString($"{_psuV:0.00} V", big, Brushes.LightGreen, 10, h / 3f);
                g.DrawString($"{_psuI:0.000} A", big, Brushes.Gold, 10, h / 3f + big.Height);
            }
            else g.DrawString("belum terhubung", lbl, Brushes.Orange, 10, h / 3f);
        }
        return BitmapToMat(bmp, w, h);
    }

    private static Mat RenderUsbAnalyzerFrame(int w, int h)
        => RenderTextFrame(w, h, "USB ANALYZER — klik MULAI di analyzer agar data masuk slot");

    /// <summary>Tab INJEKSI TEGANGAN yang sedang tampil (kurva + angka run), digambar ke sel.</summary>
    private static Mat RenderInjeksiFrame(int w, int h)
    {
        foreach (Form f in Application.OpenForms)
        {
            var tab = CariKontrol(f, "InjeksiTeganganTab");
            if (tab == null || !tab.Visible || tab.Width <= 4 || tab.Height <= 4) continue;
            using var bmp = new Bitmap(tab.Width, tab.Height);
            tab.DrawToBitmap(bmp, new Rectangle(0, 0, tab.Width, tab.Height));
            return BitmapToMat(bmp, w, h);
        }
        return RenderTextFrame(w, h, "INJEKSI TEGANGAN — buka tab INJEKSI TEGANGAN");
    }

    private static Control? CariKontrol(Control induk, string namaTipe)
    {
        if (induk.GetType().Name == namaTipe) return induk;
        foreach (Control c in induk.Controls)
            if (CariKontrol(c, namaTipe) is { } hit) return hit;
        return null;
    }

    /// <summary>LIVE ke RTMP (FB/YT/server sendiri) lewat ffmpeg, kolase sel aktif.</summary>
    private async Task StartRtmpLiveOnlyAsync()
    {
        if (!_liveSettings.Lengkap) EditLiveSettings();
        if (!_liveSettings.Lengkap)
        {
            _lblStatus.Text = "LIVE batal — isi RTMP / KEY dulu.";
            return;
        }
        if (!_recording) PrepareLiveLayout();
        int w = _quadW, h = _quadH;
        string url = _liveSettings.FullUrl;
        _lblStatus.ForeColor = Color.DarkBlue;
        _lblStatus.Text = "LIVE — menyambung ke RTMP…";
        var err = await Task.Run(() => _live.Start(url, w, h, RecordFps));
        if (err != null)
        {
            _lblStatus.ForeColor = Color.DarkOrange;
            _lblStatus.Text = "LIVE RTMP gagal: " + err;
            return;
        }
        _liveLayoutReady = true;
        if (!_timer.Enabled) _timer.Start();
        _btnLive.Text = "STOP LIVE";
        _btnLive.ForeColor = Color.DarkRed;
        _lblStatus.Text = $"LIVE RTMP {w}x{h} → {_liveSettings.Url}";
    }

    /// <summary>Nilai terpotong, atau label pengganti (NOTA, MERK, …) kalau kosong.</summary>
    private static string NilaiAtauLabel(string? value, string label)
    {
        var v = (value ?? "").Trim();
        return v.Length > 0 ? v : label;
    }

    /// <summary>Kamera di luar Windows: berkas video pengganti dari <c>data/config/kamera_rekam.txt</c>
    /// (satu path per baris = KAMERA 1, 2, …), lalu perangkat V4L2 <c>/dev/videoN</c>.</summary>
    private static List<string> KameraNonWindows()
    {
        var nama = KameraBerkas().Select(Path.GetFileName).ToList();
        if (nama.Count > 0) return nama!;
        try
        {
            foreach (var d in Directory.GetDirectories("/sys/class/video4linux", "video*").OrderBy(d => d.Length).ThenBy(d => d))
                nama.Add(File.ReadAllText(Path.Combine(d, "name")).Trim());
        }
        catch { }
        return nama!;
    }

    private static List<string> KameraBerkas()
    {
        try
        {
            var cfg = Path.Combine(AppDataPaths.Root, "config", "kamera_rekam.txt");
            return File.Exists(cfg)
                ? File.ReadAllLines(cfg).Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    private sealed class CamItem(int index, string label, int screen, IntPtr hwnd, string? proc)
    {
        public int Index { get; } = index;
        public string Label { get; } = label;
        public int Screen { get; } = screen;
        public IntPtr Hwnd { get; } = hwnd;
        public string? Proc { get; } = proc;
        public override string ToString() => Label;
    }

    private sealed class MicItem(string id, string name)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public override string ToString() => Name;
    }

    private sealed class NotaItem(LocalServisRecord rec)
    {
        public LocalServisRecord Rec { get; } = rec;
        public override string ToString()
        {
            var nota = FirstNonEmpty(Rec.NomerKasus, Rec.NoNota) ?? "?";
            var alat = string.Join(" ", new[] { Rec.Merk, Rec.Type }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            var pemilik = (Rec.NamaPemilik ?? "").Trim();
            return nota + (alat.Length > 0 ? " · " + alat : "") + (pemilik.Length > 0 ? " · " + pemilik : "");
        }
    }

    private sealed class AnalisaRow
    {
        public TextBox Analisa = null!;
        public ComboBox Aksi = null!;
        public TextBox Item = null!;
        public TextBox Biaya = null!;
        public Control Host = null!;
    }

    private enum RecordChoice { Simpan, Hapus, Ulangi }

    private sealed class PwKerja
    {
        public IntPtr Hwnd;
        public int W, H;
        public long Diminta;
        public bool Berjalan;
        public Mat? Siap;
    }

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT ptScreenPos; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool fIcon; public int xHotspot; public int yHotspot; public IntPtr hbmMask; public IntPtr hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DwmThumbnailProperties
    {
        public int Flags;
        public RECT Destination;
        public RECT Source;
        public byte Opacity;
        public int Visible;
        public int SourceClientAreaOnly;
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig] int CreateClassEnumerator(ref Guid clsidDeviceClass, out IEnumMoniker? ppEnumMoniker, int dwFlags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, out object pVar, IntPtr pErrorLog);
        [PreserveSig] int Write([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, ref object pVar);
    }
}
