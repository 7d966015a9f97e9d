/*
 * Lists the IPv4 addresses assigned to this machine's active, non-loopback adapters and formats
 * them into a three-line status text together with the bind address and loopback. Describe calls
 * AssignedIPv4, which walks every adapter and filters each unicast address through IsLocalIPv4.
 * The result is deduplicated and sorted ordinally, so the text stays stable between runs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Chronicles
{
    /// <summary>Assigned host addresses an operator should tell players to use.</summary>
    public static class ServerAddresses
    {
        public static bool IsLocalIPv4(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork ||
                IPAddress.IsLoopback(address) || Equals(address, IPAddress.Any)) return false;
            byte[] b = address.GetAddressBytes();
            return b[0] != 169 || b[1] != 254;
        }

        public static string[] AssignedIPv4()
        {
            var addresses = new System.Collections.Generic.List<string>();
            try
            {
                // A NetworkInformationException or PlatformNotSupportedException ends the scan,
                // but the addresses already collected are still returned.
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                        if (IsLocalIPv4(unicast.Address)) addresses.Add(unicast.Address.ToString());
                }
            }
            catch (NetworkInformationException) { }
            catch (PlatformNotSupportedException) { }
            return addresses.Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        public static string Describe(ushort port, string bind)
        {
            string[] networkAddresses = AssignedIPv4();
            return "Escucha UDP: " + bind + ":" + port +
                   "\nEste equipo: 127.0.0.1:" + port +
                   "\nIP de red asignada: " +
                   (networkAddresses.Length == 0
                        ? "ninguna interfaz IPv4 activa"
                        : string.Join(", ", networkAddresses.Select(ip => ip + ":" + port).ToArray()));
        }
    }
}
