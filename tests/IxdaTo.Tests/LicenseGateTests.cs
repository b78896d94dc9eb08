using System.Diagnostics;
using IxdaTo.Core;

namespace IxdaTo.Tests;

// Gerbang lisensi lewat kelas asli + pengganti alat stubs/device/atlas_device.py (hanya 127.0.0.1).
// Tidak ada token lisensi yang dibuat: lisensi sah hanya dari server (AmsLicenseToken.Verify).
[Collection("Jaringan")]
public class LicenseGateTests
{
    const string Kunci = "KUNCI-UJI-01";
    static readonly Func<string, string?> Resolver = id => id.StartsWith("ATL-") ? Kunci : null;

    [Fact]
    public async Task Announce_ValidSig_NeedsChallenge_UntilTcpVerified()
    {
        // Kunci alat dari DeviceKeyStore (DPAPI), seperti MainForm memasangnya.
        IxdaTo.WinForms.DeviceKeyStore.Save("ATL-TEST01", Kunci, null);
        using var gate = new HardwareLicenseGate { DeviceKeyResolver = IxdaTo.WinForms.DeviceKeyStore.SigSecret };
        int changed = 0;
        gate.DevicesChanged += (_, _) => Interlocked.Increment(ref changed);
        gate.Start();
        var alat = StartDevice("ATL-TEST01", Kunci, "", 18091);
        try
        {
            var d = await WaitForDevice(gate, "ATL-TEST01");
            Assert.True(d.SigValid);
            Assert.Equal(("127.0.0.1", 18091, "", "ATLAS_TEST"), (d.Ip, d.Port, d.BoundInstall, d.Name));
            Assert.Contains(gate.UsableDevices(), x => x.DeviceId == "ATL-TEST01");
            var perlu = Assert.Single(gate.LanDevicesNeedingChallenge());

            gate.MarkTcpVerified(perlu.DeviceId);   // tantangan TCP sendiri: MainFormTests (MainForm.TcpChallengeAsync)
            Assert.True(gate.IsTcpVerified("ATL-TEST01"));
            Assert.Empty(gate.LanDevicesNeedingChallenge());

            // Terverifikasi + milik akun, tetapi tanpa lisensi → tetap terkunci.
            gate.SetRequiredEmail("teknisi@toko.id");
            gate.MarkEmailVerified("ATL-TEST01");
            Assert.False(gate.IsUnlocked);
            await Task.Delay(1500); // pengumuman yang sama tidak memicu DevicesChanged lagi
            Assert.Equal(3, changed); // muncul, TCP terverifikasi, email terverifikasi
        }
        finally { Stop(alat); }
    }

    [Fact]
    public async Task TryBind_BindsFreeDevice_DeviceBoundElsewhereIsForeign()
    {
        using var gate = new HardwareLicenseGate { DeviceKeyResolver = Resolver };
        gate.Start();
        var bebas = StartDevice("ATL-BEBAS", Kunci, "", 18092);
        var asing = StartDevice("ATL-ASING", Kunci, "install-pc-lain", 18093);
        try
        {
            var free = await WaitForDevice(gate, "ATL-BEBAS");
            var foreign = await WaitForDevice(gate, "ATL-ASING");
            Assert.True(foreign.SigValid);
            Assert.Equal("ATL-ASING", Assert.Single(gate.ForeignDevices()).DeviceId);
            Assert.DoesNotContain(gate.UsableDevices(), x => x.DeviceId == "ATL-ASING");
            Assert.DoesNotContain(gate.LanDevicesNeedingChallenge(), x => x.DeviceId == "ATL-ASING");
            Assert.False(await gate.TryBindAsync(foreign)); // alat menjawab SERR

            Assert.True(await gate.TryBindAsync(free));
            Assert.Equal(gate.InstallId, gate.Devices.Single(x => x.DeviceId == "ATL-BEBAS").BoundInstall);
            await Task.Delay(1500); // pengumuman berikut membawa install baru dengan sig sah
            var terikat = gate.Devices.Single(x => x.DeviceId == "ATL-BEBAS");
            Assert.True(terikat.SigValid);
            Assert.Equal(gate.InstallId, terikat.BoundInstall);
            Assert.Contains(gate.UsableDevices(), x => x.DeviceId == "ATL-BEBAS");
        }
        finally { Stop(bebas); Stop(asing); }
    }

    [Fact]
    public async Task Announce_WrongKey_IsNotSigValid()
    {
        using var gate = new HardwareLicenseGate { DeviceKeyResolver = Resolver };
        gate.Start();
        var alat = StartDevice("ATL-PALSU", "KUNCI-LAIN", "", 18094);
        try
        {
            var d = await WaitForDevice(gate, "ATL-PALSU");
            Assert.False(d.SigValid);
            Assert.Empty(gate.LanDevicesNeedingChallenge());
            Assert.Empty(gate.UsableDevices());
        }
        finally { Stop(alat); }
    }

    [Fact]
    public void WithoutLicence_VerifiedOwnedUsbDevice_StaysLocked()
    {
        using var gate = new HardwareLicenseGate { DeviceKeyResolver = Resolver };
        int flips = 0;
        gate.GateChanged += (_, _) => flips++;
        gate.SetRequiredEmail("teknisi@toko.id");
        gate.SetUsbVerified("ATL-USB01", gate.InstallId, true);
        gate.MarkEmailVerified("ATL-USB01");
        gate.SetLicense(null);
        gate.Reevaluate();
        Assert.Contains(gate.UsableDevices(), d => d.DeviceId == "ATL-USB01" && d.UsbVerified);
        Assert.False(gate.IsUnlocked);

        gate.SetRequiredEmail("__no_login__");
        Assert.False(gate.IsEmailVerified("ATL-USB01")); // ganti akun → kepemilikan lama dibuang
        Assert.False(gate.IsUnlocked);
        Assert.Equal(0, flips);
    }

    [Fact]
    public void UsbUnplug_RemovesUsbOnlyEntry()
    {
        using var gate = new HardwareLicenseGate { DeviceKeyResolver = Resolver };
        int changed = 0;
        gate.DevicesChanged += (_, _) => changed++;
        gate.SetUsbVerified("ATL-USB02", "", true);
        gate.SetUsbVerified("ATL-USB02", "", true); // tidak ada perubahan → tanpa event
        var d = Assert.Single(gate.Devices);
        Assert.True(d.UsbVerified && !d.SigValid && d.CanServe(gate.InstallId));
        Assert.Empty(gate.LanDevicesNeedingChallenge());

        gate.SetUsbVerified("ATL-USB02", "", false);
        Assert.Empty(gate.Devices);
        Assert.Equal(2, changed);
    }

    static Process StartDevice(string id, string sig, string install, int port)
    {
        var script = Path.Combine(Stub.RepoRoot, "stubs", "device", "atlas_device.py");
        var args = $"\"{script}\" --id {id} --sig {sig} --port {port} --announce-port 8890 --host 127.0.0.1 --fw 2.2.0"
                   + (install.Length > 0 ? " --install " + install : "");
        return Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false })!;
    }

    static void Stop(Process p)
    {
        try { if (!p.HasExited) p.Kill(); p.WaitForExit(3000); } catch { }
        p.Dispose();
    }

    static async Task<AtlasDeviceAnnounce> WaitForDevice(HardwareLicenseGate gate, string id)
    {
        for (int i = 0; i < 80; i++)
        {
            var d = gate.Devices.FirstOrDefault(x => x.DeviceId == id);
            if (d != null) return d;
            await Task.Delay(100);
        }
        throw new TimeoutException($"pengumuman {id} tidak diterima");
    }
}
