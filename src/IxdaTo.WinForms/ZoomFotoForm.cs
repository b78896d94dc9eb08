namespace IxdaTo.WinForms;

/// <summary>Foto hasil ukur ukuran besar (tanpa modal) dengan nilai, titik dan keterangannya.</summary>
public sealed class ZoomFotoForm : Form
{
	public ZoomFotoForm(string fotoPath, string nilai, string titik, string keterangan)
	{
		Text = "FOTO HASIL UKUR — " + (titik.Length > 0 ? titik : Path.GetFileName(fotoPath));
		Width = 1000;
		Height = 720;
		StartPosition = FormStartPosition.CenterParent;
		BackColor = Color.FromArgb(18, 24, 38);
		ForeColor = Color.White;
		KeyPreview = true;

		var gambar = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
		try
		{
			// Salin dari memori: berkas foto tidak terkunci selama jendela terbuka.
			using var ms = new MemoryStream(File.ReadAllBytes(fotoPath));
			using var img = Image.FromStream(ms);
			gambar.Image = new Bitmap(img);
		}
		catch
		{
		}
		var info = new Label
		{
			Text = $"{titik}   ·   {nilai}   ·   {keterangan}".Trim(' ', '·'), Dock = DockStyle.Top, Height = 34,
			TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(120, 255, 160)
		};
		var lblPath = new Label { Text = fotoPath, Dock = DockStyle.Bottom, Height = 20, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray };
		Controls.Add(gambar);
		Controls.Add(info);
		Controls.Add(lblPath);
		KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Escape) Close();
		};
		FormClosed += (_, _) => gambar.Image?.Dispose();
	}
}
