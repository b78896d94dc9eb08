/*
 * Drives a USB analyzer over any IDeviceTransport and turns its JSON reports into snapshots. The
 * constructor subscribes to LineReceived. ConnectAsync opens the transport and, on success,
 * requests charger mode: JSON discover and set_mode commands over UDP, a plain text command
 * otherwise. Each incoming charger-mode line updates Vbus and raises a MeasurementSnapshot.
 * Dispose unsubscribes and disposes the transport as well.
 */
using System.Text.Json;
using System.Globalization;

namespace IxdaTo.Core;

/// <summary>USB Analyzer — UDP or Serial. Parses JSON lines from device (mode, voltage, current, power, shunt_mv).</summary>
public sealed class UsbAnalyzerDevice : IUsbAnalyzer
{
    private readonly IDeviceTransport _transport;
    private readonly object _stateLock = new();

    public string DeviceId { get; }
    public string DisplayName { get; }
    public DeviceConnectionStatus Status { get; private set; }
    public double? Vbus { get; private set; }
    public double? Dp { get; private set; }
    public double? Dm { get; private set; }
    public double? Cc { get; private set; }

    public event EventHandler<DeviceConnectionStatus>? StatusChanged;
    public event EventHandler<MeasurementSnapshot>? SnapshotReceived;

    public UsbAnalyzerDevice(IDeviceTransport transport, string? deviceId = null, string? displayName = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        DeviceId = deviceId ?? Guid.NewGuid().ToString("N")[..8];
        DisplayName = displayName ?? "USB Analyzer";
        _transport.LineReceived += OnLineReceived;
    }

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        SetStatus(DeviceConnectionStatus.Connecting);
        var ok = await _transport.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Status moves from Connecting to either Connected or Error; SetStatus raises
        // StatusChanged only when the value actually changes.
        SetStatus(ok ? DeviceConnectionStatus.Connected : DeviceConnectionStatus.Error);
        if (ok)
        {
            if (_transport is UdpTransport)
            {
                await _transport.WriteLineAsync("{\"cmd\":\"discover\",\"from\":\"pc-usb-analyzer\"}", cancellationToken).ConfigureAwait(false);
                await _transport.WriteLineAsync("{\"cmd\":\"set_mode\",\"mode\":\"charger\"}", cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _transport.WriteLineAsync("mode charger", cancellationToken).ConfigureAwait(false);
            }
        }
        return ok;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Blocks until the transport closes, then reports Disconnected whatever the earlier status
        // was.
        _transport.CloseAsync(cancellationToken).GetAwaiter().GetResult();
        SetStatus(DeviceConnectionStatus.Disconnected);
        return Task.CompletedTask;
    }

    private void OnLineReceived(object? sender, string line)
    {
        // A substring check drops lines that cannot carry a mode before a JSON parse is attempted.
        if (!line.Contains("\"mode\"", StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // Only reports whose mode is charger, in any letter case, are used; for example
            // {"mode":"charger","voltage":"5.02"} passes and sets Vbus to 5.02.
            if (!root.TryGetProperty("mode", out var modeEl) || !string.Equals(modeEl.GetString(), "charger", StringComparison.OrdinalIgnoreCase))
                return;
            var vbus = GetDouble(root, "voltage");
            var current = GetDouble(root, "current");
            var power = GetDouble(root, "power");
            var shuntMv = GetDouble(root, "shunt_mv");
            // The lock covers only the property writes; Dp, Dm and Cc are cleared because charger
            // reports carry no such values.
            lock (_stateLock)
            {
                Vbus = vbus;
                Dp = null;
                Dm = null;
                Cc = null;
            }
            // Missing readings are stored as 0 in the snapshot while the Vbus property keeps null,
            // and the snapshot's keys match case-insensitively.
            var snapshot = new MeasurementSnapshot
            {
                DeviceId = DeviceId,
                Timestamp = DateTimeOffset.UtcNow,
                Values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["vbus"] = vbus ?? 0,
                    ["current"] = current ?? 0,
                    ["power"] = power ?? 0,
                    ["shunt_mv"] = shuntMv ?? 0
                }
            };
            // Handlers run on whatever thread the transport raised LineReceived on, and exceptions
            // they throw are swallowed by the catch below.
            SnapshotReceived?.Invoke(this, snapshot);
        }
        catch
        {
            // malformed or non-JSON line, ignore
        }
    }

    private static double? GetDouble(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
            return null;
        // Numbers are read directly, and strings are parsed with the invariant culture, so "5.02"
        // works but "5,02" gives null. Other value kinds either give null or throw into the
        // caller's catch.
        if (prop.ValueKind == JsonValueKind.Number)
        {
            prop.TryGetDouble(out var n);
            return n;
        }
        if (double.TryParse(prop.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return d;
        return null;
    }

    private void SetStatus(DeviceConnectionStatus status)
    {
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    public void Dispose()
    {
        _transport.LineReceived -= OnLineReceived;
        _transport.Dispose();
    }
}
