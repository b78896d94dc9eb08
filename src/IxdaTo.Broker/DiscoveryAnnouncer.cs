using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxdaTo.Core;

namespace IxdaTo.Broker;

/// <summary>
/// Announces this measurement hub via UDP broadcast.
/// </summary>
public sealed class DiscoveryAnnouncer : IDisposable
{
    private readonly UdpClient _client;
    private readonly Timer _timer;
    private readonly HubBeacon _beacon;
    private readonly int _port;
    private bool _disposed;

    public DiscoveryAnnouncer(int broadcastPort = 19036)
    {
        _port = broadcastPort;
        _client = LanUdp.SenderIPv4();
        _beacon = new HubBeacon();
        _timer = new Timer(_ => Broadcast(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Update the beacon with current hub state.</summary>
    public void UpdateBeacon(string hubId, string displayName, int hubHttpPort, string storeTokenHash)
    {
        lock (_beacon)
        {
            _beacon.HubId = hubId;
            _beacon.DisplayName = displayName;
            _beacon.HubHttpPort = hubHttpPort;
            _beacon.StoreTokenHash = storeTokenHash ?? "";
            _beacon.Timestamp = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Start broadcasting every interval (default 5s).</summary>
    public void Start(TimeSpan? interval = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _timer.Change(TimeSpan.Zero, interval ?? TimeSpan.FromSeconds(5));
    }

    public void Stop()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void Broadcast()
    {
        try
        {
            HubBeacon beacon;
            lock (_beacon)
            {
                beacon = _beacon.Clone();
            }

            var json = JsonSerializer.Serialize(beacon);
            var bytes = Encoding.UTF8.GetBytes(json);
            foreach (var dest in LanUdp.BroadcastEnds(_port))
            {
                try
                {
                    _client.Send(bytes, bytes.Length, dest);
                }
                catch
                {
                    // Abaikan per-ends; simulator tanpa multicast tetap jalan
                }
            }
        }
        catch
        {
            // Best effort
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
        _client.Dispose();
    }

    private class HubBeacon
    {
        [System.Text.Json.Serialization.JsonPropertyName("app")]
        public string App { get; set; } = "ixdato-hub";

        [System.Text.Json.Serialization.JsonPropertyName("hubId")]
        public string HubId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("hubHttpPort")]
        public int HubHttpPort { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("storeTokenHash")]
        public string StoreTokenHash { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        public HubBeacon Clone() => new()
        {
            App = App,
            HubId = HubId,
            DisplayName = DisplayName,
            HubHttpPort = HubHttpPort,
            StoreTokenHash = StoreTokenHash,
            Timestamp = Timestamp
        };
    }
}
