/*
 * Receives text lines from a transport, logs each one, and hex-decodes lines starting with "METER
 * " into bytes. FeedBytes buffers those bytes across calls, resyncs on a byte whose high nibble is
 * 1, and cuts 14-byte frames for Fs9721Decoder. Each decoded frame updates LastReading and raises
 * ReadingReceived, and a SnapshotReceived follows when it has a numeric value. Connect and
 * disconnect are delegated to the transport, and StatusChanged fires only when the status actually
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaTo.Core;

/// <summary>Sanwa CD800a-style DMM: receives 28-hex "METER ..." lines from the bridge and decodes them.</summary>
public sealed class SanwaMeterDevice : IMeasurementDevice, IDisposable
{
    readonly IDeviceTransport _transport;
    /// <summary>
    /// Bytes persist here between calls, so a frame split across several lines or feeds still
    /// decodes once complete.
    /// </summary>
    readonly List<byte> _frameBuf = new();

    public string DeviceId { get; }
    public string DisplayName { get; }
    public DeviceConnectionStatus Status { get; private set; } = DeviceConnectionStatus.Disconnected;
    public MeterReading? LastReading { get; private set; }

    public event EventHandler<DeviceConnectionStatus>? StatusChanged;
    public event EventHandler<MeasurementSnapshot>? SnapshotReceived;
    public event EventHandler<MeterReading>? ReadingReceived;
    public event EventHandler<string>? LogLine;

    public SanwaMeterDevice(IDeviceTransport transport, string? deviceId = null, string? displayName = null)
    {
        _transport = transport;
        // The default id is the first 8 characters of a GUID in "N" format, which has no hyphens.
        DeviceId = deviceId ?? Guid.NewGuid().ToString("N")[..8];
        DisplayName = displayName ?? "SANWA CD800a";
        // Subscribing in the constructor and disposing the transport in Dispose means the device
        // owns the transport passed to it.
        _transport.LineReceived += OnLine;
    }

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        SetStatus(DeviceConnectionStatus.Connecting);
        var ok = await _transport.OpenAsync(cancellationToken).ConfigureAwait(false);
        // A failed open moves the status to Error rather than back to Disconnected.
        SetStatus(ok ? DeviceConnectionStatus.Connected : DeviceConnectionStatus.Error);
        return ok;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _transport.CloseAsync(cancellationToken).ConfigureAwait(false);
        SetStatus(DeviceConnectionStatus.Disconnected);
    }

    void OnLine(object? sender, string line)
    {
        LogLine?.Invoke(this, line);
        // The prefix match ignores case; "METER " is 6 characters, so line[6..] is the hex
        // payload.
        if (!line.StartsWith("METER ", StringComparison.OrdinalIgnoreCase)) return;
        var bytes = Fs9721Decoder.FromHex(line[6..]);
        // Odd-length or non-hex payloads are dropped silently, although the line was already
        // logged.
        if (bytes is null) return;
        FeedBytes(bytes);
    }

    /// <summary>Feed raw bytes (e.g. 28 hex chars = 14 bytes, or a raw byte stream). Decodes complete 14-byte frames and fires events.</summary>
    public void FeedBytes(byte[] bytes)
    {
        _frameBuf.AddRange(bytes);
        while (_frameBuf.Count >= 14)
        {
            // sync to a frame: find byte0 with high nibble == 1
            int sync = -1;
            // Only positions with at least 14 bytes from them are searched, and the first byte
            // with high nibble 1 is taken as a frame start.
            for (int i = 0; i + 14 <= _frameBuf.Count; i++) { if (((_frameBuf[i] >> 4) & 0x0F) == 1) { sync = i; break; } }
            // With no start found, the whole buffer is discarded.
            if (sync < 0) { _frameBuf.Clear(); return; }
            if (sync > 0) _frameBuf.RemoveRange(0, sync);
            if (_frameBuf.Count < 14) break;

            // The frame is removed even if TryDecode then rejects it, so a bad frame is skipped
            // and the next loop pass resyncs.
            var frame = _frameBuf.GetRange(0, 14).ToArray();
            _frameBuf.RemoveRange(0, 14);

            if (Fs9721Decoder.TryDecode(frame, out var r))
            {
                LastReading = r;
                ReadingReceived?.Invoke(this, r);
                // Overload or unparseable readings still raise ReadingReceived but produce no
                // snapshot.
                if (r.Value is { } value)
                {
                    // meter_ac is stored as 1 or 0, and Note is trimmed so empty function or unit
                    // parts leave no stray spaces.
                    SnapshotReceived?.Invoke(this, new MeasurementSnapshot
                    {
                        DeviceId = DeviceId,
                        Source = "sanwa-cd800a",
                        Timestamp = r.At,
                        Values = new() { ["meter_value"] = value, ["meter_ac"] = r.Ac ? 1 : 0 },
                        Note = $"{r.Function} {r.DisplayText} {r.Unit}".Trim(),
                    });
                }
            }
        }
    }

    /// <summary>Hand a snapshot built by the UI (e.g. "Simpan ke Nota") to the listeners (hub).</summary>
    public void PublishSnapshot(MeasurementSnapshot snapshot) => SnapshotReceived?.Invoke(this, snapshot);

    void SetStatus(DeviceConnectionStatus status)
    {
        // Repeated statuses are ignored, so listeners only hear real transitions.
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    public void Dispose()
    {
        _transport.LineReceived -= OnLine;
        _transport.Dispose();
    }
}
