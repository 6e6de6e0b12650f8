/*
 * Holds one export destination's connection settings (path, server, credentials, path ID, content
 * type, proxy, two flags and a key) and lets subclasses load, save and validate them. Every string
 * setter ignores null and trims whitespace, so a field keeps its earlier value when given null.
 * The base Save only blanks the password when RememberPsw is false; subclasses supply Load and the
 * login check. The static ResetFactorySettings either clears every destination's settings together
 * or picks one destination's reset by export type name.
 */
using System;

namespace ECMConnectors.ECMConfig
{
    public abstract class Config : IConfig
    {
        /// <summary>
        /// Set only by the constructors and left out of Equals, so two configs with different IDs
        /// but the same settings compare equal.
        /// </summary>
        protected string _configID;
        protected string _path;
        protected string _server;
        protected string _password;
        protected string _username;
        protected string _pathID;
        protected string _contentType;
        protected string _proxyServer;
        protected bool _rememberPsw;
        protected bool _askforConfirmPath;
        /// <summary>
        /// Stored exactly as passed, with no trimming, and included in Equals.
        /// </summary>
        protected string _cryptoKey;

        public bool RememberPsw
        {
            get { return _rememberPsw; }
            set { _rememberPsw = value; }
        }

        public bool AskforConfirmPath
        {
            get { return _askforConfirmPath; }
            set { _askforConfirmPath = value; }
        }

        public string Path
        {
            get { return _path; }
            // A value such as " docs " is stored as "docs"; assigning null leaves the previous
            // path in place.
            set { if (value != null) { _path = value.Trim(); } }
        }

        public string Server
        {
            get { return _server; }
            set { if (value != null) { _server = value.Trim(); } }
        }

        public string ProxyServer
        {
            get { return _proxyServer; }
            set { if (value != null) { _proxyServer = value.Trim(); } }
        }

        public string Password
        {
            get { return _password; }
            // Trimming applies here too, so leading or trailing spaces in a password are dropped.
            set { if (value != null) { _password = value.Trim(); } }
        }

        public string Username
        {
            get { return _username; }
            set { if (value != null) { _username = value.Trim(); } }
        }

        public string PathID
        {
            get { return _pathID; }
            set { if (value != null) { _pathID = value.Trim(); } }
        }

        public string ContentType
        {
            get { return _contentType; }
            set { if (value != null) { _contentType = value.Trim(); } }
        }

        public virtual void  Save() 
        {

            // Only the in-memory field is blanked; overrides that call this before writing will
            // store an empty password unless RememberPsw is set.
            if (!RememberPsw)
            {
                this._password = "";
                
            }
        }
        /// <summary>
        /// Resets every destination's stored settings at once and also deletes drareno.ini from
        /// the user's roaming application data folder, if present.
        /// </summary>
        public static void ResetFactorySettings()
        {
            Properties.Box.Default.Reset();
            Properties.FTP.Default.Reset();
            Properties.Sharepoint.Default.Reset();
            Properties.Dropbox.Default.Reset();
            Properties.Evernote.Default.Reset();
            Properties.Therefore.Default.Reset();
            Properties.Googledocs.Default.Reset();
            Properties.IRISNext.Default.Reset();
            Properties.SkyDrive.Default.Reset();
            string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // The file is looked up in the roaming ApplicationData folder of the current user.
            appdata = System.IO.Path.Combine(appdata, "drareno.ini");
            if(System.IO.File.Exists(appdata))
                System.IO.File.Delete(appdata);
        }
        public static void ResetFactorySettings(string ExportType, string configID)
        {
            // Matching ignores case through ToUpper, so "dropbox" and "DropBox" both match; a null
            // ExportType throws NullReferenceException here, and an unknown name reaches the final
            // ArgumentException.
            if ("SHAREPOINT" == ExportType.ToUpper())
                SharepointConfig.ResetFactorySettings(configID);
            else if ("DROPBOX" == ExportType.ToUpper())
                DropboxConfig.ResetFactorySettings(configID);
            else if ("IRISNEXT" == ExportType.ToUpper())
                IRISNextConfig.ResetFactorySettings(configID);
            else if ("GOOGLEDOCS" == ExportType.ToUpper())
                GoogleDocsConfig.ResetFactorySettings(configID);
            else if ("EVERNOTE" == ExportType.ToUpper())
                EvernoteConfig.ResetFactorySettings(configID);
            else if ("THEREFORE" == ExportType.ToUpper())
                ThereforeConfig.ResetFactorySettings(configID);
            else if ("BOX" == ExportType.ToUpper())
                BoxConfig.ResetFactorySettings(configID);
            else if ("FTP" == ExportType.ToUpper())
                FTPConfig.ResetFactorySettings(configID);
            else if ("SKYDRIVE" == ExportType.ToUpper())
                SkyDriveConfig.ResetFactorySettings(configID);
            else
                throw new ArgumentException(ExportType);
            
        }

        /// <summary>
        /// Every string starts empty, and because the setters skip null, these fields can never
        /// become null afterwards. New configs do not remember the password and do ask to confirm
        /// the path.
        /// </summary>
        public Config(string configID, string cryptoKey)
        {
            _configID = configID;
            _path = "";
            _server = "";
            _password = "";
            _username = "";
            _pathID = "";
            _contentType = "";
            _proxyServer = "";
            _cryptoKey = cryptoKey;
            RememberPsw = false;
            AskforConfirmPath = true;
        }

        /// <summary>
        /// The values go through the property setters, so they are trimmed. A null argument leaves
        /// its field null here, because there is no earlier value, unlike in the other constructor.
        /// configID and cryptoKey are stored raw.
        /// </summary>
        public Config(string configID, string path, string server, string password, string username, string pathid, bool rememberPsw, string cryptoKey, bool askforConfirmPath, string contentType, string proxyServer)
        {
            _configID = configID;
            Path = path;
            Server = server;
            Password = password;
            Username = username;
            PathID = pathid;
            _cryptoKey = cryptoKey;
            RememberPsw = rememberPsw;
            AskforConfirmPath = askforConfirmPath;
            ContentType = contentType;
            ProxyServer = proxyServer;

        }

        public bool Equals(Config c)
        {
            if (c == null) return false;

            // String == compares by ordinal value, so values that differ only in letter case count
            // as different.
            return (_proxyServer == c._proxyServer) && (_path == c._path) && (_server == c._server) && (_password == c._password) && (_username == c._username) 
                && (_pathID == c._pathID) && (_cryptoKey == c._cryptoKey) && (RememberPsw == c.RememberPsw) && (AskforConfirmPath == c.AskforConfirmPath) && (ContentType == c.ContentType);
 
        }


        /// <summary>
        /// Subclasses fill the fields from their own settings store.
        /// </summary>
        public abstract void  Load();


        /// <summary>
        /// Each subclass decides which of server, username, password or proxy must be non-empty for
        /// its destination.
        /// </summary>
        public abstract bool MinimumRequiredLoginInfoFilled();

    
    }
}
