/*
 * Lists the PC's private IPv4 networks and decides whether an address lies on an adapter's subnet.
 * Adapters offers each private-range unicast address (10/8, 172.16/12, 192.168/16) of an interface
 * that is up and is neither loopback nor a tunnel; Ethernet and Wi-Fi count as physical.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WakeAgent;

public static class NetworkPolicy
{
    public static IReadOnlyList<AdapterInfo> Adapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && IsPrivate(u.Address))
                .Select(u => new AdapterInfo(n.Id, n.Name, string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                    u.Address.ToString(), u.PrefixLength, n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)))
            .ToArray();

    public static bool SameSubnet(IPAddress address, AdapterInfo adapter)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        // The shift runs on 64 bits, so a prefix of 0 gives an empty mask and 32 a full one.
        var mask = (uint)(0xFFFFFFFF00000000UL >> adapter.PrefixLength);
        return (Value(address) & mask) == (Value(IPAddress.Parse(adapter.Address)) & mask);
    }

    static uint Value(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    static bool IsPrivate(IPAddress address) => (Value(address) >> 24) == 10 || (Value(address) >> 20) == 0xAC1 || (Value(address) >> 16) == 0xC0A8;
}
