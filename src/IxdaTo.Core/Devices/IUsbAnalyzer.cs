/*
 * Adds four nullable readings, Vbus, Dp, Dm and Cc.
 */
namespace IxdaTo.Core;

/// <summary>USB 分析仪：USB 信号与供电测量。</summary>
public interface IUsbAnalyzer : IMeasurementDevice
{
    double? Vbus { get; }
    double? Dp { get; }
    double? Dm { get; }
    double? Cc { get; }
}
