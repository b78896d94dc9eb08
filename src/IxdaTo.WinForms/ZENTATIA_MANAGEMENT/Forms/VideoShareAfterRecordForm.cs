using System.Diagnostics;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>Setelah rekaman tanpa nota: daftar file, simpan salinan ke folder lain, kirim ke WA.</summary>
internal sealed class VideoShareAfterRecordForm : Form
{
    public VideoShareAfterRecordForm(List<string> paths, string fileNameBase, string? defaultWhatsApp)
    {
        Text = "Rekaman tersimpan — " + fileNameBase;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(560, 260);
        Font = new Font("Segoe UI", 9f);
        var lst = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        foreach (var p in paths) lst.Items.Add(p);
        var lbl = new Label { Dock = DockStyle.Top, Height = 24, Text = paths.Count + " file video di " + (paths.Count > 0 ? Path.GetDirectoryName(paths[0]) : "-") };
        var tombol = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        var btnTutup = new Button { Text = "TUTUP", Width = 90, DialogResult = DialogResult.OK };
        var btnSalin = new Button { Text = "SIMPAN SALINAN…", Width = 130 };
        btnSalin.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Folder tujuan salinan video" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            int n = 0;
            foreach (var p in paths.Where(File.Exists))
            {
                try { File.Copy(p, Path.Combine(dlg.SelectedPath, Path.GetFileName(p)), true); n++; } catch { }
            }
            lbl.Text = n + " file disalin ke " + dlg.SelectedPath;
        };
        var btnWa = new Button { Text = "KIRIM KE WA", Width = 110, Enabled = !string.IsNullOrWhiteSpace(defaultWhatsApp) };
        btnWa.Click += (_, _) =>
        {
            var nomor = new string((defaultWhatsApp ?? "").Where(char.IsDigit).ToArray());
            if (nomor.StartsWith("0")) nomor = "62" + nomor.Substring(1);
            var url = "https://wa.me/" + nomor + "?text=" + Uri.EscapeDataString("Video pengerjaan: " + fileNameBase);
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                else Process.Start("xdg-open", "\"" + url + "\"");
                lbl.Text = "Chat WA dibuka — lampirkan file dari folder di atas.";
            }
            catch (Exception ex) { lbl.Text = "WA gagal dibuka: " + ex.Message; }
        };
        tombol.Controls.Add(btnTutup);
        tombol.Controls.Add(btnSalin);
        tombol.Controls.Add(btnWa);
        Controls.Add(lst);
        Controls.Add(lbl);
        Controls.Add(tombol);
        AcceptButton = btnTutup;
        CancelButton = btnTutup;
    }
}
