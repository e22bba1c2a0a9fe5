using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LorreVik.Services
{
    /// <summary>
    /// Generates a unique, deterministic Hardware ID (HWID) for LorreVik based on physical machine identifiers.
    /// </summary>
    public class IdGeneratorService
    {
        /// <summary>
        /// Filled on the first call and reused for the rest of the process lifetime.
        /// </summary>
        private static string _cachedHwid = null;

        /// <summary>
        /// Runs WMI queries to build a stable SHA256 hash mapped to a compact hex identifier.
        /// </summary>
        public static string GetHardwareId()
        {
            if (!string.IsNullOrEmpty(_cachedHwid))
            {
                return _cachedHwid;
            }

            try
            {
                // Fetch unique motherboard and processor serials via WMI
                string processorId = GetWmiProperty("Win32_Processor", "ProcessorId");
                // Each query yields "" on failure, so the hash is still computed. Renaming the
                // machine changes the resulting ID.
                string motherboardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
                string biosSerial = GetWmiProperty("Win32_BIOS", "SerialNumber");
                
                // Combine machine properties along with MachineName as a fallback secondary anchor
                string combined = $"{processorId}-{motherboardSerial}-{biosSerial}-{Environment.MachineName}";

                // Generate a stable SHA256 hash
                using (SHA256 sha256 = SHA256.Create())
                {
                    // SHA-256 gives 32 bytes, which become 64 uppercase hex characters; keeping
                    // the first 32 characters keeps the first 16 bytes.
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    // Convert to standard Hex string format
                    string hexHash = BitConverter.ToString(hashBytes).Replace("-", "");
                    
                    // Take the first 32 characters
                    _cachedHwid = hexHash.Substring(0, 32);
                    return _cachedHwid;
                }
            }
            catch
            {
                // Emergency fallback if WMI fails
                _cachedHwid = Guid.NewGuid().ToString("N").Substring(0, 32);
                // The random ID is cached only in memory, so it differs on every start while WMI
                // keeps failing.
                return _cachedHwid;
            }
        }

        /// <summary>
        /// Resolves the local private IPv4 address active on the LAN.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            try
            {
                // Open a dummy UDP socket to determine preferred outbound local adapter address
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    // Connecting a UDP socket sends no packet; it only selects a route, which
                    // fills LocalEndPoint with the outbound adapter's address. With no route, the
                    // loopback address is returned instead.
                    socket.Connect("8.8.8.8", 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    return endPoint.Address.ToString();
                }
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        private static string GetWmiProperty(string wmiClass, string wmiProperty)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT {wmiProperty} FROM {wmiClass}"))
                {
                    // Only the first instance is used, so on a multi-processor machine only one
                    // ProcessorId enters the hash.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        object val = mo[wmiProperty];
                        return val != null ? val.ToString() : "";
                    }
                }
            }
            catch
            {
            }
            return "";
        }
    }
}
