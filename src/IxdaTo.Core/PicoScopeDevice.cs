using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaTo.Core;

/// <summary>
/// ESP32 scope (ADC capture) over the same line transport as the meter bridge (TCP 8090 or serial 115200).
/// Text protocol in the firmware's command style:
///   PC:     <c>scope capture sr=&lt;Hz&gt; n=&lt;samples&gt;</c>
///   device: <c>SCOPE sr=&lt;Hz&gt; n=&lt;N&gt; bits=12 vref=3.3 att=&lt;factor&gt; data=&lt;base64 of N little-endian uint16&gt;</c>
///           or <c>SERR &lt;reason&gt;</c>.
/// </summary>
public sealed class PicoScopeDevice : IMeasurementDevice, IDisposable
{
    readonly IDeviceTransport _transport;
    readonly SemaphoreSlim _captureLock = new(1, 1);
    readonly object _pendingLock = new();
    TaskCompletionSource<ScopeFrame>? _pending;

    public string DeviceId { get; }
    public string DisplayName { get; }
    public DeviceConnectionStatus Status { get; private set; } = DeviceConnectionStatus.Disconnected;
    public ScopeFrame? LastFrame { get; private set; }

    public event EventHandler<DeviceConnectionStatus>? StatusChanged;
    public event EventHandler<MeasurementSnapshot>? SnapshotReceived;
    public event EventHandler<string>? LogLine;
    public event EventHandler<ScopeFrame>? FrameCaptured;

    public PicoScopeDevice(IDeviceTransport transport, string? deviceId = null, string? displayName = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        DeviceId = deviceId ?? Guid.NewGuid().ToString("N")[..8];
        DisplayName = displayName ?? "ESP32 Scope";
        _transport.LineReceived += OnLine;
    }

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        SetStatus(DeviceConnectionStatus.Connecting);
        var ok = await _transport.OpenAsync(cancellationToken).ConfigureAwait(false);
        SetStatus(ok ? DeviceConnectionStatus.Connected : DeviceConnectionStatus.Error);
        return ok;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _transport.CloseAsync(cancellationToken).ConfigureAwait(false);
        Fail(new InvalidOperationException("Scope terputus."));
        SetStatus(DeviceConnectionStatus.Disconnected);
    }

    /// <summary>
    /// Capture one frame: sends <c>scope capture</c>, waits for the <c>SCOPE</c> line.
    /// Raises <see cref="FrameCaptured"/> and sets <see cref="LastFrame"/>; throws <see cref="TimeoutException"/>
    /// when nothing arrives in time, <see cref="InvalidOperationException"/> on a device error (<c>SERR</c>).
    /// </summary>
    public async Task<ScopeFrame?> CaptureAsync(int sampleRateHz, int samples, int timeoutMs = 5000, CancellationToken ct = default)
    {
        await _captureLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tcs = new TaskCompletionSource<ScopeFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_pendingLock) _pending = tcs;
            try
            {
                await _transport.WriteLineAsync(
                    string.Format(CultureInfo.InvariantCulture, "scope capture sr={0} n={1}", sampleRateHz, samples), ct).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(timeoutMs);
                var done = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, timeout.Token)).ConfigureAwait(false);
                if (done != tcs.Task)
                {
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException($"Scope tidak mengirim frame dalam {timeoutMs} ms.");
                }
                var frame = await tcs.Task.ConfigureAwait(false);
                LastFrame = frame;
                FrameCaptured?.Invoke(this, frame);
                return frame;
            }
            finally
            {
                lock (_pendingLock) if (_pending == tcs) _pending = null;
            }
        }
        finally { _captureLock.Release(); }
    }

    /// <summary>Hand a snapshot built by the UI (e.g. "Simpan ke Nota") to the listeners (hub).</summary>
    public void PublishSnapshot(MeasurementSnapshot snapshot) => SnapshotReceived?.Invoke(this, snapshot);

    void OnLine(object? sender, string line)
    {
        if (line.StartsWith("SCOPE ", StringComparison.OrdinalIgnoreCase))
        {
            ScopeFrame frame;
            try { frame = ParseFrame(line); }
            catch (Exception ex)
            {
                LogLine?.Invoke(this, "SCOPE rusak: " + ex.Message);
                Fail(new InvalidOperationException("Frame scope rusak: " + ex.Message));
                return;
            }
            LogLine?.Invoke(this, string.Format(CultureInfo.InvariantCulture,
                "SCOPE sr={0} n={1} bits={2} vref={3} att={4}", frame.SampleRateHz, frame.Samples.Length, frame.Bits, frame.VrefV, frame.Attenuation));
            TaskCompletionSource<ScopeFrame>? p;
            lock (_pendingLock) p = _pending;
            p?.TrySetResult(frame);
            return;
        }
        LogLine?.Invoke(this, line);
        if (line.StartsWith("SERR", StringComparison.OrdinalIgnoreCase))
            Fail(new InvalidOperationException(line.Length > 4 ? line[4..].Trim() : "SERR"));
    }

    void Fail(Exception ex)
    {
        TaskCompletionSource<ScopeFrame>? p;
        lock (_pendingLock) p = _pending;
        p?.TrySetException(ex);
    }

    /// <summary>Parse one <c>SCOPE k=v ...</c> line (values via <see cref="FwVersion.KeyValue"/>).</summary>
    public static ScopeFrame ParseFrame(string line)
    {
        static double Num(string line, string key, double fallback) =>
            FwVersion.KeyValue(line, key) is { } v
                ? double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)
                : fallback;

        var data = FwVersion.KeyValue(line, "data") ?? throw new FormatException("data= tidak ada");
        var bytes = Convert.FromBase64String(data);
        if (bytes.Length % 2 != 0) throw new FormatException("panjang data ganjil");
        var samples = new ushort[bytes.Length / 2];
        for (int i = 0; i < samples.Length; i++) samples[i] = (ushort)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
        int n = (int)Num(line, "n", samples.Length);
        if (n != samples.Length) throw new FormatException($"n={n} tetapi data berisi {samples.Length} sampel");
        return new ScopeFrame
        {
            Samples = samples,
            SampleRateHz = Num(line, "sr", 0),
            Bits = (int)Num(line, "bits", 12),
            VrefV = Num(line, "vref", 3.3),
            Attenuation = Num(line, "att", 1.0),
        };
    }

    void SetStatus(DeviceConnectionStatus status)
    {
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    public void Dispose()
    {
        _transport.LineReceived -= OnLine;
        Fail(new ObjectDisposedException(nameof(PicoScopeDevice)));
        _transport.Dispose();
    }
}
