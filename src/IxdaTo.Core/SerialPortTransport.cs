/*
 * Wraps a serial port as a line-based transport. OpenAsync opens the port with "\n" as the newline
 * and 500 ms timeouts, then starts a background loop that reads one character at a time. The loop
 * builds lines without '\r' and raises LineReceived on that background thread for each non-blank
 * line. CloseAsync cancels the token source before closing the port. OpenAsync replaces a
 * cancelled source so the port can be reopened, and the write methods throw while the port is not
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaTo.Core;

public sealed class SerialPortTransport : IDeviceTransport, IDisposable
{
    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _serialPort;
    private CancellationTokenSource _cts = new();
    private Task? _readTask;

    public event EventHandler<string>? LineReceived;
    public bool IsOpen => _serialPort?.IsOpen ?? false;

    public SerialPortTransport(string portName, int baudRate = 115_200)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    public Task<bool> OpenAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any earlier port is closed and disposed before a new one is created, so calling
            // OpenAsync twice does not leave two handles.
            _serialPort?.Close();
            _serialPort?.Dispose();

            _serialPort = new SerialPort(_portName, _baudRate)
            {
                NewLine = "\n",
                ReadTimeout = 500,
                WriteTimeout = 500,
            };
            _serialPort.Open();

            // A cancelled token source cannot be reset. Without a fresh one after CloseAsync, a
            // reopened read loop would exit at once.
            if (_cts.IsCancellationRequested)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }

            var token = _cts.Token;
            _readTask = Task.Run(() => ReadLoopAsync(token), token);
            return Task.FromResult(true);
        }
        catch
        {
            // Any exception from creating or opening the port yields false, which SanwaMeterDevice
            // turns into the Error status.
            return Task.FromResult(false);
        }
    }

    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling first lets the read loop see the token at its next check while the port is
        // being closed.
        _cts.Cancel();
        // Errors from closing are swallowed so the port is still disposed and cleared.
        try { _serialPort?.Close(); } catch { }
        _serialPort?.Dispose();
        _serialPort = null;
        return Task.CompletedTask;
    }

    public Task WriteLineAsync(string line, CancellationToken cancellationToken = default)
    {
        if (_serialPort is not { IsOpen: true })
            throw new InvalidOperationException("Serial port not open.");
        _serialPort.WriteLine(line);
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        if (_serialPort is not { IsOpen: true })
            throw new InvalidOperationException("Serial port not open.");
        _serialPort.Write(data, 0, data.Length);
        return Task.CompletedTask;
    }

    private async Task ReadLoopAsync(CancellationToken token)
    {
        var buffer = new List<char>();
        // The loop ends when the token is cancelled or when the port is closed or cleared.
        while (!token.IsCancellationRequested && (_serialPort?.IsOpen ?? false))
        {
            try
            {
                // ReadChar blocks for up to ReadTimeout (500 ms) and then throws TimeoutException,
                // which is handled below.
                int ch = _serialPort.ReadChar();
                if (ch < 0) break;
                char c = (char)ch;

                // Dropping '\r' makes both "\r\n" and "\n" end a line.
                if (c == '\r') continue;

                if (c == '\n')
                {
                    var line = new string(buffer.ToArray());
                    buffer.Clear();
                    // Blank lines are not raised, and handlers run on this background thread.
                    if (!string.IsNullOrWhiteSpace(line))
                        LineReceived?.Invoke(this, line);
                }
                else
                {
                    buffer.Add(c);
                }
            }
            catch (TimeoutException)
            {
                // After a timeout the loop waits 10 ms. If the token is cancelled during that
                // wait, the loop ends with a cancellation.
                await Task.Delay(10, token).ConfigureAwait(false);
            }
            catch
            {
                // Any other read error ends the loop without reporting it.
                break;
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // CloseAsync completes synchronously, so blocking on it here does not wait on the read
        // loop.
        CloseAsync().GetAwaiter().GetResult();
        _cts.Dispose();
    }
}
