using System.Net.Sockets;
using System.Text;

namespace IxdaTo.Core;

/// <summary>
/// Gerbang lisensi perangkat keras: terbuka hanya bila lisensi AMS sah (Install ID ini + email login,
/// belum kedaluwarsa) DAN ada alat ATLAS yang terbukti (USB, atau pengumuman ber-HMAC + tantangan TCP),
/// boleh dilayani install ini, dan milik akun (email terverifikasi / tercantum di lisensi).
/// Pengumuman = satu datagram UDP ke 8890 (IP = pengirim), sig = <see cref="DeviceCrypto.AnnounceSig"/>:
/// <c>ANNOUNCE device=&lt;id&gt; port=&lt;tcp&gt; install=&lt;terikat|kosong&gt; sig=&lt;16 hex&gt; name=&lt;nama&gt; fw=&lt;versi&gt;</c>.
/// Event bisa datang dari thread latar.
/// </summary>
public sealed class HardwareLicenseGate : IDisposable
{
    private const string NoLogin = "__no_login__"; // tidak ada yang login → terkunci
    private static readonly TimeSpan Basi = TimeSpan.FromSeconds(15); // entri LAN tanpa pengumuman selama ini dibuang

    private readonly object _lock = new();
    private readonly object _lockEvent = new(); // GateChanged berurutan, tidak tertukar antar-thread
    private readonly Dictionary<string, AtlasDeviceAnnounce> _alat = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _tcpOk = new(StringComparer.OrdinalIgnoreCase);   // lulus tantangan TCP
    private readonly HashSet<string> _emailOk = new(StringComparer.OrdinalIgnoreCase); // milik akun yang login
    private readonly Dictionary<string, string> _kunci = new(StringComparer.OrdinalIgnoreCase);
    private UdpClient? _udp;
    private Timer? _timer;
    private bool _unlocked;
    private volatile bool _disposed;

    public HardwareLicenseGate() => InstallId = InstallIdentity.InstallId;

    public string InstallId { get; }
    public string? RequiredEmail { get; private set; }
    public AmsLicense? License { get; private set; }
    public bool IsUnlocked { get { lock (_lock) return _unlocked; } }
    /// <summary>deviceId → SIG secret (program memakai DeviceKeyStore.SigSecret).</summary>
    public Func<string, string?>? DeviceKeyResolver { get; set; }

    public event EventHandler<bool>? GateChanged;   // argumen = terbuka; hanya saat IsUnlocked berbalik
    public event EventHandler? DevicesChanged;      // daftar alat atau status verifikasinya berubah

