/*
 * Stores SharePoint connection settings for one configuration ID in the
 * Properties.Sharepoint.Default settings store, building on the shared ECMConfig.Config base. Save
 * first lets the base class save its data. It then writes the server, username, path, path ID,
 * content type and encrypted password through the Extender helpers with the configuration ID, and
 * writes the proxy server and two flags directly. Load reads the same values back into the fields
 * and decrypts the password with the crypto key given at construction. ResetFactorySettings
 * removes one ID's entries.
 */
using System.Collections.Generic;

namespace ECMConnectors
{
    public class SharepointConfig : ECMConfig.Config
    {
        public SharepointConfig(string configID, string cryptoKey)
            : base(configID, cryptoKey) { }

        public SharepointConfig(string configID, string path, string server, string password, string username, string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType, string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType, proxyServer) {}

        /// <summary>
        /// Removes the six entries written through Extender for configID, then saves the store. The
        /// proxy server, rememberPsw and askforConfirmPath are not touched.
        /// </summary>
        public static void ResetFactorySettings(string configID)
        {
            Properties.Sharepoint.Default.server = Extender.Remove(configID, Properties.Sharepoint.Default.server);
            Properties.Sharepoint.Default.username = Extender.Remove(configID, Properties.Sharepoint.Default.username);
            Properties.Sharepoint.Default.path = Extender.Remove(configID, Properties.Sharepoint.Default.path);
            Properties.Sharepoint.Default.pathid = Extender.Remove(configID, Properties.Sharepoint.Default.pathid);
            Properties.Sharepoint.Default.contentType = Extender.Remove(configID, Properties.Sharepoint.Default.contentType);
            Properties.Sharepoint.Default.password = Extender.Remove(configID, Properties.Sharepoint.Default.password);
            Properties.Sharepoint.Default.Save();
        }
        public override void Save()
        {
            // The base data is saved before the SharePoint-specific values are assigned.
            base.Save();
            Properties.Sharepoint.Default.server = Extender.SetValue(_configID, Properties.Sharepoint.Default.server, _server);
            Properties.Sharepoint.Default.username = Extender.SetValue(_configID, Properties.Sharepoint.Default.username, _username);
            Properties.Sharepoint.Default.path = Extender.SetValue(_configID, Properties.Sharepoint.Default.path, _path);
            Properties.Sharepoint.Default.pathid = Extender.SetValue(_configID, Properties.Sharepoint.Default.pathid, _pathID);
            // These two flags and the proxy server are assigned without the configuration ID, so
            // saving one configuration overwrites them for every other ID.
            Properties.Sharepoint.Default.rememberPsw = RememberPsw;
            Properties.Sharepoint.Default.askforConfirmPath = AskforConfirmPath;
            Properties.Sharepoint.Default.contentType = Extender.SetValue(_configID, Properties.Sharepoint.Default.contentType, ContentType);
            Properties.Sharepoint.Default.proxyServer = _proxyServer;

            // The password is encrypted with _cryptoKey before it is stored, so Load can only
            // recover it with the same key.
            Properties.Sharepoint.Default.password = Extender.SetValue(_configID, Properties.Sharepoint.Default.password, IRIS.Common.Encryption.EncryptString(_password, _cryptoKey));

            // None of the assignments above reaches persistent storage until this call runs.
            Properties.Sharepoint.Default.Save();
        }

        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Only the server is required: an empty server string returns false, while a blank
            // username or password still counts as filled.
            return 0 < _server.Length;
        }

        public override void Load()
        {
            _server = Properties.Sharepoint.Default.server.GetValue(_configID);
            _proxyServer = Properties.Sharepoint.Default.proxyServer;
            _username = Properties.Sharepoint.Default.username.GetValue(_configID);
            _path = Properties.Sharepoint.Default.path.GetValue(_configID);
            _pathID = Properties.Sharepoint.Default.pathid.GetValue(_configID);
            RememberPsw = Properties.Sharepoint.Default.rememberPsw;
            AskforConfirmPath = Properties.Sharepoint.Default.askforConfirmPath;
            _contentType = Properties.Sharepoint.Default.contentType.GetValue(_configID);
            // The stored value is decrypted with this instance's key, which is the reverse of the
            // encryption done in Save.
            _password = IRIS.Common.Encryption.DecryptString(Properties.Sharepoint.Default.password.GetValue(_configID), _cryptoKey);
        }
    }
}
