/*
 * Controls Windows Wi-Fi through netsh and the .NET interface list, to find and join access points
 * whose names start with ATLAS and to locate a listening device on the LAN. Output from RunNetsh
 * feeds the parsers for the current SSID and for the visible networks, and ConnectToAp writes a
 * temporary WPA2 profile, adds it, then connects. FindDevicesOnLanAsync probes the subnets that
 * LocalIpv4s returns, falling back to CurrentIpv4. AmsDeviceConfig keeps one host string in a text
 * file beside the executable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdaTo.WinForms;

/// <summary>
/// Kendali Wi-Fi via netsh (Windows-only): scan SSID, konek ke AP alat ukur,
/// dan deteksi IP di jaringan.
/// </summary>
public static class WifiNet
{
    public const int    AmsDevicePort = 8090;
    public const string ApPassword    = "<ap-password>";

    public static bool IsAtlasSsid(string ssid) =>
        ssid.StartsWith("ATLAS", StringComparison.OrdinalIgnoreCase);

    // ---- NETSH ------------------------------------------------------

    static string RunNetsh(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Output is read to the end before the 15-second wait; a launch failure returns text
            // starting with ERROR: instead of throwing, so callers always get a string to parse.
            using var p = Process.Start(psi)!;
            string outTxt = p.StandardOutput.ReadToEnd();
            p.WaitForExit(15000);
            return outTxt;
        }
        catch (Exception ex) { return "ERROR: " + ex.Message; }
    }

    // ---- STATUS -----------------------------------------------------

    public static string? CurrentWifiSsid()
    {
        string raw = RunNetsh("wlan show interfaces");
        foreach (var line in raw.Split('\n'))
        {
            // "    SSID                   : ATLAS-A3F2"
            var m = Regex.Match(line, @"^\s*SSID\s*:\s*(.+?)\s*$");
            // The first match wins, and null comes back when nothing matches, as with ERROR: text.
            // BSSID lines start with B, so they fail the pattern, and a trailing \r is taken by
            // the final \s*.
            if (m.Success) return m.Groups[1].Value;
        }
        return null;
    }

    public static IPAddress? CurrentIpv4()
    {
        // Uses the same adapter filter as LocalIpv4s but without the 169.254 skip, and returns the
        // first match in enumeration order.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
                or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet))
                continue;
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                    return ua.Address;
        }
        return null;
    }

    /// <summary>
    /// Semua IPv4 lokal yang aktif dan bukan loopback, termasuk Wi-Fi, Ethernet, dan adapter virtual.
    /// </summary>
    public static List<IPAddress> LocalIpv4s()
    {
        var result = new List<IPAddress>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.Wireless80211
                or NetworkInterfaceType.GigabitEthernet
                or NetworkInterfaceType.FastEthernetFx
                or NetworkInterfaceType.FastEthernetT))
                continue;

            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ua.Address)) continue;
                if (ua.Address.GetAddressBytes()[0] == 169) continue; // skip link-local (169.254.x.x)
                result.Add(ua.Address);
            }
        }
        return result;
    }

    // ---- SCAN SSID --------------------------------------------------

    public sealed record SsidInfo(string Ssid, int SignalPct, string Auth, bool IsAtlasAp);

    public static List<SsidInfo> ScanNetworks()
    {
        var result = new List<SsidInfo>();
        string raw = RunNetsh("wlan show networks mode=bssid");

        // State of the block being parsed; Flush adds it as an entry and resets it, so each new
        // SSID header closes the previous block.
        string? curSsid   = null;
        int     curSignal = 0;
        string  curAuth   = "";

        void Flush()
        {
            if (curSsid == null) return;
            result.Add(new SsidInfo(curSsid, curSignal, curAuth, IsAtlasSsid(curSsid)));
            curSsid   = null;
            curSignal = 0;
            curAuth   = "";
        }

        foreach (var line in raw.Split('\n'))
        {
            var lt = line.TrimEnd('\r');

            // "SSID 1 : TestingProject"
            var sm = Regex.Match(lt, @"^\s*SSID\s+\d+\s*:\s*(.*)$");
            // The number after SSID is required, and an empty name after the colon still yields an
            // entry with an empty Ssid.
            if (sm.Success) { Flush(); curSsid = sm.Groups[1].Value.Trim(); continue; }

            // "    Signal             : 97%" (English) / "Sinyal" (Indonesia) — take first percentage only
            var pm = Regex.Match(lt, @"(\d+)\s*%");
            // With mode=bssid, netsh prints one Signal line per access point, and curSignal == 0
            // keeps the first one; a first reading of 0% would let the next BSSID overwrite it.
            if (pm.Success && curSsid != null && curSignal == 0 &&
                (lt.Contains("Signal", StringComparison.OrdinalIgnoreCase) ||
                 lt.Contains("Sinyal", StringComparison.OrdinalIgnoreCase)))
            {
                curSignal = int.Parse(pm.Groups[1].Value);
                continue;
            }

            // "    Authentication     : WPA2-Personal"
            var am = Regex.Match(lt, @"^\s*(Authentication|Autentikasi)\s*:\s*(.+?)\s*$",
                                 RegexOptions.IgnoreCase);
            if (am.Success && curSsid != null && curAuth.Length == 0)
                curAuth = am.Groups[2].Value;
        }
        Flush();
        return result;
    }

    // ---- KONEKSI ----------------------------------------------------

    /// <summary>Buat profil WLAN dan konek ke SSID. Return (success, message).</summary>
    public static (bool ok, string msg) ConnectToAp(string ssid, string password = ApPassword)
    {
        // The SSID goes unescaped inside double quotes on the netsh connect line, so a quote is
        // refused here; Esc covers quotes only in the XML.
        if (ssid.Contains('"')) return (false, "SSID mengandung tanda kutip");

        // Generate XML profile sementara
        string xml = $@"<?xml version=""1.0""?>
<WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
    <name>{Esc(ssid)}</name>
    <SSIDConfig><SSID><name>{Esc(ssid)}</name></SSID></SSIDConfig>
    <connectionType>ESS</connectionType>
    <connectionMode>manual</connectionMode>
    <MSM><security>
        <authEncryption>
            <authentication>WPA2PSK</authentication>
            <encryption>AES</encryption>
            <useOneX>false</useOneX>
        </authEncryption>
        <sharedKey>
            <keyType>passPhrase</keyType>
            <protected>false</protected>
            <keyMaterial>{Esc(password)}</keyMaterial>
        </sharedKey>
    </security></MSM>
</WLANProfile>";

        string tmp = Path.Combine(Path.GetTempPath(), "atlas_wlan_profile.xml");
        try
        {
            File.WriteAllText(tmp, xml);
            string addOut = RunNetsh($"wlan add profile filename=\"{tmp}\" user=all");
            // Failure is detected only by the word error, and output that also says already
            // passes, so an existing profile does not stop the connect.
            if (addOut.Contains("error", StringComparison.OrdinalIgnoreCase) &&
                !addOut.Contains("already", StringComparison.OrdinalIgnoreCase))
                return (false, addOut.Trim());

            string connOut = RunNetsh($"wlan connect name=\"{ssid}\"");
            // Success is judged by English or Indonesian keywords, so output in any other language
            // comes back as a failure carrying the netsh text.
            if (connOut.Contains("berhasil", StringComparison.OrdinalIgnoreCase) ||
                connOut.Contains("success",  StringComparison.OrdinalIgnoreCase) ||
                connOut.Contains("completed", StringComparison.OrdinalIgnoreCase))
                return (true, "");
            return (false, connOut.Trim());
        }
        catch (Exception ex) { return (false, ex.Message); }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// &amp; is replaced first so the later entities are not escaped twice; for example &lt;
    /// becomes &amp;lt;, not &amp;amp;lt;. Apostrophes are left unchanged.
    /// </summary>
    static string Esc(string s) => s
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;");

    // ---- SCAN LAN ---------------------------------------------------

    /// <summary>Scan /24 LAN untuk port TCP dengan cepat (timeout 400ms per host).</summary>
    public static async Task<List<IPAddress>> FindDevicesOnLanAsync(
        int            port     = AmsDevicePort,
        IProgress<int>? progress = null,
        CancellationToken ct    = default)
    {
        var found = new List<IPAddress>();

        // Scan all local subnets (wired + wifi + virtual adapters)
        var localNets = LocalIpv4s();
        // Because CurrentIpv4 uses the same adapter types, this fallback only finds something when
        // every usable address is link-local.
        if (localNets.Count == 0)
        {
            var ip0 = CurrentIpv4();
            if (ip0 != null) localNets.Add(ip0);
        }
        if (localNets.Count == 0) return found;

        // Build a deduplicated candidate list across all subnets.
        var candidates = new List<IPAddress>();
        var seen = new HashSet<string>();
        foreach (var local in localNets)
        {
            var b = local.GetAddressBytes();
            // Per-subnet ordering: likely IPs first, then probe the rest.
            var ordered = new List<byte> { 1, 4, 100 };
            // For a local last byte of 37 the order is 37, 1, 4, 100, then 2, 3, 5 … 254; for 4 it
            // is 1, 4, 100, 2, 3, 5 …. Bytes 0 and 255 are never probed, but the host's own
            // address is.
            for (byte i = 1; i < 255; i++) if (!ordered.Contains(i) && i != b[3]) ordered.Add(i);
            if (b[3] != 1 && b[3] != 4 && b[3] != 100) ordered.Insert(0, b[3]);

            foreach (var i in ordered)
            {
                var cand = new IPAddress([b[0], b[1], b[2], i]);
                // String keys drop repeats when two adapters share a /24.
                if (seen.Add(cand.ToString())) candidates.Add(cand);
            }
        }

        int done = 0;
        // At most 64 probes run at once, so a 254-address subnet where every probe times out takes
        // about four 400 ms rounds, roughly 1.6 seconds.
        var sem = new SemaphoreSlim(64);

        var tasks = new List<Task>();
        foreach (var ip in candidates)
        {
            tasks.Add(Task.Run(async () =>
            {
                // On cancellation this throws before the try, which skips Release and the progress
                // report, and Task.WhenAll then rethrows.
                await sem.WaitAsync(ct);
                try
                {
                    using var client = new TcpClient();
                    using var tmo    = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    tmo.CancelAfter(400);
                    // Any failure, including the 400 ms timeout from the linked source, is
                    // swallowed and the address counts as having no listener.
                    await client.ConnectAsync(ip, port, tmo.Token);
                    // Probes add addresses in completion order, not candidate order.
                    lock (found) found.Add(ip);
                }
                catch { }
                finally
                {
                    sem.Release();
                    // Reports a running count of finished probes, not a percentage, and the
                    // reports may arrive out of order.
                    progress?.Report(Interlocked.Increment(ref done));
                }
            }, ct));
        }

        await Task.WhenAll(tasks);
        return found;
    }

    public static bool HasWirelessAdapter()
    {
        // Enumeration errors read as no adapter, and the interface's up or down state is not
        // checked.
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        }
        catch { return false; }
    }

    // ---- AMS DEVICE CONFIG -----------------------------------------

    public static class AmsDeviceConfig
    {
        const string DefaultHost = "192.168.1.3:8090";
        static string ConfigFile => Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "data", "config", "ams_meter_host.txt");

        public static string LoadMeterHost()
        {
            try
            {
                var v = File.ReadAllText(ConfigFile).Trim();
                // Missing, unreadable or blank files fall back to the default, and any other text
                // is returned trimmed with no format check.
                return v.Length > 0 ? v : DefaultHost;
            }
            catch { return DefaultHost; }
        }

        public static void SaveMeterHost(string host)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
                // A null host is written as an empty file, which LoadMeterHost reads back as the
                // default.
                File.WriteAllText(ConfigFile, (host ?? "").Trim());
            }
            catch { }
        }
    }
}
