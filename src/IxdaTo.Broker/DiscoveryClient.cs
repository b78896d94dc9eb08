using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxdaTo.Core;

namespace IxdaTo.Broker;

public sealed record DiscoveredHub(
    string HubId,
    string DisplayName,
    IPAddress Address,
    int HttpPort,
    string StoreTokenHash,
    DateTimeOffset Timestamp);

/// <summary>
/// Listens for UDP broadcast from measurement hubs.
/// </summary>
public sealed class DiscoveryClient : IDisposable
{
    private readonly UdpClient _client;
    private readonly CancellationTokenSource _cts = new();
    private readonly int _port;
    private Task? _listenTask;

    public event EventHandler<DiscoveredHub>? HubDiscovered;

    public DiscoveryClient(int broadcastPort = 19036)
    {
        _port = broadcastPort;
        _client = LanUdp.BindIPv4(_port);
    }

    /// <summary>Start listening for hub beacons (non-blocking).</summary>
    public void Start()
    {
        if (_listenTask == null)
            _listenTask = Task.Run(ListenLoopAsync);
    }

    /// <summary>Stop listening and release resources.</summary>
    public void Stop()
    {
        _cts.Cancel();
        _client.Close();
    }

    private async Task ListenLoopAsync()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                var result = await _client.ReceiveAsync(_cts.Token)
                    .ConfigureAwait(false);

                var json = Encoding.UTF8.GetString(result.Buffer);
                var beacon = JsonSerializer.Deserialize<HubBeacon>(json);
                if (beacon is null || beacon.App != "ixdato-hub")
                    continue;

                var hub = new DiscoveredHub(
                    HubId: beacon.HubId,
                    DisplayName: beacon.DisplayName,
                    Address: result.RemoteEndPoint.Address,
                    HttpPort: beacon.HubHttpPort,
                    StoreTokenHash: beacon.StoreTokenHash,
                    Timestamp: beacon.Timestamp);

                HubDiscovered?.Invoke(this, hub);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Noise or transient error; continue
            }
        }
    }

    public void Dispose()
    {
        Stop();
        _cts.Dispose();
        _client.Dispose();
    }

    // Must match DiscoveryAnnouncer.HubBeacon
    private class HubBeacon
    {
        [System.Text.Json.Serialization.JsonPropertyName("app")]
        public string App { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("hubId")]
        public string HubId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("hubHttpPort")]
        public int HubHttpPort { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("storeTokenHash")]
        public string StoreTokenHash { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
        public DateTimeOffset Timestamp { get; set; }
    }
}
