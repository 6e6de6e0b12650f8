using ECMConnectors.ECMConfig;
using ECMConnectors.Properties;
using IRIS;

namespace ECMConnectors
{
    /// <summary>
    /// Config Class for sky Server
    /// </summary>
    public class SkyDriveConfig : Config
    {
        /// <summary>
        /// Initializing of new Instance
        /// </summary>
        /// <param name="configID">Specific ID of Configration</param>
        /// <param name="cryptoKey">encrypt key</param>
        public SkyDriveConfig(string configID, string cryptoKey)
            : base(configID, cryptoKey)
        {
        }

        /// <summary>
        /// Initializing of new instance
        /// </summary>
        /// <param name="path"> Store Path for client</param>
        /// <param name="server"> server url</param>
        /// <param name="password">server password</param>
        /// <param name="username"> server username</param>
        /// <param name="pathid">stored Path for server</param>
        /// <param name="rememberPsw">if true remeber the password</param>
        /// <param name="configID">Specific ID of Configration</param>
        /// <param name="cryptoKey">encrypt key</param>
        /// <param name="askforConfirmPath">if true when clicked label wont open</param>
        /// <param name="contentType">content type encoding example: UTF-8</param>
        /// <param name="proxyServer"> proxy configuration url</param>
        public SkyDriveConfig(string configID, string path, string server, string password, string username, string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType, string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType, proxyServer)
        { 
        }

        /// <summary>
        /// Reset all values of OneDrive to Factory settings
        /// </summary>
        /// <param name="configID">Specific ID of Configration</param>
        public static void ResetFactorySettings(string configID)
        {
            // Each per-profile setting keeps entries for many configIDs; only this one is removed
            // and the setting written back.
            SkyDrive.Default.server = Extender.Remove(configID, SkyDrive.Default.server);
            SkyDrive.Default.username = Extender.Remove(configID, SkyDrive.Default.username);
            SkyDrive.Default.path = Extender.Remove(configID, SkyDrive.Default.path);
            SkyDrive.Default.pathid = Extender.Remove(configID, SkyDrive.Default.pathid);
            SkyDrive.Default.contentType = Extender.Remove(configID, SkyDrive.Default.contentType);
            // rememberPsw, askforConfirmPath and proxyServer hold one value for all profiles, so a
            // reset does not touch them.
            SkyDrive.Default.password = Extender.Remove(configID, SkyDrive.Default.password);

            // Without this Save the removals stay in memory and reappear after a restart.
            SkyDrive.Default.Save();
        }

        /// <summary>
        /// Saves the Config
        /// </summary>
        public override void Save()
        {
            // The base Save runs first, then the SkyDrive settings follow.
            base.Save();
            // SetValue returns the whole updated setting for all profiles, so each result is
            // assigned back to the property.
            SkyDrive.Default.server = Extender.SetValue(_configID, SkyDrive.Default.server, _server);
            SkyDrive.Default.username = Extender.SetValue(_configID, SkyDrive.Default.username, _username);
            SkyDrive.Default.path = Extender.SetValue(_configID, SkyDrive.Default.path, _path);
            SkyDrive.Default.pathid = Extender.SetValue(_configID, SkyDrive.Default.pathid, _pathID);
            // These three are shared values: saving any profile overwrites them for every profile.
            SkyDrive.Default.rememberPsw = RememberPsw;
            SkyDrive.Default.askforConfirmPath = AskforConfirmPath;
            SkyDrive.Default.contentType = Extender.SetValue(_configID, SkyDrive.Default.contentType, ContentType);
            SkyDrive.Default.proxyServer = _proxyServer;
            // The password is stored only after encryption with this instance's key; Load must use
            // the same key.
            SkyDrive.Default.password = Extender.SetValue(_configID, SkyDrive.Default.password, Common.Encryption.EncryptString(_password, _cryptoKey));

            // Commits every assignment above in one write.
            SkyDrive.Default.Save();
        }

        /// <summary>
        /// Check if the login info has password  and username filled
        /// </summary>
        /// <returns>true</returns>
        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Always true: login needs no stored user name or password for this connector.
            return true;
        }

        /// <summary>
        /// Loads the Config 
        /// </summary>
        public override void Load()
        {
            _server = SkyDrive.Default.server.GetValue(_configID);
            _proxyServer = SkyDrive.Default.proxyServer;
            _username = SkyDrive.Default.username.GetValue(_configID);
            _path = SkyDrive.Default.path.GetValue(_configID);
            _pathID = SkyDrive.Default.pathid.GetValue(_configID);

            RememberPsw = SkyDrive.Default.rememberPsw;
            AskforConfirmPath = SkyDrive.Default.askforConfirmPath;
            _contentType = SkyDrive.Default.contentType.GetValue(_configID);
            // Decrypts what Save encrypted; a different cryptoKey will not give back the saved
            // password.
            _password = Common.Encryption.DecryptString(SkyDrive.Default.password.GetValue(_configID), _cryptoKey);
        }
    }
}
