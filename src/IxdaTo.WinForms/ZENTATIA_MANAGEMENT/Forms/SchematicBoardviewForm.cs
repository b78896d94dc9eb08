using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>
/// Penampil "Schematic &amp; Boardview" di dalam AMS, dipakai bila SBR belum terpasang: gambar dan halaman PDF
/// tampil di sini; file CAD boardview dibuka di Board Viewer (BoardViewerLauncher) yang ditempel di panel ini.
/// </summary>
internal sealed class SchematicBoardviewForm : Form
{
    private static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };
    private const int LebarRender = 1600;

    private readonly bool _datasheetMode;
    private readonly Label _lblFile = new();
    private readonly Label _lblStatus = new();
    private readonly Label _lblPart = new();
    private readonly Label _lblHal = new();
    private readonly PictureBox _pic = new();
    private readonly Panel _viewerHost = new();
    private readonly Button _btnPrev = new();
    private readonly Button _btnNext = new();
    private readonly TextBox _txtCariPart = new();
    private readonly System.Windows.Forms.Timer _timerPilih = new() { Interval = 1000 };

    private string? _pdfPath;
    private int _pdfHal;
    private int _pdfJumlah;
    private Process? _viewer;
    private IntPtr _viewerHwnd;

    public SchematicBoardviewForm(string? merk, string? type, string? nota, string? berkas, bool muatOtomatis, bool datasheetMode)
    {
        _datasheetMode = datasheetMode;
        var perangkat = string.Join(" ", new[] { merk, type }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        Text = (datasheetMode ? "DATASHEET" : "SCHEMATIC & BOARDVIEW")
            + (perangkat.Length > 0 ? " — " + perangkat : "")
            + (!string.IsNullOrWhiteSpace(nota) ? " · nota " + nota!.Trim() : "");
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1200, 800);
        MinimumSize = new Size(700, 480);
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.White;

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(8, 6, 8, 0),
            WrapContents = false,
            BackColor = Color.WhiteSmoke,
        };
        bar.Controls.Add(Tombol("BUKA FILE", 110, Color.DarkCyan, (_, _) => PilihFile()));
        if (!datasheetMode)
        {
            bar.Controls.Add(Tombol("PILIH BOARD VIEWER", 160, Color.DarkRed, (_, _) => PilihViewer()));
            _txtCariPart.Width = 110;
            _txtCariPart.CharacterCasing = CharacterCasing.Upper;
            _txtCariPart.Margin = new Padding(12, 5, 4, 0);
            bar.Controls.Add(_txtCariPart);
            bar.Controls.Add(Tombol("CARI PART", 100, Color.DarkRed, (_, _) => CariPart()));
        }
        _btnPrev.Text = "◀";
        _btnNext.Text = "▶";
        foreach (var b in new[] { _btnPrev, _btnNext })
        {
            b.Size = new Size(36, 28);
            b.FlatStyle = FlatStyle.Flat;
            b.Enabled = false;
            b.Margin = new Padding(b == _btnPrev ? 16 : 2, 2, 2, 0);
        }
        _btnPrev.Click += (_, _) => TampilHalaman(_pdfHal - 1);
        _btnNext.Click += (_, _) => TampilHalaman(_pdfHal + 1);
        _lblHal.AutoSize = true;
        _lblHal.Margin = new Padding(6, 8, 0, 0);
        bar.Controls.AddRange(new Control[] { _btnPrev, _btnNext, _lblHal });
        _lblFile.AutoSize = true;
        _lblFile.Margin = new Padding(16, 8, 0, 0);
        _lblFile.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _lblFile.ForeColor = Color.DarkSlateGray;
        bar.Controls.Add(_lblFile);

        var bawah = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.WhiteSmoke };
        _lblStatus.Dock = DockStyle.Fill;
        _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        _lblStatus.ForeColor = Color.DimGray;
        _lblStatus.Text = datasheetMode
            ? "BUKA FILE: PDF atau gambar datasheet."
            : "BUKA FILE: PDF / gambar schematic, atau file boardview (dibuka di Board Viewer).";
        _lblPart.Dock = DockStyle.Right;
        _lblPart.Width = 320;
        _lblPart.TextAlign = ContentAlignment.MiddleRight;
        _lblPart.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _lblPart.ForeColor = Color.DarkRed;
        bawah.Controls.Add(_lblStatus);
        bawah.Controls.Add(_lblPart);

        _pic.Dock = DockStyle.Fill;
        _pic.SizeMode = PictureBoxSizeMode.Zoom;
        _pic.BackColor = Color.White;
        _viewerHost.Dock = DockStyle.Fill;
        _viewerHost.BackColor = Color.FromArgb(40, 40, 45);
        _viewerHost.Visible = false;

        Controls.Add(_pic);
        Controls.Add(_viewerHost);
        Controls.Add(bawah);
        Controls.Add(bar);

        _timerPilih.Tick += (_, _) => BacaPilihanViewer();
        _viewerHost.Resize += (_, _) => PasViewer();
        Move += (_, _) => PasViewer();
        Resize += (_, _) =>
        {
            if (_viewerHwnd == IntPtr.Zero) return;
            try
            {
                if (WindowState == FormWindowState.Minimized) BoardViewerLauncher.HideOverlay(_viewerHwnd);
                else if (!BoardViewerLauncher.IsEmbedded(_viewerHwnd, _viewerHost)) BoardViewerLauncher.ShowRestored(_viewerHwnd);
            }
            catch { }
        };
        FormClosed += (_, _) => TutupViewer();

        if (muatOtomatis && !string.IsNullOrWhiteSpace(berkas))
            Shown += (_, _) => LoadSchematicFile(berkas!);
    }

    private static Button Tombol(string teks, int lebar, Color warna, EventHandler klik)
    {
        var b = new Button
        {
            Text = teks,
            Size = new Size(lebar, 28),
            FlatStyle = FlatStyle.Flat,
            ForeColor = warna,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 2, 6, 0),
        };
        b.FlatAppearance.BorderColor = warna;
        b.Click += klik;
        return b;
    }

    /// <summary>Buka file lokal: gambar, PDF (per halaman), atau boardview CAD (di Board Viewer).</summary>
    public void LoadSchematicFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Status("File tidak ditemukan: " + path, true);
            return;
        }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        _lblFile.Text = Path.GetFileName(path);
        try
        {
            if (BoardViewerLauncher.IsCadFile(path))
                BukaCad(path);
            else if (ext == ".pdf")
                BukaPdf(path);
            else if (ImageExt.Contains(ext))
                BukaGambar(path);
            else
                Status("Tipe file " + ext + " tidak bisa ditampilkan di sini.", true);
        }
        catch (Exception ex)
        {
            Status("Gagal membuka " + Path.GetFileName(path) + ": " + ex.Message, true);
        }
    }

    private void PilihFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = _datasheetMode ? "Buka datasheet lokal" : "Buka schematic / boardview",
            Filter = _datasheetMode
                ? "Datasheet|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.bmp|Semua file|*.*"
                : BoardViewerLauncher.CadOpenFilter,
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            LoadSchematicFile(dlg.FileName);
    }

    // ─── Gambar & PDF ───────────────────────────────────────────────

    private void BukaGambar(string path)
    {
        using var fs = BukaStreamGambar(path);
        using var img = Image.FromStream(fs);
        _pdfPath = null;
        _pdfJumlah = 0;
        TampilkanBitmap(new Bitmap(img));
        AturHalaman();
        Status("Gambar: " + img.Width + " × " + img.Height + " px.", false);
    }

    /// <summary>Isi file gambar untuk Image.FromStream. GDI+ tidak bisa membaca WebP: WebP dibaca lewat OpenCV (libwebp) dan diberikan sebagai PNG.</summary>
    internal static Stream BukaStreamGambar(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 12 || System.Text.Encoding.ASCII.GetString(data, 8, 4) != "WEBP")
            return new MemoryStream(data);
        using var mat = OpenCvSharp.Cv2.ImDecode(data, OpenCvSharp.ImreadModes.Unchanged);
        return new MemoryStream(mat.ToBytes(".png"));
    }

    private void BukaPdf(string path)
    {
        using (var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(LebarRender, LebarRender * 2)))
            _pdfJumlah = doc.GetPageCount();
        _pdfPath = path;
        if (_pdfJumlah == 0)
        {
            Status("PDF tanpa halaman.", true);
            return;
        }
        TampilHalaman(0);
    }

    private void TampilHalaman(int hal)
    {
        if (_pdfPath == null || hal < 0 || hal >= _pdfJumlah) return;
        using var doc = DocLib.Instance.GetDocReader(_pdfPath, new PageDimensions(LebarRender, LebarRender * 2));
        using var page = doc.GetPageReader(hal);
        int w = page.GetPageWidth(), h = page.GetPageHeight();
        var bgra = page.GetImage();
        using var lapis = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = lapis.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < h; y++)
                Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        }
        finally
        {
            lapis.UnlockBits(data);
        }
        // pdfium menggambar di atas latar transparan: susun di atas kertas putih.
        var halaman = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(halaman))
        {
            g.Clear(Color.White);
            g.DrawImage(lapis, 0, 0, w, h);
        }
        _pdfHal = hal;
        TampilkanBitmap(halaman);
        AturHalaman();
        Status("PDF halaman " + (hal + 1) + " dari " + _pdfJumlah + ".", false);
    }

    private void TampilkanBitmap(Bitmap bmp)
    {
        TutupViewer();
        var lama = _pic.Image;
        _pic.Image = bmp;
        lama?.Dispose();
        _viewerHost.Visible = false;
        _pic.Visible = true;
    }

    private void AturHalaman()
    {
        var pdf = _pdfPath != null && _pdfJumlah > 0;
        _btnPrev.Enabled = pdf && _pdfHal > 0;
        _btnNext.Enabled = pdf && _pdfHal < _pdfJumlah - 1;
        _lblHal.Text = pdf ? "Hal " + (_pdfHal + 1) + "/" + _pdfJumlah : "";
    }

    // ─── Boardview (Board Viewer luar) ──────────────────────────────

    private void PilihViewer()
    {
        var exe = BoardViewerLauncher.PromptPickExe(this);
        if (exe != null) Status("Board Viewer: " + exe, false);
    }

    private void BukaCad(string path)
    {
        var exe = BoardViewerLauncher.FindExe();
        if (exe == null)
        {
            Status("Board Viewer belum terpasang — klik PILIH BOARD VIEWER (BoardViewer.exe / OpenBoardView.exe / FlexBV.exe), lalu buka file ini lagi.", true);
            return;
        }
        TutupViewer();
        var proc = BoardViewerLauncher.Start(path, exe);
        if (proc == null)
        {
            Status("Board Viewer tidak bisa dijalankan.", true);
            return;
        }
        _viewer = proc;
        _pic.Visible = false;
        _viewerHost.Visible = true;
        Status("Membuka " + Path.GetFileName(path) + " di " + Path.GetFileName(exe) + "…", false);
        Task.Run(() =>
        {
            var hwnd = BoardViewerLauncher.WaitForMainWindow(proc, 15000);
            try { BeginInvoke(new Action(() => TempelViewer(proc, hwnd))); } catch { }
        });
    }

    private void TempelViewer(Process proc, IntPtr hwnd)
    {
        if (IsDisposed || _viewer != proc) return;
        if (hwnd == IntPtr.Zero)
        {
            Status(_lblFile.Text + " dibuka di Board Viewer (jendela sendiri; tidak bisa ditempel di sini).", false);
            return;
        }
        try
        {
            BoardViewerLauncher.Embed(hwnd, _viewerHost);
            _viewerHwnd = hwnd;
            _timerPilih.Start();
            Status("Board Viewer tertempel. Pilih part di viewer; CARI PART menyorot part.", false);
        }
        catch (Exception ex)
        {
            Status("Board Viewer berjalan di jendela sendiri: " + ex.Message, false);
        }
    }

    private void PasViewer()
    {
        if (_viewerHwnd == IntPtr.Zero || WindowState == FormWindowState.Minimized) return;
        try { BoardViewerLauncher.Fit(_viewerHwnd, _viewerHost); } catch { }
    }

    private void BacaPilihanViewer()
    {
        try
        {
            var (parts, nets) = BoardViewerLauncher.TryReadSelectionBoth(_viewerHwnd);
            var part = BoardViewerLauncher.NormalizePart(parts);
            _lblPart.Text = (part != null ? "PART " + part : "")
                + (!string.IsNullOrWhiteSpace(nets) ? (part != null ? " · " : "") + "NET " + nets!.Trim() : "");
        }
        catch
        {
            _timerPilih.Stop();
        }
    }

    private void CariPart()
    {
        var q = _txtCariPart.Text.Trim();
        if (q.Length == 0) return;
        bool ok;
        try { ok = BoardViewerLauncher.TrySearch(_viewerHwnd, q); }
        catch { ok = false; }
        Status(ok ? "Part " + q + " dipilih di Board Viewer." : "Part " + q + " tidak bisa dicari — buka file boardview dulu.", !ok);
    }

    private void TutupViewer()
    {
        _timerPilih.Stop();
        var hwnd = _viewerHwnd;
        var proc = _viewer;
        _viewerHwnd = IntPtr.Zero;
        _viewer = null;
        _lblPart.Text = "";
        if (hwnd != IntPtr.Zero)
        {
            try { BoardViewerLauncher.Detach(hwnd); } catch { }
        }
        if (proc != null)
        {
            try { if (!proc.HasExited && !proc.CloseMainWindow()) proc.Kill(); } catch { }
            proc.Dispose();
        }
    }

    private void Status(string teks, bool gagal)
    {
        _lblStatus.ForeColor = gagal ? Color.Firebrick : Color.DimGray;
        _lblStatus.Text = teks;
    }
}
