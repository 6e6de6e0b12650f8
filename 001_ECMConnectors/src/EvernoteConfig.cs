/*
 * Keeps the settings for one Evernote connection in the Properties.Evernote settings group, scoped
 * by a configuration ID. Save and ResetFactorySettings pass each ID-scoped field through Extender
 * with the currently stored string, write the result back, and then persist the group. Load reads
 * the same fields through Extender.GetValue using that ID. The password is encrypted with the
 * crypto key before storage and decrypted on load, so both calls need the same key.
 */
namespace ECMConnectors
{
    public class EvernoteConfig : ECMConfig.Config
    {
        public EvernoteConfig(string configID, string cryptoKey)
            : base(configID, cryptoKey)
        {
        }
        /// <summary>
        /// Passes every value to the base constructor unchanged; nothing reaches
        /// Properties.Evernote until Save is called.
        /// </summary>
        public EvernoteConfig(string configID, string path, string server, string password, string username,
            string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType,
            string proxyServer)
            : base(configID, path, server, password, username, pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,proxyServer)
        {
        }

        /// <summary>
        /// Removes this ID's entries from the six ID-scoped fields and saves the result. The shared
        /// rememberPsw, askforConfirmPath and proxyServer settings are left untouched.
        /// </summary>
        public static void ResetFactorySettings(string configID)
        {
            Properties.Evernote.Default.server = Extender.Remove(configID, Properties.Evernote.Default.server);
            Properties.Evernote.Default.username = Extender.Remove(configID, Properties.Evernote.Default.username);
            Properties.Evernote.Default.path = Extender.Remove(configID, Properties.Evernote.Default.path);
            Properties.Evernote.Default.pathid = Extender.Remove(configID, Properties.Evernote.Default.pathid);
            Properties.Evernote.Default.contentType = Extender.Remove(configID, Properties.Evernote.Default.contentType);
            Properties.Evernote.Default.password = Extender.Remove(configID, Properties.Evernote.Default.password);
            Properties.Evernote.Default.Save();
        }

        public override void Save()
        {
            // The base class saves first; the Evernote settings are written only after it returns.
            base.Save();

            Properties.Evernote.Default.server = Extender.SetValue(_configID, Properties.Evernote.Default.server,
                _server);
            Properties.Evernote.Default.username = Extender.SetValue(_configID, Properties.Evernote.Default.username,
                _username);
            Properties.Evernote.Default.path = Extender.SetValue(_configID, Properties.Evernote.Default.path, _path);
            Properties.Evernote.Default.pathid = Extender.SetValue(_configID, Properties.Evernote.Default.pathid,
                _pathID);
            // These two flags and proxyServer below are plain shared values, not scoped by
            // _configID, so the last configuration saved sets them for every ID.
            Properties.Evernote.Default.rememberPsw = RememberPsw;
            Properties.Evernote.Default.askforConfirmPath = AskforConfirmPath;
            Properties.Evernote.Default.contentType = Extender.SetValue(_configID, Properties.Evernote.Default.contentType,
                ContentType);
            Properties.Evernote.Default.proxyServer = _proxyServer;
            // The password is encrypted with _cryptoKey before it is merged into the stored
            // string.
            Properties.Evernote.Default.password = Extender.SetValue(_configID, Properties.Evernote.Default.password,
                IRIS.Common.Encryption.EncryptString(_password, _cryptoKey));
            // Everything above changes only the in-memory settings object; this call makes the
            // changes persistent.
            Properties.Evernote.Default.Save();
        }

        public override bool MinimumRequiredLoginInfoFilled()
        {
            // Always returns true, so no field is required before a login is attempted.
            return true;
        }

        public override void Load()
        {
            _server = Extender.GetValue(Properties.Evernote.Default.server, _configID);
            _proxyServer = Properties.Evernote.Default.proxyServer;
            _username = Extender.GetValue(Properties.Evernote.Default.username, _configID);
            _path = Extender.GetValue(Properties.Evernote.Default.path, _configID);
            _pathID = Extender.GetValue(Properties.Evernote.Default.pathid, _configID);
            RememberPsw = Properties.Evernote.Default.rememberPsw;
            AskforConfirmPath = Properties.Evernote.Default.askforConfirmPath;
            _contentType = Extender.GetValue(Properties.Evernote.Default.contentType, _configID);
            _password =
                IRIS.Common.Encryption.DecryptString(Extender.GetValue(Properties.Evernote.Default.password, _configID), _cryptoKey);
        }
    }
}
