/*
 * Holds Therefore connection settings for one configuration ID and moves them to and from
 * Properties.Therefore.Default. It uses the same ECMConfig.Config pattern as the SharePoint
 * configuration. Save persists the base data before its own values, Load fills the fields back
 * from the store, and ResetFactorySettings drops one ID's entries. Unlike the SharePoint version,
 * this configuration never reports its login info as incomplete.
 */
using System.Collections.Generic;

namespace ECMConnectors
{
    public class ThereforeConfig : ECMConfig.Config
    {
        public ThereforeConfig(string configID, string cryptoKey)
            : base(configID, cryptoKey) { }

        public ThereforeConfig(string configID, string path, string server, string password, string username, string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType, string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType, proxyServer) { }

        /// <summary>
        /// Clears server, username, path, path ID, content type and password for configID, then
        /// persists the change. The proxy server and both flags stay as they were.
        /// </summary>
        public static void ResetFactorySettings(string configID)
        {
            Properties.Therefore.Default.server = Extender.Remove(configID, Properties.Therefore.Default.server);
            Properties.Therefore.Default.username = Extender.Remove(configID, Properties.Therefore.Default.username);
            Properties.Therefore.Default.path = Extender.Remove(configID, Properties.Therefore.Default.path);
            Properties.Therefore.Default.pathid = Extender.Remove(configID, Properties.Therefore.Default.pathid);
            Properties.Therefore.Default.contentType = Extender.Remove(configID, Properties.Therefore.Default.contentType);
            Properties.Therefore.Default.password = Extender.Remove(configID, Properties.Therefore.Default.password);
            Properties.Therefore.Default.Save();
        }
        public override void Save()
        {
            // Base data is saved first, and the Therefore-specific settings follow.
            base.Save();
            Properties.Therefore.Default.server = Extender.SetValue(_configID, Properties.Therefore.Default.server, _server);
            Properties.Therefore.Default.username = Extender.SetValue(_configID, Properties.Therefore.Default.username, _username);
            Properties.Therefore.Default.path = Extender.SetValue(_configID, Properties.Therefore.Default.path, _path);
            Properties.Therefore.Default.pathid = Extender.SetValue(_configID, Properties.Therefore.Default.pathid, _pathID);
            // The flags and proxyServer hold one value for all configuration IDs, so the last Save
            // of any ID decides them.
            Properties.Therefore.Default.rememberPsw = RememberPsw;
            Properties.Therefore.Default.askforConfirmPath = AskforConfirmPath;
            Properties.Therefore.Default.contentType = Extender.SetValue(_configID, Properties.Therefore.Default.contentType, ContentType);
            Properties.Therefore.Default.proxyServer = _proxyServer;

            // The password is encrypted with this instance's _cryptoKey before it is stored in the
            // per-ID entry.
            Properties.Therefore.Default.password = Extender.SetValue(_configID, Properties.Therefore.Default.password, IRIS.Common.Encryption.EncryptString(_password, _cryptoKey));

            Properties.Therefore.Default.Save();
        }

        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Login info always counts as complete, even when the server, username and password
            // are empty.
            return true;
        }

        public override void Load()
        {
            _server = Properties.Therefore.Default.server.GetValue(_configID);
            // The proxy server is read without the configuration ID, so it matches whatever any
            // configuration saved last.
            _proxyServer = Properties.Therefore.Default.proxyServer;
            _username = Properties.Therefore.Default.username.GetValue(_configID);
            _path = Properties.Therefore.Default.path.GetValue(_configID);
            _pathID = Properties.Therefore.Default.pathid.GetValue(_configID);
            RememberPsw = Properties.Therefore.Default.rememberPsw;
            AskforConfirmPath = Properties.Therefore.Default.askforConfirmPath;
            _contentType = Properties.Therefore.Default.contentType.GetValue(_configID);
            // Decryption uses the key passed at construction, which must equal the key that was
            // used when the password was saved.
            _password = IRIS.Common.Encryption.DecryptString(Properties.Therefore.Default.password.GetValue(_configID), _cryptoKey);
        }
    }
}
