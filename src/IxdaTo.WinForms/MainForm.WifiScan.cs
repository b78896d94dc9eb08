/*
 * Checks whether the signed-in account owns a device and reports on the PC's WiFi surroundings.
 * The ownership check stops early on a prior e-mail verification or a license listing the device;
 * otherwise it asks the registry and records a match on the gate. The WiFi report scans on a
 * worker thread, writes a summary, and enables the AP button only when a device AP is visible but
 * not joined.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

public partial class MainForm : Form
{
    private sealed partial record UsbPortTrack;

    private sealed record WifiAp(string Ssid, int Rssi, int Ch, string Auth)
    {
        public override string ToString()
        {
            // Thresholds step down by signal; for example, -60 dBm fails -55 but passes -67, so it
            // shows three bars.
            string bars = Rssi >= -55 ? "▂▄▆█" : Rssi >= -67 ? "▂▄▆_" : Rssi >= -78 ? "▂▄__" : "▂___";
            return $"{Ssid}   {bars} {Rssi} dBm · ch {Ch} · {Auth}";
        }
    }

    private sealed class StoreIdentity
    {
        public string StoreToken { get; set; } = string.Empty;
    }

    // Device already verified or licensed → done; otherwise ask the registry whether the
    // device is active and bound to the signed-in account's e-mail.
    private async Task EnsureOwnershipAsync(string deviceId)
    {
        if (_gate.IsEmailVerified(deviceId)) return;
        // The `== true` makes a null license count as not licensed, and a licensed device
        // re-evaluates the gate instead of being marked verified.
        if (_gate.License?.DeviceIds.Contains(deviceId, StringComparer.OrdinalIgnoreCase) == true)
        {
            _gate.Reevaluate();
            return;
        }
        try
        {
            var reg = await AmsAccount.FetchDeviceRegistryAsync(deviceId, default);
            // Only an "active" record whose e-mail matches case-insensitively marks the device,
            // and a registry error leaves it unmarked.
            if (reg != null && reg.Status == "active" && string.Equals(reg.Email, AmsAccount.Email, StringComparison.OrdinalIgnoreCase))
                _gate.MarkEmailVerified(deviceId);
        }
        catch { }
    }

    // WiFi diagnostics: current SSID/IP, visible networks, and a recommendation on how to reach the device.
    private async Task WifiScanReportAsync()
    {
        if (_txtWifi == null) return;
        _txtWifi.Text = "Memindai WiFi…";
        // Reset so an AP from an earlier scan is not reused.
        _wifiAtlasSsid = null;
        var (ssid, ip, nets) = await Task.Run(() => (WifiNet.CurrentWifiSsid(), WifiNet.CurrentIpv4(), WifiNet.ScanNetworks()));
        var sb = new StringBuilder();
        sb.AppendLine($"WiFi PC saat ini : {ssid ?? "(tidak tersambung WiFi)"}");
        sb.AppendLine($"IP PC            : {ip?.ToString() ?? "-"}");
        sb.AppendLine();
        sb.AppendLine("SSID terlihat:");
        if (nets.Count == 0)
            sb.AppendLine("  (kosong — adapter WiFi mati / driver bermasalah?)");
        // With the strongest networks listed first, the AP recorded below is the strongest flagged
        // one.
        foreach (var n in nets.OrderByDescending(x => x.SignalPct))
        {
            string tag = n.IsAtlasAp ? "   << AP PERANGKAT AMS" : "";
            sb.AppendLine($"  {n.Ssid,-30} {n.SignalPct,3}%  {n.Auth}{tag}");
            if (n.IsAtlasAp && _wifiAtlasSsid == null) _wifiAtlasSsid = n.Ssid;
        }
        sb.AppendLine();
        // Comparing SSIDs exactly picks one of three outcomes: AP seen but not joined, no AP seen,
        // or already joined.
        if (_wifiAtlasSsid != null && !string.Equals(ssid, _wifiAtlasSsid, StringComparison.Ordinal))
            sb.AppendLine("Rekomendasi: perangkat masih mode AP (" + _wifiAtlasSsid + ").\r\nKlik SAMBUNG AP PERANGKAT untuk menyambung PC ke perangkat langsung.");
        else if (_wifiAtlasSsid == null)
            sb.AppendLine("Rekomendasi: tidak ada AP perangkat — alat kemungkinan sudah join WiFi toko.\r\nKlik CARI PERANGKAT DI LAN untuk menemukan IP-nya.");
        else
            sb.AppendLine("PC sudah tersambung ke AP perangkat — alat ada di 192.168.4.1:8090.");
        _txtWifi.Text = sb.ToString();
        if (_btnWifiAp != null)
            _btnWifiAp.Enabled = _wifiAtlasSsid != null && !string.Equals(ssid, _wifiAtlasSsid, StringComparison.Ordinal);
    }
}
