/*
 * Finds video sources and sets up each of the four cells in the recording form. DshowCameraNames
 * lists DirectShow video-input devices on a background task. DetectCamerasAsync then refills every
 * cell's combo box with camera, monitor and virtual entries and picks default selections.
 * OpenCamera turns the selected entry into either an OpenCV capture (through TryOpen) or a source
 * kind stored in _screenIdx, and starts _timer when it is stopped. Per-cell arrays indexed 0..3
 * (_caps, _camIndex, _screenIdx, _windowHwnd, _zoom, _wide, _writers and others) are the shared
 * state, and a cell's old source is always torn down before a new one is assigned. The thermal
 * panel and the assistant animation are lent to a cell and taken back when no cell uses them, and
 * Dispose takes the thermal panel back.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using IxdaTo.Core;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>
/// Rekam Servis — merekam hingga 4 sumber video (kamera + layar), satu per sel.
/// Cari kamera lewat dshow saat buka form, komboboks per sel KAMERA/LAYAR,
/// zoom 1.0–5.0x dan efek wide angle. Sumber virtual: <c>-10</c> grafik injeksi
/// tegangan, <c>-5</c> jendela "IXDATO SYSTEM" ini. LAYAR: pilih
/// monitor, lalu pilih sumber — Layar Penuh / jendela berjudul / program berjendela.
/// </summary>
public sealed partial class VideoRekamServisForm : Form
{
    /// <summary>Daftar nama kamera lewat COM dshow (kategori video input).</summary>
    private static List<string> DshowCameraNames()
    {
        // Names are added in enumeration order, so a name's position is the device index that
        // DetectCamerasAsync stores and TryOpen passes to OpenCV's DSHOW backend.
        var list = new List<string>();
        ICreateDevEnum? createDev = null;
        IEnumMoniker? enumMk = null;
        try
        {
            // Creates the COM object for the given CLSID and casts it to ICreateDevEnum. A null
            // type makes CreateInstance throw into the catch below, and a failed cast returns the
            // empty list.
            createDev = (ICreateDevEnum?)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86")));
            if (createDev == null) return list;
            Guid videoCat = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
            // Any non-zero result or a null enumerator is treated as no video-input devices.
            if (createDev.CreateClassEnumerator(ref videoCat, out enumMk, 0) != 0 || enumMk == null)
                return list;
            Guid bagType = typeof(IPropertyBag).GUID;
            var mks = new IMoniker[1];
            // Next returns 0 only when it fetched the one requested moniker, so the loop stops on
            // the first other result.
            while (enumMk.Next(1, mks, IntPtr.Zero) == 0 && mks[0] != null)
            {
                try
                {
                    // Each device's properties come from an IPropertyBag bound from its moniker. A
                    // device without a bag or without a string FriendlyName still gets a "?"
                    // entry, so the positions of later devices stay aligned with enumeration
                    // order.
                    mks[0].BindToStorage(null, null, ref bagType, out object bagObj);
                    var bag = bagObj as IPropertyBag;
                    if (bag != null)
                    {
                        bag.Read("FriendlyName", out object nameObj, IntPtr.Zero);
                        list.Add(nameObj as string ?? "?");
                    }
                    else list.Add("?");
                }
                finally
                {
                    // Each moniker is released in every iteration, even when reading its name
                    // throws. Such a throw still ends the whole loop through the outer catch.
                    Marshal.ReleaseComObject(mks[0]);
                }
            }
        }
        catch { /* deteksi gagal → daftar kosong */ }
        finally
        {
            // Enumerator and factory are released in reverse order of creation. Each release has
            // its own try, so one failure does not skip the other.
            try { if (enumMk != null) Marshal.ReleaseComObject(enumMk); } catch { }
            try { if (createDev != null) Marshal.ReleaseComObject(createDev); } catch { }
        }
        // After a failure the list holds the names read before it, which may be fewer than the
        // devices present.
        return list;
    }

    private async Task DetectCamerasAsync()
    {
        // Skipped while recording, so the combo boxes are not rebuilt under an active capture, and
        // after disposal, when the controls are gone.
        if (_recording || IsDisposed) return;
        _lblStatus.Text = "Mendeteksi kamera…";
        // Start stays disabled until the lists are rebuilt; both exits below enable it again.
        _btnStart.Enabled = false;

        // COM dshow dikerjakan di thread latar (hanya Windows: di Mono COM dshow menggugurkan proses).
        var names = await Task.Run(() => DiWindows ? DshowCameraNames() : KameraNonWindows());
        // The form may close during the background enumeration; checking again avoids touching
        // disposed controls.
        if (IsDisposed) return;

        // Mikroskop dipakai atau tanpa kamera fisik → sumber virtual.
        bool mikroskopSiap = IxdaTo.WinForms.HasilUkurForm.MikroskopDipakai();
        // When either flag is true, the defaults below leave cells on "— tidak dipakai —" instead
        // of auto-selecting cameras.
        bool adaVirtual = _tanpaKameraFisik || mikroskopSiap;

        // Kamera maks 6 — indeks mengikuti urutan dshow.
        var deviceIdx = new List<int>();            // entri kamera → indeks dshow asli
        // At most six detected devices are used, and deviceIdx[d] == d, so entries carry the raw
        // enumeration index.
        for (int d = 0; d < 6 && d < names.Count; d++) deviceIdx.Add(d);

        foreach (var cb in _cmbCam)
        {
            // Item layout in each combo box: 0 is "— tidak dipakai —", 1..CameraSlotCount are the
            // numbered camera slots, then further detected cameras, then one entry per monitor,
            // then the virtual sources. The default indices chosen below depend on this order.
            cb.Items.Clear();
            cb.Items.Add("— tidak dipakai —");
            for (int i = 0; i < CameraSlotCount; i++)
            {
                // -99 marks a numbered slot with no detected device, which is then listed as OFF.
                int di = i < deviceIdx.Count ? deviceIdx[i] : -99;
                cb.Items.Add(di >= 0
                    ? new CamItem(di, $"● ON   KAMERA {i + 1} ({names[di]})", -1, IntPtr.Zero, null)
                    : new CamItem(di, $"○ OFF  KAMERA {i + 1}", -1, IntPtr.Zero, null));
            }
            // Devices beyond CameraSlotCount are still listed, without a KAMERA number.
            for (int di = CameraSlotCount; di < deviceIdx.Count; di++)
                cb.Items.Add(new CamItem(deviceIdx[di], "● ON   " + names[deviceIdx[di]], -1, IntPtr.Zero, null));

            // Semua monitor setelah kamera.
            int mon = 0;
            // Monitor entries carry Index -1 and Screen set to the zero-based monitor index, which
            // sends them through the screen picker in OpenCamera. Three monitors add LAYAR 1..3
            // with Screen 0..2.
            foreach (var scr in Screen.AllScreens)
                cb.Items.Add(new CamItem(-1, $"LAYAR {++mon}", mon - 1, IntPtr.Zero, null));

            // Sumber virtual — selalu tersedia, walau tidak ada kamera fisik.
            cb.Items.Add(new CamItem(ScreenUsbAnalyzer, "USB ANALYZER (tegangan/arus)", ScreenUsbAnalyzer, IntPtr.Zero, null));
            cb.Items.Add(new CamItem(ScreenPsu, "POWER SUPPLY (M3005D)", ScreenPsu, IntPtr.Zero, null));
            cb.Items.Add(new CamItem(ScreenMeter, "MULTIMETER SANWA CD800a", ScreenMeter, IntPtr.Zero, null));
            cb.Items.Add(new CamItem(ScreenHasilUkur, "HASIL UKUR (form pengukuran)", ScreenHasilUkur, IntPtr.Zero, null));
            cb.Items.Add(new CamItem(ScreenInjeksi, "INJEKSI TEGANGAN (kurva + angka run)", ScreenInjeksi, IntPtr.Zero, null));
            cb.Items.Add(new CamItem(ScreenThermalPane, "KAMERA THERMAL (panel AMS)", ScreenThermalPane, IntPtr.Zero, null));
            // Virtual entries carry the same sentinel in Index and Screen, and OpenCamera matches
            // either field. This program's entry also carries the current process name so that all
            // of its windows can be captured.
            cb.Items.Add(new CamItem(ScreenProgram, "IXDATO SYSTEM (jendela ini)", ScreenProgram, IntPtr.Zero, Process.GetCurrentProcess().ProcessName));
        }
        _daftarSumberSiap = true;

        if (deviceIdx.Count == 0)
        {
            // Tanpa kamera fisik.
            _lblStatus.Text = adaVirtual
                ? "Sumber virtual siap — pilih sumber tiap sel di daftar."
                : "Tidak ada kamera — pilih LAYAR untuk merekam layar.";
            _btnStart.Enabled = true;
            if (!adaVirtual)
            {
                // With no source ready at all, each of the four cells selects item 1, the first
                // entry after "— tidak dipakai —".
                for (int i = 0; i < 4; i++)
                    _cmbCam[i].SelectedIndex = 1;
            }
            return;
        }

        // Kamera ada → sel 0..3 mengikuti kamera terdeteksi; dengan sumber
        // virtual semua sel mulai dari "tidak dipakai".
        for (int i = 0; i < 4; i++)
            _cmbCam[i].SelectedIndex = adaVirtual ? 0
                : (i < deviceIdx.Count ? i + 1 : deviceIdx.Count < CameraSlotCount ? deviceIdx.Count + 1 : 0);
        // Example for the loop above: with two cameras, no virtual sources and CameraSlotCount
        // above two, cells 0 and 1 take items 1 and 2 (the cameras), and cells 2 and 3 take item
        // 3, the first OFF slot. If every numbered slot is filled, the extra cells fall back to
        // item 0.
        _lblStatus.Text = adaVirtual ? "Sumber virtual siap — pilih sumber tiap sel di daftar."
            : deviceIdx.Count + " kamera terdeteksi — REKAM untuk mulai.";
        _btnStart.Enabled = true;
    }

    /// <summary>Nama perangkat kamera lewat WMI — kelas PnP Camera/Image berstatus OK.</summary>
    private static List<string> WmiCameraNames()
    {
        var list = new List<string>();
        try
        {
            // Queries Win32_PnPEntity for devices in the Camera or Image class whose Status is OK.
            // Blank names are skipped and the rest are trimmed. A WMI failure keeps whatever names
            // were collected before it.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name FROM Win32_PnPEntity WHERE " +
                "(PNPClass='Camera' OR PNPClass='Image') AND Status='OK'");
            foreach (System.Management.ManagementBaseObject o in searcher.Get())
            {
                string? name = o["Name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(name)) list.Add(name!.Trim());
            }
        }
        catch { /* WMI gagal → daftar kosong */ }
        return list;
    }

    private void SetZoom(int slot, float delta)
    {
        // Zoom is clamped to 1.0–5.0x; for example 4.8 + 0.5 gives 5.3, which is stored as 5.0.
        _zoom[slot] = Math.Clamp(_zoom[slot] + delta, 1.0f, 5.0f);
        UpdateFxLabel(slot);
    }

    private void SetWide(int slot, float delta)
    {
        // The sum is rounded to one decimal before clamping to 0–0.9, so repeated ±0.1 steps land
        // on exact tenths, which also limits the cache keys in ApplyWide. Examples: 0.3 + 0.1
        // gives 0.4; 0.9 + 0.1 stays 0.9; 0.1 − 0.1 gives 0 and switches the buttons back to the
        // inactive colours.
        _wide[slot] = Math.Clamp((float)Math.Round((_wide[slot] + delta) * 10f) / 10f, 0f, 0.9f);
        bool aktif = _wide[slot] > 0f;
        foreach (var b in new[] { _btnWideM[slot], _btnWideP[slot] })
        {
            // Either wide button may be null, and a null button is skipped.
            if (b == null) continue;
            b.ForeColor = aktif ? Color.Black : Color.White;
            b.BackColor = aktif ? Color.FromArgb(255, 210, 90) : Color.FromArgb(200, 30, 30, 30);
        }
        UpdateFxLabel(slot);
    }

    private void UpdateFxLabel(int slot)
    {
        string z = _zoom[slot].ToString("0.0") + "x";
        // Zoom 2.0 with wide 0.3 shows "2.0x W3"; with wide 0 the label is only "2.0x".
        _lblZoom[slot].Text = _wide[slot] > 0
            ? z + " W" + (int)Math.Round(_wide[slot] * 10) : z;
    }

    /// <summary>Perbesar 2 dimensi dengan crop tengah. zoom 1.0 = pass-through.</summary>
    private OpenCvSharp.Mat ApplyZoom(OpenCvSharp.Mat src, float zoom)
    {
        // Returns a clone even at 1.0, so callers always receive a Mat they own and may dispose,
        // as ApplyFrameFx does.
        if (zoom <= 1.0f) return src.Clone();
        // Example: 1280×720 at 2.0x crops 640×360 starting at (320,180) and scales it back to
        // 1280×720. The crop never shrinks below 2×2.
        int cropW = Math.Max(2, (int)(src.Width / zoom));
        int cropH = Math.Max(2, (int)(src.Height / zoom));
        int x = (src.Width - cropW) / 2;
        int y = (src.Height - cropH) / 2;
        // The ROI Mat refers to src's pixels, while Resize writes a new Mat, so disposing the ROI
        // when the method ends leaves the result intact.
        using var cropped = new OpenCvSharp.Mat(src,
            new OpenCvSharp.Rect(x, y, cropW, cropH));
        return cropped.Resize(new OpenCvSharp.Size(src.Width, src.Height), 0, 0,
            OpenCvSharp.InterpolationFlags.Linear);
    }

    /// <summary>Zoom + efek wide angle per slot, ringan untuk tiap frame.</summary>
    private OpenCvSharp.Mat ApplyFrameFx(OpenCvSharp.Mat src, int slot)
    {
        // The zoomed Mat is disposed on return, so the path without wide angle clones it. Every
        // call yields a new Mat that the caller must dispose.
        using var z = ApplyZoom(src, _zoom[slot]);
        return _wide[slot] > 0f ? ApplyWide(z, _wide[slot]) : z.Clone();
    }

    /// <summary>Wide angle: undistort radial (k1, k2, k3 dari level) — peta remap
    /// dihitung sekali per ukuran+level, dipakai ulang.</summary>
    private OpenCvSharp.Mat ApplyWide(OpenCvSharp.Mat src, float level)
    {
        // The cache key joins size and level, for example "1280x720x0.30". A new frame size or
        // level builds its maps once, and later frames reuse them.
        string key = src.Width + "x" + src.Height + "x" + level.ToString("0.00");
        if (!_wideMaps.TryGetValue(key, out var m))
        {
            int w = src.Width, h = src.Height;
            // The camera matrix uses the longer side as focal length and the frame centre as
            // principal point; for 1280×720 that gives f = 1280, cx = 640 and cy = 360.
            double f = Math.Max(w, h);
            using var Kc = OpenCvSharp.Mat.Eye(3, 3, OpenCvSharp.MatType.CV_64FC1).ToMat();
            Kc.Set(0, 0, f); Kc.Set(1, 1, f); Kc.Set(0, 2, w / 2.0); Kc.Set(1, 2, h / 2.0);
            // The distortion vector uses OpenCV's (k1, k2, p1, p2, k3) order, so index 4 is k3. At
            // level 0.3 the coefficients are 0.3, 0.12 and −0.03, with no tangential terms.
            using var D = new OpenCvSharp.Mat(1, 5, OpenCvSharp.MatType.CV_64FC1, OpenCvSharp.Scalar.All(0));
            D.Set(0, 0, (double)level);      // k1
            D.Set(0, 1, level * 0.4);        // k2
            D.Set(0, 4, -level * 0.1);       // k3 — meratakan pojok
            var map1 = new OpenCvSharp.Mat();
            var map2 = new OpenCvSharp.Mat();
            using var R = OpenCvSharp.Mat.Eye(3, 3, OpenCvSharp.MatType.CV_64FC1).ToMat();
            // An identity rotation and the same matrix as the new camera matrix keep scale and
            // centre, so only the radial terms reshape the image. CV_32FC1 produces separate x and
            // y maps.
            OpenCvSharp.Cv2.InitUndistortRectifyMap(Kc, D, R, Kc,
                new OpenCvSharp.Size(w, h), OpenCvSharp.MatType.CV_32FC1, map1, map2);
            // The maps stay in _wideMaps for reuse and are not disposed here.
            _wideMaps[key] = (map1, map2);
            m = _wideMaps[key];
        }
        var dst = new OpenCvSharp.Mat();
        // Replicate fills pixels that map outside the source with the nearest edge pixel instead
        // of black.
        OpenCvSharp.Cv2.Remap(src, dst, m.Item1, m.Item2,
            OpenCvSharp.InterpolationFlags.Linear, OpenCvSharp.BorderTypes.Replicate);
        return dst;
    }

    private void ToggleCam(int slot)
    {
        // Toggling is ignored while recording.
        if (_recording) return;
        // A cell the user toggles is no longer owned by the assistant, so a later assistant
        // toggle-off will not clear it.
        if (_asistenAutoSlot == slot) _asistenAutoSlot = -1; // pilihan pengguna, bukan asisten otomatis
        _camEnabled[slot] = !_camEnabled[slot];
        bool on = _camEnabled[slot];
        _btnToggle[slot].Text = on ? "ON" : "OFF";
        _btnToggle[slot].ForeColor = on ? Color.DarkGreen : Color.DarkRed;
        _btnToggle[slot].BackColor = on ? Color.FromArgb(220, 255, 220) : Color.FromArgb(255, 220, 220);
        _cmbCam[slot].Enabled = on;
        // Turning off releases the capture, clears both source indices and the preview, and takes
        // back the thermal panel unless another cell still shows it. Turning on reopens whatever
        // the combo box currently selects.
        if (!on)
        {
            try { _caps[slot]?.Release(); _caps[slot]?.Dispose(); } catch { }
            _caps[slot] = null;
            _camIndex[slot] = -1;
            _screenIdx[slot] = -1;
            _preview[slot].Image?.Dispose();
            _preview[slot].Image = null;
            LepasSelThermal(slot);
            return;
        }
        OpenCamera(slot);
    }

    private void OpenCamera(int slot)
    {
        // A programmatic restore sets _suppressSel first, so a re-entrant call made during that
        // restore returns here without reopening anything.
        if (_suppressSel[slot]) return;   // pengembalian programatik combobox
        if (_recording || !_camEnabled[slot]) return;
        // Sumber layar: pemilih ditampilkan sebelum sumber lama dilepas.
        CamItem? picked = null;
        // The screen picker runs before the current source is released, so cancelling it leaves
        // the previous capture or source running.
        if (_cmbCam[slot].SelectedItem is CamItem pre && pre.Screen >= 0)
        {
            picked = PickScreenTarget(pre.Screen);
            if (picked is null)
            {
                // Dialog dibatalkan — kembalikan combobox ke nilai sebelumnya tanpa memicu pemilihan ulang.
                _suppressSel[slot] = true;
                // Restoring _prevSelIndex puts the old choice back on screen; the flag is cleared
                // straight after so later user choices are handled again.
                _cmbCam[slot].SelectedIndex = _prevSelIndex[slot];
                _suppressSel[slot] = false;
                return;
            }
        }
        // From here the old source is torn down in full (capture, preview image, thumbnail, and
        // the thermal panel if this cell held it) before the new source is set.
        try { _caps[slot]?.Release(); _caps[slot]?.Dispose(); } catch { }
        _caps[slot] = null;
        _camIndex[slot] = -1;
        _preview[slot].Image?.Dispose();
        _preview[slot].Image = null;
        int prevScreen = _screenIdx[slot];
        _screenIdx[slot] = -1;
        ReleaseThumb(slot);
        // prevScreen holds the old kind, because _screenIdx was reset just above.
        if (prevScreen == ScreenThermalPane) LepasSelThermal(slot);
        // Item 0 is a plain string, not a CamItem, so choosing it leaves the cell empty.
        if (_cmbCam[slot].SelectedItem is not CamItem item) return;
        // Jendela tunggal — tangkap per-jendela.
        if (item.Index == ScreenWindow || item.Screen == ScreenWindow)
        {
            _screenIdx[slot] = ScreenWindow;
            _windowHwnd[slot] = item.Hwnd;
            // The "JENDELA: " prefix is stripped, so "JENDELA: Laporan" stores the title
            // "Laporan".
            _windowTitle[slot] = item.Label.StartsWith("JENDELA: ", StringComparison.Ordinal)
                ? item.Label.Substring("JENDELA: ".Length) : item.Label;
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        // Program — semua jendela milik proses itu.
        if (item.Index == ScreenProgram || item.Screen == ScreenProgram)
        {
            _screenIdx[slot] = ScreenProgram;
            _windowProc[slot] = item.Proc;
            // A zero handle marks capture by process rather than by one window.
            _windowHwnd[slot] = IntPtr.Zero;
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        // Sumber virtual — tanpa capture kamera.
        if (item.Index == ScreenMeter || item.Screen == ScreenMeter)
        {
            _screenIdx[slot] = ScreenMeter;
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        if (item.Index == ScreenHasilUkur || item.Screen == ScreenHasilUkur)
        {
            _screenIdx[slot] = ScreenHasilUkur;
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        if (item.Index == ScreenInjeksi || item.Screen == ScreenInjeksi)
        {
            _screenIdx[slot] = ScreenInjeksi;
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        if (item.Index == ScreenThermalPane || item.Screen == ScreenThermalPane)
        {
            _screenIdx[slot] = ScreenThermalPane;
            // Mode asal aktif: panel tidak dipindah ke sel.
            if (!IxdaTo.WinForms.ThermalKameraTab.ModeAsalAktif)
            {
                IxdaTo.WinForms.ThermalKameraTab.PastikanVendorJalan();
                AmbilSelThermal(slot);
            }
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        if (item.Index == ScreenPsu || item.Screen == ScreenPsu)
        {
            _screenIdx[slot] = ScreenPsu;
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        if (item.Index == ScreenUsbAnalyzer || item.Screen == ScreenUsbAnalyzer)
        {
            _screenIdx[slot] = ScreenUsbAnalyzer;
            // Ikat ke nota yang sedang dibuka.
            OpenUsbAnalyzerBoundToOpenNota();
            if (!_timer.Enabled) _timer.Start();
            return;
        }

        // Sumber layar: monitor penuh (Screen >= 0) atau pilihan dari pemilih jendela.
        if (item.Screen >= 0)
        {
            if (picked is null)
            {
                // Dialog dibatalkan — kembalikan combobox ke nilai sebelumnya tanpa memicu pemilihan ulang.
                _suppressSel[slot] = true;
                _cmbCam[slot].SelectedIndex = _prevSelIndex[slot];
                _suppressSel[slot] = false;
                return;
            }
            // A picked window or program replaces the monitor choice and clears the other kind's
            // fields, so an old handle or process name is not reused. LAYAR PENUH takes the else
            // branch and records the monitor index.
            if (picked.Screen == ScreenWindow)
            {
                _screenIdx[slot] = ScreenWindow;
                _windowHwnd[slot] = picked.Hwnd;
                _windowTitle[slot] = picked.Label.StartsWith("JENDELA: ", StringComparison.Ordinal)
                    ? picked.Label.Substring("JENDELA: ".Length) : picked.Label;
                _windowProc[slot] = null;
            }
            else if (picked.Screen == ScreenProgram)
            {
                _screenIdx[slot] = ScreenProgram;
                _windowProc[slot] = picked.Proc;
                _windowHwnd[slot] = IntPtr.Zero;
                _windowTitle[slot] = null;
            }
            else
            {
                _screenIdx[slot] = item.Screen;
            }
            if (!_timer.Enabled) _timer.Start();
            return;
        }
        if (item.Index <= ScreenInjeksi) return;   // sumber virtual — tak ada perangkat kamera
        // TryOpen can block while it probes backends. A null result leaves _camIndex at -1 and
        // does not start the timer.
        _caps[slot] = TryOpen(item.Index);
        _camIndex[slot] = _caps[slot] != null ? item.Index : -1;
        if (_caps[slot] != null && !_timer.Enabled)
            _timer.Start();
        // Only this camera path records _prevSelIndex, which a cancelled screen picker restores.
        _prevSelIndex[slot] = _cmbCam[slot].SelectedIndex;
    }

    private void AmbilSelThermal(int slot)
    {
        try
        {
            // Reading Handle creates the preview's native window if it does not exist yet. A zero
            // handle or any exception skips the hand-over.
            var handle = _preview[slot].Handle;
            if (handle == IntPtr.Zero) return;
            IxdaTo.WinForms.ThermalKameraTab.SerahkanKeSelRekam(handle);
        }
        catch { /* panel belum siap */ }
    }

    private void LepasSelThermal(int slot)
    {
        // The shared panel is pulled back only when no other cell shows it. For example, if cells
        // 1 and 3 both show thermal, closing cell 1 leaves the panel in place.
        for (int j = 0; j < 4; j++)
            if (j != slot && _screenIdx[j] == ScreenThermalPane) return; // sel lain masih pakai
        IxdaTo.WinForms.ThermalKameraTab.TarikDariSelRekam();
    }

    private void LepasSemuaSelThermal()
    {
        // Every thermal cell is cleared first, so none still points at the panel that is withdrawn
        // below.
        for (int j = 0; j < 4; j++)
            if (_screenIdx[j] == ScreenThermalPane) _screenIdx[j] = -1;
        try { IxdaTo.WinForms.ThermalKameraTab.TarikDariSelRekam(); } catch { }
        // Vendor yang sempat disuruh memuat juga tidak perlu jalan terus
        // selama tab-nya tidak dibuka.
        if (!IxdaTo.WinForms.ThermalKameraTab.TabHidup)
            try { IxdaTo.WinForms.ThermalKameraTab.LepasPaksa(); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The thermal panel and vendor are handed back before base.Dispose tears down the
            // child controls whose handles may host the panel.
            LepasSemuaSelThermal();
            for (int i = 0; i < 4; i++)
            {
                // Each cell's last grab is disposed and set to null.
                _grabTerakhir[i]?.Dispose();
                _grabTerakhir[i] = null;
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>Dialog pemilih sumber layar: LAYAR PENUH + jendela berjudul +
    /// program berjendela. Batal → null → <see cref="OpenCamera"/> kembalikan
    /// combobox ke nilai sebelumnya.</summary>
    private CamItem? PickScreenTarget(int screenIdx)
    {
        // The modal picker is built on every call and disposed on return. Item 0 is always LAYAR
        // PENUH with the monitor index, followed by top-level windows (ScreenWindow plus handle)
        // and processes that own windows (ScreenProgram plus process name).
        using var dlg = new Form
        {
            Text = $"LAYAR {screenIdx + 1} — pilih sumber",
            StartPosition = FormStartPosition.Manual,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            ClientSize = new Size(440, 340),
            Font = new Font("Segoe UI", 9),
        };
        var lb = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        var opsi = new List<CamItem>
        {
            new(-1, $"LAYAR PENUH — seluruh monitor {screenIdx + 1}", screenIdx, IntPtr.Zero, null),
        };
        foreach (var (h, judul) in EnumTopWindows())
            opsi.Add(new(ScreenWindow, "JENDELA: " + judul, ScreenWindow, h, null));
        foreach (var proc in EnumWindowProcesses())
            opsi.Add(new(ScreenProgram, "PROGRAM: " + proc, ScreenProgram, IntPtr.Zero, proc));
        lb.Items.AddRange(opsi.Cast<object>().ToArray());
        // Preselecting item 0 means that pressing OK without choosing records the full monitor.
        lb.SelectedIndex = 0;
        var btns = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(4),
        };
        var ok = new Button { Text = "OK", Width = 90, DialogResult = DialogResult.OK };
        var batal = new Button { Text = "Batal", Width = 90, DialogResult = DialogResult.Cancel };
        btns.Controls.Add(ok); btns.Controls.Add(batal);
        dlg.Controls.Add(lb); dlg.Controls.Add(btns);
        dlg.AcceptButton = ok; dlg.CancelButton = batal;
        // A double-click sets DialogResult, which closes the modal dialog with OK.
        lb.DoubleClick += (_, _) => dlg.DialogResult = DialogResult.OK;
        // The selection is read after ShowDialog returns but before the using block disposes the
        // dialog.
        return dlg.ShowDialog(this) == DialogResult.OK ? lb.SelectedItem as CamItem : null;
    }

    private static OpenCvSharp.VideoCapture? TryOpen(int index, bool setFormat = true)
    {
        // DSHOW dulu, MSMF cadangan — urutan idx sama, hanya API backend yang berubah.
        // ANY (V4L2 di Linux) terakhir; berkas video pengganti kamera dibuka lewat ANY.
        var berkas = KameraBerkas();
        foreach (var api in new[]
        {
            OpenCvSharp.VideoCaptureAPIs.DSHOW,
            OpenCvSharp.VideoCaptureAPIs.MSMF,
            OpenCvSharp.VideoCaptureAPIs.ANY,
        })
        {
            OpenCvSharp.VideoCapture? cap = null;
            try
            {
                cap = api == OpenCvSharp.VideoCaptureAPIs.ANY && index < berkas.Count
                    ? new OpenCvSharp.VideoCapture(berkas[index])
                    : new OpenCvSharp.VideoCapture(index, api);
                if (!cap.IsOpened()) { cap.Dispose(); continue; }

                // Webcam USB bisa butuh beberapa grab pertama sebelum frame mulai
                // berisi data valid — read-nya dikonfirmasi dulu, bukan hanya
                // IsOpened(), agar kamera tanpa frame siap tidak diterima.
                using var probe = new OpenCvSharp.Mat();
                bool bacaOk = false;
                // Up to eight reads, 80 ms apart, so a backend can block the caller for about 640
                // ms plus open time before it is rejected; if all three fail, that costs roughly
                // three times as much.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    if (cap.Read(probe) && !probe.Empty()) { bacaOk = true; break; }
                    System.Threading.Thread.Sleep(80);
                }
                if (!bacaOk) { cap.Dispose(); continue; }

                // Width, height and fps are requested as CamW, CamH and RecordFps. The driver may
                // choose other values, and the capture is kept either way.
                if (setFormat)
                {
                    // Format/fps diset setelah frame terbukti terbaca.
                    try
                    {
                        cap.Set(OpenCvSharp.VideoCaptureProperties.FrameWidth, CamW);
                        cap.Set(OpenCvSharp.VideoCaptureProperties.FrameHeight, CamH);
                        cap.Set(OpenCvSharp.VideoCaptureProperties.Fps, RecordFps);
                    }
                    catch { /* driver kadang menolak set property — frame read tetap utuh */ }
                }
                if (bacaOk) return cap;
                cap.Dispose();
            }
            catch
            {
                // Any exception disposes the partly opened capture and moves on to the next
                // backend; null means all three failed.
                try { cap?.Dispose(); } catch { }
            }
        }
        return null;
    }

    /// <summary>Dipanggil jendela asisten saat dibuka/ditutup — aman dari thread lain.</summary>
    internal void SetAsistenInVideo(bool on)
    {
        if (IsDisposed) return;
        // Calls from other threads are posted to the UI thread with BeginInvoke and return at
        // once. A failed post, for example while the form is closing, is ignored.
        if (InvokeRequired) { try { BeginInvoke(new Action(() => SetAsistenInVideo(on))); } catch { } return; }
        SyncAsistenAutoSlot(on);
    }

    /// <summary>Sel animasi asisten otomatis mengikuti toggle
    /// <see cref="IxdaTo.WinForms.AlatUkurTab.ShowAsistenInVideo"/>. Sel pilihan
    /// pengguna TIDAK pernah ditimpa — sel hanya dilepas bila memang milik
    /// asisten otomatis.</summary>
    private void SyncAsistenAutoSlot() => SyncAsistenAutoSlot(IxdaTo.WinForms.AlatUkurTab.ShowAsistenInVideo);

    private void SyncAsistenAutoSlot(bool want)
    {
        if (want)
        {
            // Sudah ada — cukup pastikan writer-nya ikut bila sedang merekam.
            if (_asistenAutoSlot >= 0 && _screenIdx[_asistenAutoSlot] == ScreenAsisten)
            {
                // Recording that is running and not paused, while this cell has no writer, gets
                // one opened now.
                if (_recording && !_recordPaused && _writers[_asistenAutoSlot] == null)
                    OpenAsistenWriter(_asistenAutoSlot);
                return;
            }
            // Cari sel kosong, mundur dari sel paling belakang.
            for (int i = 3; i >= 0; i--)
            {
                // A cell is busy when IsScreenSource accepts its _screenIdx or it holds an opened
                // capture. For example, cameras in cells 0 and 1, a monitor in cell 2 and an empty
                // cell 3 put the animation in cell 3.
                bool sibuk = IsScreenSource(_screenIdx[i]) || (_caps[i] != null && _caps[i]!.IsOpened());
                if (sibuk) continue;
                _asistenAutoSlot = i;
                _camEnabled[i] = true;
                _screenIdx[i] = ScreenAsisten;
                if (_recording && !_recordPaused) OpenAsistenWriter(i);
                if (!_timer.Enabled) _timer.Start();
                return;
            }
            return; // semua sel sudah terisi
        }

        // Toggle mati — lepas sel asisten otomatis.
        if (_asistenAutoSlot >= 0)
        {
            int slot = _asistenAutoSlot;
            _asistenAutoSlot = -1;
            // Ownership is dropped in every case, but the cell is cleared only if it still shows
            // the assistant.
            if (_screenIdx[slot] == ScreenAsisten)
            {
                _screenIdx[slot] = -1;
                _camEnabled[slot] = false;
                // Releasing the writer stops assistant frames from being added to the recording.
                try { _writers[slot]?.Release(); _writers[slot]?.Dispose(); } catch { }
                _writers[slot] = null;
                try { _preview[slot].Image?.Dispose(); _preview[slot].Image = null; } catch { }
            }
        }
    }

    /// <summary>Buka writer untuk sel asisten otomatis selama sedang merekam.</summary>
    private void OpenAsistenWriter(int slot)
    {
        try
        {
            string date = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The file name is built from "asisten" plus the one-based cell number and the current
            // time; cell 2 gives "asisten3". The writer size is CamW×CamH.
            string path = Path.Combine(_saveDir, BuildRecordFileName("asisten" + (slot + 1), date));
            var w = OpenWaFriendlyWriter(path, CamW, CamH);
            // Only an opened writer is stored, together with its path. Otherwise it is disposed
            // and the animation shows without being recorded.
            if (w != null && w.IsOpened()) { _writers[slot] = w; _recordPaths[slot] = path; }
            else w?.Dispose();
        }
        catch { /* writer gagal — animasi tetap tampil tanpa direkam */ }
    }

    private void PumpFrames()
    {
        IxdaTo.WinForms.BekuPantau.Masuk("Rekam.PumpFrames");
        // Keluar sits in finally, so every Masuk is matched even when PumpFramesInti throws.
        try { PumpFramesInti(); }
        finally { IxdaTo.WinForms.BekuPantau.Keluar(); }
    }
}
