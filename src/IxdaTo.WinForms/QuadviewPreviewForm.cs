/*
 * Shows a borderless, always-on-top window with a live preview frame from a VideoRekamServisForm,
 * plus buttons to start and stop its recording. A static field keeps at most one preview open:
 * ShowFor reuses it for the same recorder, or closes it and builds a new one, switching the
 * recorder's quad preview on first. Once shown, the window asks Windows to leave it out of screen
 * capture. A 150 ms timer then calls Perbarui, which copies the recording state into the buttons
 * and label and swaps in a new snapshot only when the recorder's stamp changes. Closing stops the
 * timer, turns the preview off and frees the last image.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using ZENTATIA_MANAGEMENT.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// Preview mandiri kamera (fitur QUAD-VIEW). Jendela TERPISAH, bisa dipindah/ditaruh
/// di monitor lain, sehingga memudahkan pantau wajah selama rekaman — tanpa harus
/// menggelar layar utama AMS.
///
/// Jendela ini di-exclude dari rekaman (WDA_EXCLUDEFROMCAPTURE), jadi TIDAK
/// pernah masuk video meski masih terlihat di layar. Tombol REKAM/STOP ada di sini
/// juga, sehingga tidak perlu jendela AMS utama.
/// </summary>
internal sealed class QuadviewPreviewForm : Form
{
    /// <summary>
    /// Set by ShowFor and cleared in OnFormClosed only while it still points at the closing form,
    /// so closing an older preview cannot wipe out the reference to a newer one.
    /// </summary>
    static QuadviewPreviewForm? _terbuka;          // hanya satu instance

    readonly VideoRekamServisForm _rekam;
    readonly Form? _pemilik;                       // jendela induk (untuk penentuan monitor)
    readonly PictureBox _pic;
    readonly Label _lblJudul, _lblInfo;
    readonly Button _btnRekam, _btnStop, _btnTutup;
    readonly System.Windows.Forms.Timer _tmr;
    bool _seret;
    /// <summary>
    /// _seretMulai is the cursor position in screen coordinates and _seretForm the form location,
    /// both captured at mouse-down; every move is measured from these, not from the previous move.
    /// </summary>
    Point _seretMulai, _seretForm;
    /// <summary>
    /// Stamp of the snapshot now shown; it starts at 0, so a recorder stamp of 0 counts as already
    /// shown and fetches nothing.
    /// </summary>
    long _stempel;
    const uint WdaExcludeFromCapture = 0x00000011;  // WDA_EXCLUDEFROMCAPTURE (Windows 10 2004+)

    [DllImport("user32.dll")]
    static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint dwAffinity);

    QuadviewPreviewForm(VideoRekamServisForm rekam, Form? pemilik)
    {
        _rekam = rekam; _pemilik = pemilik;
        Text = "PREVIEW REKAM VIDEO";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;                       // dapat tombol taskbar → mudah di-alt-tab
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        BackColor = Color.Black;
        ClientSize = new Size(760, 336);
        Padding = new Padding(1);
        DoubleBuffered = true;

        _pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        // Header: judul + status di kiri; REKAM/STOP/Tutup di kanan.
        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 48, ColumnCount = 2,
            Padding = new Padding(8, 3, 6, 3), BackColor = Color.FromArgb(26, 34, 52), Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _lblJudul = new Label { Text = "PREVIEW REKAM VIDEO", AutoSize = true, Location = new(0, 1),
            ForeColor = Color.FromArgb(255, 210, 120), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        _lblInfo = new Label { Text = "siap — tekan ● REKAM untuk mulai", AutoSize = true, Location = new(0, 21),
            ForeColor = Color.Silver, Font = new Font("Segoe UI", 7.5f) };
        var judulPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        judulPanel.Controls.Add(_lblJudul);
        judulPanel.Controls.Add(_lblInfo);

        _btnRekam = new Button { Text = "● REKAM", Width = 78, Height = 28, Margin = new Padding(4, 6, 0, 0),
            ForeColor = Color.White, BackColor = Color.FromArgb(150, 40, 40) };
        _btnRekam.FlatStyle = FlatStyle.Flat;
        _btnRekam.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _btnStop = new Button { Text = "■ STOP", Width = 68, Height = 28, Margin = new Padding(4, 6, 0, 0),
            ForeColor = Color.White, BackColor = Color.FromArgb(40, 110, 60) };
        _btnStop.FlatStyle = FlatStyle.Flat;
        _btnStop.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _btnTutup = new Button { Text = "✕", Width = 30, Height = 28, Margin = new Padding(4, 6, 0, 0),
            ForeColor = Color.White, BackColor = Color.FromArgb(70, 70, 80) };
        _btnTutup.FlatStyle = FlatStyle.Flat;
        _btnTutup.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

        var btnPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent, Margin = Padding.Empty };
        btnPanel.Controls.Add(_btnRekam);
        btnPanel.Controls.Add(_btnStop);
        btnPanel.Controls.Add(_btnTutup);
        header.Controls.Add(judulPanel, 0, 0);
        header.Controls.Add(btnPanel, 1, 0);

        _tmr = new System.Windows.Forms.Timer { Interval = 150 };

        // The Fill picture box is added before the Top header, so the header is docked first and
        // claims the top 48 pixels, leaving the picture box only the area below.
        Controls.Add(_pic);
        Controls.Add(header);

        // Drag: header beserta judul & status.
        foreach (Control c in new Control[] { header, judulPanel, _lblJudul, _lblInfo })
        {
            // Only the header area starts a drag because the form has no title bar; the buttons
            // are not hooked, so clicking them never moves the window.
            c.MouseDown += SeretDown; c.MouseMove += SeretMove; c.MouseUp += (_, _) => _seret = false;
        }
        // Tombol REKAM/STOP (di preview ini sendiri — tidak perlu jendela AMS utama).
        _btnRekam.Click += (_, _) =>
        {
            // MulaiRekam can fail without throwing, so success is judged by reading SedangMerekam
            // right afterwards.
            _rekam.MulaiRekam();
            if (!_rekam.SedangMerekam)
                AmsNotify.Show(this, "Rekaman tidak bisa dimulai. Periksa sumber di tab "
                    + "REKAM VIDEO (kamera / BORNEO SCHEMATIC) lalu tekan ● REKAM lagi.",
                    "REKAM VIDEO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Perbarui();
        };
        _btnStop.Click += (_, _) => { _rekam.HentikanRekam(); Perbarui(); };
        _btnTutup.Click += (_, _) => Close();
        _tmr.Tick += (_, _) => Perbarui();
    }

    protected override bool ShowWithoutActivation => true;   // jangan curi fokus saat tampil

    /// <summary>
    /// Buka preview sekarang (atau alihkan bila sudah terbuka). Posisi default:
    /// pojok kanan-bawah jendela pemilik (monitor yang sama) — bisa dipindah lewat judul.
    /// </summary>
    public static QuadviewPreviewForm ShowFor(Form pemilik, VideoRekamServisForm rekam)
    {
        // Reuse applies only when the open preview belongs to the same recorder; a preview of
        // another recorder is closed below and replaced.
        if (_terbuka != null && !_terbuka.IsDisposed && ReferenceEquals(_terbuka._rekam, rekam))
        {
            _terbuka.BringToFront();
            return _terbuka;
        }
        try { _terbuka?.Close(); } catch { }
        var f = new QuadviewPreviewForm(rekam, pemilik);
        _terbuka = f;
        // The recorder's preview is switched on before the form appears, so it is already active
        // when OnShown runs the first Perbarui; OnFormClosed switches it off again.
        rekam.SetQuadPreview(true);
        f.Show();
        // Positioning runs after Show and sets Location directly; StartPosition is Manual, so
        // Windows does not place the form itself.
        f.PosisiAwal();
        f.BringToFront();
        return f;
    }

    /// <summary>Taruh di pojok kanan-bawah jendela pemilik (bila ada) lalu clamp ke monitornya.</summary>
    void PosisiAwal()
    {
        // Area referensi: jendela pemilik bila dalam keadaan normal; selain itu
        // layar yang sedang berisi kursor.
        Rectangle refBounds;
        // A minimized or maximized owner's bounds are not used; the working area of the screen
        // under the cursor is taken instead.
        if (_pemilik != null && !_pemilik.IsDisposed && _pemilik.WindowState == FormWindowState.Normal)
            refBounds = _pemilik.Bounds;
        else
            refBounds = Screen.FromPoint(Cursor.Position).WorkingArea;

        // Example: the owner's right edge is 1920, the screen's working area also ends at 1920,
        // and the width is 760. Then min(1136, 1148) gives 1136, and the Max below with left+12
        // keeps the form on screen if the owner is narrower than the preview.
        int xMaks = Math.Min(refBounds.Right - Width - 24, Screen.FromRectangle(refBounds).WorkingArea.Right - Width - 12);
        int yMaks = Math.Min(refBounds.Bottom - Height - 24, Screen.FromRectangle(refBounds).WorkingArea.Bottom - Height - 12);
        Location = new Point(
            Math.Max(Screen.FromRectangle(refBounds).WorkingArea.Left + 12, xMaks),
            Math.Max(Screen.FromRectangle(refBounds).WorkingArea.Top + 12, yMaks));
    }

    // ---------------- drag (form borderless) ----------------
    void SeretDown(object? s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || s is not Control c) return;
        _seret = true; _seretMulai = c.PointToScreen(e.Location); _seretForm = Location;
    }
    void SeretMove(object? s, MouseEventArgs e)
    {
        if (!_seret || s is not Control c) return;
        Point titik = c.PointToScreen(e.Location);
        // Example: mouse-down at screen (500,300) with the form at (100,100); moving to (520,310)
        // places the form at (120,110).
        Location = new Point(_seretForm.X + titik.X - _seretMulai.X, _seretForm.Y + titik.Y - _seretMulai.Y);
    }

    // ---------------- sinkron dari VideoRekamServisForm ----------------
    void Perbarui()
    {
        // Timer ticks can still arrive around disposal, so a disposed form does nothing.
        if (IsDisposed) return;
        // When the recorder form is gone, the preview closes itself, and OnFormClosed then stops
        // the timer.
        if (_rekam.IsDisposed) { Close(); return; }
        bool rek = _rekam.SedangMerekam;
        _btnRekam.Enabled = !rek;
        _btnStop.Enabled = rek;
        _lblInfo.Text = rek ? "● MEREKAM — preview tidak ikut terekam" : "siap — tekan ● REKAM untuk mulai";
        _lblInfo.ForeColor = rek ? Color.FromArgb(255, 160, 160) : Color.Silver;
        long st = _rekam.StampQuadPreview();
        // An unchanged stamp skips the snapshot copy entirely.
        if (st == _stempel) return;
        var bmp = _rekam.SnapshotQuadPreview();
        // A null snapshot leaves _stempel unchanged, so the next tick asks again.
        if (bmp is null) return;
        _stempel = st;
        var lama = _pic.Image;
        _pic.Image = bmp;
        // The old image is disposed only after the picture box holds the new one, so the box is
        // not left pointing at a freed bitmap.
        try { lama?.Dispose(); } catch { }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The call needs the window handle, which exists by OnShown; if it fails, the error is
        // swallowed and the window is simply not excluded from capture.
        try { SetWindowDisplayAffinity(Handle, WdaExcludeFromCapture); } catch { }
        _tmr.Start();
        Perbarui();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _tmr.Stop();
        // Each cleanup step is wrapped on its own, so a failure here does not stop the image from
        // being released or _terbuka from being cleared.
        try { _rekam.SetQuadPreview(false); } catch { }
        var gambar = _pic.Image;
        // The image is detached before it is disposed, so the picture box never draws a disposed
        // bitmap.
        _pic.Image = null;
        try { gambar?.Dispose(); } catch { }
        if (ReferenceEquals(_terbuka, this)) _terbuka = null;
        base.OnFormClosed(e);
    }
}
