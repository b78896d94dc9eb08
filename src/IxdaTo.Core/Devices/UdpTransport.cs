/*
 * Exchanges text with devices over UDP broadcast. OpenAsync binds a shared-address socket to the
 * listen port on all interfaces, enables broadcast and starts a background loop that raises
 * LineReceived with each datagram's trimmed UTF-8 text. Writes are sent to the broadcast address
 * on the command port. Send failures and writes made while closed are silently dropped. CloseAsync
 * clears the running flag, cancels the loop's token and closes the socket; Dispose runs it
 * synchronously.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxdaTo.Core;

/// <summary>
/// UDP transport. Listens on a fixed port (no need to bind to a specific local IP);
/// sends lines to the broadcast address and configured command port on the same LAN.
/// </summary>
public sealed class UdpTransport : IDeviceTransport
{
    private readonly int _listenPort;
    private readonly int _commandPort;
    private readonly string _broadcastAddress;
    private UdpClient? _client;
    private CancellationTokenSource? _cts;
    private bool _running;

    public bool IsOpen => _client is not null;
    public event EventHandler<string>? LineReceived;

    public UdpTransport(int listenPort = 8888, int commandPort = 8889, string broadcastAddress = "255.255.255.255")
    {
        _listenPort = listenPort;
        _commandPort = commandPort;
        _broadcastAddress = broadcastAddress;
    }

    public async Task<bool> OpenAsync(CancellationToken cancellationToken = default)
    {
        // Opening an already open transport reports success without binding again.
        if (_client is not null)
            return true;
        try
        {
            _client = new UdpClient(AddressFamily.InterNetwork);
            // Allow binding port even if another process opened it (reuse address)
            _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _client.ExclusiveAddressUse = false;
            _client.Client.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
            try { _client.EnableBroadcast = true; } catch { }
            _cts = new CancellationTokenSource();
            _running = true;
            // The receive loop is started without being awaited; it handles its own errors.
            _ = ReceiveLoopAsync(_cts.Token);
            return true;
        }
        catch
        {
            // On failure the half-built socket is closed and cleared, so IsOpen stays false and a
            // later OpenAsync can retry.
            _running = false;
            _client?.Close();
            _client = null;
            return false;
        }
    }

    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        _running = false;
        try { _cts?.Cancel(); } catch { }
        try { _client?.Close(); } catch { }
        _client = null;
        _cts = null;
        await Task.CompletedTask;
    }

    public Task WriteLineAsync(string line, CancellationToken cancellationToken = default)
    {
        var data = Encoding.UTF8.GetBytes(line + "\n");
        return WriteAsync(data, cancellationToken);
    }

    public async Task WriteAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        if (_client is null) return;
        try
        {
            var ep = new IPEndPoint(IPAddress.Parse(_broadcastAddress), _commandPort);
            await _client.SendAsync(data, data.Length, ep).ConfigureAwait(false);
        }
        catch { }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        while (_running && _client is not null && !ct.IsCancellationRequested)
        {
            try
            {
                var result = await _client.ReceiveAsync(ct).ConfigureAwait(false);
                // Each datagram is taken as one whole line: it is decoded and trimmed of
                // surrounding whitespace, including any trailing newline, and empty results are
                // dropped.
                var line = Encoding.UTF8.GetString(result.Buffer).Trim();
                if (line.Length > 0)
                    LineReceived?.Invoke(this, line);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from CloseAsync stops the loop; any other receive error is ignored
                // and the loop tries again while the running flag is still set.
                break;
            }
            catch { }
        }
    }

    public void Dispose()
    {
        CloseAsync().GetAwaiter().GetResult();
    }
}
