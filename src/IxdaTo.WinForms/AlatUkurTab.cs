/*
 * Builds a docked multimeter tab that connects a meter over serial or TCP and shows each reading
 * as a large value, unit, mode flags and a gauge. Each reading from SanwaMeterDevice is marshalled
 * to the UI thread and passes through OnReading, which updates the static last-reading fields, the
 * rate label, the buzzer, the mode warning and the display, and then calls CheckAsistenShort.
 * CheckAsistenShort opens a centred prompt after three consecutive low ohm or diode readings. A
 * single overlay panel hosts three cards (prompt, assistant panel, low-limit warning), and the
 * display stops refreshing while that overlay is visible. A static single-slot speech queue,
 * served by one background thread, speaks notices, and newer text replaces text not yet spoken.
 * SiapkanSyaratKerja sets the work mode that decides which results form the SIMPAN HASIL UKUR
 * button opens and whether a live meter is required first.
 */
using System.IO.Ports;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

/// <summary>
/// Tab ALAT UKUR — panel modern ala multimeter: tipe alat (Sanwa CD800a)
/// + protokol (TCP port 8090 via ESP32 atau COM).
/// </summary>
public sealed class AlatUkurTab : UserControl
{
    /// <summary>Rekaman video tampilkan panel ASISTEN.</summary>
    public static bool ShowAsistenInVideo { get; private set; } = false;

    /// <summary>
    /// Returns a new bitmap of the gauge as currently drawn, which the caller must dispose. It
    /// returns null when the gauge is under 50 pixels in width or height, or when drawing throws.
    /// </summary>
    public System.Drawing.Bitmap? SnapshotGauge()
    {
        try
        {
            if (_gauge.Width < 50 || _gauge.Height < 50) return null;
            var bmp = new Bitmap(_gauge.Width, _gauge.Height);
            _gauge.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
            return bmp;
        }
        catch { return null; }
    }

    private readonly DeviceManager _deviceManager;
    private SanwaMeterDevice? _device;
    /// <summary>
    /// Static copies of the latest reading. OnReading writes them on every frame, even while HOLD
    /// or the overlay freezes the display, so they track the meter rather than the screen. "----"
    /// with LastAt at MinValue means no reading has arrived yet, and MeterTersambung relies on both
    /// values.
    /// </summary>
    public static string LastText = "----", LastUnit = "", LastFunc = "";
    public static DateTime LastAt = DateTime.MinValue;
    private readonly ComboBox _cmbMode = new();
    private readonly TextBox _txtHost = new();
    private readonly ComboBox _cmbPort = new();
    private readonly Button _btnConnect = new();
    private readonly Button _btnHold = new();
    private readonly Button _btnSave = new();
    private readonly Label _lblFunction = new();
    private readonly Label _lblValue = new();
    private readonly Label _lblUnit = new();
    private readonly Label _flagAc = new(), _flagDc = new(), _flagAuto = new(), _flagHold = new();
    private readonly Label _flagRel = new(), _flagBatt = new(), _lblRate = new();
    private readonly TextBox _txtLog = new();
    private readonly MeterGaugePanel _gauge = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Modes ("DIODE", "OHM") that CheckModeWarn has already warned about, compared
    /// case-insensitively. Each mode's warning card therefore appears once per tab instance.
    /// </summary>
    private readonly HashSet<string> _warnedModes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every low reading pushes this 500 ms into the future. The beep loop in UpdateBuzzer runs
    /// until the time passes, so beeping stops about half a second after the last low reading.
    /// </summary>
    private DateTime _buzUntil = DateTime.MinValue;
    /// <summary>
    /// Set while a beep loop is running, so repeated low readings only extend _buzUntil instead of
    /// starting more loops.
    /// </summary>
    private bool _buzActive;
    /// <summary>
    /// Local display freeze toggled by the HOLD button. It is separate from the meter's own HOLD
    /// flag, which SetFlags shows.
    /// </summary>
    private bool _holdLocal;
    /// <summary>
    /// Text and classification of the reading that triggered the prompt. The prompt's Yes button
    /// passes them, together with _pendingReading, to ShowAsistenPanel.
    /// </summary>
    private string _pendingBacaan = "", _pendingJenis = "";
    private readonly AsistenShortSetting _asSet = AsistenShortSetting.Load();
    private Panel? _asistenCard, _askCard, _warnCard;
    private Label? _lblAsistenTitle;
    private Panel? _askOverlay;
    private Label? _askText, _warnText;
    private NumericUpDown? _numO, _numD;
    private MeterReading? _pendingReading;
    /// <summary>
    /// Number of consecutive low readings. Any reading that is not low, or any skipped check,
    /// resets it to zero.
    /// </summary>
    private int _lowCount;
    /// <summary>
    /// Time of the last prompt. CheckAsistenShort waits at least max(5, JedaDetik) seconds after it
    /// before prompting again.
    /// </summary>
    private DateTime _lastPrompt = DateTime.MinValue;
    /// <summary>
    /// True from the moment a prompt is queued with BeginInvoke until it has been shown. This keeps
    /// CheckAsistenShort from queuing a second one in between.
    /// </summary>
    private bool _promptOpen;
    private MeterReading? _lastReading;
    private HasilUkurForm? _hasilUkur;
    /// <summary>
    /// Set by SiapkanSyaratKerja for passive modes. When set, BukaHasilUkurDiminta refuses to open
    /// a results form until MeterTersambung is true.
    /// </summary>
    private bool _perluMeterDulu;
    private HasilUkurPasifForm? _hasilPasif;
    private string _syaratMode = "";
    private readonly Button _btnHasil = new();
    /// <summary>
    /// _frameCount and _rateSince form a rate counter: frames are counted until at least one second
    /// has passed, and then the count is shown and reset.
    /// </summary>
    private int _frameCount;
    private DateTime _rateSince = DateTime.Now;
    /// <summary>
    /// Points to the most recently constructed tab and is set in the constructor.
    /// </summary>
    public static AlatUkurTab? Current { get; private set; }

    // Narator: satu antrean ucapan, didaftar via StartSpeechThread.
    private static string? _speechPending;
    /// <summary>
    /// Initial count 0 and maximum 1 means at most one wake-up can be pending. This matches the
    /// single _speechPending slot.
    /// </summary>
    private static readonly SemaphoreSlim _speechSignal = new(0, 1);
    private static readonly object _speechLock = new();
    private static Thread? _speechThread;
    /// <summary>
    /// Narration starts from the saved Suara setting. SpeakAms checks this flag, and AturNarator
    /// changes it.
    /// </summary>
    private static bool _narator = AsistenShortSetting.Load().Suara;
    /// <summary>
    /// Greater than zero while the worker is inside TtsService.SpeakAsync. It is read with Volatile
    /// and changed with Interlocked because SedangBicara is read from other threads.
    /// </summary>
    private static int _bicara;
    internal static bool NaratorAktif => _narator;

    /// <summary>
    /// Sets the flag first, then persists it and ignores save failures. Turning narration off
    /// clears pending and playing speech. Turning it on speaks a confirmation, which only passes
    /// SpeakAms because _narator is already true by then.
    /// </summary>
    internal static void AturNarator(bool aktif)
    {
        _narator = aktif;
        try
        {
            var setting = AsistenShortSetting.Load();
            setting.Suara = aktif;
            setting.Save();
        }
        catch { }
        if (!aktif)
        {
            ClearSpeechQueue();
            return;
        }
        SpeakAms("Narator aktif.");
    }

    /// <summary>
    /// True while text is being spoken or while text is still waiting in the slot, so callers can
    /// wait for the narrator to fall silent.
    /// </summary>
    internal static bool SedangBicara
    {
        get
        {
            if (System.Threading.Volatile.Read(ref _bicara) > 0) return true; // sedang menghasilkan suara
            try { lock (_speechLock) return _speechPending != null; } catch { return false; }
        }
    }

