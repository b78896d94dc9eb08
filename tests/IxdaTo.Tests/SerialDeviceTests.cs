using IxdaTo.WinForms;

namespace IxdaTo.Tests;

/// <summary>Alat ATLAS di kabel USB: pengganti stubs/device/atlas_device.py di pty (shim stubs/serial).</summary>
public class SerialDeviceTests
{
    [Fact]
    public async Task Provision_LewatUsbSerial_AlatMendapatIdentitas()
    {
        var port = Path.Combine(Path.GetTempPath(), "atlas-usb-" + Guid.NewGuid().ToString("N")[..8]);
        var (dev, _) = Stub.Python("stubs/device/atlas_device.py",
            $"--sig x --port 0 --announce-port 0 --unprovisioned --serial {port}", "DEVICE ");
        try
        {
            // Probe, ikat dan pemindaian port lewat program: MainFormTests.ScanUsb_AlatPengganti_DibuktikanLaluDiikat.
            await FirmwareFlashService.ProvisionAsync(port, "ATL-USB7", "dsec", "sig7");
            Assert.StartsWith("BIND device=ATL-USB7 ", await FirmwareFlashService.ProbeBindStatusAsync(port, 1, 1500));
        }
        finally { dev.Kill(); }
    }
}
