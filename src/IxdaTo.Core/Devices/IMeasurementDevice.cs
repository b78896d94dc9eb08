/*
 * Common contract for measurement devices: connection state is exposed through Status and
 * StatusChanged, readings are pushed as MeasurementSnapshot events, and ConnectAsync returns
 * whether it succeeded.
 */
namespace IxdaTo.Core;

/// <summary>可扩展测量设备接口。通过 IDeviceTransport 与固件通讯（TCP、UDP 或串口）。</summary>
public interface IMeasurementDevice : IDisposable
{
    string DeviceId { get; }
    string DisplayName { get; }
    DeviceConnectionStatus Status { get; }

    event EventHandler<DeviceConnectionStatus>? StatusChanged;
    event EventHandler<MeasurementSnapshot>? SnapshotReceived;

    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