    /// <summary>
    /// Ucapkan teks lewat TTS Edge — satu antrean, tidak tumpang-tindih.
    /// </summary>
    internal static void SpeakAms(string text)
    {
        // Nothing is queued while narration is off, and blank text is dropped before the worker
        // thread is created.
        if (!_narator) return;
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // The worker is created lazily under the lock, so concurrent first calls start only
            // one thread. Two quick calls before the worker wakes leave only the second text, so
            // only that one is spoken.
            lock (_speechLock)
            {
                _speechThread ??= StartSpeechThread();
                _speechPending = text;                    // teks terbaru menang
            }
            // Jika worker sudah punya 1 ucapan antre, Release kedua menimbulkan SemaphoreFullException;
            // jangan biarkan itu melempar ke pemanggil.
            try { _speechSignal.Release(); }
            catch (SemaphoreFullException) { /* worker memang sudah akan membaca _speechPending ini */ }
        }
        catch { }
    }

    /// <summary>
    /// Empties the slot so a pending wake-up finds null and skips it, then asks TtsService to stop
    /// whatever is playing.
    /// </summary>
    internal static void ClearSpeechQueue()
    {
        try { lock (_speechLock) _speechPending = null; } catch { }
        TtsService.Stop();
    }

    /// <summary>
    /// Starts the one background speech worker. It waits for a signal, takes the pending text,
    /// speaks it, and falls back to two beeps when speaking throws.
    /// </summary>
    private static Thread StartSpeechThread()
    {
        var t = new Thread(async () =>
        {
            for (; ; )
            {
                // Tunggu ucapan.
                try { await _speechSignal.WaitAsync(); } catch { continue; }
                string? teks;
                // Reading the text, raising _bicara and clearing the slot inside one lock means
                // SedangBicara never sees a moment where the text is neither pending nor counted
                // as speaking.
                lock (_speechLock) { teks = _speechPending; if (teks != null) Interlocked.Increment(ref _bicara); _speechPending = null; }
                // A null text here means ClearSpeechQueue emptied the slot after Release was
                // called.
                if (teks == null) continue;
                try
                {
                    try
                    {
                        await TtsService.SpeakAsync(teks);
                    }
                    finally
                    {
                        // The decrement sits in finally so that a failed or stopped speech cannot
                        // leave SedangBicara stuck at true.
                        Interlocked.Decrement(ref _bicara);
                    }
                }
                catch { FallbackBeep(); }
            }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    /// <summary>
    /// Two short high beeps used when speech fails. Console.Beep errors are swallowed.
    /// </summary>
    private static void FallbackBeep()
    {
        try { Console.Beep(1800, 140); Console.Beep(1800, 140); } catch { }
    }

    /// <summary>
    /// Builds four stacked rows: a connection bar, an assistant settings bar, a reading panel with
    /// the log and rate line, and the gauge filling the rest. It also builds a hidden overlay
    /// holding three cards, then fills the COM list and applies the initial mode.
    /// </summary>
    public AlatUkurTab(DeviceManager deviceManager)
    {
        _deviceManager = deviceManager;
        Current = this;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(18, 24, 38);
        ForeColor = Color.White;

        var top = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = BackColor };
        // x accumulates left positions across the connection bar. Each control advances it by its
        // width plus a 6-pixel gap.
        int x = 8;
        _cmbMode.SetBounds(x, 8, 90, 24);
        _cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbMode.Items.AddRange(new object[] { "WiFi/TCP", "Serial" });
        _cmbMode.SelectedIndex = 0;
        // Index 0 is TCP and index 1 is serial. RefreshModeVisibility shows either the host box or
        // the COM list to match.
        _cmbMode.SelectedIndexChanged += (_, _) => RefreshModeVisibility();
        x += 96;
        _txtHost.SetBounds(x, 8, 130, 24);
        // The host box starts from the saved meter host. ScanEsp32Async overwrites it and saves it
        // again when it finds a device.
        _txtHost.Text = WifiNet.AmsDeviceConfig.LoadMeterHost();
        x += 136;
        _cmbPort.SetBounds(x, 8, 90, 24);
        _cmbPort.DropDownStyle = ComboBoxStyle.DropDownList;
        x += 96;
        var btnRefresh = new Button { Text = "Refresh COM", Width = 88, Height = 24, Left = x, Top = 8, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        x += 94;
        var btnScan = new Button { Text = "SCAN ESP32", Width = 96, Height = 24, Left = x, Top = 8, ForeColor = Color.Black, BackColor = Color.FromArgb(140, 220, 255) };
        // The scan is awaited on the UI thread's context, so the log and host box updates after
        // the scan run on the UI thread.
        btnScan.Click += async (_, _) => await ScanEsp32Async();
        x += 102;
        btnRefresh.Click += (_, _) => RefreshPorts();
        _btnConnect.Text = "Connect";
        _btnConnect.ForeColor = Color.Black;
        _btnConnect.BackColor = Color.FromArgb(230, 230, 235);
        _btnConnect.SetBounds(x, 8, 90, 24);
        x += 96;
        _btnConnect.Click += async (_, _) => await ToggleConnectAsync();
        _btnHold.Text = "HOLD";
        _btnHold.ForeColor = Color.Black;
        _btnHold.BackColor = Color.FromArgb(230, 230, 235);
        _btnHold.SetBounds(x, 8, 70, 24);
        x += 76;
        _btnHold.Click += (_, _) => ToggleHold();
        _btnSave.Text = "Simpan ke Nota";
        _btnSave.ForeColor = Color.Black;
        _btnSave.BackColor = Color.FromArgb(230, 230, 235);
        _btnSave.SetBounds(x, 8, 120, 24);
        _btnSave.Enabled = false;
        _btnSave.Click += (_, _) => SaveSnapshot();
        x += 126;
        var btnPustaka = new Button { Text = "PUSTAKA JALUR", Width = 120, Height = 24, Left = x, Top = 8, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        btnPustaka.Click += (_, _) => PustakaJalurForm.ShowLibrary(FindForm());
        x += 126;
        // Label tombol mengikuti syarat kerja (ditetapkan dari MANAJEMEN SERVIS) — lihat SiapkanSyaratKerja.
        _btnHasil.Text = "SIMPAN HASIL UKUR";
        _btnHasil.Width = 150;
        _btnHasil.Height = 24;
        _btnHasil.Left = x;
        _btnHasil.Top = 8;
        _btnHasil.ForeColor = Color.Black;
        _btnHasil.BackColor = Color.FromArgb(140, 220, 255);
        // What this button opens depends on _syaratMode and _perluMeterDulu; see
        // BukaHasilUkurDiminta.
        _btnHasil.Click += (_, _) => BukaHasilUkurDiminta();
        top.Controls.AddRange(new Control[] { _cmbMode, _txtHost, _cmbPort, btnRefresh, btnScan, _btnConnect, _btnHold, _btnSave, btnPustaka, _btnHasil });
        // DarkBtn replaces the light colours set above on every button in the bar, including
        // btnRefresh, btnScan and btnPustaka.
        foreach (var b in top.Controls.OfType<Button>()) DarkBtn(b);

        // Bar asisten ringkas — cek short-to-ground / resistansi rendah.
        var asBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(24, 32, 50) };
        var chkAs = new CheckBox
        {
            Text = "AKTIFKAN BANTUAN",
            Left = 8,
            Top = 7,
            Width = 140,
            Checked = _asSet.Aktif,
            ForeColor = Color.White
        };
        var lblAmbangOhm = new Label { Text = "Ambang ohm (Ω) <", Left = 156, Top = 9, AutoSize = true };
        // Saved thresholds are clamped into the control's range, because assigning an out-of-range
        // Value to a NumericUpDown throws.
        var numO = new NumericUpDown
        {
            Left = 266,
            Top = 6,
            Width = 70,
            DecimalPlaces = 1,
            Increment = 0.5M,
            Minimum = 0,
            Maximum = 1000,
            Value = (decimal)Math.Clamp(_asSet.AmbangOhm, 0, 1000)
        };
        // The assistant-bar controls are kept in fields so GantiAmbangDialog can push new values
        // back into them.
        _numO = numO;
        var lblAmbangDiode = new Label { Text = "Ambang dioda (mV) <", Left = 346, Top = 9, AutoSize = true };
        var numD = new NumericUpDown
        {
            Left = 476,
            Top = 6,
            Width = 70,
            DecimalPlaces = 0,
            Increment = 10,
            Minimum = 0,
            Maximum = 3000,
            Value = (decimal)Math.Clamp(_asSet.AmbangDiodeMv, 0, 3000)
        };
        _numD = numD;
        var chkRekam = new CheckBox
        {
            Text = "PEREKAMAN ASISTEN",
            Left = 556,
            Top = 7,
            Width = 150,
            Checked = ShowAsistenInVideo,
            ForeColor = Color.White
        };
        // Besides setting the static flag, the lambda tells the recording form, if one is open, to
        // include or exclude the assistant panel.
        chkRekam.CheckedChanged += (_, _) =>
        {
            ShowAsistenInVideo = chkRekam.Checked;
            ZENTATIA_MANAGEMENT.Forms.VideoRekamServisForm.Current?.SetAsistenInVideo(chkRekam.Checked);
        };
        var btnAsk = new Button { Text = "Tanya Jalur...", Left = 712, Top = 5, Width = 110, Height = 24, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        // Writes all three controls into the shared settings object and saves it. Each of the
        // three change handlers calls it, so any edit persists immediately.
        void SaveAs()
        {
            _asSet.Aktif = chkAs.Checked;
            _asSet.AmbangOhm = (double)numO.Value;
            _asSet.AmbangDiodeMv = (double)numD.Value;
            _asSet.Save();
        }
        chkAs.CheckedChanged += (_, _) => SaveAs();
        numO.ValueChanged += (_, _) => SaveAs();
        numD.ValueChanged += (_, _) => SaveAs();
        // Opens the assistant panel for the last received values without a prompt. _lastReading is
        // only updated for displayed readings, so it can be older than LastText.
        btnAsk.Click += (_, _) => ShowAsistenPanel(LastText + " " + LastUnit + " (" + LastFunc + ")", _lastReading, "tanya jalur");
        var btnSetBoard = new Button { Text = "Simpan sebagai nilai board normal", Left = 828, Top = 5, Width = 210, Height = 24, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        // The dialog receives _lastReading, which is null before any reading has been displayed.
        btnSetBoard.Click += (_, _) =>
        {
            using var dlg = new SimpanBoardNormalForm(_lastReading);
            dlg.ShowDialog(FindForm());
        };
        var btnDataBoard = new Button { Text = "Data Board Normal", Left = 1044, Top = 5, Width = 130, Height = 24, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        var chkBuz = new CheckBox
        {
            Text = "BUZZER",
            Left = 1180,
            Top = 7,
            Width = 80,
            Checked = _asSet.Buzzer,
            ForeColor = Color.White
        };
        // The buzzer flag is read per reading in UpdateBuzzer, so toggling it takes effect on the
        // next frame.
        chkBuz.CheckedChanged += (_, _) => { _asSet.Buzzer = chkBuz.Checked; _asSet.Save(); };
        asBar.Controls.Add(chkBuz);
        var chkSuara = new CheckBox
        {
            Text = "SUARA",
            Left = 1264,
            Top = 7,
            Width = 70,
            Checked = NaratorAktif,
            ForeColor = Color.White
        };
        // Suara is saved here and again inside AturNarator, which also starts or stops narration.
        chkSuara.CheckedChanged += (_, _) =>
        {
            _asSet.Suara = chkSuara.Checked;
            _asSet.Save();
            AturNarator(chkSuara.Checked);
        };
        asBar.Controls.Add(chkSuara);
        btnDataBoard.Click += (_, _) =>
        {
            using var dlg = new DataBoardNormalForm();
            dlg.ShowDialog(FindForm());
        };
        // Local helper that gives each flag label its text, bold font and right margin, and
        // returns the same label so it can be added inline.
        Label MkFlag(Label l, string t) { l.Text = t; l.AutoSize = true; l.Margin = new Padding(0,0,14,0); l.Font = new Font("Segoe UI", 10f, FontStyle.Bold); return l; }
        asBar.Controls.Add(btnSetBoard);
        asBar.Controls.Add(btnDataBoard);
        asBar.Controls.AddRange(new Control[] { chkAs, lblAmbangOhm, numO, lblAmbangDiode, numD, chkRekam, btnAsk });
        foreach (var b in asBar.Controls.OfType<Button>()) DarkBtn(b);

        // Reading panel: the flag row docks on top, the function label at the bottom, and the
        // value area fills the middle.
        var reading = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.FromArgb(8, 12, 22), Padding = new Padding(16) };

        var flags = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 26, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        flags.Controls.Add(MkFlag(_flagAc, "AC"));
        flags.Controls.Add(MkFlag(_flagDc, "DC"));
        flags.Controls.Add(MkFlag(_flagAuto, "AUTO"));
        flags.Controls.Add(MkFlag(_flagHold, "HOLD"));
        flags.Controls.Add(MkFlag(_flagRel, "REL"));
        flags.Controls.Add(MkFlag(_flagBatt, "⏻ LOW BATT"));
        var valueArea = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        _lblValue.Text = "----";
        _lblValue.AutoSize = false;
        _lblValue.Dock = DockStyle.Fill;
        _lblValue.TextAlign = ContentAlignment.MiddleRight;
        _lblValue.Font = new Font("Consolas", 44, FontStyle.Bold);
        _lblValue.ForeColor = Color.FromArgb(120, 255, 160);
        _lblUnit.Text = "";
        _lblUnit.AutoSize = false;
        _lblUnit.Dock = DockStyle.Right;
        _lblUnit.Width = 120;
        _lblUnit.TextAlign = ContentAlignment.MiddleCenter;
        _lblUnit.Font = new Font("Segoe UI", 26, FontStyle.Bold);
        _lblUnit.ForeColor = Color.FromArgb(120, 255, 160);
        _lblFunction.Text = "SANWA CD800a";
        _lblFunction.Dock = DockStyle.Bottom;
        _lblFunction.Height = 24;
        _lblFunction.TextAlign = ContentAlignment.MiddleLeft;
        _lblFunction.Font = new Font("Segoe UI", 10);
        _lblFunction.ForeColor = Color.FromArgb(140, 150, 170);
        // Urutan "Last inserted = first inside": value layar atas, unit kanan, kode fungsi bawah.
        valueArea.Controls.Add(_lblValue);
        valueArea.Controls.Add(_lblUnit);
        reading.Controls.Add(valueArea);
        reading.Controls.Add(flags);
        reading.Controls.Add(_lblFunction);

        _lblRate.Text = "frame: 0";
        _lblRate.Dock = DockStyle.Bottom;
        _lblRate.Height = 24;
        _lblRate.TextAlign = ContentAlignment.MiddleLeft;
        _lblRate.Padding = new Padding(12, 0, 0, 0);
        _lblRate.ForeColor = Color.FromArgb(140, 150, 170);

        _txtLog.Multiline = true;
        _txtLog.ReadOnly = true;
        _txtLog.ScrollBars = ScrollBars.Vertical;
        _txtLog.Dock = DockStyle.Bottom;
        _txtLog.Height = 110;
        _txtLog.Font = new Font("Consolas", 8.5f);
        _txtLog.BackColor = Color.FromArgb(24, 32, 50);
        _txtLog.ForeColor = Color.FromArgb(180, 200, 230);

        // Overlay asisten jalur (cek open/short/jalur on-board).
        _askOverlay = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(10, 14, 24) };
        _askCard = new Panel { Size = new Size(560, 240), BackColor = Color.FromArgb(24, 32, 50), BorderStyle = BorderStyle.FixedSingle, Visible = false };
        _askCard.Controls.Add(new Label { Text = "ASISTEN PENGUKURAN", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Color.FromArgb(255, 210, 120) });
        _askText = new Label { Dock = DockStyle.Top, Height = 120, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11), ForeColor = Color.White, Padding = new Padding(16, 4, 16, 0) };
        _askCard.Controls.Add(_askText);
        var askRow = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = _askCard.BackColor };
        var btnYes = new Button { Text = "Ya", Width = 160, Height = 34, Left = 130, Top = 10, ForeColor = Color.Black, Font = new Font("Segoe UI", 10, FontStyle.Bold), BackColor = Color.FromArgb(120, 255, 160) };
        var btnNo = new Button { Text = "Tidak", Width = 160, Height = 34, Left = 300, Top = 10, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235), Font = new Font("Segoe UI", 10) };
        // Yes hides the prompt but keeps the overlay, then opens the assistant panel for the
        // stored pending reading.
        btnYes.Click += (_, _) => { _askCard.Visible = false; ShowAsistenPanel(_pendingBacaan, _pendingReading, _pendingJenis); };
        // No hides both the prompt card and the overlay, so display updates resume on the next
        // reading.
        btnNo.Click += (_, _) => { _askCard.Visible = false; _askOverlay.Visible = false; Log("[ASISTEN] teknisi menolak bantuan."); };
        askRow.Controls.Add(btnYes);
        askRow.Controls.Add(btnNo);
        _askCard.Controls.Add(askRow);
        _askOverlay.Controls.Add(_askCard);

        // Panel ASISTEN besar (aktif saat Ya).
        _asistenCard = new Panel { Size = new Size(720, 560), BackColor = Color.FromArgb(24, 32, 50), BorderStyle = BorderStyle.FixedSingle, Visible = false };
        var askTitle = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = _asistenCard.BackColor };
        _lblAsistenTitle = new Label { Text = "ASISTEN", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(255, 210, 120) };
        var btnClose = new Button { Text = "Tutup", Dock = DockStyle.Right, Width = 70, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        btnClose.Click += (_, _) => CloseAsistenPanel();
        askTitle.Controls.Add(_lblAsistenTitle);
        askTitle.Controls.Add(btnClose);
        _asistenCard.Controls.Add(askTitle);
        _askOverlay.Controls.Add(_asistenCard);

        // Kartu "batas bawah" — jadi kartu panel di overlay TENGAH, bukan pojok.
        _warnCard = new Panel { Size = new Size(560, 250), BackColor = Color.FromArgb(24, 32, 50), BorderStyle = BorderStyle.FixedSingle, Visible = false };
        _warnCard.Controls.Add(new Label { Text = "BATAS BAWAH PENGUKURAN", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Color.FromArgb(255, 210, 120) });
        _warnText = new Label { Dock = DockStyle.Top, Height = 130, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11), ForeColor = Color.White, Padding = new Padding(16, 4, 16, 0) };
        _warnCard.Controls.Add(_warnText);
        var warnRow = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = _warnCard.BackColor };
        var btnAmb = new Button { Text = "GANTI AMBANG", Width = 160, Height = 34, Left = 118, Top = 10, ForeColor = Color.Black, Font = new Font("Segoe UI", 10, FontStyle.Bold), BackColor = Color.FromArgb(120, 255, 160) };
        var btnKeep = new Button { Text = "LANJUTKAN", Width = 160, Height = 34, Left = 292, Top = 10, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235), Font = new Font("Segoe UI", 10) };
        // A confirmed threshold dialog saves new values. The warning card closes in either case.
        btnAmb.Click += (_, _) => GantiAmbangDialog();
        btnKeep.Click += (_, _) => CloseWarnCard();
        warnRow.Controls.Add(btnAmb);
        warnRow.Controls.Add(btnKeep);
        _warnCard.Controls.Add(warnRow);
        _askOverlay.Controls.Add(_warnCard);
        // Card overlay dipasang absolut di tengah — jangan ditarik ke Dock=Fill.
        // Center semua card overlay setiap kali ukuran/visibility overlay berubah.
        _warnCard.VisibleChanged += (_, _) => CenterOverlayCards();
        // Cards have no Dock, so they are re-centred on overlay resize and whenever a card is
        // shown or hidden.
        _askOverlay.Resize += (_, _) => CenterOverlayCards();
        _askCard.VisibleChanged += (_, _) => CenterOverlayCards();
        _asistenCard.VisibleChanged += (_, _) => CenterOverlayCards();

        // Dock order: Fill dulu (terakhir supaya dapat sisa ruang), baru Bottom/Top.
        Controls.Add(_gauge);
        Controls.Add(_lblRate);
        Controls.Add(_txtLog);
        Controls.Add(reading);
        Controls.Add(asBar);
        Controls.Add(top);
        // Added last, the overlay starts at the back of the z-order. Every path that shows it
        // calls BringToFront so it covers the other panels.
        Controls.Add(_askOverlay);

        // Fills the COM list, applies the TCP/serial visibility for index 0, and dims every flag
        // before any reading arrives.
        RefreshPorts();
        RefreshModeVisibility();
        SetFlags(false, false, false, false, false, false);
    }

    /// <summary>
    /// Siapkan alat ukur sebelum prosedur kerja dimulai dari MANAJEMEN SERVIS.
    /// Selektor meter tetap tangan teknisi, tapi AMS sekarang menyatakan mode yang wajib dipilih.
    /// </summary>
    public void SiapkanSyaratKerja(string mode)
    {
        // Unknown modes are ignored, and the button label and _syaratMode keep their previous
        // values.
        if (!SyaratKerjaCatalog.Ada(mode)) return;
        _syaratMode = mode;
        var label = SyaratKerjaCatalog.Judul(mode);
        // Label ringkas: "PENGUKURAN CPU HWS" → "CPU HWS", "PENGUKURAN PASIF" → "PASIF"
        var shortLabel = label.Replace("SYARAT KERJA ", "").Replace("PENGUKURAN ", "");
        _btnHasil.Text = "SIMPAN HASIL UKUR · " + shortLabel;
        // The button widens to fit its new label plus 28 pixels of padding, and is never narrower
        // than 210 pixels.
        _btnHasil.Width = Math.Max(210, TextRenderer.MeasureText(_btnHasil.Text, _btnHasil.Font).Width + 28);
        var bitmapPasif = SyaratKerjaCatalog.Normalize(mode) == "PASIF-BITMAP";
        // Passive covers the normalized modes PASIF-BITMAP and PASIF, and any mode when the
        // context's SyaratPasif flag is set.
        var pasif = bitmapPasif || SyaratKerjaCatalog.Normalize(mode) == "PASIF" || ZENTATIA_MANAGEMENT.AmsToolContext.SyaratPasif;
        // The suffix is added only when the mode names a component or is passive. Passive modes
        // then get the bitmap or diode/ohm note, and the others get the voltage/current note.
        Log("Dari MANAJEMEN SERVIS: " + label + (SyaratKerjaCatalog.KomponenDari(mode) != null || pasif ? (pasif ? (bitmapPasif ? " (PASIF UNIVERSAL — BITMAP)" : " (PASIF — DIODA/OHM)") : " (AKTIF — TEGANGAN/ARUS)") : "") + ". Hubungkan AMS dulu (Connect / SCAN ESP32), lalu tekan " + _btnHasil.Text + ".");
        if (ZENTATIA_MANAGEMENT.AmsToolContext.ArgSyaratRelFile.Length > 0)
            Log("TITIK UKUR mengikuti rel Borneo dari MS — daftar dibaca saat " + _btnHasil.Text + " ditekan, jadi tunggu VOLTAGES selesai terbaca.");
        if (pasif)
        {
            // Passive work needs live readings, so from here on the results button checks
            // MeterTersambung before opening anything.
            _perluMeterDulu = true;
            if (bitmapPasif) Log("MODE PASIF UNIVERSAL: setelah meter terhubung, tekan " + _btnHasil.Text + " — tabel pin dari dokumen BITMAP VALUE SANWA CD800A terbuka. Pilih satu IC/komponen, ukur, lalu pilih IC berikutnya.");
            else if (SyaratKerjaCatalog.Normalize(mode) is "CPU" or "UFS" or "EMMC" or "NAND") Log("MODE DIODA: putar selektor SANWA CD800a ke DIODA (ikon ⏵|), probe hitam tetap di GND. Setelah meter terhubung, tekan " + _btnHasil.Text + " — TITIK UKUR berupa tombol tabel pin dari BITMAP Borneo.");
            else Log("MODE DIODA: putar selektor SANWA CD800a ke DIODA (ikon ⏵|), probe hitam tetap di GND. Setelah meter terhubung, tekan " + _btnHasil.Text + " — TITIK UKUR berisi titik HARDWARE SOLUTION / konektor baterai.");
        }
    }

    /// <summary>
    /// Keeps a single non-modal passive results window. A second request restores and activates the
    /// existing window instead of creating another.
    /// </summary>
    private void BukaHasilPasif()
    {
        if (_hasilPasif != null && !_hasilPasif.IsDisposed)
        {
            _hasilPasif.Activate();
            if (_hasilPasif.WindowState == FormWindowState.Minimized) _hasilPasif.WindowState = FormWindowState.Normal;
            return;
        }
        // Tanpa modal.
        _hasilPasif = new HasilUkurPasifForm();
        _hasilPasif.Show(FindForm());
    }

    /// <summary>Tombol label per-syarat — ukur dulu baru klik. Buka form input hasil.</summary>
    private void BukaHasilUkurDiminta()
    {
        // The check uses the static last-reading fields. A reading more than 4 seconds old, or
        // none at all, blocks the form and triggers a spoken and a dialog warning.
        if (_perluMeterDulu && !MeterTersambung())
        {
            Log("SIMPAN HASIL UKUR ditahan — meter belum terhubung.");
            SpeakAms("Meter belum terhubung. Hubungkan meter dulu, lalu tekan simpan hasil ukur.");
            AmsNotify.Show(
                FindForm(),
                "Meter belum terhubung.\n\n" +
                "Klik Connect atau SCAN ESP32 di ALAT UKUR sampai bacaan meter muncul, lalu tekan SIMPAN HASIL UKUR lagi.",
                "ALAT UKUR — METER BELUM TERHUBUNG",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        // Passive bitmap mode always uses the passive form, even when a general results window is
        // already open.
        if (SyaratKerjaCatalog.Normalize(_syaratMode) == "PASIF-BITMAP")
        {
            BukaHasilPasif();
            return;
        }
        if (SyaratKerjaCatalog.Ada(_syaratMode)) BukaHasilUkurSyaratKerja(_syaratMode);
        else BukaHasilUkur();
    }

    /// <summary>
    /// Counts as connected when a reading arrived less than 4 seconds ago and it was not the
    /// placeholder. For example, a reading at 10:00:00 counts until 10:00:04, and an overload
    /// reading ("O.L") also counts.
    /// </summary>
    private static bool MeterTersambung()
    {
        return LastAt != DateTime.MinValue && (DateTime.Now - LastAt).TotalSeconds < 4 && LastText != "----";
    }

    /// <summary>Buka form hasil ukur — bila sudah terbuka, aktifkan yang ada.</summary>
    private void BukaHasilUkur(HasilUkurSession? sesi = null, IReadOnlyList<string>? titik = null)
    {
        if (_hasilUkur != null && !_hasilUkur.IsDisposed)
        {
            _hasilUkur.Activate();
            if (_hasilUkur.WindowState == FormWindowState.Minimized) _hasilUkur.WindowState = FormWindowState.Normal;
            return;
        }
        if (sesi == null)
        {
            using var setup = new HasilUkurSetupForm();
            if (setup.ShowDialog(FindForm()) != DialogResult.OK || setup.Session == null) return;
            sesi = setup.Session;
        }
        // When no point list is passed, the session's own points are used, but only if it has any.
        if (titik == null && sesi.Titik.Count > 0) titik = sesi.Titik;
        _hasilUkur = new HasilUkurForm(sesi, titik);
        _hasilUkur.Show(FindForm());
    }

    /// <summary>Buka form hasil dengan daftar titik khusus syarat kerja (mis. HWS), bukan daftar umum.</summary>
    public void BukaHasilUkurSyaratKerja(string mode)
    {
        if (!SyaratKerjaCatalog.Ada(mode)) { BukaHasilUkur(); return; }
        if (SyaratKerjaCatalog.Normalize(mode) == "PASIF-BITMAP") { BukaHasilPasif(); return; }
        var eff = ZENTATIA_MANAGEMENT.AmsNota.EffectiveDevice();
        var argMerk = (ZENTATIA_MANAGEMENT.AmsToolContext.ArgMerk ?? "").Trim();
        var argType = (ZENTATIA_MANAGEMENT.AmsToolContext.ArgType ?? "").Trim();
        var modeNorm = SyaratKerjaCatalog.Normalize(mode);
        var titikNorm = SyaratKerjaCatalog.KomponenDari(mode) != null;
        var hws = modeNorm == "HWS";
        var boardPasif = modeNorm == "PASIF" || ZENTATIA_MANAGEMENT.AmsToolContext.SyaratPasif;
        // The pattern binds before &&, so this is true only for a passive board whose mode is CPU,
        // UFS, EMMC or NAND. Those modes start with no points and are marked DariBitmap, so points
        // come from the pin table instead.
        var pasifCpu = boardPasif && modeNorm is "CPU" or "UFS" or "EMMC" or "NAND";
        var titik = pasifCpu
            ? Array.Empty<string>()
            : SyaratKerjaCatalog.TitikSyarat(mode, boardPasif, ZENTATIA_MANAGEMENT.AmsToolContext.ArgSoc);
        // TitikBorneo is used here only for the log message. The point list itself comes from
        // TitikSyarat above.
        var borneo = SyaratKerjaCatalog.TitikBorneo();
        if (borneo.Count > 0) Log("TITIK UKUR: " + borneo.Count + " rel Borneo (skema board) — bukan daftar umum.");
        else if (ZENTATIA_MANAGEMENT.AmsToolContext.ArgSyaratRelFile.Length > 0) Log("TITIK UKUR: rel Borneo belum terbaca — daftar umum dipakai. Setelah VOLTAGES selesai dibaca, buka lagi SIMPAN HASIL UKUR.");
        var sesi = new HasilUkurSession
        {
            Jenis = (eff.Jenis ?? "").Trim(),
            Merk = argMerk.Length > 0 ? argMerk : (eff.Merk ?? "").Trim(),
            Tipe = argType.Length > 0 ? argType : (eff.Type ?? "").Trim(),
            Bagian = hws && ZENTATIA_MANAGEMENT.AmsToolContext.ArgHwsDokumen.Length > 0
                ? "HWS — " + ZENTATIA_MANAGEMENT.AmsToolContext.ArgHwsDokumen
                : SyaratKerjaCatalog.Bagian(mode),
            NotaId = ZENTATIA_MANAGEMENT.AmsNota.Current ?? "",
            Mode = boardPasif ? "PASIF" : "AKTIF",
            Syarat = boardPasif && !titikNorm && !hws ? "" : modeNorm,
            Titik = titik,
            DariBitmap = pasifCpu,
        };
        BukaHasilUkur(sesi, sesi.Titik);
    }

    /// <summary>
    /// Only one address input is visible at a time: the COM list for serial, the host box for TCP.
    /// </summary>
    private void RefreshModeVisibility()
    {
        var isSerial = _cmbMode.SelectedIndex == 1;
        _cmbPort.Visible = isSerial;
        _txtHost.Visible = !isSerial;
    }

    /// <summary>
    /// Re-reads the system port names and selects the first one. With no ports, the list stays
    /// empty and connecting in serial mode logs a prompt instead.
    /// </summary>
    private void RefreshPorts()
    {
        _cmbPort.Items.Clear();
        _cmbPort.Items.AddRange(SerialPort.GetPortNames().Cast<object>().ToArray());
        if (_cmbPort.Items.Count > 0) _cmbPort.SelectedIndex = 0;
    }

    /// <summary>
    /// Scan /24 semua interface IPv4 lokal utk ESP32 SensorBridge yg TCP-listen
    /// di port 8090 (atau port yang tertulis di host).
    /// </summary>
    private async Task ScanEsp32Async()
    {
        var hostRaw = _txtHost.Text.Trim();
        int port = WifiNet.AmsDevicePort;
        int p = hostRaw.LastIndexOf(':');
        if (p > 0 && int.TryParse(hostRaw[(p + 1)..], out var pn)) port = pn;
        Log($"Scan ESP32 di semua subnet (port {port})...");
        var locals = WifiNet.LocalIpv4s();
        var found = new List<string>();
        // At most 64 connection attempts are in flight at once, and each gives up after 500 ms, so
        // a /24 sweep takes roughly four rounds of timeouts.
        var sem = new SemaphoreSlim(64);
        var tasks = new List<Task>();
        foreach (var local in locals)
        {
            // Keeps the first three octets, so each interface is swept as a /24 (host numbers 1 to
            // 254), whatever its real mask is.
            var prefix = string.Join('.', local.ToString().Split('.').Take(3)) + ".";
            for (int i = 1; i <= 254; i++)
            {
                var ip = prefix + i;
                if (ip == local.ToString()) continue; // alamat sendiri dilewati
                tasks.Add(Task.Run(async () =>
                {
                    await sem.WaitAsync();
                    try
                    {
                        using var c = new System.Net.Sockets.TcpClient();
                        using var cts = new CancellationTokenSource(500);
                        await c.ConnectAsync(ip, port, cts.Token);
                        // Probe tasks finish concurrently, so the shared result list is locked on
                        // every add.
                        lock (found) found.Add(ip);
                    }
                    catch { }
                    finally { sem.Release(); }
                }));
            }
        }
        await Task.WhenAll(tasks);
        if (found.Count == 0)
        {
            Log($"ESP32 tidak ditemukan di port {port}. Nyalakan bridge & cek WiFi-nya.");
            return;
        }
        // found[0] is whichever device answered first, not the lowest address. The choice is saved
        // as the meter host.
        _txtHost.Text = found[0] + ":" + port;
        WifiNet.AmsDeviceConfig.SaveMeterHost(_txtHost.Text);
        Log($"ESP32 ditemukan: {string.Join(", ", found)} → host diset {found[0]}");
    }

    /// <summary>
    /// Acts as a toggle. With a device present, it removes it from the manager and resets the
    /// buttons. Otherwise it builds a serial or TCP transport, connects, and registers the device
    /// only on success.
    /// </summary>
    private async Task ToggleConnectAsync()
    {
        if (_device != null)
        {
            _deviceManager.Remove(_device);
            _device = null;
            _btnConnect.Text = "Connect";
            _btnSave.Enabled = false;
            Log("Disconnected.");
            return;
        }
        IDeviceTransport transport;
        string id;
        if (_cmbMode.SelectedIndex == 1)
        {
            if (_cmbPort.SelectedItem == null) { Log("Pilih COM port."); return; }
            id = _cmbPort.SelectedItem.ToString()!;
            // The serial transport opens the selected port at 2400 baud.
            transport = new SerialPortTransport(id, 2400);
        }
        else
        {
            var raw = _txtHost.Text.Trim();
            int port = WifiNet.AmsDevicePort;
            if (raw.LastIndexOf(':') is int p && p > 0 && int.TryParse(raw[(p + 1)..], out var pn))
            { port = pn; raw = raw[..p]; }
            if (string.IsNullOrWhiteSpace(raw)) { Log("Isi IP ESP32."); return; }
            id = $"{raw}:{port}";
            transport = new TcpTransport(raw, port);
        }
        var dev = new SanwaMeterDevice(transport, "sanwa@" + id, "SANWA CD800a");
        // Only device log lines starting with "METER " reach the tab's log.
        dev.LogLine += (_, l) => { if (l.StartsWith("METER ", StringComparison.Ordinal)) Log(l); };
        // Readings arrive from the device's side and are queued onto the UI thread, because
        // OnReading touches controls.
        dev.ReadingReceived += (_, r) => BeginInvoke(() => OnReading(r));
        Log("Connect ke " + id + "...");
        if (await dev.ConnectAsync())
        {
            _device = dev;
            _deviceManager.Add(dev);
            _btnConnect.Text = "Disconnect";
            _btnSave.Enabled = true;
            Log("Connected.");
        }
        else { dev.Dispose(); Log("Gagal connect."); }
    }

    /// <summary>True = &lt;batas bawah custom, short = ≤20% batas.</summary>
    private (bool low, bool shortHit) ClassifyLow(MeterReading r, double v)
    {
        var unit = (r.Unit ?? "").Trim();
        var f = (r.Function ?? "").ToUpperInvariant();
        double mult = unit.StartsWith("M") ? 1_000_000 : unit.StartsWith("k") ? 1_000 : unit.StartsWith("m") ? 0.001 : 1;
        bool diode = f.Contains("DIODE");
        // Ohm mode is detected from the function name or from a unit ending in "O" or "Ω", but
        // only when the function is not diode.
        bool ohm = !diode && (f.Contains("OHM") || unit.EndsWith("O") || unit.EndsWith("Ω"));
        if (diode)
        {
            double mv = Math.Abs(v * mult) * 1000;
            return (mv < _asSet.AmbangDiodeMv, mv <= Math.Max(20, _asSet.AmbangDiodeMv * 0.2));
        }
        if (ohm)
        {
            double o = Math.Abs(v * mult);
            return (o < _asSet.AmbangOhm, o <= Math.Max(2, _asSet.AmbangOhm * 0.2));
        }
        return (false, false);
    }

    /// <summary>Buzzer selama nilai yang terbaca &lt; batas bawah, loop ON/OFF.</summary>
    private void UpdateBuzzer(MeterReading r)
    {
        // The buzzer is skipped when it is disabled, on overload, or when there is no numeric
        // value. Only the low flag matters here, not short.
        if (!_asSet.Buzzer || r.Overload || r.Value == null) return;
        var (low, _) = ClassifyLow(r, r.Value.Value);
        if (!low) return;
        _buzUntil = DateTime.Now.AddMilliseconds(500);
        if (_buzActive) return;
        _buzActive = true;
        // The beep loop runs on a worker thread so the UI thread never blocks. It also stops when
        // the tab is disposed, and clears _buzActive when it ends.
        _ = Task.Run(() =>
        {
            try
            {
                while (DateTime.Now < _buzUntil && !IsDisposed)
                    // Di luar Windows Console.Beep(hz, ms) langsung kembali (loop memutar satu core): lonceng lalu tunggu durasinya.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT) Console.Beep(2600, 80);
                    else { Console.Beep(); Thread.Sleep(80); }
            }
            catch { }
            finally { _buzActive = false; }
        });
    }

    /// <summary>Peringatan saat pertama kali masuk mode dioda/ohm, letakkan di overlay tengah.</summary>
    private void CheckModeWarn(MeterReading r)
    {
        if (_warnCard is null || _warnCard.Visible) return;
        var f = (r.Function ?? "").ToUpperInvariant();
        var u = (r.Unit ?? "").Trim();
        var mode = f.Contains("DIODE") ? "DIODE" : (f.Contains("OHM") || u.EndsWith("O") || u.EndsWith("Ω")) ? "OHM" : null;
        // HashSet.Add returns false for a mode already recorded, which is what limits the card to
        // one showing per mode.
        if (mode is null || !_warnedModes.Add(mode)) return;
        _warnText!.Text = $"Mode {mode} aktif.\nBatas bawah saat ini — " +
                          $"dioda {_asSet.AmbangDiodeMv} mV, ohm {_asSet.AmbangOhm} Ω " +
                          "(terhubung singkat = ≤20% ambang).\n\nGanti batas bawah sebelum melanjutkan?";
        _warnCard.Visible = true;
        _askOverlay!.Visible = true;
        _askOverlay.BringToFront();
        Log("[ASISTEN] peringatan batas bawah mode " + mode + ".");
        // Speech here needs both the saved Suara setting and SpeakAms's own narrator flag.
        if (_asSet.Suara) SpeakAms($"Perhatian. Mode {mode} aktif. Batas bawah dioda {_asSet.AmbangDiodeMv} millivolt, " +
                                   $"ohm {_asSet.AmbangOhm} ohm. Ubah bila perlu.");
    }

    /// <summary>
    /// The overlay is hidden only when neither the prompt card nor the assistant card is still
    /// showing, so closing the warning does not remove an open prompt.
    /// </summary>
    private void CloseWarnCard()
    {
        if (_warnCard != null) _warnCard.Visible = false;
        if (_askCard?.Visible != true && _asistenCard?.Visible != true && _askOverlay != null)
            _askOverlay.Visible = false;
    }

    /// <summary>
    /// Modal dialog with its own copies of the threshold controls. OK saves the values and mirrors
    /// them into the assistant bar. Either way, the warning card is closed afterwards.
    /// </summary>
    private void GantiAmbangDialog()
    {
        using var f = new Form
        {
            Text = "Ganti batas bawah",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(320, 150),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
        };
        f.Controls.Add(new Label { Text = "Ambang ohm (Ω) <", Left = 16, Top = 18, Width = 140 });
        var numO = new NumericUpDown { Left = 170, Top = 14, Width = 110, DecimalPlaces = 1, Increment = 0.5M, Maximum = 1000, Value = (decimal)Math.Clamp(_asSet.AmbangOhm, 0, 1000) };
        f.Controls.Add(numO);
        f.Controls.Add(new Label { Text = "Ambang dioda (mV) <", Left = 16, Top = 52, Width = 140 });
        var numD = new NumericUpDown { Left = 170, Top = 48, Width = 110, Increment = 10, Maximum = 3000, Value = (decimal)Math.Clamp(_asSet.AmbangDiodeMv, 0, 3000) };
        f.Controls.Add(numD);
        var ok = new Button { Text = "Simpan", DialogResult = DialogResult.OK, Left = 170, Top = 96, Width = 110, Height = 30 };
        f.Controls.Add(ok);
        f.AcceptButton = ok;
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            _asSet.AmbangOhm = (double)numO.Value;
            _asSet.AmbangDiodeMv = (double)numD.Value;
            _asSet.Save();
            if (_numO != null) _numO.Value = numO.Value; // ValueChanged menyimpan ulang: nilai dialog, bukan _asSet yang ikut tertimpa
            if (_numD != null) _numD.Value = numD.Value;
            Log($"[ASISTEN] ambang diganti — dioda {_asSet.AmbangDiodeMv} mV, ohm {_asSet.AmbangOhm} Ω.");
        }
        CloseWarnCard();
    }

    /// <summary>
    /// Applies the dark flat look shared by the tab's buttons, including hover and pressed colours.
    /// </summary>
    private static void DarkBtn(Button b)
    {
        b.ForeColor = Color.White;
        b.BackColor = Color.FromArgb(35, 45, 68);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Color.FromArgb(80, 100, 140);
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(55, 70, 105);
        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(45, 60, 95);
    }

    /// <summary>
    /// Can be called from any thread; off the UI thread, it re-posts itself. A null host becomes an
    /// empty string, and the mode switches to TCP so the host box is visible.
    /// </summary>
    public void SetMeterHost(string host)
    {
        if (InvokeRequired) { BeginInvoke(() => SetMeterHost(host)); return; }
        _txtHost.Text = (host ?? "").Trim();
        if (_cmbMode.SelectedIndex != 0) _cmbMode.SelectedIndex = 0;
    }

    /// <summary>
    /// Flips the local freeze, shows it by colouring the HOLD button, and logs the new state.
    /// </summary>
    private void ToggleHold()
    {
        _holdLocal = !_holdLocal;
        _btnHold.BackColor = _holdLocal ? Color.FromArgb(60, 140, 220) : SystemColors.Control;
        Log(_holdLocal ? "Hold lokal ON — display dibekukan." : "Hold lokal OFF.");
    }

    /// <summary>
    /// Runs on the UI thread for every frame. Statics, buzzer and mode warning update first. The
    /// display, gauge, _lastReading and the short check are skipped while the local hold or the
    /// overlay is active.
    /// </summary>
    private void OnReading(MeterReading r)
    {
        _frameCount++;
        // The label shows how many frames arrived since the previous update, including this one.
        // For example, five frames within a 1.02-second window show "frame: 5" with this frame's
        // local time.
        if ((DateTime.Now - _rateSince).TotalSeconds >= 1.0)
        {
            _lblRate.Text = $"frame: {_frameCount} | {r.At.LocalDateTime:HH:mm:ss}";
            _frameCount = 0;
            _rateSince = DateTime.Now;
        }
        // Overload is stored as "O.L" so other readers of the static text see the same marker that
        // the display shows.
        LastText = r.Overload ? "O.L" : r.DisplayText;
        LastUnit = r.Unit;
        LastFunc = r.Function;
        LastAt = DateTime.Now;
        UpdateBuzzer(r);
        CheckModeWarn(r);
        if (_holdLocal) return;
        // Saat overlay asisten aktif, tahan refresh display agar panel jalur tidak ikut bergerak.
        if (_askOverlay != null && _askOverlay.Visible) return;
        _lblValue.Text = string.IsNullOrWhiteSpace(r.DisplayText) ? "----" : r.DisplayText;
        _lblUnit.Text = r.Unit;
        _lblFunction.Text = "SANWA CD800a  ·  " + r.Function;
        SetFlags(r.Ac, r.Dc, r.Auto, r.Hold, r.Rel, r.LowBatt);
        // Overload replaces the value text after the normal assignment. The gauge gets a null
        // value with the "O.L" caption.
        if (r.Overload) _lblValue.Text = "  O.L";
        _gauge.Push(r.Overload ? null : r.Value, r.Unit, r.Overload ? "O.L" : r.DisplayText);
        _lastReading = r;
        // Because this runs after the freeze checks, no new prompt can be raised while held or
        // while the overlay is open.
        CheckAsistenShort(r);
    }

    /// <summary>
    /// Debounces low readings: the third consecutive low reading raises a prompt, but only when at
    /// least max(5, JedaDetik) seconds have passed since the last one. For example, with a 10 Ω
    /// threshold, readings of 4, 3 and 2 Ω prompt on the 2 Ω frame, labelled short because 2 &lt;=
    /// max(2, 2).
    /// </summary>
    private void CheckAsistenShort(MeterReading r)
    {
        if (!_asSet.Aktif || _promptOpen || r.Overload || r.Value == null)
        {
            _lowCount = 0;
            return;
        }
        var (low, shortHit) = ClassifyLow(r, r.Value.Value);
        if (!low) { _lowCount = 0; return; }
        var jenis = shortHit ? "terhubung singkat" : "di bawah batas kustom";
        // When the cooldown below blocks, the counter is not reset, so the next low reading
        // retries as soon as the cooldown ends.
        if (++_lowCount < 3) return; // debounce ~3 frame beruntun
        if ((DateTime.Now - _lastPrompt).TotalSeconds < Math.Max(5, _asSet.JedaDetik)) return;
        _lastPrompt = DateTime.Now;
        _lowCount = 0;
        _promptOpen = true;
        var bacaan = $"{r.DisplayText} {r.Unit} ({r.Function})";
        // The prompt is queued rather than shown inline. After it is shown, _promptOpen is cleared
        // and the cooldown restarts from the display time. The visible overlay then blocks further
        // checks.
        BeginInvoke(() =>
        {
            try { ShowAsistenPrompt(bacaan, r, jenis); }
            finally { _promptOpen = false; _lastPrompt = DateTime.Now; }
        });
    }

    /// <summary>
    /// Stores the reading for the Yes button, chooses short or below-limit wording from jenis,
    /// hides any warning card, and brings the overlay and prompt card to the front.
    /// </summary>
    private void ShowAsistenPrompt(string bacaan, MeterReading? reading, string jenis)
    {
        if (_askOverlay is null || _askText is null) return;
        _pendingBacaan = bacaan;
        _pendingReading = reading;
        _pendingJenis = jenis;
        // Short is detected by the word that CheckAsistenShort puts into jenis, so that wording
        // and this check must change together.
        var isShort = jenis.Contains("singkat");
        _askText.Text = isShort
            ? $"Titik ukur terhubung singkat: {bacaan}.\n\nApakah Anda memerlukan bantuan untuk mengetahui tentang titik ukur tersebut?"
            : $"Titik ukur bernilai di bawah nilai standar bawah kustom: {bacaan} " +
              $"— batas ({_asSet.AmbangDiodeMv} mV dioda / {_asSet.AmbangOhm} Ω).\n\n" +
              $"Apakah Anda memerlukan bantuan untuk mengetahui tentang titik ukur tersebut?";
        _warnCard?.Hide();
        _askOverlay.Visible = true;
        _askOverlay.BringToFront();
        _askCard!.Visible = true;
        _askCard.BringToFront();
        Log($"[ASISTEN] popup tanya tampil: {bacaan} ({jenis})");
        if (_asSet.Suara) SpeakAms(isShort ? "Perhatian. Titik ukur terhubung singkat." : "Perhatian. Titik ukur di bawah batas bawah.");
    }

    /// <summary>Potret overlay asisten full-frame untuk rekaman AMS.</summary>
    public System.Drawing.Bitmap? SnapshotAsistenOverlay()
    {
        var ov = _askOverlay;
        if (ov == null || !ov.Visible || ov.Width < 4 || ov.Height < 4) return null;
        var bmp = new System.Drawing.Bitmap(ov.Width, ov.Height);
        ov.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
        return bmp;
    }

    /// <summary>Card overlay yang tampil selalu di tengah overlay.</summary>
    private void CenterOverlayCards()
    {
        if (_askOverlay == null) return;
        void Center(Control? c)
        {
            if (c == null || !c.Visible) return;
            c.Location = new Point(Math.Max(0, (_askOverlay.Width - c.Width) / 2), Math.Max(0, (_askOverlay.Height - c.Height) / 2));
        }
        Center(_askCard); Center(_asistenCard); Center(_warnCard);
    }

    /// <summary>Panel ASISTEN besar (ya) — potongan jalur on-board.</summary>
    private void ShowAsistenPanel(string bacaan, MeterReading? reading, string jenis)
    {
        if (_asistenCard is null || _askOverlay is null) return;
        foreach (var c in _asistenCard.Controls.OfType<AsistenJalurForm>().ToList()) c.Dispose();
        if (_lblAsistenTitle != null) _lblAsistenTitle.Text = "ASISTEN — " + jenis + ": " + bacaan;
        var ui = new AsistenJalurForm(bacaan, reading) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
        _asistenCard.Controls.Add(ui);
        // Index 0 makes the embedded form dock last, so it fills the space left under the title
        // bar instead of hiding it.
        _asistenCard.Controls.SetChildIndex(ui, 0);
        ui.Visible = true;
        ui.Show();
        _asistenCard.Visible = true;
        _asistenCard.BringToFront();
        _askOverlay.Visible = true;
        _askOverlay.BringToFront();
        CenterOverlayCards();
    }

    /// <summary>
    /// Disposes the embedded assistant view, then hides the card and the overlay, which lets
    /// display refreshes resume.
    /// </summary>
    private void CloseAsistenPanel()
    {
        if (_asistenCard is null) return;
        foreach (var c in _asistenCard.Controls.OfType<AsistenJalurForm>().ToList()) c.Dispose();
        _asistenCard.Visible = false;
        if (_askOverlay != null) _askOverlay.Visible = false;
    }

    /// <summary>
    /// Lit flags use the reading green and unlit flags a dim slate. Low battery is lit in red
    /// instead.
    /// </summary>
    private void SetFlags(bool ac, bool dc, bool auto, bool hold, bool rel, bool batt)
    {
        var on = Color.FromArgb(120, 255, 160);
        var off = Color.FromArgb(45, 55, 75);
        _flagAc.ForeColor = ac ? on : off;
        _flagDc.ForeColor = dc ? on : off;
        _flagAuto.ForeColor = auto ? on : off;
        _flagHold.ForeColor = hold ? on : off;
        _flagRel.ForeColor = rel ? on : off;
        _flagBatt.ForeColor = batt ? Color.FromArgb(255, 120, 120) : off;
    }

    /// <summary>
    /// Builds the snapshot from the device's own last reading, not from the display, so a frozen
    /// display does not change what is saved. A missing value becomes NaN, and AC is stored as 1 or
    /// 0.
    /// </summary>
    private void SaveSnapshot()
    {
        var reading = _device?.LastReading;
        if (reading == null) { Log("Belum ada bacaan."); return; }
        var snap = new IxdaTo.Core.MeasurementSnapshot
        {
            DeviceId = _device!.DeviceId,
            Source = "sanwa-cd800a",
            Timestamp = DateTimeOffset.UtcNow,
            Values = new Dictionary<string, double>
            {
                ["meter_value"] = reading.Value ?? double.NaN,
                ["meter_ac"] = reading.Ac ? 1 : 0,
            },
            Note = $"DMM {reading.Function} {reading.DisplayText} {reading.Unit}".Trim(),
            NotaId = ZENTATIA_MANAGEMENT.AmsNota.Current ?? "",
        };
        Log($"Snapshot DMM: {reading.DisplayText} {reading.Unit} — dikirim ke Hub (bila aktif).");
        _device!.PublishSnapshot(snap);
    }

    /// <summary>
    /// Can be called from any thread. The line is posted to the UI thread and appended with a local
    /// time stamp.
    /// </summary>
    private void Log(string msg)
    {
        if (InvokeRequired) { BeginInvoke(() => Log(msg)); return; }
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
    }

    /// <summary>
    /// Disposes the connected device only on an explicit dispose, then lets the base class release
    /// the controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _device?.Dispose();
        base.Dispose(disposing);
    }
}
