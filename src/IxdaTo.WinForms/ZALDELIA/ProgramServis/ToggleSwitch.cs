using System.Drawing.Drawing2D;

namespace ZALDELIA.ProgramServis;

/// <summary>Saklar geser ON/OFF (kotak centang yang digambar sendiri): hijau = ON, abu-abu = OFF.</summary>
public sealed class ToggleSwitch : CheckBox
{
    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Size = new Size(56, 24);
        Cursor = Cursors.Hand;
        Text = "";
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        base.OnCheckedChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? BackColor);
        int h = Math.Max(8, Height - 2), w = Math.Max(h + 4, Width - 2);
        using (var jalur = new GraphicsPath())
        {
            jalur.AddArc(0, 0, h, h, 90, 180);
            jalur.AddArc(w - h, 0, h, h, 270, 180);
            jalur.CloseFigure();
            var warna = !Enabled ? Color.FromArgb(70, 74, 84)
                : Checked ? Color.FromArgb(40, 180, 90) : Color.FromArgb(90, 96, 110);
            using var isi = new SolidBrush(warna);
            g.FillPath(isi, jalur);
        }
        int d = h - 6;
        int x = Checked ? w - d - 3 : 3;
        using var kenop = new SolidBrush(Enabled ? Color.White : Color.FromArgb(170, 170, 170));
        g.FillEllipse(kenop, x, 3, d, d);
    }
}
