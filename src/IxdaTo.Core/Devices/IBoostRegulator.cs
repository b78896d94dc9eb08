/*
 * Contract for a device with a settable output voltage and an on/off switch, whose output readings
 * are null while unknown.
 */
namespace IxdaTo.Core;

/// <summary>Boost/regulator device: set ouput voltage, enable on/off.</summary>
public interface IBoostRegulator : IMeasurementDevice
{
    double? OutputVoltage { get; }
    double? OutputCurrent { get; }
    Task SetOutputVoltageAsync(double voltage, CancellationToken cancellationToken = default);
    Task SetEnableAsync(bool on, CancellationToken cancellationToken = default);
}
