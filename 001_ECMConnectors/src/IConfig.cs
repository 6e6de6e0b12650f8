/*
 * Sets out a destination's connection settings, which callers edit through properties, keep with
 * Save, restore with Load and test with MinimumRequiredLoginInfoFilled for enough login data.
 */
using System;

namespace ECMConnectors
{
    public interface IConfig
    {
        bool RememberPsw { get; set; }
        bool AskforConfirmPath { get; set; }
        String Path { get; set; }
        String Server { get; set; } 
        String Password { get; set; }
        String Username { get; set; }
        String PathID { get; set; }
        String ContentType { get; set; }
        String ProxyServer { get; set; }

        void Save();
        void Load();
        bool MinimumRequiredLoginInfoFilled();
    }
}
