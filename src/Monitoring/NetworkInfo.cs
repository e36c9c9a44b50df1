using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WeldaDor.Monitoring;

/// <summary>
/// The machine's primary IPv4 adapter with its gateway, and the set of addresses
/// that belong to this machine.
/// </summary>
public static class NetworkInfo
{
    // An adapter with a gateway isn't necessarily up (a disabled WiFi card keeps
    // its assigned gateway), so only adapters that are up count. A physical
    // adapter is preferred; any other adapter with a gateway is the fallback.
    private static readonly object Gate = new();

    // A gateway address barely ever changes, so the result is kept for ten seconds.
    private static PrimaryAdapter _cached;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first call always looks the adapter up.
    /// </summary>
    private static DateTime _cachedAt;

    /// <summary>
    /// The machine's primary adapter, or <c>null</c> when no adapter that is up has an
    /// IPv4 gateway or <see cref="NetworkInterface.GetAllNetworkInterfaces"/> failed.
    /// </summary>
    public static PrimaryAdapter Primary()
    {
        lock (Gate)
        {
            if (DateTime.UtcNow - _cachedAt < TimeSpan.FromSeconds(10))
            {
                return _cached;
            }

            // Stamped before the lookup, so a null result, failed or not, is also kept for the
            // full ten seconds.
            _cachedAt = DateTime.UtcNow;
            try
            {
                _cached = Find();
            }
            catch (NetworkInformationException)
            {
                _cached = null;
            }

            return _cached;
        }
    }

    private static PrimaryAdapter Find()
    {
        PrimaryAdapter fallback = null;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            IPAddress gateway = nic.GetIPProperties().GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork &&
                                     !a.Equals(IPAddress.Any));
            if (gateway is null)
            {
                continue;
            }

            PrimaryAdapter candidate = new(nic, gateway);

            // A physical NIC's gateway is the preferred default route; a VPN or
            // VM adapter's is only a fallback for when no physical gateway exists.
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
                or NetworkInterfaceType.GigabitEthernet)
            {
                // Enumeration order decides ties: the first physical adapter wins, and the
                // fallback is the first other one seen.
                return candidate;
            }

            fallback ??= candidate;
        }

        return fallback;
    }

    /// <summary>Every IP address this machine owns, across all interfaces.</summary>
    public static HashSet<IPAddress> LocalAddresses()
    {
        HashSet<IPAddress> set = new();
        // Unlike Primary, no adapter is skipped here, so down, loopback and tunnel adapters add
        // their addresses too.
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
            {
                // Addresses are normalized on the way in, so a lookup in this set needs the same
                // normalizing.
                set.Add(IpUtil.Normalize(ip.Address));
            }
        }

        return set;
    }
}
