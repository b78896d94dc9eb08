using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaTo.Broker;

public sealed record HubInfo(string HubId, string Name, int Port, string InstallId);
public sealed record HubDeviceInfo(string DeviceId, string DisplayName, string Status);

/// <summary>
/// HTTP client for the measurement hub.
/// Handles LAN discovery and communication with the hub service.
/// </summary>
public sealed class HubClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly DiscoveryClient _discovery;
    private string? _storeToken;

    public HubClient(HttpClient? httpClient = null, string? storeToken = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _discovery = new DiscoveryClient();
        StoreToken = storeToken;
    }

    public string? StoreToken
    {
        get => _storeToken;
        set
        {
            _storeToken = value;
            _httpClient.DefaultRequestHeaders.Remove("X-Atlas-Store-Token");
            if (!string.IsNullOrWhiteSpace(value))
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Atlas-Store-Token", value);
        }
    }

    /// <summary>
    /// Discover hubs on the LAN via UDP beacon.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveredHub>> DiscoverAsync(
        TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var hubs = new Dictionary<string, DiscoveredHub>();
        
        void OnHubDiscovered(object? sender, DiscoveredHub e)
        {
            hubs[e.HubId] = e;
        }

        _discovery.HubDiscovered += OnHubDiscovered;
        _discovery.Start();

        try
        {
            await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _discovery.HubDiscovered -= OnHubDiscovered;
        }

        return hubs.Values.ToList().AsReadOnly();
    }

    /// <summary>Ping the hub health endpoint.</summary>
    public async Task<bool> HealthCheckAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.GetAsync($"{baseUrl}/health", cancellationToken)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Get hub information (endpoint /api/info).</summary>
    public async Task<HubInfo?> GetInfoAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.GetAsync($"{baseUrl}/api/info", cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            
            return await response.Content.ReadFromJsonAsync<HubInfo>(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Get list of polling devices centrally.</summary>
    public async Task<IReadOnlyList<HubDeviceInfo>> GetDevicesAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync($"{baseUrl}/api/devices", cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        
        var devices = await response.Content.ReadFromJsonAsync<List<HubDeviceInfo>>(cancellationToken)
            .ConfigureAwait(false) ?? new List<HubDeviceInfo>();
        return devices.AsReadOnly();
    }

    /// <summary>Get snapshots from the hub with an optional notaId query.</summary>
    public async Task<IReadOnlyList<IxdaTo.Core.MeasurementSnapshot>> GetSnapshotsAsync(
        string baseUrl, string? deviceId = null, string? notaId = null, int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var url = new System.Text.StringBuilder($"{baseUrl}/api/snapshots?limit={limit}");
        if (!string.IsNullOrWhiteSpace(deviceId))
            url.Append($"&deviceId={Uri.EscapeDataString(deviceId)}");
        if (!string.IsNullOrWhiteSpace(notaId))
            url.Append($"&notaId={Uri.EscapeDataString(notaId)}");

        var response = await _httpClient.GetAsync(url.ToString(), cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        
        var snapshots = await response.Content
            .ReadFromJsonAsync<List<IxdaTo.Core.MeasurementSnapshot>>(cancellationToken)
            .ConfigureAwait(false) ?? new List<IxdaTo.Core.MeasurementSnapshot>();
        return snapshots.AsReadOnly();
    }

    /// <summary>Get documentation items from the hub.</summary>
    public async Task<IReadOnlyList<MeasurementDoc>> GetDocsAsync(
        string baseUrl, string? notaId = null, CancellationToken cancellationToken = default)
    {
        var url = baseUrl + "/api/docs";
        if (!string.IsNullOrWhiteSpace(notaId))
        {
            url += "?notaId=" + Uri.EscapeDataString(notaId);
        }

        var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var docs = await response.Content.ReadFromJsonAsync<List<MeasurementDoc>>(cancellationToken)
            .ConfigureAwait(false) ?? new List<MeasurementDoc>();
        return docs.AsReadOnly();
    }

    /// <summary>Upload documentation item to the hub.</summary>
    public async Task PostDocAsync(
        string baseUrl, MeasurementDoc doc, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync(
            $"{baseUrl}/api/docs",
            doc,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Push konter binding to the hub.</summary>
    public async Task<bool> PushBindingAsync(
        string baseUrl, HubBinding binding, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}/api/bind",
                binding,
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Upload measurement snapshot to the hub.</summary>
    public async Task PostSnapshotAsync(
        string baseUrl,
        IxdaTo.Core.MeasurementSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync(
            $"{baseUrl}/api/snapshots",
            snapshot,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        _discovery.Dispose();
    }
}
