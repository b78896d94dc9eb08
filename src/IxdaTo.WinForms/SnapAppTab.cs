using System.Diagnostics;
using ZENTATIA_MANAGEMENT.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// Tab SNAP APLIKASI: jalankan program lain (.exe) lalu tempel jendelanya di tab ini, seperti board viewer
/// di <see cref="BoardViewerLauncher"/>. Program yang jendelanya tak bisa ditempel tetap jalan di jendelanya sendiri.
/// </summary>
public sealed class SnapAppTab : UserControl
{
    private readonly Panel _host = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(40, 40, 40) };
    private readonly Label _status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Pilih aplikasi untuk ditempel di tab ini." };
    private Process? _proses;
    private IntPtr _jendela;

    public SnapAppTab()
    {
        Dock = DockStyle.Fill;
        var strip = new TableLayoutPanel { Dock = DockStyle.Top, Height = 34, ColumnCount = 3 };
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var btnPilih = new Button { Text = "PILIH APLIKASI…", Dock = DockStyle.Fill };
        btnPilih.Click += async (_, _) => await PilihDanTempelAsync();
        var btnLepas = new Button { Text = "LEPAS", Dock = DockStyle.Fill };
        btnLepas.Click += (_, _) => Lepas();
        strip.Controls.Add(btnPilih, 0, 0);
        strip.Controls.Add(btnLepas, 1, 0);
        strip.Controls.Add(_status, 2, 0);
        _host.Resize += (_, _) => { if (_jendela != IntPtr.Zero) BoardViewerLauncher.Fit(_jendela, _host); };
        Controls.Add(_host);
        Controls.Add(strip);
    }

    private async Task PilihDanTempelAsync()
    {
        using var dlg = new OpenFileDialog { Title = "Aplikasi untuk SNAP", Filter = "Program (*.exe)|*.exe|Semua file (*.*)|*.*" };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        Lepas();
        var exe = dlg.FileName;
        try
        {
            _proses = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });
        }
        catch (Exception ex)
        {
            _status.Text = "Gagal menjalankan " + Path.GetFileName(exe) + ": " + ex.Message;
            return;
        }
        if (_proses == null) return;
        _status.Text = "Menunggu jendela " + Path.GetFileName(exe) + "…";
        var p = _proses;
        var jendela = await Task.Run(() => BoardViewerLauncher.WaitForMainWindow(p, 15000));
        if (!ReferenceEquals(_proses, p)) return;
        _jendela = jendela;
        if (_jendela == IntPtr.Zero)
        {
            _status.Text = p.HasExited
                ? Path.GetFileName(exe) + " sudah berhenti."
                : Path.GetFileName(exe) + " berjalan di jendelanya sendiri (jendela tidak bisa ditempel).";
            return;
        }
        BoardViewerLauncher.Embed(_jendela, _host);
        _status.Text = Path.GetFileName(exe) + " ditempel di tab ini.";
    }

    private void Lepas()
    {
        if (_jendela != IntPtr.Zero) BoardViewerLauncher.Detach(_jendela);
        _jendela = IntPtr.Zero;
        _proses?.Dispose();
        _proses = null;
        _status.Text = "Pilih aplikasi untuk ditempel di tab ini.";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Lepas();
        base.Dispose(disposing);
    }
}
