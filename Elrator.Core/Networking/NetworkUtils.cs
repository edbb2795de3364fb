/*
 * Finds the IPv4 addresses of active network adapters, works out each subnet's broadcast address,
 * and picks one address with its adapter's hardware address as the machine's identity. Both
 * methods walk the adapters afresh on every call and share no state. Both swallow any exception
 * from the adapter query and fall back to a loopback answer. The broadcast list prefers adapters
 * whose description and name contain none of the listed virtual keywords, and uses the others only
 * when no such adapter qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Elrator.Core.Networking;

public static class NetworkUtils
{
    /// <summary>
    /// Returns pairs of local address and directed broadcast address. The list is never empty: with
    /// no usable address it holds only loopback paired with the limited broadcast 255.255.255.255.
    /// </summary>
    public static List<(IPAddress LocalIp, IPAddress Broadcast)> GetLanBroadcastTargets()
    {
        var preferred = new List<(IPAddress, IPAddress)>();
        var allLanCandidates = new List<(IPAddress, IPAddress)>();

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                // Description and name are joined and lowercased so that a keyword in either one
                // is matched by a single case-insensitive check.
                var desc = (nic.Description + " " + nic.Name).ToLowerInvariant();
                bool isVirtual = desc.Contains("virtual") || desc.Contains("vmware") || desc.Contains("vbox") ||
                                 desc.Contains("wsl") || desc.Contains("hyper-v") || desc.Contains("docker") ||
                                 desc.Contains("tailscale") || desc.Contains("zerotier") || desc.Contains("vethernet") ||
                                 desc.Contains("bluetooth") || desc.Contains("npcap") || desc.Contains("tap-windows");

                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    // The broadcast calculation needs a 4-byte IPv4 mask, so IPv6 addresses and
                    // addresses without a mask are skipped.
                    if (ip.Address.AddressFamily != AddressFamily.InterNetwork || ip.IPv4Mask == null) continue;
                    var localBytes = ip.Address.GetAddressBytes();
                    // Addresses in 169.254.x.x are link-local self-assigned addresses and are not
                    // used as targets.
                    if (localBytes[0] == 169 && localBytes[1] == 254) continue;

                    var maskBytes = ip.IPv4Mask.GetAddressBytes();
                    var broadcastBytes = new byte[4];
                    for (int i = 0; i < 4; i++)
                        broadcastBytes[i] = (byte)(localBytes[i] | (~maskBytes[i]));

                    var target = (ip.Address, new IPAddress(broadcastBytes));
                    allLanCandidates.Add(target);
                    // Virtual adapters still go into allLanCandidates so that they can serve as
                    // the fallback list.
                    if (!isVirtual)
                        preferred.Add(target);
                }
            }
        }
        catch { }

        var result = preferred.Count > 0 ? preferred : allLanCandidates;
        if (result.Count == 0)
            result.Add((IPAddress.Loopback, IPAddress.Broadcast));

        return result;
    }

    /// <summary>
    /// Returns the first IPv4 address on the first up, non-loopback adapter whose description lacks
    /// the four keywords. The MAC is formatted as colon-separated uppercase hex pairs. This filter
    /// is narrower than the broadcast one: it checks only Description, uses fewer keywords and does
    /// not skip tunnels.
    /// </summary>
    public static (string Ip, string Mac) GetPrimaryLanIdentity()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var desc = nic.Description.ToLowerInvariant();
                if (desc.Contains("virtual") || desc.Contains("vmware") || desc.Contains("vbox") || desc.Contains("wsl"))
                    continue;

                var props = nic.GetIPProperties();
                foreach (var ip in props.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var mac = string.Join(":",
                            nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                        return (ip.Address.ToString(), mac);
                    }
                }
            }
        }
        catch { }

        return ("127.0.0.1", "00:00:00:00:00:00");
    }
}
