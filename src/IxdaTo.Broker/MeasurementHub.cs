using System.Net;
using System.Text.Json;
using IxdaTo.Core;

namespace IxdaTo.Broker;

/// <summary>
/// Server Measurement Hub untuk aplikasi toko lain (pasangan <see cref="HubClient"/>):
/// API HTTP JSON di <see cref="HubOptions.Port"/> plus beacon UDP lewat <see cref="DiscoveryAnnouncer"/>.
/// Data (snapshot, dokumentasi) hanya disimpan di memori.
/// </summary>
public sealed class MeasurementHub : IDisposable
{
    const string TokenHeader = "X-Atlas-Store-Token";
    const int PortTries = 10;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly object _lock = new();
    readonly Dictionary<string, IMeasurementDevice> _devices = new();
    readonly Dictionary<string, Queue<MeasurementSnapshot>> _snapshots = new();
    readonly List<MeasurementDoc> _docs = new();
    HttpListener? _listener;
    DiscoveryAnnouncer? _announcer;
    bool _disposed;

    public MeasurementHub(HubOptions options)
    {
        Options = options;
        Binding = HubBinding.Load();
    }

    public HubOptions Options { get; }

    /// <summary>Binding konter saat ini (dari file, atau terakhir dikirim lewat <c>POST /api/bind</c>).</summary>
    public HubBinding? Binding { get; private set; }

    /// <summary>Dipanggil (di thread listener) setelah <c>POST /api/bind</c> menyimpan binding baru.</summary>
    public event EventHandler? BindingChanged;

    public bool IsRunning { get; private set; }

    /// <summary>Port HTTP yang benar-benar terpakai (bisa lebih besar dari <see cref="HubOptions.Port"/> bila port itu sibuk).</summary>
    public int ActualPort { get; private set; }

    /// <summary>Mulai listener HTTP (port berikutnya bila <see cref="HubOptions.Port"/> sibuk) dan beacon discovery.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsRunning) return;
        for (int i = 0; _listener == null; i++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{Options.Port + i}/");
            try
            {
                listener.Start();
                (_listener, ActualPort) = (listener, Options.Port + i);
            }
            catch when (i < PortTries - 1)
            {
                // Port sudah dipakai: coba port berikutnya.
                try { listener.Close(); } catch { }
            }
        }
        IsRunning = true;
        var started = _listener;
        _ = Task.Run(() => ListenLoopAsync(started));

        _announcer = new DiscoveryAnnouncer();
        _announcer.UpdateBeacon(Options.HubId, Options.DisplayName, ActualPort, HubSecurity.ComputeTokenHash(Options.StoreToken));
        _announcer.Start();
    }

    /// <summary>Daftarkan perangkat: tampil di <c>/api/devices</c> dan snapshot-nya dikumpulkan.</summary>
    public void RegisterDevice(IMeasurementDevice device)
    {
        lock (_lock)
        {
            if (_devices.ContainsKey(device.DeviceId)) return;
            _devices[device.DeviceId] = device;
        }
        device.SnapshotReceived += OnSnapshot;
    }

    /// <summary>Lepas perangkat: tidak lagi dikumpulkan; snapshot yang sudah ada tetap tersimpan.</summary>
    public void UnregisterDevice(IMeasurementDevice device)
    {
        device.SnapshotReceived -= OnSnapshot;
        lock (_lock)
        {
            if (_devices.TryGetValue(device.DeviceId, out var d) && d == device)
                _devices.Remove(device.DeviceId);
        }
    }

    void OnSnapshot(object? sender, MeasurementSnapshot s) => Store(s);

    /// <summary>Simpan salinan snapshot tanpa nilai NaN/Infinity (System.Text.Json menolaknya), maksimal
    /// <see cref="HubOptions.MaxSnapshotsPerDevice"/> per perangkat.</summary>
    void Store(MeasurementSnapshot s)
    {
        var copy = new MeasurementSnapshot
        {
            DeviceId = s.DeviceId, Source = s.Source, Timestamp = s.Timestamp, Note = s.Note, NotaId = s.NotaId,
            Values = s.Values.Where(kv => !double.IsNaN(kv.Value) && !double.IsInfinity(kv.Value))
                .ToDictionary(kv => kv.Key, kv => kv.Value),
        };
        lock (_lock)
        {
            if (!_snapshots.TryGetValue(copy.DeviceId, out var q))
                _snapshots[copy.DeviceId] = q = new Queue<MeasurementSnapshot>();
            q.Enqueue(copy);
            while (q.Count > Math.Max(1, Options.MaxSnapshotsPerDevice)) q.Dequeue();
        }
    }

    async Task ListenLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch { break; } // listener ditutup
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        try
        {
            var (status, body) = Route(ctx.Request);
            Reply(ctx.Response, status, body);
        }
        catch (JsonException ex)
        {
            try { Reply(ctx.Response, 400, new { error = "JSON tidak valid: " + ex.Message }); } catch { }
        }
        catch
        {
            try { ctx.Response.Abort(); } catch { }
        }
    }

    (int Status, object Body) Route(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        var route = req.HttpMethod + " " + path;
        if (path.StartsWith("/api/", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(Options.StoreToken)
            && req.Headers[TokenHeader]?.Trim() != Options.StoreToken!.Trim())
            return (401, new { error = "Token toko salah atau tidak ada." });

        var q = req.QueryString;
        switch (route)
        {
            case "GET /health":
                return (200, new { status = "ok" });
            case "GET /api/info":
                return (200, new HubInfo(Options.HubId, Options.DisplayName, ActualPort, Options.InstallId));
            case "GET /api/devices":
                lock (_lock)
                    return (200, _devices.Values
                        .Select(d => new HubDeviceInfo(d.DeviceId, d.DisplayName, d.Status.ToString())).ToList());
            case "GET /api/snapshots":
                var limit = int.TryParse(q["limit"], out var n) && n > 0 ? n : 100;
                string? deviceId = q["deviceId"], notaId = q["notaId"];
                lock (_lock)
                    return (200, _snapshots.Values.SelectMany(x => x)
                        .Where(s => string.IsNullOrEmpty(deviceId) || s.DeviceId == deviceId)
                        .Where(s => string.IsNullOrEmpty(notaId) || s.NotaId == notaId)
                        .OrderByDescending(s => s.Timestamp).Take(limit).ToList());
            case "POST /api/snapshots":
                Store(Read<MeasurementSnapshot>(req));
                return (200, new { ok = true });
            case "GET /api/docs":
                var nota = q["notaId"];
                lock (_lock)
                    return (200, _docs.Where(d => string.IsNullOrEmpty(nota) || d.NotaId == nota).ToList());
            case "POST /api/docs":
                var doc = Read<MeasurementDoc>(req);
                lock (_lock) _docs.Add(doc);
                return (200, new { ok = true });
            case "POST /api/bind":
                var b = Read<HubBinding>(req);
                Binding = b;
                b.Save();
                BindingChanged?.Invoke(this, EventArgs.Empty);
                return (200, new { ok = true });
            default:
                return (404, new { error = "Alamat tidak dikenal: " + route });
        }
    }

    static T Read<T>(HttpListenerRequest req) where T : class =>
        JsonSerializer.Deserialize<T>(req.InputStream, Json) ?? throw new JsonException("Body kosong.");

    static void Reply(HttpListenerResponse res, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }

    /// <summary>Hentikan listener HTTP dan beacon.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        IsRunning = false;
        _announcer?.Dispose();
        try { _listener?.Close(); } catch { }
    }
}
