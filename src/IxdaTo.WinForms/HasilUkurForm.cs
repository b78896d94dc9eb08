/*
 * Turns live multimeter readings into saved measurement records, each with a microscope-camera
 * photo. A 120 ms timer grabs a camera frame, shows the meter reading from AlatUkurTab and
 * advances a phase machine. Passive sessions wait for a 1 s probe short, a 5 s pause and then 3 s
 * of steady reading. Active sessions wait for a 1 s zero reading, a 5 s pause and then a 5 s
 * window that tracks the minimum and maximum. TawarkanSimpan then freezes a photo and asks SIMPAN
 * or not. A saved result fills the pending grid row, goes to HasilUkurDb and _saved, and MajuTitik
 * picks the next unmeasured point. Grid rows before _pendingRow match _saved index for index.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using ZENTATIA_MANAGEMENT;
using ZENTATIA_MANAGEMENT.Forms;
using OpenCvSharp;

namespace IxdaTo.WinForms;

/// <summary>
/// Hasil Ukur untuk laporan:
///  1) <b>Pasif</b>: hubung singkat probe 1 detik → jeda sampai detik ke-6 → nilai stabil 3 detik
///     → foto dibekukan dan ditawarkan SIMPAN / TIDAK SIMPAN.
///  2) <b>Aktif</b>: bacaan 0 selama 1 detik → jeda 5 detik → jendela 5 detik mencatat nilai
///     terendah–tertinggi → ditawarkan SIMPAN / TIDAK SIMPAN.
/// </summary>
public sealed class HasilUkurForm : Form
{
	/// <summary>
	/// Supplies the header text, the Syarat used to load point names, and the device and NotaId
	/// fields copied into every saved record and report.
	/// </summary>
	private readonly HasilUkurSession _sesi;
	/// <summary>Sesi berasal dari TES PASIF.</summary>
	private readonly bool _pasif;
	/// <summary>Sesi lahir dari jendela pin bitmap — kamera ada di jendela TABEL PIN, bukan di jendela ini.</summary>
	private readonly bool _tanpaKamera;

	/// <summary>
	/// Null until a camera opens and while PulihkanKameraAsync reopens it; TickInti reads one frame
	/// from it per tick, and MikroskopDipakai checks it across all open forms.
	/// </summary>
	private VideoCapture? _cap;
	/// <summary>
	/// Device index handed to TryOpenUsb on every open or recovery; it is taken from _camIndexes at
	/// the selected dropdown position.
	/// </summary>
	private int _camIndex;
	/// <summary>Indeks kamera untuk tiap entri dropdown, sejajar Items[i].</summary>
	private int[] _camIndexes = [];
	private readonly ComboBox _cmbCam = new() { Dock = DockStyle.Top, Height = 26, DropDownStyle = ComboBoxStyle.DropDownList };
	private readonly PictureBox _cam = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
	private readonly Label _lblCam = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray };
	/// <summary>Nama titik ukur yang diketik manual.</summary>
	private readonly TextBox _txtTitik = new() { Dock = DockStyle.Fill };
	/// <summary>
	/// Holds LabelTitik of each _titikList name in list order, followed by a final "Lainnya" entry.
	/// New names are inserted before that last entry so that combo index i still equals list index
	/// i, which MajuTitik relies on.
	/// </summary>
	private readonly ComboBox _cmbTitik = new() { Dock = DockStyle.Top, Height = 26, DropDownStyle = ComboBoxStyle.DropDown };
	/// <summary>
	/// Trimmed, non-empty point names; IngatNamaManual and MuatTitikMenyusul skip names already
	/// present, compared case-insensitively.
	/// </summary>
	private readonly List<string> _titikList = [];
	private Label? _lblDaftarTitik;
	/// <summary>Indeks titik BERIKUTNYA untuk dibidik (petunjuk, bukan batas — MajuTitik berputar jika penuh).</summary>
	private int _titikIdx = -1;
	private readonly Label _lblNilai = new()
	{
		Dock          = DockStyle.Top,
		Height        = 60,
		Font          = new Font("Consolas", 28f, FontStyle.Bold),
		ForeColor     = Color.FromArgb(120, 255, 160),
		BackColor     = Color.FromArgb(8, 12, 22),
		TextAlign     = ContentAlignment.MiddleCenter
	};
	private readonly Label _lblStandar = new()
	{
		Dock = DockStyle.Top, Height = 24, Text = "STANDAR: —",
		TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
		ForeColor = Color.Silver
	};
	private readonly Label _lblStabil = new()
	{
		Dock = DockStyle.Top,
		Height = 40,
		TextAlign = ContentAlignment.MiddleCenter,
		ForeColor = Color.Silver
	};
	private readonly Label _lblSiap = new()
	{
		Dock = DockStyle.Top,
		Height = 24,
		Text = "● pengukuran nonaktif — tekan MULAI PENGUKURAN",
		TextAlign = ContentAlignment.MiddleCenter,
		Font = new Font("Segoe UI", 9f, FontStyle.Bold),
		ForeColor = Color.Gray
	};
	// === Pencarian titik di Borneo ===
	// Tombol CARI TITIK nonaktif selama pencarian berjalan; hasilnya dibingkai sampai
	// SIMPAN / TIDAK DISIMPAN.
	private bool _cariJalan;
	/// <summary>
	/// Environment.TickCount64 in milliseconds when the search began; PerbaruiKesiapan counts down
	/// 12 s from it and ends the search after 20 s if no result arrived.
	/// </summary>
	private long _cariMulai;
	/// <summary>
	/// Point name whose labels are currently framed by overlays, or "" when none are shown;
	/// TutupBingkaiTitik clears it.
	/// </summary>
	private string _bingkaiTitik = "";
	// Warna tombol CARI TITIK ikut keadaan nyata — tombol TURUN selama pencarian berjalan.
	private static readonly Color CariAktifBg = Color.FromArgb(45, 95, 150);
	private static readonly Color CariMatiBg  = Color.FromArgb(56, 62, 74);
	private static readonly Color CariMatiFg  = Color.FromArgb(150, 156, 170);
	private readonly ComboBox _cmbUntuk = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
	private readonly Button _btnRun = new()
	{
		Text      = "▶ MULAI PENGUKURAN",
		Dock      = DockStyle.Top,
		Height    = 36,
		ForeColor = Color.Black,
		BackColor = Color.FromArgb(120, 200, 255),
		Font      = new Font("Segoe UI", 10f, FontStyle.Bold)
	};
	private bool _ukurOn;                    // tombol Mulai Ukur aktif?
	/// <summary>
	/// Rows 0 to _saved.Count-1 are saved records and the pending row comes after them, so every
	/// insert or delete above it must shift this index.
	/// </summary>
	private int _pendingRow = -1;            // baris grid yang menunggu SIMPAN/BATAL

	private readonly CheckBox _chkOL   = new() { Text = "HASIL OL (hitung O.L sebagai nilai ukur)", Dock = DockStyle.Top, Height = 26, ForeColor = Color.Silver };
	private readonly CheckBox _chkGnd  = new() { Text = "PENGUKURAN GND (0 Ω / hubung ke GND = nilai ukur)", Dock = DockStyle.Top, Height = 26, ForeColor = Color.Silver };
	private readonly Button _btnSave   = new()
	{
		Text      = "SIMPAN SEKARANG",
		Dock      = DockStyle.Top,
		Height    = 40,
		ForeColor = Color.Black,
		BackColor = Color.FromArgb(120, 220, 140),
		Font      = new Font("Segoe UI", 10f, FontStyle.Bold)
	};
	private readonly Button _btnSaveAll = new()
	{
		Text      = "▼ SIMPAN HASIL UKUR",
		Dock      = DockStyle.Top,
		Height    = 36,
		ForeColor = Color.Black,
		BackColor = Color.FromArgb(255, 210, 90),
		Font      = new Font("Segoe UI", 10f, FontStyle.Bold)
	};
	private readonly Button _btnData = new()
	{
		Text = "DATA HASIL UKUR", Dock = DockStyle.Top, Height = 32,
		ForeColor = Color.Black, BackColor = Color.FromArgb(200, 200, 210)
	};
	private readonly CheckBox _chkSuara = new() { Text = "NARATOR SUARA", Dock = DockStyle.Top, Height = 24, ForeColor = Color.Silver, BackColor = Color.Transparent, Checked = AlatUkurTab.NaratorAktif };
	private readonly Button _btnCariBorneo = new() { Text = "▶ CARI TITIK DI BORNEO", Dock = DockStyle.Top, Height = 28, ForeColor = Color.White, BackColor = Color.FromArgb(45, 95, 150), FlatStyle = FlatStyle.Flat };
	private readonly Button _btnTitikBitmap = new() { Text = "▶ PENGUKURAN PASIF — TABEL PIN BITMAP", Dock = DockStyle.Top, Height = 30, ForeColor = Color.White, BackColor = Color.FromArgb(0, 110, 120), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
	private HasilUkurPasifForm? _pasifBitmap;
	private readonly Button _btnRekamQuad = new() { Text = "● REKAM VIDEO - 2 VIEW", Dock = DockStyle.Top, Height = 30, ForeColor = Color.White, BackColor = Color.FromArgb(120, 45, 90), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
	/// <summary>
	/// Columns are added in the order nilai, foto, titik, del; CellEndEdit uses the numeric index 2
	/// for titik, so reordering them changes which edits are saved.
	/// </summary>
	private readonly DataGridView _grid = new()
	{
		Dock = DockStyle.Fill,
		BackgroundColor = Color.FromArgb(24, 32, 50),
		ForeColor = Color.Black,
		AllowUserToAddRows = false,
		ReadOnly = false,
		RowHeadersVisible = false,
		AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
		RowTemplate = { Height = 64 },
		SelectionMode = DataGridViewSelectionMode.CellSelect
	};
	/// <summary>
	/// Each tick runs the camera grab, the reading label and the phase machine. It is started by
	/// the camera-opening paths, or by Shown for sessions without a camera.
	/// </summary>
	private readonly System.Windows.Forms.Timer _tmr = new() { Interval = 120 };
	/// <summary>
	/// Counts consecutive ticks that had no capture, no frame or an exception. At 10 (about 1.2 s
	/// at 120 ms) it resets and starts PulihkanKameraAsync.
	/// </summary>
	private int _gagalBacaKamera;
	/// <summary>
	/// Shared guard so OpenSelectedAsync and PulihkanKameraAsync never open the camera at the same
	/// time; each clears it in its finally block.
	/// </summary>
	private bool _pulihKameraJalan;
	private DateTime _pulihTerakhir = DateTime.MinValue;
	/// <summary>
	/// Polls every 1.2 s for a point list that becomes available later; it is started only when the
	/// session has a Syarat but no names were passed in.
	/// </summary>
	private readonly System.Windows.Forms.Timer _tmrTitik = new() { Interval = 1200 };
	private readonly List<HasilUkurRecord> _saved = [];

	// visible state machine (requested: "muncul tulisan konfirmasi pilihan")
	private enum Phase { WaitShort, WaitProbe, Settle, Armed, RangeWait, RangeSample, RangeHold, Confirming }
	private Phase _phase = Phase.WaitShort;
	/// <summary>
	/// When the current steady reading began; Armed needs 3 s from here.
	/// </summary>
	private DateTime _stableSince = DateTime.MinValue;
	private DateTime _shortSince = DateTime.MinValue;     // deteksi short 1 detik
	/// <summary>
	/// When the current dropout in the WaitProbe short or zero began, used for the 0.35 s
	/// tolerance.
	/// </summary>
	private DateTime _shortLapseSince = DateTime.MinValue;
	/// <summary>
	/// TickInti treats a reading identical to this snapshot as idle in WaitShort, so a value
	/// already on the meter when measurement starts does not count as contact.
	/// </summary>
	private string _idleKey = "";                         // bacaan saat pengukuran dinyalakan
	private DateTime _releaseSince = DateTime.MinValue;  // mulai terlepas
	private DateTime _contactAt = DateTime.MinValue;     // kapan kontak terukur (log diag)
	private DateTime _heldSince = DateTime.MinValue;     // mulai terpegang sejak awal ukur ini
	/// <summary>
	/// Anchor reading captured by AnchorStable; ReadingSteady compares each new reading against
	/// these fields.
	/// </summary>
	private string _stableUnit = "", _stableFunc = "", _stableText = "";
	private double? _stableVal;
	private bool _stableOL;
	private const double JedaSetelahNol = 5.0;  // bacaan 0 ⇒ jeda 5 s ⇒ mulai diukur
	private const double JendelaUkur  = 5.0;    // lama mengukur setelah jeda 5 s
	/// <summary>
	/// Reset when RangeWait ends; RangeSample ends once 5 s have passed since this moment.
	/// </summary>
	private DateTime _rangeStart;               // awal jendela 5 detik
	private DateTime _rangeWaitSince;           // awal jeda setelah bacaan 0
	/// <summary>
	/// Smallest and largest valid values seen in the window; the matching texts keep the meter's
	/// own formatting for display and saving.
	/// </summary>
	private double _rangeMin, _rangeMax;
	private string _rangeMinText = "", _rangeMaxText = "";
	private string _rangeUnit = "", _rangeFunc = "";
	/// <summary>
	/// Number of accepted samples; fewer than 3 at the end of the window discards the measurement.
	/// </summary>
	private int _rangeCount;
	/// <summary>
	/// True once the operator has LIFTED the probe (a real no-contact period was seen).
	/// A fresh measurement must pass through "angkat probe" before contact is armed — otherwise a
	/// stale reading still on the meter starts the clock immediately.
	/// </summary>
	private bool _readyForContact;
	/// <summary>
	/// Makes the 12 s "lift the probe" reminder fire only once per wait; BeginProbeWait and a real
	/// release clear it.
	/// </summary>
	private bool _diingatkanLepas;
	/// <summary>
	/// Clone of the newest camera frame, owned by this form; it is the source for photos,
	/// BekukanFoto and KlipAmbilKamera.
	/// </summary>
	private Bitmap? _lastFrame;
	private UkurNotifForm? _notif;
	/// <summary>
	/// Written by FillPendingRow when SIMPAN is chosen and read by CommitPendingRow to build the
	/// record; a declined offer clears them.
	/// </summary>
	private string _pendingFoto = "", _pendingVideo = "", _pendTeks = "", _pendUnit = "", _pendFunc = "";
	private double? _pendNilai, _pendMin, _pendMax;
	/// <summary>Foto yang ikut dibekukan bersama tawaran simpan.</summary>
	private Bitmap? _fotoBukti;

	/// <summary>
	/// Appends one line per event to hasil_ukur_diag.log under AppDataPaths.Root. Each line holds
	/// the time, seconds since _contactAt (0 before any contact) and the current reading. Write
	/// errors are swallowed so logging cannot break a timer tick.
	/// </summary>
	private void LogPhase(string what)
	{
		try
		{
			double lewat = _contactAt == DateTime.MinValue ? 0d : (DateTime.Now - _contactAt).TotalSeconds;
			File.AppendAllText(Path.Combine(AppDataPaths.Root, "hasil_ukur_diag.log"),
				$"[{DateTime.Now:HH:mm:ss.fff}] +{lewat:0.0}s | {AlatUkurTab.LastText} {AlatUkurTab.LastUnit} " +
				$"({AlatUkurTab.LastFunc}) | {what}\n");
		}
		catch
		{
		}
	}

	public HasilUkurForm(HasilUkurSession sesi) : this(sesi, null)
	{
	}

	public HasilUkurForm(HasilUkurSession sesi, IReadOnlyList<string>? titik)
	{
		_sesi = sesi;
		_pasif = sesi.Pasif;
		// Only passive sessions opened from the pin bitmap run without a camera here; TickInti
		// then skips frame grabbing.
		_tanpaKamera = _pasif && sesi.DariBitmap;
		// Blank names are dropped and the rest trimmed before they enter _titikList.
		if (titik != null)
			_titikList.AddRange(titik.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));

		string judul = sesi.Judul.Trim();
		Text = "HASIL UKUR" + (judul.Length > 0 ? " — " + judul : "") + (sesi.ModeJudul.Length > 0 ? " · " + sesi.ModeJudul : "");
		Width = 900;
		Height = 660;
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Color.FromArgb(18, 24, 38);
		ForeColor = Color.White;

		string bagian = _sesi.ModeJudul.Length > 0 ? _sesi.ModeJudul : _sesi.Bagian;
		string perangkat = $"{_sesi.Jenis} {_sesi.Merk} {_sesi.Tipe}".Trim().ToUpperInvariant();
		var header = new Label
		{
			Text = perangkat + (bagian != "" ? (perangkat.Length > 0 ? "   ·   " : "") + bagian.ToUpperInvariant() : ""),
			Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleCenter,
			Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 210, 120)
		};

		var cols = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
		cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

		var camWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		camWrap.Controls.Add(_cam);
		camWrap.Controls.Add(_lblCam);
		camWrap.Controls.Add(_cmbCam);

		var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
		var lblUntuk = new Label { Text = "PENGUKURAN UNTUK BAGIAN:", Dock = DockStyle.Top, Height = 22, ForeColor = Color.Silver };
		var untukWrap = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(0, 2, 0, 6) };
		untukWrap.Controls.Add(_cmbUntuk);
		_cmbUntuk.Items.AddRange(new object[] { "IC SOC", "IC EMMC / UFS / NAND", "IC POWER", "IC SIGNAL", "IC CHARGER", "IC WIFI & BLUETOOTH", "PENGUKURAN PASIF", "lainnya" });
		_cmbUntuk.SelectedIndex = 0;

		bool adaDaftar = _titikList.Count > 0;
		bool syaratSesi = SyaratKerjaCatalog.Ada(_sesi.Syarat);
		bool dariBitmap = _pasif && _sesi.DariBitmap;
		// The combo with its "Lainnya" entry is used when names exist now or may arrive from the
		// Syarat catalog. Bitmap sessions get a button that opens HasilUkurPasifForm instead.
		bool pakaiCombo = !dariBitmap && (adaDaftar || syaratSesi);

		var lblTitik = new Label
		{
			Text = dariBitmap ? "TITIK UKUR — BITMAP Borneo (satu IC/komponen per pengukuran):"
				: adaDaftar ? "TITIK UKUR — pilih nama titik di foto ini (Lainnya = isi manual):"
				: syaratSesi ? "TITIK UKUR — menunggu daftar titik Borneo… (Lainnya = isi manual):"
				: "NAMA TITIK UKUR (opsional — bisa diganti di daftar):",
			Dock = DockStyle.Top, Height = 22, ForeColor = Color.Silver
		};
		_lblDaftarTitik = lblTitik;

		var titikWrap = new Panel
		{
			Dock = DockStyle.Top,
			Height = dariBitmap ? 34 : pakaiCombo ? 62 : 30,
			Padding = new Padding(0, 2, 0, 6)
		};
		if (dariBitmap)
		{
			_btnTitikBitmap.Click += (_, _) => BukaPasifBitmap();
			titikWrap.Controls.Add(_btnTitikBitmap);
		}
		else if (pakaiCombo)
		{
			_txtTitik.Dock = DockStyle.Bottom;
			_txtTitik.Height = 26;
			_txtTitik.PlaceholderText = "nama titik manual (untuk pilihan Lainnya)";
			// Enter in the manual box stores the name through IngatNamaManual; SuppressKeyPress
			// keeps the key from reaching the text box.
			_txtTitik.KeyDown += (_, e) =>
			{
				if (e.KeyCode != Keys.Enter) return;
				e.SuppressKeyPress = true;
				if (IngatNamaManual())
				{
					Notify("Nama titik disimpan — tekan MULAI PENGUKURAN", Color.FromArgb(24, 90, 60));
					return;
				}
				Notify("Tulis nama titik ukur dulu di kotak manual", Color.FromArgb(70, 60, 20));
			};
			_cmbTitik.Items.AddRange(_titikList.Select(t => (object)LabelTitik(t)).ToArray());
			_cmbTitik.Items.Add("Lainnya");
			_cmbTitik.SelectedIndexChanged += (_, _) => OnTitikComboChanged();
			_cmbTitik.TextChanged += (_, _) => UpdateStandar();
			titikWrap.Controls.Add(_txtTitik);
			titikWrap.Controls.Add(_cmbTitik);
		}
		else
		{
			titikWrap.Controls.Add(_txtTitik);
		}

		// The combo items are filled above, before MajuTitik selects an index, and UpdateStandar
		// runs last so the STANDAR label reflects that selection.
		SetBagian();
		if (adaDaftar)
			MajuTitik();
		UpdateStandar();

		var lblHasil = new Label { Text = "HASIL: NILAI | FOTO | NAMA TITIK (klik sel nama untuk mengisi):", Dock = DockStyle.Top, Height = 20, ForeColor = Color.Silver };

		// In passive sessions both checkboxes start checked, which makes AutoModeOn true, so MULAI
		// PENGUKURAN goes through BeginProbeWait rather than the WaitShort logic.
		_chkOL.Checked = _pasif;
		_chkGnd.Checked = _pasif;
		_chkOL.Visible = _pasif;
		_chkGnd.Visible = _pasif;
		// Stays disabled until OpenSelectedAsync or PulihkanKameraAsync has a working capture.
		_btnSave.Enabled = false;

		_btnRun.Click += (_, _) => ToggleUkur();
		_btnSave.Click += (_, _) => SaveNow("manual");
		_btnSaveAll.Click += (_, _) => SaveSessionReport();
		_btnData.Click += (_, _) =>
		{
			using var daftar = new HasilUkurListForm();
			daftar.ShowDialog(this);
		};
		_chkOL.CheckedChanged += (_, _) => OnProbeModeChanged();
		_chkGnd.CheckedChanged += (_, _) => OnProbeModeChanged();

		_grid.Columns.Add("nilai", "NILAI TERUKUR");
		_grid.Columns["nilai"]!.ReadOnly = true;
		var fotoCol = new DataGridViewImageColumn
		{
			Name = "foto",
			HeaderText = "FOTO PENGUKURAN",
			ImageLayout = DataGridViewImageCellLayout.Zoom
		};
		_grid.Columns.Add(fotoCol);
		_grid.Columns["foto"]!.ReadOnly = true;
		_grid.Columns.Add("titik", "NAMA TITIK UKUR");
		var delCol = new DataGridViewButtonColumn
		{
			Name = "del",
			HeaderText = "",
			Text = "✕",
			UseColumnTextForButtonValue = true,
			FillWeight = 20f
		};
		_grid.Columns.Add(delCol);

		// A photo click zooms a saved record's file, or the pending photo. A delete click on a
		// saved row asks first, removes it from HasilUkurDb and _saved, then shifts _pendingRow.
		// Example: pending row 3 and row 1 deleted gives pending row 2.
		_grid.CellClick += (_, e) =>
		{
			if (e.RowIndex < 0) return;
			string kolom = _grid.Columns[e.ColumnIndex].Name;
			if (kolom == "foto")
			{
				if (e.RowIndex < _saved.Count)
				{
					var rec = _saved[e.RowIndex];
					if (rec.FotoPath != "" && File.Exists(rec.FotoPath))
						new ZoomFotoForm(rec.FotoPath, (rec.NilaiTeks + " " + rec.Unit).Trim(), rec.NamaTitik, rec.Fungsi + " · " + rec.SesiBagian).Show(this);
				}
				else if (e.RowIndex == _pendingRow && _pendingFoto != "" && File.Exists(_pendingFoto))
				{
					new ZoomFotoForm(_pendingFoto, (_pendTeks + " " + _pendUnit).Trim(),
						(_grid.Rows[e.RowIndex].Cells["titik"].Value?.ToString() ?? "").Trim(),
						_pendFunc + " · " + _cmbUntuk.Text).Show(this);
				}
			}
			else if (kolom == "del")
			{
				if (e.RowIndex < _saved.Count)
				{
					if (AmsNotify.Show(this, "Hapus hasil ukur ini?", "HAPUS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
						return;
					HasilUkurDb.Delete(_saved[e.RowIndex].WaktuIso);
					_saved.RemoveAt(e.RowIndex);
				}
				_grid.Rows.RemoveAt(e.RowIndex);
				if (e.RowIndex == _pendingRow)
					_pendingRow = -1;
				else if (e.RowIndex < _pendingRow)
					_pendingRow--;
				// If the pending row itself was deleted while measuring, a new empty one is
				// appended so the phase machine still has a row to fill.
				if (_ukurOn && _pendingRow < 0)
					NewMeasureRow();
			}
		};
		// Only edits to the titik column of saved rows are written back, keyed by the record's
		// WaktuIso; the pending row's name is read when it is committed.
		_grid.CellEndEdit += (_, e) =>
		{
			if (e.RowIndex < 0 || e.RowIndex >= _saved.Count || e.ColumnIndex != 2) return;
			var rec = _saved[e.RowIndex];
			rec.NamaTitik = (_grid.Rows[e.RowIndex].Cells[2].Value?.ToString() ?? "").Trim();
			HasilUkurDb.RenameTitik(rec.WaktuIso, rec.NamaTitik);
		};
		_btnCariBorneo.Click += (_, _) => CariTitikBorneo();
		_btnRekamQuad.Click += (_, _) => BukaRekamQuadview();
		_chkSuara.CheckedChanged += (_, _) => AlatUkurTab.AturNarator(_chkSuara.Checked);

		// Docked controls are laid out from the last added, so lblTitik, and later btnTukar, end
		// up at the top, and the grid, added first, fills the space that remains.
		right.Controls.Add(_grid);
		right.Controls.Add(lblHasil);
		right.Controls.Add(_btnSaveAll);
		right.Controls.Add(_btnData);
		right.Controls.Add(_btnSave);
		right.Controls.Add(_chkGnd);
		right.Controls.Add(_chkOL);
		right.Controls.Add(_btnRun);
		right.Controls.Add(untukWrap);
		right.Controls.Add(lblUntuk);
		right.Controls.Add(_lblSiap);
		right.Controls.Add(_lblStabil);
		right.Controls.Add(_lblStandar);
		right.Controls.Add(_lblNilai);
		right.Controls.Add(_btnCariBorneo);
		right.Controls.Add(_chkSuara);
		right.Controls.Add(_btnRekamQuad);
		right.Controls.Add(titikWrap);
		right.Controls.Add(lblTitik);

		var btnTukar = new Button { Text = "⇄ TUKAR SISI", Dock = DockStyle.Top, Height = 26, ForeColor = Color.Black, BackColor = Color.FromArgb(200, 200, 210) };
		bool camLeft = true;
		// Swaps the camera panel and the right panel between the two columns by clearing and
		// re-adding them.
		btnTukar.Click += (_, _) =>
		{
			camLeft = !camLeft;
			cols.Controls.Clear();
			if (camLeft)
			{
				cols.Controls.Add(camWrap, 0, 0);
				cols.Controls.Add(right, 1, 0);
				return;
			}
			cols.Controls.Add(right, 0, 0);
			cols.Controls.Add(camWrap, 1, 0);
		};
		// Without a camera the layout becomes a single full-width column and the swap button is
		// hidden.
		if (dariBitmap)
		{
			cols.ColumnCount = 1;
			cols.ColumnStyles.Clear();
			cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			cols.Controls.Add(right, 0, 0);
			btnTukar.Visible = false;
		}
		else
		{
			cols.Controls.Add(camWrap, 0, 0);
			cols.Controls.Add(right, 1, 0);
		}
		right.Controls.Add(btnTukar);
		Controls.Add(cols);
		Controls.Add(header);

		_tmr.Tick += (_, _) => Tick();
		_tmrTitik.Tick += (_, _) => MuatTitikMenyusul();
		if (syaratSesi && _titikList.Count == 0)
			_tmrTitik.Start();

		// Bitmap sessions start the timer here because no camera-opening path runs to start it.
		// The others start it from OpenCameraAsync or OpenSelectedAsync.
		Shown += async (_, _) =>
		{
			if (syaratSesi && _titikList.Count == 0)
				MuatTitikMenyusul();
			if (dariBitmap)
			{
				_lblSiap.Text = "● pengukuran nonaktif — tekan MULAI PENGUKURAN · kamera ada di jendela TABEL PIN";
				_tmr.Start(); // tanpa kamera tidak ada pembuka kamera yang memulai timer (nilai meter, MULAI PENGUKURAN)
				return;
			}
			await OpenCameraAsync();
		};
		// Timers stop first so no tick reads the capture while it is released, then search frames
		// and any clip recording are cancelled and the owned bitmaps disposed.
		FormClosing += (_, _) =>
		{
			_tmr.Stop();
			_tmrTitik.Stop();
			TutupBingkaiTitik();
			ClipTitikRekam.Aktif?.Batal();
			try
			{
				_cap?.Release();
				_cap?.Dispose();
			}
			catch
			{
			}
			_fotoBukti?.Dispose();
			_fotoBukti = null;
			_lastFrame?.Dispose();
			_lastFrame = null;
		};
	}

	/// <summary>
	/// Probes indexes 0 to 5 on a worker thread, opening and closing each one. Names come from WMI
	/// by the same index when that many names exist, otherwise "Kamera #i". The first name
	/// containing "micro" is preferred, else entry 0. The change handler is attached after the
	/// initial selection so that selection does not trigger a second open.
	/// </summary>
	private async Task OpenCameraAsync()
	{
		_lblCam.Text = "memindai kamera...";
		var (indeks, nama) = await Task.Run(() =>
		{
			var names = WmiCameraNames();
			var found = new List<int>();
			for (int i = 0; i < 6; i++)
			{
				var cap = TryOpenUsb(i);
				if (cap != null)
				{
					found.Add(i);
					cap.Dispose();
				}
			}
			return (found, names);
		});

		_camIndexes = indeks.ToArray();
		_cmbCam.Items.Clear();
		foreach (int idx in _camIndexes)
			_cmbCam.Items.Add(idx < nama.Count ? nama[idx] : $"Kamera #{idx}");

		// With no camera the timer still starts, so the meter reading keeps updating.
		if (_camIndexes.Length == 0)
		{
			_lblCam.Text = "KAMERA MIKROSKOP TIDAK TERDETEKSI — sambungkan dulu";
			_lblCam.ForeColor = Color.FromArgb(255, 120, 120);
			_tmr.Start();
			return;
		}

		int pilih = 0;
		for (int i = 0; i < _cmbCam.Items.Count; i++)
		{
			if (_cmbCam.Items[i]?.ToString()?.Contains("micro", StringComparison.OrdinalIgnoreCase) == true)
			{
				pilih = i;
				break;
			}
		}
		_cmbCam.SelectedIndex = pilih;
		_cmbCam.SelectedIndexChanged += async (_, _) =>
		{
			if (_cmbCam.SelectedIndex < 0 || _cmbCam.SelectedIndex >= _camIndexes.Length) return;
			_camIndex = _camIndexes[_cmbCam.SelectedIndex];
			await OpenSelectedAsync();
		};
		_camIndex = _camIndexes[pilih];
		await OpenSelectedAsync();
	}

	/// <summary>
	/// Returns at once if another open or recovery is running. The old capture is released before a
	/// new one opens on a worker thread. The timer is started on success and on failure alike.
	/// </summary>
	private async Task OpenSelectedAsync()
	{
		if (_pulihKameraJalan) return;
		_pulihKameraJalan = true;
		try
		{
			_lblCam.Text = "membuka " + _cmbCam.Text + "...";
			try
			{
				_cap?.Release();
				_cap?.Dispose();
			}
			catch
			{
			}
			_cap = await Task.Run(() => TryOpenUsb(_camIndex));
			if (_cap == null)
			{
				_lblCam.Text = _cmbCam.Text + " gagal dibuka";
				_lblCam.ForeColor = Color.FromArgb(255, 120, 120);
				_btnSave.Enabled = false;
				_tmr.Start();
				return;
			}
			_lblCam.Text = _cmbCam.Text + " aktif";
			_lblCam.ForeColor = Color.FromArgb(120, 255, 160);
			_btnSave.Enabled = true;
			_tmr.Start();
			if (!_ukurOn)
				_lblStabil.Text = "nonaktif — tekan MULAI PENGUKURAN";
		}
		finally
		{
			_pulihKameraJalan = false;
		}
	}

	/// <summary>
	/// Runs at most once per 5 s (_pulihTerakhir). _cap is set to null before reopening so TickInti
	/// counts failures instead of reading the released capture. The status label is updated in
	/// finally, whatever the outcome.
	/// </summary>
	private async Task PulihkanKameraAsync()
	{
		if (_pulihKameraJalan || IsDisposed) return;
		if (DateTime.Now - _pulihTerakhir < TimeSpan.FromSeconds(5)) return;
		_pulihTerakhir = DateTime.Now;
		_pulihKameraJalan = true;
		string nama = (_cmbCam.Text ?? "").Trim();
		try
		{
			_lblCam.Text = nama + " — memulihkan…";
			_lblCam.ForeColor = Color.FromArgb(255, 210, 120);
			try
			{
				_cap?.Release();
				_cap?.Dispose();
			}
			catch
			{
			}
			_cap = null;
			_cap = await Task.Run(() => TryOpenUsb(_camIndex));
		}
		finally
		{
			_pulihKameraJalan = false;
			if (!IsDisposed)
			{
				if (_cap == null)
				{
					_lblCam.Text = nama + " belum pulih — mencoba lagi…";
					_lblCam.ForeColor = Color.FromArgb(255, 210, 120);
					_btnSave.Enabled = false;
				}
				else
				{
					_lblCam.Text = nama + " aktif";
					_lblCam.ForeColor = Color.FromArgb(120, 255, 160);
					_btnSave.Enabled = true;
				}
			}
		}
	}

	/// <summary>
	/// True when any open HasilUkurForm holds a capture or any open HasilUkurPasifForm reports
	/// KameraAktif.
	/// </summary>
	internal static bool MikroskopDipakai()
	{
		foreach (Form f in Application.OpenForms)
		{
			if (f is HasilUkurForm hasil && !hasil.IsDisposed && hasil._cap != null)
				return true;
			if (f is HasilUkurPasifForm pasif && !pasif.IsDisposed && pasif.KameraAktif)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Names of Camera or Image class devices with Status OK; a WMI failure yields whatever was
	/// collected before it, possibly an empty list.
	/// </summary>
	internal static List<string> WmiCameraNames()
	{
		var list = new List<string>();
		try
		{
			using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE (PNPClass='Camera' OR PNPClass='Image') AND Status='OK'");
			foreach (ManagementBaseObject obj in searcher.Get())
			{
				string? name = obj["Name"]?.ToString();
				if (!string.IsNullOrWhiteSpace(name))
					list.Add(name.Trim());
			}
		}
		catch
		{
		}
		return list;
	}

	/// <summary>
	/// Gray input is converted to BGR and any other type except CV_8UC3 is treated as BGRA. Rows
	/// are copied one at a time because Mat step and Bitmap stride can differ. Example: width 1279
	/// gives 3837 bytes per row, but the stride is padded to 3840. Only the converted Mat is
	/// disposed; the input belongs to the caller.
	/// </summary>
	internal static Bitmap MatKeBitmap(Mat f)
	{
		Mat? konversi = null;
		try
		{
			Mat src = f;
			if (f.Type() != MatType.CV_8UC3)
			{
				konversi = f.Channels() == 1
					? f.CvtColor(ColorConversionCodes.GRAY2BGR)
					: f.CvtColor(ColorConversionCodes.BGRA2BGR);
				src = konversi;
			}
			var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			var data = bmp.LockBits(new Rectangle(0, 0, src.Width, src.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			try
			{
				int rowBytes = src.Width * 3;
				var buffer = new byte[rowBytes];
				int step = (int)src.Step();
				for (int y = 0; y < src.Height; y++)
				{
					Marshal.Copy(src.Data + y * step, buffer, 0, rowBytes);
					Marshal.Copy(buffer, 0, data.Scan0 + y * data.Stride, rowBytes);
				}
			}
			finally
			{
				bmp.UnlockBits(data);
			}
			return bmp;
		}
		finally
		{
			konversi?.Dispose();
		}
	}

	/// <summary>
	/// Tries DSHOW, MSMF and then ANY, and returns the first capture that opens and delivers a
	/// non-empty frame within 8 reads 60 ms apart. For ANY with index 0, a path from KameraBerkas
	/// replaces the device. The 1280x720 request is best effort. The caller owns the result; null
	/// means every backend failed.
	/// </summary>
	internal static VideoCapture? TryOpenUsb(int index)
	{
		foreach (var api in new[] { VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF, VideoCaptureAPIs.ANY })
		{
			VideoCapture? cap = null;
			try
			{
				string berkas = api == VideoCaptureAPIs.ANY && index == 0 ? KameraBerkas() : "";
				cap = berkas.Length > 0 ? new VideoCapture(berkas) : new VideoCapture(index, api);
				if (!cap.IsOpened())
				{
					cap.Dispose();
					continue;
				}
				using var frame = new Mat();
				bool ok = false;
				for (int i = 0; i < 8; i++)
				{
					if (cap.Read(frame) && !frame.Empty())
					{
						ok = true;
						break;
					}
					Thread.Sleep(60);
				}
				if (!ok)
				{
					cap.Dispose();
					continue;
				}
				try
				{
					cap.Set(VideoCaptureProperties.FrameWidth, 1280d);
					cap.Set(VideoCaptureProperties.FrameHeight, 720d);
				}
				catch
				{
				}
				return cap;
			}
			catch
			{
				try
				{
					cap?.Dispose();
				}
				catch
				{
				}
			}
		}
		return null;
	}

	/// <summary>Pengganti kamera #0 (berkas video) dari <c>data/config/kamera_mikroskop.txt</c>; "" = tidak ada.</summary>
	private static string KameraBerkas()
	{
		// A missing file or a read error gives "", so the device index is used.
		try
		{
			string cfg = Path.Combine(AppDataPaths.Root, "config", "kamera_mikroskop.txt");
			return File.Exists(cfg) ? File.ReadAllText(cfg).Trim() : "";
		}
		catch
		{
			return "";
		}
	}

	/// <summary>
	/// Returns a clone the caller must dispose, or null before the first frame.
	/// </summary>
	internal Bitmap? KlipAmbilKamera()
	{
		try
		{
			return _lastFrame == null ? null : (Bitmap)_lastFrame.Clone();
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Returns the selected point text, the reading label and the status label, each trimmed.
	/// </summary>
	internal (string, string, string) KlipTeks()
	{
		return ((_cmbTitik.Text ?? "").Trim(), (_lblNilai.Text ?? "").Trim(), (_lblStabil.Text ?? "").Trim());
	}

	/// <summary>
	/// PerbaruiKesiapan runs after TickInti so the ready line reflects the phase just computed;
	/// Keluar is in finally so it runs even when TickInti throws.
	/// </summary>
	private void Tick()
	{
		BekuPantau.Masuk("HasilUkur.Tick");
		try
		{
			TickInti();
			PerbaruiKesiapan();
		}
		finally
		{
			BekuPantau.Keluar();
		}
	}

	/// <summary>
	/// The ready text is chosen by the first matching case in this order: off, confirming,
	/// WaitProbe, any phase other than WaitShort, WaitShort not yet released, ready. Labels are
	/// written only when the text changes. The search button is also refreshed here every tick.
	/// </summary>
	private void PerbaruiKesiapan()
	{
		string teks;
		Color warna;
		if (!_ukurOn)
		{
			teks = "● pengukuran nonaktif — tekan MULAI PENGUKURAN";
			warna = Color.Gray;
		}
		else if (_phase == Phase.Confirming)
		{
			teks = "● BELUM SIAP — menunggu pilihan SIMPAN / TIDAK SIMPAN";
			warna = Color.FromArgb(255, 210, 120);
		}
		else if (_phase == Phase.WaitProbe)
		{
			teks = "● BELUM SIAP — hubungkan singkat probe (+) dan (−)";
			warna = Color.FromArgb(255, 210, 120);
		}
		else if (_phase != Phase.WaitShort)
		{
			teks = "● MENGUKUR — tunggu sampai tawaran simpan";
			warna = Color.FromArgb(255, 210, 120);
		}
		else if (!_readyForContact)
		{
			teks = "● BELUM SIAP — angkat probe dulu, lalu tempelkan lagi";
			warna = Color.FromArgb(255, 210, 120);
		}
		else
		{
			teks = "● SIAP UKUR — tempelkan probe ke titik";
			warna = Color.FromArgb(120, 255, 160);
		}
		try
		{
			if (!string.Equals(_lblSiap.Text, teks, StringComparison.Ordinal))
			{
				_lblSiap.Text = teks;
				_lblSiap.ForeColor = warna;
			}
			// Frames are closed as soon as the effective point name no longer matches the framed
			// one, compared case-insensitively.
			if (_bingkaiTitik.Length > 0 && !_bingkaiTitik.Equals(NamaTitikEfektif().Trim(), StringComparison.OrdinalIgnoreCase))
				TutupBingkaiTitik();

			if (_cariJalan)
			{
				int sisa = CariSisaDetik(_cariMulai);
				SetCariBorneo(false, sisa > 0 ? $"▶ MENCARI DI BORNEO… {sisa} dtk" : "▶ MENCARI DI BORNEO…");
				// After 20 s the search counts as finished even without a result, so the button
				// becomes usable again.
				if (Environment.TickCount64 - _cariMulai > 20000L)
					_cariJalan = false;
			}
			else if (NamaTitikEfektif().Trim().Length == 0)
				SetCariBorneo(false, "▶ CARI TITIK DI BORNEO — pilih titik dulu");
			else if (_phase == Phase.Confirming)
				SetCariBorneo(false, "▶ CARI TITIK DI BORNEO — tunggu pilihan simpan");
			else
				SetCariBorneo(true, "▶ CARI TITIK DI BORNEO");
		}
		catch
		{
		}
	}

	/// <summary>
	/// Seconds left of a 12 s countdown, rounded up. Example: 4.5 s elapsed gives ceil(7.5) = 8;
	/// past 12 s it is 0 or negative, and the caller then drops the number.
	/// </summary>
	private static int CariSisaDetik(long mulai)
	{
		return (int)Math.Ceiling((12000L - (Environment.TickCount64 - mulai)) / 1000d);
	}

	/// <summary>
	/// Each property is assigned only when it differs, because this runs every tick.
	/// </summary>
	private void SetCariBorneo(bool aktif, string teks)
	{
		if (!string.Equals(_btnCariBorneo.Text, teks, StringComparison.Ordinal))
			_btnCariBorneo.Text = teks;
		if (_btnCariBorneo.Enabled != aktif)
			_btnCariBorneo.Enabled = aktif;
		Color bg = aktif ? CariAktifBg : CariMatiBg;
		Color fg = aktif ? Color.White : CariMatiFg;
		if (_btnCariBorneo.BackColor != bg)
			_btnCariBorneo.BackColor = bg;
		if (_btnCariBorneo.ForeColor != fg)
			_btnCariBorneo.ForeColor = fg;
	}

	/// <summary>
	/// The name is cleared before the calls, and each call has its own try, so a failure closing
	/// overlays does not skip restoring the zoom.
	/// </summary>
	private void TutupBingkaiTitik()
	{
		if (_bingkaiTitik.Length == 0) return;
		_bingkaiTitik = "";
		try
		{
			BorneoSorotOverlay.TutupSemua();
		}
		catch
		{
		}
		try
		{
			BorneoTitikFokus.KembalikanZoom();
		}
		catch
		{
		}
	}

	private void TickInti()
	{
		// While Confirming, the camera is not read, so _cam keeps showing the frozen photo set by
		// TawarkanSimpan.
		if (_phase != Phase.Confirming && !_tanpaKamera)
		{
			if (_cap == null)
			{
				if (++_gagalBacaKamera >= 10)
				{
					_gagalBacaKamera = 0;
					_ = PulihkanKameraAsync();
				}
			}
			else
			{
				try
				{
					using var frame = new Mat();
					if (_cap.Read(frame) && !frame.Empty())
					{
						_gagalBacaKamera = 0;
						// _lastFrame is a separate clone because the image shown in _cam is
						// disposed when the next frame replaces it.
						var bmp = MatKeBitmap(frame);
						_lastFrame?.Dispose();
						_lastFrame = (Bitmap)bmp.Clone();
						var lama = _cam.Image;
						_cam.Image = bmp;
						lama?.Dispose();
					}
					else if (++_gagalBacaKamera >= 10)
					{
						_gagalBacaKamera = 0;
						_ = PulihkanKameraAsync();
					}
				}
				catch
				{
					if (++_gagalBacaKamera >= 10)
					{
						_gagalBacaKamera = 0;
						_ = PulihkanKameraAsync();
					}
				}
			}
		}

		// The key includes unit and function, so a range or mode change is not taken as the idle
		// reading.
		string key = $"{AlatUkurTab.LastText}|{AlatUkurTab.LastUnit}|{AlatUkurTab.LastFunc}";
		_lblNilai.Text = $"{AlatUkurTab.LastText} {AlatUkurTab.LastUnit}  ({AlatUkurTab.LastFunc})";
		// The reading label is updated before these returns, so it stays live even while
		// measurement is off or the dialog is open.
		if (!_ukurOn) return;
		if (_phase == Phase.Confirming) return;
		if (_pendingRow < 0) return;

		// Any passive session with a checkbox on, and every active session, is moved from
		// WaitShort into WaitProbe, so only passive with both boxes off uses the WaitShort branch.
		if (AutoModeOn && _phase == Phase.WaitShort)
			BeginProbeWait(true);
		if (!_pasif && _phase == Phase.WaitShort)
			BeginProbeWait(true);

		// O.L, "----" and empty text are not values.
		bool isOL = AlatUkurTab.LastText.Contains("O.L", StringComparison.OrdinalIgnoreCase) || AlatUkurTab.LastText is "----" or "";
		bool idle = isOL || key == _idleKey;

		switch (_phase)
		{
			// An idle reading marks the probe as lifted. After that, any other reading held for 1
			// s counts as contact and goes straight to Armed without the 5 s settle. Example:
			// idle, then 0.4 Ω for 1.1 s gives Armed.
			case Phase.WaitShort:
			{
				if (idle)
				{
					_readyForContact = true;
					_shortSince = DateTime.MinValue;
					_lblStabil.Text = "siap — tempelkan probe ke titik ukur...";
					_lblStabil.ForeColor = Color.Silver;
					return;
				}
				if (!_readyForContact)
				{
					_shortSince = DateTime.MinValue;
					_lblStabil.Text = "angkat probe dulu, lalu tempelkan ke titik ukur...";
					_lblStabil.ForeColor = Color.Silver;
					return;
				}
				if (_shortSince == DateTime.MinValue)
					_shortSince = DateTime.Now;
				double kontak = (DateTime.Now - _shortSince).TotalSeconds;
				_lblStabil.Text = $"deteksi kontak {kontak:0.0}s / 1s";
				_lblStabil.ForeColor = Color.FromArgb(255, 210, 120);
				if (kontak >= 1d)
				{
					_phase = Phase.Armed;
					AnchorStable(isOL);
					_stableSince = DateTime.Now;
					_lblStabil.Text = "kontak terdeteksi — pengukuran dimulai...";
					return;
				}
				break;
			}
			// "Connected" means a short-like reading for passive and exactly zero for active. A
			// release must last 0.6 s before the next connection counts. If the probe is held for
			// 12 s without a release, one spoken reminder is given.
			case Phase.WaitProbe:
			{
				bool tersambung = _pasif
					? IsShortReading(AlatUkurTab.LastText, AlatUkurTab.LastUnit, AlatUkurTab.LastFunc)
					: IsZeroReading(AlatUkurTab.LastText);
				if (ReleasedSustained(!tersambung))
				{
					if (!_readyForContact)
					{
						_heldSince = DateTime.MinValue;
						_diingatkanLepas = false;
						LogPhase(_pasif ? "probe terlepas — siap hubung singkat" : "probe terlepas — siap nilai 0");
					}
					_readyForContact = true;
					_shortSince = DateTime.MinValue;
					_shortLapseSince = DateTime.MinValue;
					_lblStabil.Text = _pasif
						? "hubungkan probe positif (+) dan probe negatif (−) untuk memulai pengukuran " + ModeLabel + "..."
						: "hubungkan probe positif (+) dan probe negatif (−) sampai bacaan 0 untuk memulai pengukuran " + ModeLabel + "...";
					_lblStabil.ForeColor = Color.Silver;
					return;
				}
				if (!_readyForContact)
				{
					if (_heldSince == DateTime.MinValue)
						_heldSince = DateTime.Now;
					double tahan = (DateTime.Now - _heldSince).TotalSeconds;
					if (tahan >= 12d && !_diingatkanLepas)
					{
						_diingatkanLepas = true;
						Notify(_pasif
							? "Angkat probe (+) sampai bacaan berubah, lalu hubungkan singkat lagi"
							: "Angkat probe (+) sampai bacaan berubah, lalu hubungkan lagi sampai bacaan 0", Color.FromArgb(70, 60, 20));
						AlatUkurTab.SpeakAms(_pasif
							? "Angkat probe positif sampai bacaan berubah, lalu hubungkan singkat lagi."
							: "Angkat probe positif sampai bacaan berubah, lalu hubungkan lagi sampai bacaan nol.");
						LogPhase("menunggu tepi lepas — probe belum terlihat diangkat");
					}
					_shortSince = DateTime.MinValue;
					_lblStabil.Text = _pasif
						? $"lepas probe (+) dari (−) sampai bacaan berubah, lalu hubungkan singkat... ({tahan:0}s)"
						: $"lepas probe (+) dari (−) sampai bacaan berubah, lalu hubungkan sampai bacaan 0... ({tahan:0}s)";
					_lblStabil.ForeColor = Color.Silver;
					return;
				}
				_heldSince = DateTime.MinValue;
				// Dropouts shorter than 0.35 s keep the 1 s count. Dropouts from 0.35 s up to 0.6
				// s restart it with a warning. At 0.6 s, ReleasedSustained above treats the
				// dropout as a release instead.
				if (!tersambung)
				{
					if (_shortLapseSince == DateTime.MinValue)
						_shortLapseSince = DateTime.Now;
					if (_shortSince != DateTime.MinValue && (DateTime.Now - _shortLapseSince).TotalSeconds >= 0.35)
					{
						_shortSince = DateTime.MinValue;
						_shortLapseSince = DateTime.MinValue;
						_lblStabil.Text = _pasif
							? "kontak goyah — hubungkan singkat probe + dan − sampai bacaan ~0"
							: "bacaan 0 hilang — hubungkan probe + dan − lagi sampai bacaan 0";
						_lblStabil.ForeColor = Color.Silver;
						LogPhase(_pasif ? "kontak goyah — hitungan singkat mulai ulang" : "bacaan 0 hilang — hitungan mulai ulang");
						return;
					}
					break;
				}
				_shortLapseSince = DateTime.MinValue;
				if (_shortSince == DateTime.MinValue)
				{
					_shortSince = DateTime.Now;
					_contactAt = DateTime.Now;
					LogPhase(_pasif ? "hubung singkat terdeteksi — mode " + ModeLabel : "nilai 0 terdeteksi — mode " + ModeLabel);
				}
				double lama = (DateTime.Now - _shortSince).TotalSeconds;
				_lblStabil.Text = _pasif
					? $"hubung singkat {Math.Min(lama, 1d):0.0}s / 1s"
					: $"bacaan 0: {Math.Min(lama, 1d):0.0}s / 1s";
				_lblStabil.ForeColor = Color.FromArgb(255, 210, 120);
				if (lama < 1d)
					break;
				// Active path: the 5 s RangeWait starts, a clip recording starts under the point
				// name, and _readyForContact is cleared for the next measurement.
				if (!_pasif)
				{
					_phase = Phase.RangeWait;
					_rangeWaitSince = DateTime.Now;
					_rangeCount = 0;
					_rangeMinText = _rangeMaxText = "";
					ClipTitikRekam.Mulai(("aktif — " + NamaTitikEfektif()).Trim());
					_shortSince = DateTime.MinValue;
					_shortLapseSince = DateTime.MinValue;
					_readyForContact = false;
					_contactAt = DateTime.Now;
					string jenis = JenisPengukuran();
					_lblStabil.Text = "pengukuran " + jenis + " dimulai — tempelkan probe ke titik ukur";
					_lblStabil.ForeColor = Color.FromArgb(120, 255, 160);
					Notify("Pengukuran " + jenis + " dimulai", Color.FromArgb(24, 90, 60));
					AlatUkurTab.SpeakAms("Pengukuran " + jenis + " dimulai.");
					LogPhase("nilai 0 selama 1s — pengukuran aktif (" + jenis + ") dimulai");
					return;
				}
				// Passive path: _shortSince is reused as the start of the 5 s Settle, so steady
				// timing begins about 6 s after the short began.
				_phase = Phase.Settle;
				_shortSince = DateTime.Now;
				_readyForContact = false;
				ClipTitikRekam.Mulai(("pasif — " + NamaTitikEfektif()).Trim());
				_lblStabil.Text = "pengukuran segera dimulai — stabil dalam 5,0s";
				_lblStabil.ForeColor = Color.FromArgb(255, 210, 120);
				Notify("Probe tersambung — pengukuran " + ModeLabel + " segera dimulai", Color.FromArgb(70, 60, 20));
				AlatUkurTab.SpeakAms("Pengukuran " + ModeLabel + " segera dimulai.");
				LogPhase("1s lewat — narator 'segera dimulai', timer stabil mulai detik ke-6");
				return;
			}
			case Phase.Settle:
			{
				// Counts from the end of the 1 s short.
				double jeda = (DateTime.Now - _shortSince).TotalSeconds;
				if (jeda < 5d)
				{
					_lblStabil.Text = $"nilai stabil mulai diukur pada detik ke-6 — {Math.Max(0d, 5d - jeda):0.0}s lagi";
					_lblStabil.ForeColor = Color.FromArgb(255, 210, 120);
					return;
				}
				_phase = Phase.Armed;
				AnchorStable(isOL);
				_stableSince = DateTime.Now;
				_lblStabil.Text = "stabil 0,0s / 3s";
				_lblStabil.ForeColor = Color.FromArgb(120, 255, 160);
				Notify("Pengukuran " + ModeLabel + " dimulai — nilai stabil 3 detik", Color.FromArgb(24, 90, 60));
				LogPhase("detik ke-6 — timer stabil 3s mulai");
				return;
			}
			case Phase.Armed:
			{
				// O.L restarts the 3 s count unless HASIL OL is checked.
				if (isOL && !_chkOL.Checked)
				{
					AnchorStable(isOL);
					_stableSince = DateTime.Now;
					_lblStabil.Text = "O.L — bukan nilai, tunggu nilai valid...";
					_lblStabil.ForeColor = Color.Silver;
					return;
				}
				// Any change of unit, function or O.L state, or a value outside tolerance,
				// re-anchors the reading and restarts the 3 s count.
				if (!ReadingSteady(isOL))
				{
					AnchorStable(isOL);
					_stableSince = DateTime.Now;
					_lblStabil.Text = "mengukur — tunggu nilai stabil 3s...";
					_lblStabil.ForeColor = Color.Silver;
					return;
				}
				double stabil = (DateTime.Now - _stableSince).TotalSeconds;
				// The offer also waits while _cap is null, because a photo is frozen next.
				if (stabil < 3d || _cap == null)
				{
					_lblStabil.Text = $"stabil {stabil:0.0}s / 3s";
					_lblStabil.ForeColor = Color.FromArgb(120, 255, 160);
					return;
				}
				// The photo is frozen before the name check. Later ticks keep this first photo, so
				// it matches the steady moment even if the name is typed afterwards.
				BekukanFoto();
				string titik = NamaTitikEfektif();
				if (titik.Length == 0)
				{
					_lblStabil.Text = "stabil 3s — tulis nama titik ukur dulu, lalu ditawarkan simpan";
					_lblStabil.ForeColor = Color.FromArgb(255, 210, 120);
					AnchorStable(isOL);
					_stableSince = DateTime.Now;
					return;
				}
				string teks = AlatUkurTab.LastText;
				string unit = AlatUkurTab.LastUnit;
				string func = AlatUkurTab.LastFunc;
				LogPhase("stabil 3s lewat — tawarkan simpan (form tengah layar)");
				double? nilai = TryVal(teks, out double v) ? v : null;
				// TawarkanSimpan returns false only when there is no photo; the 3 s steady count
				// then starts over.
				if (!TawarkanSimpan(titik, teks, unit, func, nilai, null, null, "pilih-simpan-stabil-3s", true))
				{
					_phase = Phase.Armed;
					AnchorStable(isOL);
					_stableSince = DateTime.Now;
				}
				return;
			}
			case Phase.RangeWait:
			{
				// This 5 s pause gives time to move the probe from the short to the point being
				// measured.
				double tunggu = (DateTime.Now - _rangeWaitSince).TotalSeconds;
				if (tunggu < JedaSetelahNol)
				{
					_lblStabil.Text = $"pengukuran dimulai — {JedaSetelahNol - tunggu:0.0}s lagi, " + "tempelkan probe ke titik ukur";
					_lblStabil.ForeColor = Color.FromArgb(255, 210, 120);
					return;
				}
				_phase = Phase.RangeSample;
				_rangeStart = DateTime.Now;
				_rangeCount = 0;
				_rangeMinText = _rangeMaxText = "";
				_lblStabil.Text = $"mengukur {JendelaUkur:0} detik — tahan probe di titik ukur";
				_lblStabil.ForeColor = Color.FromArgb(120, 255, 160);
				LogPhase($"jeda {JedaSetelahNol:0}s lewat — jendela ukur {JendelaUkur:0} detik mulai");
				return;
			}
			case Phase.RangeSample:
			{
				double lama = (DateTime.Now - _rangeStart).TotalSeconds;
				// Short and zero readings are rejected, and samples whose unit or function differ
				// from the first accepted sample are ignored. Example: samples 1.08, 1.02 and 1.10
				// V give min 1.02 and max 1.10 with count 3.
				if (BacaanValid(isOL, out double v))
				{
					if (_rangeCount == 0)
					{
						_rangeUnit = AlatUkurTab.LastUnit;
						_rangeFunc = AlatUkurTab.LastFunc;
						_rangeMin = _rangeMax = v;
						_rangeMinText = _rangeMaxText = AlatUkurTab.LastText;
						_rangeCount = 1;
					}
					else if (AlatUkurTab.LastUnit == _rangeUnit && AlatUkurTab.LastFunc == _rangeFunc)
					{
						_rangeCount++;
						if (v < _rangeMin)
						{
							_rangeMin = v;
							_rangeMinText = AlatUkurTab.LastText;
						}
						if (v > _rangeMax)
						{
							_rangeMax = v;
							_rangeMaxText = AlatUkurTab.LastText;
						}
					}
				}
				_lblStabil.Text = _rangeCount == 0
					? $"mengukur {Math.Min(lama, JendelaUkur):0.0}s / {JendelaUkur:0}s — belum ada nilai..."
					: $"mengukur {Math.Min(lama, JendelaUkur):0.0}s / {JendelaUkur:0}s — {RangeText} {_rangeUnit}";
				_lblStabil.ForeColor = Color.FromArgb(120, 255, 160);
				if (lama < JendelaUkur)
					break;
				BekukanFoto();
				// Fewer than 3 valid samples in 5 s (about 41 ticks at 120 ms) discards the photo
				// and clip and returns to WaitProbe without announcement.
				if (_rangeCount < 3)
				{
					_fotoBukti?.Dispose();
					_fotoBukti = null;
					ClipTitikRekam.Aktif?.Batal();
					Notify("Nilai tidak terbaca — ulangi dari bacaan 0", Color.FromArgb(70, 60, 20));
					AlatUkurTab.SpeakAms("Nilai tidak terbaca. Ulangi dari bacaan nol.");
					BeginProbeWait(false);
					return;
				}
				string titik = NamaTitikEfektif();
				if (titik.Length == 0)
				{
					// RangeHold keeps the range and photo locked; later ticks offer it as soon as
					// a point name exists.
					_phase = Phase.RangeHold;
					_lblStabil.Text = RangeText + " " + _rangeUnit + " terkunci — tulis nama titik ukur dulu";
					_lblStabil.ForeColor = Color.FromArgb(255, 210, 120);
					if (_titikList.Count > 0)
						_cmbTitik.Text = "Lainnya";
					_txtTitik.Enabled = true;
					_txtTitik.Focus();
					return;
				}
				TawarkanSimpanRange(titik);
				return;
			}
			case Phase.RangeHold:
			{
				string titik = NamaTitikEfektif();
				if (titik.Length > 0)
					TawarkanSimpanRange(titik);
				break;
			}
		}
	}

	/// <summary>
	/// Returns true only after release has lasted 0.6 s; any connected tick restarts the count.
	/// Example: released for 0.5 s, then a blip, then 0.6 s more, takes 1.1 s in total.
	/// </summary>
	private bool ReleasedSustained(bool releasedNow)
	{
		if (!releasedNow)
		{
			_releaseSince = DateTime.MinValue;
			return false;
		}
		if (_releaseSince == DateTime.MinValue)
			_releaseSince = DateTime.Now;
		return (DateTime.Now - _releaseSince).TotalSeconds >= 0.6;
	}

	private void AnchorStable(bool isOL)
	{
		_stableText = AlatUkurTab.LastText;
		_stableUnit = AlatUkurTab.LastUnit;
		_stableFunc = AlatUkurTab.LastFunc;
		_stableOL = isOL;
		// The value is null for O.L or unparsable text, and ReadingSteady then requires an exact
		// text match.
		_stableVal = isOL || !TryVal(_stableText, out double v) ? null : v;
	}

	private bool ReadingSteady(bool isOL)
	{
		if (AlatUkurTab.LastUnit != _stableUnit || AlatUkurTab.LastFunc != _stableFunc || isOL != _stableOL)
			return false;
		if (isOL)
			return true;
		// Tolerance is the larger of 0.02 and 5% of the anchor. Example: anchor 1.20 allows 1.14
		// to 1.26; anchor 0.10 allows 0.08 to 0.12.
		if (_stableVal is double anchor && TryVal(AlatUkurTab.LastText, out double now))
			return Math.Abs(now - anchor) <= Math.Max(0.02, Math.Abs(anchor) * 0.05);
		return AlatUkurTab.LastText == _stableText;
	}

	private static bool TryVal(string text, out double v)
	{
		// A comma decimal is turned into a point, so "0,512" parses as 0.512.
		return double.TryParse(text.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
	}

	private static bool IsZeroReading(string text)
	{
		bool bukanNilai = text.Contains("O.L", StringComparison.OrdinalIgnoreCase) || text is "----" or "";
		if (bukanNilai)
			return false;
		// Any text parsing to zero counts, such as "0.000" or "-0.00".
		return TryVal(text, out double v) && v == 0d;
	}

	/// <summary>
	/// The threshold depends on the unit and function text, checked in this order. Ohm, continuity
	/// or beep allows |v| ≤ 5 (3.2 Ω is a short). Diode allows ≤ 0.1. MV allows ≤ 12. Anything else
	/// allows ≤ 0.05. Non-values never count.
	/// </summary>
	private static bool IsShortReading(string text, string unit, string func)
	{
		bool bukanNilai = text.Contains("O.L", StringComparison.OrdinalIgnoreCase) || text is "----" or "";
		if (bukanNilai)
			return false;
		if (!TryVal(text, out double v))
			return false;
		string jenis = (unit + " " + func).ToUpperInvariant();
		if (jenis.Contains("Ω") || jenis.Contains("OHM") || jenis.Contains("CONT") || jenis.Contains("BEEP"))
			return Math.Abs(v) <= 5d;
		if (jenis.Contains("DIOD"))
			return Math.Abs(v) <= 0.1;
		if (jenis.Contains("MV"))
			return Math.Abs(v) <= 12d;
		return Math.Abs(v) <= 0.05;
	}

	private void SaveSessionReport()
	{
		if (_saved.Count == 0)
		{
			AmsNotify.Show(this, "Belum ada hasil ukur tersimpan di sesi ini.", "HASIL UKUR", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		try
		{
			// The folder name is Merk_Tipe plus a timestamp under HasilUkurDb.Dir/laporan, so each
			// report gets its own folder.
			string folder = Path.Combine(HasilUkurDb.Dir, "laporan", $"{_sesi.Merk}_{_sesi.Tipe}_{DateTime.Now:yyyyMMdd_HHmmss}");
			string fotoDir = Path.Combine(folder, "foto");
			Directory.CreateDirectory(fotoDir);
			var sb = new StringBuilder();
			sb.AppendLine($"HASIL UKUR — {_sesi.Jenis} {_sesi.Merk} {_sesi.Tipe}");
			sb.AppendLine($"Nota: {(_sesi.NotaId == "" ? "-" : _sesi.NotaId)}   Waktu: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			sb.AppendLine(new string('=', 60));
			int no = 1;
			foreach (var rec in _saved)
			{
				sb.AppendLine($"{no,2}. {(rec.NamaTitik == "" ? "(tanpa nama)" : rec.NamaTitik),-20} {rec.NilaiTeks} {rec.Unit}  ({rec.Fungsi})  [{rec.SesiBagian}]");
				if (File.Exists(rec.FotoPath))
				{
					// Photo copies are numbered like the text lines (01_name.jpg); a failed copy
					// is skipped and the text report is still written.
					string tujuan = Path.Combine(fotoDir, $"{no:00}_{(rec.NamaTitik == "" ? "titik" : rec.NamaTitik)}.jpg");
					try
					{
						File.Copy(rec.FotoPath, tujuan, true);
					}
					catch
					{
					}
				}
				no++;
			}
			File.WriteAllText(Path.Combine(folder, "hasil_ukur.txt"), sb.ToString());
			_lblStabil.Text = $"laporan tersimpan: {no - 1} titik → {folder}";
			try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true }); } catch { }
		}
		catch (Exception ex)
		{
			AmsNotify.Show(this, "Gagal menyimpan laporan: " + ex.Message, "HASIL UKUR", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	/// <summary>
	/// Starting with "Lainnya" selected and an empty manual box is refused. Otherwise the manual
	/// name is stored first. Each toggle resets the phase, drops the frozen photo, the clip and any
	/// unsaved pending row, and on start appends a new pending row.
	/// </summary>
	private void ToggleUkur()
	{
		if (!_ukurOn)
		{
			bool lainnya = _titikList.Count > 0 && string.Equals((_cmbTitik.Text ?? "").Trim(), "Lainnya", StringComparison.OrdinalIgnoreCase);
			if (lainnya && _txtTitik.Text.Trim().Length == 0)
			{
				_txtTitik.Enabled = true;
				_txtTitik.Focus();
				Notify("Tulis nama titik ukur dulu di kotak manual, lalu MULAI PENGUKURAN", Color.FromArgb(70, 60, 20));
				AlatUkurTab.SpeakAms("Tulis nama titik ukur dulu.");
				return;
			}
			if (lainnya)
				IngatNamaManual();
		}
		_ukurOn = !_ukurOn;
		_fotoBukti?.Dispose();
		_fotoBukti = null;
		ClipTitikRekam.Aktif?.Batal();
		_btnRun.Text = _ukurOn ? "■ STOP PENGUKURAN" : "▶ MULAI PENGUKURAN";
		_btnRun.BackColor = _ukurOn ? Color.FromArgb(255, 140, 140) : Color.FromArgb(120, 200, 255);
		_phase = Phase.WaitShort;
		_shortSince = DateTime.MinValue;
		// The reading at toggle time becomes the idle key, so a value still on the meter does not
		// count as contact.
		_idleKey = $"{AlatUkurTab.LastText}|{AlatUkurTab.LastUnit}|{AlatUkurTab.LastFunc}";
		_readyForContact = false;
		if (_pendingRow >= 0 && _pendingRow < _grid.Rows.Count)
			_grid.Rows.RemoveAt(_pendingRow);
		_pendingRow = -1;
		if (_ukurOn)
			NewMeasureRow();
		if (_ukurOn && (AutoModeOn || !_pasif))
			BeginProbeWait(true);
		else
			_lblStabil.Text = _ukurOn ? "pengukuran aktif — menunggu deteksi short (1 detik)..." : "nonaktif — tekan MULAI PENGUKURAN";
		_lblStabil.ForeColor = Color.Silver;
		if (_ukurOn && _pasif)
		{
			string jenis = JenisPengukuran();
			AlatUkurTab.SpeakAms("Pengukuran " + jenis + " dimulai.");
			Notify("Pengukuran " + jenis + " dimulai — stabil 3 detik lalu ditawarkan simpan", Color.FromArgb(24, 90, 60));
		}
	}

	private string JenisPengukuran()
	{
		if (_pasif)
			return "pasif";
		// The first match wins: a diode function is checked before units, and a unit ending in "O"
		// is also taken as ohm.
		string func = (AlatUkurTab.LastFunc ?? "").ToUpperInvariant();
		string unit = (AlatUkurTab.LastUnit ?? "").Trim();
		if (func.Contains("DIOD")) return "dioda";
		if (func.Contains("OHM") || unit.EndsWith("Ω") || unit.EndsWith("O")) return "ohm";
		if (unit.EndsWith("V")) return "tegangan";
		if (unit.EndsWith("A")) return "arus";
		if (unit.EndsWith("Hz")) return "frekuensi";
		if (func.Contains("TEMP")) return "suhu";
		return "aktif";
	}

	/// <summary>
	/// A new name is inserted before the last combo entry so the combo index still matches
	/// _titikList. Returns false only for an empty box.
	/// </summary>
	private bool IngatNamaManual()
	{
		string n = _txtTitik.Text.Trim();
		if (n.Length == 0)
			return false;
		if (!_titikList.Any(t => t.Equals(n, StringComparison.OrdinalIgnoreCase)))
		{
			_titikList.Add(n);
			_cmbTitik.Items.Insert(_cmbTitik.Items.Count - 1, LabelTitik(n));
		}
		_cmbTitik.SelectedItem = LabelTitik(n);
		_txtTitik.Enabled = false;
		if (_pendingRow >= 0 && _pendingRow < _grid.Rows.Count)
			_grid.Rows[_pendingRow].Cells["titik"].Value = n;
		return true;
	}

	private void NewMeasureRow()
	{
		// Appended at the end of the grid, after all saved rows.
		_pendingRow = _grid.Rows.Add("…", null, "");
		_grid.Rows[_pendingRow].Cells["titik"].Value = NamaTitikEfektif();
	}

	/// <summary>
	/// True when HASIL OL or PENGUKURAN GND is checked; passive sessions then use the WaitProbe
	/// path.
	/// </summary>
	private bool AutoModeOn => _chkOL.Checked || _chkGnd.Checked;

	private string ModeLabel
	{
		get
		{
			if (_pasif) return "PASIF";
			if (_chkGnd.Checked && _chkOL.Checked) return "OL dan GROUND";
			if (_chkGnd.Checked) return "GROUND";
			if (_chkOL.Checked) return "OL";
			return "";
		}
	}

	/// <summary>
	/// Uses the session's Bagian, or a fallback; if it is not one of the list items it is written
	/// as free text with no selection.
	/// </summary>
	private void SetBagian()
	{
		string bagian = _sesi.Bagian.Trim();
		if (bagian.Length == 0)
			bagian = _pasif ? "PENGUKURAN PASIF" : SyaratKerjaCatalog.Bagian(_sesi.Syarat);
		if (bagian.Length == 0)
			return;
		for (int i = 0; i < _cmbUntuk.Items.Count; i++)
		{
			if (string.Equals(_cmbUntuk.Items[i]?.ToString(), bagian, StringComparison.OrdinalIgnoreCase))
			{
				_cmbUntuk.SelectedIndex = i;
				return;
			}
		}
		_cmbUntuk.SelectedIndex = -1;
		_cmbUntuk.Text = bagian;
	}

	/// <summary>
	/// Keeps a single HasilUkurPasifForm: an existing one is activated and restored, and the field
	/// is cleared when it closes.
	/// </summary>
	private void BukaPasifBitmap()
	{
		if (_pasifBitmap != null && !_pasifBitmap.IsDisposed)
		{
			_pasifBitmap.Activate();
			if (_pasifBitmap.WindowState == FormWindowState.Minimized)
				_pasifBitmap.WindowState = FormWindowState.Normal;
			return;
		}
		_pasifBitmap = new HasilUkurPasifForm();
		_pasifBitmap.FormClosed += (_, _) => _pasifBitmap = null;
		_pasifBitmap.Show(this);
	}

	/// <summary>
	/// Resets every timer, the sample count, the frozen photo and the release flags, so the next
	/// measurement starts from a fresh lift and short.
	/// </summary>
	private void BeginProbeWait(bool announce)
	{
		_phase = Phase.WaitProbe;
		_releaseSince = DateTime.MinValue;
		_shortSince = DateTime.MinValue;
		_shortLapseSince = DateTime.MinValue;
		_heldSince = DateTime.MinValue;
		_rangeCount = 0;
		_fotoBukti?.Dispose();
		_fotoBukti = null;
		_readyForContact = false;
		_diingatkanLepas = false;
		string label = LabelUkur;
		_lblStabil.Text = _pasif
			? "hubungkan singkat probe positif (+) dan negatif (−) untuk memulai pengukuran " + label + "..."
			: "hubungkan probe positif (+) dan negatif (−) sampai bacaan 0 untuk memulai pengukuran " + label + "...";
		_lblStabil.ForeColor = Color.Silver;
		if (announce)
		{
			Notify(_pasif
				? "Hubungkan singkat probe (+) dan (−) untuk memulai pengukuran " + label
				: "Hubungkan probe (+) dan (−) sampai bacaan 0 untuk memulai pengukuran " + label, Color.FromArgb(70, 60, 20));
		}
	}

	private string LabelUkur => ModeLabel.Length > 0 ? ModeLabel : JenisPengukuran();

	/// <summary>
	/// While stopped it only announces the mode. While running it restarts in WaitProbe, or in
	/// WaitShort for passive with both boxes off.
	/// </summary>
	private void OnProbeModeChanged()
	{
		if (!_ukurOn)
		{
			if (AutoModeOn)
				Notify("Mode " + ModeLabel + " dipilih — tekan MULAI PENGUKURAN, lalu hubungkan probe positif (+) dan probe negatif (−).", Color.FromArgb(70, 60, 20));
			return;
		}
		if (AutoModeOn || !_pasif)
		{
			BeginProbeWait(true);
			return;
		}
		_phase = Phase.WaitShort;
		_readyForContact = false;
		_shortSince = DateTime.MinValue;
		_lblStabil.Text = "pengukuran aktif — menunggu deteksi short (1 detik)...";
		_lblStabil.ForeColor = Color.Silver;
	}

	/// <summary>
	/// One UkurNotifForm is created on first use and reused; nothing is shown once this form is
	/// disposing.
	/// </summary>
	private void Notify(string text, Color bg)
	{
		if (IsDisposed || Disposing)
			return;
		_notif ??= new UkurNotifForm();
		_notif.ShowFor(this, text, bg);
	}

	/// <summary>
	/// Appends three spaces and the standard value in parentheses, with V added if missing.
	/// Example: "VCC" with standard "1.8" shows "VCC   (1.8V)"; NamaTitikDari undoes this.
	/// </summary>
	private string LabelTitik(string nama)
	{
		string standar = SyaratKerjaCatalog.NilaiStandar(nama);
		return standar.Length != 0 ? nama + "   (" + SatuanStandar(standar) + ")" : nama;
	}

	private static string SatuanStandar(string v)
	{
		return v.EndsWith("V", StringComparison.OrdinalIgnoreCase) ? v : v + "V";
	}

	/// <summary>
	/// An exact label match returns the list name. Otherwise a trailing "   (...)" is stripped, and
	/// other text is returned as typed.
	/// </summary>
	private string NamaTitikDari(string? teks)
	{
		string t = (teks ?? "").Trim();
		if (t.Length == 0)
			return "";
		foreach (string nama in _titikList)
		{
			if (t.Equals(LabelTitik(nama), StringComparison.OrdinalIgnoreCase))
				return nama;
		}
		int idx = t.IndexOf("   (", StringComparison.Ordinal);
		if (idx > 0 && t.EndsWith(")", StringComparison.Ordinal))
			return t.Substring(0, idx).Trim();
		return t;
	}

	private void UpdateStandar()
	{
		string teks = (_cmbTitik.Text ?? "").Trim();
		string nama = _titikList.Count > 0 ? NamaTitikDari(teks) : "";
		string standar = nama.Length == 0 || nama.Equals("Lainnya", StringComparison.OrdinalIgnoreCase) ? "" : SyaratKerjaCatalog.NilaiStandar(nama);
		_lblStandar.Text = standar.Length == 0 ? "STANDAR: —" : "STANDAR: " + SatuanStandar(standar);
		_lblStandar.ForeColor = standar.Length == 0 ? Color.Silver : Color.FromArgb(255, 210, 120);
	}

	/// <summary>
	/// A combo selection other than "Lainnya" wins. Otherwise the manual text is used. An empty
	/// manual text with PENGUKURAN GND checked gives "GND".
	/// </summary>
	private string NamaTitikEfektif()
	{
		string dariDaftar = _titikList.Count > 0 ? NamaTitikDari(_cmbTitik.Text) : "";
		if (dariDaftar.Length > 0 && !dariDaftar.Equals("Lainnya", StringComparison.OrdinalIgnoreCase))
			return dariDaftar;
		string manual = _txtTitik.Text.Trim();
		if (manual == "" && _chkGnd.Checked)
			return "GND";
		return manual;
	}

	/// <summary>
	/// Choosing "Lainnya" enables and focuses the manual box; any other choice writes the name into
	/// the pending row.
	/// </summary>
	private void OnTitikComboChanged()
	{
		bool lainnya = string.Equals(_cmbTitik.Text?.Trim(), "Lainnya", StringComparison.OrdinalIgnoreCase);
		_txtTitik.Enabled = lainnya;
		if (lainnya)
		{
			_txtTitik.Focus();
			return;
		}
		if (_pendingRow >= 0 && _pendingRow < _grid.Rows.Count)
			_grid.Rows[_pendingRow].Cells["titik"].Value = NamaTitikEfektif();
	}

	/// <summary>
	/// The button is disabled while the two views are set up and restored in finally, even when
	/// setup throws.
	/// </summary>
	private async void BukaRekamQuadview()
	{
		if (!BorneoTitikFokus.Terbuka())
		{
			Notify("BORNEO SCHEMATIC belum terbuka — tekan BUKA BORNEO dulu, lalu ulangi REKAM VIDEO 2 VIEW", Color.FromArgb(90, 40, 40));
			return;
		}
		_btnRekamQuad.Enabled = false;
		_btnRekamQuad.Text = "● MENYIAPKAN 2 VIEW…";
		try
		{
			var rekam = VideoRekamServisForm.Current ?? VideoRekamServisForm.OpenStandalone();
			rekam.RestoreVisible();
			bool lengkap = await rekam.PasangHasilUkurBorneo2View();
			QuadviewPreviewForm.ShowFor(this, rekam);
			Notify(lengkap
				? "REKAM VIDEO 2 view siap: HASIL UKUR (kiri) + BORNEO SCHEMATIC (kanan) — tekan ● REKAM di jendela preview"
				: "2 view terpasang sebagian — periksa sumber yang kosong di tab REKAM VIDEO", Color.FromArgb(24, 90, 60));
		}
		catch (Exception ex)
		{
			Notify("Gagal menyiapkan REKAM VIDEO: " + ex.Message, Color.FromArgb(90, 40, 40));
		}
		finally
		{
			_btnRekamQuad.Text = "● REKAM VIDEO - 2 VIEW";
			_btnRekamQuad.Enabled = true;
		}
	}

	/// <summary>
	/// Needs a point name and an open BorneoTitikFokus. The button is locked through _cariJalan,
	/// and the result callback is marshalled to the UI thread with BeginInvoke. If Sorot refuses to
	/// start, the lock is released at once.
	/// </summary>
	private void CariTitikBorneo()
	{
		string nama = NamaTitikEfektif().Trim();
		if (nama.Length == 0)
		{
			Notify("Pilih nama titik ukur dulu, lalu tekan CARI TITIK DI BORNEO", Color.FromArgb(70, 60, 20));
			return;
		}
		string perangkat = (_sesi.Merk + " " + _sesi.Tipe).Trim();
		if (!BorneoTitikFokus.Terbuka())
		{
			Notify("BORNEO SCHEMATIC belum terbuka — tekan BUKA BORNEO dulu, lalu ulangi CARI TITIK", Color.FromArgb(90, 40, 40));
			return;
		}
		_cariJalan = true;
		_cariMulai = Environment.TickCount64;
		TutupBingkaiTitik();
		SetCariBorneo(false, $"▶ MENCARI DI BORNEO… {CariSisaDetik(_cariMulai)} dtk");
		Notify("BORNEO SCHEMATIC sudah terbuka — mencari titik " + nama + (perangkat.Length > 0 ? " di " + perangkat + "…" : "…"), Color.FromArgb(24, 90, 60));
		AlatUkurTab.SpeakAms("Mencari titik " + nama + " di Borneo. Tombol CARI TITIK nonaktif sampai pencarian selesai.");
		bool dimulai = BorneoTitikFokus.Sorot(nama, (ok, rects) =>
		{
			try
			{
				BeginInvoke(new Action(() => SelesaiCariBorneo(ok, rects, nama)));
			}
			catch
			{
			}
		});
		if (!dimulai)
		{
			_cariJalan = false;
			PerbaruiKesiapan();
			Notify("Nama titik tidak bisa dicari — pilih nama titik dari daftar, lalu ulangi", Color.FromArgb(90, 40, 40));
			AlatUkurTab.SpeakAms("Nama titik tidak bisa dicari. Pilih nama titik dari daftar, lalu tekan CARI TITIK DI BORNEO lagi.");
		}
	}

	/// <summary>
	/// Not found only notifies. Found draws one overlay per rectangle and records the name, so the
	/// frames close on save, decline or a change of point.
	/// </summary>
	private void SelesaiCariBorneo(bool ok, IReadOnlyList<Rectangle> rects, string nama)
	{
		_cariJalan = false;
		PerbaruiKesiapan();
		if (!ok)
		{
			Notify("BORNEO SCHEMATIC sudah terbuka, tetapi titik " + nama + " tidak ada di dokumen ini — pastikan tab yang benar (mis. CPU VOLT) sedang aktif, lalu ulangi", Color.FromArgb(90, 40, 40));
			AlatUkurTab.SpeakAms("Titik " + nama + " tidak ditemukan di dokumen ini. Pastikan tab yang benar sedang aktif, lalu ulangi CARI TITIK DI BORNEO.");
			return;
		}
		foreach (var rect in rects)
			new BorneoSorotOverlay(rect).Show();
		_bingkaiTitik = nama;
		Notify("Titik " + nama + " ditemukan — dibingkai oranye sampai SIMPAN / TIDAK DISIMPAN", Color.FromArgb(24, 90, 60));
		AlatUkurTab.SpeakAms("Titik " + nama + " ditemukan. Labelnya dibingkai oranye di Borneo. Bingkai tetap ada sampai hasilnya disimpan atau tidak disimpan.");
	}

	/// <summary>
	/// Walks forward from _titikIdx+1, wrapping around, to the first name not yet in _saved.
	/// Example: [A,B,C] with index 0 and B saved selects C. If every name is saved it just advances
	/// by one.
	/// </summary>
	private void MajuTitik()
	{
		TutupBingkaiTitik();
		if (_titikList.Count == 0)
			return;
		var sudah = _saved.Select(r => (r.NamaTitik ?? "").Trim()).ToList();
		for (int step = 1; step <= _titikList.Count; step++)
		{
			int idx = (_titikIdx + step + _titikList.Count) % _titikList.Count;
			string nama = _titikList[idx];
			if (!sudah.Any(s => s.Equals(nama, StringComparison.OrdinalIgnoreCase)))
			{
				_titikIdx = idx;
				if (idx < _cmbTitik.Items.Count)
					_cmbTitik.SelectedIndex = idx;
				_txtTitik.Text = "";
				_txtTitik.Enabled = false;
				if (_pendingRow >= 0 && _pendingRow < _grid.Rows.Count)
					_grid.Rows[_pendingRow].Cells["titik"].Value = nama;
				return;
			}
		}
		_titikIdx = (_titikIdx + 1 + _titikList.Count) % _titikList.Count;
		if (_titikIdx < _cmbTitik.Items.Count)
			_cmbTitik.SelectedIndex = _titikIdx;
		_txtTitik.Enabled = false;
	}

	/// <summary>
	/// Stops polling once names exist. While the catalog returns nothing, it retries on every 1.2 s
	/// tick.
	/// </summary>
	private void MuatTitikMenyusul()
	{
		if (_titikList.Count > 0)
		{
			_tmrTitik.Stop();
			return;
		}
		var baru = SyaratKerjaCatalog.TitikSyarat(_sesi.Syarat, _pasif, AmsToolContext.ArgSoc)
			.Where(t => !string.IsNullOrWhiteSpace(t))
			.Select(t => t.Trim())
			.Where(t => !_titikList.Any(s => s.Equals(t, StringComparison.OrdinalIgnoreCase)))
			.ToList();
		if (baru.Count == 0)
			return;
		foreach (string t in baru)
		{
			_titikList.Add(t);
			_cmbTitik.Items.Insert(Math.Max(0, _cmbTitik.Items.Count - 1), LabelTitik(t));
		}
		if (_lblDaftarTitik != null)
			_lblDaftarTitik.Text = "TITIK UKUR — pilih nama titik di foto ini (Lainnya = isi manual):";
		MajuTitik();
		Notify("TITIK UKUR BORNEO: " + _titikList.Count + " titik dimuat", Color.FromArgb(24, 90, 60));
		_tmrTitik.Stop();
	}

	/// <summary>
	/// Saves the current frame and reading right away, without the phase machine or the dialog. O.L
	/// is refused unless HASIL OL is checked, and a missing name sends focus to the manual box.
	/// </summary>
	private void SaveNow(string mode)
	{
		if (_lastFrame == null)
		{
			AmsNotify.Show(this, "Foto kamera mikroskop belum ada.", "HASIL UKUR", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		bool bukanNilai = !_chkOL.Checked
			&& (AlatUkurTab.LastText.Contains("O.L", StringComparison.OrdinalIgnoreCase) || AlatUkurTab.LastText is "----" or "");
		if (bukanNilai)
		{
			_lblStabil.Text = "O.L — bukan nilai ukur, tidak disimpan";
			_lblStabil.ForeColor = Color.Silver;
			return;
		}
		string titik = NamaTitikEfektif();
		if (titik.Length == 0)
		{
			if (_titikList.Count > 0)
				_cmbTitik.Text = "Lainnya";
			_txtTitik.Enabled = true;
			_txtTitik.Focus();
			Notify("Tulis nama titik ukur dulu, lalu SIMPAN SEKARANG", Color.FromArgb(70, 60, 20));
			return;
		}
		string foto;
		lock (this)
		{
			foto = HasilUkurDb.SaveFoto(_lastFrame, _sesi.NotaId);
		}
		var rec = new HasilUkurRecord
		{
			SesiJenis = _sesi.Jenis,
			SesiMerk = _sesi.Merk,
			SesiTipe = _sesi.Tipe,
			SesiBagian = _cmbUntuk.Text.Trim(),
			NotaId = _sesi.NotaId,
			NamaTitik = titik,
			NilaiTeks = AlatUkurTab.LastText,
			Unit = AlatUkurTab.LastUnit,
			Fungsi = AlatUkurTab.LastFunc
		};
		rec.Nilai = double.TryParse(AlatUkurTab.LastText, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
		rec.FotoPath = foto;
		rec.ModeAmbil = mode;
		HasilUkurDb.Add(rec);
		_saved.Add(rec);
		// Baris tersimpan tetap di atas baris yang menunggu SIMPAN (indeks grid = indeks _saved).
		_grid.Rows.Insert(_saved.Count - 1, rec.NilaiTeks + " " + rec.Unit, ThumbOf(rec.FotoPath), rec.NamaTitik);
		if (_pendingRow >= 0)
			_pendingRow++;
		_txtTitik.Text = "";
		_lblStabil.Text = $"tersimpan ({mode}) — {rec.NilaiTeks} {rec.Unit}";
	}

	/// <summary>
	/// Copies into a 96x64 bitmap so the source file is not kept locked; an unreadable file gives a
	/// blank thumbnail.
	/// </summary>
	private static Image ThumbOf(string fotoPath)
	{
		try
		{
			using var img = Image.FromFile(fotoPath);
			return new Bitmap(img, new System.Drawing.Size(96, 64));
		}
		catch
		{
			return new Bitmap(96, 64);
		}
	}

	private void FillPendingRow(string teks, string unit, string func, double? nilai, double? min, double? max)
	{
		// The frozen photo is preferred over the live frame, and it is written to disk now so the
		// record can point to the file.
		var sumber = _fotoBukti ?? _lastFrame;
		if (_pendingRow < 0 || _pendingRow >= _grid.Rows.Count || sumber == null)
			return;
		_pendingFoto = HasilUkurDb.SaveFoto(sumber, _sesi.NotaId);
		_pendTeks = teks;
		_pendUnit = unit;
		_pendFunc = func;
		_pendNilai = nilai;
		_pendMin = min;
		_pendMax = max;
		var row = _grid.Rows[_pendingRow];
		row.Cells["nilai"].Value = teks + " " + unit;
		(row.Cells["foto"].Value as Image)?.Dispose();
		row.Cells["foto"].Value = ThumbOf(_pendingFoto);
		row.Cells["titik"].Value = NamaTitikEfektif();
	}

	/// <summary>
	/// Empty before any sample, a single text when min and max texts are equal, otherwise
	/// "min–max", for example "1.02–1.10".
	/// </summary>
	private string RangeText
	{
		get
		{
			if (_rangeMaxText.Length == 0)
				return "";
			return _rangeMinText == _rangeMaxText ? _rangeMinText : _rangeMinText + "–" + _rangeMaxText;
		}
	}

	/// <summary>
	/// Rejects short and zero readings, so the probe short that started the window is never
	/// sampled.
	/// </summary>
	private static bool BacaanValid(bool isOL, out double v)
	{
		v = 0d;
		if (isOL)
			return false;
		if (IsShortReading(AlatUkurTab.LastText, AlatUkurTab.LastUnit, AlatUkurTab.LastFunc))
			return false;
		if (IsZeroReading(AlatUkurTab.LastText))
			return false;
		return TryVal(AlatUkurTab.LastText, out v);
	}

	/// <summary>
	/// Returns true if a photo is already frozen, so the first freeze is kept until an offer or
	/// reset disposes it; false when no frame exists yet.
	/// </summary>
	private bool BekukanFoto()
	{
		if (_fotoBukti != null)
			return true;
		if (_lastFrame == null)
			return false;
		lock (this)
		{
			_fotoBukti = (Bitmap)_lastFrame.Clone();
		}
		LogPhase("foto pengukuran dibekukan");
		return true;
	}

	/// <summary>
	/// Returns false only when no photo can be frozen; it returns true whether or not the user
	/// chooses SIMPAN. Setting Confirming before the modal dialog makes each tick during the dialog
	/// return early. The clip is finished with the choice, and its saved path is reported later
	/// through BeginInvoke.
	/// </summary>
	private bool TawarkanSimpan(string titik, string teks, string unit, string func, double? nilai, double? min, double? max, string mode, bool pasif)
	{
		if (!BekukanFoto())
		{
			ClipTitikRekam.Aktif?.Batal();
			Notify("Foto kamera mikroskop belum ada — nilai belum disimpan", Color.FromArgb(70, 60, 20));
			AlatUkurTab.SpeakAms("Foto kamera belum ada. Nilai belum disimpan.");
			return false;
		}
		var klip = ClipTitikRekam.Aktif;
		_cam.Image?.Dispose();
		_cam.Image = (Image)_fotoBukti!.Clone();
		_phase = Phase.Confirming;
		LogPhase($"tawarkan simpan — {titik}: {teks} {unit}");
		klip?.TandaiTawaran();
		AlatUkurTab.SpeakAms($"Pengukuran selesai. {titik}, {teks} {unit}. " + "Apakah hasil ini disimpan?");

		bool simpan;
		using (var dlg = new SimpanUkurForm(_fotoBukti!, titik, teks, unit, func + " · " + _cmbUntuk.Text.Trim(),
			pasif ? "PENGUKURAN PASIF" : "PENGUKURAN AKTIF",
			klip == null ? null : "● Video titik ukur ini ikut tersimpan bila memilih SIMPAN (narator utuh, tanpa suara luar)."))
		{
			simpan = dlg.ShowDialog(this) == DialogResult.OK && dlg.Simpan;
		}

		_pendingVideo = klip == null ? "" : klip.Selesai(simpan, titik, path =>
		{
			if (path == null) return;
			try
			{
				BeginInvoke(new Action(() => Notify("● Video titik ukur tersimpan: " + Path.GetFileName(path), Color.FromArgb(24, 90, 60))));
			}
			catch
			{
			}
		});

		if (simpan)
		{
			FillPendingRow(teks, unit, func, nilai, min, max);
			if (_pendingRow < 0 || _pendingFoto.Length == 0)
			{
				Notify("Foto kamera mikroskop belum ada — nilai belum disimpan", Color.FromArgb(70, 60, 20));
				AlatUkurTab.SpeakAms("Foto kamera belum ada. Nilai belum disimpan.");
			}
			else
			{
				// The point name is written into the grid cell because CommitPendingRow reads the
				// name from there.
				_grid.Rows[_pendingRow].Cells["titik"].Value = titik;
				CommitPendingRow(mode);
				LogPhase($"disimpan — {titik}: {teks} {unit} ({mode})");
				Notify($"Tersimpan — {titik}: {teks} {unit}", Color.FromArgb(24, 90, 60));
				// Runs after the commit so the point just saved is skipped when choosing the next
				// one.
				MajuTitik();
				string berikut = NamaTitikEfektif();
				string ajakan = berikut.Length == 0 ? "" : " Titik berikutnya " + berikut + ". Tekan CARI TITIK DI BORNEO untuk menampilkan titiknya.";
				AlatUkurTab.SpeakAms((pasif
					? $"Nilai stabil 3 detik. {teks} {unit} ({func}) tersimpan."
					: $"Tersimpan. {titik} {_rangeMinText} sampai {_rangeMaxText} {unit}.") + ajakan);
			}
		}
		else
		{
			// Declining removes the pending row and clears all pending fields;
			// LanjutSetelahTawaran then appends a fresh row if measuring is on.
			if (_pendingRow >= 0 && _pendingRow < _grid.Rows.Count)
				_grid.Rows.RemoveAt(_pendingRow);
			_pendingRow = -1;
			_pendingFoto = "";
			_pendTeks = _pendUnit = _pendFunc = "";
			_pendingVideo = "";
			_pendNilai = _pendMin = _pendMax = null;
			LogPhase("tidak disimpan — form tawaran simpan");
			Notify(pasif ? "Tidak disimpan" : "Tidak disimpan — ulangi hubung singkat probe", Color.FromArgb(70, 60, 20));
			AlatUkurTab.SpeakAms(pasif ? "Tidak disimpan." : "Tidak disimpan. Ulangi hubung singkat probe.");
		}
		LanjutSetelahTawaran(pasif);
		return true;
	}

	/// <summary>
	/// Passive with both boxes off returns to WaitShort; every other case returns to WaitProbe
	/// without announcement. Frames and the frozen photo are dropped in both cases.
	/// </summary>
	private void LanjutSetelahTawaran(bool pasif)
	{
		TutupBingkaiTitik();
		_fotoBukti?.Dispose();
		_fotoBukti = null;
		if (_ukurOn && _pendingRow < 0)
			NewMeasureRow();
		if (pasif && !AutoModeOn)
		{
			_phase = Phase.WaitShort;
			_shortSince = DateTime.MinValue;
			_readyForContact = false;
			_lblStabil.Text = "pengukuran aktif — menunggu deteksi kontak (1 detik)...";
			_lblStabil.ForeColor = Color.Silver;
			return;
		}
		BeginProbeWait(false);
	}

	private void TawarkanSimpanRange(string titik)
	{
		string rentang = RangeText;
		if (rentang.Length == 0)
		{
			BeginProbeWait(false);
			return;
		}
		// The midpoint, rounded to 4 decimals, is stored as Nilai next to min and max. Example:
		// 1.02 and 1.10 give 1.06.
		double rata = Math.Round((_rangeMin + _rangeMax) / 2d, 4);
		LogPhase($"rentang {JendelaUkur:0}s — {rentang} {_rangeUnit}; tawarkan simpan");
		if (!TawarkanSimpan(titik, rentang, _rangeUnit, _rangeFunc, rata, _rangeMin, _rangeMax, "pilih-simpan-range-5s", false))
			BeginProbeWait(false);
	}

	/// <summary>
	/// The grid row stays in place and becomes the last saved row, matching the new _saved index;
	/// _pendingRow stays -1 until LanjutSetelahTawaran adds a row.
	/// </summary>
	private void CommitPendingRow(string mode)
	{
		if (_pendingRow < 0 || _pendingRow >= _grid.Rows.Count)
			return;
		var rec = new HasilUkurRecord
		{
			SesiJenis = _sesi.Jenis,
			SesiMerk = _sesi.Merk,
			SesiTipe = _sesi.Tipe,
			SesiBagian = _cmbUntuk.Text.Trim(),
			NotaId = _sesi.NotaId,
			NamaTitik = (_grid.Rows[_pendingRow].Cells["titik"].Value?.ToString() ?? "").Trim(),
			NilaiTeks = _pendTeks,
			Unit = _pendUnit,
			Fungsi = _pendFunc,
			Nilai = _pendNilai,
			NilaiMin = _pendMin,
			NilaiMax = _pendMax,
			FotoPath = _pendingFoto,
			VideoPath = _pendingVideo,
			ModeAmbil = mode
		};
		HasilUkurDb.Add(rec);
		_saved.Add(rec);
		_txtTitik.Text = "";
		_pendingRow = -1;
		_lblStabil.Text = $"tersimpan — {rec.NilaiTeks} {rec.Unit} ({rec.SesiBagian})";
	}
}
