/*
 * Keeps a scrolling ticker line fed from three sources (the newest team chat message, an admin
 * announcement and a manually saved text) and walks the user through sending WiFi credentials to a
 * device over USB. It then polls the device's status until the device joins or reports why it
 * could not. The same partial class offers provisioning for unidentified ports, binds a free LAN
 * device, and switches between one tab control and a left/right split of two. The chat poll and
 * the announcement fetch write _chatLastSeq, _chatTickerLine and _announcementTicker, and
 * TickerText reads them together with _manualTicker to choose the line. Async paths hand UI work
 * back through BeginInvoke or Invoke. Closing stops the timers and disposes the services, and then
 * ends the process.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using IxdaTo.Broker;
using IxdaTo.Core;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

public partial class MainForm : Form
{
    /// <summary>
    /// Takes the store code from the freshly fetched binding, falling back to the hub binding. It
    /// then sets LinkedToStore, passes both bindings to the assistant and refreshes the label. If
    /// the fetch throws, nothing after it runs, so the previous _fsBinding and link flag stay as
    /// they were.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshBindingFromFirestoreAsync()
    {
        try
        {
            _fsBinding = await AmsAccount.FetchBindingAsync(_hub.Options.InstallId);
            var kode = _fsBinding?.KodeKonter;
            // Here the hub binding counts only when IsActive is true, whereas the store lookups in
            // OpenTeamChat and PollChatTickerAsync take its KodeKonter without that check.
            if (string.IsNullOrWhiteSpace(kode) && _hub.Binding?.IsActive == true)
                kode = _hub.Binding.KodeKonter;
            AmsAccount.LinkedToStore = !string.IsNullOrWhiteSpace(kode);
            AiAssistantService.SetBindings(_fsBinding, _hub.Binding);
            RefreshBindingLabel();
        }
        catch { }
    }

    private void OpenTeamChat()
    {
        var store = _fsBinding?.KodeKonter ?? _hub.Binding?.KodeKonter;
        // A whitespace-only code counts as no store, so the user gets the registration hint
        // instead of an empty chat.
        if (string.IsNullOrWhiteSpace(store))
        {
            AmsNotify.Show(this,
                "Chat tim butuh binding ke store dulu.\n\n" +
                "Minta owner daftarkan Install ID ini di MANAJEMEN SERVIS\n" +
                "(KODE QR KONTER → IXDATO SYSTEM → DAFTARKAN AMS).",
                "Chat Tim", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        new AmsChatForm(store).Show(this);
    }

    private async Task PollChatTickerAsync()
    {
        try
        {
            // A token is requested only when logged in. A null or blank token skips both the
            // announcement and the message fetch.
            var token = AmsAccount.LoggedIn ? await AmsAccount.EnsureFreshTokenAsync() : null;
            if (!string.IsNullOrWhiteSpace(token))
            {
                // Kata-kata berjalan dari admin (hanya saat login ke cloud)
                var ann = await AmsAccount.FetchAnnouncementAsync();
                // The ticker is repainted only when the announcement text actually changed.
                // BeginInvoke moves the update onto the UI thread because this continuation may
                // run elsewhere.
                if (ann is not null && ann != _announcementTicker)
                {
                    _announcementTicker = ann;
                    BeginInvoke(() => SetTickerText(TickerText()));
                }
            }

            var store = _fsBinding?.KodeKonter ?? _hub.Binding?.KodeKonter;
            var email = AmsAccount.Email;
            // The message fetch needs a store, an email and a token. The announcement above can
            // still update without a store.
            if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token)) return;

            // The after parameter asks only for messages newer than the highest seq seen so far.
            // For example, with _chatLastSeq at 41 the request carries after=41.
            var url = $"{ChatApiBase}/messages?store={Uri.EscapeDataString(store)}&email={Uri.EscapeDataString(email)}&role=technician&after={_chatLastSeq}";
            using var http = new System.Net.Http.HttpClient();
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return;
            using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            string? latest = null;
            // GetProperty throws when the reply has no "messages" array. The outer catch absorbs
            // that, and the cursor does not move.
            foreach (var m in doc.RootElement.GetProperty("messages").EnumerateArray())
            {
                // A message without seq reads as 0 and never advances the cursor. A message with
                // empty text still advances it but is not shown.
                var seq = m.TryGetProperty("seq", out var s) ? s.GetInt32() : 0;
                var fromName = m.TryGetProperty("from_name", out var fn) ? fn.GetString() ?? "" : "";
                var fromRole = m.TryGetProperty("from_role", out var fr) ? fr.GetString() ?? "" : "";
                var text = m.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "";
                // The cursor keeps the maximum seq, not the last one in the array. Seqs 42, 44, 43
                // leave it at 44.
                if (seq > _chatLastSeq) _chatLastSeq = seq;
                // Later messages overwrite earlier ones, so the last non-empty message in array
                // order becomes the ticker line, formatted as "[name · role] text".
                if (!string.IsNullOrWhiteSpace(text))
                    latest = $"[{fromName} · {fromRole}] {text}";
            }
            if (latest is not null)
            {
                _chatTickerLine = latest;
                BeginInvoke(() => SetTickerText(TickerText()));
            }
        }
        catch { /* gagal jaringan — abaikan */ }
    }

    private void SetTickerText(string text)
    {
        // Before the ticker controls exist this is a no-op, so early BeginInvoke calls are
        // harmless.
        if (_tickerLabel == null || _tickerPanel == null) return;
        _tickerLabel.Text = text;
        // Width is the measured text plus 24 px, and at least 60. Text measuring 300 px gets 324.
        // The label is placed at the panel's right edge, just outside the visible area.
        var w = TextRenderer.MeasureText(text, _tickerLabel.Font).Width + 24;
        _tickerLabel.SetBounds(_tickerPanel.ClientSize.Width, 0, Math.Max(w, 60), _tickerPanel.ClientSize.Height);
    }

    private static string ManualTickerPath()
        => Path.Combine(AppDataPaths.Root, "running_text.txt");

    private static string LoadManualTicker()
    {
        // Returns the trimmed file contents, or an empty string when the file is missing or cannot
        // be read.
        try { return File.Exists(ManualTickerPath()) ? File.ReadAllText(ManualTickerPath()).Trim() : ""; }
        catch { return ""; }
    }

    private static void SaveManualTicker(string text)
    {
        // Creates the folder first so the write does not fail on a fresh install. A null text is
        // written as an empty file, and any IO failure is dropped.
        try { Directory.CreateDirectory(Path.GetDirectoryName(ManualTickerPath())!); File.WriteAllText(ManualTickerPath(), text ?? ""); }
        catch { /* best-effort */ }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The timers are stopped before the gate, device manager and hub are disposed, so no tick
        // starts work against objects being torn down.
        _tickerTimer?.Stop();
        _chatPollTimer?.Stop();
        _portScanTimer?.Stop();
        _updateTimer?.Stop();
        ThermalKameraTab.LepasPaksa();
        _gate.Dispose();
        _deviceManager.Dispose();
        _hub.Dispose();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // After the normal close, the process kills itself so no leftover threads keep it alive.
        // If Kill throws, Environment.Exit(0) is the fallback.
        try { Process.GetCurrentProcess().Kill(); }
        catch { Environment.Exit(0); }
    }

    private string TickerText()
    {
        // Prioritas: pesan chat tim terbaru → kata-kata berjalan admin → teks manual → placeholder
        if (!string.IsNullOrWhiteSpace(_chatTickerLine)) return _chatTickerLine + "     ";
        // Each candidate gets five trailing spaces. A chat line outranks an announcement, so an
        // announcement shows only while _chatTickerLine is blank.
        if (!string.IsNullOrWhiteSpace(_announcementTicker)) return "PENGUMUMAN: " + _announcementTicker + "     ";
        if (!string.IsNullOrWhiteSpace(_manualTicker)) return _manualTicker + "     ";
        return "Running text — isi manual di tab PERANGKAT, atau terima pesan dari owner/admin/konsumen lewat chat tim.     ";
    }

    // ---------- WiFi STA: scan + koneksi STA via USB ----------

    private async Task<bool> SetupWifiAsync(string port)
    {
        // Returns true once the device reports STA mode with a real IP, and false only when the
        // user presses Lewati. Every failed join reopens the dialog with the previous entries and
        // the reason.
        _statusLabel.Text = "Memindai WiFi yang terlihat oleh alat…";
        // The scan runs once, and the same AP list fills the dropdown on every attempt.
        var aps = await ScanWifiAsync(port);
        string? ssid = null; string pass = ""; int attempt = 0;
        // Loop: kalau alat gagal tersambung, tampilkan alasannya + minta user perbaiki, lalu Sambungkan ulang.
        while (true)
        {
            attempt++;
            // The first attempt shows no error. Later attempts show the reason stored by the
            // previous attempt's polling.
            string? errMsg = attempt > 1 ? _lastWifiReason : "";
            string? sel = null; string passIn = "";
            // Invoke runs the dialog synchronously on the UI thread. sel stays null unless
            // Sambungkan was pressed, which is how a skip is detected below.
            Invoke(() =>
            {
                using var dlg = new Form
                {
                    Text = "WiFi Toko", StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new Size(460, 190), FormBorderStyle = FormBorderStyle.FixedDialog
                };
                dlg.Controls.Add(new Label { Text = "WiFi:", Left = 14, Top = 14, Width = 90 });
                var dd = new ComboBox { Left = 108, Top = 12, Width = 336, DropDownStyle = ComboBoxStyle.DropDown };
                foreach (var ap in aps) dd.Items.Add(ap);
                // On retries the last SSID is restored, and tbPass below restores the last
                // password, so only the wrong part needs correcting.
                if (ssid != null) dd.Text = ssid; else if (aps.Count > 0) dd.SelectedIndex = 0;
                dlg.Controls.Add(dd);
                dlg.Controls.Add(new Label { Text = "Password:", Left = 14, Top = 48, Width = 90 });
                var tbPass = new TextBox { Left = 108, Top = 46, Width = 336, Text = pass };
                dlg.Controls.Add(tbPass);
                dlg.Controls.Add(new Label
                {
                    Text = !string.IsNullOrEmpty(errMsg)
                        ? $"Percobaan {attempt - 1} gagal: {errMsg}\r\nPerbaiki lalu tekan Sambungkan lagi."
                        : (aps.Count > 0 ? $"Alat melihat {aps.Count} WiFi (hanya 2.4 GHz). " : "Daftar WiFi tidak tersedia (firmware lama) - ketik SSID. ")
                          + "\r\nPassword salah tidak menutup dialog — isi ulang sampai alat tersambung.",
                    Left = 14, Top = 80, Width = 430, Height = 48,
                    ForeColor = !string.IsNullOrEmpty(errMsg) ? Color.Firebrick : Color.DarkSlateGray
                });
                var ok = new Button { Text = "Sambungkan", Left = 100, Top = 140, Width = 100, DialogResult = DialogResult.OK };
                var skip = new Button { Text = "Lewati", Left = 208, Top = 140, Width = 80, DialogResult = DialogResult.Cancel };
                dlg.Controls.AddRange([ok, skip]);
                dlg.AcceptButton = ok; dlg.CancelButton = skip;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    var chosen = dd.SelectedItem as WifiAp;
                    // The AP's raw Ssid is used only while the combo text still equals the
                    // selected item's display text. If the user edited or typed a name, the
                    // trimmed typed text is used instead.
                    sel = chosen != null && dd.Text == chosen.ToString() ? chosen.Ssid : dd.Text.Trim();
                    passIn = tbPass.Text;
                }
            });
            if (sel == null) return false; // Lewati — tidak provisioned

            // Sending an empty name is refused. attempt still increments on the way back, and the
            // dialog then shows _lastWifiReason, which is empty if nothing has been sent yet.
            if (sel.Length == 0)
            {
                AmsNotify.Show(this,
                    "Nama WiFi masih kosong — pilih dari daftar atau ketik manual.\r\n(Tekan Lewati bila memang ingin melewati pengaturan WiFi.)",
                    "WiFi Toko", MessageBoxButtons.OK, MessageBoxIcon.Information);
                continue; // kembali ke dialog dengan state terakhir
            }
            ssid = sel; pass = passIn;

            _statusLabel.Text = $"Mengirim WiFi {ssid} ke alat (percobaan {attempt})…";
            // Sends "wifi sta ssid=<name> pass=<password>" and waits up to 8000 ms for a reply
            // tagged WIFI. A null result means the device did not answer.
            var send = await FirmwareFlashService.SendCommandAsync(port, "wifi sta ssid=" + ssid + " pass=" + pass, "WIFI", 8000, default);
            // Cleared so that each attempt reports only its own failure reason.
            _lastWifiReason = "";
            if (send == null)
                _lastWifiReason = "Alat tidak menjawab perintah WiFi — cek kabel USB.";
            else
            {
                // Polls status up to 15 times at 3 s intervals (about 45 s plus up to 4 s per
                // unanswered poll) and stops early on success or on a reported error.
                for (int i = 0; i < 15; i++)
                {
                    await Task.Delay(3000);
                    var st = await FirmwareFlashService.SendCommandAsync(port, "status", "STATUS", 4000, default);
                    // An unanswered status poll is not a failure. The loop simply waits for the
                    // next one.
                    if (st == null) continue;
                    // Success needs STA mode and an IP other than 0.0.0.0. The host is stored as
                    // ip:8090, saved to config, enables the WiFi button and is handed to the meter
                    // tab.
                    if (st.Contains("mode=STA", StringComparison.OrdinalIgnoreCase))
                    {
                        var ip = Core.FwVersion.KeyValue(st, "ip");
                        if (!string.IsNullOrEmpty(ip) && ip != "0.0.0.0")
                        {
                            _wifiFoundHost = $"{ip}:8090";
                            if (_btnWifiUse != null) _btnWifiUse.Enabled = true;
                            WifiNet.AmsDeviceConfig.SaveMeterHost(_wifiFoundHost);
                            _alatUkur?.SetMeterHost(_wifiFoundHost);
                            return true;   // mode=STA tanpa IP = join belum jadi / gagal: baca sta_err
                        }
                    }
                    // A sta_err other than "-" means the firmware gave up. It ends the polling
                    // with a readable reason for the next dialog.
                    var err = Core.FwVersion.KeyValue(st, "sta_err");
                    if (!string.IsNullOrEmpty(err) && err != "-")
                    {
                        // FW melaporkan alasan gagal — ubah kode jadi kalimat: masalahnya apa, solusinya apa.
                        string rssi = Core.FwVersion.KeyValue(st, "rssi");
                        string staReason = Core.FwVersion.KeyValue(st, "sta_reason");
                        string auth = Core.FwVersion.KeyValue(st, "auth");
                        // A signal hint is added only when rssi parses and is non-zero. For
                        // example, -78 gives " (sinyal -78 dBm)".
                        string sig = int.TryParse(rssi, out var rv) && rv != 0 ? $" (sinyal {rv} dBm)" : "";
                        // Any error code not listed falls through to the generic timeout message.
                        string msg = err switch
                        {
                            "NO_SSID" => "SSID tidak ditemukan oleh alat - nama salah, WiFi 5 GHz saja, atau terlalu jauh.",
                            "AUTH_FAIL" => "Password WiFi salah (ditolak router)" + sig + " — huruf besar/kecil harus persis, sekarang terlihat jadi cek langsung.",
                            "WPA3" => "Keamanan WiFi tidak didukung (" + auth + ") - ubah router ke WPA2-PSK atau WPA2/WPA3 campuran.",
                            "WEAK" => "Sinyal terlalu lemah" + sig + " - dekatkan alat ke router.",
                            "REJECT" => "Router menolak koneksi (filter MAC / batas klien / isolasi)" + sig + ".",
                            _ => "Waktu habis saat menyambung" + sig + " - sinyal lemah atau router menolak."
                        };
                        // The firmware's numeric reason is appended as "[kode N]" unless it is
                        // empty or "0".
                        _lastWifiReason = msg + (string.IsNullOrEmpty(staReason) || staReason == "0" ? "" : " [kode " + staReason + "]");
                        break;
                    }
                }
                // If every poll ran out without success or a reported error, the next dialog shows
                // a timeout reason.
                if (_lastWifiReason.Length == 0) _lastWifiReason = "Waktu habis — alat tidak melaporkan hasil join.";
            }
        }
    }

    // ---------- Tawar provisioning otomatis saat alat tidak ber-identitas terdeteksi ----------

    private async Task MaybeOfferProvisionAsync(string port, string kind)
    {
        // _provisionOfferShown prevents a second offer while one is open, and the finally block
        // resets it. The checks below also skip ports the user already answered this session.
        if (_provisionRunning || _provisionOfferShown || IsDisposed) return;
        // The port must still be listed. A device unplugged while this call was pending gets no
        // offer.
        if (!FirmwareFlashService.ListPorts().Contains(port, StringComparer.OrdinalIgnoreCase)) return; // sudah dicabut
        if (_offerNeverPorts.Contains(port)) return; // user bilang "jangan tanya lagi" sesi ini untuk port ini
        if (_offerDismissedPorts.Contains(port)) return; // user bilang "nanti" sesi ini untuk port ini
        // A port provisioned this session is offered again only if it reports as unprovisioned.
        if (_provisionDonePorts.Contains(port) && kind != "unprov") return; // sudah di-provision sesi ini barusan
        // No offer is shown until an activation email is stored for this install id.
        if (AmsAccount.StoredActivationEmail(_hub.Options.InstallId) is null) return; // belum login — tunggu owner login dulu
        _provisionOfferShown = true;
        try
        {
            // A port flashed this session that still lacks identity gets a retry of activation
            // without reflashing. Cancel only postpones it for the session.
            if (_flashedPorts.Contains(port) && kind == "unprov")
            {
                if (AmsNotify.Show(this,
                    "Aktivasi alat belum selesai (" + port + ").\n\n"
                    + "Firmware sudah terpasang, tetapi identitas alat belum tersimpan.\n"
                    + "Ulangi aktivasi sekarang? (tidak perlu flash ulang)",
                    "Aktivasi alat belum selesai", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry)
                {
                    await RunProvisionWizardAsync();
                }
                else
                {
                    _offerDismissedPorts.Add(port);
                }
                return;
            }
            // For the non-"unprov" kind, the text warns that preparing rewrites firmware and
            // resets identity.
            var msgTitle = kind == "unprov"
                ? "Perangkat ATLAS di " + port + " belum ber-identitas."
                : "Chip ESP32 di " + port + " terdeteksi, tetapi tetap tidak menjawab setelah masa tenang,\ndan port ini belum pernah melaporkan perangkat ATLAS.";
            var msg = msgTitle + "\nSiapkan perangkat sekarang?\n\n"
                      + (kind == "unprov"
                          ? ""
                          : "Perhatian: siapkan = menulis ulang firmware DAN mereset identitas alat.\n"
                            + "Kalau alat sebenarnya masih sehat, cabut-pasang USB lalu biarkan terdeteksi ulang.\n\n")
                      + "YES = siapkan    NO = nanti    CANCEL = jangan tanya lagi untuk alat ini (sesi ini)";
            // Yes runs the wizard, Cancel adds the port to the never-ask set, and No adds it to
            // the dismissed set. Both sets are checked at the top of this method.
            var r = AmsNotify.Show(this, msg, "Perangkat Baru", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
            {
                await RunProvisionWizardAsync();
            }
            else if (r == DialogResult.Cancel)
            {
                _offerNeverPorts.Add(port);  // CANCEL = jangan tanya lagi untuk port ini selama sesi ini
            }
            else
            {
                _offerDismissedPorts.Add(port);  // NO = nanti: jangan ulang untuk port ini sesi ini
            }
        }
        finally { _provisionOfferShown = false; }
    }

    /// <summary>
    /// Perangkat ATLAS belum ber-identitas terlihat lewat jaringan, tetapi tidak ada
    /// alat di USB → minta user menyambungkan kabel USB untuk menyiapkannya.
    /// </summary>
    private void NoteNetworkUnprovisioned()
    {
        if (_provisionRunning || IsDisposed) return;
        // The hint appears only when the gate sees a device whose id is UNPROVISIONED (ignoring
        // case) and no USB device is attached.
        if (_gate.Devices.Any(d => string.Equals(d.DeviceId, "UNPROVISIONED", StringComparison.OrdinalIgnoreCase))
            && _usbDevices.Count == 0)
        {
            _statusLabel.Text = "Alat belum ber-identitas terlihat lewat WiFi - sambungkan kabel USB untuk menyiapkannya.";
        }
    }

    private async Task BindFirstUnboundAsync()
    {
        // Picks the first device with a valid signature and no bound install. Without one, the
        // message names the first foreign-bound device, if any, with the unbind command to use.
        var free = _gate.Devices.FirstOrDefault(d => d.SigValid && string.IsNullOrEmpty(d.BoundInstall));
        var foreign = _gate.ForeignDevices();
        if (free is null)
        {
            var msg = foreign.Count > 0
                ? $"Perangkat {foreign[0].DeviceId} sudah terikat ke instalasi lain.\n" +
                  "Hubungi admin untuk kode unbind, lalu kirim 'scope unbind key=<kode>'."
                : "Tidak ada perangkat ATLAS yang belum terikat di LAN.";
            AmsNotify.Show(this, msg, "Bind Perangkat", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _statusLabel.Text = $"Bind ke {free.DeviceId}...";
        // The status line shows the outcome, and the device panel is refreshed whether binding
        // succeeded or not.
        var ok = await _gate.TryBindAsync(free);
        _statusLabel.Text = ok ? $"Perangkat {free.DeviceId} terikat ke instalasi ini." : $"Bind ke {free.DeviceId} gagal.";
        RefreshDevicePanel();
    }

    private void ToggleSplit()
    {
        if (_split == null)
        {
            // Buat split: panel kiri = tab existing, panel kanan = kosong
            _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            // _tabs moves into the left panel. SetChildIndex(…, 0) puts the split first in
            // z-order, so docking lays it out last and Fill takes the remaining space.
            Controls.Remove(_tabs);
            _split.Panel1.Controls.Add(_tabs);
            _tabsRight = new TabControl { Dock = DockStyle.Fill };
            _split.Panel2.Controls.Add(_tabsRight);
            Controls.Add(_split);
            Controls.SetChildIndex(_split, 0);
            AttachTabMenu(_tabs);
            AttachTabMenu(_tabsRight);
            // SplitterDistance can throw when the value is outside the allowed range. It is half
            // the width with a 200 px minimum, so a 1000 px wide form gives 500.
            try { _split.SplitterDistance = Math.Max(200, ClientSize.Width / 2); } catch { }
            if (_btnSplit != null) _btnSplit.Text = "GABUNG";
            if (_btnSwapPanels != null) _btnSwapPanels.Enabled = true;
            _statusLabel.Text = "Split aktif — klik kanan pada tab untuk memindahkannya ke panel lain.";
        }
        else
        {
            // Gabung balik: semua tab dari panel kanan dipindah ke panel kiri
            foreach (TabPage tp in _tabOrder)
            {
                // Each page in _tabOrder is removed from both controls and appended to _tabs, so
                // after merging the left tabs follow _tabOrder's sequence.
                _tabsRight!.TabPages.Remove(tp);
                _tabs.TabPages.Remove(tp);
                _tabs.TabPages.Add(tp);
            }
            // The split is kept locally and disposed only after Controls.Add has moved _tabs out
            // of Panel1. Disposing it earlier would dispose _tabs with it.
            var sc = _split;
            _split = null;
            Controls.Remove(sc);
            _tabsRight?.Dispose();
            _tabsRight = null;
            Controls.Add(_tabs);
            Controls.SetChildIndex(_tabs, 0);
            sc.Dispose();
            // The context menu is removed because moving tabs needs a second panel.
            _tabs.ContextMenuStrip = null;
            if (_btnSplit != null) _btnSplit.Text = "SPLIT L/R";
            if (_btnSwapPanels != null) _btnSwapPanels.Enabled = false;
        }
    }

    private IEnumerable<string> PrewarmPhrases()
    {
        // Builds the phrases to pre-generate for speech. That is two warnings, "Tab " plus each
        // tab title, and "Tegangan 1 volt" through "Tegangan 30 volt", so 32 phrases plus one per
        // titled tab.
        var list = new List<string>
        {
            "Perhatian. Titik ukur terhubung singkat.",
            "Perhatian. Titik ukur di bawah batas bawah.",
        };
        foreach (TabPage tab in _tabs.TabPages)
        {
            if (!string.IsNullOrWhiteSpace(tab.Text)) list.Add("Tab " + tab.Text);
        }
        for (int i = 1; i <= 30; i++) list.Add($"Tegangan {i} volt");
        return list;
    }

    // Pembacaan tab — sebut nama tab saat berpindah (bila suara aktif). Satu mesin untuk kiri/kanan.
    private void AttachTabNarrator(TabControl tc)
    {
        // HashSet.Add returns false for a control already hooked. AttachTabMenu runs on every
        // split, yet each control gets only one narration handler.
        if (!_narratedTabs.Add(tc)) return;
        tc.SelectedIndexChanged += (_, _) =>
        {
            if (_muteTabNarasi) return;
            try
            {
                var name = tc.SelectedTab?.Text ?? "";
                if (name.Length > 0 && _asSet.Suara)
                {
                    // Queued speech is cleared first, so fast tab switching speaks only the tab
                    // finally selected.
                    AlatUkurTab.ClearSpeechQueue();
                    AlatUkurTab.SpeakAms("Tab " + name);
                }
            }
            catch { /* never block UI */ }
        };
    }

    /// <summary>Klik kanan pada tab → "Pindah ke panel lain".</summary>
    private void AttachTabMenu(TabControl tc)
    {
        AttachTabNarrator(tc);
        // Each call creates a new menu and replaces the previous one on the control.
        var cms = new ContextMenuStrip();
        tc.ContextMenuStrip = cms;
        cms.Opening += (_, _) =>
        {
            // The items are rebuilt on every open, so the target panel and its label reflect
            // whether a split currently exists. Without one, only the swap and merge items appear.
            cms.Items.Clear();
            var other = tc == _tabs ? _tabsRight : _tabs;
            if (other != null)
            {
                var label = tc == _tabs
                    ? "Pindah ke panel kanan"
                    : "Pindah ke panel kiri";
                cms.Items.Add(label, null, (_, _) =>
                {
                    // Moves only the selected page and makes it selected on the target side.
                    var page = tc.SelectedTab;
                    if (page is null) return;
                    tc.TabPages.Remove(page);
                    other.TabPages.Add(page);
                    other.SelectedTab = page;
                });
            }
            // Tukar panel L/R fisik
            cms.Items.Add("Tukar posisi panel L/R", null, (_, _) => SwapSplitPanels());
            cms.Items.Add("Gabungkan panel", null, (_, _) => ToggleSplit());
        };
    }

    /// <summary>
    /// Tukar isi panel L dan R: tab panel kiri pindah ke kanan, tab panel kanan pindah ke kiri.
    /// </summary>
    private void SwapSplitPanels()
    {
        // Swapping needs both tab controls, so it does nothing outside split mode.
        if (_split == null || _tabsRight == null) return;

        // Simpan tab yang sedang aktif di masing-masing panel
        var activeLeft = _tabs.SelectedTab;
        var activeRight = _tabsRight.SelectedTab;

        // Ambil semua tab dari kedua panel
        var leftPages = _tabs.TabPages.Cast<TabPage>().ToList();
        var rightPages = _tabsRight.TabPages.Cast<TabPage>().ToList();

        // Bersihkan kedua panel
        _tabs.TabPages.Clear();
        _tabsRight.TabPages.Clear();

        // Isi panel kiri dengan tab dari panel kanan
        foreach (var p in rightPages) _tabs.TabPages.Add(p);
        // Isi panel kanan dengan tab dari panel kiri
        foreach (var p in leftPages) _tabsRight.TabPages.Add(p);

        // Pulihkan tab aktif di posisi barunya
        if (activeRight != null) _tabs.SelectedTab = activeRight;
        // The previously active pages are reselected on their new sides, because adding pages
        // alone does not keep that selection.
        if (activeLeft != null) _tabsRight.SelectedTab = activeLeft;
    }

    // ---------- Identitas toko tersimpan ----------

    private static string IdentityPath()
    {
        // The root folder is created on every path lookup, so both loading and saving can assume
        // it exists.
        var root = AppDataPaths.Root;
        Directory.CreateDirectory(root);
        return Path.Combine(root, "store_identity.json");
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON for StoreIdentity.
    /// </summary>
    private static StoreIdentity? LoadStoreIdentity()
    {
        try
        {
            var p = IdentityPath();
            return File.Exists(p)
                ? System.Text.Json.JsonSerializer.Deserialize<StoreIdentity>(File.ReadAllText(p))
                : null;
        }
        catch { return null; }
    }

    private static void SaveStoreIdentity(string token)
    {
        try
        {
            // Only StoreToken is set, and the write replaces the whole file. Failures are dropped.
            var json = System.Text.Json.JsonSerializer.Serialize(new StoreIdentity { StoreToken = token });
            File.WriteAllText(IdentityPath(), json);
        }
        catch { }
    }

    private sealed partial record UsbPortTrack(string Chip, DateTime QuietUntil);

    // ---------- Tombol ringkas ----------

    internal static Button MakeWifiBtn(string t, bool enabled = true) =>
        new() { Text = t, Width = 173, Height = 26, Margin = new Padding(0, 0, 4, 3), Enabled = enabled };

}
