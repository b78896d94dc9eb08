namespace IxdaTo.WinForms;

/// <summary>Tawaran simpan di tengah layar: foto dibekukan, titik, nilai, mode — SIMPAN / TIDAK SIMPAN.</summary>
public sealed class SimpanUkurForm : Form
{
	/// <summary>True bila teknisi memilih SIMPAN.</summary>
	public bool Simpan { get; private set; }

	public SimpanUkurForm(Bitmap foto, string titik, string teks, string unit, string keterangan, string modeLabel, string? catatanVideo)
	{
		Text = "SIMPAN HASIL UKUR? — " + modeLabel;
		Width = 620;
		Height = 560;
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		TopMost = true;
		BackColor = Color.FromArgb(18, 24, 38);
		ForeColor = Color.White;

		var lblMode = new Label
		{
			Text = modeLabel, Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter,
			Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 210, 120)
		};
		var gambar = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black, Image = (Image)foto.Clone() };
		var lblTitik = new Label
		{
			Text = "TITIK: " + (titik.Length > 0 ? titik : "(tanpa nama)"), Dock = DockStyle.Bottom, Height = 28,
			TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11f, FontStyle.Bold)
		};
		var lblNilai = new Label
		{
			Text = (teks + " " + unit).Trim(), Dock = DockStyle.Bottom, Height = 48, TextAlign = ContentAlignment.MiddleCenter,
			Font = new Font("Consolas", 24f, FontStyle.Bold), ForeColor = Color.FromArgb(120, 255, 160), BackColor = Color.FromArgb(8, 12, 22)
		};
		var lblKet = new Label { Text = keterangan, Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Silver };
		var lblVideo = new Label
		{
			Text = catatanVideo ?? "", Visible = !string.IsNullOrEmpty(catatanVideo), Dock = DockStyle.Bottom, Height = 22,
			TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(255, 140, 140)
		};

		var tombol = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 54, ColumnCount = 2, Padding = new Padding(8) };
		tombol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		tombol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		var btnSimpan = new Button
		{
			Text = "SIMPAN", Dock = DockStyle.Fill, ForeColor = Color.Black, BackColor = Color.FromArgb(120, 220, 140),
			Font = new Font("Segoe UI", 11f, FontStyle.Bold)
		};
		var btnTidak = new Button
		{
			Text = "TIDAK SIMPAN", Dock = DockStyle.Fill, ForeColor = Color.Black, BackColor = Color.FromArgb(255, 140, 140),
			Font = new Font("Segoe UI", 11f, FontStyle.Bold)
		};
		btnSimpan.Click += (_, _) =>
		{
			Simpan = true;
			DialogResult = DialogResult.OK;
		};
		btnTidak.Click += (_, _) =>
		{
			Simpan = false;
			DialogResult = DialogResult.Cancel;
		};
		tombol.Controls.Add(btnSimpan, 0, 0);
		tombol.Controls.Add(btnTidak, 1, 0);
		AcceptButton = btnSimpan;
		CancelButton = btnTidak;

		Controls.Add(gambar);
		Controls.Add(lblTitik);
		Controls.Add(lblNilai);
		Controls.Add(lblKet);
		Controls.Add(lblVideo);
		Controls.Add(tombol);
		Controls.Add(lblMode);
		FormClosed += (_, _) => gambar.Image?.Dispose();
	}
}
