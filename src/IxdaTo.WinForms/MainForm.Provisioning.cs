/*
 * Handles the account button, the store-binding status label, and USB setup of ESP32-C3 devices,
 * from the first serial status check through flashing, identity allocation and binding to this
 * install, then Wi-Fi setup. RunProvisionWizardAsync picks a port and reads the device's bind
 * status, then either only installs an identity or downloads and flashes firmware first. It then
 * calls AfterProvisionAsync for new identities and FinishWithWifiAsync, which polls
 * VerifyLanDevicesAsync and its HMAC TCP challenge until the device is seen on the LAN. These
 * steps share _gate and the per-port sets and maps (_provisionDonePorts, _flashedPorts,
 * _handledPorts, _usbTrack), along with the _provisionRunning and _lanBusy flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdaTo.Broker;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

public partial class MainForm : Form
{
    /// <summary>
    /// Picks the first source that applies: the Firestore binding from the logged-in account, then
    /// the hub binding unless its status is "none", then an unbound message whose hint depends on
    /// login. The label is green only for an active binding and red otherwise.
    /// </summary>
    private void RefreshBindingLabel()
    {
        if (_bindingLabel is null) return;
        if (_fsBinding is not null)
        {
            // A missing BoundUntilUtc shows "-" in place of the local dd/MM/yyyy date.
            _bindingLabel.Text = $"Integrasi store: {_fsBinding.StatusText} — {_fsBinding.KodeKonter} " +
                                 $"(s/d {_fsBinding.BoundUntilUtc?.ToLocalTime().ToString("dd/MM/yyyy") ?? "-"}, login {AmsAccount.Email})";
            _bindingLabel.ForeColor = _fsBinding.IsActive ? Color.DarkGreen : Color.DarkRed;
            return;
        }
        var b = _hub.Binding;
        if (b is not null && b.Status != "none")
        {
            _bindingLabel.Text = $"Integrasi store: {b.StatusText} — {b.KodeKonter} " +
                                 $"(s/d {b.BoundUntilUtc?.ToLocalTime().ToString("dd/MM/yyyy") ?? "-"}, oleh {b.BoundBy})";
            _bindingLabel.ForeColor = b.IsActive ? Color.DarkGreen : Color.DarkRed;
            return;
        }
        if (AmsAccount.LoggedIn)
        {
            _bindingLabel.Text = "Integrasi store: BELUM TERIKAT — login " + AmsAccount.Email + ", minta owner daftarkan Install ID ini.";
        }
        else
        {
            _bindingLabel.Text = "Integrasi store: BELUM TERIKAT — login akun ATLAS atau minta owner daftarkan Install ID.";
        }
        _bindingLabel.ForeColor = Color.DarkRed;
    }

    /// <summary>
    /// Toggles the account. When logged in, it logs out and clears the Firestore binding. The gate
    /// then gets a placeholder required email and a null license, and the status text reports
    /// measurement as locked. When logged out, it shows the login dialog and wires the new account
    /// into the gate.
    /// </summary>
    private void AccountButtonAsync()
    {
        if (AmsAccount.LoggedIn)
        {
            AmsAccount.Logout();
            _fsBinding = null;
            _gate.SetRequiredEmail("__no_login__");
            _gate.SetLicense(null);
            _btnLogin.Text = "LOGIN";
            _txtLoginEmail.Text = "";
            _statusLabel.Text = "Logout — akun ATLAS dilepas, pengukuran terkunci.";
            RefreshBindingLabel();
            return;
        }
        using var dlg = new AmsLoginForm(_txtLoginEmail.Text, _hub.Options.InstallId);
        // Nothing changes if the dialog is cancelled or the account is still not logged in after
        // it closes.
        if (dlg.ShowDialog(this) != DialogResult.OK || !AmsAccount.LoggedIn) return;
        ApplyLoggedInUi();
        RefreshBindingFromFirestoreAsync();
        _gate.SetRequiredEmail(AmsAccount.Email);
        // ContinueWith runs the email-based device check once the license and key refresh has
        // finished, whether or not that refresh succeeded.
        RefreshLicenseAndKeysAsync().ContinueWith(_ => VerifyDevicesWithEmailAsync());
    }

    private async Task RunProvisionWizardAsync()
    {
        var installId = _hub.Options.InstallId;
        var email = AmsAccount.StoredActivationEmail(installId);
        // Without a stored activation email for this install ID, the wizard ends silently.
        if (email is null) return;
        var ports = FirmwareFlashService.ListPorts();
        if (ports.Length == 0)
        {
            AmsNotify.Show(this, "Colok perangkat ESP32-C3 via USB dulu.", "Perangkat", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The first port is used directly. The picker dialog appears only when more than one port
        // is listed, and cancelling it ends the wizard.
        var port = ports[0];
        if (ports.Length > 1)
        {
            using var picker = new Form { Text = "Pilih Port Perangkat", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(280, 110), FormBorderStyle = FormBorderStyle.FixedDialog };
            var combo = new ComboBox { Left = 12, Top = 14, Width = 256, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(ports);
            combo.SelectedIndex = 0;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 90, Top = 60, Width = 80 };
            var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel, Left = 178, Top = 60, Width = 80 };
            picker.Controls.AddRange(new Control[] { combo, ok, cancel });
            picker.AcceptButton = ok;
            picker.CancelButton = cancel;
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            port = (string)combo.SelectedItem!;
        }
        var esptool = FirmwareFlashService.FindEsptool();
        if (esptool is null)
        {
            AmsNotify.Show(this, "Komponen flash belum terpasang — update AMS ke versi terbaru.", "Perangkat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var dlg = new FlashProgressForm();
        string? tmpBin = null;
        _provisionRunning = true;
        try
        {
            dlg.Show(this);

            // 0) Cek status alat SEBELUM flash: sudah beridentitas + firmware cukup baru → tak usah flash ulang.
            var statusLine = await FirmwareFlashService.SendCommandAsync(port, "scope bindstatus", "BIND", 1500);
            // fresh means the device answered and reported UNPROVISIONED, and isProvisioned means
            // it answered with anything else. With no answer, both are false and firmwareOk is
            // also false, so the full flash path runs and requests a new allocation.
            var fresh = statusLine != null && statusLine.Contains("UNPROVISIONED", StringComparison.OrdinalIgnoreCase);
            var isProvisioned = statusLine != null && !fresh;
            var devOverride = DevFirmwareOverride();
            // The minimum firmware version is higher when a local override binary is configured.
            var minVerGate = devOverride != null ? "2.2.4" : "2.1.3";
            var firmwareOk = statusLine != null && FwVersion.AtLeast(FwVersion.FromStatusLine(statusLine), minVerGate);
            // Example: a device that answers with an identity and firmware of at least the minimum
            // version needs nothing, so the wizard closes the progress dialog and stops here.
            if (isProvisioned && firmwareOk)
            {
                dlg.Close();
                AmsNotify.Show(this, "Alat sudah beridentitas dan menjalankan firmware terbaru — tidak perlu penyiapan ulang.", "Perangkat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Generic firmware that is new enough skips the download. Only the identity is
            // requested, written and bound.
            if (fresh && firmwareOk)
            {
                dlg.SetStage("Firmware generik sudah terpasang — meminta alokasi…");
                var provA = await AmsAccount.RequestProvisionAsync(email, installId);
                dlg.SetStage("Memasang identitas perangkat…");
                await FirmwareFlashService.ProvisionAsync(port, provA.DeviceId, provA.DeviceSecret, provA.SigSecret);
                dlg.SetStage("Mengikat perangkat ke AMS ini…");
                await FirmwareFlashService.SendCommandAsync(port, $"scope bind install={installId}", "BIND_OK", 8000);
                await AfterProvisionAsync(port, provA);
                tmpBin = null; // tidak ada unduhan baru untuk dibersihkan
                AmsAccount.SaveProvisionedDevice(installId, provA.DeviceId);
                _provisionDonePorts.Add(port);
                RefreshDevicePanel();
                dlg.Close();
                await FinishWithWifiAsync(port, provA.DeviceId, provA);
                return;
            }

            // 1) Unduh + flash firmware
            dlg.SetStage("Mengunduh firmware dari server…");
            // Each run writes to a uniquely named temp file, which the finally block deletes.
            tmpBin = Path.Combine(Path.GetTempPath(), $"ams-fw-{Guid.NewGuid():N}.bin");
            if (devOverride != null)
            {
                File.Copy(devOverride, tmpBin, true);
            }
            else
            {
                await AmsAccount.DownloadFirmwareAsync(tmpBin, email, new Progress<int>(p => dlg.SetStage($"Mengunduh firmware… {p}%", p)));
            }
            AmsAccount.ProvisionResult? prov = null;
            // An allocation is requested before flashing only when the device was not shown to
            // hold an identity. That includes a device that gave no status answer.
            if (!isProvisioned)
            {
                dlg.SetStage("Meminta alokasi perangkat…");
                prov = await AmsAccount.RequestProvisionAsync(email, installId);
            }
            dlg.SetStage(isProvisioned ? "Memperbarui firmware perangkat…" : "Menulis firmware ke perangkat…", 0);
            await FirmwareFlashService.FlashAsync(port, esptool, tmpBin, new Progress<int>(p => dlg.SetStage($"Menulis firmware… {p}%", p)));
            dlg.SetStage("Menunggu perangkat hidup kembali…");
            // The port can reappear under another name after flashing. The code waits up to 25 s
            // and falls back to the old name, and both names are recorded as flashed.
            var newPort = await FirmwareFlashService.WaitForPortAsync(port, 25000);
            var port2 = newPort ?? port;
            _flashedPorts.Add(port);
            _flashedPorts.Add(port2);
            // 2) Pasang identitas hanya bila alat memang belum beridentitas (jangan sentuh identitas perangkat lama)
            if (prov == null)
            {
                // Reached only for a device that held an identity before flashing. If the new
                // firmware now reports UNPROVISIONED, an allocation is requested at this point.
                var stat2 = await FirmwareFlashService.SendCommandAsync(port2, "scope bindstatus", "BIND", 2500);
                if (stat2 != null && stat2.Contains("UNPROVISIONED", StringComparison.OrdinalIgnoreCase))
                    prov = await AmsAccount.RequestProvisionAsync(email, installId);
            }
            if (prov != null)
            {
                dlg.SetStage("Memasang identitas perangkat…");
                await FirmwareFlashService.ProvisionAsync(port2, prov.DeviceId, prov.DeviceSecret, prov.SigSecret);
            }
            dlg.SetStage("Mengikat perangkat ke AMS ini…");
            await FirmwareFlashService.SendCommandAsync(port2, $"scope bind install={installId}", "BIND_OK", 8000);
            // Only a newly installed identity is saved and verified over USB. A device that keeps
            // its old identity is just re-bound.
            if (prov != null)
            {
                AmsAccount.SaveProvisionedDevice(installId, prov.DeviceId);
                await AfterProvisionAsync(port2, prov);
            }
            FirmwareFlashService.ResetViaSerial(port2);
            _provisionDonePorts.Add(port);
            _provisionDonePorts.Add(port2);
            _handledPorts.Remove(port2);
            // After the reset, the port leaves the handled set and gets a fresh tracking entry
            // stamped eight seconds ahead.
            _usbTrack[port2] = new UsbPortTrack(null, DateTime.UtcNow.AddSeconds(8));
            RefreshDevicePanel();
            dlg.Close();
            // If no allocation was made and no device ID is stored, the ID is empty.
            // FinishWithWifiAsync then can never see it verified, so its wait runs all 25 rounds
            // and ends in the retry prompt.
            var deviceId = prov?.DeviceId ?? AmsAccount.StoredDeviceId(installId) ?? "";
            await FinishWithWifiAsync(port2, deviceId, prov);
        }
        catch (Exception ex)
        {
            dlg.Close();
            // Only error messages containing "aktivasi" (case-insensitive) lead to the offer to
            // verify the OTP again.
            if (ex.Message.Contains("aktivasi", StringComparison.OrdinalIgnoreCase))
            {
                // Aktivasi bermasalah → tawarkan verifikasi ulang OTP inline
                if (AmsNotify.Show(this, "Penyiapan gagal: " + ex.Message + "\n\nVerifikasi ulang OTP sekarang?", "Perangkat", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    await RequestOtpAndVerifyAsync(installId, email);
            }
            else
            {
                AmsNotify.Show(this, "Penyiapan perangkat gagal: " + ex.Message, "Perangkat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns after the dialog is shown.
            // Errors from deleting the temp file are ignored.
            _provisionRunning = false;
            if (tmpBin != null) { try { File.Delete(tmpBin); } catch { } }
        }
    }

    // Opsional (dev): path biner firmware lokal dari dev_firmware_override.txt
    private static string? DevFirmwareOverride()
    {
        // Reads a path from the text file under the app data root and strips whitespace and
        // quotes. The path is accepted only if the file exists and is exactly 0x400000 bytes long.
        // Any failure gives null, which means a normal download.
        try
        {
            var p = Path.Combine(ZENTATIA_MANAGEMENT.AppDataPaths.Root, "dev_firmware_override.txt");
            if (!File.Exists(p)) return null;
            var path = File.ReadAllText(p).Trim().Trim('"');
            return File.Exists(path) && new FileInfo(path).Length == 0x400000 ? path : null;
        }
        catch { return null; }
    }

    private async Task AfterProvisionAsync(string port, AmsAccount.ProvisionResult prov)
    {
        // The key refresh must come before the USB challenge below, or the new device's signature
        // key would not be known when the reply is checked.
        await RefreshLicenseAndKeysAsync(); // izinkan sig perangkat baru

        // Firmware baru → verifikasi tantangan-respons langsung via USB, tanpa menunggu WiFi
        _handledPorts.Remove(port);
        // Forgetting the port's handled and tracking state makes it look new to later USB checks.
        _usbTrack.Remove(port);
        var bs = await FirmwareFlashService.SendCommandAsync(port, "scope bindstatus", "BIND", 2500);
        // USB verification runs only if the device answered the bind status command within 2.5 s.
        if (bs != null) await VerifyUsbDeviceAsync(port, bs);

        await VerifyDevicesWithEmailAsync();
        // The gate is reapplied on the UI thread through BeginInvoke.
        BeginInvoke(() => ApplyGate(_gate.IsUnlocked));
    }

    // Verifikasi perangkat LAN dengan tantangan-respons HMAC (bukan sekadar pengumuman) — anti-spoof.
    private async Task VerifyLanDevicesAsync()
    {
        // _lanBusy stops overlapping runs. The finally block resets it even when a challenge
        // throws.
        if (_lanBusy || IsDisposed) return;
        _lanBusy = true;
        try
        {
            foreach (var d in _gate.LanDevicesNeedingChallenge())
            {
                // Per-device throttle: a device challenged at t=0 is skipped until t≥8 s. The
                // timestamp is set before the challenge, so failed attempts are throttled as well.
                if (_lanChallengeAt.TryGetValue(d.DeviceId, out var last) && DateTime.UtcNow - last < TimeSpan.FromSeconds(8))
                    continue;
                _lanChallengeAt[d.DeviceId] = DateTime.UtcNow;
                if (await TcpChallengeAsync(d))
                {
                    _gate.MarkTcpVerified(d.DeviceId);
                    await EnsureOwnershipAsync(d.DeviceId);
                    // The status text and device panel are updated on the UI thread.
                    BeginInvoke(() => { _statusLabel.Text = $"{d.DeviceId} terverifikasi lewat WiFi ({d.Ip})."; RefreshDevicePanel(); });
                }
            }
        }
        catch { /* abaikan */ }
        finally { _lanBusy = false; }
    }

    /// <summary>
    /// Returns true only if the device signs a fresh random nonce with a key known for its ID. If
    /// no local signature key exists and the user is logged in, the key is fetched first.
    /// </summary>
    private async Task<bool> TcpChallengeAsync(AtlasDeviceAnnounce d)
    {
        if (DeviceKeyStore.SigSecret(d.DeviceId) == null && AmsAccount.LoggedIn)
            await AmsAccount.FetchDeviceKeyAsync(d.DeviceId, _gate.InstallId);
        var nonce = DeviceCrypto.NewNonce();
        using var t = new TcpTransport(d.Ip, d.Port);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        if (!await t.OpenAsync(cts.Token)) return false;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // transport's LineReceived callback.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        t.LineReceived += (_, line) =>
        {
            line = line.Trim();
            if (line.StartsWith("CHAL", StringComparison.OrdinalIgnoreCase) || line.StartsWith("SERR", StringComparison.OrdinalIgnoreCase))
                tcs.TrySetResult(line);
        };
        await t.WriteLineAsync("scope challenge nonce=" + nonce, cts.Token);
        // The first CHAL or SERR line wins. With no such line within 3.5 s, the result is false.
        if (await Task.WhenAny(tcs.Task, Task.Delay(3500)) != tcs.Task) return false;
        var reply = tcs.Task.Result;
        var id = FwVersion.KeyValue(reply, "device") ?? "";
        var inst = FwVersion.KeyValue(reply, "install") ?? "";
        // The literal "(kosong)" is turned into an empty install value before the signature is
        // compared.
        if (inst == "(kosong)") inst = "";
        var sig = FwVersion.KeyValue(reply, "sig") ?? "";
        // Accepted only if the ID matches the announcement, the signature is 16 characters long,
        // and the install is empty or this one. Any key from _gate.KeysFor must also reproduce the
        // signature, compared case-insensitively.
        return id == d.DeviceId && sig.Length == 16 && (inst.Length == 0 || inst == _gate.InstallId)
               && _gate.KeysFor(id).Any(k => string.Equals(DeviceCrypto.ChallengeSig(k, nonce, id, inst), sig, StringComparison.OrdinalIgnoreCase));
    }

    private async Task FinishWithWifiAsync(string port, string deviceId, AmsAccount.ProvisionResult? prov)
    {
        // Repeats Wi-Fi setup until the device is verified over the LAN or the user declines to
        // retry.
        while (true)
        {
            _statusLabel.Text = "Langkah WiFi: masukkan SSID + password WiFi toko (jaringan yang sama dengan PC ini).";
            if (await SetupWifiAsync(port))
            {
                _statusLabel.Text = "Alat tersambung WiFi — menunggu AMS melihatnya lewat jaringan…";
                var verified = false;
                // Polls once a second for up to 25 s. With the 8 s throttle in
                // VerifyLanDevicesAsync, the device is challenged about three or four times in
                // that window.
                for (int w = 0; w < 25 && !verified; w++)
                {
                    await Task.Delay(1000);
                    await VerifyLanDevicesAsync();
                    verified = deviceId.Length > 0 && _gate.IsTcpVerified(deviceId);
                }
                if (verified)
                {
                    ApplyGate(_gate.IsUnlocked);
                    AmsNotify.Show(this,
                        $"Selesai — {deviceId} terhubung ke AMS lewat WiFi.\n\n" +
                        "Kabel USB BOLEH DICABUT. Selanjutnya alat dipakai lewat WiFi toko\n" +
                        "(PC/laptop ini harus di jaringan yang sama).",
                        "Perangkat Siap", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var hint = "Alat sudah join WiFi, tapi AMS belum melihatnya di jaringan.\n" +
                           "Kemungkinan: PC ini di jaringan/SSID lain (atau WiFi tamu/isolasi klien aktif),\n" +
                           "atau Windows Firewall memblokir AMS (izinkan UDP 8890 & TCP 8090 untuk jaringan Private).";
                // Only Retry goes back to Wi-Fi setup. Any other answer leaves the loop.
                if (AmsNotify.Show(this, hint + "\n\n" +
                        "Sementara itu alat tetap bisa dipakai lewat kabel USB.\n" +
                        "Hotspot alat: ATLAS-SCOPE, password: " + HotspotPassText(prov) + "\n\n" +
                        "Ulangi pengaturan WiFi?", "WiFi",
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) break;
            }
            else
            {
                // A non-empty _lastWifiReason is shown as the first line of the message.
                var why = _lastWifiReason.Length > 0 ? $"Alasan: {_lastWifiReason}\n" : "";
                var msg = why +
                          "Alat belum bergabung ke WiFi toko (tetap mode AP ATLAS-SCOPE).\n" +
                          "Kemungkinan SSID/password salah, WiFi 5 GHz saja (ESP32-C3 hanya 2.4 GHz), atau sinyal lemah.\n\n" +
                          "Sementara itu alat tetap bisa dipakai lewat kabel USB.\n" +
                          "Hotspot alat: ATLAS-SCOPE, password: " + HotspotPassText(prov) + "\n\n" +
                          "Ulangi pengaturan WiFi?";
                if (AmsNotify.Show(this, msg, "WiFi", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) break;
            }
        }
    }

    private static string HotspotPassText(AmsAccount.ProvisionResult? prov)
    {
        var secret = prov?.DeviceSecret;
        // The hotspot password is derived from the device secret. When no allocation was made in
        // this run, the user is pointed to the device's label or card instead.
        return string.IsNullOrEmpty(secret) ? "lihat label/kartu alat" : DeviceCrypto.HotspotPassword(secret);
    }

    private async Task RequestOtpAndVerifyAsync(string installId, string email)
    {
        try
        {
            _statusLabel.Text = "Mengirim kode OTP ke email…";
            await AmsAccount.RequestOtpAsync(email, installId);
            string? code = null;
            // Invoke shows the OTP dialog on the UI thread and blocks until it closes, so code is
            // set before the check below.
            Invoke(() =>
            {
                using var pf = new Form { Text = "Verifikasi OTP", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 110), FormBorderStyle = FormBorderStyle.FixedDialog };
                pf.Controls.Add(new Label { Text = $"Kode 6 angka dikirim ke {email}:", Left = 12, Top = 14, Width = 280 });
                var tb = new TextBox { Left = 12, Top = 38, Width = 170 };
                tb.MaxLength = 6;
                pf.Controls.Add(tb);
                var ok = new Button { Text = "Verifikasi", DialogResult = DialogResult.OK, Left = 190, Top = 36, Width = 90 };
                var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel, Left = 190, Top = 68, Width = 90 };
                pf.Controls.AddRange(new Control[] { ok, cancel });
                pf.AcceptButton = ok; pf.CancelButton = cancel;
                if (pf.ShowDialog(this) == DialogResult.OK) code = tb.Text.Trim();
            });
            // A cancelled dialog or a blank entry ends the method without verifying. Errors from
            // sending or verifying are shown in the status label.
            if (string.IsNullOrWhiteSpace(code)) return;
            await AmsAccount.VerifyOtpAsync(email, installId, code!);
            _statusLabel.Text = "Aktivasi terverifikasi ulang — coba penyiapan lagi.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Verifikasi OTP gagal: " + ex.Message;
        }
    }

    // Daftar AP terlihat oleh perangkat: "list=rssi,ch,bssid,SSIDhex;..." → daftar terurut kuat→lemah
    private static async Task<List<WifiAp>> ScanWifiAsync(string port)
    {
        var aps = new List<WifiAp>();
        var line = await FirmwareFlashService.SendCommandAsync(port, "wifi scan", "SCAN", 15000);
        if (line == null) return aps;
        var idx = line.IndexOf("list=", StringComparison.Ordinal);
        if (idx < 0) return aps;
        // The 5 skips the length of "list=". Entries are separated by ';' and fields by ','.
        var body = line.Substring(idx + 5).Trim();
        foreach (var item in body.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = item.Split(',');
            // Items with fewer than four fields, or a non-numeric RSSI or channel, are skipped. So
            // are SSIDs that are not valid hex or that decode to an empty string.
            if (p.Length < 4 || !int.TryParse(p[0], out var rssi) || !int.TryParse(p[1], out var ch)) continue;
            string ssid;
            try { ssid = System.Text.Encoding.UTF8.GetString(Convert.FromHexString(p[3])); } catch { continue; }
            if (ssid.Length == 0) continue;
            var dup = aps.FindIndex(a => a.Ssid == ssid);
            // Duplicate SSIDs keep the stronger entry. Example: the same SSID at -70 and then -55
            // keeps the -55 entry with its channel and BSSID.
            if (dup >= 0) { if (aps[dup].Rssi < rssi) aps[dup] = new WifiAp(ssid, rssi, ch, p[2]); }
            else aps.Add(new WifiAp(ssid, rssi, ch, p[2]));
        }
        // Sorted by RSSI from highest to lowest, so -40 comes before -55. A missing or malformed
        // reply gives an empty list.
        return aps.OrderByDescending(a => a.Rssi).ToList();
    }
}
