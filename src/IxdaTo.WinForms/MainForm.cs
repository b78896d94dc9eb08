using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

/// <summary>
/// AMS sebagai satu aplikasi tunggal — tiap perangkat measurement punya tab sendiri.
/// </summary>
public partial class MainForm : Form
{
    private readonly IxdaTo.Broker.MeasurementHub _hub;

    private ZALDELIA.ProgramServis.UsbAnalyzerForm? _usbForm;

    private readonly IxdaTo.Core.DeviceManager _deviceManager = new();
    private readonly Dictionary<Panel, Form> _floatTabs = new();
    private readonly IxdaTo.Core.HardwareLicenseGate _gate = new();
    private readonly TabControl _tabs;
    private readonly Label _statusLabel;
    private Label? _bindingLabel;
    private AmsAccount.BindingInfo? _fsBinding;
    private Label? _gateStatusLabel;
    private Label? _ownershipLabel;
    private TextBox? _txtDevices;
    private TextBox? _txtWifi;
    private readonly TextBox _txtLoginEmail = new();
    private readonly Button _btnLogin = new();
    private Button? _btnWifiAp;
    private string? _wifiAtlasSsid;   // SSID AP ATLAS terdeteksi
    private Button? _btnWifiUse;
    private string? _wifiFoundHost;
    private AlatUkurTab? _alatUkur;
    private readonly ZENTATIA_MANAGEMENT.Forms.VideoRekamServisForm _rekamForm;
    private readonly bool _bukaRekamThermal;

    // ---- Banner pengumuman / running text di header ----------------------
    private Panel? _tickerPanel;
    private Label? _tickerLabel;
    private TextBox? _txtTickerSet;
    private string _manualTicker = "";   // pengumuman dari owner
    private string _chatTickerLine = "";    // pesan terbaru dari chat internal
    private string _announcementTicker = "";
    private int _chatLastSeq;
    private System.Windows.Forms.Timer? _tickerTimer, _chatPollTimer;
    private const string ChatApiBase = "https://chat-api.example/api/internal-chat";
    private readonly List<TabPage> _tabOrder = new();         // urutan tab utama
    private SplitContainer? _split;                           // panel kiri/kanan
    private TabControl? _tabsRight;
    private Button? _btnSplit;
    private Button? _btnSwapPanels;
    private readonly AsistenShortSetting _asSet = AsistenShortSetting.Load();

    private readonly HashSet<string> _handledPorts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _portRetries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UsbPortTrack> _usbTrack = new(StringComparer.OrdinalIgnoreCase);
    private System.Windows.Forms.Timer _portScanTimer;
    private System.Windows.Forms.Timer _updateTimer;
    private int _scanTick;
    private bool _serialScanBusy;
    private readonly Dictionary<string, string> _usbDevices = new(StringComparer.OrdinalIgnoreCase); // port → deviceId (USB terverifikasi)
    private readonly Dictionary<Form, FloatCtx> _floatCtx = new();   // jendela tab pisah
    private readonly List<(string Title, TabPage Page, Panel Holder)> _hwTabRefs = new(); // referensi tab hardware
    private Panel? _lockScreen;                  // tampilan terkunci
    private TextBox? _lockPass;
    private readonly List<Panel> _lockOverlays = new();   // overlay terkunci per jendela
    private string? _usbDetectLine;
    private bool _muteTabNarasi;                 // jeda narasi tab saat tab dipindah oleh program
    private readonly HashSet<TabControl> _narratedTabs = new();   // TabControl yang sudah dipasang narator
    private bool _lanBusy;
    private bool _provisionRunning;   // penyiapan sedang jalan — scan port dijeda
    private bool _provisionOfferShown;
    private readonly Dictionary<string, DateTime> _lanChallengeAt = new(StringComparer.OrdinalIgnoreCase); // device → kapan dimulai
    private string _lastWifiReason = "";
    private readonly HashSet<string> _offerDismissedPorts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _offerNeverPorts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _flashedPorts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _provisionDonePorts = new(StringComparer.OrdinalIgnoreCase);   // port yang penyiapannya selesai — jangan ditawari lagi

