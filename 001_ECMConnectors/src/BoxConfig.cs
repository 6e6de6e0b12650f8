using System.Collections.Generic;
using ECMConnectors.ECMConfig;
using ECMConnectors.Properties;
using IRIS;

namespace ECMConnectors
{
    /// <summary>
    /// Configuration Class for Box Server
    /// </summary>
    public class BoxConfig:Config
    {
        /// <summary>
        /// Initializing of new Instance
        /// </summary>
        /// <param name="configID">Specific ID of Configration</param>
        /// <param name="cryptoKey">encrypt key</param>
        public BoxConfig(string configID, string cryptoKey)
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
        public BoxConfig(string configID, string path, string server, string password, string username, string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType, string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType, proxyServer)
        { 
        }

        /// <summary>
        /// Reset all values of Box to Factory settings
        /// </summary>
        /// <param name="configID">Specific ID of Configration</param>
        public static void ResetFactorySettings(string configID)
        {
            // Only this profile's entry is dropped from each per-profile setting; entries of other
            // configIDs stay.
            Box.Default.server = Extender.Remove(configID, Box.Default.server);
            Box.Default.username = Extender.Remove(configID, Box.Default.username);
            Box.Default.path = Extender.Remove(configID, Box.Default.path);
            Box.Default.pathid = Extender.Remove(configID, Box.Default.pathid);
            Box.Default.contentType = Extender.Remove(configID, Box.Default.contentType);
            // rememberPsw, askforConfirmPath and proxyServer are shared across profiles and are
            // left unchanged by a reset.
            Box.Default.password = Extender.Remove(configID, Box.Default.password);

            // Persists the removals; without it they are lost when the application ends.
            Box.Default.Save();
        }

        /// <summary>
        /// Saves the Config
        /// </summary>
        public override void Save()
        {
            // The base Save runs before the Box settings are written.
            base.Save();
            // SetValue returns the full updated setting holding every profile, so the result has
            // to be assigned back.
            Box.Default.server = Extender.SetValue(_configID, Box.Default.server, _server);
            Box.Default.username = Extender.SetValue(_configID, Box.Default.username, _username);
            Box.Default.path = Extender.SetValue(_configID, Box.Default.path, _path);
            Box.Default.pathid = Extender.SetValue(_configID, Box.Default.pathid, _pathID);
            Box.Default.contentType = Extender.SetValue(_configID, Box.Default.contentType, ContentType);
            // These values are not keyed by configID, so the last profile saved sets them for all
            // profiles.
            Box.Default.rememberPsw = RememberPsw;
            Box.Default.askforConfirmPath = AskforConfirmPath;
            Box.Default.proxyServer = _proxyServer;
            // Only the encrypted password is stored; Load needs the same cryptoKey to recover it.
            Box.Default.password = Extender.SetValue(_configID, Box.Default.password, Common.Encryption.EncryptString(_password, _cryptoKey));

            // Writes all the changes above to the settings store at once.
            Box.Default.Save();
        }

        /// <summary>
        /// Check if the login info has password  and username filled
        /// </summary>
        /// <returns>true</returns>
        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Always true: no user name or password is required before login for this connector.
            return true;
        }

        /// <summary>
        /// Loads the Config 
        /// </summary>
        public override void Load()
        {
            _server = Box.Default.server.GetValue(_configID);
            _username = Box.Default.username.GetValue(_configID);
            _path = Box.Default.path.GetValue(_configID);
            _pathID = Box.Default.pathid.GetValue(_configID);
            RememberPsw = Box.Default.rememberPsw;
            AskforConfirmPath = Box.Default.askforConfirmPath;
            _contentType = Box.Default.contentType.GetValue(_configID);
            _proxyServer = Box.Default.proxyServer;
            // Decrypts with _cryptoKey, undoing the encryption in Save; a different key will not
            // give the saved password.
            _password = Common.Encryption.DecryptString(Box.Default.password.GetValue(_configID), _cryptoKey);
        }
    }
}
