namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>PRESENTASI: sel aktif perekam layar penuh (untuk pelanggan di depan meja); ESC / klik = tutup.</summary>
internal sealed class PresentasiFullscreenForm : Form
{
    private readonly VideoRekamServisForm _src;
    private readonly System.Windows.Forms.Timer _tmr = new() { Interval = 100 };
    private readonly List<(int slot, string name, Image? img)> _sel = new();

    public static PresentasiFullscreenForm Open(VideoRekamServisForm src)
    {
        var f = new PresentasiFullscreenForm(src);
        f.Show(src);
        return f;
    }

    private PresentasiFullscreenForm(VideoRekamServisForm src)
    {
        _src = src;
        Text = "PRESENTASI";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.Black;
        KeyPreview = true;
        DoubleBuffered = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        MouseClick += (_, _) => Close();
        _tmr.Tick += (_, _) => Segarkan();
        Shown += (_, _) => { Segarkan(); _tmr.Start(); };
        FormClosed += (_, _) => { _tmr.Stop(); Buang(); };
    }

    private void Buang()
    {
        foreach (var s in _sel) s.img?.Dispose();
        _sel.Clear();
    }

    private void Segarkan()
    {
        if (_src.IsDisposed) { Close(); return; }
        Buang();
        foreach (var (slot, name) in _src.PresentActiveSlots())
            _sel.Add((slot, name, _src.SnapshotPresent(slot)));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using var fJudul = new Font("Segoe UI", 14f, FontStyle.Bold);
        using var fSel = new Font("Segoe UI", 10f, FontStyle.Bold);
        string judul = "NOTA " + (_src.PresentNota.Length > 0 ? _src.PresentNota : "-") + " · " + _src.PresentPhase;
        g.DrawString(judul, fJudul, Brushes.Gold, 12, 8);
        int n = _sel.Count;
        if (n == 0) return;
        int cols = n == 4 ? 2 : n, rows = n == 4 ? 2 : 1;
        int top = 44, w = ClientSize.Width / cols, h = (ClientSize.Height - top) / rows;
        for (int k = 0; k < n; k++)
        {
            var r = new Rectangle(k % cols * w, top + k / cols * h, w, h);
            var (_, name, img) = _sel[k];
            if (img != null)
            {
                double s = Math.Min((double)(r.Width - 8) / img.Width, (double)(r.Height - 30) / img.Height);
                int dw = (int)(img.Width * s), dh = (int)(img.Height * s);
                g.DrawImage(img, r.X + (r.Width - dw) / 2, r.Y + 26 + (r.Height - 30 - dh) / 2, dw, dh);
            }
            g.DrawString(name, fSel, Brushes.White, r.X + 6, r.Y + 4);
        }
    }
}
