using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IxdaTo.Core;

/// <summary>Socket UDP IPv4 bersama untuk discovery LAN (hub beacon, ESP).</summary>
public static class LanUdp
{
    /// <summary>UdpClient IPv4 untuk mengirim broadcast.</summary>
    public static UdpClient SenderIPv4() => new(AddressFamily.InterNetwork) { EnableBroadcast = true };

    /// <summary>UdpClient IPv4 yang mendengarkan di 0.0.0.0:port (reuse address, broadcast aktif).</summary>
    public static UdpClient BindIPv4(int port)
    {
        var client = new UdpClient(AddressFamily.InterNetwork);
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        client.ExclusiveAddressUse = false;
        client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        try { client.EnableBroadcast = true; } catch { }
        return client;
    }

    /// <summary>Semua tujuan broadcast untuk port: global, per-subnet tiap antarmuka, dan loopback (simulator lokal).</summary>
    public static IEnumerable<IPEndPoint> BroadcastEnds(int port)
    {
        var ends = new List<IPAddress> { IPAddress.Broadcast };
        foreach (var (ip, mask) in Ipv4WithMask())
        {
            var a = ip.GetAddressBytes();
            var m = mask.GetAddressBytes();
            for (int i = 0; i < 4; i++) a[i] = (byte)(a[i] | ~m[i]);
            var bc = new IPAddress(a);
            if (!ends.Contains(bc)) ends.Add(bc);
        }
        ends.Add(IPAddress.Loopback);
        return ends.Select(a => new IPEndPoint(a, port)).ToList();
    }

    /// <summary>Alamat IPv4 LAN milik PC ini (tanpa loopback / link-local).</summary>
    public static List<IPAddress> LocalIpv4() => Ipv4WithMask().Select(x => x.Ip).ToList();

    static List<(IPAddress Ip, IPAddress Mask)> Ipv4WithMask()
    {
        var result = new List<(IPAddress, IPAddress)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var s = ua.Address.ToString();
                    if (s.StartsWith("127.") || s.StartsWith("169.254.")) continue;
                    result.Add((ua.Address, ua.IPv4Mask));
                }
            }
        }
        catch { }
        return result;
    }
}
