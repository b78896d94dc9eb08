/*
 * Contract for an adjustable power supply that sets voltage, current limit and output on/off, and
 * reads back voltage, current and power, each null while unknown.
 */
namespace IxdaTo.Core;

/// <summary>电源设备：可调电压/电流、输出开关。</summary>
public interface IPowerSupply : IMeasurementDevice
{
    double? Voltage { get; }
    double? Current { get; }
    double? Power { get; }

    Task SetVoltageAsync(double voltage, CancellationToken cancellationToken = default);
    Task SetCurrentLimitAsync(double current, CancellationToken cancellationToken = default);
    Task SetOutputAsync(bool on, CancellationToken cancellationToken = default);
}
