/*
 * Manages the optional security password (sandi), the full-window lock screen, the top strip
 * buttons, per-device email verification, and tabs that can be detached or covered by a lock
 * overlay. RecheckUnlockAsync drives the unlock check in a fixed order: it reloads the license and
 * device keys, scans serial ports, then verifies devices by email. After that it asks _gate to
 * re-evaluate and applies the result. State shared across methods includes _gate, _lockScreen,
 * _lockPass, _floatCtx, _hwTabRefs and _lockOverlays. Status messages go to _statusLabel, and UI
 * updates from async work are marshalled with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdaTo.Broker;
using IxdaTo.Core;
using Microsoft.Win32;
using SystemDrawing = System.Drawing.Graphics;
using ZENTATIA_MANAGEMENT.Forms;

namespace IxdaTo.WinForms;

public partial class MainForm : Form
{
    /// <summary>
    /// There are three paths. With no activation email it only posts a status message. With no
    /// sandi yet it opens SandiForm in Set mode without an OTP. If a sandi already exists, changing
    /// or disabling it both require an OTP first.
    /// </summary>
    private async void OpenSandiAsync()
    {
        // Sandi adalah fitur OPSI dan HANYA boleh setelah toko teraktivasi (OTP
        // email) — tombol ini memaksa langkah itu lebih dulu (prinsip AMS).
        string installId = _hub.Options.InstallId;
        // A null result means the install was never activated by OTP. This email is also where the
        // OTP is sent below.
        string? email = AmsAccount.StoredActivationEmail(installId);
        if (email == null)
        {
            _statusLabel.Text = "Aktivasi AMS dulu sebelum mengatur sandi.";
            return;
        }

        // First-time setup needs no OTP. Only changing or disabling an existing sandi does.
        if (!AmsAccount.HasSandi(installId))
        {
            using var f = new SandiForm(SandiForm.Mode.Set, installId);
            if (f.ShowDialog(this) == DialogResult.OK)
                _statusLabel.Text = "Sandi keamanan tersimpan — akan diminta setiap AMS dibuka.";
            return;
        }

        // Sudah punya sandi: ganti (dengan OTP) atau nonaktifkan (dengan OTP)
        var pick = AmsNotify.Show(this,
            "Sandi keamanan sedang aktif.\n\nYES = Ganti sandi baru\nNO  = Nonaktifkan sandi\n\nKeduanya memerlukan kode OTP ke email pemilik.",
            "Sandi Keamanan", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel exits before any OTP is requested, so no code is emailed.
        if (pick == DialogResult.Cancel) return;
        try
        {
            // If requesting or verifying the OTP throws, the catch below shows the message and
            // returns, so the sandi is left unchanged.
            await AmsAccount.RequestOtpAsync(email, installId);
            string? code = null;
            using Form input = new() { Text = "Verifikasi OTP", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(280, 110), FormBorderStyle = FormBorderStyle.FixedDialog };
            var txt = new TextBox { Left = 60, Top = 12, Width = 160, PlaceholderText = "kode 6 angka" };
            var ok = new Button { Text = "Verifikasi", Left = 90, Top = 56, Width = 90 };
            // Setting DialogResult on a modal form closes it and returns that value from
            // ShowDialog.
            ok.Click += (_, _) => { code = txt.Text.Trim(); input.DialogResult = DialogResult.OK; };
            input.Controls.AddRange(new Control[] { txt, ok });
            // AcceptButton lets Enter submit the code.
            input.AcceptButton = ok;
            // Closing the dialog or leaving the box empty returns silently, with no message and no
            // change.
            if (input.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(code)) return;
            // Execution only reaches the Yes/No branch if this returns without throwing.
            await AmsAccount.VerifyOtpAsync(email, installId, code);
        }
        catch (Exception ex)
        {
            AmsNotify.Show(this, "Verifikasi OTP gagal: " + ex.Message, "Sandi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Yes opens SandiForm in Recover mode to set a new sandi. No clears it directly, because
        // the OTP has already been verified.
        if (pick == DialogResult.Yes)
        {
            using var f = new SandiForm(SandiForm.Mode.Recover, installId);
            if (f.ShowDialog(this) == DialogResult.OK)
                _statusLabel.Text = "Sandi keamanan diperbarui.";
        }
        else
        {
            AmsAccount.ClearSandi(installId);
            _statusLabel.Text = "Sandi keamanan dinonaktifkan.";
        }
    }

        // ---------- KUNCI / BUKA ----------
    private void LockNow()
    {
        // If the screen is already locked, a repeated Ctrl+L or KUNCI click does nothing.
        if (_lockScreen != null) return;
        // Locking is refused unless some unlock path exists, either a sandi or a logged-in account
        // email. TryUnlockAsync fails on any other input.
        if (!AmsAccount.HasSandi(_hub.Options.InstallId) && AmsAccount.Email == null)
        {
            _statusLabel.Text = "Login atau atur sandi keamanan dulu sebelum mengunci.";
            return;
        }
        // The lock screen is a Fill panel placed over the whole client area. Its hint label
        // depends on whether a sandi is set.
        _lockScreen = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 24, 40) };

        var card = new Panel { Size = new Size(340, 200), BackColor = Color.White };
        var title = new Label { Text = "🔒  AMS TERKUNCI", Dock = DockStyle.Top, Height = 50, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.DarkRed };
        var hint = new Label { Text = AmsAccount.HasSandi(_hub.Options.InstallId) ? "Masukkan sandi keamanan untuk melanjutkan." : "Masukkan PASSWORD akun ATLAS untuk melanjutkan.", Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DarkSlateGray };
        _lockPass = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true, Height = 32 };
        var btnUnlock = new Button { Text = "BUKA", Dock = DockStyle.Top, Height = 36 };
        btnUnlock.Click += async (_, _) => { await TryUnlockAsync(); };
        // Docked controls are laid out from the last added to the first. So title ends up topmost
        // and the BUKA button sits lowest.
        card.Controls.Add(btnUnlock); card.Controls.Add(_lockPass); card.Controls.Add(hint); card.Controls.Add(title);
        _lockScreen.Controls.Add(card);
        // Centres the card, with Math.Max keeping it on-screen. Example: a client width of 300
        // gives (300−340)/2 = −20, which is clamped to 0.
        card.Left = Math.Max(0, (ClientSize.Width - card.Width) / 2);
        card.Top = Math.Max(0, (ClientSize.Height - card.Height) / 2);
        // Re-centres the card whenever the lock panel is resized, using the same clamp.
        _lockScreen.Resize += (_, _) => { card.Left = Math.Max(0, (_lockScreen.ClientSize.Width - card.Width) / 2); card.Top = Math.Max(0, (_lockScreen.ClientSize.Height - card.Height) / 2); };
        Controls.Add(_lockScreen);
        _lockScreen.BringToFront();
        // Disabling every other top-level control stops keyboard focus from reaching content
        // behind the overlay.
        foreach (Control c in Controls) c.Enabled = c == _lockScreen;   // tab/split, strip atas (SPLIT, TUKAR, SANDI), status: hanya BUKA
        // Detached tab windows are tracked in _floatCtx and are disabled too.
        foreach (var ff in _floatCtx.Keys) ff.Enabled = false;          // jendela tab terpisah ikut terkunci
        _lockPass.Focus();
    }
    private async Task TryUnlockAsync()
    {
        // Checks the sandi if one is set. Otherwise it tries an online login with the account
        // password. If neither is available, unlocking fails.
        string pass = _lockPass.Text;
        string instLocal = _hub.Options.InstallId;
        bool ok;
        if (AmsAccount.HasSandi(instLocal))
            ok = AmsAccount.VerifySandi(instLocal, pass);
        else if (AmsAccount.Email != null)
        {
            // Success is read from LoggedIn after the call. Any exception, network errors
            // included, counts as a wrong password.
            try { await AmsAccount.LoginAsync(AmsAccount.Email, pass); ok = AmsAccount.LoggedIn; }
            catch { ok = false; }
        }
        else ok = false;
        if (!ok)
        {
            _lockPass.Clear(); _lockPass.Focus();
            AmsNotify.Show(this, "Sandi/password salah.", "Terkunci", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reverses the disabling done in LockNow, both for the form's controls and for detached
        // windows.
        foreach (Control c in Controls) c.Enabled = true;
        foreach (var ff in _floatCtx.Keys) ff.Enabled = true;
        // Removing the panel before disposing it, then nulling the field, lets LockNow lock again
        // later.
        if (_lockScreen != null)
        {
            Controls.Remove(_lockScreen);
            _lockScreen.Dispose();
            _lockScreen = null;
        }
        _statusLabel.Text = "Terbuka — lanjut bekerja.";
    }
    /// <summary>
    /// The ticker is added first as Fill, so it is laid out last and takes whatever width the
    /// right-docked buttons leave.
    /// </summary>
    private Panel BuildTopStrip()
    {
        var strip = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(255, 250, 230) };
        _tickerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        _tickerLabel = new Label { AutoSize = false, BackColor = Color.Transparent, ForeColor = Color.FromArgb(140, 90, 0), Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        _tickerPanel.Controls.Add(_tickerLabel);
        SetTickerText(TickerText());
        strip.Controls.Add(_tickerPanel);
        _btnSplit = new Button { Text = "SPLIT L/R", Dock = DockStyle.Right, Width = 78, FlatStyle = FlatStyle.Flat };
        _btnSplit.Click += (_, _) => ToggleSplit();
        var btnLock = new Button { Text = "KUNCI", Dock = DockStyle.Right, Width = 64, FlatStyle = FlatStyle.Flat };
        btnLock.Click += (_, _) => LockNow();
        var btnSandi = new Button { Text = "SANDI", Dock = DockStyle.Right, Width = 64, FlatStyle = FlatStyle.Flat };
        btnSandi.Click += (_, _) => OpenSandiAsync();
        // The swap button starts disabled.
        _btnSwapPanels = new Button { Text = "⇄ TUKAR", Dock = DockStyle.Right, Width = 78, FlatStyle = FlatStyle.Flat, Enabled = false };
        _btnSwapPanels.Click += (_, _) => SwapSplitPanels();
        strip.Controls.Add(_btnSplit);
        strip.Controls.Add(_btnSwapPanels);
        strip.Controls.Add(btnLock);
        strip.Controls.Add(btnSandi);
        return strip;
    }

    /// <summary>Ctrl+L = kunci cepat (kebiasaan kasir).</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks Ctrl+L as handled, so the focused control never receives it.
        if (keyData == (Keys.Control | Keys.L)) { LockNow(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    /// <summary>
    /// BeginInvoke queues the update onto the UI thread, so this can be called from background
    /// work. The IsDisposed check covers the form closing before the queued delegate runs.
    /// </summary>
    private void ApplyLoggedInUi()
        => BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            _txtLoginEmail.Text = AmsAccount.Email ?? "";
            _txtLoginEmail.Enabled = false;
            _btnLogin.Text = "LOGOUT";
            _statusLabel.Text = $"Login sebagai {AmsAccount.Email}.";
        }));

    /// <summary>Verifikasi per alat: alat aktif bila terdaftar atas email akun yang login
    /// (alat lewat WiFi harus terjangkau lebih dulu).</summary>
    private async Task VerifyDevicesWithEmailAsync()
    {
        // Nothing is done without a login and an email the gate requires.
        if (!AmsAccount.LoggedIn || _gate.RequiredEmail == null) return;
        string localDev = AmsAccount.StoredDeviceId(_gate.InstallId);
        foreach (var dev in _gate.UsableDevices())
        {
            // Devices already verified are skipped, so each cycle only checks the rest.
            if (_gate.IsEmailVerified(dev.DeviceId)) continue;
            // A device matching the id stored locally for this install (case-insensitive) is
            // marked verified without any network call.
            if (!string.IsNullOrWhiteSpace(localDev) &&
                string.Equals(localDev, dev.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                _gate.MarkEmailVerified(dev.DeviceId); // alat kunci ini = alat login
                BeginInvoke(new Action(() => _statusLabel.Text = $"Perangkat {dev.DeviceId} terverifikasi untuk {AmsAccount.Email} — pengukuran aktif."));
                continue;
            }
            try
            {
                // Devices not verified over USB must accept a TCP connection within 2000 ms.
                // Otherwise they are skipped for this cycle.
                if (!dev.UsbVerified)
                {
                    using var probe = new TcpClient();
                    Task connect = probe.ConnectAsync(dev.Ip, dev.Port);
                    // WhenAny does not cancel the connect. The probe is disposed when the try
                    // block ends.
                    await Task.WhenAny(connect, Task.Delay(2000));
                    if (!connect.IsCompletedSuccessfully || !probe.Connected) continue;
                }
                // The registry must name the same email (case-insensitive) and have a status of
                // exactly "active".
                AmsAccount.DeviceRegistry? reg = await AmsAccount.FetchDeviceRegistryAsync(dev.DeviceId);
                if (reg != null &&
                    string.Equals(reg.Email, AmsAccount.Email, StringComparison.OrdinalIgnoreCase) &&
                    reg.Status == "active")
                {
                    _gate.MarkEmailVerified(dev.DeviceId);
                    BeginInvoke(new Action(() => _statusLabel.Text = $"Perangkat {dev.DeviceId} terverifikasi untuk {AmsAccount.Email} — pengukuran aktif."));
                }
            }
            catch { /* jaringan/server — coba lagi siklus berikut */ }
        }
    }

    /// <summary>Bungkus tab dengan strip "⧉ LEPAS" agar tab bisa dilepas.</summary>
    private TabPage DetachableTab(string title, Control content)
    {
        // The holder panel wraps the content, and it is this panel that DetachTab receives. The
        // strip is added after the content, so it docks on top while the content fills the rest.
        var page = new TabPage(title);
        var holder = new Panel { Dock = DockStyle.Fill };
        content.Dock = DockStyle.Fill;
        holder.Controls.Add(content);
        holder.Controls.Add(MakeDetachStrip(title, page, holder));
        page.Controls.Add(holder);
        // Every tab built here or by HardwareTab is recorded in _hwTabRefs as (title, page,
        // holder).
        _hwTabRefs.Add((title, page, holder));
        return page;
    }
    private Panel MakeDetachStrip(string title, TabPage page, Panel holder)
    {
        var strip = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(18, 26, 42) };
        var lbl = new Label { Text = "  " + title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(140, 150, 170), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        var btn = new Button { Text = "⧉ LEPAS", Dock = DockStyle.Right, Width = 84, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(120, 200, 255), Font = new Font("Segoe UI", 8f, FontStyle.Bold), Cursor = Cursors.Hand };
        btn.FlatAppearance.BorderColor = Color.FromArgb(70, 120, 170);
        // This strip calls DetachTab with false, while HardwareTab's nota bar passes true.
        btn.Click += (_, _) => DetachTab(title, page, holder, false);
        strip.Controls.Add(lbl);
        strip.Controls.Add(btn);
        return strip;
    }

    /// <summary>Tab ber-AMS NOTA + overlay KUNCI: konten pengukuran,
    /// terkunci sampai lisensi+alat siap.</summary>
    private TabPage HardwareTab(string title, Control content, string[]? jenisOnly = null)
    {
        var page = new TabPage(title);
        var holder = new Panel { Dock = DockStyle.Fill };
        content.Dock = DockStyle.Fill;
        holder.Controls.Add(content);
        // jenisOnly is passed to AmsNotaBar unchanged, and null is the default.
        holder.Controls.Add(new AmsNotaBar(() => DetachTab(title, page, holder, true), jenisOnly));
        page.Controls.Add(holder);
        _hwTabRefs.Add((title, page, holder));

        // The overlay is added to the page rather than the holder, then brought to front, so when
        // shown it covers both the content and the nota bar.
        var overlay = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 16, 28) };
        var lockMsg = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(200, 210, 230),
            Font = new Font("Segoe UI", 11f),
            Text = "TERKUNCI\r\n\r\nFitur ini aktif setelah: (1) login + aktivasi OTP, dan\r\n(2) alat ukur ATLAS (ESP32-C3) milik akun ini terdeteksi —\r\ncolok lewat kabel USB, atau alat tersambung ke WiFi toko yang sama.\r\nAlat baru: colok USB, AMS menawarkan penyiapan otomatis.",
        };
        var btnCheck = new Button { Text = "CEK ULANG", Dock = DockStyle.Bottom, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.DarkCyan, ForeColor = Color.White };
        btnCheck.Click += async (_, _) => await RecheckUnlockAsync();
        overlay.Controls.Add(lockMsg);
        overlay.Controls.Add(btnCheck);
        // It starts hidden. Every overlay is collected in _lockOverlays.
        overlay.Visible = false;
        page.Controls.Add(overlay);
        overlay.BringToFront();
        _lockOverlays.Add(overlay);
        return page;
    }

    private async Task RecheckUnlockAsync()
    {
        _statusLabel.Text = "Memeriksa ulang lisensi dan alat…";
        // Clears the port bookkeeping before the scan so the recheck does not reuse earlier
        // per-port results.
        _handledPorts.Clear();
        _portRetries.Clear();
        _usbTrack.Clear();
        // Order matters: the license and keys come first, then the port scan, then email
        // verification, and only then is the gate re-evaluated.
        await RefreshLicenseAndKeysAsync();
        await ScanSerialPortsOnceAsync();
        await VerifyDevicesWithEmailAsync();
        _gate.Reevaluate();
        ApplyGate(_gate.IsUnlocked);
        // With no license, it shows the server's refusal reason only if the user is logged in,
        // activated and a reason exists. Otherwise it points to the token. With a license present,
        // the missing piece is the device.
        if (!_gate.IsUnlocked)
            _statusLabel.Text = _gate.License == null
                ? (AmsAccount.LoggedIn && AmsAccount.IsActivated(_gate.InstallId) && AmsAccount.LicenseRefusal is { } alasan
                    ? "Masih terkunci: " + alasan   // sudah login + OTP: alasan dari server lisensi
                    : "Masih terkunci: token aktivasi belum ada/kedaluwarsa — login online + OTP.")
                : "Masih terkunci: alat ATLAS milik akun ini belum terdeteksi (USB/WiFi).";
    }
    /// <summary>Muat ulang lisensi (lokal; server jika sempat) + kunci per alat.
    /// Gagal dari server = tetap pakai lisensi lokal.</summary>
    private async Task RefreshLicenseAndKeysAsync()
    {
        string inst = _gate.InstallId;
        // The local license is loaded first, with the stored activation email as a fallback, so
        // offline use still works.
        string? email = AmsAccount.Email ?? AmsAccount.StoredActivationEmail(inst);
        _gate.SetLicense(AmsAccount.LoadLicense(inst, email));
        // The server is only consulted when the user is logged in and activated. A null result
        // keeps the local license.
        if (AmsAccount.LoggedIn && AmsAccount.IsActivated(inst))
        {
            AmsLicense? fresh = await AmsAccount.RefreshLicenseAsync(inst);
            if (fresh != null)
            {
                _gate.SetLicense(fresh);
                // A key is fetched only for license devices that have no signing secret in
                // DeviceKeyStore yet.
                foreach (string did in fresh.DeviceIds)
                {
                    if (DeviceKeyStore.SigSecret(did) == null)
                        await AmsAccount.FetchDeviceKeyAsync(did, inst);
                }
            }
        }
        _gate.ReloadKeys(); // kunci baru bisa turun ke cache per alat
    }
}
