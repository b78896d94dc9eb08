using IxdaTo.WinForms;

namespace IxdaTo.Tests;

/// <summary>Alat ATLAS di kabel USB: pengganti stubs/device/atlas_device.py di pty (shim stubs/serial).</summary>
public class SerialDeviceTests
{
    [Fact]
    public async Task FirmwareCommands_OverUsbSerial_ProvisionThenBind()
    {
        var port = Path.Combine(Path.GetTempPath(), "atlas-usb-" + Guid.NewGuid().ToString("N")[..8]);
        var (dev, _) = Stub.Python("stubs/device/atlas_device.py",
            $"--sig x --port 0 --announce-port 0 --unprovisioned --serial {port}", "DEVICE ");
        try
        {
            Assert.Equal("BIND UNPROVISIONED fw=2.2.0", await FirmwareFlashService.ProbeBindStatusAsync(port, 2, 1500));
            Assert.Null(await FirmwareFlashService.SendCommandAsync(port, "status", "TIDAKADA", 800));
            await FirmwareFlashService.ProvisionAsync(port, "ATL-USB7", "dsec", "sig7");
            Assert.StartsWith("BIND_OK device=ATL-USB7",
                await FirmwareFlashService.SendCommandAsync(port, "scope bind install=INST-9", "BIND_OK", 3000));
            Assert.Equal("BIND device=ATL-USB7 install=INST-9 fw=2.2.0",
                await FirmwareFlashService.ProbeBindStatusAsync(port, 1, 1500));
        }
        finally { dev.Kill(); }
        Assert.True(await FirmwareFlashService.IsUsbSerialPortAsync("/dev/ttyACM0"));
        Assert.False(await FirmwareFlashService.IsUsbSerialPortAsync("/dev/ttyS0"));
    }
}
