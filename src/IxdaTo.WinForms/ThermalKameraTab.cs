namespace IxdaTo.WinForms;

/// <summary>
/// KAMERA THERMAL: program vendor (PCB_Client, lewat <see cref="ThermalVendorClient"/>) ditanam di panel AMS.
/// Bagian ini: serah-terima panel vendor ke sel REKAM VIDEO dan kembali (dipanggil VideoRekamServisForm).
/// </summary>
public partial class ThermalKameraTab : UserControl
{
    private static ThermalVendorClient? _klien;
    private static IntPtr _selRekam;

    /// <summary>Mode asal: program vendor tetap di jendelanya sendiri, tidak dipindah ke sel rekam.</summary>
    public static bool ModeAsalAktif { get; set; }

    /// <summary>Tab THERMAL KAMERA sedang hidup (dibuat dan belum dibuang).</summary>
    public static bool TabHidup { get; protected set; }

    private readonly Panel _host = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft };

    public ThermalKameraTab()
    {
        Dock = DockStyle.Fill;
        var btn = new Button { Text = "BUKA PROGRAM THERMAL", Dock = DockStyle.Top, Height = 30 };
        btn.Click += async (_, _) => await TanamDiTabAsync();
        _host.Resize += (_, _) => { if (_klien?.Tertanam == true && _selRekam == IntPtr.Zero) TanamKeTab(); };
        Controls.Add(_host);
        Controls.Add(_status);
        Controls.Add(btn);
        TabHidup = true;
        _status.Text = ThermalVendorClient.CariExe() == null && !ThermalVendorClient.SedangJalan
            ? "Program kamera thermal " + ThermalVendorClient.NamaExe + " tidak ditemukan (folder PCB* di drive F/E/D/C)."
            : "Klik BUKA PROGRAM THERMAL untuk menampilkan kamera thermal di tab ini.";
    }

    private async Task TanamDiTabAsync()
    {
        _status.Text = "Menyiapkan program kamera thermal…";
        var k = _klien?.Siap == true ? _klien : await ThermalVendorClient.DapatkanAsync();
        if (k == null)
        {
            _status.Text = "Program kamera thermal " + ThermalVendorClient.NamaExe + " tidak ditemukan / tidak bisa dijalankan.";
            return;
        }
        _klien = k;
        if (ModeAsalAktif)
        {
            _status.Text = "Kamera thermal berjalan di jendelanya sendiri (mode asal).";
            return;
        }
        TanamKeTab();
        _status.Text = "Kamera thermal tampil di tab ini.";
    }

    private void TanamKeTab() => _klien?.Tanam(_host.Handle, 0, 0, _host.ClientSize.Width, _host.ClientSize.Height);

    protected override void Dispose(bool disposing)
    {
        if (disposing) TabHidup = false;
        base.Dispose(disposing);
    }

    /// <summary>Lampirkan ke program vendor, atau jalankan bila belum ada (latar belakang).</summary>
    public static void PastikanVendorJalan()
    {
        if (_klien?.Siap == true) return;
        _ = Task.Run(async () =>
        {
            var k = await ThermalVendorClient.DapatkanAsync();
            if (k == null) return;
            _klien = k;
            if (_selRekam != IntPtr.Zero) TanamKeSel();
        });
    }

    /// <summary>Pindahkan jendela vendor ke dalam sel rekam (<paramref name="host"/> = handle picturebox sel).</summary>
    public static void SerahkanKeSelRekam(IntPtr host)
    {
        _selRekam = host;
        if (_klien?.Siap == true) TanamKeSel();
    }

    private static void TanamKeSel()
    {
        var c = Control.FromHandle(_selRekam);
        var k = _klien;
        if (c == null || k == null) return;
        c.BeginInvoke(new Action(() => k.Tanam(_selRekam, 0, 0, c.ClientSize.Width, c.ClientSize.Height)));
    }

    /// <summary>Ambil kembali jendela vendor dari sel rekam.</summary>
    public static void TarikDariSelRekam()
    {
        _selRekam = IntPtr.Zero;
        try { _klien?.Lepas(); } catch { }
    }

    /// <summary>Saat keluar: lepaskan jendela vendor yang ditanam dan tutup proses yang dijalankan AMS.</summary>
    public static void LepasPaksa()
    {
        _selRekam = IntPtr.Zero;
        try { ThermalVendorClient.LepasSemua(); } catch { }
        try { ThermalVendorClient.TutupMilikAms(); } catch { }
        _klien = null;
    }
}
