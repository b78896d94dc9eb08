using System.Net;
using System.Net.Sockets;
using System.Text;
using IxdaTo.Core;

namespace IxdaTo.Tests;

public class MeterDeviceTests
{
    // FS9721: DC AUTO, "1.234", satuan V
    const string FrameDc1234V = "1620354D5B617F8297A0B0C0D4E0";

    [Fact]
    public async Task SanwaOverTcp_DecodesMeterLine_IgnoresMalformedFrame()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var device = new SanwaMeterDevice(new TcpTransport("127.0.0.1", port), "dmm1");
        var readings = new List<MeterReading>();
        var snapshots = new List<MeasurementSnapshot>();
        var got = new TaskCompletionSource<bool>();
        device.ReadingReceived += (_, r) => { lock (readings) readings.Add(r); got.TrySetResult(true); };
        device.SnapshotReceived += (_, s) => snapshots.Add(s);

        var connect = device.ConnectAsync();
        using var bridge = await listener.AcceptTcpClientAsync();
        Assert.True(await connect);
        var malformed = "METER 1620354D5B617F8297A0B0C0D4F0"; // byte 13 salah posisi
        var wire = Encoding.ASCII.GetBytes(malformed + "\nMETER zz\nMETER " + FrameDc1234V + "\n");
        await bridge.GetStream().WriteAsync(wire, 0, wire.Length);

        Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(5000)));
        await Task.Delay(200);
        var r = Assert.Single(readings);
        Assert.Equal(1.234, r.Value);
        Assert.Equal("V", r.Unit);
        Assert.Equal("VDC", r.Function);
        Assert.True(r.Dc && r.Auto && !r.Ac && !r.Hold);
        Assert.True(DateTimeOffset.Now - r.At < TimeSpan.FromMinutes(1));
        var snap = Assert.Single(snapshots);
        Assert.Equal(1.234, snap.GetValue("meter_value"));
        Assert.Equal("dmm1", snap.DeviceId);
        device.Dispose();
        listener.Stop();
    }

    [Theory]
    // negatif: bit tanda di digit pertama
    [InlineData("1628354D5B617F8297A0B0C0D4E0", -1.234, "V", "VDC", false)]
    // " 0L" (overload) ohm kilo
    [InlineData("122030475D66788090A2B0C4D0E0", null, "kΩ", "OHM", true)]
    // kapasitansi nano-farad: fungsi CAP, bukan TEMP
    [InlineData("1220354D5B617F8297A4B0C8D0E0", 1.234, "nF", "CAP", false)]
    public void Fs9721_DecodesSignOverloadAndFunction(string hex, double? value, string unit, string function, bool overload)
    {
        Assert.True(Fs9721Decoder.TryDecode(Fs9721Decoder.FromHex(hex)!, out var r));
        Assert.Equal(value, r.Value);
        Assert.Equal(unit, r.Unit);
        Assert.Equal(function, r.Function);
        Assert.Equal(overload, r.Overload);
    }

    [Fact]
    public async Task UsbAnalyzerOverUdp_SendsChargerMode_AndParsesTelemetry()
    {
        using var esp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int cmdPort = ((IPEndPoint)esp.Client.LocalEndPoint!).Port;
        int listenPort;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            listenPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;

        using var device = new UsbAnalyzerDevice(new UdpTransport(listenPort, cmdPort, "127.0.0.1"), "usb1");
        var got = new TaskCompletionSource<MeasurementSnapshot>();
        device.SnapshotReceived += (_, s) => got.TrySetResult(s);
        Assert.True(await device.ConnectAsync());

        var commands = new List<string>();
        for (int i = 0; i < 2; i++)
            commands.Add(Encoding.UTF8.GetString((await esp.ReceiveAsync()).Buffer));
        Assert.Contains(commands, c => c.Contains("\"set_mode\"") && c.Contains("\"charger\""));

        var other = Encoding.UTF8.GetBytes("{\"mode\":\"dpdm\",\"voltage\":1}");
        var line = Encoding.UTF8.GetBytes("{\"mode\":\"charger\",\"voltage\":5.12,\"current\":\"1.5\",\"power\":7.68,\"shunt_mv\":15}");
        await esp.SendAsync(other, other.Length, new IPEndPoint(IPAddress.Loopback, listenPort));
        await esp.SendAsync(line, line.Length, new IPEndPoint(IPAddress.Loopback, listenPort));

        Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(5000)));
        var s = got.Task.Result;
        Assert.Equal(5.12, s.GetValue("vbus"));
        Assert.Equal(1.5, s.GetValue("current"));
        Assert.Equal(7.68, s.GetValue("power"));
        Assert.Equal(15, s.GetValue("shunt_mv"));
        Assert.Equal(5.12, device.Vbus);
    }

    [Fact]
    public void DeviceManager_RemoveDisposesAndRaisesEvents()
    {
        using var manager = new DeviceManager();
        var removed = new List<IMeasurementDevice>();
        manager.DeviceRemoved += (_, d) => removed.Add(d);
        var a = manager.Add(() => new FakeDevice());
        var b = manager.Add(new FakeDevice());

        manager.Remove(a);
        manager.Remove(a); // kedua kali: diabaikan
        Assert.Equal(1, a.DisposeCount);
        Assert.Equal(new IMeasurementDevice[] { a }, removed);
        manager.Clear();
        Assert.Empty(manager.Devices);
        Assert.Equal(1, ((FakeDevice)b).DisposeCount);
    }

    sealed class FakeDevice : IMeasurementDevice
    {
        public int DisposeCount;
        public string DeviceId => "fake";
        public string DisplayName => "fake";
        public DeviceConnectionStatus Status => DeviceConnectionStatus.Connected;
        public event EventHandler<DeviceConnectionStatus>? StatusChanged;
        public event EventHandler<MeasurementSnapshot>? SnapshotReceived;
        public Task<bool> ConnectAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void Dispose() => DisposeCount++;
    }
}
