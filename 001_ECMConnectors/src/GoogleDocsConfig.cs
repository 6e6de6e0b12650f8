/*
 * Keeps the settings for one Google Docs connection in the Properties.Googledocs settings group,
 * scoped by a configuration ID. Save and ResetFactorySettings call Extender with that ID and the
 * current stored string for each scoped field, assign the result, and then persist the group. Load
 * reverses this through Extender.GetValue with the same ID. The password goes through
 * EncryptString on save and DecryptString on load, both using the same crypto key.
 */
namespace ECMConnectors
{
    public class GoogleDocsConfig : ECMConfig.Config
    {
        public GoogleDocsConfig(string configID, string cryptoKey)
            : base(configID, cryptoKey)
        {
        }
        /// <summary>
        /// Forwards all arguments to the base constructor; the values are written to
        /// Properties.Googledocs only when Save is called.
        /// </summary>
        public GoogleDocsConfig(string configID, string path, string server, string password, string username,
            string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType,
            string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,proxyServer)
        {
        }

        /// <summary>
        /// Drops this ID's entries from server, username, path, pathid, contentType and password,
        /// then persists them. The rememberPsw, askforConfirmPath and proxyServer settings are
        /// shared rather than per ID and are not reset here.
        /// </summary>
        public static void ResetFactorySettings(string configID)
        {
            Properties.Googledocs.Default.server = Extender.Remove(configID, Properties.Googledocs.Default.server);
            Properties.Googledocs.Default.username = Extender.Remove(configID, Properties.Googledocs.Default.username);
            Properties.Googledocs.Default.path = Extender.Remove(configID, Properties.Googledocs.Default.path);
            Properties.Googledocs.Default.pathid = Extender.Remove(configID, Properties.Googledocs.Default.pathid);
            Properties.Googledocs.Default.contentType = Extender.Remove(configID, Properties.Googledocs.Default.contentType);
            Properties.Googledocs.Default.password = Extender.Remove(configID, Properties.Googledocs.Default.password);
            Properties.Googledocs.Default.Save();
        }

        public override void Save()
        {
            // Base persistence runs before the Google Docs fields are written.
            base.Save();

            Properties.Googledocs.Default.server = Extender.SetValue(_configID, Properties.Googledocs.Default.server,
                _server);
            Properties.Googledocs.Default.username = Extender.SetValue(_configID, Properties.Googledocs.Default.username,
                _username);
            Properties.Googledocs.Default.path = Extender.SetValue(_configID, Properties.Googledocs.Default.path, _path);
            Properties.Googledocs.Default.pathid = Extender.SetValue(_configID, Properties.Googledocs.Default.pathid,
                _pathID);
            // rememberPsw, askforConfirmPath and proxyServer are single settings shared by all
            // IDs, so saving one configuration overwrites them for the others.
            Properties.Googledocs.Default.rememberPsw = RememberPsw;
            Properties.Googledocs.Default.askforConfirmPath = AskforConfirmPath;
            Properties.Googledocs.Default.contentType = Extender.SetValue(_configID, Properties.Googledocs.Default.contentType,
                ContentType);
            Properties.Googledocs.Default.proxyServer = _proxyServer;
            // The password is encrypted with _cryptoKey before storage, so the settings never hold
            // it in plain form.
            Properties.Googledocs.Default.password = Extender.SetValue(_configID, Properties.Googledocs.Default.password,
                IRIS.Common.Encryption.EncryptString(_password, _cryptoKey));
            // Until this call, the assignments above exist only in memory.
            Properties.Googledocs.Default.Save();
        }

        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Always returns true, so empty credentials never block the caller.
            return true;
        }

        public override void Load()
        {
            _server = Extender.GetValue(Properties.Googledocs.Default.server, _configID);
            _proxyServer = Properties.Googledocs.Default.proxyServer;
            _username = Extender.GetValue(Properties.Googledocs.Default.username, _configID);
            _path = Extender.GetValue(Properties.Googledocs.Default.path, _configID);
            _pathID = Extender.GetValue(Properties.Googledocs.Default.pathid, _configID);
            RememberPsw = Properties.Googledocs.Default.rememberPsw;
            AskforConfirmPath = Properties.Googledocs.Default.askforConfirmPath;
            _contentType = Extender.GetValue(Properties.Googledocs.Default.contentType, _configID);
            // The password is decrypted with the current _cryptoKey; it must be the same key that
            // Save used to encrypt it.
            _password =
                IRIS.Common.Encryption.DecryptString(Extender.GetValue(Properties.Googledocs.Default.password, _configID), _cryptoKey);
        }
    }
}