    // Log-in dan aktivasi AMS.
    private async Task EnsureLoginAsync()
    {
        var installId = _hub.Options.InstallId;
        var activatedEmail = AmsAccount.StoredActivationEmail(installId);
        if (AmsAccount.HasSandi(installId))
        {
            // Sandi pemilik diminta setiap AMS dibuka (sesi tersimpan, offline, atau dialog login).
            using var vf = new SandiForm(SandiForm.Mode.Verify, installId);
            if (vf.ShowDialog(this) != DialogResult.OK) { Close(); return; }       // sandi gagal → keluar
        }
        // 1. Sesi login → status dari server.
        if (await AmsAccount.TryRestoreAsync())   // otomatis refresh sesi yang kedaluwarsa (tanpa klik LOG IN)
        {
            try { await AmsAccount.RefreshEmailVerifiedAsync(); } catch { }
            var st = AmsAccount.EmailVerified ? await AmsAccount.GetAccountStatusAsync() : null;
            if (AmsAccount.IsActivated(installId) && AmsAccount.EmailVerified && (st == null || st.Exists))
            { ApplyLoggedInUi(); await RefreshBindingFromFirestoreAsync(); _gate.SetRequiredEmail(AmsAccount.Email); await RefreshLicenseAndKeysAsync(); VerifyDevicesWithEmailAsync(); return; }   // sudah terdaftar+aktif → lanjut tanpa dialog
        }
        else if (activatedEmail != null)
        {
            // 2. Offline — aktivasi tersimpan untuk install ini tetap dipakai.
            _gate.SetRequiredEmail(activatedEmail);
            _gate.SetLicense(AmsAccount.LoadLicense(installId, activatedEmail));
            _gate.ReloadKeys();
            _statusLabel.Text = $"Mode offline — aktivasi {activatedEmail} tersimpan; pengukuran menunggu verifikasi online.";
            return;
        }
        // 3. Belum login / belum aktif → tampilkan dialog sampai lulus.
        while (!IsDisposed)
        {
            using var dlg = new AmsLoginForm(activatedEmail ?? AmsAccount.Email, installId);
            var r = dlg.ShowDialog(this);
            if (r == DialogResult.Abort) { Close(); return; }                             // nonaktifkan → keluar
            if (r == DialogResult.Ignore)
            {
                _gate.SetRequiredEmail("__no_login__");                                   // tanpa login → pengukuran terkunci
                _statusLabel.Text = "Mode terbatas — pengukuran terkunci sampai aktivasi.";
                RefreshBindingLabel();
                break;
            }
            if (r == DialogResult.OK)
            {
                ApplyLoggedInUi();                                                        // UI login langsung
                _ = RefreshBindingFromFirestoreAsync();                                   // baca device+owner dari firestore
                _gate.SetRequiredEmail(AmsAccount.Email);                                 // scope kunci & validasi per user
                await RefreshLicenseAndKeysAsync();
                VerifyDevicesWithEmailAsync();                                            // langsung dapat status
                _statusLabel.Text = $"Aktivasi OK — {AmsAccount.Email}. Flash firmware ke perangkat untuk mulai pengukuran.";
                if (!AmsAccount.HasSandi(installId) && AmsNotify.Show(this,
                         "Atur sandi keamanan pemilik sekarang?\n\nSandi ini diminta setiap AMS dibuka — melindungi alat\nkalau ada yang mencoba memakai tanpa izin Anda.",
                         "Sandi Keamanan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    using var sf = new SandiForm(SandiForm.Mode.Set, installId);
                    sf.ShowDialog(this);
                }
                break;
            }
        }
    }

    public MainForm(bool bukaRekamThermal = false)
    {
        _bukaRekamThermal = bukaRekamThermal;
        string lv = MeasurementUpdateService.LocalVersion;
        int pl = lv.IndexOf('+');
        if (pl > 0)
        {
            lv = lv.Substring(0, pl);
        }

        Text = "IXDATO SYSTEM v" + lv;
        Size = new Size(960, 640);
        StartPosition = FormStartPosition.CenterScreen;

        var opt = new IxdaTo.Broker.HubOptions
        {
            DisplayName = Environment.MachineName,
            InstallId = IxdaTo.Core.InstallIdentity.InstallId,
        };
        var si = LoadStoreIdentity();
        if (!string.IsNullOrWhiteSpace(si?.StoreToken)) opt.StoreToken = si!.StoreToken;
        _hub = new IxdaTo.Broker.MeasurementHub(opt);

        _deviceManager.DeviceAdded += (_, d) => _hub.RegisterDevice(d);
        _deviceManager.DeviceRemoved += (_, d) => _hub.UnregisterDevice(d);

        _tabs = new TabControl { Dock = DockStyle.Fill };
        _tabs.TabPages.Add(HardwareTab("USB ANALYZER", EmbedForm(_usbForm = new ZALDELIA.ProgramServis.UsbAnalyzerForm()), jenisOnly: new[] { "SMARTPHONE", "LAPTOP" }));
        _tabs.TabPages.Add(HardwareTab("POWER SUPPLY (M3005D)", EmbedForm(new ZENTATIA_MANAGEMENT.Forms.PsuM3005DForm())));
        _tabs.TabPages.Add(HardwareTab("POWER SEQUENCE", EmbedForm(new ZALDELIA.Forms.PowerSequenceForm())));
        _tabs.TabPages.Add(HardwareTab("OSILOSKOP", new OscilloscopeTab(_deviceManager)));
        _alatUkur = new AlatUkurTab(_deviceManager);
        _tabs.TabPages.Add(HardwareTab("ALAT UKUR", _alatUkur));
        _tabs.TabPages.Add(HardwareTab("INJEKSI TEGANGAN", new InjeksiTeganganTab()));
        _tabs.TabPages.Add(HardwareTab("BOOST REGULATOR", new PlaceholderTab("BOOST REGULATOR", "Modul boost regulator belum aktif. Kontrol tegangan / arus akan ditambahkan.")));
        _tabs.TabPages.Add(HardwareTab("THERMAL KAMERA", new ThermalKameraTab()));
        var folderRekam = System.IO.Path.Combine(ZENTATIA_MANAGEMENT.AppDataPaths.Root, "ZENTATIA", "rekam_pengerjaan");
        _rekamForm = new ZENTATIA_MANAGEMENT.Forms.VideoRekamServisForm(
            folderRekam, "rekam", null, null, null, null, null, null);
        _tabs.TabPages.Add(new TabPage("REKAM VIDEO") { Controls = { EmbedForm(_rekamForm) } });
        _tabs.TabPages.Add(new TabPage("DOKUMENTASI") { Controls = { new DokumentasiTab(_hub) } });
        _tabs.TabPages.Add(new TabPage("AI ASSISTANT") { Controls = { new AiAssistantTab() } });
        // SBR — bisa "tab pisah".
        _tabs.TabPages.Add(DetachableTab("SBR", new SbrTab()));
        _tabs.TabPages.Add(new TabPage("SNAP APLIKASI") { Controls = { new SnapAppTab() } });
        ZENTATIA_MANAGEMENT.AmsNota.Changed += (_, _) => PushNotaToForms();
        _manualTicker = LoadManualTicker();   // dibaca halaman PERANGKAT (kotak RUNNING TEXT)
        _tabs.TabPages.Add(CreateHubPage());

        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom, Height = 28,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Siap. Hubungkan perangkat measurement.",
        };

        _tabOrder.AddRange(_tabs.TabPages.Cast<TabPage>());
        AttachTabNarrator(_tabs);

        Controls.Add(_tabs);
        Controls.Add(_statusLabel);
        Controls.Add(BuildTopStrip());

        PushNotaToForms();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _gate.GateChanged += (_, unlocked) => BeginInvoke(() => { ApplyGate(unlocked); });
        _gate.DevicesChanged += (_, __) =>
        {
            VerifyLanDevicesAsync();
            BeginInvoke(RefreshDevicePanel);
            VerifyDevicesWithEmailAsync();   // update email tercentang di bawah tiap TANDAI/hapus device
            BeginInvoke(NoteNetworkUnprovisioned);  // device tervalidasi terpasang → coba sambung jaringan toko
        };
        // HMAC request lisensi terikat kunci perangkat.
        _gate.DeviceKeyResolver = DeviceKeyStore.SigSecret;
        _gate.Start();
        ApplyGate(_gate.IsUnlocked);
        RefreshDevicePanel();
        if (!_hub.IsRunning) { try { _hub.Start(); } catch { } }
        CheckForUpdateAsync();
        EnsureLoginAsync();
        // Jika suara memakai Edge TTS, panaskan cache TTS di latar belakang.
        if (_asSet.Suara && TtsService.UsesEdgeTts)
            _ = Task.Run(() => TtsService.PrefetchAsync(PrewarmPhrases()));

        _portScanTimer = new System.Windows.Forms.Timer { Interval = 4000 };
        _portScanTimer.Tick += async (_, __) => { _gate.Reevaluate(); VerifyLanDevicesAsync(); await ScanSerialPortsOnceAsync(); };
        _portScanTimer.Start();

        _updateTimer = new System.Windows.Forms.Timer { Interval = 1800_000 };
        _updateTimer.Tick += async (_, __) => await CheckForUpdateAsync();
        _updateTimer.Start();

        // Animasi geser header — teks manual dari owner atau pesan chat internal.
        _tickerTimer = new System.Windows.Forms.Timer { Interval = 60 };
        _tickerTimer.Tick += (_, __) =>
        {
            if (_tickerLabel is null || _tickerPanel is null) return;
            _tickerLabel.Left -= 2;
            if (_tickerLabel.Right < 0) _tickerLabel.Left = _tickerPanel.ClientSize.Width;
        };
        _tickerTimer.Start();

        // Poll chat internal tiap 20 detik.
        _chatPollTimer = new System.Windows.Forms.Timer { Interval = 20_000 };
        _chatPollTimer.Tick += async (_, __) => await PollChatTickerAsync();
        _chatPollTimer.Start();
        _ = PollChatTickerAsync();   // load pertama langsung

        // Dibuka dengan mode rekam thermal → langsung ke tab REKAM VIDEO.
        if (_bukaRekamThermal) _ = BukaRekamThermalAsync();
    }

