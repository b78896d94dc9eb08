/*
 * Connection states a measurement device reports through Status and StatusChanged.
 */
namespace IxdaTo.Core;

public enum DeviceConnectionStatus
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Error = 3
}
