using System.Collections.Generic;
using ECMConnectors.ECMConfig;
using ECMConnectors.Properties;
using IRIS;

namespace ECMConnectors
{
    /// <summary>
    /// Configuration Class for FTP Server
    /// </summary>
    public class FTPConfig : Config
    {
        /// <summary>
        /// Initializing of new Instance
        /// </summary>
        /// <param name="configID">Specific ID of Configration </param>
        /// <param name="cryptoKey">encrypt key</param>
        public FTPConfig(string configID, string cryptoKey)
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
        public FTPConfig(string configID, string path, string server, string password, string username, string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType, string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType, proxyServer)
        { 
        }
        /// <summary>
        /// Reset all values of FTP to Factory settings
        /// </summary>
        /// <param name="configID">Specific ID of Configration</param>
        public static void ResetFactorySettings(string configID)
        {
            // Each setting holds entries for many profiles, so only this configID's entry is
            // removed and the result written back; other profiles keep their values.
            FTP.Default.server = Extender.Remove(configID, FTP.Default.server);
            FTP.Default.username = Extender.Remove(configID, FTP.Default.username);
            FTP.Default.path = Extender.Remove(configID, FTP.Default.path);
            FTP.Default.pathid = Extender.Remove(configID, FTP.Default.pathid);
            FTP.Default.contentType = Extender.Remove(configID, FTP.Default.contentType);
            // rememberPsw, askforConfirmPath and proxyServer are not per profile, so a reset
            // leaves them as they are for every profile.
            FTP.Default.password = Extender.Remove(configID, FTP.Default.password);

            // Without this Save the removals stay in memory only and come back on the next start.
            FTP.Default.Save();
        }
        /// <summary>
        /// Saves the Config
        /// </summary>
        public override void Save()
        {
            // The base Save runs first, before the FTP settings are changed and saved here.
            base.Save();
            // SetValue returns the whole updated setting for all profiles, so each result must be
            // assigned back to the property.
            FTP.Default.server = Extender.SetValue(_configID, FTP.Default.server, _server);
            FTP.Default.username = Extender.SetValue(_configID, FTP.Default.username, _username);
            FTP.Default.path = Extender.SetValue(_configID, FTP.Default.path, _path);
            FTP.Default.pathid = Extender.SetValue(_configID, FTP.Default.pathid, _pathID);
            // These three are plain shared values: saving one profile overwrites them for all
            // profiles.
            FTP.Default.rememberPsw = RememberPsw;
            FTP.Default.askforConfirmPath = AskforConfirmPath;
            FTP.Default.contentType = Extender.SetValue(_configID, FTP.Default.contentType, ContentType);
            FTP.Default.proxyServer = _proxyServer;
            // The password is stored only in encrypted form, using the key given at construction;
            // Load must be given the same key to read it back.
            FTP.Default.password = Extender.SetValue(_configID, FTP.Default.password, Common.Encryption.EncryptString(_password, _cryptoKey));

            // Commits every change above in one write; without it nothing is persisted.
            FTP.Default.Save();
        }

        /// <summary>
        /// Check if the login info has password  and username filled
        /// </summary>
        /// <returns>true if full setting is ok</returns>
        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Throws if either field is null, so Load or a constructor must have set both first.
            return _password.Length > 0 && _username.Length > 0;
        }


        /// <summary>
        /// Loads the Config 
        /// </summary>
        public override void Load()
        {
            _server = FTP.Default.server.GetValue(_configID);
            _proxyServer = FTP.Default.proxyServer;
            _username = FTP.Default.username.GetValue(_configID);
            _path = FTP.Default.path.GetValue(_configID);
            _pathID = FTP.Default.pathid.GetValue(_configID);

            RememberPsw = FTP.Default.rememberPsw;
            AskforConfirmPath = FTP.Default.askforConfirmPath;
            _contentType = FTP.Default.contentType.GetValue(_configID);
            // Reverses the encryption done in Save; a different cryptoKey will not give back the
            // saved password.
            _password = Common.Encryption.DecryptString(FTP.Default.password.GetValue(_configID), _cryptoKey);
        }
    }
}