    // Buka AMS maksimal di tab REKAM VIDEO dengan tampilan thermal injeksi 2-view.
    private async Task BukaRekamThermalAsync()
    {
        WindowState = FormWindowState.Maximized;
        var rekam = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == "REKAM VIDEO");
        // Masuk dulu ke tab INJEKSI TEGANGAN (seperti saat operator klik), muat isi
        // tab itu, baru kembali ke REKAM VIDEO.
        var injeksi = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == "INJEKSI TEGANGAN");
        if (rekam is not null && injeksi is not null)
        {
            _muteTabNarasi = true;   // jangan suarakan "Tab: INJEKSI TEGANGAN"
            try { _tabs.SelectedTab = injeksi; InjeksiTeganganTab.PastikanSiapTampil(); _tabs.SelectedTab = rekam; }
            finally { _muteTabNarasi = false; }
        }
        else if (rekam is not null)
            _tabs.SelectedTab = rekam;
        try { await _rekamForm.PasangThermalInjeksi2View(); } catch { }
    }

    // Alat di USB: cek firmware, tantang dengan nonce, cocokkan tanda tangan dengan kunci alat.
    private async Task VerifyUsbDeviceAsync(string port, string bindLine)
    {
        try
        {
            var devId = IxdaTo.Core.FwVersion.KeyValue(bindLine, "device") ?? "";
            if (devId.Length == 0) return;
            var fw = IxdaTo.Core.FwVersion.FromStatusLine(bindLine);
            if (!IxdaTo.Core.FwVersion.AtLeast(fw, "2.2.0"))
            {
                BeginInvoke(() => { _statusLabel.Text = $"{devId} via USB: firmware {fw ?? "?"} belum mendukung verifikasi USB — pakai SIAPKAN/UPDATE FIRMWARE, atau sambungkan alat ke WiFi toko."; });
                return;
            }
            // Kunci alat belum ada di PC ini → ambil dari akun.
            if (DeviceKeyStore.SigSecret(devId) == null && AmsAccount.LoggedIn)
                await AmsAccount.FetchDeviceKeyAsync(devId, _gate.InstallId);
            var nonce = IxdaTo.Core.DeviceCrypto.NewNonce();
            var reply = await FirmwareFlashService.SendCommandAsync(port, "scope challenge nonce=" + nonce, "CHAL", 2000);
            if (reply == null) return;
            var id = IxdaTo.Core.FwVersion.KeyValue(reply, "device") ?? "";
            var inst = IxdaTo.Core.FwVersion.KeyValue(reply, "install") ?? "";
            if (inst == "(kosong)") inst = "";
            var sig = IxdaTo.Core.FwVersion.KeyValue(reply, "sig") ?? "";
            bool valid = id == devId && sig.Length == 16 &&
                _gate.KeysFor(id).Any(k => string.Equals(IxdaTo.Core.DeviceCrypto.ChallengeSig(k, nonce, id, inst), sig, StringComparison.OrdinalIgnoreCase));
            if (!valid)
            {
                BeginInvoke(() => { _statusLabel.Text = $"{devId} via USB: tanda tangan alat tidak cocok — kunci alat belum ada di PC ini (login dulu) atau alat palsu."; });
                return;
            }
            _usbDevices[port] = id;
            _gate.SetUsbVerified(id, inst, true);
            await EnsureOwnershipAsync(id);
            // Alat belum terikat ke install mana pun → ikat ke install ini.
            if (string.IsNullOrEmpty(inst)
                && await FirmwareFlashService.SendCommandAsync(port, "scope bind install=" + _gate.InstallId, "BIND_OK", 4000) != null)
                _gate.SetUsbVerified(id, _gate.InstallId, true);   // BIND_OK → panel perangkat langsung TERIKAT
            await VerifyDevicesWithEmailAsync();
        }
        catch { }
    }

    private async Task ScanSerialPortsOnceAsync()
    {
        if (_serialScanBusy || _provisionRunning || IsDisposed) return;
        _serialScanBusy = true;
        try
        {
        _scanTick++;
        var ports = FirmwareFlashService.ListPorts();
        _handledPorts.IntersectWith(ports);
        // Port yang ditolak diingat sesi ini — kalau lepas-pasang kabel, boleh ditanya ulang.
        _offerDismissedPorts.IntersectWith(ports);
        foreach (var gone in _usbDevices.Keys.Where(p => !ports.Contains(p)).ToList())
        {
            _gate.SetUsbVerified(_usbDevices[gone], "", false);
            _usbDevices.Remove(gone);
        }
        foreach (var gone in _portRetries.Keys.Where(p => !ports.Contains(p)).ToList())
            _portRetries.Remove(gone);
        foreach (var gone in _usbTrack.Keys.Where(p => !ports.Contains(p)).ToList())
            _usbTrack.Remove(gone);
        var esptool = FirmwareFlashService.FindEsptool();   // teks saja, aman lintas-thread
        var usbLines = new List<string>();
        foreach (var p in ports)
        {
            if (_handledPorts.Contains(p)) continue;
            if (_portRetries.TryGetValue(p, out var tries) && tries > 0 && _scanTick % 3 != 0) continue; // port retry: cek tiap 3 scan
            try
            {
                // Scan hanya untuk port serial USB — port non-USB dilewati sebelum satu byte pun dikirim.
                if (!await FirmwareFlashService.IsUsbSerialPortAsync(p))
                {
                    _portRetries[p] = tries + 1;
                    usbLines.Add($"{p}  via USB  port non-USB (bukan alat ATLAS)");   // tanpa probe sama sekali
                    continue;
                }
                // Maks 2 probe supaya loop scan & UI tidak lama terblokir.
                _usbTrack.TryGetValue(p, out var track);
                var line = await FirmwareFlashService.ProbeBindStatusAsync(p, attempts: 2, readTimeoutMs: 1500);
                // Satu tempat memutuskan apa yang dilakukan terhadap port.
                var dec = UsbScanPolicy.Decide(
                    track == null ? UsbScanPolicy.Phase.Fresh : UsbScanPolicy.Phase.Armed,
                    answered: line != null,
                    quietElapsed: track == null || DateTime.UtcNow >= track.QuietUntil,
                    returnedChip: track?.Chip,
                    chipLooksAtlas: true,
                    portEverAnswered: UsbPortHistory.EverAnswered(p));
                if (dec == UsbScanPolicy.Decision.Bind)
                {
                    _handledPorts.Add(p);   // tak diulang proses/scan-nya
                    _usbTrack.Remove(p);
                    _portRetries.Remove(p);
                    UsbPortHistory.Record(p, line);
                    // Bukti USB milik alat yang kini menjawab di port ini: alat sebelumnya di port yang sama tidak terbukti lagi.
                    if (_usbDevices.TryGetValue(p, out var lama) && lama != IxdaTo.Core.FwVersion.KeyValue(line, "device"))
                    { _gate.SetUsbVerified(lama, "", false); _usbDevices.Remove(p); }
                    UsbScanLog.Line($"{p} BIND device={IxdaTo.Core.FwVersion.KeyValue(line, "device")} fw={IxdaTo.Core.FwVersion.FromStatusLine(line)} chip={track?.Chip ?? "-"}");
                    BeginInvoke(() => { UserControl? h; if (HardwareTabForPort(p, out h)) SetDetectedPort(h, p); });
                    if (line.Contains("UNPROVISIONED", StringComparison.OrdinalIgnoreCase))
                        BeginInvoke(() => OfferLaneProvision(p));  // satu alur penyiapan (konfirmasi di dialognya)
                    else
                        await VerifyUsbDeviceAsync(p, line);
                    continue;
                }
                else if (dec == UsbScanPolicy.Decision.OfferProvision)
                {
                    // Port diam setelah masa tenang dan belum pernah melapor → tawarkan penyiapan.
                    _handledPorts.Add(p);
                    UsbScanLog.Line($"{p} {track?.Chip} diam sampai setelah masa tenang dan port ini belum pernah melapor → tawarkan penyiapan");
                    BeginInvoke(() => OfferLaneProvision(p));   // penyiapan dipandu AMS
                    continue;
                }
                else if (dec == UsbScanPolicy.Decision.DetectChip)
                {
                    if (esptool != null)
                    {
                        // Port tidak menjawab → baca chip lewat esptool, lalu masa tenang sebelum probe ulang.
                        var chip = await FirmwareFlashService.DetectChipAsync(p, esptool, 15000);
                        _usbTrack[p] = new UsbPortTrack(chip, DateTime.UtcNow.AddMilliseconds(UsbScanPolicy.QuietWindowMs));
                        UsbScanLog.Line($"{p} tidak menjawab → esptool chip_id = {chip ?? "(tanpa jawaban)"}; masa tenang 8000 ms lalu probe ulang");
                        continue;
                    }
                    _portRetries[p] = tries + 1;
                    usbLines.Add($"{p}  via USB  tidak menjawab (perangkat flash tidak tersedia di PC ini)");
                    continue;
                }
                else if (dec == UsbScanPolicy.Decision.WaitQuiet)
                {
                    continue;   // masa tenang belum lewat — tunggu scan berikutnya
                }
                else if (dec == UsbScanPolicy.Decision.KnownDeviceSilent)
                {
                    // Port pernah melaporkan alat ATLAS sah tapi kini diam: tidak ditawari flash; hentikan loop probe.
                    _handledPorts.Add(p);
                    _usbTrack.Remove(p);
                    var dev = UsbPortHistory.LastDeviceId(p) ?? "alat ATLAS";
                    UsbScanLog.Line($"{p} {track?.Chip} tetap diam setelah masa tenang, tapi port ini pernah melaporkan {dev} → TIDAK menawarkan flash");
                    BeginInvoke(() => SetDetectedPort(p, $"… {dev} (tak lagi jawab di port ini)", "0500A07371B0"));
                    continue;
                }
                // tampilkan port yang bukan alat ATLAS juga di panel port
                _portRetries[p] = tries + 1;
                usbLines.Add($"{p}  via USB  {(dec == UsbScanPolicy.Decision.ForeignPort ? "port non-USB (bukan alat ATLAS)" : "perangkat serial (bukan alat ATLAS?)")}");
            }
            catch
            {
                _portRetries[p] = _portRetries.TryGetValue(p, out var t0) ? t0 + 1 : 1;
                usbLines.Add($"{p}  via USB  tidak bisa dibuka — mungkin dipakai program lain");
            }
        }
        if (usbLines.Count > 0 && _usbDetectLine == null)
            BeginInvoke(() => SetDetectedPort("USB ANALYZER", string.Join("\n", usbLines), "0500A07371B0"));
        }
        finally { _serialScanBusy = false; }
    }

    // Alat ATLAS yang menjawab di port USB adalah alat ukur: tab ALAT UKUR yang memakainya.
    private bool HardwareTabForPort(string port, out UserControl? h)
    {
        h = _alatUkur;
        return h != null;
    }

    private void SetDetectedPort(UserControl? h, string port)
        => SetDetectedPort(port, $"{port}  via USB  alat ATLAS ({_hwTabRefs.FirstOrDefault(r => r.Holder.Contains(h)).Title ?? "-"})", "");

    // Baris deteksi USB di panel PERANGKAT (Scan Ulang mengosongkannya lagi).
    private void SetDetectedPort(string portOrTabTitle, string text, string tag)
    {
        _usbDetectLine = text;
        RefreshDevicePanel();
    }

    // Port belum ber-identitas ("unprov") atau chip ESP32 yang tetap diam setelah masa tenang ("chip").
    private void OfferLaneProvision(string port)
        => _ = MaybeOfferProvisionAsync(port, _usbTrack.ContainsKey(port) ? "chip" : "unprov");
}
