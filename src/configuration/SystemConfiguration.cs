/*
 * Gathers what the adapter reports about itself, once, at construction. The application version
 * comes from the assembly, and the OS image version from the first line of /var/rdos/version, or
 * "*" if that is missing. The IP address and the adapter ID come from the up, non-loopback
 * interfaces, in the order the system lists them.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using talratec.rdaa.utils;

namespace talratec.rdaa.configuration
{
    /// <summary>
    /// What the adapter knows of itself: versions, address and the head UID.
    /// </summary>
    public class SystemConfiguration
    {
        public string ApplicationVersion { get; set; }
        public string OsImageVersion { get; set; }
        public string IPAddress { get; set; }
        /// <summary>
        /// The head UID: a hash of the first up non-loopback interface's MAC.
        /// </summary>
        public string AdapterID { get; set; }
        public string LeasesPath { get; set; }

        public SystemConfiguration()
        {
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            OsImageVersion = "*";
            if (File.Exists("/var/rdos/version"))
            {
                // An empty file gives null from FirstOrDefault, which also falls back to "*".
                OsImageVersion = File.ReadLines("/var/rdos/version").FirstOrDefault()?.Trim() ?? "*";
            }

            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();

            IPAddress = interfaces.SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "127.0.0.1";

            // Lower-cased so the hash input is fixed whatever case PhysicalAddress prints in; with
            // no interface the hash input is empty.
            string mac = interfaces.FirstOrDefault()?.GetPhysicalAddress().ToString().ToLowerInvariant() ?? string.Empty;
            AdapterID = new StringToHash().shake128(mac);

            LeasesPath = "/var/lib/misc";
        }
    }
}
