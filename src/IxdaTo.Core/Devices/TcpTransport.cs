/*
 * Connects to a device over TCP and turns the incoming byte stream into text lines. OpenAsync
 * first tears down any earlier connection, then connects with an eight-second limit and starts a
 * background read loop that raises LineReceived once per non-empty line. Writes go straight to the
 * shared network stream and throw if no connection is open. Dispose cancels the read loop's token
 * and closes the socket.
 */
using System.Net.Sockets;
using System.Text;

namespace IxdaTo.Core;

public sealed class TcpTransport : IDeviceTransport
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource _cts = new();
    private Task? _readTask;

    public bool IsOpen => _client?.Connected == true;
    public event EventHandler<string>? LineReceived;

    public TcpTransport(string host, int port = 8090)
    {
        _host = host;
        _port = port;
    }

    public async Task<bool> OpenAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Close();
            _client = new TcpClient(AddressFamily.InterNetwork)
            {
                NoDelay = true
            };
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source fires when either the caller's token is cancelled or eight seconds
            // pass, so a silent host cannot stall the connect; the catch turns that into a false
            // result.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));
            await _client.ConnectAsync(_host, _port, timeoutCts.Token).ConfigureAwait(false);
            _stream = _client.GetStream();
            _readTask = Task.Run(() => ReadLoopAsync(), CancellationToken.None);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        Close();
        return Task.CompletedTask;
    }

    private void Close()
    {
        try { _stream?.Dispose(); } catch { }
        try { _client?.Close(); } catch { }
        _stream = null;
        _client = null;
    }

    public Task WriteLineAsync(string line, CancellationToken cancellationToken = default)
    {
        if (_stream is null)
            throw new InvalidOperationException("TCP not open.");
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        return _stream.WriteAsync(bytes, cancellationToken).AsTask();
    }

    public Task WriteAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        if (_stream is null)
            throw new InvalidOperationException("TCP not open.");
        return _stream.WriteAsync(data, cancellationToken).AsTask();
    }

    private async Task ReadLoopAsync()
    {
        var sb = new StringBuilder();
        var buf = new byte[4096];
        try
        {
            // The loop ends on cancellation, on a cleared stream, or when the peer closes (a
            // zero-byte read breaks out below); read errors end it quietly in the catch.
            while (!_cts.Token.IsCancellationRequested && _stream is not null && _client?.Connected == true)
            {
                var n = await _stream.ReadAsync(buf, _cts.Token).ConfigureAwait(false);
                if (n <= 0) break;
                var chunk = Encoding.UTF8.GetString(buf, 0, n);
                foreach (var ch in chunk)
                {
                    if (ch == '\r') continue;
                    // Text after the last newline stays in the builder until a later chunk
                    // completes it, and carriage returns are dropped; for example "12\r\n3" raises
                    // "12" and keeps "3" pending.
                    if (ch == '\n')
                    {
                        var line = sb.ToString();
                        sb.Clear();
                        if (line.Length > 0)
                            LineReceived?.Invoke(this, line);
                    }
                    else sb.Append(ch);
                }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        _cts.Cancel();
        Close();
        _cts.Dispose();
    }
}
