using System.Configuration;

namespace ECMConnectors.Properties
{
    /// <summary>
    /// The user-scoped settings of one destination type. The string settings other than
    /// proxyServer hold one value per configuration (see Extender).
    /// </summary>
    internal abstract class ExportSettings<T> : ApplicationSettingsBase where T : ExportSettings<T>, new()
    {
        public static T Default { get; } = (T)Synchronized(new T());

        /// <summary>
        /// Restores the defaults and stores them. Mono's settings provider resets only the values it
        /// has read, so they are read first.
        /// </summary>
        public new void Reset()
        {
            string read = server;
            base.Reset();
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string server { get { return (string)this["server"]; } set { this["server"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string username { get { return (string)this["username"]; } set { this["username"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string password { get { return (string)this["password"]; } set { this["password"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string path { get { return (string)this["path"]; } set { this["path"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string pathid { get { return (string)this["pathid"]; } set { this["pathid"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string contentType { get { return (string)this["contentType"]; } set { this["contentType"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string proxyServer { get { return (string)this["proxyServer"]; } set { this["proxyServer"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool rememberPsw { get { return (bool)this["rememberPsw"]; } set { this["rememberPsw"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool askforConfirmPath { get { return (bool)this["askforConfirmPath"]; } set { this["askforConfirmPath"] = value; } }
    }

    internal sealed class Box : ExportSettings<Box> { }
    internal sealed class FTP : ExportSettings<FTP> { }
    internal sealed class Sharepoint : ExportSettings<Sharepoint> { }
    internal sealed class Dropbox : ExportSettings<Dropbox> { }
    internal sealed class Evernote : ExportSettings<Evernote> { }
    internal sealed class Therefore : ExportSettings<Therefore> { }
    internal sealed class Googledocs : ExportSettings<Googledocs> { }
    internal sealed class IRISNext : ExportSettings<IRISNext> { }
    internal sealed class SkyDrive : ExportSettings<SkyDrive> { }
}
