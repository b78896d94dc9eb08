/*
 * Shows a meter reading as a panel: the left half holds an analog arc gauge with an animated
 * needle and the value text, and the right half holds a scrolling 30-second trend plot with a
 * MIN/MAX/AVG row under it. Each Push stores the reading, resets statistics when the unit changes,
 * sets the full scale from the digits after the decimal point, and appends to a history pruned to
 * 30 seconds. A 30 ms timer eases the needle toward the reading's fraction of full scale and
 * repaints. OnPaint splits the client area and hands each half to DrawGauge and DrawTrend.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// Gauge analog full-arc + jarum animasi + kartu nilai + trend 30 dtk (oscilloscope).
/// </summary>
public sealed class MeterGaugePanel : Panel
{
    /// <summary>
    /// Timestamped readings, pruned in Push against the newest sample and mapped onto the trend's
    /// time axis.
    /// </summary>
    private readonly List<(DateTime T, double V)> _hist = new();
    private double? _value;
    private string _unit = "";
    private string _text = "----";
    private bool _overload;
    private double _full = 4;
    /// <summary>
    /// Animated needle position as a fraction of full scale; it can reach 1.05 before drawing
    /// clamps it to 1.
    /// </summary>
    private double _needle;
    /// <summary>
    /// NaN means no reading since the last reset, and Fmt prints it as "--".
    /// </summary>
    private double _min = double.NaN;
    private double _max = double.NaN;
    private double _sum;
    private int _n;
    private static readonly Color Bg = Color.FromArgb(0x0c, 0x11, 0x1e);
    private static readonly Color Accent = Color.FromArgb(0x78, 0xff, 0xa0);
    private static readonly Color Dim = Color.FromArgb(0x3c, 0x48, 0x60);
    private static readonly Color TextDim = Color.FromArgb(0x8c, 0x96, 0xaa);
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 30 };

    public MeterGaugePanel()
    {
        DoubleBuffered = true;
        BackColor = Bg;
        ResizeRedraw = true;
        _anim.Tick += (_, _) =>
        {
            // Overload pins the needle at full scale, and a null reading without overload drops it
            // to zero.
            double target = _overload ? 1.0
                : _value is { } v ? Math.Clamp(Math.Abs(v) / _full, 0, 1.05) : 0;
            // Once the needle is within 0.001 of its target, repainting stops until the target
            // moves.
            if (Math.Abs(target - _needle) < 0.001) return;
            // Each tick covers a quarter of the remaining gap, so going from 0 toward 0.8 gives
            // 0.2, 0.35, 0.4625 and so on.
            _needle += (target - _needle) * 0.25;
            Invalidate();
        };
        _anim.Start();
    }

    public void ResetStats()
    {
        _hist.Clear();
        _min = _max = double.NaN;
        _sum = 0;
        _n = 0;
        Invalidate();
    }

    public void Push(double? value, string unit, string displayText)
    {
        // A unit change clears history and statistics so readings in different units never mix; a
        // null unit counts as empty.
        if ((unit ?? "") != _unit) ResetStats();
        _value = value;
        _unit = unit ?? "";
        _text = string.IsNullOrWhiteSpace(displayText) ? "----" : displayText.Trim();
        // Overload needs both no numeric value and an uppercase L in the display text.
        _overload = value is null && _text.Contains('L');
        // While overloaded, the previous full scale is kept.
        if (!_overload) _full = RangeFromText(_text, value);
        if (value is { } v)
        {
            var now = DateTime.Now;
            _hist.Add((now, v));
            // Pruning runs only when a numeric reading arrives, so old points stay while only null
            // readings come in.
            _hist.RemoveAll(h => (now - h.T).TotalSeconds > 30);
            // Min, max and the running sum cover every numeric reading since the last reset, not
            // just the 30-second window.
            _min = double.IsNaN(_min) ? v : Math.Min(_min, v);
            _max = double.IsNaN(_max) ? v : Math.Max(_max, v);
            _sum += v;
            _n++;
        }
        Invalidate();
    }

    /// <summary>Full-scale = 4000 / 10^dps; kalau overshoot, |nilai| x 1.1.</summary>
    private static double RangeFromText(string t, double? v)
    {
        // Minus signs are removed before counting decimals: "-1.234" has 3 decimals and gives 4,
        // while "512.3" gives 400, which the value 512.3 exceeds, so the scale becomes 563.53.
        var s = t.Replace("-", "").Trim();
        int dot = s.IndexOf('.');
        int dps = dot >= 0 ? s.Length - dot - 1 : 0;
        double full = 4000.0 / Math.Pow(10, dps);
        if (v is { } val && Math.Abs(val) > full) full = Math.Abs(val) * 1.1;
        // The fallback keeps the scale positive for the division in the timer tick.
        return full > 0 ? full : 4;
    }

    /// <summary>
    /// Uses the invariant culture with up to three decimals.
    /// </summary>
    private static string Fmt(double v) => double.IsNaN(v) ? "--" : v.ToString("0.###", CultureInfo.InvariantCulture);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // The trend leaves 60 px at the bottom for the statistics row.
        int half = Width / 2;
        var gauge = new Rectangle(10, 10, half - 20, Height - 20);
        var trend = new Rectangle(half + 10, 10, Width - half - 20, Height - 60);
        DrawGauge(g, gauge);
        DrawTrend(g, trend);
        // baris statistik (ngisi gap kanan bawah)
        int y = trend.Bottom + 14;
        using var f = new Font("Segoe UI", 10, FontStyle.Bold);
        using var bDim = new SolidBrush(TextDim);
        using var bAcc = new SolidBrush(Accent);
        var avg = _n > 0 ? _sum / _n : double.NaN;
        // Three equal columns, each value drawn 44 px right of its label.
        int colW = Math.Max(1, trend.Width / 3);
        void Stat(int i, string k, double v)
        {
            g.DrawString(k, f, bDim, trend.Left + i * colW, y);
            g.DrawString(Fmt(v) + " " + _unit, f, bAcc, trend.Left + i * colW + 44, y);
        }
        Stat(0, "MIN", _min); Stat(1, "MAX", _max); Stat(2, "AVG", avg);
    }

    private void DrawGauge(Graphics g, Rectangle r)
    {
        if (r.Width < 40 || r.Height < 40) return;
        // The radius must fit half the width less 16 and the height divided by 1.55, which leaves
        // room below the centre for the value text.
        float radius = Math.Min(r.Width / 2f - 16, (r.Height - 24) / 1.55f);
        if (radius < 30) return;
        float cx = r.Left + r.Width / 2f, cy = r.Top + radius + 12;
        var rect = new RectangleF(cx - radius, cy - radius, radius * 2, radius * 2);
        // GDI+ measures angles clockwise from 3 o'clock, so 150° is lower left and the 240° sweep
        // ends at 30°, lower right.
        const float start = 150f, sweep = 240f; // 0 = kiri-bawah, full = kanan-bawah
        using (var bg = new Pen(Dim, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(bg, rect, start, sweep);
        float frac = (float)Math.Clamp(_needle, 0, 1);
        // Above 90% of full scale the arc and the value text turn red.
        var col = frac > 0.9f ? Color.FromArgb(0xff, 0x6e, 0x6e) : Accent;
        if (frac > 0.002f)
            using (var arc = new Pen(col, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arc, rect, start, sweep * frac);
        using var f = new Font("Segoe UI", 8);
        using var bDim = new SolidBrush(TextDim);
        using var tickPen = new Pen(TextDim, 1.5f);
        // Eleven ticks at each tenth; ticks 0, 5 and 10 are longer and labelled with zero, half
        // and full scale.
        for (int i = 0; i <= 10; i++)
        {
            double ang = (start + sweep * i / 10.0) * Math.PI / 180.0;
            float r1 = radius - 12, r2 = radius - (i % 5 == 0 ? 24 : 18);
            g.DrawLine(tickPen, cx + (float)(Math.Cos(ang) * r1), cy + (float)(Math.Sin(ang) * r1),
                cx + (float)(Math.Cos(ang) * r2), cy + (float)(Math.Sin(ang) * r2));
            if (i % 5 == 0)
            {
                string lab = Fmt(_full * i / 10);
                var sz = g.MeasureString(lab, f);
                float r3 = radius - 38;
                g.DrawString(lab, f, bDim, cx + (float)(Math.Cos(ang) * r3) - sz.Width / 2,
                    cy + (float)(Math.Sin(ang) * r3) - sz.Height / 2);
            }
        }
        // Uses the same start and sweep as the arc, so the needle tip lines up with the end of the
        // filled arc.
        double na = (start + sweep * frac) * Math.PI / 180.0;
        using (var nPen = new Pen(Color.White, 3) { EndCap = LineCap.ArrowAnchor })
            g.DrawLine(nPen, cx, cy, cx + (float)(Math.Cos(na) * (radius - 20)), cy + (float)(Math.Sin(na) * (radius - 20)));
        using (var cap = new SolidBrush(Color.White)) g.FillEllipse(cap, cx - 7, cy - 7, 14, 14);
        using var fb = new Font("Consolas", Math.Max(11, radius * 0.15f), FontStyle.Bold);
        using var bAcc = new SolidBrush(col);
        var txt = (_text + " " + _unit).Trim();
        var ts = g.MeasureString(txt, fb);
        g.DrawString(txt, fb, bAcc, cx - ts.Width / 2, cy + radius * 0.18f);
    }

    private void DrawTrend(Graphics g, Rectangle r)
    {
        if (r.Width < 40 || r.Height < 30) return;
        using (var bg = new SolidBrush(Color.FromArgb(0x12, 0x1a, 0x2c))) g.FillRectangle(bg, r);
        using var grid = new Pen(Color.FromArgb(0x22, 0x2c, 0x42));
        for (int i = 1; i < 4; i++) g.DrawLine(grid, r.Left, r.Top + r.Height * i / 4, r.Right, r.Top + r.Height * i / 4);
        using var f = new Font("Segoe UI", 8);
        using var bDim = new SolidBrush(TextDim);
        g.DrawString("TREN 30 DETIK", f, bDim, r.Left + 6, r.Top + 4);
        // DrawLines needs at least two points.
        if (_hist.Count < 2) return;
        double lo = _hist.Min(h => h.V), hi = _hist.Max(h => h.V);
        // A flat history is widened by 5% of its magnitude (at least 0.01): all 2.0 gives 1.95 to
        // 2.05, and the 10% pad then makes it 1.94 to 2.06.
        if (hi - lo < 1e-6) { hi += 0.5 * Math.Max(Math.Abs(hi) * 0.05, 0.01); lo -= 0.5 * Math.Max(Math.Abs(lo) * 0.05, 0.01); }
        double pad = (hi - lo) * 0.1; hi += pad; lo -= pad;
        var now = DateTime.Now;
        // The newest point sits at the right edge, and points older than 30 s are clamped to the
        // left edge; y is inverted because screen y grows downward.
        var pts = _hist.Select(h => new PointF(
            Math.Max(r.Left, r.Right - (float)((now - h.T).TotalSeconds / 30.0 * r.Width)),
            r.Bottom - (float)((h.V - lo) / (hi - lo) * r.Height))).ToArray();
        using var linePen = new Pen(Accent, 2);
        // Clipping keeps the line inside the plot, and the previous clip is restored afterwards.
        var oldClip = g.Clip;
        g.SetClip(r);
        g.DrawLines(linePen, pts);
        g.Clip = oldClip;
        // These labels show the padded bounds, not the raw min and max.
        g.DrawString(Fmt(hi), f, bDim, r.Right - 50, r.Top + 4);
        g.DrawString(Fmt(lo), f, bDim, r.Right - 50, r.Bottom - 16);
    }
}
