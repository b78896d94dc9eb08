/*
 * Builds the per-slot frames for the recording grid from other windows and from forms in this
 * process, falling back to drawn placeholder frames when a source is missing. CaptureWindowSlot is
 * the shared path: PrintWindow first, then, if the slot's preview cell is really visible, a DWM
 * thumbnail shown inside that cell and read back from screen pixels, and finally a capture of the
 * target window's screen region. The per-slot arrays _thumb, _thumbSrc, _thumbBad and _thumbLogAt
 * hold the state between frames, and all of them are indexed by the same slot number as _preview.
 * Visible popups that belong to the same process are drawn over the main capture so dialogs also
 * appear in the recording.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZENTATIA_MANAGEMENT.Forms
{
    public sealed partial class VideoRekamServisForm
    {
        /// <summary>Gambar isi jendela program (wilayah layar jendela) di-scale ke slot.</summary>
        private OpenCvSharp.Mat? CaptureProgramWindow(int slot, int w, int h)
        {
            // A zero handle returns null, so this method gives no frame at all. The other capture
            // methods return a drawn placeholder instead.
            IntPtr hwnd = FindProcessWindowHwnd(_windowProc[slot]);
            if (hwnd == IntPtr.Zero) return null;
            var frame = CaptureWindowSlot(slot, hwnd, w, h);
            // The overlay changes the frame in place, so it runs only when a frame exists.
            if (frame != null) OverlaySiblingWindows(frame, hwnd, w, h);
            return frame;
        }

        /// <summary>Jendela lain dari proses yang sama (popup) yang sedang tampak
        /// ditempel di atas tangkapan utama; posisi dan ukurannya diskalakan
        /// relatif ke jendela utama.</summary>
        private void OverlaySiblingWindows(OpenCvSharp.Mat mat, IntPtr mainHwnd, int w, int h)
        {
            try
            {
                // The main window rectangle, in screen coordinates, is both the origin for the
                // popup offsets and the base for the scale factors.
                if (!GetWindowRect(mainHwnd, out var mr)) return;
                int mainW = mr.Right - mr.Left, mainH = mr.Bottom - mr.Top;
                if (mainW <= 0 || mainH <= 0) return;
                GetWindowThreadProcessId(mainHwnd, out int pid);
                // Example: a 1920x1080 main window in a 640x360 slot gives sx = sy = 1/3. A popup
                // at offset (300,150) with size 600x300 is then drawn at (100,50) with size
                // 200x100.
                double sx = (double)w / mainW, sy = (double)h / mainH;

                // The Mat is turned into a GDI+ bitmap so the popups can be drawn with Graphics.
                // The result goes back into the same Mat further down.
                using var bmp = MatToBitmap(mat);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // The callback returns true on every path, so the enumeration always walks all
                    // top-level windows and never stops early.
                    EnumWindows((h2, _) =>
                    {
                        try
                        {
                            // The main window itself is skipped, otherwise it would be pasted over
                            // its own capture.
                            if (h2 == mainHwnd || !IsWindowVisible(h2)) return true;
                            GetWindowThreadProcessId(h2, out int pid2);
                            if (pid2 != pid) return true;
                            if (!GetWindowRect(h2, out var r)) return true;
                            int ow = r.Right - r.Left, oh = r.Bottom - r.Top;
                            // Windows 4 pixels or smaller in either direction are skipped.
                            if (ow <= 4 || oh <= 4) return true;

                            using var off = new System.Drawing.Bitmap(ow, oh, PixelFormat.Format24bppRgb);
                            using (var og = System.Drawing.Graphics.FromImage(off))
                            {
                                IntPtr odc = og.GetHdc();
                                // Flag 2 is PW_RENDERFULLCONTENT. The HDC is released before the
                                // bitmap is used, and a window that fails to print is skipped
                                // rather than pasted as a blank box.
                                bool printed = PrintWindow(h2, odc, 2);
                                og.ReleaseHdc(odc);
                                if (!printed) return true;
                            }
                            // The position is relative to the main window's top-left corner and
                            // then scaled. The size is kept at least 1 pixel so a very small popup
                            // does not become zero-sized.
                            g.DrawImage(off, (int)((r.Left - mr.Left) * sx), (int)((r.Top - mr.Top) * sy),
                                Math.Max(1, (int)(ow * sx)), Math.Max(1, (int)(oh * sy)));
                        }
                        catch { }
                        return true;
                    }, IntPtr.Zero);
                }

                // CopyTo writes into the caller's Mat, so the caller's reference sees the overlay.
                // If any step throws, the outer catch leaves the original frame unchanged.
                using var merged = BitmapToMat(bmp, w, h);
                merged.CopyTo(mat);
            }
            catch { }
        }

        /// <summary>Snapshot AlatUkurTab di program ini; kalau tak tersedia →
        /// nilai terakhir alat ukur, atau keterangan belum terhubung.</summary>
        private OpenCvSharp.Mat RenderMeterFrame(int w, int h)
        {
            // Current may be null when the tab is not open. In that case the text fallback below
            // is used.
            var tab = IxdaTo.WinForms.AlatUkurTab.Current;
            System.Drawing.Bitmap? snap = null;
            try
            {
                // The snapshot runs through Invoke on the tab's UI thread. Any failure, including
                // a disposed tab, leaves snap null and leads to the text fallback.
                if (tab != null && !tab.IsDisposed)
                    snap = (System.Drawing.Bitmap?)tab.Invoke(SnapshotAlatUkurComposite);
            }
            catch { }
            var bmp = new System.Drawing.Bitmap(w, h);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.FromArgb(14, 18, 28));
                if (snap != null)
                {
                    // The snapshot is scaled to fit inside the slot and centred. Example: 800x600
                    // into 640x360 gives sc = min(0.8, 0.6) = 0.6, so it is drawn at 480x360 with
                    // an x offset of 80.
                    double sc = Math.Min(w / (double)snap.Width, h / (double)snap.Height);
                    int dw = (int)(snap.Width * sc), dh = (int)(snap.Height * sc);
                    g.DrawImage(snap, (w - dw) / 2, (h - dh) / 2, dw, dh);
                    snap.Dispose();
                }
                else
                {
                    // The last reading counts as live only if it is under 3 seconds old. Older
                    // readings show the orange notice instead of the value.
                    bool valid = (DateTime.Now - IxdaTo.WinForms.AlatUkurTab.LastAt).TotalSeconds < 3;
                    // Font sizes follow the slot height. With h = 360 the label is 20 pt and the
                    // value is 72 pt. The minimums of 10 and 16 apply to small slots.
                    using var lbl = new System.Drawing.Font("Segoe UI",
                        Math.Max(10, h / 18f), System.Drawing.FontStyle.Bold);
                    using var big = new System.Drawing.Font("Consolas",
                        Math.Max(16, h / 5f), System.Drawing.FontStyle.Bold);
                    g.DrawString("SANWA CD800a  " + IxdaTo.WinForms.AlatUkurTab.LastFunc, lbl,
                        System.Drawing.Brushes.LightGray, 10, 10);
                    g.DrawString(valid
                            ? IxdaTo.WinForms.AlatUkurTab.LastText + " " + IxdaTo.WinForms.AlatUkurTab.LastUnit
                            : "belum terhubung (tab ALAT UKUR)",
                        valid ? big : lbl,
                        valid ? System.Drawing.Brushes.LightGreen : System.Drawing.Brushes.Orange,
                        10, h / 3f);
                }
            }
            return BitmapToMat(bmp, w, h);
        }

        /// <summary>Snapshot AlatUkurTab di dalam program ini ditempel ke slot
        /// kisi; kalau tak tersedia → nilai terakhir atau placeholder.</summary>
        private OpenCvSharp.Mat RenderAlatUkurFrame(int w, int h)
        {
            // Same steps as RenderMeterFrame; only the header text and the offline message differ.
            System.Drawing.Bitmap? snap = null;
            try
            {
                var tab = IxdaTo.WinForms.AlatUkurTab.Current;
                if (tab != null && !tab.IsDisposed)
                    snap = (System.Drawing.Bitmap?)tab.Invoke(SnapshotAlatUkurComposite);
            }
            catch { }
            var bmp = new System.Drawing.Bitmap(w, h);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.FromArgb(14, 18, 28));
                if (snap != null)
                {
                    double sc = Math.Min(w / (double)snap.Width, h / (double)snap.Height);
                    int dw = (int)(snap.Width * sc), dh = (int)(snap.Height * sc);
                    g.DrawImage(snap, (w - dw) / 2, (h - dh) / 2, dw, dh);
                    snap.Dispose();
                }
                else
                {
                    bool valid = (DateTime.Now - IxdaTo.WinForms.AlatUkurTab.LastAt).TotalSeconds < 3;
                    using var lbl = new System.Drawing.Font("Segoe UI",
                        Math.Max(10, h / 18f), System.Drawing.FontStyle.Bold);
                    using var big = new System.Drawing.Font("Consolas",
                        Math.Max(16, h / 5f), System.Drawing.FontStyle.Bold);
                    g.DrawString("ASISTEN — ALAT UKUR", lbl, System.Drawing.Brushes.LightGray, 10, 10);
                    g.DrawString(valid
                            ? IxdaTo.WinForms.AlatUkurTab.LastText + " " + IxdaTo.WinForms.AlatUkurTab.LastUnit
                            : "tab ALAT UKUR belum tampil",
                        valid ? big : lbl,
                        valid ? System.Drawing.Brushes.LightGreen : System.Drawing.Brushes.Orange,
                        10, h / 3f);
                }
            }
            return BitmapToMat(bmp, w, h);
        }

        /// <summary>
        /// Must run on the tab's UI thread, which is why it is called through Invoke. The caller
        /// receives the bitmap and disposes it after drawing.
        /// </summary>
        private System.Drawing.Bitmap? SnapshotAlatUkurComposite()
        {
            var tab = IxdaTo.WinForms.AlatUkurTab.Current;
            // A tab 4 pixels or smaller in either direction yields null, which sends the caller to
            // its text fallback.
            if (tab == null || tab.IsDisposed || tab.Width <= 4 || tab.Height <= 4) return null;
            var bmp = new System.Drawing.Bitmap(tab.Width, tab.Height);
            tab.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, tab.Width, tab.Height));

            // The tab's screen origin converts popup screen rectangles into snapshot coordinates.
            var origin = tab.PointToScreen(System.Drawing.Point.Empty);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            // Popups are drawn first, so the assistant overlay ends up on top of them.
            PaintProcessDialogs(g, origin);
            using var overlay = tab.SnapshotAsistenOverlay();
            if (overlay != null) g.DrawImage(overlay, 0, 0);

            return bmp;
        }

        /// <summary>Gambar jendela popup lain dari proses yang sama di atas
        /// snapshot tab, pada posisi relatifnya di layar.</summary>
        private void PaintProcessDialogs(System.Drawing.Graphics g, System.Drawing.Point origin)
        {
            int myPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            // The process's main window is excluded, so the window hosting the tab is not pasted
            // over the snapshot.
            IntPtr mainHwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            EnumWindows((h, _) =>
            {
                try
                {
                    if (h == mainHwnd || !IsWindowVisible(h)) return true;
                    GetWindowThreadProcessId(h, out int pid);
                    if (pid != myPid) return true;
                    if (!GetWindowRect(h, out var r)) return true;
                    int w = r.Right - r.Left, d = r.Bottom - r.Top;
                    if (w <= 4 || d <= 4) return true;

                    using var off = new System.Drawing.Bitmap(w, d, PixelFormat.Format24bppRgb);
                    using (var og = System.Drawing.Graphics.FromImage(off))
                    {
                        IntPtr odc = og.GetHdc();
                        bool printed = PrintWindow(h, odc, 2);
                        og.ReleaseHdc(odc);
                        if (!printed) return true;
                    }
                    // The offsets are not scaled, because the snapshot has the tab's own pixel
                    // size.
                    g.DrawImage(off, r.Left - origin.X, r.Top - origin.Y, w, d);
                }
                catch { }
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>Jendela PSU untuk nota aktif; belum terbuka → dibuka dan
        /// sementara diganti gambar PSU.</summary>
        private OpenCvSharp.Mat CapturePsuWindow(int slot, int w, int h)
        {
            // With no PSU window, one is opened for the active nota and a drawn PSU frame is
            // returned this time. A later frame can then capture the real window.
            var psu = PsuM3005DForm.Current;
            if (psu == null || psu.IsDisposed)
            {
                try { PsuM3005DForm.Open(null, _nota); } catch { }
                return RenderPsuFrame(w, h);
            }
            // The nota is reselected on every frame so the window stays on the active nota.
            // Failures are ignored.
            try { psu.SelectNota(_nota); } catch { }
            // CaptureWindowSlot also returns null during its black-thumbnail grace period, so the
            // placeholder is shown in that case too.
            return CaptureWindowSlot(slot, psu.Handle, w, h) ?? RenderPsuFrame(w, h);
        }

        /// <summary>Jendela USB analyzer; belum terbuka → dibuka untuk nota
        /// aktif dan sementara diganti gambar penggantinya.</summary>
        private OpenCvSharp.Mat CaptureUsbAnalyzerWindow(int slot, int w, int h)
        {
            ZALDELIA.ProgramServis.UsbAnalyzerForm? usb = null;
            // The first open analyzer form whose handle exists is used.
            foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
            {
                if (f is ZALDELIA.ProgramServis.UsbAnalyzerForm uf && !uf.IsDisposed && uf.IsHandleCreated)
                { usb = uf; break; }
            }
            if (usb == null)
            {
                try { OpenUsbAnalyzerBoundToOpenNota(); } catch { }
                return RenderUsbAnalyzerFrame(w, h);
            }
            return CaptureWindowSlot(slot, usb.Handle, w, h) ?? RenderUsbAnalyzerFrame(w, h);
        }

        /// <summary>Jendela HASIL UKUR; popup ukur miliknya yang sedang tampak
        /// ditangkap lebih dulu.</summary>
        private OpenCvSharp.Mat CaptureHasilUkurWindow(int slot, int w, int h)
        {
            IxdaTo.WinForms.HasilUkurForm? host = null;
            foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
            {
                if (f is IxdaTo.WinForms.HasilUkurForm hf && !hf.IsDisposed && hf.IsHandleCreated)
                { host = hf; break; }
            }
            if (host == null)
                return RenderTextFrame(w, h, "HASIL UKUR belum terbuka — buka lewat ALAT UKUR / SIMPAN HASIL UKUR");
            // A visible measurement popup takes priority over the host. The slot's thumbnail is
            // released first so it no longer shows the host window.
            var dialog = DialogMilikForm(host);
            if (dialog != null)
            {
                ReleaseThumb(slot);
                var captured = CaptureWindowHandle(dialog.Handle, w, h, false);
                // If the popup capture fails, the code falls through to capturing the host window.
                if (captured != null) return captured;
            }
            return CaptureWindowSlot(slot, host.Handle, w, h) ?? RenderTextFrame(w, h, "HASIL UKUR");
        }

        /// <summary>Popup ukur milik form induk yang sedang tampak (null kalau
        /// tidak ada).</summary>
        private static System.Windows.Forms.Form? DialogMilikForm(System.Windows.Forms.Form induk)
        {
            // The loop keeps overwriting popup, so the last matching form in OpenForms order wins.
            System.Windows.Forms.Form? popup = null;
            foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
            {
                // Only visible forms owned directly by induk are considered.
                if (f.IsDisposed || !f.IsHandleCreated || !f.Visible || f.Owner != induk) continue;
                // Popup ukur: SimpanUkurForm, ZoomFotoForm & HasilUkurListForm;
                // yang terakhir ditemukan yang dipakai.
                if (f is IxdaTo.WinForms.SimpanUkurForm || f is IxdaTo.WinForms.ZoomFotoForm || f is IxdaTo.WinForms.HasilUkurListForm)
                    popup = f;
            }
            return popup;
        }

        /// <summary>
        /// Draws centred gray text on the same dark background as the other placeholder frames.
        /// </summary>
        private static OpenCvSharp.Mat RenderTextFrame(int w, int h, string text)
        {
            var bmp = new System.Drawing.Bitmap(w, h);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.FromArgb(14, 18, 28));
                using var font = new System.Drawing.Font("Segoe UI", 14);
                var sz = g.MeasureString(text, font);
                g.DrawString(text, font, System.Drawing.Brushes.Gray, (w - sz.Width) / 2, (h - sz.Height) / 2);
            }
            return BitmapToMat(bmp, w, h);
        }

        /// <summary>Isi jendela untuk slot: PrintWindow lebih dulu, lalu DWM
        /// thumbnail di sel preview, turun ke tangkapan wilayah layar jendela.</summary>
        private OpenCvSharp.Mat? CaptureWindowSlot(int slot, IntPtr hwnd, int w, int h)
        {
            // Step 1: a successful PrintWindow drops any thumbnail for the slot and resets its
            // black-frame counter.
            var m = TryPrintWindowMat(hwnd, w, h);
            if (m != null)
            {
                ReleaseThumb(slot);
                _thumbBad[slot] = 0;
                return m;
            }

            // Step 2: the thumbnail path reads screen pixels, so a covered cell would record the
            // covering window. A covered cell therefore skips straight to the window-region
            // capture.
            if (!SelTampakDiLayar(slot))
            {
                ReleaseThumb(slot);
                ThumbLog(slot, hwnd, "sel tertutup jendela lain → capture wilayah jendela target");
                return CaptureWindowHandle(hwnd, w, h, true);
            }

            if (EnsureThumb(slot, hwnd))
            {
                var cell = CaptureCellPixels(slot, w, h);
                if (cell != null && !MatLooksBlack(cell))
                {
                    _thumbBad[slot] = 0;
                    return cell;
                }
                cell?.Dispose();
                // Thumbnail bisa hitam sesaat; baru menyerah setelah 20 frame.
                if (++_thumbBad[slot] < 20) return null;
                ThumbLog(slot, hwnd, "thumbnail hitam >20 frame → fallback wilayah layar");
                ReleaseThumb(slot);
            }
            else
            {
                ThumbLog(slot, hwnd, "EnsureThumb gagal → fallback wilayah layar");
            }
            return CaptureWindowHandle(hwnd, w, h, true); // fallback: wilayah layar jendela target
        }

        /// <summary>Hitam padat? (thumbnail DWM yang belum tergambar tampak
        /// hitam).</summary>
        private static bool MatLooksBlack(OpenCvSharp.Mat m)
        {
            // Average of the first three channel means; below 12 out of 255 counts as black.
            // Example: means (10,12,11) give 11, so the frame is treated as black.
            var mean = OpenCvSharp.Cv2.Mean(m);
            return (mean.Val0 + mean.Val1 + mean.Val2) / 3 < 12;
        }

        /// <summary>Catatan diagnostik per-sel ke rekam_thumb.log (maks. satu
        /// baris tiap 5 detik per sel).</summary>
        private void ThumbLog(int slot, IntPtr hwnd, string msg)
        {
            try
            {
                var now = DateTime.Now;
                // _thumbLogAt keeps one timestamp per slot, so each slot writes at most one line
                // every 5 seconds.
                if ((now - _thumbLogAt[slot]).TotalSeconds < 5) return;
                _thumbLogAt[slot] = now;
                var path = Path.Combine(AppDataPaths.Root, "rekam_thumb.log");
                File.AppendAllText(path, $"[{now:HH:mm:ss}] sel{slot + 1} hwnd={hwnd}: {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// Unlike ThumbLog, this log is not throttled and uses millisecond timestamps.
        /// </summary>
        private static void DiagLog(string msg)
        {
            try
            {
                var path = Path.Combine(AppDataPaths.Root, "rekam_diag.log");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        /// <summary>DWM thumbnail: jendela sumber ditampilkan DWM di picturebox
        /// sel, diskalakan proporsional di tengahnya.</summary>
        private bool EnsureThumb(int slot, IntPtr srcHwnd)
        {
            var dest = _preview[slot];
            // The cell needs a created handle and a width of at least 8 pixels before a thumbnail
            // can be registered on it.
            if (dest == null || !dest.IsHandleCreated || dest.ClientSize.Width < 8) return false;
            IntPtr destH = dest.Handle;

            // The thumbnail is registered again only when the source window changed or none
            // exists. The old registration is released first.
            if (_thumbSrc[slot] != srcHwnd || _thumb[slot] == IntPtr.Zero)
            {
                ReleaseThumb(slot);
                // A nonzero HRESULT means failure. Both handles are cleared, so the next call
                // tries to register again.
                int reg = DwmRegisterThumbnail(destH, srcHwnd, out var th);
                if (reg != 0)
                {
                    ThumbLog(slot, srcHwnd, $"DwmRegisterThumbnail gagal hr=0x{reg:x8}");
                    _thumb[slot] = IntPtr.Zero;
                    _thumbSrc[slot] = IntPtr.Zero;
                    return false;
                }
                _thumb[slot] = th;
                _thumbSrc[slot] = srcHwnd;
            }

            // The return value is ignored, and Math.Max(1, …) keeps the sizes from being zero for
            // the division below.
            GetClientRect(srcHwnd, out var srcRect);
            int srcW = Math.Max(1, srcRect.Right - srcRect.Left);
            int srcH = Math.Max(1, srcRect.Bottom - srcRect.Top);
            int cw = dest.ClientSize.Width, ch = dest.ClientSize.Height;
            // Example: a 1920x1080 source in a 400x300 cell gives s = min(0.208, 0.278) = 0.208,
            // so the size is 400x225. The destination rectangle is then (0,37)-(400,262).
            double s = Math.Min((double)cw / srcW, (double)ch / srcH);
            int dw = Math.Max(2, (int)(srcW * s)), dh = Math.Max(2, (int)(srcH * s));

            var props = new DwmThumbnailProperties
            {
                // RECTDESTINATION | OPACITY | VISIBLE | SOURCECLIENTAREAONLY
                Flags = DwmTnpRectDest | DwmTnpOpacity | DwmTnpVisible | DwmTnpSrcClient,
                Destination = new RECT { Left = (cw - dw) / 2, Top = (ch - dh) / 2, Right = (cw + dw) / 2, Bottom = (ch + dh) / 2 },
                Source = srcRect,
                Opacity = 255,
                Visible = 1,
                SourceClientAreaOnly = 1,
            };
            // Returns true only when the properties update gives HRESULT 0.
            return DwmUpdateThumbnailProperties(_thumb[slot], ref props) == 0;
        }

        /// <summary>Tangkap tepat wilayah picturebox sel di layar (isi DWM
        /// thumbnail) beserta kursor.</summary>
        private OpenCvSharp.Mat? CaptureCellPixels(int slot, int w, int h)
        {
            var pb = _preview[slot];
            try
            {
                // This copies what is actually on screen over the picturebox, which is why the
                // visibility check runs before this path.
                var r = pb.RectangleToScreen(pb.ClientRectangle);
                if (r.Width < 8 || r.Height < 8) return null;
                using var bmp = new System.Drawing.Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(r.Left, r.Top, 0, 0, bmp.Size);
                    // The cursor is drawn with the thumbnail's source window as its reference.
                    GambarKursor(g, r, _thumbSrc[slot]);
                }
                return BitmapToMat(bmp, w, h);
            }
            catch { return null; }
        }

        /// <summary>
        /// Safe to call repeatedly: both handles are zeroed whether or not a thumbnail existed.
        /// </summary>
        private void ReleaseThumb(int slot)
        {
            if (_thumb[slot] != IntPtr.Zero)
                try { DwmUnregisterThumbnail(_thumb[slot]); } catch { }
            _thumb[slot] = IntPtr.Zero;
            _thumbSrc[slot] = IntPtr.Zero;
        }

        /// <summary>Sel benar-benar tampak pada layar dan tak didominasi jendela lain
        /// (titik tengah sel tak ditutupi jendela lain yang lebih di depan).</summary>
        private bool SelTampakDiLayar(int slot)
        {
            try
            {
                // A hidden or disposed form counts as not visible.
                if (IsDisposed || !Visible) return false;
                var pb = _preview[slot];
                if (pb == null || !pb.IsHandleCreated || !pb.Visible) return false;
                var r = pb.RectangleToScreen(pb.ClientRectangle);
                // Sel terlalu kecil dianggap tidak tampak.
                if (r.Width < 16 || r.Height < 16) return false;
                // Only the centre point is tested, so a window covering another part of the cell
                // is not detected.
                var hit = WindowFromPoint(new POINT { X = r.Left + r.Width / 2, Y = r.Top + r.Height / 2 });
                if (hit == IntPtr.Zero) return false;
                // The hit window must be the picturebox itself or one of its children for the cell
                // to count as visible.
                return hit == pb.Handle || IsChild(pb.Handle, hit);
            }
            catch { return false; }
        }
    }
}
