/*
 * Keeps the settings for one Dropbox connection in the Properties.Dropbox settings group, scoped
 * by a configuration ID. Save and ResetFactorySettings pass each ID-scoped field through Extender
 * together with the currently stored string, store the result, and then persist the group. Load
 * reads the fields back through Extender.GetValue with the same ID. The password is encrypted with
 * the crypto key before storage and decrypted on load, so both calls must use the same key.
 */
namespace ECMConnectors
{
    public class DropboxConfig : ECMConfig.Config
    {
        public DropboxConfig(string configID, string cryptoKey)
            : base(configID, cryptoKey)
        {
        }
        /// <summary>
        /// Hands every value straight to the base class; this class writes nothing to
        /// Properties.Dropbox until Save runs.
        /// </summary>
        public DropboxConfig(string configID, string path, string server, string password, string username,
            string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType,
            string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,proxyServer)
        {
        }

        /// <summary>
        /// Clears this ID's entries from six ID-scoped fields and persists them. rememberPsw,
        /// askforConfirmPath and proxyServer are not scoped by ID, so they keep their stored
        /// values.
        /// </summary>
        public static void ResetFactorySettings(string configID)
        {
            Properties.Dropbox.Default.server = Extender.Remove(configID, Properties.Dropbox.Default.server);
            Properties.Dropbox.Default.username = Extender.Remove(configID, Properties.Dropbox.Default.username);
            Properties.Dropbox.Default.path = Extender.Remove(configID, Properties.Dropbox.Default.path);
            Properties.Dropbox.Default.pathid = Extender.Remove(configID, Properties.Dropbox.Default.pathid);
            Properties.Dropbox.Default.contentType = Extender.Remove(configID, Properties.Dropbox.Default.contentType);
            Properties.Dropbox.Default.password = Extender.Remove(configID, Properties.Dropbox.Default.password);
            Properties.Dropbox.Default.Save();
        }

        public override void Save()
        {
            // The base class's Save runs first, and the Dropbox-specific settings are written
            // after it.
            base.Save();

            Properties.Dropbox.Default.server = Extender.SetValue(_configID, Properties.Dropbox.Default.server,
                _server);
            Properties.Dropbox.Default.username = Extender.SetValue(_configID, Properties.Dropbox.Default.username,
                _username);
            Properties.Dropbox.Default.path = Extender.SetValue(_configID, Properties.Dropbox.Default.path, _path);
            Properties.Dropbox.Default.pathid = Extender.SetValue(_configID, Properties.Dropbox.Default.pathid,
                _pathID);
            // rememberPsw, askforConfirmPath and proxyServer are single values shared by every ID,
            // so saving any configuration overwrites them for all.
            Properties.Dropbox.Default.rememberPsw = RememberPsw;
            Properties.Dropbox.Default.askforConfirmPath = AskforConfirmPath;
            Properties.Dropbox.Default.contentType = Extender.SetValue(_configID, Properties.Dropbox.Default.contentType,
                ContentType);
            Properties.Dropbox.Default.proxyServer = _proxyServer;
            // The password is stored only in encrypted form, using _cryptoKey.
            Properties.Dropbox.Default.password = Extender.SetValue(_configID, Properties.Dropbox.Default.password,
                IRIS.Common.Encryption.EncryptString(_password, _cryptoKey));
            // The assignments above change only the in-memory settings; this call persists them.
            Properties.Dropbox.Default.Save();
        }

        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Always returns true, so callers treat the login data as complete even when the
            // username, password or server is empty.
            return true;
        }

        public override void Load()
        {
            _server = Extender.GetValue(Properties.Dropbox.Default.server, _configID);
            _proxyServer = Properties.Dropbox.Default.proxyServer;
            _username = Extender.GetValue(Properties.Dropbox.Default.username, _configID);
            _path = Extender.GetValue(Properties.Dropbox.Default.path, _configID);
            _pathID = Extender.GetValue(Properties.Dropbox.Default.pathid, _configID);
            RememberPsw = Properties.Dropbox.Default.rememberPsw;
            AskforConfirmPath = Properties.Dropbox.Default.askforConfirmPath;
            _contentType = Extender.GetValue(Properties.Dropbox.Default.contentType, _configID);
            // The stored password is decrypted with the current _cryptoKey, which must match the
            // key used when Save encrypted it.
            _password =
                IRIS.Common.Encryption.DecryptString(Extender.GetValue(Properties.Dropbox.Default.password, _configID), _cryptoKey);
        }
    }
}
