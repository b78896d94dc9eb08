using System.Globalization;
using ZALDELIA.Forms;
using ZALDELIA.ProgramServis;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>
/// POWER SUPPLY M3005D: tegangan (psu_v) dan arus (psu_i, bila dikirim) keluaran PSU yang dibaca ESP32-C3,
/// lewat pendengar bersama UDP :8888 (<see cref="PsuEspListener"/> → <see cref="PsuTelemetry"/>), dengan
/// grafik 60 detik terakhir. Tab POWER SUPPLY di jendela utama, jendela alat standalone, dan sumber
/// PSU di REKAM VIDEO (<see cref="Current"/>, <see cref="Open"/>, <see cref="SelectNota"/>).
/// </summary>
public sealed class PsuM3005DForm : Form
{
    const int MaxSampel = 240;          // 60 dtk @ 250 ms
    const int DetikSegar = 3;           // umur pembacaan hidup PsuTelemetry.Voltage/Current

    static PsuM3005DForm? _current;

    /// <summary>Panel PSU yang sedang terbuka (null bila belum / sudah ditutup).</summary>
    public static PsuM3005DForm? Current => _current is { IsDisposed: false } ? _current : null;

    readonly Label _lblNota = new(), _lblV = new(), _lblI = new(), _lblP = new(), _lblStatus = new();
    readonly GrafikPanel _pnlGraph = new();
    readonly Queue<double> _histV = new(), _histI = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 250 };
    bool _mendengar;
    string _nota = "";

    public PsuM3005DForm()
    {
        _current = this;
        Text = StoreDisplayName.WithStore("POWER SUPPLY — M3005D");
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1000, 660);
        MinimumSize = new Size(760, 480);
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.FromArgb(18, 22, 30);
        DoubleBuffered = true;

        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(24, 30, 42), ColumnCount = 2, Padding = new Padding(16, 6, 16, 6) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        top.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "POWER SUPPLY — M3005D (telemetri ESP32-C3)", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 180, 60), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        _lblNota.Dock = DockStyle.Fill; _lblNota.Font = new Font("Segoe UI", 9f, FontStyle.Bold); _lblNota.ForeColor = Color.FromArgb(180, 220, 255);
        _lblNota.TextAlign = ContentAlignment.MiddleRight;
        top.Controls.Add(_lblNota, 1, 0);

        var kartu = new TableLayoutPanel { Dock = DockStyle.Top, Height = 110, ColumnCount = 3, BackColor = Color.FromArgb(20, 26, 38), Padding = new Padding(12, 6, 12, 6) };
        for (int k = 0; k < 3; k++) kartu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        kartu.Controls.Add(Kartu("TEGANGAN (psu_v)", _lblV, Color.FromArgb(60, 180, 255)), 0, 0);
        kartu.Controls.Add(Kartu("ARUS (psu_i)", _lblI, Color.FromArgb(80, 255, 140)), 1, 0);
        kartu.Controls.Add(Kartu("DAYA", _lblP, Color.FromArgb(255, 180, 60)), 2, 0);

        _lblStatus.Dock = DockStyle.Bottom; _lblStatus.Height = 28; _lblStatus.Padding = new Padding(16, 0, 0, 0);
        _lblStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic); _lblStatus.ForeColor = Color.FromArgb(160, 170, 190);
        _lblStatus.TextAlign = ContentAlignment.MiddleLeft; _lblStatus.BackColor = Color.FromArgb(24, 30, 42);

        _pnlGraph.Dock = DockStyle.Fill; _pnlGraph.BackColor = Color.FromArgb(12, 16, 22);
        _pnlGraph.Paint += (_, e) => GambarGrafik(e.Graphics);

        Controls.Add(_pnlGraph);
        Controls.Add(_lblStatus);
        Controls.Add(kartu);
        Controls.Add(top);
        SelectNota(AmsNota.Current);
        AmsNota.Changed += IkutNotaAktif;   // nota aktif bersama (bar nota di tab mana pun, launcher nota=)

        _timer.Tick += (_, _) => Segarkan();
        Load += (_, _) => MulaiDengar();
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            AmsNota.Changed -= IkutNotaAktif;
            if (_mendengar) PsuEspListener.Stop(this);
            _mendengar = false;
            if (ReferenceEquals(_current, this)) _current = null;
        };
    }

    static Panel Kartu(string judul, Label nilai, Color warna)
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(32, 40, 56), Margin = new Padding(4) };
        p.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 4, BackColor = warna });
        nilai.Dock = DockStyle.Fill; nilai.Font = new Font("Segoe UI", 22f, FontStyle.Bold); nilai.ForeColor = warna;
        nilai.TextAlign = ContentAlignment.MiddleCenter; nilai.Text = "—";
        p.Controls.Add(nilai);
        p.Controls.Add(new Label { Dock = DockStyle.Top, Height = 20, Text = judul, Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = Color.FromArgb(140, 150, 170), Padding = new Padding(8, 4, 0, 0) });
        return p;
    }

    /// <summary>Buka (atau munculkan) panel PSU dan ikat ke nota.</summary>
    public static void Open(IWin32Window? owner, string? nota)
    {
        var f = Current;
        if (f == null)
        {
            f = new PsuM3005DForm();
            f.Show(owner);
        }
        else if (f.TopLevel)
        {
            if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
            f.BringToFront();
            f.Activate();
        }
        f.SelectNota(nota);
    }

    /// <summary>Nota yang sedang dikerjakan (tampil di kepala panel dan judul jendela).</summary>
    public void SelectNota(string? nota)
    {
        _nota = (nota ?? "").Trim();
        _lblNota.Text = _nota.Length > 0 ? "NOTA: " + _nota : "(tanpa nota)";
        Text = StoreDisplayName.WithStore(_nota.Length > 0 ? "POWER SUPPLY M3005D - " + _nota : "POWER SUPPLY — M3005D");
    }

    void IkutNotaAktif(object? sender, EventArgs e) => SelectNota(AmsNota.Current);

    void MulaiDengar()
    {
        if (_mendengar) return;
        if (!PsuEspListener.TryStart(this, out var err))
        {
            _lblStatus.Text = "Port telemetri :" + PsuEspListener.TelemetryPort + " tidak bisa dibuka: " + err;
            _lblStatus.ForeColor = Color.FromArgb(255, 120, 120);
            return;
        }
        _mendengar = true;
        PsuEspListener.Discover("pc-psu");
        _timer.Start();
        Segarkan();
    }

    void Segarkan()
    {
        var inv = CultureInfo.InvariantCulture;
        bool segar = PsuTelemetry.Fresh(DetikSegar);
        double v = PsuTelemetry.Voltage, i = PsuTelemetry.Current;
        _lblV.Text = double.IsNaN(v) ? "—" : v.ToString("0.00", inv) + " V";
        _lblI.Text = double.IsNaN(i) ? "—" : i.ToString("0.000", inv) + " A";
        _lblP.Text = double.IsNaN(v) || double.IsNaN(i) ? "—" : (v * i).ToString("0.00", inv) + " W";

        if (segar)
        {
            _histV.Enqueue(double.IsNaN(v) ? 0 : v);
            _histI.Enqueue(double.IsNaN(i) ? 0 : i);
            while (_histV.Count > MaxSampel) _histV.Dequeue();
            while (_histI.Count > MaxSampel) _histI.Dequeue();
            double umur = (DateTime.Now - PsuTelemetry.LastAt).TotalSeconds;
            _lblStatus.Text = $"M3005D TERHUBUNG · paket terakhir {umur.ToString("0.0", inv)} dtk lalu" +
                              (double.IsNaN(i) ? " · ESP tidak mengirim psu_i (baca arus di display PSU)" : "");
            _lblStatus.ForeColor = Color.FromArgb(120, 255, 170);
        }
        else
        {
            _lblStatus.Text = $"Menunggu telemetri psu_v di UDP :{PsuEspListener.TelemetryPort} — nyalakan M3005D + ESP32-C3 (satu WiFi/LAN dengan PC {PsuEspListener.PcIp()}).";
            _lblStatus.ForeColor = Color.FromArgb(255, 200, 80);
        }
        _pnlGraph.Invalidate();
    }

    void GambarGrafik(Graphics g)
    {
        int w = _pnlGraph.ClientSize.Width, h = _pnlGraph.ClientSize.Height;
        g.Clear(Color.FromArgb(12, 16, 22));
        if (w < 40 || h < 40) return;
        using var grid = new Pen(Color.FromArgb(35, 42, 56));
        for (int k = 0; k <= 6; k++) g.DrawLine(grid, 0, 8 + (h - 16) * k / 6, w, 8 + (h - 16) * k / 6);
        var v = _histV.ToArray();
        var i = _histI.ToArray();
        using var font = new Font("Segoe UI", 8f);
        if (v.Length < 2)
        {
            using var br = new SolidBrush(Color.FromArgb(100, 110, 130));
            g.DrawString("Grafik V/I — menunggu data M3005D", font, br, 8, 8);
            return;
        }
        double vMax = Math.Max(5, Math.Ceiling(v.Max() / 5) * 5), iMax = Math.Max(0.5, Math.Ceiling(i.Max() * 2) / 2);
        void Garis(double[] d, double max, Color c)
        {
            using var pen = new Pen(c, 1.8f);
            for (int k = 1; k < d.Length; k++)
            {
                float x1 = (float)((k - 1) * (w - 1.0) / (MaxSampel - 1)), x2 = (float)(k * (w - 1.0) / (MaxSampel - 1));
                g.DrawLine(pen, x1, (float)(h - 8 - d[k - 1] / max * (h - 16)), x2, (float)(h - 8 - d[k] / max * (h - 16)));
            }
        }
        Garis(v, vMax, Color.FromArgb(60, 180, 255));
        Garis(i, iMax, Color.FromArgb(80, 255, 140));
        using var brV = new SolidBrush(Color.FromArgb(60, 180, 255));
        using var brI = new SolidBrush(Color.FromArgb(80, 255, 140));
        g.DrawString($"V maks skala {vMax:0} V", font, brV, 8, 8);
        g.DrawString($"I maks skala {iMax:0.0} A", font, brI, 8, 24);
    }

    sealed class GrafikPanel : Panel
    {
        public GrafikPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    }
}
