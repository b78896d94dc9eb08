using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using IxdaTo.Broker;
using IxdaTo.Core;

namespace IxdaTo.Tests;

// Hub memancarkan beacon ke 19036 (dipakai juga oleh BrokerTests): satu koleksi, dan hanya di dalam `unshare -rn`.
[Collection("Jaringan")]
public class MeasurementHubTests
{
    const string Token = "rahasia";

    static MeasurementHub StartHub(int port)
    {
        var hub = new MeasurementHub(new HubOptions
        {
            HubId = "hub-t", DisplayName = "KONTER T", Port = port, StoreToken = Token,
            InstallId = "inst-1", MaxSnapshotsPerDevice = 2,
        });
        hub.Start();
        return hub;
    }

    static string Url(MeasurementHub hub) => $"http://127.0.0.1:{hub.ActualPort}";

    static MeasurementSnapshot Snap(string device, string nota, int minute, double value) => new()
    {
        DeviceId = device, NotaId = nota, Timestamp = new DateTimeOffset(2024, 1, 1, 10, minute, 0, TimeSpan.Zero),
        Values = { ["v"] = value, ["ac"] = 1 },
    };

    [Fact]
    public async Task Hub_IsDiscovered_AndAnswersHealthAndInfo()
    {
        using var client = new HubClient(storeToken: Token); // soket discovery terikat sebelum beacon pertama
        using var hub = StartHub(19181);

        var found = Assert.Single(await client.DiscoverAsync(TimeSpan.FromSeconds(1)));
        Assert.Equal(("hub-t", "KONTER T", hub.ActualPort, HubSecurity.ComputeTokenHash(Token)),
            (found.HubId, found.DisplayName, found.HttpPort, found.StoreTokenHash));
        var baseUrl = $"http://{found.Address}:{found.HttpPort}";
        Assert.True(await client.HealthCheckAsync(baseUrl));
        Assert.Equal(new HubInfo("hub-t", "KONTER T", hub.ActualPort, "inst-1"), await client.GetInfoAsync(baseUrl));
    }

    [Fact]
    public async Task Hub_CollectsSnapshotsOfRegisteredDevicesAndPosts()
    {
        using var hub = StartHub(19183);
        using var client = new HubClient(storeToken: Token);
        var dev = new FakeDevice("dev-a");
        hub.RegisterDevice(dev);
        Assert.Equal(new[] { new HubDeviceInfo("dev-a", "ALAT dev-a", "Connected") }, await client.GetDevicesAsync(Url(hub)));

        dev.Raise(Snap("dev-a", "N-1", 1, 1.5));
        dev.Raise(Snap("dev-a", "N-1", 2, double.NaN)); // NaN dibuang, snapshot tetap disimpan
        dev.Raise(Snap("dev-a", "N-2", 3, 3.5));        // batas 2 per perangkat: menit 1 terbuang
        await client.PostSnapshotAsync(Url(hub), Snap("dev-b", "N-1", 4, 4.5));

        var all = await client.GetSnapshotsAsync(Url(hub));
        Assert.Equal(new[] { 4, 3, 2 }, all.Select(s => s.Timestamp.Minute)); // terbaru dulu
        Assert.Equal(new[] { "ac" }, all[2].Values.Keys);
        Assert.Equal(new[] { 3, 2 }, (await client.GetSnapshotsAsync(Url(hub), deviceId: "dev-a")).Select(s => s.Timestamp.Minute));
        Assert.Equal(new[] { 4, 2 }, (await client.GetSnapshotsAsync(Url(hub), notaId: "N-1")).Select(s => s.Timestamp.Minute));
        Assert.Equal(4.5, Assert.Single(await client.GetSnapshotsAsync(Url(hub), limit: 1)).GetValue("v"));

        hub.UnregisterDevice(dev);
        dev.Raise(Snap("dev-a", "N-3", 5, 5));
        Assert.Empty(await client.GetDevicesAsync(Url(hub)));
        Assert.Equal(3, (await client.GetSnapshotsAsync(Url(hub))).Count);
    }

    [Fact]
    public async Task Hub_StoresDocs_FilteredByNota()
    {
        using var hub = StartHub(19185);
        using var client = new HubClient(storeToken: Token);
        await client.PostDocAsync(Url(hub), new MeasurementDoc { Id = "d1", NotaId = "N-1", Stage = "ANALISA", Caption = "board" });
        await client.PostDocAsync(Url(hub), new MeasurementDoc { Id = "d2", NotaId = "N-2", Stage = "HASIL" });

        var doc = Assert.Single(await client.GetDocsAsync(Url(hub), "N-1"));
        Assert.Equal(("d1", "ANALISA", "board"), (doc.Id, doc.Stage, doc.Caption));
        Assert.Equal(2, (await client.GetDocsAsync(Url(hub))).Count);
    }

    [Fact]
    public async Task Hub_Bind_SavesBindingAndRaisesEvent()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZentaTia", "Measurement", "hub_binding.json");
        var saved = File.Exists(file) ? File.ReadAllText(file) : null; // binding asli pengguna dikembalikan
        try
        {
            using var hub = StartHub(19187);
            using var client = new HubClient(storeToken: Token);
            var raised = 0;
            hub.BindingChanged += (_, _) => raised++;

            Assert.True(await client.PushBindingAsync(Url(hub), new HubBinding { KodeKonter = "K-77", Email = "a@b.c" }));
            Assert.Equal(1, raised);
            Assert.Equal(("K-77", "a@b.c", true), (hub.Binding!.KodeKonter, hub.Binding.Email, hub.Binding.IsActive));
            Assert.Equal("K-77", HubBinding.Load()!.KodeKonter);
        }
        finally
        {
            if (saved is null) File.Delete(file); else File.WriteAllText(file, saved);
        }
    }

    [Fact]
    public async Task Hub_RefusesWrongToken_AndMovesToNextFreePort()
    {
        var busy = new TcpListener(IPAddress.Any, 19189);
        busy.Start();
        try
        {
            using var hub = StartHub(19189);
            Assert.Equal(19190, hub.ActualPort);

            using var wrong = new HubClient(storeToken: "salah");
            Assert.True(await wrong.HealthCheckAsync(Url(hub))); // /health tanpa token
            Assert.Null(await wrong.GetInfoAsync(Url(hub)));
            Assert.False(await wrong.PushBindingAsync(Url(hub), new HubBinding { KodeKonter = "X" }));
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetDevicesAsync(Url(hub)));
            Assert.Contains("401", ex.Message);
            using var none = new HubClient();
            await Assert.ThrowsAsync<HttpRequestException>(() => none.PostDocAsync(Url(hub), new MeasurementDoc()));
            Assert.NotEqual("X", hub.Binding?.KodeKonter);
        }
        finally { busy.Stop(); }
    }

    sealed class FakeDevice(string id) : IMeasurementDevice
    {
        public string DeviceId => id;
        public string DisplayName => "ALAT " + id;
        public DeviceConnectionStatus Status => DeviceConnectionStatus.Connected;
        public event EventHandler<DeviceConnectionStatus>? StatusChanged { add { } remove { } }
        public event EventHandler<MeasurementSnapshot>? SnapshotReceived;
        public void Raise(MeasurementSnapshot s) => SnapshotReceived?.Invoke(this, s);
        public Task<bool> ConnectAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void Dispose() { }
    }
}
