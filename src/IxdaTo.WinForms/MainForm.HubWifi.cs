/*
 * Builds the PERANGKAT tab and runs its WiFi and network helpers. CreateHubPage lays out the
 * account row, the status labels, the running-text editor, the detected-device box, the WiFi box
 * and the action buttons, and wires each button to a handler. The WiFi handlers report into the
 * shared _txtWifi box and return early while it has not been built. StatusAlatUsbAsync and
 * LanScanReportAsync store a candidate address in _wifiFoundHost and enable _btnWifiUse.
 * UseFoundMeterHost then saves that address and pushes it into the measuring tab. Both USB flows
 * choose their serial port through PickSerialPort, which shows its dialog on the UI thread.
 */
using System.Drawing;
using System.Text;
using IxdaTo.Core;
using IxdaTo.Broker;

namespace IxdaTo.WinForms;

public partial class MainForm : Form
{
    /// <summary>
    /// Creates every control of the page and assigns the shared fields (_txtWifi, _txtDevices,
    /// _btnWifiUse, _btnWifiAp and the labels) that the handlers below rely on. It also subscribes
    /// to _hub.BindingChanged, so each call adds one more handler to that event.
    /// </summary>
    private TabPage CreateHubPage()
    {
        var page = new TabPage("PERANGKAT");

        // Layout vertikal: baris akun di atas, panel perangkat di bawah.
        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(16) };
        // The account row gets a fixed 40 px and the rest of the tab gets all remaining height.
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));  // tombol login
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // isi panel

        var topRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
        // The email box is display-only; its text comes from code, not typing.
        _txtLoginEmail.ReadOnly = true;
        _txtLoginEmail.Width = 260;
        _txtLoginEmail.BackColor = Color.WhiteSmoke;
        _btnLogin.Text = "LOGIN";
        _btnLogin.Width = 90;
        _btnLogin.Height = 28;
        _btnLogin.Click += (_, _) => AccountButtonAsync();
        topRow.Controls.Add(new Label { Text = "Akun ATLAS:", Width = 85, TextAlign = ContentAlignment.MiddleLeft });
        topRow.Controls.Add(_txtLoginEmail);
        topRow.Controls.Add(_btnLogin);

        // Only row 5, the device box, is sized by percent, so it is the one row that grows or
        // shrinks when the window is resized. The row indices here must match the Controls.Add
        // calls near the end of the method.
        var gateLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(0, 4, 0, 0) };
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));   // status lisensi
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));   // Device-Bound
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));   // ownership
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // ticker (teks + tombol)
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));   // label perangkat terdeteksi
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // box daftar perangkat (fill, pakai sisa tinggi)
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));  // box WIFI & JARINGAN
        gateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));   // tombol aksi

        // These labels start empty; other code in the class fills in their text.
        _gateStatusLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        _bindingLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.DarkSlateGray
        };
        // The ownership row is a fixed 36 px, so AutoEllipsis cuts long text with "…" instead of
        // letting it overflow.
        _ownershipLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.DarkSlateBlue,
            AutoEllipsis = true
        };

        // Baris ticker: teks manual + SIMPAN. Default/chat-message berlaku sampai diisi di sini.
        var tickerRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        tickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118)); // label RUNNING TEXT:
        tickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));  // kotak teks
        tickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));  // SIMPAN
        tickerRow.Controls.Add(new Label { Text = "RUNNING TEXT:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Color.Gray }, 0, 0);
        _txtTickerSet = new TextBox { Dock = DockStyle.Fill };
        _txtTickerSet.PlaceholderText = "teks manual — kosongkan untuk pesan chat/default";
        // Seeds the editor with the stored manual text, so a saved value is visible when the page
        // opens.
        _txtTickerSet.Text = _manualTicker;
        tickerRow.Controls.Add(_txtTickerSet, 1, 0);
        var btnTickerSave = new Button { Text = "SIMPAN", Dock = DockStyle.Fill };
        btnTickerSave.Click += (_, _) =>
        {
            // Null becomes "" and surrounding spaces are trimmed. For example, "  Promo hari ini
            // " is stored as "Promo hari ini", and whitespace-only input is stored as "", which
            // counts as cleared.
            _manualTicker = (_txtTickerSet.Text ?? "").Trim();
            SaveManualTicker(_manualTicker);
            // The ticker is redrawn here only while no chat line is present; when _chatTickerLine
            // has text, the displayed ticker is left as it is.
            if (string.IsNullOrWhiteSpace(_chatTickerLine)) SetTickerText(TickerText()); // refresh segera (default/fallback)
            _statusLabel.Text = string.IsNullOrWhiteSpace(_manualTicker)
                ? "Running text manual dikosongkan — kembali ke pesan chat/default."
                : "Running text tersimpan.";
        };
        tickerRow.Controls.Add(btnTickerSave, 2, 0);

        var lblDevs = new Label { Dock = DockStyle.Fill, Text = "PERANGKAT TERDETEKSI:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Color.Gray };
        // Daftar perangkat terdeteksi + detail status HW/USB CDC, satu kotak.
        _txtDevices = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f) };
        // Fills the binding label once now and again on every BindingChanged event. BeginInvoke
        // queues the refresh onto this form's UI thread, whatever thread raises the event.
        RefreshBindingLabel();
        _hub.BindingChanged += (_, _) => BeginInvoke(new Action(RefreshBindingLabel));

        // Baris tombol aksi (di bawah kotak perangkat).
        var actionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        var btnBind = new Button { Text = "Bind Perangkat", Width = 130, Height = 28 };
        btnBind.Click += async (_, _) => await BindFirstUnboundAsync();
        var btnCopy = new Button { Text = "Salin Install ID", Width = 140, Height = 28 };
        btnCopy.Click += (_, _) =>
        {
            // Clipboard.SetText throws when given a null or empty string, so this depends on
            // _gate.InstallId having a value.
            Clipboard.SetText(_gate.InstallId);
            _statusLabel.Text = "Install ID disalin — kirim ke owner untuk didaftarkan.";
        };
        var btnSandi = new Button { Text = "Sandi Keamanan…", Width = 140, Height = 28 };
        btnSandi.Click += (_, _) => OpenSandiAsync();
        var btnChat = new Button { Text = "CHAT TIM", Width = 120, Height = 28 };
        btnChat.Click += (_, _) => OpenTeamChat();
        var btnRescan = new Button { Text = "Scan Ulang", Width = 110, Height = 28 };
        btnRescan.Click += (_, _) =>
        {
            // Clearing the port, retry and USB tracking state makes every port eligible for
            // handling again. The panel is then redrawn to show the reset before the new scan
            // starts.
            _handledPorts.Clear();
            _portRetries.Clear();
            _usbTrack.Clear();
            _usbDetectLine = null;              // scan total: reset status HW-confirm
            RefreshDevicePanel();
            // The scan is started without being awaited, so the status text below appears
            // immediately while scanning continues.
            ScanSerialPortsOnceAsync();         // scan total port; tidak otomatis bind
            _statusLabel.Text = "Memindai ulang port USB…";
        };
        actionRow.Controls.Add(btnBind);
        actionRow.Controls.Add(btnCopy);
        actionRow.Controls.Add(btnSandi);
        actionRow.Controls.Add(btnChat);
        actionRow.Controls.Add(btnRescan);

        // ===== Box WIFI & JARINGAN (tombol di kiri, kotak panduan di kanan) =====
        var wifiHead = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 4, 0, 0) };
        // The left column is a fixed 358 px for the wrapping button row. The right column takes
        // the rest for the guide box.
        wifiHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 358));
        wifiHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wifiHead.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        wifiHead.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        wifiHead.Controls.Add(new Label { Text = "WIFI & JARINGAN:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Color.Gray }, 0, 0);

        var wifiRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        // Adapter presence is checked only once, when the page is built, and it decides whether
        // SCAN WIFI (PC) is clickable.
        bool hasWifi = WifiNet.HasWirelessAdapter();

        // Panduan sambung.
        var btnWifiGuide = MakeWifiBtn("PANDUAN SAMBUNG", enabled: true);
        btnWifiGuide.Click += (_, _) => ShowWifiGuide();

        // Status alat lewat USB — cek mode & IP aktual, tawarkan jalan keluar sesuai mode.
        var btnWifiStatus = MakeWifiBtn("STATUS ALAT (USB)", enabled: true);
        btnWifiStatus.Click += async (_, _) => await StatusAlatUsbAsync();

        // Atur WiFi alat — alur USB, tanpa jendela firmware terpisah.
        var btnWifiSetupUsb = MakeWifiBtn("ATUR WIFI ALAT (USB)", enabled: true);
        btnWifiSetupUsb.Click += async (_, _) => await SetupWifiStandaloneAsync();

        var btnWifiScan = MakeWifiBtn("CARI PERANGKAT DI LAN", enabled: true);
        btnWifiScan.Click += async (_, _) => await LanScanReportAsync();

        var btnWifiTest = MakeWifiBtn("TEST SAMBUNGAN", enabled: true);
        btnWifiTest.Click += async (_, _) => await TestSambunganAsync();

        // Stays disabled until LanScanReportAsync or StatusAlatUsbAsync has put an address in
        // _wifiFoundHost.
        _btnWifiUse = MakeWifiBtn("PAKAI IP DI ALAT UKUR", enabled: false);
        _btnWifiUse.Click += (_, _) => UseFoundMeterHost();

        var btnWifiRouter = MakeWifiBtn("SCAN WIFI (PC)", enabled: hasWifi);
        btnWifiRouter.Click += async (_, _) => await WifiScanReportAsync();

        // The AP button always starts disabled, whether or not the PC has WiFi.
        _btnWifiAp = MakeWifiBtn("SAMBUNG AP (PC WiFi)", enabled: false);
        _btnWifiAp.Click += async (_, _) => await ConnectAtlasApAsync();

        if (!hasWifi) _btnWifiAp.Enabled = false;

        wifiRow.Controls.AddRange(new Control[] { btnWifiGuide, btnWifiStatus, btnWifiSetupUsb, btnWifiScan, btnWifiTest, _btnWifiUse, btnWifiRouter, _btnWifiAp });
        wifiHead.Controls.Add(wifiRow, 0, 1);

        _txtWifi = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f),
            PlaceholderText = "Panduan sambung tampil di sini."
        };
        // Kotak panduan di kolom kanan, menjalar 2 baris.
        wifiHead.Controls.Add(_txtWifi, 1, 0);
        // Spanning both rows places the guide box beside both the header label and the buttons.
        wifiHead.SetRowSpan(_txtWifi, 2);
        // This runs after _txtWifi is assigned, so the null guard in ShowWifiGuide passes and the
        // guide shows at once.
        ShowWifiGuide(); // panduan tampil sejak awal

        gateLayout.Controls.Add(_gateStatusLabel, 0, 0);
        gateLayout.Controls.Add(_bindingLabel, 0, 1);
        gateLayout.Controls.Add(_ownershipLabel, 0, 2);
        gateLayout.Controls.Add(tickerRow, 0, 3);
        gateLayout.Controls.Add(lblDevs, 0, 4);
        gateLayout.Controls.Add(_txtDevices, 0, 5);
        gateLayout.Controls.Add(wifiHead, 0, 6);   // box WIFI & JARINGAN
        gateLayout.Controls.Add(actionRow, 0, 7);  // tombol bind/salin/sandi/chat/scan di bawah kotak perangkat

        outer.Controls.Add(topRow, 0, 0);
        outer.Controls.Add(gateLayout, 0, 1);

        page.Controls.Add(outer);
        return page;
    }

    /// <summary>
    /// The adapter check and the saved host are re-read on every call, so the guide reflects the
    /// current PC and configuration. The AP-route section appears only when a WiFi adapter exists;
    /// otherwise a note says the device must join the router.
    /// </summary>
    private void ShowWifiGuide()
    {
        if (_txtWifi == null) return;
        bool hasWifi = WifiNet.HasWirelessAdapter();
        string cfgHost = WifiNet.AmsDeviceConfig.LoadMeterHost();

        var sb = new StringBuilder();
        sb.AppendLine("=== CARA MENYAMBUNGKAN ESP32-C3 KE AMS ===");
        sb.AppendLine();
        sb.AppendLine(hasWifi
            ? "PC ini punya WiFi — dua jalur bisa dipakai."
            : "PC ini tersambung LAN kabel (tanpa WiFi) — pakai jalur WiFi router.");
        sb.AppendLine();
        sb.AppendLine("JALUR UTAMA (PC kabel LAN maupun WiFi):");
        sb.AppendLine("  1. Colok ESP32-C3 ke USB PC ini.");
        sb.AppendLine("  2. Tekan STATUS ALAT (USB) — baca mode + IP aktualnya.");
        sb.AppendLine("  3. Kalau mode=AP (belum join WiFi router): tekan");
        sb.AppendLine("     ATUR WIFI ALAT (USB) -> pilih SSID router Anda,");
        sb.AppendLine("     ketik password (terlihat). Dialog terbuka terus");
        sb.AppendLine("     sampai join berhasil; salah password tampil merah.");
        sb.AppendLine("  4. Setelah mode=STA, IP alat OTOMATIS tersimpan dan");
        sb.AppendLine("     terisi di kotak host ALAT UKUR -> tinggal Connect.");
        sb.AppendLine("  5. IP berubah? CARI PERANGKAT DI LAN menemukannya,");
        sb.AppendLine("     lalu PAKAI IP DI ALAT UKUR.");
        sb.AppendLine();
        if (hasWifi)
        {
            sb.AppendLine("JALUR ALTERNATIF (PC ber-WiFi, tanpa router):");
            sb.AppendLine("  - SCAN WIFI (PC) -> bila ada SSID ATLAS-*, tombol");
            sb.AppendLine("    SAMBUNG AP menyambungkan PC ke AP alat, lalu pakai");
            sb.AppendLine("    host 192.168.4.1:8090. Internet PC terputus sementara.");
        }
        else
        {
            sb.AppendLine("Catatan: PC ini tanpa adapter WiFi — jalur AP");
            sb.AppendLine("192.168.4.1 tidak bisa dipakai di sini; alat WAJIB");
            sb.AppendLine("join WiFi router yang satu jaringan dengan PC.");
        }
        sb.AppendLine();
        // Shows the stored host string exactly as saved, including any ":port" suffix.
        sb.AppendLine($"Host tersimpan: {cfgHost} — TEST SAMBUNGAN memeriksa TCP-nya.");

        _txtWifi.Text = sb.ToString();
    }

    private async Task TestSambunganAsync()
    {
        if (_txtWifi == null) return;
        string host = WifiNet.AmsDeviceConfig.LoadMeterHost(); int port = WifiNet.AmsDevicePort;
        int idx = host.LastIndexOf(':');
        if (idx > 0 && int.TryParse(host[(idx + 1)..], out int p)) { port = p; host = host[..idx]; }
        _txtWifi.Text = $"Mengetes TCP {host}:{port}…";
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            var connectTask = tcp.ConnectAsync(host, port);
            // Task.Delay(4000) acts as the timeout. Whichever task finishes first decides the
            // branch, and the connect attempt itself is not cancelled.
            if (await Task.WhenAny(connectTask, Task.Delay(4000)) == connectTask)
            {
                // Awaiting the finished task rethrows a failed connect, such as a refusal, so it
                // lands in the catch below instead of being reported as OK.
                await connectTask;
                _txtWifi.Text = $"OK — {host}:{port} merespons.\r\n\r\nBuka tab ALAT UKUR lalu tekan Connect.";
            }
            else
                _txtWifi.Text =
                    $"{host}:{port} tidak merespons (timeout 4 dtk).\r\n\r\n" +
                    $"Kemungkinan:\r\n" +
                    $"  - IP alat berubah -> jalankan CARI PERANGKAT DI LAN\r\n" +
                    $"  - alat belum join WiFi -> STATUS ALAT (USB) baca IP aktual\r\n" +
                    $"  - alat/PC beda jaringan -> pakai WiFi router yang sama";
        }
        catch (Exception ex) { _txtWifi.Text = $"{host}:{port} gagal — {ex.Message}"; }
    }

    private async Task LanScanReportAsync()
    {
        // Needs the PC's own IPv4 address for the subnet scan; without one it stops with a hint
        // about the cable or WiFi.
        if (_txtWifi == null) return;
        var local = WifiNet.CurrentIpv4();
        if (local == null)
        {
            _txtWifi.Text = "PC tidak punya alamat IP — cek kabel/WiFi dulu.";
            return;
        }
        // Progress<int> is created here on the UI thread, so each count reported by the scan
        // updates the box on that thread and shows n of 255.
        var prog = new Progress<int>(n => _txtWifi.Text = $"Mencari perangkat AMS di subnet {local} port 8090… {n}/255");
        var found = await WifiNet.FindDevicesOnLanAsync(WifiNet.AmsDevicePort, prog);

        var sb = new StringBuilder();
        if (found.Count == 0)
        {
            sb.AppendLine("Tidak ada perangkat AMS merespons di LAN ini.");
            sb.AppendLine();
            sb.AppendLine("Kemungkinan penyebab & solusi:");
            sb.AppendLine("  • Alat belum join WiFi toko → SCAN WIFI; bila AP ATLAS-* terlihat,");
            sb.AppendLine("    klik SAMBUNG AP PERANGKAT lalu pakai 192.168.4.1:8090 di ALAT UKUR.");
            sb.AppendLine("  • PC dan alat di jaringan berbeda → samakan WiFi-nya.");
            sb.AppendLine("  • Password WiFi toko berubah → ATUR WIFI ALAT (USB) untuk kirim SSID baru.");
            sb.AppendLine("  • Alat mati / terlalu jauh dari router → dekatkan lalu coba lagi.");
        }
        else
        {
            sb.AppendLine("Perangkat AMS ditemukan:");
            foreach (var ip in found) sb.AppendLine($"  {ip}:8090   ← pakai alamat ini di ALAT UKUR (WiFi/TCP)");
            sb.AppendLine();
            sb.AppendLine("Klik PAKAI IP DI ALAT UKUR untuk mengisi kotak host otomatis.");

            // Pakai yang pertama dan aktifkan tombol PAKAI IP DI ALAT UKUR
            _wifiFoundHost = found[0]?.ToString() + ":" + WifiNet.AmsDevicePort;
            if (_btnWifiUse != null) _btnWifiUse.Enabled = true;
        }
        _txtWifi.Text = sb.ToString();
    }

    private async Task ConnectAtlasApAsync()
    {
        // Requires _wifiAtlasSsid, which this method only reads; until it is set the click does
        // nothing.
        if (_wifiAtlasSsid == null || _txtWifi == null) return;
        // The button is disabled before the slow join so the same connect cannot be started twice.
        _btnWifiAp.Enabled = false;
        _txtWifi.Text = $"Menyambungkan PC ke {_wifiAtlasSsid}…";
        // The SSID is copied to a local before awaiting, so the connect and the result text use
        // the value from the moment of the click.
        var target = _wifiAtlasSsid;
        // Password hotspot per unit: dari secret alat yang disiapkan di PC ini (sama dengan HotspotPassText).
        var dsec = DeviceKeyStore.DeviceSecret(AmsAccount.StoredDeviceId(_gate.InstallId) ?? "");
        var pass = string.IsNullOrEmpty(dsec) ? WifiNet.ApPassword : DeviceCrypto.HotspotPassword(dsec);
        // ConnectToAp runs on a worker thread through Task.Run so the window stays responsive. The
        // (ok, msg) result is then used back in this method after the await.
        var (ok, msg) = await Task.Run(() => WifiNet.ConnectToAp(target, pass));
        _txtWifi.Text = ok
            ? $"PC tersambung ke {target}.\r\n\r\nPerangkat ada di 192.168.4.1:8090 — pakai alamat itu di ALAT UKUR (WiFi/TCP)."
            : $"Gagal menyambung ke {target}:\r\n{msg}";
        if (ok) _statusLabel.Text = "WiFi PC tersambung ke AP perangkat.";
    }

    // Pilih port serial: bila ada banyak, beri pilihan; bila hanya satu, pakai langsung.
    private string? PickSerialPort(string[] ports)
    {
        // No ports gives null, and exactly one port is returned without asking. Only two or more
        // ports open the chooser.
        if (ports.Length == 0) return null;
        if (ports.Length == 1) return ports[0];
        string? picked = null;
        // Invoke runs the dialog synchronously on the UI thread, so picked is set before this
        // method returns, whichever thread called it.
        Invoke(() =>
        {
            using var dlg = new Form
            {
                Text = "Pilih Port Alat", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(280, 100),
                FormBorderStyle = FormBorderStyle.FixedDialog
            };
            dlg.Controls.Add(new Label { Text = "Colokan USB alat:", Left = 12, Top = 14, Width = 100 });
            var combo = new ComboBox { Left = 116, Top = 12, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(ports);
            // The first port is preselected, so pressing Lanjut always yields a port. Closing the
            // dialog any other way leaves picked null.
            combo.SelectedIndex = 0;
            dlg.Controls.Add(combo);
            var okBtn = new Button { Text = "Lanjut", DialogResult = DialogResult.OK, Left = 176, Top = 52, Width = 90 };
            dlg.Controls.Add(okBtn);
            dlg.AcceptButton = okBtn;
            if (dlg.ShowDialog(this) == DialogResult.OK) picked = combo.SelectedItem?.ToString();
        });
        return picked;
    }

    // STATUS ALAT lewat USB: tanya mode & IP aktual ke firmware, lalu tawarkan tindakan yang sesuai mode.
    private async Task StatusAlatUsbAsync()
    {
        if (_txtWifi == null) return;
        // A null here means either that no port exists or that the user closed the chooser; both
        // cases show the same plug-in message.
        var port = PickSerialPort(FirmwareFlashService.ListPorts());
        if (port == null)
        {
            _txtWifi.Text = "Tidak ada port USB serial — colok alat lewat kabel USB dulu.";
            return;
        }
        _txtWifi.Text = $"Membaca status alat di {port}…";
        // A null reply means the device did not answer within the 6000 ms passed here, and it is
        // reported as not responding.
        var line = await FirmwareFlashService.SendCommandAsync(port, "status", "STATUS", 6000);
        if (line == null)
        {
            _txtWifi.Text = $"Alat di {port} tidak menjawab — pastikan itu ESP32-C3 AMS\r\n(bukan charger/device lain), lalu coba lagi.";
            return;
        }
        var mode = FwVersion.KeyValue(line, "mode");
        var ip = FwVersion.KeyValue(line, "ip");
        var ssid = FwVersion.KeyValue(line, "ssid");
        var sb = new StringBuilder();
        sb.AppendLine($"Status alat ({port}):");
        sb.AppendLine("  " + line.Trim());
        sb.AppendLine();
        if (string.Equals(mode, "STA", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(ip) && ip != "0.0.0.0")
        {
            sb.AppendLine($"Alat join WiFi '{ssid}' — IP {ip}:8090.");
            sb.AppendLine("Klik PAKAI IP DI ALAT UKUR untuk mengisi kotak host otomatis.");
            _wifiFoundHost = $"{ip}:8090";
            if (_btnWifiUse != null) _btnWifiUse.Enabled = true;
        }
        else
        {
            sb.AppendLine("Alat masih mode AP (ATLAS-SCOPE) — belum join WiFi toko.");
            sb.AppendLine("Klik SAMBUNG AP PERANGKAT (PC ke AP alat, IP 192.168.4.1:8090)");
            sb.AppendLine("atau ATUR WIFI ALAT (USB) untuk kirim SSID+password toko.");
            _wifiFoundHost = "192.168.4.1:8090";
            if (_btnWifiUse != null) _btnWifiUse.Enabled = true;
        }
        _txtWifi.Text = sb.ToString();
    }

    // Pakai host alat yang sedang dipilih di tab ALAT UKUR.
    private void UseFoundMeterHost()
    {
        // Does nothing until one of the scans has set a candidate host.
        if (_wifiFoundHost == null) return;
        // The host is saved before the measuring tab is updated, so it persists even when
        // _alatUkur is null.
        WifiNet.AmsDeviceConfig.SaveMeterHost(_wifiFoundHost);
        _alatUkur?.SetMeterHost(_wifiFoundHost);
        _statusLabel.Text = $"ALAT UKUR memakai {_wifiFoundHost} — tekan Connect di tab itu.";
        if (_txtWifi != null) _txtWifi.Text = $"Host {_wifiFoundHost} tersimpan dan terisi di ALAT UKUR.\r\nBuka tab ALAT UKUR lalu tekan Connect.";
    }

    // Atur WiFi alat lewat USB langsung (tanpa jendela firmware): colok kabel, pilih port, kirim.
    // Bila berhasil, alat dicari di LAN.
    private async Task SetupWifiStandaloneAsync()
    {
        var ports = FirmwareFlashService.ListPorts();
        // Ports are checked here, not only in PickSerialPort, so a missing cable gets a message
        // box while a cancelled chooser simply returns.
        if (ports.Length == 0)
        {
            AmsNotify.Show(this, "Tidak ada port USB serial — colok alat lewat kabel USB dulu.", "ATUR WIFI", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var port = PickSerialPort(ports);
        if (port == null) return;

        // SetupWifiAsync reports success as a bool, and that value chooses the result text.
        bool ok = await SetupWifiAsync(port);
        if (_txtWifi != null)
            _txtWifi.Text = ok
                ? "Alat berhasil join WiFi toko." + Environment.NewLine +
                  "Klik CARI PERANGKAT DI LAN untuk menemukan IP-nya."
                : "Alat belum join WiFi toko — cek SSID/password dan jarak ke router, lalu coba lagi.";
        // After a successful join the LAN scan runs at once, and its progress and results replace
        // the success text in _txtWifi.
        if (ok) await LanScanReportAsync();
    }
}
