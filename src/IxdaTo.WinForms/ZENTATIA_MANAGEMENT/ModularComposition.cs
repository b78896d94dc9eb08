/*
 * Holds process-wide singleton instances, each created once with the class and shared by all
 * callers. UsbLiveReadServiceStub's methods return completed tasks at once and publish nothing.
 */
using System.Threading.Tasks;
using ManajemenServis.Core.Models;

namespace ZENTATIA_MANAGEMENT;

/// <summary>Stub terisolasi untuk publikasi snapshot USB live; tidak melakukan apa pun.</summary>
public sealed class UsbLiveReadServiceStub
{
    public Task PublishAsync(UsbLiveSnapshot snapshot) => Task.CompletedTask;

    public Task ClearAsync() => Task.CompletedTask;
}

public static class ModularComposition
{
    public static UsbLiveReadServiceStub UsbLive { get; } = new();

    public static Modular.FeVideoLiveRtmpSessionAdapter VideoLiveRtmpFe { get; } = new();

    public static Modular.FeUsbOverlayPaintAdapter UsbOverlayFe { get; } = new();

    public static Modular.FeLiveAdapter Live { get; } = new();
}
