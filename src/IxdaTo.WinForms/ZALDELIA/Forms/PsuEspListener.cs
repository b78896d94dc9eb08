/*
 * Runs one shared UDP listener on port 8888 that any number of owner objects can hold open. The
 * listener forwards PSU voltage and current readings to PsuTelemetry, and it also broadcasts JSON
 * commands to devices on port 8889. TryStart and Stop count owners under one lock, so the socket
 * opens on the first TryStart and closes only when the last owner calls Stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZALDELIA.ProgramServis;

namespace ZALDELIA.Forms;


public static class PsuEspListener
{
    public const int TelemetryPort = 8888;
    public const int EspPort = 8889;

    static readonly object Gate = new();
    /// <summary>
    /// Owners are compared by reference, so adding the same owner twice still counts once.
    /// </summary>
    static readonly HashSet<object> Owners = new(ReferenceEqualityComparer.Instance);
    static UdpClient? _udp;
    static CancellationTokenSource? _cts;

    public static DateTime LastPacketAt { get; private set; } = DateTime.MinValue;

    public static bool IsRunning { get { lock (Gate) { return _udp != null; } } }
    public static int OwnerCount { get { lock (Gate) { return Owners.Count; } } }

    public static bool TryStart(object owner, out string? error)
    {
        error = null;
        lock (Gate)
        {
            // The owner is registered before the running check, so a later caller joins the socket
            // that is already open.
            Owners.Add(owner);
            if (_udp != null) return true;

            UdpClient udp;
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                // Setting address reuse before Bind lets another socket bind the same telemetry
                // port.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.ExclusiveAddressUse = false;
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, TelemetryPort));
                // If broadcast cannot be enabled, the error is ignored and listening still works.
                try { udp.EnableBroadcast = true; } catch { }
            }
            catch (Exception ex)
            {
                // Undoing the registration here keeps OwnerCount accurate when the bind fails.
                Owners.Remove(owner);
                error = ex.Message;
                return false;
            }

            _udp = udp;
            _cts = new CancellationTokenSource();
            // The loop is not awaited and ends when the token is cancelled or the socket is
            // closed.
            _ = ReceiveLoopAsync(udp, _cts.Token);
            return true;
        }
    }

    public static void Stop(object owner)
    {
        lock (Gate)
        {
            // Unknown owners and owners that still share the socket leave it open.
            if (!Owners.Remove(owner)) return;
            if (Owners.Count > 0) return;

            try { _cts?.Cancel(); } catch { }
            try { _udp?.Close(); } catch { }
            _cts = null;
            _udp = null;
        }
    }

    public static void Discover(string from) => SendCmd($"{{\"cmd\":\"discover\",\"from\":\"{from}\"}}");
    public static void SetChargerMode() => SendCmd("{\"cmd\":\"set_mode\",\"mode\":\"charger\"}");

    public static void SendCmd(string json)
    {
        try
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.EnableBroadcast = true;

            udp.Send(payload, payload.Length, new IPEndPoint(IPAddress.Broadcast, EspPort));

            foreach (IPAddress addr in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                byte[] b = addr.GetAddressBytes();
                if (b.Length != 4 || b[0] == 127) continue;
                b[3] = 255;
                udp.Send(payload, payload.Length, new IPEndPoint(new IPAddress(b), EspPort));
            }
        }
        catch { }
    }

    public static string PcIp()
    {
        try
        {
            // Returns the first IPv4 address, or "?" when there is none or the lookup fails.
            return Dns.GetHostAddresses(Dns.GetHostName())
                      .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "?";
        }
        catch { return "?"; }
    }

    static async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult res;
            // Cancellation or the socket closing in Stop throws here and ends the loop.
            try { res = await udp.ReceiveAsync(ct); }
            catch { break; }

            try
            {
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(res.Buffer));
                var root = doc.RootElement;
                bool hasV = root.TryGetProperty("psu_v", out var vEl);
                bool hasI = root.TryGetProperty("psu_i", out var iEl);

                if (!hasV && !hasI) continue;

                // A missing or non-numeric field becomes NaN, so {"psu_v":12.3} gives v=12.3 and
                // i=NaN.
                double v = hasV && vEl.ValueKind == JsonValueKind.Number ? vEl.GetDouble() : double.NaN;
                double i = hasI && iEl.ValueKind == JsonValueKind.Number ? iEl.GetDouble() : double.NaN;

                if (double.IsNaN(v) && double.IsNaN(i)) continue;

                LastPacketAt = DateTime.Now;
                // This check stops a packet that arrives during Stop from updating the telemetry.
                if (!ct.IsCancellationRequested)
                    PsuTelemetry.Set(v, i);
            }
            catch { }
        }
    }
}
