using System.Globalization;
using OpenCvSharp;
using ZALDELIA.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// PENGUKURAN PASIF — TABEL PIN BITMAP: satu IC per pengukuran. Tabel pin (nilai dioda acuan dari dokumen
/// BITMAP VALUE SANWA CD800A di Borneo) diisi pin demi pin dengan bacaan meter + foto kamera mikroskop sendiri.
/// </summary>
public sealed class HasilUkurPasifForm : Form
{
	private VideoCapture? _cap;
	private Bitmap? _lastFrame;
	private readonly PictureBox _cam = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
	private readonly Label _lblCam = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray };
	private readonly ComboBox _cmbIc = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
	private readonly Label _lblNilai = new()
	{
		Dock = DockStyle.Top, Height = 54, Font = new Font("Consolas", 24f, FontStyle.Bold),
		ForeColor = Color.FromArgb(120, 255, 160), BackColor = Color.FromArgb(8, 12, 22), TextAlign = ContentAlignment.MiddleCenter
	};
	private readonly Label _lblInfo = new() { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Silver };
	private readonly DataGridView _grid = new()
	{
		Dock = DockStyle.Fill, BackgroundColor = Color.FromArgb(24, 32, 50), ForeColor = Color.Black,
		RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
		SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false
	};
	private readonly System.Windows.Forms.Timer _tmr = new() { Interval = 120 };

	/// <summary>Kamera mikroskop jendela ini sedang terbuka.</summary>
	public bool KameraAktif => _cap != null;

	public HasilUkurPasifForm()
	{
		Text = "PENGUKURAN PASIF — TABEL PIN BITMAP";
		Width = 1000;
		Height = 660;
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Color.FromArgb(18, 24, 38);
		ForeColor = Color.White;

		var cols = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
		cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
		cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
		var camWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		camWrap.Controls.Add(_cam);
		camWrap.Controls.Add(_lblCam);

		var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
		var icWrap = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(0, 2, 0, 4) };
		icWrap.Controls.Add(_cmbIc);
		var btnPeta = new Button { Text = "PETA BOLA", Dock = DockStyle.Right, Width = 100, ForeColor = Color.White, BackColor = Color.FromArgb(0, 110, 120), FlatStyle = FlatStyle.Flat };
		btnPeta.Click += (_, _) => BorneoPetaBolaForm.Buka(this, _cmbIc.Text);
		icWrap.Controls.Add(btnPeta);
		var lblIc = new Label { Text = "IC / KOMPONEN YANG DIUKUR (satu IC per pengukuran):", Dock = DockStyle.Top, Height = 22, ForeColor = Color.Silver };
		var btnBaca = new Button { Text = "▶ BACA TABEL PIN DARI BORNEO (BITMAP)", Dock = DockStyle.Top, Height = 30, ForeColor = Color.White, BackColor = Color.FromArgb(0, 110, 120), FlatStyle = FlatStyle.Flat };
		var btnCatat = new Button
		{
			Text = "CATAT NILAI KE PIN TERPILIH", Dock = DockStyle.Top, Height = 40, ForeColor = Color.Black,
			BackColor = Color.FromArgb(120, 220, 140), Font = new Font("Segoe UI", 10f, FontStyle.Bold)
		};
		btnBaca.Click += (_, _) => BacaDariBorneo();
		btnCatat.Click += (_, _) => CatatPin();

		_grid.Columns.Add("pin", "PIN");
		_grid.Columns.Add("net", "NET");
		_grid.Columns.Add("ref", "DIODA ACUAN");
		_grid.Columns.Add("ukur", "DIODA UKUR");
		_grid.Columns["ukur"]!.ReadOnly = true;
		_grid.Columns.Add("foto", "FOTO");
		_grid.Columns["foto"]!.ReadOnly = true;

		right.Controls.Add(_grid);
		right.Controls.Add(btnCatat);
		right.Controls.Add(_lblInfo);
		right.Controls.Add(_lblNilai);
		right.Controls.Add(btnBaca);
		right.Controls.Add(icWrap);
		right.Controls.Add(lblIc);
		cols.Controls.Add(camWrap, 0, 0);
		cols.Controls.Add(right, 1, 0);
		Controls.Add(cols);
		_lblInfo.Text = "pilih IC, isi pin + dioda acuan dari tabel BITMAP, tempelkan probe, lalu CATAT";

		_tmr.Tick += (_, _) => Tick();
		Shown += async (_, _) => await BukaKameraAsync();
		FormClosing += (_, _) =>
		{
			_tmr.Stop();
			try
			{
				_cap?.Release();
				_cap?.Dispose();
			}
			catch
			{
			}
			_cap = null;
			_lastFrame?.Dispose();
			_lastFrame = null;
		};
	}

	private async Task BukaKameraAsync()
	{
		_lblCam.Text = "memindai kamera...";
		var (cap, indeks) = await Task.Run(() =>
		{
			for (int i = 0; i < 6; i++)
			{
				var c = HasilUkurForm.TryOpenUsb(i);
				if (c != null) return (c, i);
			}
			return ((VideoCapture?)null, -1);
		});
		if (IsDisposed)
		{
			cap?.Dispose();
			return;
		}
		_cap = cap;
		var nama = HasilUkurForm.WmiCameraNames();
		_lblCam.Text = cap == null ? "KAMERA MIKROSKOP TIDAK TERDETEKSI — sambungkan dulu"
			: (indeks < nama.Count ? nama[indeks] : $"Kamera #{indeks}") + " aktif";
		_lblCam.ForeColor = cap == null ? Color.FromArgb(255, 120, 120) : Color.FromArgb(120, 255, 160);
		_tmr.Start();
	}

	private void Tick()
	{
		_lblNilai.Text = $"{AlatUkurTab.LastText} {AlatUkurTab.LastUnit}  ({AlatUkurTab.LastFunc})";
		if (_cap == null) return;
		try
		{
			using var frame = new Mat();
			if (!_cap.Read(frame) || frame.Empty()) return;
			var bmp = HasilUkurForm.MatKeBitmap(frame);
			_lastFrame?.Dispose();
			_lastFrame = (Bitmap)bmp.Clone();
			var lama = _cam.Image;
			_cam.Image = bmp;
			lama?.Dispose();
		}
		catch
		{
		}
	}

	private void BacaDariBorneo()
	{
		// Tabel pin dibaca dari tabel PARTS Borneo Schematics (program Windows) lewat BorneoAlat, seperti PETA BOLA.
		_lblInfo.ForeColor = Color.FromArgb(255, 210, 120);
		if (!ZALDELIA.BorneoAlat.BacaPetaBola(_cmbIc.Text, _ => { }, (ok, peta) => BeginInvoke(() => TabelDariBorneo(ok ? peta : null)), _ => { }))
			_lblInfo.Text = "isi kode IC dulu (mis. U3100)";
	}

	private void TabelDariBorneo(ZALDELIA.PetaBolaHasil? peta)
	{
		if (peta == null)
		{
			_lblInfo.Text = BorneoTitikFokus.Terbuka()
				? "tabel pin BITMAP tidak terbaca dari Borneo — isi pin dan dioda acuan di tabel"
				: "BORNEO SCHEMATIC belum terbuka — buka dokumen BITMAP VALUE SANWA CD800A dulu, atau isi pin di tabel";
			return;
		}
		_grid.Rows.Clear();
		foreach (var bola in peta.Sel.Values.Where(b => b.AdaBola))
			_grid.Rows.Add(bola.Pin, bola.Net, bola.Nilai);
		_lblInfo.Text = $"{peta.Ic}: {peta.JumlahBola} pin terbaca dari Borneo — tempelkan probe, lalu CATAT";
	}

	private void CatatPin()
	{
		var row = _grid.CurrentRow;
		if (row == null || row.IsNewRow)
		{
			_lblInfo.Text = "pilih baris pin dulu (atau ketik pin baru di baris kosong)";
			return;
		}
		string ic = _cmbIc.Text.Trim();
		string pin = (row.Cells["pin"].Value?.ToString() ?? "").Trim();
		if (ic.Length == 0 || pin.Length == 0)
		{
			_lblInfo.Text = "isi nama IC dan PIN dulu";
			return;
		}
		string teks = AlatUkurTab.LastText;
		if (teks is "----" or "")
		{
			_lblInfo.Text = "meter belum memberi bacaan";
			return;
		}
		if (_lastFrame == null)
		{
			_lblInfo.Text = "foto kamera mikroskop belum ada — nilai belum dicatat";
			return;
		}
		var baris = new BarisTabelPin
		{
			Ic = ic, Pin = pin, Jenis = "DIODA",
			Net = (row.Cells["net"].Value?.ToString() ?? "").Trim(),
			DiodaRef = (row.Cells["ref"].Value?.ToString() ?? "").Trim(),
			DiodaUkur = (teks + " " + AlatUkurTab.LastUnit).Trim(),
			FotoPath = HasilUkurDb.SaveFoto(_lastFrame, AmsToolContext.ArgNota ?? "")
		};
		// Beda lebih dari 10 % dari acuan (atau O.L lawan acuan bernilai) = periksa.
		bool adaRef = double.TryParse(baris.DiodaRef.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double acuan);
		bool adaUkur = double.TryParse(teks.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double ukur);
		baris.Periksa = adaRef && (!adaUkur || Math.Abs(ukur - acuan) > Math.Abs(acuan) * 0.1);
		row.Tag = baris;
		HasilUkurDb.Add(new HasilUkurRecord
		{
			SesiMerk = AmsToolContext.ArgMerk ?? "",
			SesiTipe = AmsToolContext.ArgType ?? "",
			SesiBagian = SyaratKerjaCatalog.Bagian(SyaratKerjaCatalog.Bitmap),
			NotaId = AmsToolContext.ArgNota ?? "",
			NamaTitik = ic + " " + pin + (baris.Net.Length > 0 ? " (" + baris.Net + ")" : ""),
			NilaiTeks = teks,
			Unit = AlatUkurTab.LastUnit,
			Fungsi = AlatUkurTab.LastFunc,
			Nilai = adaUkur ? ukur : null,
			FotoPath = baris.FotoPath,
			ModeAmbil = "tabel-pin-bitmap"
		});
		if (!_cmbIc.Items.Contains(ic)) _cmbIc.Items.Add(ic);
		row.Cells["ukur"].Value = baris.DiodaUkur;
		row.Cells["foto"].Value = Path.GetFileName(baris.FotoPath);
		row.DefaultCellStyle.BackColor = baris.Periksa ? Color.FromArgb(255, 170, 170) : Color.FromArgb(190, 240, 200);
		_lblInfo.Text = $"{ic} {pin}: {baris.DiodaUkur}" + (baris.Periksa ? " — BEDA dari acuan " + baris.DiodaRef + ", periksa" : " — tercatat");
		_lblInfo.ForeColor = baris.Periksa ? Color.FromArgb(255, 140, 140) : Color.FromArgb(120, 255, 160);
		if (row.Index + 1 < _grid.Rows.Count)
			_grid.CurrentCell = _grid.Rows[row.Index + 1].Cells["pin"];
	}
}
