/*
 * Shows the full BGA ball lattice for one IC code as a scrollable grid and lets the user inspect
 * each cell, look up what its net name means, point the external board viewer at that pad and
 * export the grid as CSV. Reading starts in Baca, which shows an empty skeleton at once and passes
 * three callbacks to BorneoAlat.BacaPetaBola. Progres, LatticeAwal and Selesai each marshal back
 * to the UI thread with BeginInvoke before touching controls. The current map lives in _peta and
 * the selected cell key in _pilih. The detail panel, the floating notification, the pointing
 * action and both exports all read these two fields. The nested KanvasPeta paints the lattice,
 * maps mouse points to cell keys and raises SelDipilih, which routes to Pilih, while the flags
 * _sedangBaca, _sedangTunjuk and _sedangAi stop a second request of the same kind from starting
 * while one is running.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZALDELIA.Forms;

/// <summary>
/// Peta bola (BGA) dari tabel PARTS Borneo lewat panel PCB Mapping:
/// kolom NILAI dan NET per kaki. Tanpa OCR.
/// </summary>
internal sealed class BorneoPetaBolaForm : Form
{
    // ---- state ----
    private PetaBolaHasil? _peta;
    /// <summary>
    /// Key of the selected cell, a row label followed by a column number such as B12, and empty
    /// until Pilih first runs. Tunjuk and TanyaAi read it to find the ball they act on.
    /// </summary>
    private string _pilih = "";
    /// <summary>
    /// True from an accepted BACA PETA click until TampilkanHasil runs, or until BorneoAlat refuses
    /// the request. Baca returns at once while it is set, so two reads never overlap.
    /// </summary>
    private bool _sedangBaca;
    /// <summary>
    /// Set while a pointing request is in flight. Pilih keeps the TUNJUK button disabled while it
    /// is true, so changing cells cannot re-enable the button early.
    /// </summary>
    private bool _sedangTunjuk;
    /// <summary>
    /// Cell key whose tooltip is currently shown, so KanvasMouseMove only calls SetToolTip when the
    /// pointer crosses into a different cell.
    /// </summary>
    private string _kakiTip = "";

    private readonly TextBox _txtIc = new();
    private readonly Button _btnBaca = new();
    private readonly Button _btnSalin = new();
    private readonly Button _btnSimpan = new();
    private readonly Button _btnTutup = new();

    private readonly Button _btnTunjuk = new();
    private readonly Button _btnTanyaAi = new();

    private readonly Label _lblInfo = new();
    private readonly Label _lblKaki = new();
    private readonly Label _lblPin = new();
    private readonly Label _lblNet = new();
    private readonly Label _lblJenis = new();
    private readonly Label _lblCatatan = new();
    private readonly Label _lblKepanjangan = new();
    private readonly TextBox _txtPenjelasan = new();
    /// <summary>
    /// Floating panel placed over the canvas instead of being docked, so it takes no layout space.
    /// BangunNotif builds it, UkurNotif sizes it and LetakNotif pins it to the lower-left corner.
    /// </summary>
    private readonly Panel _notif = new();
    private readonly FlowLayoutPanel _notifIsi = new();
    private readonly Label _notifJudul = new();
    private readonly Label _notifArti = new();
    private readonly Label _notifTeks = new();
    /// <summary>
    /// Hides the notification a fixed time after it is shown. TampilNotif restarts it, TanyaAi
    /// stops it while waiting for an answer, and a failed AI answer starts it again.
    /// </summary>
    private readonly System.Windows.Forms.Timer _notifTimer = new();
    private readonly KanvasPeta _kanvas = new();
    private readonly ToolTip _tip = new();

    /// <summary>
    /// Builds the whole layout but does not start a read. A non-empty ic only pre-fills the code
    /// box, trimmed and uppercased, and the user still has to click BACA PETA.
    /// </summary>
    internal BorneoPetaBolaForm(string? ic = null)
    {
        Text = "PETA BOLA";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 720);
        MinimumSize = new Size(900, 560);
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.WhiteSmoke;

        _lblInfo.Dock = DockStyle.Fill;
        _lblInfo.TextAlign = ContentAlignment.MiddleLeft;
        _lblInfo.Font = new Font("Segoe UI", 8.5F, FontStyle.Italic);
        _lblInfo.ForeColor = Color.DimGray;
        _lblInfo.Text =
            "Belum ada peta. Isi KODE IC lalu klik BACA PETA (Borneo harus terbuka dengan board yang memuat IC ini).";

        // Six stacked rows: header, IC input, legend, the map area taking all remaining height,
        // status line and button bar. The RowStyles below must stay in the same order as the row
        // indexes passed to Controls.Add.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(14, 10, 14, 8),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        panel.Controls.Add(BuildHeader(), 0, 0);
        panel.Controls.Add(BuildBarisIc(), 0, 1);
        panel.Controls.Add(BuildLegenda(), 0, 2);
        panel.Controls.Add(BuildIsi(), 0, 3);
        panel.Controls.Add(_lblInfo, 0, 4);
        panel.Controls.Add(BuildBottomBar(), 0, 5);
        Controls.Add(panel);

        if (!string.IsNullOrWhiteSpace(ic))
        {
            _txtIc.Text = ic.Trim().ToUpperInvariant();
        }
    }

    /// <summary>Buka peta bola sebagai dialog.</summary>
    public static void Buka(IWin32Window owner, string? ic)
    {
        // The using disposes the form, with its controls and timer, once the modal dialog closes.
        using var frm = new BorneoPetaBolaForm(ic);
        frm.ShowDialog(owner);
    }

    private Control BuildHeader()
    {
        var pnl = new Panel { Dock = DockStyle.Fill };
        var sub = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
            ForeColor = Color.DimGray,
            TextAlign = ContentAlignment.MiddleLeft,
            Text =
                "Susunan penuh bantalan BGA dari tabel PARTS Borneo: nilai NET, NC, GND, dan sel kosong — tanpa OCR.",
        };
        var judul = new Label
        {
            Text = "PETA BOLA",
            Dock = DockStyle.Top,
            Height = 34,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 40, 45),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // The Fill label is added before the Top title. WinForms docks the later-added control
        // first, so the title takes the top 34 pixels and the subtitle fills what remains.
        pnl.Controls.Add(sub);
        pnl.Controls.Add(judul);
        return pnl;
    }

    private Control BuildBarisIc()
    {
        var baris = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 3, 0, 0),
        };
        var lblIc = new Label
        {
            Text = "KODE IC",
            AutoSize = true,
            Margin = new Padding(0, 7, 8, 0),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(70, 70, 75),
        };
        _txtIc.Width = 110;
        // Baca still trims and uppercases the text itself, so the code sent for reading does not
        // depend on this setting.
        _txtIc.CharacterCasing = CharacterCasing.Upper;
        _txtIc.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _txtIc.Margin = new Padding(0, 2, 8, 0);
        _btnBaca.Text = "BACA PETA";
        GayaTombol(_btnBaca, 130, Color.FromArgb(216, 108, 26), Color.FromArgb(176, 84, 16));
        _btnBaca.Margin = new Padding(0, 2, 0, 0);
        // The only place a read is started from the UI.
        _btnBaca.Click += (_, _) => Baca();
        var info = new Label
        {
            Text = "Panel PCB Mapping dibuka otomatis; tabel disaring ke IC ini lalu seluruh baris dibaca.",
            AutoSize = true,
            Margin = new Padding(12, 8, 0, 0),
            Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
            ForeColor = Color.DimGray,
        };
        baris.Controls.Add(lblIc);
        baris.Controls.Add(_txtIc);
        baris.Controls.Add(_btnBaca);
        baris.Controls.Add(info);
        return baris;
    }

    private Control BuildLegenda()
    {
        var baris = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 0),
        };
        // Legend colours must match the brushes and text colours in KanvasPeta.OnPaint, because
        // nothing ties the two together. For example, NILAI here uses the same fill as kuasNilai
        // there.
        baris.Controls.Add(Legenda("NILAI", Color.FromArgb(226, 242, 228), Color.FromArgb(20, 95, 55)));
        baris.Controls.Add(Legenda("OL", Color.FromArgb(255, 237, 213), Color.FromArgb(150, 90, 10)));
        baris.Controls.Add(Legenda("NET", Color.FromArgb(214, 231, 247), Color.FromArgb(25, 65, 105)));
        baris.Controls.Add(Legenda("GND", Color.FromArgb(228, 229, 232), Color.FromArgb(95, 95, 100)));
        baris.Controls.Add(Legenda("NC", Color.FromArgb(255, 232, 196), Color.FromArgb(140, 85, 10)));
        baris.Controls.Add(Legenda("KOSONG", Color.White, Color.FromArgb(120, 120, 125)));
        var ket = new Label
        {
            Text = "Isi sel: nilai dioda → OL → NC → GND → kosong. NET/NC bisa di-TUNJUK ke Borneo.",
            AutoSize = true,
            Margin = new Padding(12, 4, 0, 0),
            Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
            ForeColor = Color.DimGray,
        };
        baris.Controls.Add(ket);
        return baris;
    }

    /// <summary>
    /// Builds a fixed 76 by 20 colour swatch. AutoSize is off so every swatch has the same width
    /// whatever its text.
    /// </summary>
    private static Label Legenda(string teks, Color latar, Color warna) => new()
    {
        Text = teks,
        AutoSize = false,
        Size = new Size(76, 20),
        BackColor = latar,
        ForeColor = warna,
        TextAlign = ContentAlignment.MiddleCenter,
        Margin = new Padding(0, 0, 8, 0),
        Font = new Font("Segoe UI", 8F, FontStyle.Bold),
        BorderStyle = BorderStyle.FixedSingle,
    };

    private Control BuildIsi()
    {
        var tengah = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var detail = BuildDetail();
        _kanvas.Dock = DockStyle.Fill;
        _kanvas.SelDipilih += Pilih;
        _kanvas.MouseMove += KanvasMouseMove;
        _kanvas.MouseLeave += (_, _) => _tip.SetToolTip(_kanvas, "");
        // The Fill canvas is added before the right-docked detail panel. Docking therefore lays
        // out the 322 pixel detail panel first, and the canvas takes the rest.
        tengah.Controls.Add(_kanvas);
        tengah.Controls.Add(detail);
        // The notification panel is neither docked nor anchored and is positioned by hand in
        // LetakNotif, which is why the parent's Resize handler has to call it.
        tengah.Controls.Add(BangunNotif());
        tengah.Resize += (_, _) => LetakNotif(tengah);
        return tengah;
    }

    /// <summary>Kepanjangan NET: panel mengambang di atas peta (kiri-bawah),
    /// bisa diklik untuk ditutup. Tidak memakan ruang di panel detail.</summary>
    private Control BangunNotif()
    {
        // Starting width only. LetakNotif later clamps the width between 300 and 520 pixels based
        // on the parent width.
        _notif.Width = 520;
        _notif.BackColor = Color.FromArgb(33, 46, 58);
        _notif.Padding = new Padding(15, 10, 15, 12);
        _notif.Visible = false;
        _notif.Cursor = Cursors.Hand;
        // The panel, the flow panel and the labels each hide the notification on click, because a
        // click on a child control is not raised as the parent panel's Click.
        _notif.Click += (_, _) => SembunyiNotif();

        _notifJudul.AutoSize = true;
        // MaximumSize with zero height lets the AutoSize label wrap at this width. UkurNotif later
        // replaces the width with the real inner width.
        _notifJudul.MaximumSize = new Size(488, 0);
        _notifJudul.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        _notifJudul.ForeColor = Color.FromArgb(162, 179, 194);
        _notifJudul.Margin = new Padding(0);

        _notifArti.AutoSize = true;
        _notifArti.MaximumSize = new Size(488, 0);
        _notifArti.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _notifArti.ForeColor = Color.White;
        _notifArti.Margin = new Padding(0, 3, 0, 0);
        _notifArti.Click += (_, _) => SembunyiNotif();

        _notifTeks.AutoSize = true;
        _notifTeks.MaximumSize = new Size(488, 0);
        _notifTeks.Font = new Font("Segoe UI", 9F);
        _notifTeks.ForeColor = Color.FromArgb(220, 227, 233);
        _notifTeks.Margin = new Padding(0, 6, 0, 0);
        _notifTeks.Click += (_, _) => SembunyiNotif();

        _btnTanyaAi.Text = "TANYA AI";
        GayaTombol(_btnTanyaAi, 120, Color.FromArgb(20, 80, 140), Color.FromArgb(40, 110, 180));
        _btnTanyaAi.Height = 28;
        _btnTanyaAi.Margin = new Padding(0, 10, 0, 0);
        // Hidden until TampilNotif finds that a NET has no known expansion and can be asked about.
        _btnTanyaAi.Visible = false;
        _btnTanyaAi.Click += (_, _) => TanyaAi();

        _notifIsi.FlowDirection = FlowDirection.TopDown;
        _notifIsi.WrapContents = false;
        // GrowAndShrink makes PreferredSize follow the visible content, and UkurNotif uses that
        // size to compute the panel height.
        _notifIsi.AutoSize = true;
        _notifIsi.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _notifIsi.Dock = DockStyle.Top;
        _notifIsi.Click += (_, _) => SembunyiNotif();
        _notifIsi.Controls.Add(_notifJudul);
        _notifIsi.Controls.Add(_notifArti);
        _notifIsi.Controls.Add(_notifTeks);
        _notifIsi.Controls.Add(_btnTanyaAi);
        _notif.Controls.Add(_notifIsi);

        // 20000 milliseconds, so an untouched notification disappears after 20 seconds.
        _notifTimer.Interval = 20000;
        _notifTimer.Tick += (_, _) => SembunyiNotif();
        return _notif;
    }

    private Control BuildDetail()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Right,
            Width = 322,
            BackColor = Color.FromArgb(247, 248, 250),
            Padding = new Padding(14, 12, 14, 12),
        };
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 9,
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Nine rows. Row 6 takes the remaining height and holds the expansion heading, the
        // expansion label and the explanation box.
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

        var hTitik = new Label
        {
            Text = "RINCIAN SEL",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = Color.Gray,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _lblKaki.Text = "—";
        _lblKaki.Dock = DockStyle.Fill;
        _lblKaki.Font = new Font("Segoe UI", 24F, FontStyle.Bold);
        _lblKaki.ForeColor = Color.FromArgb(45, 45, 50);
        _lblKaki.TextAlign = ContentAlignment.MiddleLeft;
        _lblPin.Text = "PIN —";
        _lblPin.Dock = DockStyle.Fill;
        _lblPin.Font = new Font("Segoe UI", 9.5F);
        _lblPin.ForeColor = Color.DimGray;
        _lblPin.TextAlign = ContentAlignment.MiddleLeft;
        var hNet = new Label
        {
            Text = "NET",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = Color.Gray,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _lblNet.Text = "—";
        _lblNet.Dock = DockStyle.Fill;
        _lblNet.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _lblNet.ForeColor = Color.FromArgb(35, 60, 90);
        _lblNet.AutoEllipsis = false;
        _lblNet.TextAlign = ContentAlignment.MiddleLeft;
        _lblJenis.Text = "—";
        _lblJenis.Dock = DockStyle.Fill;
        _lblJenis.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _lblJenis.ForeColor = Color.White;
        _lblJenis.BackColor = Color.FromArgb(150, 150, 155);
        _lblJenis.TextAlign = ContentAlignment.MiddleCenter;
        _lblCatatan.Text =
            "Pilih sel di peta untuk melihat NET, lalu TUNJUK DI BORNEO memusatkan bantalannya di penampil.";
        _lblCatatan.Dock = DockStyle.Fill;
        _lblCatatan.Font = new Font("Segoe UI", 8.5F, FontStyle.Italic);
        _lblCatatan.ForeColor = Color.DimGray;
        _lblCatatan.Padding = new Padding(0, 6, 0, 0);
        var hKep = new Label
        {
            Text = "KEPANJANGAN NET",
            Dock = DockStyle.Top,
            Height = 16,
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = Color.Gray,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _lblKepanjangan.Text = "—";
        _lblKepanjangan.Dock = DockStyle.Top;
        _lblKepanjangan.Height = 44;
        _lblKepanjangan.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _lblKepanjangan.ForeColor = Color.FromArgb(35, 60, 90);
        _lblKepanjangan.TextAlign = ContentAlignment.TopLeft;
        _txtPenjelasan.Text = "Klik sel yang ada nilai dioda untuk melihat kepanjangan dan penjelasannya.";
        _txtPenjelasan.Dock = DockStyle.Fill;
        _txtPenjelasan.Multiline = true;
        _txtPenjelasan.ReadOnly = true;
        _txtPenjelasan.BorderStyle = BorderStyle.None;
        _txtPenjelasan.TabStop = false;
        _txtPenjelasan.ScrollBars = ScrollBars.Vertical;
        _txtPenjelasan.BackColor = Color.FromArgb(247, 248, 250);
        _txtPenjelasan.Font = new Font("Segoe UI", 8.5F);
        _txtPenjelasan.ForeColor = Color.FromArgb(80, 80, 86);

        // The Fill text box is added first and the two Top labels after it. Because later-added
        // docked controls are laid out first, hKep ends up at the very top, _lblKepanjangan below
        // it, and the text box fills the rest.
        var bawahKepanjangan = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
        bawahKepanjangan.Controls.Add(_txtPenjelasan);
        bawahKepanjangan.Controls.Add(_lblKepanjangan);
        bawahKepanjangan.Controls.Add(hKep);

        _btnTunjuk.Text = "TUNJUK DI BORNEO";
        GayaTombol(_btnTunjuk, 200, Color.FromArgb(0, 120, 60), Color.FromArgb(0, 100, 50));
        _btnTunjuk.Dock = DockStyle.Fill;
        // Stays disabled until Pilih selects a NET or NC cell, the only kinds Tunjuk acts on.
        _btnTunjuk.Enabled = false;
        _btnTunjuk.Click += (_, _) => Tunjuk();

        t.Controls.Add(hTitik, 0, 0);
        t.Controls.Add(_lblKaki, 0, 1);
        t.Controls.Add(_lblPin, 0, 2);
        t.Controls.Add(hNet, 0, 3);
        t.Controls.Add(_lblNet, 0, 4);
        t.Controls.Add(_lblJenis, 0, 5);
        t.Controls.Add(bawahKepanjangan, 0, 6);
        t.Controls.Add(_lblCatatan, 0, 7);
        t.Controls.Add(_btnTunjuk, 0, 8);
        panel.Controls.Add(t);
        return panel;
    }

    private Control BuildBottomBar()
    {
        var bar = new Panel { Dock = DockStyle.Fill };
        _btnSalin.Text = "SALIN CSV";
        GayaTombol(_btnSalin, 120, Color.FromArgb(20, 80, 140), Color.FromArgb(40, 110, 180));
        _btnSalin.Dock = DockStyle.Right;
        _btnSalin.Click += (_, _) => Salin();
        _btnSimpan.Text = "SIMPAN CSV";
        GayaTombol(_btnSimpan, 125, Color.FromArgb(0, 120, 60), Color.FromArgb(0, 100, 50));
        _btnSimpan.Dock = DockStyle.Right;
        _btnSimpan.Click += (_, _) => Simpan();
        _btnTutup.Text = "TUTUP";
        GayaTombol(_btnTutup, 90, Color.FromArgb(120, 120, 120), Color.FromArgb(95, 95, 95));
        _btnTutup.Dock = DockStyle.Right;
        _btnTutup.Click += (_, _) => Close();
        // All three buttons dock Right. The last one added, TUTUP, is docked first and sits at the
        // far right, so from left to right the order is SALIN, SIMPAN, TUTUP.
        bar.Controls.Add(_btnSalin);
        bar.Controls.Add(_btnSimpan);
        bar.Controls.Add(_btnTutup);
        return bar;
    }

    /// <summary>
    /// Shared flat button style: fixed 30 pixel height, the given width, white bold text,
    /// background latar and border colour garis.
    /// </summary>
    private static void GayaTombol(Button tombol, int lebar, Color latar, Color garis)
    {
        tombol.Size = new Size(lebar, 30);
        tombol.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        tombol.BackColor = latar;
        tombol.ForeColor = Color.White;
        tombol.FlatStyle = FlatStyle.Flat;
        tombol.FlatAppearance.BorderColor = garis;
        tombol.Cursor = Cursors.Hand;
    }

    // ---- pembacaan ----

    private void Baca()
    {
        // Ignores the click while a read is still running, so a second read cannot overlap the
        // first.
        if (_sedangBaca)
        {
            return;
        }
        var ic = _txtIc.Text.Trim().ToUpperInvariant();
        // Codes shorter than two characters are rejected before anything is requested. An empty or
        // all-space box has length 0 after Trim.
        if (ic.Length < 2)
        {
            MessageBox.Show(this, "Isi KODE IC dulu (mis. U3100).", "PETA BOLA",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _txtIc.Focus();
            return;
        }
        // Inputs stay locked until TampilkanHasil runs or the refused-request branch below clears
        // the flag.
        _sedangBaca = true;
        _btnBaca.Enabled = false;
        _txtIc.Enabled = false;
        _lblInfo.ForeColor = Color.FromArgb(170, 85, 20);
        _lblInfo.Text = "Membaca tabel PARTS " + ic + " di Borneo…";

        // Kerangka kosong langsung tampil, data menyusul.
        _peta = BorneoAlat.PetaKosong(ic);
        Text = "PETA BOLA - " + ic;
        _kanvas.SetPeta(_peta);
        // This status text is fixed and does not read the skeleton's size. LatticeAwal replaces it
        // with counts taken from the actual lattice.
        _lblInfo.Text = ic + " · 1326 sel (A1–AP39) disiapkan · mengisi data…";

        // Progres, Selesai and LatticeAwal are handed over as callbacks. A false return is treated
        // as a refused request, so the controls are unlocked here instead of waiting for Selesai.
        var diminta = BorneoAlat.BacaPetaBola(ic, Progres, Selesai, LatticeAwal);
        if (!diminta)
        {
            _sedangBaca = false;
            _btnBaca.Enabled = true;
            _txtIc.Enabled = true;
            _lblInfo.ForeColor = Color.Firebrick;
            _lblInfo.Text = "Kode IC tidak valid.";
        }
    }

    /// <summary>
    /// Status-line callback that may be called from any thread. BeginInvoke queues the update on
    /// the UI thread, and IsHandleCreated is checked first because BeginInvoke needs a window
    /// handle.
    /// </summary>
    private void Progres(string pesan)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // The empty catch drops the update if BeginInvoke throws, for example while the window
        // handle is being destroyed as the form closes.
        try
        {
            BeginInvoke(() =>
            {
                // Checked again inside the queued delegate, because the form may close between
                // queuing and running.
                if (!IsDisposed)
                {
                    _lblInfo.Text = pesan;
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Receives the first real lattice before diode values are filled and shows it in place of the
    /// skeleton, using the same UI-thread marshalling as Progres.
    /// </summary>
    private void LatticeAwal(PetaBolaHasil peta)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(() =>
            {
                if (IsDisposed)
                {
                    return;
                }
                _peta = peta;
                _kanvas.SetPeta(peta);
                _lblInfo.ForeColor = Color.FromArgb(170, 85, 20);
                // The range comes from the first and last row labels and the column count. For
                // example, rows A, B, C with Kolom 4 and 12 entries give 3 × 4 = 12 with the range
                // A1–C4.
                _lblInfo.Text = peta.Ic + " · " + peta.Baris.Length + " × " + peta.Kolom + " = " + peta.Sel.Count
                    + " sel (" + peta.Baris[0] + "1–" + peta.Baris.Last() + peta.Kolom
                    + ") · mengisi nilai dioda…";
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Final callback. It only queues TampilkanHasil on the UI thread, guarded the same way as
    /// Progres.
    /// </summary>
    private void Selesai(bool ok, PetaBolaHasil? hasil)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(() => TampilkanHasil(ok, hasil));
        }
        catch
        {
        }
    }

    private void TampilkanHasil(bool ok, PetaBolaHasil? hasil)
    {
        if (IsDisposed)
        {
            return;
        }
        // The busy state is cleared before the result is checked, so success and failure both
        // unlock the inputs.
        _sedangBaca = false;
        _btnBaca.Enabled = true;
        _txtIc.Enabled = true;
        // On failure, _peta and the canvas keep whatever skeleton or lattice was last shown, and
        // only the status line changes.
        if (!ok || hasil == null || hasil.Sel.Count == 0)
        {
            _lblInfo.ForeColor = Color.Firebrick;
            _lblInfo.Text =
                "Peta tidak terbaca. Pastikan board termuat di Borneo dan panel PCB Mapping bisa dibuka, lalu ulangi BACA PETA.";
            return;
        }
        _peta = hasil;
        Text = "PETA BOLA - " + hasil.Ic;
        // Writes back the code from the result so the box matches the map on screen.
        _txtIc.Text = hasil.Ic;
        _kanvas.SetPeta(hasil);

        // Pin tertinggi yang benar-benar dibaca (pin numerik 1..N).
        var maksPin = hasil.Sel.Values
            .Where(x => x.AdaBola && x.Pin.Length > 0)
            .Select(x => int.TryParse(x.Pin, out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        // totalSel counts lattice positions, rows times columns, including empty ones, unlike
        // JumlahBola. The maksPin query above maps pins that do not parse as numbers to 0.
        // DefaultIfEmpty(0) keeps Max from throwing when no ball has a pin, and the label then
        // reads pin 1–0.
        var totalSel = hasil.Baris.Length * hasil.Kolom;
        // Green when hasil.Lengkap is true. Otherwise orange, with a hint appended to repeat the
        // read.
        _lblInfo.ForeColor = hasil.Lengkap ? Color.FromArgb(0, 110, 60) : Color.FromArgb(190, 95, 10);
        _lblInfo.Text =
            hasil.Ic + " · " + hasil.JumlahBola + " bola · nilai " + hasil.JumlahNilai
            + " (" + hasil.JumlahOl + " OL) · GND " + hasil.JumlahGnd + " · NC " + hasil.JumlahNc
            + " · NET " + hasil.JumlahNet + " · kosong " + hasil.JumlahKosong
            + " · " + hasil.Baris.Length + " × " + hasil.Kolom + " = " + totalSel
            + " sel · pin 1–" + maksPin + (hasil.Lengkap ? "" : " · PEMBACAAN BELUM LENGKAP — ulangi BACA PETA");

        // Selects the first cell that has a ball, scanning rows in Baris order and columns 1 to
        // Kolom. If no cell has a ball it falls back to column 1 of the first row. With no rows at
        // all the key is empty and the selection is skipped.
        var pertama = hasil.Baris
            .SelectMany(h => Enumerable.Range(1, hasil.Kolom).Select(c => h + c))
            .FirstOrDefault(k => hasil.Sel.TryGetValue(k, out var x) && x.AdaBola)
            ?? (hasil.Baris.Length != 0 ? hasil.Baris[0] + "1" : "");
        if (pertama.Length > 0)
        {
            Pilih(pertama);
        }
    }

    /// <summary>
    /// Called for canvas clicks through SelDipilih, for the first selection after a read and for
    /// the refresh after an AI answer. _pilih is stored before the lookup, so Tunjuk and TanyaAi
    /// see the new key even when the cell has no entry.
    /// </summary>
    private void Pilih(string kaki)
    {
        _pilih = kaki;
        // KanvasPeta.Pilih returns early when the key is already selected, so this call after a
        // mouse click does not repaint a second time.
        _kanvas.Pilih(kaki);
        // A key with no entry, or no map at all, resets every detail label, disables pointing and
        // hides the notification.
        if (_peta == null || !_peta.Sel.TryGetValue(kaki, out var bola))
        {
            _lblKaki.Text = "—";
            _lblPin.Text = "PIN —";
            _lblNet.Text = "—";
            _lblJenis.Text = "—";
            _lblJenis.BackColor = Color.FromArgb(150, 150, 155);
            _lblKepanjangan.Text = "—";
            _txtPenjelasan.Text = "";
            _btnTunjuk.Enabled = false;
            SembunyiNotif();
            return;
        }
        _lblKaki.Text = kaki;
        // The pin line appears only for a ball that has a pin. NILAI falls back to a dash when the
        // diode value is empty.
        _lblPin.Text = bola.AdaBola && bola.Pin.Length > 0
            ? "PIN " + bola.Pin + " · NILAI " + (bola.Nilai.Length > 0 ? bola.Nilai : "—")
            : "PIN —";
        // Jenis drives the detail text: NET, GND and NC each get their own colour and note. Any
        // other value, including an unexpected one, is shown as an empty position.
        switch (bola.Jenis)
        {
            case "NET":
                _lblNet.Text = bola.Net;
                _lblJenis.Text = "NET";
                _lblJenis.BackColor = Color.FromArgb(20, 80, 140);
                _lblCatatan.Text =
                    "Net bisa dicari ke schematic: TUNJUK DI BORNEO memusatkan bantalan " + kaki + " di penampil.";
                break;
            case "GND":
                _lblNet.Text = "Ground (GND)";
                _lblJenis.Text = "GND";
                _lblJenis.BackColor = Color.FromArgb(120, 120, 125);
                _lblCatatan.Text = "Pin GND tidak terindeks pencarian Borneo, jadi tidak bisa ditunjuk ke schematic.";
                break;
            case "NC":
                _lblNet.Text = "NC (not connected)";
                _lblJenis.Text = "NC";
                _lblJenis.BackColor = Color.FromArgb(200, 130, 20);
                _lblCatatan.Text = "NC terindeks di pencarian Borneo; TUNJUK DI BORNEO masih bisa mencarinya.";
                break;
            default:
                _lblNet.Text = "—";
                _lblJenis.Text = "KOSONG";
                _lblJenis.BackColor = Color.FromArgb(150, 150, 155);
                _lblCatatan.Text =
                    "Tidak ada bantalan di lattice (dilewati bitmap). Tidak bisa diklik ke schematic.";
                break;
        }
        // Pointing is allowed only for NET and NC cells, and never while a previous pointing
        // request is running.
        _btnTunjuk.Enabled = !_sedangTunjuk && (bola.Jenis == "NET" || bola.Jenis == "NC");
        TampilArti(kaki, bola);
    }

    /// <summary>Kepanjangan sel terpilih: tanpa nilai dioda → tidak dibuka, NET ber-nilai →
    /// kepanjangan + nilai dioda; GND/NC → kepanjangan kanonik.</summary>
    private void TampilArti(string kaki, BolaPeta bola)
    {
        // Without a diode value, no expansion is looked up and the notification is hidden. The
        // hint text differs between NET cells and all others.
        if (bola.Nilai.Length == 0)
        {
            _lblKepanjangan.Text = "—";
            _txtPenjelasan.Text = bola.Jenis == "NET"
                ? "Pin ini belum punya nilai dioda, jadi kepanjangan NET belum bisa dibuka."
                : "Kepanjangan hanya dibuka untuk pin yang sudah bernilai dioda.";
            SembunyiNotif();
            return;
        }
        ArtiNet arti;
        if (bola.Jenis == "GND")
        {
            // GND and NC get fixed texts and never consult the dictionary.
            arti = new ArtiNet { Kepanjangan = "Ground (GND)", Penjelasan = "Titik ground board — acuan semua pengukuran dioda." };
        }
        else if (bola.Jenis == "NC")
        {
            arti = new ArtiNet { Kepanjangan = "Not Connected (NC)", Penjelasan = "Kaki tanpa sambungan ke jalur mana pun (tidak dipakai board)." };
        }
        else
        {
            // NET names are looked up first in NetKamus. Only when that gives an empty Kepanjangan
            // is the stored AI answer from NetKamusAi.CobaCache used instead.
            arti = NetKamus.Cari(bola.Net);
            if (arti.Kepanjangan.Length == 0 && NetKamusAi.CobaCache(bola.Net, out var aiTersimpan))
            {
                arti = aiTersimpan;
            }
        }

        // belumAda stays true when neither source had an expansion, and it later decides whether
        // TANYA AI is offered.
        var belumAda = arti.Kepanjangan.Length == 0;
        var kepanjangan = belumAda ? "Belum ada di kamus AMS" : arti.Kepanjangan;
        var daftar = new List<string>();
        if (arti.Penjelasan.Length > 0)
        {
            daftar.Add(arti.Penjelasan);
        }
        // The origin note depends on where the text came from. A stored AI answer gets its source
        // and time when present, and a pattern-based guess (Pola) gets a warning. A plain
        // dictionary entry gets no note.
        if (arti.DariAi)
        {
            var sumber = "Jawaban AI";
            if (arti.Sumber.Length > 0) sumber += " " + arti.Sumber;
            if (arti.Waktu.Length > 0) sumber += " (" + arti.Waktu + ")";
            daftar.Add(sumber + " yang sudah tersimpan — belum diverifikasi manual.");
        }
        else if (arti.Pola)
        {
            daftar.Add("Disusun dari pola nama NET — arti ini dugaan, belum tentu resmi.");
        }
        // NetKamus.NilaiDioda turns the raw value into text that is appended last. An empty result
        // adds nothing.
        var nilai = NetKamus.NilaiDioda(bola.Nilai);
        if (nilai.Length > 0)
        {
            daftar.Add(nilai);
        }
        // Parts are joined with single spaces. The placeholder pointing to TANYA AI is used only
        // when every part is empty.
        var isi = string.Join(" ", daftar);
        if (isi.Length == 0)
        {
            isi = "NET ini belum ada di kamus AMS. Klik TANYA AI untuk mencari kepanjangannya; jawabannya disimpan agar berikutnya terbaca offline.";
        }
        _lblKepanjangan.Text = kepanjangan;
        _txtPenjelasan.Text = isi;
        // The title uses the net name, or the cell key when the net is empty. TANYA AI is offered
        // only for a NET cell with a non-empty name and no expansion.
        TampilNotif(bola.Net.Length > 0 ? bola.Net : kaki, kepanjangan, isi, belumAda && bola.Jenis == "NET" && bola.Net.Length > 0);
    }

    /// <summary>
    /// Set while an AI lookup runs, so repeated clicks on TANYA AI do nothing.
    /// </summary>
    private bool _sedangAi;

    /// <summary>Cari kepanjangan NET yang belum ada di kamus offline lewat AI, hasil tersimpan.</summary>
    private async void TanyaAi()
    {
        // _peta is copied to a local, so the whole lookup uses the map that was current at the
        // click even if a new read replaces the field.
        var peta = _peta;
        if (peta == null || _sedangAi || !peta.Sel.TryGetValue(_pilih, out var bola) || bola.Net.Length == 0)
        {
            return;
        }
        // The auto-hide timer is stopped so the notification stays open while the answer is
        // awaited.
        _sedangAi = true;
        _notifTimer.Stop();
        _btnTanyaAi.Enabled = false;
        _btnTanyaAi.Text = "MENCARI…";
        _lblInfo.ForeColor = Color.FromArgb(170, 85, 20);
        _lblInfo.Text = "Mencari kepanjangan " + bola.Net + " dari AI… (butuh internet)";
        // The cell key and net are captured before the await. The answer is tied to them, not to
        // whatever cell is selected when it arrives.
        var kaki = _pilih;
        var net = bola.Net;
        // Awaiting from the UI thread normally resumes there. InvokeRequired is still checked
        // below before controls are touched.
        var hasil = await NetKamusAi.TanyaAsync(net, peta.Ic);
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(() => SelesaiTanyaAi(kaki, net, hasil));
            return;
        }
        SelesaiTanyaAi(kaki, net, hasil);
    }

    private void SelesaiTanyaAi(string kaki, string net, (bool Ok, string Kepanjangan) hasil)
    {
        if (IsDisposed)
        {
            return;
        }
        _sedangAi = false;
        _btnTanyaAi.Enabled = true;
        _btnTanyaAi.Text = "TANYA AI";
        // On success, the cell is selected again only if the user is still on the same key
        // (compared case-insensitively). TampilArti then runs again and can pick up the stored
        // answer through NetKamusAi.CobaCache.
        if (hasil.Ok)
        {
            _lblInfo.ForeColor = Color.FromArgb(0, 110, 60);
            _lblInfo.Text = "Jawaban AI untuk " + net + " tersimpan di kamus offline (" + NetKamusAi.Jumlah + " NET).";
            // Tampilkan ulang sel yang masih dipilih agar notifikasinya berisi hasil AI-nya.
            if (string.Equals(_pilih, kaki, StringComparison.OrdinalIgnoreCase))
            {
                Pilih(kaki);
            }
            return;
        }
        // On failure, the Kepanjangan field carries the error text. The timer is restarted so the
        // still-open notification hides after 20 seconds.
        _lblInfo.ForeColor = Color.Firebrick;
        _lblInfo.Text = "AI gagal menjawab: " + hasil.Kepanjangan;
        _notifTimer.Start();
    }

    private void TampilNotif(string net, string arti, string isi, bool tanyaAi)
    {
        _notifJudul.Text = "KEPANJANGAN NET · " + net + "   (klik untuk menutup)";
        _notifArti.Text = arti;
        _notifTeks.Text = isi;
        _btnTanyaAi.Visible = tanyaAi;
        _notif.Visible = true;
        // BringToFront keeps the floating panel above the docked canvas and the detail panel.
        _notif.BringToFront();
        UkurNotif();
        // Before BuildIsi gives the panel a parent there is nothing to position against, so only
        // its size is set.
        if (_notif.Parent != null)
        {
            LetakNotif(_notif.Parent);
        }
        // Stop followed by Start restarts the 20 second countdown, even if an earlier notification
        // was still counting.
        _notifTimer.Stop();
        _notifTimer.Start();
    }

    private void SembunyiNotif()
    {
        _notifTimer.Stop();
        _notif.Visible = false;
    }

    private void UkurNotif()
    {
        // Inner width is the panel width minus its horizontal padding, never below 120. With width
        // 520 and padding 15 plus 15, that gives 490.
        var lebarDalam = Math.Max(120, _notif.Width - _notif.Padding.Horizontal);
        foreach (Control kontrol in _notifIsi.Controls)
        {
            // Buttons keep their fixed size, and only visible non-button controls get the wrap
            // width.
            if (kontrol.Visible && kontrol is not Button)
            {
                kontrol.MaximumSize = new Size(lebarDalam, 0);
            }
        }
        _notifIsi.Width = lebarDalam;
        _notifIsi.PerformLayout();
        // Height is the padding plus the flow panel's preferred height, at least 62 and at most
        // the parent's client height minus 28. For a parent 400 pixels tall the cap is 372, so
        // long text is cut off instead of growing past the parent.
        var tinggiMaks = _notif.Parent == null ? int.MaxValue : Math.Max(62, _notif.Parent.ClientSize.Height - 28);
        _notif.Height = Math.Min(tinggiMaks, Math.Max(62, _notif.Padding.Vertical + _notifIsi.PreferredSize.Height));
    }

    private void LetakNotif(Control induk)
    {
        // Returns unless induk is the panel's current parent, so the coordinates below are always
        // relative to the right container.
        if (_notif.Parent != induk)
        {
            return;
        }
        // Width follows the parent width minus 40, clamped to 300 through 520. A parent 1000 wide
        // gives 520, one 500 wide gives 460, and one 200 wide gives 300.
        _notif.Width = Math.Min(520, Math.Max(300, induk.ClientSize.Width - 40));
        UkurNotif();
        _notif.Left = 14;
        // Anchored 14 pixels from the left and bottom edges. Math.Max keeps Top at 0 when the
        // panel is taller than the available space.
        _notif.Top = Math.Max(0, induk.ClientSize.Height - _notif.Height - 14);
    }

    /// <summary>Petunjuk alat di atas sel: diisi NET-nya saat kursor melintas (tanpa klik).</summary>
    private void KanvasMouseMove(object? sender, MouseEventArgs e)
    {
        if (_peta == null)
        {
            return;
        }
        // Leaving the lattice, or hovering a key with no entry, clears the tooltip once and then
        // stays quiet until a cell is entered.
        if (!_kanvas.KakiDi(e.Location, out var kaki) || !_peta.Sel.TryGetValue(kaki, out var bola))
        {
            if (_kakiTip.Length > 0)
            {
                _kakiTip = "";
                _tip.SetToolTip(_kanvas, "");
            }
            return;
        }
        // Same cell as last time, so SetToolTip is skipped and the tooltip is not reset on every
        // pixel of movement.
        if (kaki == _kakiTip)
        {
            return;
        }
        _kakiTip = kaki;
        // GND and NC show their kind next to the pin. Any kind without a match is reported as
        // empty, without a pin.
        string isi = bola.Jenis switch
        {
            "NET" => kaki + " · pin " + bola.Pin + " · " + bola.Net,
            "GND" => kaki + " · pin " + bola.Pin + " · GND",
            "NC" => kaki + " · pin " + bola.Pin + " · NC",
            _ => kaki + " · kosong",
        };
        _tip.SetToolTip(_kanvas, isi);
    }

    private void Tunjuk()
    {
        var peta = _peta;
        if (peta == null || _sedangTunjuk)
        {
            return;
        }
        // Requires an entry for the selected key, kind NET or NC, and a non-empty pin, matching
        // when Pilih enables the button.
        if (!peta.Sel.TryGetValue(_pilih, out var bola)
            || (bola.Jenis != "NET" && bola.Jenis != "NC")
            || bola.Pin.Length == 0)
        {
            return;
        }
        _sedangTunjuk = true;
        _btnTunjuk.Enabled = false;
        _lblInfo.ForeColor = Color.FromArgb(170, 85, 20);
        _lblInfo.Text = "Menunjuk " + peta.Ic + " pin " + bola.Pin + " (" + _pilih + ") di Borneo…";
        // The IC code and the pin number, not the cell key, are sent. The completion callback is
        // marshalled to the UI thread the same way as Progres.
        BorneoAlat.TunjukPin(peta.Ic, bola.Pin, (ok, info) =>
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(() =>
                {
                    if (IsDisposed)
                    {
                        return;
                    }
                    // The busy flag and the button are reset on both outcomes. The success text
                    // includes info.Net only when the viewer returned a non-blank net.
                    _sedangTunjuk = false;
                    _btnTunjuk.Enabled = true;
                    _lblInfo.ForeColor = ok ? Color.FromArgb(0, 110, 60) : Color.Firebrick;
                    _lblInfo.Text = ok
                        ? "Bantalan " + peta.Ic + " pin " + bola.Pin + " (" + _pilih + ")"
                            + (string.IsNullOrWhiteSpace(info?.Net) ? "" : " · " + info!.Net)
                            + " ditampilkan di Borneo."
                        : "Pin " + bola.Pin + " (" + _pilih + ") tidak ditemukan di pencarian Borneo.";
                });
            }
            catch
            {
            }
        });
    }

    // ---- ekspor ----

    private string BangunCsv(char pemisah, bool semuaSel)
    {
        // Builds a header and then one line per lattice position, rows in Baris order and columns
        // 1 to Kolom. With semuaSel false, positions with no entry or no ball are skipped. With
        // semuaSel true, every position gets a line, and missing entries are written with empty
        // fields and KOSONG.
        var peta = _peta;
        if (peta == null)
        {
            return "";
        }
        var teks = new StringBuilder();
        teks.AppendLine(string.Join(pemisah, ["KAKI", "PIN", "NET", "NILAI", "ISIAN"]));
        foreach (var huruf in peta.Baris)
        {
            for (var kolom = 1; kolom <= peta.Kolom; kolom++)
            {
                var kaki = huruf + kolom.ToString(CultureInfo.InvariantCulture);
                var ada = peta.Sel.TryGetValue(kaki, out var bola);
                if (!semuaSel && (!ada || bola == null || !bola.AdaBola))
                {
                    continue;
                }
                teks.AppendLine(string.Join(pemisah, [
                    kaki,
                    bola?.Pin ?? "",
                    bola?.Net ?? "",
                    bola?.Nilai ?? "",
                    bola?.Isi ?? "KOSONG",
                ]));
            }
        }
        return teks.ToString();
    }

    private void Salin()
    {
        if (_peta == null)
        {
            MessageBox.Show(this, "Peta masih kosong.", "SALIN CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Tab-separated and including every cell, so a paste into a spreadsheet splits the
            // fields into columns. Clipboard errors land in the catch below.
            Clipboard.SetText(BangunCsv('\t', true));
            _lblInfo.ForeColor = Color.FromArgb(0, 110, 60);
            // Reports rows times columns, for example 5 × 10 = 50 cells, next to the number of
            // balls.
            _lblInfo.Text = (_peta.Baris.Length * _peta.Kolom) + " sel (" + _peta.JumlahBola
                + " bola) disalin — tempel di Excel.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Gagal menyalin: " + ex.Message, "SALIN CSV", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private string JalurCsv()
    {
        // The folder under AppDataPaths.Root is created on demand. CreateDirectory does nothing
        // when the folder already exists.
        var folder = Path.Combine(AppDataPaths.Root, "Peta Bola");
        Directory.CreateDirectory(folder);
        // The file is named after the IC code, or PETA when no map is loaded, so saving the same
        // IC again replaces the earlier file.
        var nama = (_peta?.Ic ?? "PETA").Trim();
        return Path.Combine(folder, nama + ".csv");
    }

    private void Simpan()
    {
        if (_peta == null)
        {
            MessageBox.Show(this, "Peta masih kosong.", "SIMPAN CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            var jalur = JalurCsv();
            // An existing file is first copied to the same name plus .bak, overwriting any older
            // backup, so only one previous version is kept.
            if (File.Exists(jalur))
            {
                File.Copy(jalur, jalur + ".bak", overwrite: true);
            }
            var teks = new StringBuilder();
            // Semicolon-separated and always covering every lattice position. Unlike Salin, every
            // field except the key goes through Sel for quoting.
            teks.AppendLine("KAKI;PIN;NET;NILAI;ISIAN");
            foreach (var huruf in _peta.Baris)
            {
                for (var kolom = 1; kolom <= _peta.Kolom; kolom++)
                {
                    var kaki = huruf + kolom.ToString(CultureInfo.InvariantCulture);
                    _peta.Sel.TryGetValue(kaki, out var x);
                    teks.AppendLine(kaki + ";" + Sel(x?.Pin ?? "") + ";" + Sel(x?.Net ?? "") + ";"
                        + Sel(x?.Nilai ?? "") + ";" + Sel(x?.Isi ?? "KOSONG"));
                }
            }
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(jalur, teks.ToString(), new UTF8Encoding(true));
            _lblInfo.ForeColor = Color.FromArgb(0, 110, 60);
            _lblInfo.Text = "Peta " + _peta.Baris.Length + " × " + _peta.Kolom + " sel tersimpan: " + jalur;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Gagal menyimpan CSV:\n" + ex.Message, "SIMPAN CSV",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Quotes a field that contains a semicolon or a double quote and doubles any inner quotes. For
    /// example, a;b becomes "a;b" and 5"x becomes "5""x". Other text is returned unchanged.
    /// </summary>
    private static string Sel(string teks) =>
        teks.Contains(';') || teks.Contains('"')
            ? "\"" + teks.Replace("\"", "\"\"") + "\""
            : teks;

    /// <summary>Kanvas peta: satu lattice penuh (baris x kolom) yang bisa digulir.</summary>
    private sealed class KanvasPeta : Panel
    {
        /// <summary>
        /// Cell width and height in pixels. KakiDi, OnPaint and AutoScrollMinSize all use these
        /// values, so changing one changes hit testing and drawing together.
        /// </summary>
        internal const int SelL = 31;
        internal const int SelT = 23;
        /// <summary>
        /// Width of the row-label column on the left and height of the column-number strip on top,
        /// both kept fixed while scrolling.
        /// </summary>
        internal const int KepalaL = 46;
        internal const int KepalaT = 24;

        /// <summary>
        /// Raised only by a left click on a cell and carries the cell key. A selection made through
        /// Pilih does not raise it.
        /// </summary>
        internal event Action<string>? SelDipilih;
        private PetaBolaHasil? _peta;
        /// <summary>
        /// Selected key as painted. It is kept apart from the form's _pilih and updated by Pilih,
        /// OnMouseDown and SetPeta.
        /// </summary>
        private string _pilih = "";

        internal KanvasPeta()
        {
            // DoubleBuffered avoids flicker while scrolling. ResizeRedraw repaints the whole
            // client area on resize, because the header clip rectangles depend on its size.
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        internal void SetPeta(PetaBolaHasil? peta)
        {
            _peta = peta;
            // Any selection and scroll position are reset for the new map.
            _pilih = "";
            AutoScrollPosition = Point.Empty;
            // The scrollable size covers both headers, every cell and 2 pixels of slack. For
            // example, 10 columns and 5 rows give 46+310+2 = 358 by 24+115+2 = 141.
            AutoScrollMinSize = peta == null
                ? Size.Empty
                : new Size(KepalaL + peta.Kolom * SelL + 2, KepalaT + peta.Baris.Length * SelT + 2);
            Invalidate();
        }

        internal void Pilih(string kaki)
        {
            if (_pilih == kaki)
            {
                return;
            }
            _pilih = kaki;
            Invalidate();
        }

        internal bool KakiDi(Point p, out string kaki)
        {
            kaki = "";
            var peta = _peta;
            if (peta == null)
            {
                return false;
            }
            // AutoScrollPosition is negative when scrolled, so subtracting it converts a client
            // point to lattice coordinates. With no scroll, point (100, 60) gives x 54 and y 36,
            // so column 54/31+1 = 2 and row index 36/23 = 1. Scrolled 62 pixels right, the same
            // point gives x 116 and column 4.
            var x = p.X - AutoScrollPosition.X - KepalaL;
            var y = p.Y - AutoScrollPosition.Y - KepalaT;
            // Points over the row or column headers are not cells.
            if (x < 0 || y < 0)
            {
                return false;
            }
            var kolom = x / SelL + 1;
            var baris = y / SelT;
            // Points past the last column or row return false. Otherwise the key is built whether
            // or not the map has an entry for it.
            if (kolom < 1 || kolom > peta.Kolom || baris >= peta.Baris.Length)
            {
                return false;
            }
            kaki = peta.Baris[baris] + kolom.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (!KakiDi(e.Location, out var kaki))
            {
                return;
            }
            // The selection is set and painted here before SelDipilih fires. When the form's Pilih
            // then calls KanvasPeta.Pilih, the key is unchanged and no second repaint happens.
            _pilih = kaki;
            Invalidate();
            SelDipilih?.Invoke(kaki);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Color.White);
            var peta = _peta;
            // With no map, no rows or no columns, only the white background is drawn.
            if (peta == null || peta.Baris.Length == 0 || peta.Kolom <= 0)
            {
                return;
            }
            var offset = AutoScrollPosition;
            int lebar = ClientSize.Width, tinggi = ClientSize.Height;
            // Fonts, pens and brushes are created on each paint and disposed by using when the
            // method ends.
            using var font = new Font("Segoe UI", 6.8F);
            using var fontKepala = new Font("Segoe UI", 7.5F, FontStyle.Bold);
            using var penGaris = new Pen(Color.FromArgb(220, 223, 228));
            using var kuasNet = new SolidBrush(Color.FromArgb(214, 231, 247));
            using var kuasGnd = new SolidBrush(Color.FromArgb(228, 229, 232));
            using var kuasNc = new SolidBrush(Color.FromArgb(255, 232, 196));
            using var kuasNilai = new SolidBrush(Color.FromArgb(226, 242, 228));
            using var kuasOl = new SolidBrush(Color.FromArgb(255, 237, 213));
            using var kuasKosong = new SolidBrush(Color.White);
            using var kuasHeader = new SolidBrush(Color.FromArgb(243, 244, 247));
            using var kuasPilih = new SolidBrush(Color.FromArgb(255, 214, 153));
            using var penPilih = new Pen(Color.FromArgb(216, 108, 26), 2F);
            using var kuasBulat = new SolidBrush(Color.FromArgb(175, 175, 180));

            // Baris/kolom terpilih untuk disorot di kepala.
            int barisPilih = -1, kolomPilih = -1;
            if (_pilih.Length > 0)
            {
                // The selected key is split back into row and column by trying each row label as a
                // prefix followed by an integer. With rows A and AB, the key AB12 fails for A
                // because B12 is not a number, then matches AB with column 12.
                for (var b = 0; b < peta.Baris.Length; b++)
                {
                    var h = peta.Baris[b];
                    if (_pilih.Length > h.Length && _pilih.StartsWith(h, StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(_pilih.Substring(h.Length), out var kc))
                    {
                        barisPilih = b;
                        kolomPilih = kc;
                        break;
                    }
                }
            }

            // Cells are clipped to the area right of and below the headers, so scrolled cells
            // never draw over them. The headers are painted afterwards in their own clips.
            var clipSel = new Rectangle(KepalaL, KepalaT, Math.Max(0, lebar - KepalaL), Math.Max(0, tinggi - KepalaT));
            g.SetClip(clipSel);
            for (var b = 0; b < peta.Baris.Length; b++)
            {
                var huruf = peta.Baris[b];
                var y = KepalaT + b * SelT + offset.Y;
                // Rows wholly outside the visible band are skipped, and columns are skipped the
                // same way below.
                if (y > tinggi || y + SelT < KepalaT)
                {
                    continue;
                }
                for (var kolom = 1; kolom <= peta.Kolom; kolom++)
                {
                    var x = KepalaL + (kolom - 1) * SelL + offset.X;
                    if (x > lebar || x + SelL < KepalaL)
                    {
                        continue;
                    }
                    var kaki = huruf + kolom.ToString(CultureInfo.InvariantCulture);
                    peta.Sel.TryGetValue(kaki, out var bola);
                    var jenis = bola?.Jenis ?? "KOSONG";
                    var nilai = bola?.Nilai ?? "";
                    var isOl = nilai.Equals("OL", StringComparison.OrdinalIgnoreCase);
                    var kotak = new Rectangle(x, y, SelL, SelT);
                    // A diode value decides the colour before the kind does: OL in any letter case
                    // is orange and any other value green. Only cells without a value are coloured
                    // as NET, GND, NC or empty.
                    var kuas = nilai.Length > 0 ? (isOl ? kuasOl : kuasNilai)
                        : jenis switch
                        {
                            "NET" => kuasNet,
                            "GND" => kuasGnd,
                            "NC" => kuasNc,
                            _ => kuasKosong,
                        };
                    g.FillRectangle(kuas, kotak);
                    g.DrawRectangle(penGaris, kotak);
                    if (nilai.Length > 0)
                    {
                        Teks(g, nilai, font, kotak, isOl ? Color.FromArgb(150, 90, 10) : Color.FromArgb(20, 95, 55));
                    }
                    else if (jenis == "NET")
                    {
                        // bola is non-null here, because jenis falls back to KOSONG when there is
                        // no entry.
                        Teks(g, bola!.Net, font, kotak, Color.FromArgb(25, 65, 105));
                    }
                    else if (jenis == "GND")
                    {
                        Teks(g, "GND", font, kotak, Color.FromArgb(95, 95, 100));
                    }
                    else if (jenis == "NC")
                    {
                        Teks(g, "NC", font, kotak, Color.FromArgb(140, 85, 10));
                    }
                    else
                    {
                        Teks(g, "·", font, kotak, Color.FromArgb(175, 175, 180));
                    }
                    // The selected cell gets an orange frame drawn one pixel inside its box.
                    if (kaki.Equals(_pilih, StringComparison.OrdinalIgnoreCase))
                    {
                        g.DrawRectangle(penPilih, Rectangle.Inflate(kotak, -1, -1));
                    }
                }
            }

            // Kepala baris (kiri).
            var clipKepala = new Rectangle(0, KepalaT, KepalaL, Math.Max(0, tinggi - KepalaT));
            // Row headers use only the vertical scroll offset, so they stay pinned to the left
            // while the grid scrolls sideways.
            g.SetClip(clipKepala);
            g.FillRectangle(kuasHeader, clipKepala);
            for (var b = 0; b < peta.Baris.Length; b++)
            {
                var y = KepalaT + b * SelT + offset.Y;
                if (y > tinggi || y + SelT < KepalaT)
                {
                    continue;
                }
                var kotak = new Rectangle(0, y, KepalaL, SelT);
                if (b == barisPilih)
                {
                    g.FillRectangle(kuasPilih, kotak);
                }
                g.DrawRectangle(penGaris, kotak);
                Teks(g, peta.Baris[b], fontKepala, kotak, b == barisPilih ? Color.FromArgb(120, 50, 0) : Color.FromArgb(70, 70, 78));
            }

            // Kepala kolom (atas).
            var clipHeader = new Rectangle(KepalaL, 0, Math.Max(0, lebar - KepalaL), KepalaT);
            // Column headers use only the horizontal offset and stay pinned to the top.
            g.SetClip(clipHeader);
            g.FillRectangle(kuasHeader, clipHeader);
            for (var kolom = 1; kolom <= peta.Kolom; kolom++)
            {
                var x = KepalaL + (kolom - 1) * SelL + offset.X;
                if (x > lebar || x + SelL < KepalaL)
                {
                    continue;
                }
                var kotak = new Rectangle(x, 0, SelL, KepalaT);
                if (kolom == kolomPilih)
                {
                    g.FillRectangle(kuasPilih, kotak);
                }
                g.DrawRectangle(penGaris, kotak);
                Teks(g, kolom.ToString(CultureInfo.InvariantCulture), fontKepala, kotak,
                    kolom == kolomPilih ? Color.FromArgb(120, 50, 0) : Color.FromArgb(70, 70, 78));
            }
            // Sudut kiri-atas (bebas dari kepala lain).
            g.SetClip(new Rectangle(0, 0, KepalaL, KepalaT));
            // The corner is filled last, so neither header strip shows through it when scrolled.
            g.FillRectangle(kuasHeader, 0, 0, KepalaL, KepalaT);
            g.DrawRectangle(penGaris, 0, 0, KepalaL - 1, SelT);
            g.ResetClip();
        }

        /// <summary>
        /// Draws centred single-line text. EndEllipsis shortens text too wide for a 31 pixel cell,
        /// such as long net names, and NoPrefix keeps an ampersand from being treated as a mnemonic
        /// marker.
        /// </summary>
        private static void Teks(Graphics g, string isi, Font font, Rectangle kotak, Color warna)
        {
            TextRenderer.DrawText(g, isi, font, kotak, warna,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}
