using ZALDELIA.ProgramServis;

namespace IxdaTo.WinForms;

/// <summary>
/// INJEKSI TEGANGAN: satu "run" injeksi dari PSU M3005D (telemetri psu_v/psu_i lewat <see cref="PsuTelemetry"/>),
/// kurva arus/tegangan terhadap waktu + angka run (V, I, P, lama, I maks). Tab ini juga sumber video REKAM VIDEO.
/// </summary>
public sealed class InjeksiTeganganTab : UserControl
{
    private static InjeksiTeganganTab? _aktif;
    private readonly List<(double T, double V, double I)> _titik = new();
    private readonly System.Diagnostics.Stopwatch _jam = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
    private readonly Label _lblAngka = new() { Dock = DockStyle.Top, Height = 56, Font = new Font("Consolas", 16f, FontStyle.Bold), BackColor = Color.Black, ForeColor = Color.LightGreen, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Panel _kurva = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly Button _btnRun = new() { Text = "MULAI RUN", Width = 140, Height = 28 };
    private double _iMaks;

    public InjeksiTeganganTab()
    {
        Dock = DockStyle.Fill;
        _aktif = this;
        var strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
        _btnRun.Click += (_, _) => { if (_jam.IsRunning) _jam.Stop(); else MulaiRun(); PerbaruiTampilan(); };
        strip.Controls.Add(_btnRun);
        strip.Controls.Add(new Label { AutoSize = true, Padding = new Padding(6, 7, 0, 0), Text = "Sumber: PSU M3005D (tab POWER SUPPLY). Batasi arus, naikkan tegangan pelan, cari panas dengan kamera thermal." });
        _kurva.Paint += (_, e) => GambarKurva(e.Graphics);
        Controls.Add(_kurva);
        Controls.Add(_lblAngka);
        Controls.Add(strip);
        _timer.Tick += (_, _) => Cuplik();
        _timer.Start();
        PerbaruiTampilan();
    }

    /// <summary>Pastikan tab siap digambar (handle, angka dan kurva terkini) sebelum jadi sumber rekaman.</summary>
    public static void PastikanSiapTampil()
    {
        var t = _aktif;
        if (t == null || t.IsDisposed) return;
        t.CreateControl();
        t.PerbaruiTampilan();
        t.Refresh();
    }

    private void MulaiRun()
    {
        _titik.Clear();
        _iMaks = 0;
        _jam.Restart();
    }

    private void Cuplik()
    {
        double v = PsuTelemetry.Voltage, i = PsuTelemetry.Current;
        if (_jam.IsRunning && !double.IsNaN(v))
        {
            _titik.Add((_jam.Elapsed.TotalSeconds, v, double.IsNaN(i) ? 0 : i));
            if (!double.IsNaN(i)) _iMaks = Math.Max(_iMaks, i);
        }
        PerbaruiTampilan();
    }

    private void PerbaruiTampilan()
    {
        double v = PsuTelemetry.Voltage, i = PsuTelemetry.Current;
        string Angka(double x, string f) => double.IsNaN(x) ? "--" : x.ToString(f);
        _lblAngka.Text = $" {Angka(v, "0.00")} V   {Angka(i, "0.000")} A   {Angka(v * i, "0.00")} W\n" +
                         $" RUN {_jam.Elapsed:mm\\:ss}   I maks {_iMaks:0.000} A   {(_jam.IsRunning ? "● BERJALAN" : "")}";
        _btnRun.Text = _jam.IsRunning ? "STOP RUN" : "MULAI RUN";
        _kurva.Invalidate();
    }

    private void GambarKurva(Graphics g)
    {
        int w = _kurva.ClientSize.Width, h = _kurva.ClientSize.Height;
        using var grid = new Pen(Color.FromArgb(50, 50, 50));
        for (int k = 1; k < 5; k++) g.DrawLine(grid, 0, h * k / 5, w, h * k / 5);
        if (_titik.Count < 2 || w < 10 || h < 10) return;
        double tMaks = Math.Max(_titik[_titik.Count - 1].T, 1), vMaks = Math.Max(_titik.Max(p => p.V), 0.1), iMaks = Math.Max(_iMaks, 0.01);
        PointF[] Garis(Func<(double T, double V, double I), double> y, double maks) =>
            _titik.Select(p => new PointF((float)(p.T / tMaks * (w - 1)), (float)(h - 1 - y(p) / maks * (h - 10)))).ToArray();
        g.DrawLines(Pens.Gold, Garis(p => p.I, iMaks));
        g.DrawLines(Pens.LightGreen, Garis(p => p.V, vMaks));
        g.DrawString($"I (kuning) maks {iMaks:0.000} A · V (hijau) maks {vMaks:0.00} V · {tMaks:0} dtk", Font, Brushes.LightGray, 4, 4);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            if (_aktif == this) _aktif = null;
        }
        base.Dispose(disposing);
    }

    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel() => DoubleBuffered = true;
    }
}
