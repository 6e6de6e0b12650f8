/*
 * Turns an export type name into the matching IConfig object. Both GetConfig overloads compare the
 * upper-cased type against the same nine names in the same order and return a new config of that
 * class. The first overload passes in every setting, and the second passes only the configuration
 * name and crypto key. The concrete class matters later, because AbstractExport._connect chooses
 * its Google Docs, Therefore, IRIS Next and Dropbox handling by the config's full type name.
 */
using System;

namespace ECMConnectors
{
    /// <summary>Instanciate any ECM Connector based on the ecmType parameter.</summary>
    public class ConfigFactory
    {
        ///<summary>
        /// Returns an instance of an IConfig
        /// </summary>
        /// <param name="configID">Configuration name</param>
        /// <param name="ExportType">Export Connector type</param>
        /// <param name="path">ECM path</param>
        /// <param name="server">ECM Server address</param>
        /// <param name="password">Password for the ECM</param>
        /// <param name="username">Username for the ECM</param>
        /// <param name="pathid">ECM path ID</param>
        /// <param name="rememberPsw">True to remember the password</param>
        /// <param name="cryptoKey">Crypto key to encrypt password</param>
        /// <param name="askforConfirmPath">If True, ask for confirm path (in case of short file catch)</param>
        /// <param name="contentType">ECM content type ID</param>
        /// <param name="proxyServer">ECM server proxy</param>
        /// <returns>Config of type IConfig</returns>
        public static IConfig GetConfig(String configID, String ExportType, string path, string server,
             string password, string username, string pathid, Boolean rememberPsw, String cryptoKey,
            Boolean askforConfirmPath, String contentType, String proxyServer)
        {
            // The match ignores case, so "sharepoint" and "SharePoint" both pick SharepointConfig.
            // A null ExportType fails here with a NullReferenceException before any branch is
            // tried.
            if ("SHAREPOINT" == ExportType.ToUpper())
            {
                // All nine branches pass the same eleven arguments in the same order, so a type
                // added here needs a constructor with this signature.
                return new SharepointConfig(configID, path, server, password, username,
                    pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType, proxyServer);
            }
            else if ("DROPBOX" == ExportType.ToUpper())
            {
                // A DropboxConfig makes _connect send the user name under the oauthUser label
                // instead of username.
                return new DropboxConfig(configID, path, server, password, username,
                    pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                    proxyServer);
            }
            else if ("IRISNEXT" == ExportType.ToUpper())
            {
                // With an IRISNextConfig, _connect sends the part of Path before the first '/' as
                // the database parameter, so "Archive/Letters" connects to database "Archive".
                return new IRISNextConfig(configID, path, server, password, username,
                    pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                    proxyServer);
            }
            else if ("GOOGLEDOCS" == ExportType.ToUpper())
            {
                // A GoogleDocsConfig makes _connect set oauthBased to true on the connection.
                return new GoogleDocsConfig(configID, path, server, password, username,
                    pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                    proxyServer);
            }
            else if ("EVERNOTE" == ExportType.ToUpper())
            {
                return new EvernoteConfig(configID, path, server, password, username,
                    pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                    proxyServer);
            }
            else if ("THEREFORE" == ExportType.ToUpper())
            {
                // For a ThereforeConfig, _connect overwrites Server with the value read from the
                // Therefore settings and adds a tenant parameter when that tenant is not empty.
                return new ThereforeConfig(configID, path, server, password, username,
                    pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                    proxyServer);
            }
            else if ("BOX" == ExportType.ToUpper())
            {
                return new BoxConfig(configID, path, server, password, username,
                    pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                    proxyServer);
            }
            else if ("FTP" == ExportType.ToUpper())
            {
                return new FTPConfig(configID, path, server, password, username,
                pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                proxyServer);
            }
            else if ("SKYDRIVE" == ExportType.ToUpper())
            {
                return new SkyDriveConfig(configID, path, server, password, username,
                pathid, rememberPsw, cryptoKey, askforConfirmPath, contentType,
                proxyServer);
            }
            else
            {
                // Any other name, including an empty string, is rejected. The exception message is
                // the type name exactly as passed, before upper-casing.
                throw new ArgumentException(ExportType);
            }
        }

        /// <summary>
        /// Returns an instance of an IConfig
        /// </summary>
        /// <param name="configID"></param>
        /// <param name="ExportType"></param>
        /// <param name="cryptoKey"></param>
        /// <returns></returns>
        public static IConfig GetConfig(String configID, String ExportType, String cryptoKey)
        {
            // Same type table as the full overload, used to build a config from just its name and
            // crypto key. The two lists must be kept in step, or a type could be created through
            // one overload and rejected by the other.
            if ("SHAREPOINT" == ExportType.ToUpper())
            {
                return new SharepointConfig(configID, cryptoKey);
            }
            else if ("DROPBOX" == ExportType.ToUpper())
            {
                return new DropboxConfig(configID, cryptoKey);
            }
            else if ("IRISNEXT" == ExportType.ToUpper())
            {
                return new IRISNextConfig(configID, cryptoKey);
            }
            else if ("GOOGLEDOCS" == ExportType.ToUpper())
            {
                return new GoogleDocsConfig(configID, cryptoKey);
            }
            else if ("EVERNOTE" == ExportType.ToUpper())
            {
                return new EvernoteConfig(configID, cryptoKey);
            }
            else if ("THEREFORE" == ExportType.ToUpper())
            {
                return new ThereforeConfig(configID, cryptoKey);
            }
            else if ("BOX" == ExportType.ToUpper())
            {
                return new BoxConfig(configID, cryptoKey);
            }
            else if ("FTP" == ExportType.ToUpper())
            {
                return new FTPConfig(configID, cryptoKey);
            }
            else if ("SKYDRIVE" == ExportType.ToUpper())
            {
                return new SkyDriveConfig(configID, cryptoKey);
            }
            else
            {
                // Unknown types fail here in the same way as in the full overload.
                throw new ArgumentException(ExportType);
            }
        }
    }
}
