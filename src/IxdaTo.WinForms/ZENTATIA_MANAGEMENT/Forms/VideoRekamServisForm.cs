/*
 * Builds a resizable window that shows up to four video sources in a 2x2 grid, and holds the
 * per-slot state used to record them. Each cell has its own source picker, on/off toggle, and zoom
 * and width-crop buttons. A bottom bar holds record, pause, stop, live-streaming, layout,
 * audio-source and microphone controls. The constructor first works out the save folder and the
 * case data, falling back to a local database lookup keyed on the file name prefix. It then
 * creates the controls and wires each to a handler of this partial class by slot index 0 to 3,
 * which also indexes every parallel per-slot array. Finally it starts a 66 ms timer that drives
 * PumpFrames, registers a static current-instance reference and detects cameras once the window is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using OpenCvSharp;
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using ZENTATIA_MANAGEMENT.ProgramServis;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;

namespace ZENTATIA_MANAGEMENT.Forms
{
    public sealed partial class VideoRekamServisForm : Form
    {
        /// <summary>
        /// Daftar file video yang berhasil direkam.
        /// </summary>
        public List<string> RecordedPaths { get; } = new List<string>();

        /// <summary>
        /// The combined frame is two cells across and two down, so 1280 = 2 × 640 and 960 = 2 ×
        /// 480. These three pairs of sizes must stay consistent with each other and with _quadCols.
        /// </summary>
        private int _quadW = 1280, _quadH = 960;       // ukuran video 2x2: titik 0,0; lalu 640,0; lalu 0,480; lalu 640,480
        private int _quadCellW = 640, _quadCellH = 480; // ukuran 1 sel (grid 2x2)
        private int _quadCols = 2;     // jumlah kolom grid video: 2 = 2x2, 1 = 1x1 (satu kamera besar)
        /// <summary>
        /// Together with _quadCellRow this maps a slot index to its grid position, and matches the
        /// cell placement (i % 2, i / 2) in the constructor. For example, slot 2 reads column 0 and
        /// row 1, so with 640x480 cells its pixel origin is (0, 480).
        /// </summary>
        private readonly int[] _quadCellCol = { 0, 1, 0, 1 }; // kolom sel sumber per slot
        private int _asistenAutoSlot = -1;

        private readonly int[] _quadCellRow = { 0, 0, 1, 1 }; // 0,0 kiri atas; 1,0 kanan atas; 0,1 kiri bawah; 1,1 kanan bawah
        private readonly ComboBox[] _cmbCam = new ComboBox[4];
        private readonly PictureBox[] _preview = new PictureBox[4];
        private readonly Button _btnStart = new Button();
        private readonly Button _btnPause = new Button();
        private readonly Button _btnStop = new Button();
        private readonly CheckBox _chkAudio = new CheckBox();
        private readonly ComboBox _cmbMic = new ComboBox();
        private readonly CheckBox _chkMonitor = new CheckBox();
        private readonly ComboBox _cmbSumberAudio = new ComboBox();
        private readonly Label _lblMicMeter = new Label();
        private RecordingMicSettings _micSettings = new RecordingMicSettings();

        private readonly SemaphoreSlim _encodeGate = new SemaphoreSlim(2); // maks. 2 kompresi bersamaan
        private readonly CancellationTokenSource _encodeCts = new CancellationTokenSource(); // tombol BATAL di layar tunggu: membatalkan kompresi yang berjalan
        private float _micPuncakTahan = -120f; // puncak mic terakhir; ditahan sebentar untuk meter
        private readonly List<string> _audioWavs = new List<string>(); // tumpukan WAV sementara (jeda/lanjut bisa lebih dari 1 segmen rekaman)
        private readonly Button _btnTutup = new Button();
        private readonly Control[] _cellHost = new Control[4]; // sel sumber tiap slot
        private readonly CheckBox[] _chkSel = new CheckBox[4];
        /// <summary>
        /// Starts with all four slots listed and a count of 4, matching the four "SEL DI LAYAR"
        /// check boxes, which are all created checked.
        /// </summary>
        private int[] _selAktif = { 0, 1, 2, 3 }; // slot yang dicentang, urut sel
        private int _jumlahSelAktif = 4;
        private readonly Label _lblStatus = new Label();
        private readonly Timer _timer = new Timer();
        private readonly VideoCapture[] _caps = new VideoCapture[4];
        /// <summary>
        /// Every slot starts at -1 here and in _camIndex, a value no zero-based device or screen
        /// index can take.
        /// </summary>
        private readonly int[] _screenIdx = { -1, -1, -1, -1 };
        private readonly int[] _camIndex = { -1, -1, -1, -1 };
        private readonly IntPtr[] _windowHwnd = { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero }; // window aplikasi capture yang diadopsi langsung (tanpa VideoCapture)
        private readonly string[] _windowTitle = new string[4];
        private readonly string[] _windowProc = new string[4];  // nama proses sumber
        private readonly IntPtr[] _thumb = { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
        private readonly IntPtr[] _thumbSrc = { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
        private readonly int[] _thumbBad = { 0, 0, 0, 0 };       // grab gagal berturut-turut
        private readonly DateTime[] _thumbLogAt = new DateTime[4];
        private readonly Size[] _writerSize = new Size[4];
        private readonly int[] _framesWritten = { 0, 0, 0, 0 };
        private readonly int[] _emptyGrabs = { 0, 0, 0, 0 };
        private readonly bool[] _sizeWarned = { false, false, false, false };
        private readonly int[] _reopenTries = { 0, 0, 0, 0 };
        /// <summary>
        /// Per-slot timestamps start at DateTime.MinValue, so any comparison against the current
        /// time treats a slot as never having produced a frame.
        /// </summary>
        private readonly DateTime[] _lastFrameAt = { DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue };
        private readonly Mat[] _lastWritten = new Mat[4];        // frame terakhir yang ditulis: penyegar saat window sumber diam tanpa repaint
        private readonly Mat[] _grabTerakhir = new Mat[4];       // grab terakhir yang berhasil
        private readonly ComboBox _cmbNota = new ComboBox();

        // ── Panel input identitas di samping grid 2x2 ────────────────────
        private readonly Label _lblCustomName = new Label();
        private readonly TextBox _txtCustomName = new TextBox();
        private readonly Label _lblNotaInfo = new Label();
        private readonly Label _lblKondisi = new Label();
        private readonly NumericUpDown _numEstimasi = new NumericUpDown();
        private readonly ComboBox _cmbEstimasiUnit = new ComboBox();
        private readonly TextBox _txtEstimasiAlasan = new TextBox();
        private readonly Button _btnWaKonfirmasi = new Button();
        private readonly List<AnalisaRow> _analisaRows = new List<AnalisaRow>();
        /// <summary>
        /// Per-slot flags and factors all start in their neutral state: each camera enabled, zoom
        /// 1.0 (shown as "1.0x" on the cell label) and no width crop.
        /// </summary>
        private readonly bool[] _camEnabled = { true, true, true, true };
        private readonly float[] _zoom = { 1f, 1f, 1f, 1f };
        private readonly float[] _wide = { 0f, 0f, 0f, 0f }; // 0 = penuh; >0 = crop lebar (kanan+kiri)
        private readonly Button[] _btnWideM = new Button[4];
        private readonly Button[] _btnWideP = new Button[4];
        /// <summary>
        /// Caches a pair of Mats under a string key. Each entry owns two native OpenCV buffers.
        /// </summary>
        private readonly Dictionary<string, (Mat x, Mat y)> _wideMaps = new Dictionary<string, (Mat, Mat)>();
        private readonly Label[] _lblZoom = new Label[4];
        private readonly Button[] _btnToggle = new Button[4];
        private readonly VideoWriter[] _writers = new VideoWriter[4];
        /// <summary>
        /// Holds one output path per slot, while _quadPath holds a single path for the combined
        /// grid output; it starts empty rather than null.
        /// </summary>
        private readonly string[] _recordPaths = new string[4];
        private string _quadPath = "";
        private readonly Stopwatch _recordSw = new Stopwatch();
        private readonly Button _btnLive = new Button();
        private readonly Button _btnLiveSetup = new Button();
        /// <summary>
        /// Takes the shared live-stream session object from the composition root when the form is
        /// constructed. Live settings are loaded once at the same time and kept in _liveSettings.
        /// </summary>
        private readonly ZENTATIA_MANAGEMENT.Modular.FeVideoLiveRtmpSessionAdapter _live
            = ModularComposition.VideoLiveRtmpFe;
        private VideoLiveRtmpSettings _liveSettings = VideoLiveRtmpSettings.Load();
        /// <summary>
        /// _suppressSel lets code change a slot's combo box without the change being remembered in
        /// _prevSelIndex. The SelectedIndexChanged handler still opens the camera, but it skips
        /// storing the new index while the flag is set.
        /// </summary>
        private readonly bool[] _suppressSel = { false, false, false, false };
        private readonly int[] _prevSelIndex = new int[4];
        /// <summary>
        /// All parameters besides saveDir are optional. Text values are trimmed and default to
        /// empty strings, except defaultWhatsApp, which stays null when blank.
        /// </summary>
        public VideoRekamServisForm(string saveDir, string fileNameBase = null, string defaultWhatsApp = null, string nota = null, string merk = null, string tipe = null, string kerusakan = null, string mediaPhase = null)
        {
            // A null phase defaults to "ANALISA" before being passed through SafeNotaName. The
            // cleaned phase also chooses the subfolder below.
            _mediaPhase = ServisDokStore.SafeNotaName(mediaPhase ?? "ANALISA");
            _generalDir = saveDir;
            string notaTrim = (nota ?? "").Trim();
            // With a non-blank nota, media goes to the folder PhaseDir builds for that nota and
            // phase. Otherwise it goes straight into saveDir. The raw saveDir is kept separately
            // in _generalDir either way.
            _saveDir = notaTrim.Length > 0
                ? ZENTATIA_MANAGEMENT.ProgramServis.ServisDokStore.PhaseDir(notaTrim, _mediaPhase)
                : saveDir;
            // Creates the target folder up front, including any missing parents; an existing
            // folder is left as it is.
            System.IO.Directory.CreateDirectory(_saveDir);
            // The title bar and the nota fallback below both read this built name, not the raw
            // fileNameBase argument.
            _fileNameBase = BuildFileNameBase(fileNameBase);
            _defaultWhatsApp = string.IsNullOrWhiteSpace(defaultWhatsApp) ? null : defaultWhatsApp.Trim();
            _nota = (nota ?? "").Trim();
            _merk = (merk ?? "").Trim();
            _tipe = (tipe ?? "").Trim();
            _kerusakan = (kerusakan ?? "").Trim();
            // Kalau nota/merk/tipe/kerusakan belum dikasih, coba resolve from filename prefix.
            if (string.IsNullOrWhiteSpace(_nota) && !string.IsNullOrWhiteSpace(_fileNameBase))
            {
                // Takes the text before the first underscore as a candidate nota, for example
                // "ABC123" from "ABC123_depan". A name with no underscore yields the whole name.
                string maybeNota = _fileNameBase.Split('_')[0].Trim();
                // Names beginning with "video-" in any letter case are not treated as a nota, so
                // no database lookup is made for them.
                if (!string.IsNullOrWhiteSpace(maybeNota) && !maybeNota.StartsWith("video-", StringComparison.OrdinalIgnoreCase))
                {
                    // Any exception from the lookup is swallowed, so a database problem only
                    // leaves the fields blank and never stops the window from opening.
                    try
                    {
                        LocalServisRecord local = LocalServisDb.FindForCase(null, maybeNota);
                        if (local != null)
                        {
                            // Prefers the record's NomerKasus, then NoNota, and falls back to the
                            // prefix itself when FirstNonEmpty gives null. Merk, tipe and
                            // kerusakan are filled only where the caller left them blank, so
                            // passed values win.
                            _nota = FirstNonEmpty(local.NomerKasus, local.NoNota) ?? maybeNota;
                            if (string.IsNullOrWhiteSpace(_merk)) _merk = (local.Merk ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(_tipe)) _tipe = (local.Type ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(_kerusakan)) _kerusakan = (local.Kerusakan ?? "").Trim();
                        }
                    }
                    catch { }
                }
            }
            // Without a file name base the title shows a generic multi-camera caption; otherwise
            // it shows that name.
            Text = string.IsNullOrWhiteSpace(_fileNameBase) ? "Rekam Video Pengerjaan (multi kamera)" : "Rekam Video — " + _fileNameBase;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            // The starting client area is 900x754, and the window cannot be shrunk below 720x560.
            ClientSize = new Size(900, 754);
            MinimumSize = new Size(720, 560);
            Font = new Font("Segoe UI", 9f);

            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 158, Padding = new Padding(8, 6, 8, 6) };
            _pnlBottomBar = pnlBottom;
            // Bar bawah: TableLayoutPanel 4 kolom — kolom status Fill (melebar mengikuti form); kolom sisi AutoSize.
            TableLayoutPanel layBottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            // Column 1 takes 100 percent of the remaining width so the status label absorbs any
            // resize, while the button columns keep their natural widths.
            layBottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layBottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layBottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layBottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The two button rows share the leftover height equally. The two extra AutoSize rows
            // fit the cell-selection strip and the microphone strip.
            layBottom.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            layBottom.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            layBottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layBottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // RowCount is raised from 2 to 4 so the four RowStyles added above each get a row.
            // Rows 2 and 3 receive controls further down.
            layBottom.RowCount = 4; // baris 3 (sel di layar) & 4 (mikrofon)

            _btnStart.Text      = "● REKAM SEMUA";
            _btnStart.Font      = new Font("Verdana", 9f, FontStyle.Bold);
            _btnStart.ForeColor = Color.DarkRed;
            _btnStart.FlatStyle = FlatStyle.Flat;
            _btnStart.Size      = new Size(140, 34);
            _btnStart.Margin    = new Padding(0, 2, 6, 2);
            // Only REKAM SEMUA starts enabled. Pause and stop are created disabled and are enabled
            // elsewhere in this partial class.
            _btnStart.Click    += (_, _) => { StartRecord(); };

            _btnStop.Text      = "■ STOP & SIMPAN";
            _btnStop.Font      = new Font("Verdana", 9f, FontStyle.Bold);
            _btnStop.ForeColor = Color.DarkGreen;
            _btnStop.FlatStyle = FlatStyle.Flat;
            _btnStop.Enabled   = false;
            _btnStop.Size      = new Size(150, 34);
            _btnStop.Margin    = new Padding(0, 2, 6, 2);
            _btnStop.Click    += (_, _) => { StopRecord(); };

            _btnPause.Text      = "PAUSE";
            _btnPause.Font      = new Font("Verdana", 9f, FontStyle.Bold);
            _btnPause.ForeColor = Color.DarkOrange;
            _btnPause.FlatStyle = FlatStyle.Flat;
            _btnPause.Enabled   = false;
            _btnPause.Visible   = true;
            // AutoSize is off and the minimum size equals the size, so the button stays 120x34
            // whatever text it is given later.
            _btnPause.AutoSize  = false;
            _btnPause.MinimumSize = new Size(120, 34);
            _btnPause.Size      = new Size(120, 34);
            _btnPause.Margin    = new Padding(0, 2, 6, 2);
            _btnPause.Click    += (_, _) => { TogglePause(); };

            _lblStatus.AutoSize  = false;
            _lblStatus.Dock      = DockStyle.Fill;
            _lblStatus.ForeColor = Color.DimGray;
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            _lblStatus.Text      = "Pilih kamera…";
            _lblStatus.Margin    = new Padding(4, 2, 4, 2);

            Button btnRefresh = new Button { Text = "⟳ KAMERA", Font = new Font("Segoe UI", 8f) };
            btnRefresh.FlatStyle = FlatStyle.Flat;
            btnRefresh.Size = new Size(90, 34);
            btnRefresh.Margin = new Padding(0, 2, 6, 2);
            // The refresh handler is async and awaits the same detection that runs when the window
            // is first shown.
            btnRefresh.Click += async (_, _) => await DetectCamerasAsync();

            _btnTutup.Text = "TUTUP";
            _btnTutup.DialogResult = DialogResult.Cancel;
            _btnTutup.Click += (_, _) => { if (TopLevel) Close(); };   // jendela sendiri (Show): DialogResult.Cancel saja hanya menutup dialog modal
            _btnTutup.FlatStyle = FlatStyle.Flat;
            _btnTutup.Size = new Size(90, 34);
            _btnTutup.Margin = new Padding(0, 2, 0, 2);

            _btnLive.Text = "LIVE = 1) STREAMING VIDEO SERVICE DATABASE CHAT  2) Live sosial media lain (FB/YT/RTMP). BAGIKAN WA setelah opsi 1.";
            _btnLive.Font = new Font("Verdana", 9f, FontStyle.Bold);
            _btnLive.ForeColor = Color.DarkBlue;
            _btnLive.FlatStyle = FlatStyle.Flat;
            _btnLive.Size = new Size(140, 34);
            _btnLive.Margin = new Padding(0, 2, 6, 2);
            // LIVE toggles the session through ToggleLive, while RTMP / KEY only opens the
            // settings editor.
            _btnLive.Click += (_, _) => { ToggleLive(); };

            _btnLiveSetup.Text = "RTMP / KEY";
            _btnLiveSetup.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _btnLiveSetup.FlatStyle = FlatStyle.Flat;
            _btnLiveSetup.Size = new Size(150, 34);
            _btnLiveSetup.Margin = new Padding(0, 2, 6, 2);
            _btnLiveSetup.Click += (_, _) => EditLiveSettings();

            Label lblLiveSel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "LIVE = pilih tujuan (1=VIDEO STREAMING SERVICE DATABASE CHAT). RTMP/KEY tetap di tombol kanan.",
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 2, 0, 2),
            };
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty,
                Padding = Padding.Empty, Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            _chkAudio.Text      = "REKAM SUARA";
            _chkAudio.Font      = new Font("Verdana", 8f, FontStyle.Bold);
            _chkAudio.ForeColor = Color.DarkSlateBlue;
            _chkAudio.AutoSize  = true;
            // Checked is set before the CheckedChanged handler is attached, so this default does
            // not overwrite the status text during construction.
            _chkAudio.Checked   = true;  // rekam suara ke video — default nyala, tapi tetap opsional
            _chkAudio.Margin    = new Padding(0, 9, 10, 2);
            _chkAudio.CheckedChanged += (_, _) => _lblStatus.Text = _chkAudio.Checked ? "Rekam suara aktif — narator/suara PC ikut ke video." : "Rekam suara nonaktif — video tanpa audio.";

            // Replaces the default settings object created by the field initializer with the saved
            // one. This has to happen before the audio source, monitor and mic controls read from
            // it below.
            _micSettings = RecordingMicSettings.Load();
            _cmbMic.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbMic.Font = new Font("Segoe UI", 8.25f);
            _cmbMic.Width = 200;
            _cmbMic.Margin = new Padding(0, 5, 6, 2);
            // The microphone list is rebuilt each time the drop-down opens, so devices plugged in
            // after the window opened can still be chosen.
            _cmbMic.DropDown += (_, _) => IsiDaftarMic();
            _cmbMic.SelectedIndexChanged += (_, _) =>
            {
                // Items that are not MicItem are ignored. A selected item's blank Id is stored
                // as-is and reported as following the Windows default device.
                if (_cmbMic.SelectedItem is not MicItem item) return;
                _micSettings.DeviceId = item.Id; // id perangkat, bukan index
                _micSettings.Save();
                _lblStatus.Text = string.IsNullOrWhiteSpace(item.Id)
                    ? "Mic mengikuti default Windows."
                    : "Mic dipilih: " + item.Name;
            };
            // Fills the list once at startup as well, so the box is not empty before its first
            // drop-down.
            IsiDaftarMic();
            // Preset sumber suara: PC+MIK / MIK / PC.
            _cmbSumberAudio.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbSumberAudio.Font = new Font("Segoe UI", 8.25f);
            _cmbSumberAudio.Width = 165;
            _cmbSumberAudio.Margin = new Padding(0, 5, 6, 2);
            _cmbSumberAudio.Items.AddRange(new object[] { "SUARA PC + MIK", "MIK SAJA (RINGAN)", "SUARA PC SAJA" });
            // Maps the stored text to an index: "MIK" gives 1, "PC" gives 2, and any other value
            // gives 0 ("SUARA PC + MIK"). The handler below maps back the same way and writes
            // "PC+MIK" for index 0, so saving and loading agree.
            _cmbSumberAudio.SelectedIndex = _micSettings.AudioSource switch { "MIK" => 1, "PC" => 2, _ => 0 };
            // Attached after SelectedIndex is set above, so loading the saved preset does not
            // re-save it or change the status text. Each later user change is saved immediately.
            _cmbSumberAudio.SelectedIndexChanged += (_, _) =>
            {
                _micSettings.AudioSource = _cmbSumberAudio.SelectedIndex switch { 1 => "MIK", 2 => "PC", _ => "PC+MIK" };
                _micSettings.Save();
                _lblStatus.Text = _cmbSumberAudio.SelectedIndex switch
                {
                    1 => "Hanya mikrofon yang direkam — suara PC (narator) TIDAK ikut.",
                    2 => "Hanya suara PC yang direkam — narator utuh, suara luar (mikrofon) mati.",
                    _ => "Suara PC + mikrofon direkam berdua lalu dicampur."
                };
            };

            _chkMonitor.Text      = "DENGARKAN MIC";
            _chkMonitor.Font      = new Font("Verdana", 8f, FontStyle.Bold);
            _chkMonitor.ForeColor = Color.DarkSlateBlue;
            _chkMonitor.AutoSize  = true;
            // The saved monitor flag is applied before the handler is attached, for the same
            // reason as the audio source box.
            _chkMonitor.Checked   = _micSettings.Monitor;
            _chkMonitor.Margin    = new Padding(0, 9, 10, 2);
            // Persists the monitor choice on every toggle; the status text tells the user the mic
            // is heard only when the source includes the mic.
            _chkMonitor.CheckedChanged += (_, _) =>
            {
                _micSettings.Monitor = _chkMonitor.Checked;
                _micSettings.Save();
                _lblStatus.Text = _chkMonitor.Checked
                    ? "Mic didengar di speaker — hanya bila sumber memuat MIK; suara PC tetap terekam. Kecilkan volume supaya tidak umpan."
                    : "Mic tidak didengar di speaker — suara PC (narator) tetap terekam.";
            };

            _lblMicMeter.Text      = "MIC ---";
            _lblMicMeter.Font      = new Font("Consolas", 8.25f, FontStyle.Bold);
            _lblMicMeter.ForeColor = Color.Gray;
            _lblMicMeter.AutoSize  = true;
            _lblMicMeter.Margin    = new Padding(0, 9, 6, 2);

            // Controls in this row appear left to right in the order added: audio check box,
            // record, pause, stop, then the folder button.
            flow.Controls.Add(_chkAudio);
            flow.Controls.Add(_btnStart);
            flow.Controls.Add(_btnPause);
            flow.Controls.Add(_btnStop);

            Button btnFolderV = new Button { Text = "📁 BUKA FOLDER", Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
            btnFolderV.FlatStyle = FlatStyle.Flat;
            btnFolderV.ForeColor = Color.SteelBlue;
            btnFolderV.Size = new Size(120, 34);
            btnFolderV.Margin = new Padding(0, 2, 6, 2);
            btnFolderV.Click += (_, _) => OpenVideoFolder();
            flow.Controls.Add(btnFolderV);

            FlowLayoutPanel flowLive = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty, Padding = Padding.Empty,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            flowLive.Controls.Add(_btnLive);
            flowLive.Controls.Add(_btnLiveSetup);

            // Row 0 holds the main buttons, status, refresh and close. Row 1 holds the live
            // buttons, and the live hint label spans columns 1 and 2.
            layBottom.Controls.Add(flow, 0, 0);
            layBottom.Controls.Add(_lblStatus, 1, 0);
            layBottom.Controls.Add(btnRefresh, 2, 0);
            layBottom.Controls.Add(_btnTutup, 3, 0);
            layBottom.Controls.Add(flowLive, 0, 1);
            layBottom.Controls.Add(lblLiveSel, 1, 1);
            layBottom.SetColumnSpan(lblLiveSel, 2);

            Button btnPresentasi = new Button
            {
                Text = "PRESENTASI",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Teal,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(110, 34),
                Margin = new Padding(0, 2, 0, 2),
            };
            // PRESENTASI sits in column 3 of row 1, under TUTUP, and passes this form to
            // PresentasiFullscreenForm.Open.
            btnPresentasi.Click += (_, _) => PresentasiFullscreenForm.Open(this);
            layBottom.Controls.Add(btnPresentasi, 3, 1);

            pnlBottom.Controls.Add(layBottom);

            FlowLayoutPanel flowTata = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 0)
            };
            flowTata.Controls.Add(new Label { Text = "SEL DI LAYAR", AutoSize = true, Margin = new Padding(0, 8, 6, 0),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold) });
            // Creates one check box per slot, labelled 1 to 4 and all checked. Every change
            // rebuilds the cell layout through SusunTataLetakSel.
            for (int i = 0; i < 4; i++)
            {
                var chk = new CheckBox { Text = (i + 1).ToString(), Checked = true, AutoSize = true,
                    Margin = new Padding(0, 7, 8, 0), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
                chk.CheckedChanged += (_, _) => SusunTataLetakSel();
                _chkSel[i] = chk;
                flowTata.Controls.Add(chk);
            }
            // The two layout presets are async handlers and are awaited inside the click lambdas.
            Button btnRapi1 = new Button { Text = "◱ 1 VIEW THERMAL (PENUH)", Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Size = new Size(190, 30), Margin = new Padding(6, 2, 0, 0) };
            btnRapi1.Click += async (_, _) => await PasangThermal1View();
            flowTata.Controls.Add(btnRapi1);
            Button btnRapi2 = new Button { Text = "◱ 2 VIEW THERMAL + INJEKSI", Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Size = new Size(210, 30), Margin = new Padding(6, 2, 0, 0) };
            btnRapi2.Click += async (_, _) => await PasangThermalInjeksi2View();
            flowTata.Controls.Add(btnRapi2);
            flowTata.Controls.Add(new Label { Text = "Centang kamera yang mau dipakai — urutannya mengikuti nomor sel. Tombol hanya di layar, tidak ikut terekam.", AutoSize = true,
                Margin = new Padding(12, 8, 0, 0), ForeColor = Color.DimGray, Font = new Font("Segoe UI", 8f, FontStyle.Italic) });
            // The cell-selection strip spans all four columns of row 2, and the microphone strip
            // below spans all four columns of row 3.
            layBottom.Controls.Add(flowTata, 0, 2);
            layBottom.SetColumnSpan(flowTata, 4);

            FlowLayoutPanel flowMikrofon = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 0)
            };
            flowMikrofon.Controls.Add(new Label { Text = "MIKROFON", AutoSize = true, Margin = new Padding(0, 8, 6, 0),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold) });
            flowMikrofon.Controls.Add(_cmbSumberAudio);
            flowMikrofon.Controls.Add(_cmbMic);
            flowMikrofon.Controls.Add(_chkMonitor);
            flowMikrofon.Controls.Add(_lblMicMeter);
            layBottom.Controls.Add(flowMikrofon, 0, 3);
            layBottom.SetColumnSpan(flowMikrofon, 4);

            // The preview grid is kept in _tblQuad so other methods can rearrange it. Its four
            // cells start at an equal 50 percent width and height.
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
                Padding = new Padding(6), Margin = Padding.Empty,
            };
            _tblQuad = grid;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // Builds one cell per slot. Each cell's combo box, preview, zoom label and buttons are
            // stored at the same index in the per-slot arrays.
            for (int i = 0; i < 4; i++)
            {
                // The cell is a Panel with a 28-pixel header docked on top, a 26-pixel button
                // strip docked at the bottom, and the preview filling the rest.
                Panel cell = new Panel { Dock = DockStyle.Fill, Margin = new Padding(4), Padding = Padding.Empty };

                Panel header = new Panel { Dock = DockStyle.Top, Height = 28, Padding = Padding.Empty };
                Button btnToggle = new Button { Text = "ON", Font = new Font("Segoe UI", 7.5f, FontStyle.Bold) };
                btnToggle.FlatStyle = FlatStyle.Flat;
                btnToggle.BackColor = Color.FromArgb(220, 255, 220);
                btnToggle.ForeColor = Color.DarkGreen;
                btnToggle.Dock = DockStyle.Right;
                btnToggle.Width = 58;
                _btnToggle[i] = btnToggle;
                // The combo box fills the header, while the ON button is docked right with a fixed
                // width of 58.
                ComboBox cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
                _cmbCam[i] = cmb;
                header.Controls.Add(cmb);
                header.Controls.Add(btnToggle);

                PictureBox pb = new PictureBox
                {
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.Black,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Dock = DockStyle.Fill
                };
                _preview[i] = pb;

                Label lblZ = new Label
                {
                    Text = "1.0x", ForeColor = Color.White, BackColor = Color.FromArgb(160, 0, 0, 0),
                    Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
                    AutoSize = false, Size = new Size(64, 22), Anchor = AnchorStyles.Bottom | AnchorStyles.Left
                };
                _lblZoom[i] = lblZ;
                Button btnZm = new Button { Text = "−", ForeColor = Color.White, BackColor = Color.FromArgb(200, 30, 30, 30) };
                btnZm.FlatStyle = FlatStyle.Flat;
                btnZm.Size = new Size(28, 22);
                btnZm.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                Button btnZp = new Button { Text = "+", ForeColor = Color.White, BackColor = Color.FromArgb(200, 30, 30, 30) };
                btnZp.FlatStyle = FlatStyle.Flat;
                btnZp.Size = new Size(26, 22);
                btnZp.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                Button btnWm = new Button { Text = "W−", ForeColor = Color.White, BackColor = Color.FromArgb(200, 30, 30, 30), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 6.5f, FontStyle.Bold), Size = new Size(30, 22), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
                _btnWideM[i] = btnWm;
                Button btnWp = new Button { Text = "W+", ForeColor = Color.White, BackColor = Color.FromArgb(200, 30, 30, 30), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 6.5f, FontStyle.Bold), Size = new Size(30, 22), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
                _btnWideP[i] = btnWp;
                // With RightToLeft flow the first control added is the rightmost one, so the strip
                // reads W−, W+, −, 1.0x, + from left to right.
                FlowLayoutPanel zoomLegend = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom, Height = 26, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty,
                    Padding = new Padding(0, 2, 2, 0),
                };
                // Added to the strip in reverse order so that the flow direction above shows them
                // in their intended order.
                zoomLegend.Controls.Add(btnZp);
                zoomLegend.Controls.Add(lblZ);
                zoomLegend.Controls.Add(btnZm);
                zoomLegend.Controls.Add(btnWp);
                zoomLegend.Controls.Add(btnWm);
                // Copies the loop counter because lambdas in a for loop share one variable.
                // Without the copy every handler would run after the loop ends and see 4.
                int slot = i;
                // Zoom buttons pass steps of ±0.5 and width buttons pass steps of ±0.1 to SetZoom
                // and SetWide. What ranges those steps are clamped to is decided there.
                btnZm.Click += (_, _) => SetZoom(slot, -0.5f);
                btnZp.Click += (_, _) => SetZoom(slot, 0.5f);
                btnWm.Click += (_, _) => SetWide(slot, -0.1f);
                btnWp.Click += (_, _) => SetWide(slot, 0.1f);

                // The Fill control is added first: WinForms docks controls in reverse order of
                // addition, so the header and strip claim their edges before the preview takes the
                // remaining space.
                cell.Controls.Add(pb);
                cell.Controls.Add(zoomLegend);
                cell.Controls.Add(header);
                // Every selection change reopens the slot's source first, then records the index
                // as the slot's previous choice unless suppression is on for that slot.
                cmb.SelectedIndexChanged += (_, _) => { OpenCamera(slot); if (!_suppressSel[slot]) _prevSelIndex[slot] = cmb.SelectedIndex; };
                btnToggle.Click += (_, _) => ToggleCam(slot);

                // Places slot i at column i % 2 and row i / 2, the same layout that _quadCellCol
                // and _quadCellRow hold.
                grid.Controls.Add(cell, i % 2, i / 2);
                _cellHost[i] = cell;
            }

            // The grid is added first for the same docking reason as the cell contents, so the
            // nota panel and the bottom bar take their space before the grid fills what is left.
            Controls.Add(grid);
            _pnlNotaPanel = BuildNotaPanel();
            Controls.Add(_pnlNotaPanel);
            Controls.Add(pnlBottom);

            // Applies the passed nota through SetNota after the panel exists. If SetNota throws,
            // only the trimmed nota is kept and the window still opens.
            if (notaTrim.Length > 0)
            {
                // This uses notaTrim from the argument, not _nota, so a nota found through the
                // file name prefix is not applied here.
                try { SetNota(notaTrim); }
                catch { _nota = notaTrim; }
            }
            // Pressing Esc clicks TUTUP, which closes the window whether it was opened as a modal
            // dialog or as a separate window.
            CancelButton = _btnTutup;

            // 1000 / 66 is about 15 ticks per second. Every tick calls PumpFrames on the UI
            // thread, and the timer is only configured here; starting it is left to other code.
            _timer.Interval = 66;  // preview ~15fps
            _timer.Tick += (_, _) => PumpFrames();

            // Publishes this instance through the static Current property. The FormClosed handler
            // below releases it again.
            Current = this;

            // Auto-enumerate kamera begitu window muncul
            Shown += async (_, _) => await DetectCamerasAsync();
            // Closing goes through OnCloseWhileEncoding first. After the window has closed, the
            // static reference is cleared.
            FormClosing += OnCloseWhileEncoding;
            // Lepas referensi statis saat jendela ditutup.
            FormClosed += (_, _) =>
            {
                // The reference is cleared only if it still points to this window, so closing an
                // older window never clears the reference held by a newer one.
                if (ReferenceEquals(_current, this)) _current = null;
            };
        }

    }
}
