using System;
using Microsoft.Win32;

namespace ECMConnectors
{
    /// <summary>
    /// The settings of the Therefore client installed on this computer.
    /// </summary>
    public static class Therefore
    {
        /// <summary>
        /// Reads the server and tenant the Therefore client uses; "" for what it does not hold.
        /// </summary>
        public static void readThereforeSettings(out String server, out String tenant)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Therefore\Client"))
            {
                server = key?.GetValue("Server", "") as String ?? "";
                tenant = key?.GetValue("Tenant", "") as String ?? "";
            }
        }
    }
}
