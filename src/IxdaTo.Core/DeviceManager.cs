/*
 * Keeps an ordered list of measurement devices. Add appends a device and raises DeviceAdded.
 * Remove disposes a listed device and then raises DeviceRemoved, and Clear or Dispose removes each
 * device in turn.
 */
using System.Collections.ObjectModel;

namespace IxdaTo.Core;

/// <summary>
/// Holds the set of currently-known measurement devices and raises events as
/// they are added or removed.
/// </summary>
public sealed class DeviceManager : IDisposable
{
    private readonly List<IMeasurementDevice> _devices = new();

    public ReadOnlyCollection<IMeasurementDevice> Devices => _devices.AsReadOnly();

    public event EventHandler<IMeasurementDevice>? DeviceAdded;
    public event EventHandler<IMeasurementDevice>? DeviceRemoved;

    public T Add<T>(Func<T> factory) where T : class, IMeasurementDevice
    {
        var device = factory();
        // The cast holds because Add returns the same instance it was given.
        return (T)Add(device);
    }

    public IMeasurementDevice Add(IMeasurementDevice device)
    {
        // Duplicates are not checked, so a device added twice is listed twice.
        _devices.Add(device);
        DeviceAdded?.Invoke(this, device);
        return device;
    }

    public void Remove(IMeasurementDevice device)
    {
        // A device not in the list is neither disposed nor announced.
        if (!_devices.Remove(device))
            return;
        device.Dispose();
        DeviceRemoved?.Invoke(this, device);
    }

    public void Clear()
    {
        // ToList takes a snapshot because Remove changes _devices during the loop.
        foreach (var d in _devices.ToList())
            Remove(d);
    }

    public void Dispose() => Clear();
}
