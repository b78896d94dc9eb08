/*
 * Line-oriented link to device firmware: opening returns success as a bool, incoming text arrives
 * through LineReceived, and writes send either a text line or raw bytes.
 */
namespace IxdaTo.Core;

/// <summary>
/// 设备物理连接：TCP、UDP 或串口。
/// </summary>
public interface IDeviceTransport : IDisposable
{
    bool IsOpen { get; }
    event EventHandler<string>? LineReceived;

    Task<bool> OpenAsync(CancellationToken cancellationToken = default);
    Task CloseAsync(CancellationToken cancellationToken = default);
    Task WriteLineAsync(string line, CancellationToken cancellationToken = default);
    Task WriteAsync(byte[] data, CancellationToken cancellationToken = default);
}
