using System.Collections.Generic;
using ECMConnectors.ECMConfig;
using ECMConnectors.Properties;
using IRIS;

namespace ECMConnectors
{
    /// <summary>
    /// Config Class for IRIS Next Server
    /// </summary>
    public class IRISNextConfig : Config
    {
        /// <summary>
        /// Initializing of new Instance
        /// </summary>
        /// <param name="configID">Specific ID of Configration</param>
        /// <param name="cryptoKey">encrypt key</param>
        public IRISNextConfig(string configID, string cryptoKey)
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
        public IRISNextConfig(string configID, string path, string server,  string password, string username, string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType, string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType, proxyServer)
        { 
        }


        /// <summary>
        /// Reset all values of IRIS Next to Factory settings
        /// </summary>
        /// <param name="configID">Specific ID of Configration</param>
        public static void ResetFactorySettings(string configID)
        {
            // Only this configID's entry is removed from each per-profile setting; the other
            // profiles keep theirs.
            IRISNext.Default.server = Extender.Remove(configID, IRISNext.Default.server);
            IRISNext.Default.username = Extender.Remove(configID, IRISNext.Default.username);
            IRISNext.Default.path = Extender.Remove(configID, IRISNext.Default.path);
            IRISNext.Default.pathid = Extender.Remove(configID, IRISNext.Default.pathid);
            IRISNext.Default.contentType = Extender.Remove(configID, IRISNext.Default.contentType);
            // rememberPsw, askforConfirmPath and proxyServer are shared by all profiles and
            // survive a reset unchanged.
            IRISNext.Default.password = Extender.Remove(configID, IRISNext.Default.password);

            // Persists the removals; without this call they are lost when the application ends.
            IRISNext.Default.Save();
        }

        /// <summary>
        /// Saves the Config
        /// </summary>
        public override void Save()
        {
            // The base Save runs before the IRISNext settings are written.
            base.Save();
            // SetValue returns the full setting with every profile's entry, so the result must
            // replace the property value.
            IRISNext.Default.server = Extender.SetValue(_configID, IRISNext.Default.server, _server);
            IRISNext.Default.username = Extender.SetValue(_configID, IRISNext.Default.username, _username);
            IRISNext.Default.path = Extender.SetValue(_configID, IRISNext.Default.path, _path);
            IRISNext.Default.pathid = Extender.SetValue(_configID, IRISNext.Default.pathid, _pathID);
            // These are not keyed by configID, so the profile saved last decides them for all
            // profiles.
            IRISNext.Default.rememberPsw = RememberPsw;
            IRISNext.Default.askforConfirmPath = AskforConfirmPath;
            IRISNext.Default.contentType = Extender.SetValue(_configID, IRISNext.Default.contentType, ContentType);
            IRISNext.Default.proxyServer = _proxyServer;
            // Only the encrypted form of the password is stored; Load needs the same cryptoKey to
            // restore it.
            IRISNext.Default.password = Extender.SetValue(_configID, IRISNext.Default.password, Common.Encryption.EncryptString(_password, _cryptoKey));

            // Writes all changes above to the settings store at once.
            IRISNext.Default.Save();
        }

        /// <summary>
        /// Check if the login info has password  and username filled
        /// </summary>
        /// <returns>true if full setting is ok</returns>
        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Both password and user name must be non-empty; a null field throws, so they must be
            // set by Load or a constructor first.
            return _password.Length > 0 && _username.Length > 0;
        }


        /// <summary>
        /// Loads the Config 
        /// </summary>
        public override void Load()
        {
            _server = IRISNext.Default.server.GetValue(_configID);
            _proxyServer = IRISNext.Default.proxyServer;
            _username = IRISNext.Default.username.GetValue(_configID);
            _path = IRISNext.Default.path.GetValue(_configID);
            _pathID = IRISNext.Default.pathid.GetValue(_configID);

            RememberPsw = IRISNext.Default.rememberPsw;
            AskforConfirmPath = IRISNext.Default.askforConfirmPath;
            _contentType = IRISNext.Default.contentType.GetValue(_configID);
            // Undoes the encryption from Save; only the same cryptoKey gives back the saved
            // password.
            _password = Common.Encryption.DecryptString(IRISNext.Default.password.GetValue(_configID), _cryptoKey);
        }
    }
}
