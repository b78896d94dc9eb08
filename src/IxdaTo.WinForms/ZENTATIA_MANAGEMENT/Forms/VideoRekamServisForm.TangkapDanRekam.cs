/*
 * Captures frames for recording and starts, pauses and times the recording session. Window capture
 * tries PrintWindow first and falls back to copying the window's screen rectangle. Windows of
 * other processes are printed on one shared background thread, which serves registered windows in
 * turn from a dictionary guarded by PwKunci; callers take whichever frame it last finished.
 * Bitmaps and OpenCV Mats are converted through locked 24-bit pixel buffers, and the mouse cursor
 * is painted into captures. StartRecord opens one writer per active cell plus a combined grid
 * writer, and the form timer then refreshes the status through UpdateDur.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using IxdaTo.WinForms;
using OpenCvSharp;

namespace ZENTATIA_MANAGEMENT.Forms
{
    public sealed partial class VideoRekamServisForm : Form
{
    // Tangkap satu jendela: PrintWindow dulu, bila gagal salin dari layar.
    static Mat CaptureWindowHandle(IntPtr hwnd, int w, int h, bool tolakTertutupi = false)
    {
        if (hwnd == IntPtr.Zero) return null;
        // For a foreign window this returns null until the background thread has finished its
        // first frame, so the screen copy below covers that gap.
        var viaPrint = TryPrintWindowMat(hwnd, w, h);
        if (viaPrint != null) return viaPrint;
        try
        {
            // With tolakTertutupi set, a window for which ThermalVendorClient.TerTutupi returns
            // true yields null instead of a screen copy of whatever is drawn over it.
            if (tolakTertutupi && ThermalVendorClient.TerTutupi(hwnd)) return null;
            GetWindowRect(hwnd, out var r);
            // Width and height are clamped to at least 2 pixels, so a collapsed or invalid
            // rectangle still gives a valid Bitmap; the result is always stretched to w x h,
            // whatever the window's aspect ratio.
            int ww = Math.Max(2, r.Right - r.Left), wh = Math.Max(2, r.Bottom - r.Top);
            using var bmp = new Bitmap(ww, wh, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(r.Left, r.Top, 0, 0, bmp.Size);
                GambarKursor(g, new Rectangle(r.Left, r.Top, ww, wh), IntPtr.Zero);
            }
            return BitmapToMat(bmp, w, h);
        }
        catch { return null; }
    }

    // Jendela proses lain → PrintWindow dijalankan di thread latar, ambil hasil terakhir.
    static Mat TryPrintWindowMat(IntPtr hwnd, int w, int h)
    {
        if (hwnd == IntPtr.Zero) return null;
        // Windows of this process are printed synchronously; only foreign windows go through the
        // background queue.
        if (!JendelaAsing(hwnd)) return PrintWindowMat(hwnd, w, h);
        // Registering also refreshes the request time and target size, which keeps the entry from
        // being dropped as stale.
        var kerja = DaftarPw(hwnd, w, h);
        Mat siap;
        // The ready frame is taken and cleared under the lock, so the caller owns and must dispose
        // it, and the same frame is never returned twice.
        lock (PwKunci) { siap = kerja.Siap; kerja.Siap = null; }
        if (siap == null) return null;
        // The frame may have been printed at an earlier size if w or h changed since the last
        // request; it is then resized and the original is disposed.
        if (siap.Width == w && siap.Height == h) return siap;
        try
        {
            var hasil = siap.Resize(new OpenCvSharp.Size(w, h), 0, 0, InterpolationFlags.Linear);
            siap.Dispose();
            return hasil;
        }
        catch { siap.Dispose(); return null; }
    }

    static bool JendelaAsing(IntPtr hwnd)   // jendela milik proses lain?
    {
        try
        {
            // An invalid handle gives pid 0, which counts as not foreign, so it takes the
            // synchronous path.
            GetWindowThreadProcessId(hwnd, out int pid);
            return pid != 0 && pid != Environment.ProcessId;
        }
        catch { return false; }
    }

    static PwKerja DaftarPw(IntPtr hwnd, int w, int h)
    {
        lock (PwKunci)
        {
            if (!PwPeta.TryGetValue(hwnd, out var kerja))
            {
                kerja = new PwKerja { Hwnd = hwnd };
                PwPeta[hwnd] = kerja;
            }
            kerja.W = w; kerja.H = h;
            kerja.Diminta = Environment.TickCount64;
            // The worker is created lazily on the first foreign request and never stops;
            // IsBackground keeps it from holding the process open at exit.
            if (PwThread == null)
            {
                PwThread = new Thread(PwLoop) { IsBackground = true, Name = "PrintWindowLatar" };
                PwThread.Start();
            }
            return kerja;
        }
    }

    /// <summary>
    /// Unsigned so that after wrap-around the modulo below still gives a non-negative index.
    /// </summary>
    static uint PwGiliran;   // giliran jendela berikutnya (hanya dipakai thread latar)

    static void PwLoop()
    {
        while (true)
        {
            PwKerja kerja = null;
            var basi = new List<IntPtr>();
            var calon = new List<PwKerja>();
            long sekarang = Environment.TickCount64;
            lock (PwKunci)
            {
                foreach (var k in PwPeta.Values)
                {
                    // An entry being printed is never expired or picked again until its capture
                    // finishes.
                    if (k.Berjalan) continue;
                    // An entry not requested for over 3000 ms is dropped and its pending frame
                    // disposed. Removal happens after the loop because the dictionary cannot
                    // change while it is being enumerated.
                    if (sekarang - k.Diminta > 3000)   // tak diminta > 3 s → buang
                    {
                        if (k.Siap != null) { k.Siap.Dispose(); k.Siap = null; }
                        basi.Add(k.Hwnd);
                    }
                    else calon.Add(k);
                }
                foreach (var hwnd in basi) PwPeta.Remove(hwnd);
                if (calon.Count > 0)
                {
                    // Round robin over the remaining entries: with 3 candidates and PwGiliran at
                    // 7, index 7 % 3 = 1 is served, then 8 % 3 = 2 on the next pass.
                    kerja = calon[(int)(PwGiliran++ % (uint)calon.Count)];
                    kerja.Berjalan = true;
                }
            }
            // With nothing to print, the thread sleeps 20 ms rather than spinning.
            if (kerja == null) { Thread.Sleep(20); continue; }

            Mat frame = null;
            // PrintWindow runs outside the lock, so a slow or hung target window does not block
            // callers registering or collecting frames.
            try { frame = PrintWindowMat(kerja.Hwnd, kerja.W, kerja.H); } catch { }
            lock (PwKunci)
            {
                kerja.Berjalan = false;
                // Only a successful print replaces the pending frame; the older unclaimed frame is
                // disposed so just the newest is kept.
                if (frame != null) { kerja.Siap?.Dispose(); kerja.Siap = frame; }
            }
        }
    }

    static Mat PrintWindowMat(IntPtr hwnd, int w, int h)
    {
        if (hwnd == IntPtr.Zero) return null;
        try
        {
            GetWindowRect(hwnd, out var r);
            int ww = Math.Max(2, r.Right - r.Left), wh = Math.Max(2, r.Bottom - r.Top);
            // A fresh bitmap is used for each attempt, so a failed first attempt leaves nothing
            // behind for the second.
            foreach (uint flags in new uint[] { 2u, 0u })   // PW_RENDERFULLCONTENT dulu, lalu biasa
            {
                using var bmp = new Bitmap(ww, wh, PixelFormat.Format24bppRgb);
                using var g = Graphics.FromImage(bmp);
                var hdc = g.GetHdc();
                // BekuPantau.Masuk and Keluar bracket the PrintWindow call, and the finally runs
                // Keluar even if the call throws.
                BekuPantau.Masuk("PrintWindow");
                bool ok;
                try { ok = PrintWindow(hwnd, hdc, flags); }
                finally { BekuPantau.Keluar(); }
                // The HDC must be released before GambarKursor, because drawing the cursor gets
                // its own HDC from the same Graphics.
                g.ReleaseHdc(hdc);
                // A print is rejected if PrintWindow fails, if the sampled pixels are all dark, or
                // if ThermalVendorClient.Seragam returns true for the bitmap; after both attempts
                // fail the caller gets null.
                if (ok && !LooksBlack(bmp) && !ThermalVendorClient.Seragam(bmp))
                {
                    GambarKursor(g, new Rectangle(r.Left, r.Top, ww, wh), IntPtr.Zero);
                    return BitmapToMat(bmp, w, h);
                }
            }
            return null;
        }
        catch { return null; }
    }

    static Mat BitmapToMat(Bitmap bmp, int w, int h)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        Mat full;
        try
        {
            // A 24bppRgb bitmap stores pixels as B, G, R, which matches OpenCV's CV_8UC3 BGR
            // layout; passing Stride handles the row padding GDI+ adds.
            using var bungkus = Mat.FromPixelData(bmp.Height, bmp.Width, MatType.CV_8UC3, data.Scan0, data.Stride);
            // The wrapper only points into the locked bitmap memory, which becomes invalid after
            // UnlockBits, so it is cloned first.
            full = bungkus.Clone();
        }
        finally { bmp.UnlockBits(data); }
        // The result is always exactly w x h, stretched linearly with no letterboxing.
        var hasil = full.Resize(new OpenCvSharp.Size(w, h), 0, 0, InterpolationFlags.Linear);
        full.Dispose();
        return hasil;
    }

    // Gambar kursor mouse ke hasil tangkapan. jendelaSumber ≠ 0 → area = isi client jendela itu (diskalakan).
    static void GambarKursor(Graphics g, Rectangle area, IntPtr jendelaSumber = default)
    {
        try
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref ci)) return;
            // Returning here leaves the capture without a cursor when the cursor is hidden or has
            // no handle.
            if ((ci.flags & CursorShowing) == 0 || ci.hCursor == IntPtr.Zero) return;   // kursor tersembunyi
            double x, y, skala;
            if (jendelaSumber != IntPtr.Zero)
            {
                GetClientRect(jendelaSumber, out var rc);
                int cw = Math.Max(1, rc.Right - rc.Left);
                int ch = Math.Max(1, rc.Bottom - rc.Top);
                var asal = default(POINT);
                if (!ClientToScreen(jendelaSumber, ref asal)) return;
                // With a source window, the cursor is drawn only when it lies inside that window's
                // client area in screen coordinates.
                if (ci.ptScreenPos.X < asal.X || ci.ptScreenPos.Y < asal.Y ||
                    ci.ptScreenPos.X >= asal.X + cw || ci.ptScreenPos.Y >= asal.Y + ch) return;
                // The client area is fitted into the area keeping its aspect ratio and centred.
                // Example: client 800x600 into 640x360 gives k = min(0.8, 0.6) = 0.6, drawn size
                // 480x360, so x gains a left offset of (640 - 480) / 2 = 80.
                double k = Math.Min((double)area.Width / cw, (double)area.Height / ch);
                double dw = cw * k, dh = ch * k;
                x = (area.Width - dw) / 2 + (ci.ptScreenPos.X - asal.X) * k;
                y = (area.Height - dh) / 2 + (ci.ptScreenPos.Y - asal.Y) * k;
                // The icon scale never drops below half size, so the cursor stays visible in
                // heavily shrunk captures.
                skala = Math.Max(0.5, k);
            }
            else
            {
                // Without a source window the area is in screen coordinates, and the cursor
                // position is simply shifted to the capture's origin at unscaled size.
                if (!area.Contains(ci.ptScreenPos.X, ci.ptScreenPos.Y)) return;
                x = ci.ptScreenPos.X - area.Left;
                y = ci.ptScreenPos.Y - area.Top;
                skala = 1;
            }
            GambarIkonKursor(g, ci.hCursor, x, y, skala);
        }
        catch { }
    }

    static void GambarIkonKursor(Graphics g, IntPtr hKursor, double x, double y, double skala)
    {
        // GetIconInfo creates mask and colour bitmaps owned by the caller; the finally deletes
        // them on every path after this point.
        if (!GetIconInfo(hKursor, out var ii)) return;
        try
        {
            // The system cursor size is scaled and clamped to at least 8 pixels.
            int cx = Math.Max(8, (int)Math.Round(GetSystemMetrics(SmCxCursor) * skala));
            int cy = Math.Max(8, (int)Math.Round(GetSystemMetrics(SmCyCursor) * skala));
            // The scaled hotspot is subtracted so the cursor's active point, not its top-left
            // corner, lands on (x, y).
            int px = (int)Math.Round(x) - (int)Math.Round(ii.xHotspot * skala);
            int py = (int)Math.Round(y) - (int)Math.Round(ii.yHotspot * skala);
            var hdc = g.GetHdc();
            try { DrawIconEx(hdc, px, py, hKursor, cx, cy, 0, IntPtr.Zero, DiNormal); }
            finally { g.ReleaseHdc(hdc); }
        }
        finally
        {
            if (ii.hbmMask != IntPtr.Zero) DeleteObject(ii.hbmMask);
            if (ii.hbmColor != IntPtr.Zero) DeleteObject(ii.hbmColor);
        }
    }

    Mat CaptureScreen(int screenIndex)
    {
        try
        {
            var screens = Screen.AllScreens;
            // An out-of-range screen index yields null rather than an exception.
            if (screenIndex < 0 || screenIndex >= screens.Length) return null;
            var bounds = screens[screenIndex].Bounds;
            using var bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
                // This runs after the screen copy and before the cursor, so the cursor is painted
                // on top of whatever it adds.
                PaintWindowsBeneathOwn(g, bounds.Location);
                GambarKursor(g, bounds, IntPtr.Zero);
            }
            return BitmapToMat(bmp, CamW, CamH);
        }
        catch { return null; }
    }

    static bool LooksBlack(System.Drawing.Bitmap bmp)   // frame gelap = jendela diminimize/ditutup
    {
        int w = bmp.Width, h = bmp.Height;
        // About a 7 x 7 grid of pixels is sampled, centred in each step. Example: width 700 gives
        // step 100 and samples x = 50, 150, ... 650. Any channel above 20 at any sample means the
        // frame is not black.
        int stepX = Math.Max(1, w / 7), stepY = Math.Max(1, h / 7);
        for (int y = stepY / 2; y < h; y += stepY)
            for (int x = stepX / 2; x < w; x += stepX)
            {
                var c = bmp.GetPixel(x, y);
                if (c.R > 20 || c.G > 20 || c.B > 20) return false;
            }
        return true;
    }

    static Bitmap MatToBitmap(Mat frame)
    {
        Mat rgb = null;
        var src = frame;
        // A one-channel frame is treated as grayscale and any other non-CV_8UC3 frame as BGRA; the
        // converted copy is disposed in the finally.
        if (frame.Type() != MatType.CV_8UC3)
        {
            rgb = frame.Channels() == 1
                ? frame.CvtColor(ColorConversionCodes.GRAY2BGR)
                : frame.CvtColor(ColorConversionCodes.BGRA2BGR);
            src = rgb;
        }
        var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            int rowBytes = src.Width * 3;
            var buf = new byte[rowBytes];
            // Copying row by row through buf handles the Mat step and the bitmap stride differing
            // because of padding. The caller owns the returned bitmap.
            for (int y = 0; y < src.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(src.Data + y * (int)src.Step(), buf, 0, rowBytes);
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, data.Scan0 + y * data.Stride, rowBytes);
            }
        }
        finally { bmp.UnlockBits(data); rgb?.Dispose(); }
        return bmp;
    }

    // ---- mulai/jeda/stop rekaman ----

    void StartRecord()
    {
        if (_recording) return;
        // ApplyCustomRecordName runs only when _record is null, so a name already set is kept.
        if (_record == null) ApplyCustomRecordName();   // auto sesaat sebelum rekam; manual tetap dipakai
        // One timestamp is shared by every file of this session, so cell, quad and audio files
        // sort and pair together.
        var ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var any = false;
        DiagLog("=== REKAM mulai " + ts);
        for (int i = 0; i < 4; i++)
        {
            var cap = _caps[i];
            bool screenSlot = _camEnabled[i] && IsScreenSource(_screenIdx[i]);
            bool alive = _camEnabled[i] && cap != null && cap.IsOpened();
            // A slot is recorded if it is enabled and is either a screen source or a camera that
            // is open.
            if (!screenSlot && !alive) continue;   // sel kosong / kamera tak hidup → skip

            try
            {
                int gw = CamW, gh = CamH;
                if (alive)
                {
                    gw = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                    gh = (int)cap.Get(VideoCaptureProperties.FrameHeight);
                    if (gw <= 0 || gh <= 0) { gw = CamW; gh = CamH; }
                    // Get() kamera hanya TEBAKAN. Buka writer pakai ukuran FRAME NYATA —
                    // frame lalu tepat seukuran → tak ada Resize/dropFrame/stretch.
                    int gwG = gw, ghG = gh;
                    // The writer size is taken from a frame actually read; if none arrives, the
                    // camera is released and reopened once and read again with a larger argument.
                    // The writer is still opened with whatever size results.
                    if (!TryReadFrame(cap, 8, ref gw, ref gh))
                    {
                        DiagLog($"sel{i+1}: kamera belum memberi frame → buka ulang sebelum rekam");
                        try { cap.Release(); cap.Dispose(); } catch { }
                        cap = _caps[i] = TryOpen(_camIndex[i], false);
                        if (cap == null || !TryReadFrame(cap, 12, ref gw, ref gh))
                            DiagLog($"sel{i+1}: kamera tetap tidak memberi frame");
                        else DiagLog($"sel{i+1}: kamera siap setelah buka ulang ({gw}x{gh})");
                    }
                    else if (gw != gwG || gh != ghG)
                        DiagLog($"sel{i+1}: Get={gwG}x{ghG} frame nyata {gw}x{gh} → pakai frame nyata");
                }

                var name = screenSlot ? $"layar{i+1}" : $"cam{i+1}";
                var path = Path.Combine(_saveDir, BuildRecordFileName(name, ts));
                var w = OpenWaFriendlyWriter(path, gw, gh);
                // Per-slot counters and timestamps are reset only when its writer opened; a failed
                // writer is disposed and leaves the slot empty.
                if (w != null && w.IsOpened())
                {
                    _writers[i] = w;
                    _recordPaths[i] = path;
                    _writerSize[i] = new System.Drawing.Size(gw, gh);   // ukuran frame nyata → WriteFrame = PASS THROUGH
                    _framesWritten[i] = 0; _emptyGrabs[i] = 0; _sizeWarned[i] = false;
                    _reopenTries[i] = 0; _lastFrameAt[i] = DateTime.Now;
                    DiagLog($"sel{i+1}: {name} writer {gw}x{gh} → {Path.GetFileName(path)}");
                    any = true;
                }
                else { DiagLog($"sel{i+1}: {name} writer GAGAL dibuka ({gw}x{gh})"); w?.Dispose(); }
            }
            catch { }
        }
        // With no writer open, recording state, audio and buttons are left untouched.
        if (!any)
        {
            _lblStatus.Text = "Tidak ada kamera aktif untuk merekam.";
            return;
        }

        // Rekam quad — AKTIF untuk semua sel yang punya writer:
        // 1 sel = 1x1, 2 sel = 2x1, 3 sel = 3x1, 4 sel = 2x2.
        var filled = new List<int>();
        // Filled cells are packed in slot order. Example: slots 0, 2 and 3 give 3 columns by 1
        // row, at columns 0, 1 and 2; four slots give a 2 x 2 grid where index k sits at column k
        // % 2 and row k / 2.
        for (int i = 0; i < 4; i++) if (_writers[i] != null) filled.Add(i);
        _quadCellW = CamW; _quadCellH = CamH;   // selalu FULL — tak ada perubahan ukuran
        _quadCols = filled.Count == 3 ? 3
                  : filled.Count <= 1 ? 1 : 2;
        int gridRows = filled.Count == 3 ? 1 : filled.Count <= 2 ? 1 : 2;
        _quadW = CamW * _quadCols; _quadH = CamH * gridRows;  // ukuran penuh
        // Slots without a writer keep column and row -1.
        for (int i = 0; i < 4; i++) _quadCellCol[i] = _quadCellRow[i] = -1;
        for (int k = 0; k < filled.Count; k++)
        { _quadCellCol[filled[k]] = k % _quadCols; _quadCellRow[filled[k]] = k / _quadCols; }
        try
        {
            _quadPath = Path.Combine(_saveDir, BuildRecordFileName("quad", ts));
            _quadWriter = OpenWaFriendlyWriter(_quadPath, _quadW, _quadH);
            // If the quad writer cannot be opened it stays null and recording continues with the
            // per-cell files only.
            if (_quadWriter == null || !_quadWriter.IsOpened()) { _quadWriter?.Dispose(); _quadWriter = null; }
        }
        catch { _quadWriter = null; }
        _quadFramesWritten = 0;
        _tkTicks = 0; _tkTotal = _tkGrab = _tkWrite = _tkQuad = _tkDue = 0; _lastPreviewMs = 0;

        _recording = true;
        _recordPaused = false;
        _recordSw.Restart();
        StartAudioCapture(ts);
        _chkAudio.Enabled = _cmbSumberAudio.Enabled = _cmbMic.Enabled = _chkMonitor.Enabled = false;
        _btnStart.Enabled = false;
        _btnPause.Enabled = true; _btnPause.Text = "PAUSE";
        _btnStop.Enabled = true;
        _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
        // The handler is removed before adding it, so repeated starts never subscribe UpdateDur
        // twice.
        _timer.Tick -= UpdateDur; _timer.Tick += UpdateDur;
    }

    // JEDA/LANJUT: hanya pause catat + jam rekam — kamera TETAP live, preview tak berhenti.
    void TogglePause()
    {
        if (!_recording) return;
        // Pausing stops the stopwatch, so the elapsed time shown excludes paused periods; the
        // audio capture is paused in step with it.
        _recordPaused = !_recordPaused;
        if (_audioCapture != null) _audioCapture.Paused = _recordPaused;
        if (_recordPaused)
        { _recordSw.Stop(); _btnPause.Text = "LANJUTKAN";
          _lblStatus.ForeColor = System.Drawing.Color.DarkOrange;
          // The status is set immediately here; UpdateDur then keeps it current on each tick while
          // paused.
          _lblStatus.Text = "JEDA  " + _recordSw.Elapsed.ToString("mm\\:ss") + "  — rekaman tidak ditulis (live tetap jalan)"; }
        else
        { _recordSw.Start(); _btnPause.Text = "PAUSE"; _lblStatus.ForeColor = System.Drawing.Color.DarkRed; }
    }

    void UpdateDur(object s, EventArgs e)
    {
        if (!_recording) return;
        if (_recordPaused)
        { _lblStatus.Text = "JEDA  " + _recordSw.Elapsed.ToString("mm\\:ss") + "  — rekaman tidak ditulis (live tetap jalan)"; return; }
        // The audio suffix is omitted when there is no audio capture; it shows ON when either the
        // system or mic WAV path exists, otherwise GAGAL.
        _lblStatus.Text = "● MEREKAM  " + _recordSw.Elapsed.ToString("mm\\:ss") +
            (_audioCapture == null ? "" : (_audioCapture.SystemWavPath!=null || _audioCapture.MicWavPath!=null ? "  · SUARA ON" : "  · SUARA GAGAL"));
        PerbaruiMeterMic();
    }
}
}
