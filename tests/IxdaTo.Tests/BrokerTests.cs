using IxdaTo.Broker;
using IxdaTo.Core;

namespace IxdaTo.Tests;

// Satu koleksi untuk semua test yang memakai port UDP LAN tetap (19036 beacon, 8890 pengumuman alat).
[Collection("Jaringan")]
public class BrokerTests
{
    // Dijalankan dalam network namespace tanpa LAN (lihat README): broadcast tidak keluar mesin.
    [Fact]
    public async Task HubBeacon_IsDiscovered_AgainOnSecondSearch()
    {
        using var announcer = new DiscoveryAnnouncer();
        announcer.UpdateBeacon("hub-1", "KONTER A", 9180, HubSecurity.ComputeTokenHash("rahasia"));
        announcer.Start(TimeSpan.FromMilliseconds(200));
        using var client = new HubClient();

        var first = await client.DiscoverAsync(TimeSpan.FromSeconds(1.5));
        var second = await client.DiscoverAsync(TimeSpan.FromSeconds(1.5));

        foreach (var hubs in new[] { first, second })
        {
            var hub = Assert.Single(hubs);
            Assert.Equal("hub-1", hub.HubId);
            Assert.Equal("KONTER A", hub.DisplayName);
            Assert.Equal(9180, hub.HttpPort);
            Assert.Equal(HubSecurity.ComputeTokenHash(" rahasia "), hub.StoreTokenHash);
        }
        announcer.Dispose();
        Assert.Throws<ObjectDisposedException>(() => announcer.Start());
    }
}
