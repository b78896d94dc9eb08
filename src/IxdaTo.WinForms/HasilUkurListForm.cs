using System.Globalization;

namespace IxdaTo.WinForms;

/// <summary>DATA HASIL UKUR: semua hasil ukur tersimpan (terbaru di atas) dengan foto; klik foto = perbesar, ✕ = hapus.</summary>
public sealed class HasilUkurListForm : Form
{
	private readonly DataGridView _grid = new()
	{
		Dock = DockStyle.Fill,
		BackgroundColor = Color.FromArgb(24, 32, 50),
		ForeColor = Color.Black,
		AllowUserToAddRows = false,
		ReadOnly = true,
		RowHeadersVisible = false,
		AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
		RowTemplate = { Height = 64 },
		SelectionMode = DataGridViewSelectionMode.FullRowSelect
	};
	private readonly Label _lblJumlah = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.Silver };
	private List<HasilUkurRecord> _rows = [];

	public HasilUkurListForm()
	{
		Text = "DATA HASIL UKUR";
		Width = 1000;
		Height = 640;
		StartPosition = FormStartPosition.CenterParent;
		BackColor = Color.FromArgb(18, 24, 38);
		ForeColor = Color.White;

		_grid.Columns.Add("waktu", "WAKTU");
		_grid.Columns.Add("perangkat", "PERANGKAT");
		_grid.Columns.Add("bagian", "BAGIAN");
		_grid.Columns.Add("titik", "NAMA TITIK");
		_grid.Columns.Add("nilai", "NILAI");
		_grid.Columns.Add(new DataGridViewImageColumn { Name = "foto", HeaderText = "FOTO", ImageLayout = DataGridViewImageCellLayout.Zoom });
		_grid.Columns.Add(new DataGridViewButtonColumn { Name = "del", HeaderText = "", Text = "✕", UseColumnTextForButtonValue = true, FillWeight = 20f });
		_grid.CellClick += (_, e) =>
		{
			if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
			var rec = _rows[e.RowIndex];
			string kolom = _grid.Columns[e.ColumnIndex].Name;
			if (kolom == "foto" && rec.FotoPath != "" && File.Exists(rec.FotoPath))
				new ZoomFotoForm(rec.FotoPath, (rec.NilaiTeks + " " + rec.Unit).Trim(), rec.NamaTitik, rec.Fungsi + " · " + rec.SesiBagian).Show(this);
			else if (kolom == "del")
			{
				if (AmsNotify.Show(this, "Hapus hasil ukur " + rec.NamaTitik + " (" + rec.NilaiTeks + " " + rec.Unit + ")?", "HAPUS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
					return;
				HasilUkurDb.Delete(rec.WaktuIso);
				Muat();
			}
		};
		var btnTutup = new Button { Text = "TUTUP", Dock = DockStyle.Bottom, Height = 34, ForeColor = Color.Black, BackColor = Color.FromArgb(200, 200, 210) };
		btnTutup.Click += (_, _) => Close();
		Controls.Add(_grid);
		Controls.Add(_lblJumlah);
		Controls.Add(btnTutup);
		FormClosed += (_, _) => BuangThumb();
		Muat();
	}

	private void Muat()
	{
		BuangThumb();
		_grid.Rows.Clear();
		_rows = HasilUkurDb.Load().OrderByDescending(r => r.WaktuIso, StringComparer.Ordinal).ToList();
		foreach (var r in _rows)
		{
			string waktu = DateTime.TryParse(r.WaktuIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t.ToString("yyyy-MM-dd HH:mm:ss") : r.WaktuIso;
			_grid.Rows.Add(waktu, $"{r.SesiJenis} {r.SesiMerk} {r.SesiTipe}".Trim(), r.SesiBagian, r.NamaTitik,
				(r.NilaiTeks + " " + r.Unit).Trim(), Thumb(r.FotoPath));
		}
		_lblJumlah.Text = $"{_rows.Count} hasil ukur tersimpan — {HasilUkurDb.Dir}";
	}

	private static Image Thumb(string path)
	{
		try
		{
			using var ms = new MemoryStream(File.ReadAllBytes(path));
			using var img = Image.FromStream(ms);
			return new Bitmap(img, new Size(96, 64));
		}
		catch
		{
			return new Bitmap(96, 64);
		}
	}

	private void BuangThumb()
	{
		foreach (DataGridViewRow row in _grid.Rows)
			(row.Cells["foto"].Value as Image)?.Dispose();
	}
}