    /// <summary>Mulai dengar pengumuman alat (UDP 8890) + buang entri LAN yang basi.</summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HardwareLicenseGate));
            if (_timer != null) return;
            _timer = new Timer(_ => { try { BuangBasi(); } catch { } }, null, 3000, 3000);
            try { _udp = LanUdp.BindIPv4(8890); } catch (SocketException) { return; } // port terpakai → jalur USB tetap jalan
            _ = TerimaAsync(_udp);
        }
    }

    public void SetRequiredEmail(string? email)
    {
        bool berubah;
        lock (_lock)
        {
            if (string.Equals(RequiredEmail, email, StringComparison.OrdinalIgnoreCase)) return;
            (RequiredEmail, berubah) = (email, _emailOk.Count > 0);
            _emailOk.Clear(); // kepemilikan akun lama tidak berlaku untuk akun baru
        }
        Berubah(berubah);
    }

    public void SetLicense(AmsLicense? lic) { lock (_lock) License = lic; Reevaluate(); }

    /// <summary>Hitung ulang IsUnlocked; GateChanged hanya bila berbalik.</summary>
    public void Reevaluate()
    {
        lock (_lockEvent)
        {
            bool now;
            lock (_lock) { now = HitungTerbuka(); if (now == _unlocked) return; _unlocked = now; }
            GateChanged?.Invoke(this, now);
        }
    }

    private bool HitungTerbuka()
    {
        var (lic, email) = (License, RequiredEmail);
        if (lic == null || string.IsNullOrWhiteSpace(email) || email == NoLogin
            || !string.Equals(lic.InstallId, InstallId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(lic.Email, email, StringComparison.OrdinalIgnoreCase)
            || lic.IsExpired(DateTimeOffset.UtcNow))
            return false;
        return _alat.Values.Any(d => d.CanServe(InstallId)
            && (d.UsbVerified || (d.SigValid && _tcpOk.Contains(d.DeviceId)))
            && (_emailOk.Contains(d.DeviceId) || lic.DeviceIds.Contains(d.DeviceId, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>Buang cache kunci per alat, cek ulang SigValid semua pengumuman.</summary>
    public void ReloadKeys()
    {
        bool berubah = false;
        lock (_lock)
        {
            _kunci.Clear();
            foreach (var d in _alat.Values.Where(d => d.Sig.Length > 0))
            {
                var valid = SigCocok(d.DeviceId, d.BoundInstall, d.Sig);
                berubah |= d.SigValid != valid;
                d.SigValid = valid;
            }
        }
        Berubah(berubah);
    }

    /// <summary>Salinan semua alat (LAN + USB).</summary>
    public IReadOnlyList<AtlasDeviceAnnounce> Devices { get { lock (_lock) return _alat.Values.Select(Salin).ToList(); } }
    public IEnumerable<AtlasDeviceAnnounce> UsableDevices() => Devices.Where(d => d.CanServe(InstallId)).ToList();
    public IReadOnlyList<AtlasDeviceAnnounce> ForeignDevices() => Devices.Where(d => d.BoundElsewhere(InstallId)).ToList();
    /// <summary>Alat LAN ber-sig sah, boleh dilayani, belum lulus tantangan TCP.</summary>
    public IEnumerable<AtlasDeviceAnnounce> LanDevicesNeedingChallenge() =>
        Devices.Where(d => d.Ip.Length > 0 && d.SigValid && d.CanServe(InstallId) && !IsTcpVerified(d.DeviceId)).ToList();

    public bool IsEmailVerified(string deviceId) { lock (_lock) return _emailOk.Contains(deviceId); }
    public void MarkEmailVerified(string deviceId) { bool b; lock (_lock) b = _emailOk.Add(deviceId); Berubah(b); }
    public bool IsTcpVerified(string deviceId) { lock (_lock) return _tcpOk.Contains(deviceId); }
    public void MarkTcpVerified(string deviceId) { bool b; lock (_lock) b = _tcpOk.Add(deviceId); Berubah(b); }

    /// <summary>Alat terbukti lewat USB; false = kabel dicabut (entri khusus USB hilang).</summary>
    public void SetUsbVerified(string deviceId, string boundInstall, bool verified)
    {
        bool berubah = false;
        lock (_lock)
        {
            if (!_alat.TryGetValue(deviceId, out var d))
            {
                if (!verified) return;
                _alat[deviceId] = d = new AtlasDeviceAnnounce { DeviceId = deviceId };
                berubah = true;
            }
            if (!verified && d.Ip.Length == 0) { _alat.Remove(deviceId); berubah = true; } // alat hanya di USB
            else if (verified) { berubah |= !d.UsbVerified || d.BoundInstall != boundInstall; d.UsbVerified = true; d.BoundInstall = boundInstall ?? ""; }
            else { berubah |= d.UsbVerified; d.UsbVerified = false; } // masih terlihat di LAN
        }
        Berubah(berubah);
    }

    /// <summary>SIG secret yang dicoba untuk alat: dari resolver (penyimpanan lokal), di-cache per alat.</summary>
    public IEnumerable<string> KeysFor(string deviceId)
    {
        lock (_lock)
        {
            if (!_kunci.TryGetValue(deviceId, out var k))
            {
                try { k = DeviceKeyResolver?.Invoke(deviceId); } catch { k = null; }
                if (string.IsNullOrEmpty(k)) return Array.Empty<string>(); // belum ada → ditanya lagi lain kali
                _kunci[deviceId] = k!;
            }
            return new[] { k! };
        }
    }

    /// <summary>Ikat alat LAN ke install ini: kirim <c>scope bind install=&lt;InstallId&gt;</c>, tunggu <c>BIND_OK</c>.</summary>
    public async Task<bool> TryBindAsync(AtlasDeviceAnnounce d)
    {
        try
        {
            using var t = new TcpTransport(d.Ip, d.Port);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (!await t.OpenAsync(cts.Token).ConfigureAwait(false)) return false;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            t.LineReceived += (_, line) =>
            {
                if (line.Trim().StartsWith("BIND_OK", StringComparison.OrdinalIgnoreCase)) tcs.TrySetResult(true);
                else if (line.Trim().StartsWith("SERR", StringComparison.OrdinalIgnoreCase)) tcs.TrySetResult(false); // mis. terikat ke PC lain
            };
            await t.WriteLineAsync("scope bind install=" + InstallId, cts.Token).ConfigureAwait(false);
            if (await Task.WhenAny(tcs.Task, Task.Delay(4000)).ConfigureAwait(false) != tcs.Task || !tcs.Task.Result) return false;
        }
        catch { return false; }
        bool berubah = false;
        lock (_lock)
            if (_alat.TryGetValue(d.DeviceId, out var e) && e.BoundInstall != InstallId) { e.BoundInstall = InstallId; berubah = true; }
        d.BoundInstall = InstallId;
        Berubah(berubah);
        return true;
    }

    private async Task TerimaAsync(UdpClient udp)
    {
        while (!_disposed)
            try
            {
                var r = await udp.ReceiveAsync().ConfigureAwait(false);
                Pengumuman(Encoding.UTF8.GetString(r.Buffer).Trim(), r.RemoteEndPoint.Address.ToString());
            }
            catch { if (_disposed) return; }
    }

    private void Pengumuman(string line, string ip)
    {
        var id = FwVersion.KeyValue(line, "device") ?? "";
        if (!line.StartsWith("ANNOUNCE ", StringComparison.Ordinal) || id.Length == 0) return;
        var install = FwVersion.KeyValue(line, "install") ?? "";
        var sig = FwVersion.KeyValue(line, "sig") ?? "";
        var port = int.TryParse(FwVersion.KeyValue(line, "port"), out var p) && p > 0 ? p : 8090;
        bool berubah;
        lock (_lock)
        {
            if (_disposed) return;
            var valid = SigCocok(id, install, sig);
            berubah = !_alat.TryGetValue(id, out var d);
            if (berubah) _alat[id] = d = new AtlasDeviceAnnounce { DeviceId = id };
            if (d!.Ip != ip || d.Port != port) { _tcpOk.Remove(id); berubah = true; } // alamat lain → tantang ulang (anti-spoof)
            berubah |= d.SigValid != valid || d.BoundInstall != install;
            d.Ip = ip; d.Port = port; d.BoundInstall = install; d.Sig = sig; d.SigValid = valid;
            d.Name = FwVersion.KeyValue(line, "name") ?? "";
            d.LastSeen = DateTimeOffset.UtcNow;
        }
        Berubah(berubah);
    }

    private bool SigCocok(string id, string install, string sig) => sig.Length == 16
        && KeysFor(id).Any(k => string.Equals(DeviceCrypto.AnnounceSig(k, id, install), sig, StringComparison.OrdinalIgnoreCase));

    private void BuangBasi()
    {
        bool berubah = false;
        lock (_lock)
            foreach (var d in _alat.Values.Where(d => d.Ip.Length > 0 && DateTimeOffset.UtcNow - d.LastSeen > Basi).ToList())
            {
                berubah = true;
                _tcpOk.Remove(d.DeviceId);
                if (!d.UsbVerified) _alat.Remove(d.DeviceId);
                else { d.Ip = ""; d.Port = 0; d.Sig = ""; d.SigValid = false; } // tinggal jalur USB
            }
        Berubah(berubah); // sekaligus cek ulang kedaluwarsa lisensi
    }

    private void Berubah(bool alatBerubah)
    {
        if (alatBerubah && !_disposed) DevicesChanged?.Invoke(this, EventArgs.Empty);
        Reevaluate(); // setiap perubahan status → hitung ulang gerbang
    }

    private static AtlasDeviceAnnounce Salin(AtlasDeviceAnnounce d) => new() { DeviceId = d.DeviceId, Ip = d.Ip, Port = d.Port,
        BoundInstall = d.BoundInstall, Sig = d.Sig, SigValid = d.SigValid, UsbVerified = d.UsbVerified, Name = d.Name, LastSeen = d.LastSeen };

    public void Dispose()
    {
        lock (_lock) { if (_disposed) return; _disposed = true; }
        _timer?.Dispose();
        _udp?.Dispose(); // ReceiveAsync berhenti
    }
}
