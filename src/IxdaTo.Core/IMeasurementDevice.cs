/*
 * Contract for a measurement device: its identity, a connection status with a change event, the
 * latest reading, events for snapshots, decoded readings and raw log lines, and asynchronous
 * connect and disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaTo.Core;

public interface IMeasurementDevice
{
    string DeviceId { get; }
    string DisplayName { get; }
    DeviceConnectionStatus Status { get; }
    MeterReading? LastReading { get; }
    event EventHandler<DeviceConnectionStatus>? StatusChanged;
    event EventHandler<MeasurementSnapshot>? SnapshotReceived;
    event EventHandler<MeterReading>? ReadingReceived;
    event EventHandler<string>? LogLine;
    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
