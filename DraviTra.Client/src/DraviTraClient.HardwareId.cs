/*
 * Builds a machine fingerprint from three parts joined with '|': the machine id, the machine name
 * and the sorted physical network addresses. The text is hashed with SHA-256 over UTF-8 and turned
 * into hex by BytesToHex.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DraviTra.Client
{
    public partial class DraviTraClient
    {
        /// <summary>
        /// A SHA-256 over this machine's identifiers (machine id, machine name, physical network
        /// addresses), as 64 upper-case hex characters.
        /// </summary>
        private static string ComputeHardwareIdCore()
        {
            var sb = new StringBuilder();
            if (IsWindows())
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    // When the key or value is missing, Append of a null string adds nothing, so
                    // the id then rests on the name and the addresses alone.
                    sb.Append(key?.GetValue("MachineGuid") as string);
                }
                catch
                {
                    // ignore
                }
            }
            else
            {
                AppendFileIfExists(sb, "/etc/machine-id");
                AppendFileIfExists(sb, "/var/lib/dbus/machine-id");
            }

            sb.Append('|').Append(Environment.MachineName);
            try
            {
                // Loopback and empty addresses are dropped. Ordinal sorting keeps the id the same
                // whatever order the adapters are listed in.
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(a => !string.IsNullOrEmpty(a))
                    .OrderBy(a => a, StringComparer.Ordinal);
                sb.Append('|').Append(string.Join(",", macs));
            }
            catch
            {
                // ignore
            }

            // A change in any part, such as a new network adapter or a renamed machine, gives a
            // completely different hash.
            return BytesToHex(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
        }
    }
}
