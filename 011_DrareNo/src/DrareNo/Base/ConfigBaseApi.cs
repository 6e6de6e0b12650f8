using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DrareNo.Base
{
    /// <summary>
    /// This class implements an API containing setter and getter functions to be used by the delegate. 
    /// The delegate can be used by multiple applications, such as Visual Basic and IRIS itself. 
    /// As a result, only types such as string and integer can be used for function parameters. 
    /// For setter functions (Setxxxx), the parameter type, in most cases a string, will be parsed 
    /// by the API and be stored appropriately internally. If the parameter format is wrong, an error 
    /// will be returned by the setter functions. For getter functions (Getxxxx) typically a string 
    /// will be returned that was stored by the API, but no errors will be checked. Any parameter not 
    /// previously defined through a setter functions will most likely be returned as an empty string. 
    /// </summary>
    public abstract class ConfigBaseApi : BaseApi
    {
        /// <summary>
        /// Every public call below hands its work to this wrapper, and its configuration is what
        /// the base class receives.
        /// </summary>
        protected internal Wrapper Wrapper { get; }

        /// <summary>
        /// Only partially initialized at this time. Remains in uninitialized state until 
        /// SetParameters is called. 
        /// </summary>
        protected ConfigBaseApi(Wrapper wrapper)
            : base(wrapper.Config)
        {
            // Set after the base constructor runs, so the base constructor cannot use it; a null
            // wrapper already throws when wrapper.Config is read.
            Wrapper = wrapper;
        }

        /// <summary>
        /// Sets up parameters for connection. This function should call the connection logic 
        /// as well. 
        /// </summary>
        /// <param name="label"></param>
        /// <param name="value"></param>
        /// <returns>If an error occurs the function returns false</returns>
        public override bool SetParameter(string label, string value)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.SetParameter:: \"{label}\"");
            // A null label is rejected before the comparison below, which would throw on a null
            // instance.
            if (label == null)
            {
                Config.Err(ErrorCode.InvalidParameter, "Invalid parameter", $"Base.ConfigBaseApi.SetParameter:: Invalid parameter null", null);
                return false;
            }
            // "baseDirectory" is matched in any letter case and is handled here, so the wrapper
            // never sees it. The value is stored as given, null or empty included, and the call
            // always succeeds.
            if (label.Equals("baseDirectory", StringComparison.InvariantCultureIgnoreCase))
            {
                BaseDirectory = value;
                return true;
            }
            // Every other label goes to the wrapper. A false return from it is reported as an
            // invalid parameter. Exceptions from the wrapper are not caught in this method and
            // reach the caller.
            if (Wrapper.SetParameter(label, value))
            {
                return true;
            }
            // Reached only when the wrapper rejects the label; the error message carries the label
            // but not the value.
            Config.Err(ErrorCode.InvalidParameter, "Invalid parameter", $"Base.ConfigBaseApi.SetParameter::Invalid parameter \"{label}\"", null);
            return false;
        }

        /// <summary>
        /// Reads the parameters available. This could be label = 'version' or value = 'default-alias' 
        /// for connection API, etc.
        /// </summary>
        /// <param name="label"></param>
        /// <returns>If an error occurs the function returns an empty string.</returns>
        public string GetParameter(string label)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetParameter:: \"{label}\"");
            try
            {
                // A failure is logged and reported as an empty string, so the caller cannot tell
                // an error apart from a parameter that has an empty value.
                return Wrapper.GetParameter(label);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetParameter:: \"{label}\" failed", e);
            }
            return string.Empty;
        }

        /// <summary>
        /// This function should be called to activate the connection to the server. This function 
        /// does not require the user to sign in but will go ahead and establish the server connection.
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.Connect::");
            try
            {
                // This message is written on every call, whatever state the wrapper is in.
                Config.Debug("Base.ConfigBaseApi.Connect:: Wrapper is not ready -> connecting");

                // Wrapper exceptions are logged and turned into false; a caller that needs the
                // reason has to read the last error from the configuration.
                return Wrapper.Connect();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InvalidConnection, "Invalid connection", $"Base.ConfigBaseApi.Connect:: failed", e);
            }
            return false;
        }

        /// <summary>
        /// This function can be called if the connection needs to be determined. An error 
        /// will be returned if the connection has not been established, or the user has 
        /// not been logged in.
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.IsValid::");
            try
            {
                Config.Debug("Base.ConfigBaseApi.IsValid::");
                // Each of the state checks below has the same form: any exception becomes false,
                // so a failed check looks the same as a negative answer.
                return Wrapper.IsValid();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InvalidConnection, "Invalid connection", $"Base.ConfigBaseApi.IsValid:: failed", e);
            }
            return false;
        }

        /// <summary>
        /// This function can be called if the connection needs to be determined. An error 
        /// will be returned if the connection has not been established, or the user has 
        /// not been logged in.
        /// </summary>
        /// <returns></returns>
        public bool IsAuthorized()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.IsAuthorized::");
            try
            {
                Config.Debug("Base.ConfigBaseApi.IsAuthorized::");
                return Wrapper.IsAuthorized();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InvalidConnection, "Invalid connection", $"Base.ConfigBaseApi.IsAuthorized:: failed", e);
            }
            return false;
        }

        /// <summary>
        /// This function can be called if the connection needs to be determined. An error 
        /// will be returned if the connection has not been established, or the user has 
        /// not been logged in.
        /// </summary>
        /// <returns></returns>
        public bool IsLogged()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.IsLogged::");
            try
            {
                Config.Debug("Base.ConfigBaseApi.IsLogged::");
                return Wrapper.IsLogged();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InvalidConnection, "Invalid connection", $"Base.ConfigBaseApi.IsLogged:: failed", e);
            }
            return false;
        }

        /// <summary>
        /// This function can be called if the connection needs to be determined. An error 
        /// will be returned if the connection has not been established, or the user has 
        /// not been logged in.
        /// </summary>
        /// <returns></returns>
        public bool IsInitialized()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.IsInitialized::");
            try
            {
                Config.Debug("Base.ConfigBaseApi.IsInitialized::");
                return Wrapper.IsInitialized();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InvalidConnection, "Invalid connection", $"Base.ConfigBaseApi.IsInitialized:: failed", e);
            }
            return false;
        }

        /// <summary>
        /// This function shows the login control form that can be used to login the user. The authorization process needs to be 
        /// cancelled in case the login form was closed without success.
        /// </summary>
        /// <returns></returns>
        public bool Authorize(Action<bool> callback)
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.Authorize::");
            try
            {
                Config.Debug("Base.ConfigBaseApi.Authorize:: Wrapper is not authorized -> authorizing");

                // Clears any earlier handlers so callbacks from a previous Authorize call do not
                // also fire for this attempt; without it each call would add another subscriber.
                OAuthBroker.ResetAuthorizationCompletedEvent();

                // The callback gets the Authorized flag when the broker finishes, which can be
                // after this method has returned. A null callback would throw only at that time,
                // outside this try block.
                OAuthBroker.AuthorizationCompleted += (sender, args) => callback.Invoke(args.Authorized);

                // The return value of Connect is not used here; the outcome comes from IsLogged
                // below or later through the callback.
                Wrapper.Connect();

                // Returns the login state at this moment. If sign-in is still running it can be
                // false, and the real result then arrives only through the callback.
                return Wrapper.IsLogged();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InvalidConnection, "Invalid connection", $"Base.ConfigBaseApi.Authorize:: failed", e);
            }
            return false;
        }

        /// <summary>
        /// Passes the user id to the wrapper to stop a sign-in in progress. Failures are only
        /// logged, and the caller gets no return value.
        /// </summary>
        public void Abort(string userId)
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.Abort::");
            try
            {
                Wrapper.AbortAuthorization(userId);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InvalidConnection, "Invalid connection", $"Base.ConfigBaseApi.Abort:: failed", e);
            }
        }

        /// <summary>
        /// This function disconnects from the server. If the user was logged in previously, the 
        /// login attempt will be cancelled and any changes to database and collection made get 
        /// ignored. 
        /// </summary>
        /// <returns></returns>
        public bool Disconnect()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.Disconnect::");

            // Unlike the other members, this call has no try/catch, so wrapper exceptions reach
            // the caller.
            return Wrapper.Disconnect();
        }

        /// <summary>
        /// The user property contains the xml structure from the configuration field 'User' including the most recent 
        /// 'OpenProject' elements. A 'GetProperty' with label 'user'* has to be performed to parse the xml structure 
        /// Some useful APIs while going through the xml:
        /// 
        /// GetChildText(GetChildByTagName(projectElement, "Name"))
        /// GetChildByAttribute(projectElements, "Database", nameAttribute);
        /// 
        /// /// The most recent project is the first one in the xml structure, subsequently followed by an xml element 'OpenProject'
        /// that can be used to loop through the rest of the list.
        /// 
        /// The 'Settings' xml node is stored as 'IrisSettings' element in the 'OpenProject' section with a sub xml tag for each 
        /// Collection, where a sub value label and value usually contain further settings.
        /// 
        /// the 'User' node of the parsed config xml structure contains the following child node:
        /// 
        ///    <OpenProject>             <!-- Open Project Entity -->
        ///        <Name>aa</Name>                       <!-- Name of OPEN Project -->
        ///        <CreationDate>BCDE.CE</CreationDate>  <!-- Creation date of OPEN Project -->
        ///        <OpenDate>HIJK.@RI</OpenDate>         <!-- Open date of OPEN Project -->
        ///        <Workflow>.BCL.BB@BqX@EQX@@</Workflow> <!-- Configuration of the OPEN Project -->
        ///        <Database>r~s~t~u~</Database>         <!-- The database for this OPEN Project -->
        ///        <ProjectType>Internal</ProjectType>   <!-- The database type this OPEN Project -->
        ///        <Settings>                            <!-- Settings for this OPEN Project -->
        ///            <Collection Name="Collection">
        ///                <Label>Label</Label>
        ///                <Label>Label</Label>
        ///                <ViewMode>Grid</ViewMode>
        ///                <SortOrder>-.CA</SortOrder>
        ///                <IndexField>-BCD-@</IndexField>
        ///                <IndexField>-BCD-A</IndexField>
        ///                <IndexField>-BCD-@</IndexField>
        ///                <IndexField>-BC@-@</IndexField>
        ///            </Collection>
        ///        </Settings>
        ///    </OpenProject>
        ///    <OpenProject>
        ///        ....
        ///    </OpenProject>
        /// </summary>
        public User GetUser()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.GetUser::");
            
            // Clears the last error first, so after the call any error that is set comes from this
            // request only.
            ClearLastError();

            // Stays null if the wrapper throws, so callers must check for null.
            User user = null;

            try
            {
                user = Wrapper.GetUser();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetUser:: failed", e);
            }
            return user;
        }

        /// <summary>
        /// This function returns a list of logins that the user has authorized through the User Fusion dashboard. 
        /// Typically this function should be called after user authorization has occured.
        /// </summary>
        public string[] GetLogins()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.GetLogins::");
            ClearLastError();

            // Starts out empty so a failure returns an empty array and never null. If the wrapper
            // itself returns null, ToArray below throws, and that happens outside the try block.
            List<string> logins = new List<string>();

            try
            {
                logins = Wrapper.GetLogins();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetLogins:: failed", e);
            }
            // ToArray gives the caller its own array. The calling applications only accept plain
            // types and arrays, not generic lists.
            return logins.ToArray();
        }


        /// <summary>
        /// This function returns a list of databases / projects that are available for the user to use. 
        /// </summary>
        /// <returns></returns>
        public Database[] GetDatabases()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.GetDatabases::");
            ClearLastError();

            // The list methods from here on follow the same pattern: clear the last error, start
            // with an empty list, and return it as an array. Failure and "no results" both produce
            // an empty array.
            List<Database> databases = new List<Database>();

            try
            {
                databases = Wrapper.GetDatabases();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetDatabases:: failed", e);
            }
            return databases.ToArray();
        }

        public string[] GetMimeTypes()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.GetMimeTypes::");
            ClearLastError();

            List<string> mimeTypes = new List<string>();

            try
            {
                mimeTypes = Wrapper.GetMimeTypes();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetMimeTypes:: failed", e);
            }
            return mimeTypes.ToArray();
        }

        public string[] GetList(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetList:: \"{id}\"");
            ClearLastError();

            List<string> list = new List<string>();

            try
            {
                list = Wrapper.GetList(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetList:: \"{id}\" failed", e);
            }
            return list.ToArray();
        }

        public DrareNo.Node[] GetNodes(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetNodes:: \"{id}\"");
            ClearLastError();

            List<DrareNo.Node> list = new List<DrareNo.Node>();

            try
            {
                list = Wrapper.GetNodes(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetNodes:: \"{id}\" failed", e);
            }
            return list.ToArray();
        }

        public DrareNo.Node[] Diff(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.Diff:: \"{id}\"");
            ClearLastError();

            List<DrareNo.Node> list = new List<DrareNo.Node>();

            try
            {
                list = Wrapper.Diff(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.Diff:: \"{id}\" failed", e);
            }
            return list.ToArray();
        }

        public DrareNo.Node GetNode(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetNode:: \"{id}\"");
            ClearLastError();

            // Returns null when the wrapper throws; the id is written to the error message to help
            // with diagnosis.
            DrareNo.Node node = null;

            try
            {
                node = Wrapper.GetNode(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetNode:: \"{id}\" failed", e);
            }
            return node;
        }

        public string GetNodePath(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetNodePath:: \"{id}\"");
            ClearLastError();

            string path = null;

            try
            {
                path = Wrapper.GetPath(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetNodePath:: \"{id}\" failed", e);
            }
            return path;
        }

        public IndexField[] GetIndexFields(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetIndexFields:: \"{id}\"");
            ClearLastError();

            List<IndexField> list = new List<IndexField>();

            try
            {
                list = Wrapper.GetIndexFields(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetIndexFields:: \"{id}\" failed", e);
            }
            return list.ToArray();
        }

        public IndexField[] SetIndexFields(string id, string label, string value)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.SetIndexFields:: \"{id}\" \"{label}\" \"{value}\"");
            ClearLastError();

            // If the wrapper throws, the result is an empty array, and the caller cannot tell
            // whether any of the fields were changed.
            List<IndexField> list = new List<IndexField>();

            try
            {
                list = Wrapper.SetIndexFields(id, label, value);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.SetIndexFields:: \"{id}\" \"{label}\" \"{value}\" failed", e);
            }
            return list.ToArray();
        }

        public ObjectType[] GetObjectTypes(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetObjectTypes:: \"{id}\"");
            ClearLastError();

            List<ObjectType> objectTypes = new List<ObjectType>();

            try
            {
                objectTypes = Wrapper.GetObjectTypes(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetObjectTypes:: \"{id}\" failed", e);
            }

            return objectTypes.ToArray();
        }

        public ObjectClass[] GetObjectClasses(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetObjectClasses:: \"{id}\"");
            ClearLastError();

            List<ObjectClass> objectClasses = new List<ObjectClass>();

            try
            {
                objectClasses = Wrapper.GetObjectClasses(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                // This message does not end with "failed", unlike the other members.
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetObjectClasses:: \"{id}\"", e);
            }
            return objectClasses.ToArray();
        }

        public DataSource[] GetDataSources()
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetDataSources::");
            ClearLastError();

            List<DataSource> list = new List<DataSource>();

            try
            {
                list = Wrapper.GetDataSources();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetDataSources:: failed", e);
            }
            return list.ToArray();
        }

        public string[] GetData(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetData:: \"{id}\"");
            ClearLastError();

            List<string> list = new List<string>();

            try
            {
                list = Wrapper.GetData(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetData:: \"{id}\" failed", e);
            }
            return list.ToArray();
        }

        public bool Upload(string id, string name, string type, string path)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.Upload::1 \"{id}\" \"{name}\" \"{type}\" \"{path}\"");
            ClearLastError();

            try
            {
                // Any exception becomes false; the path and type are written to the error log to
                // help with diagnosis.
                return Wrapper.Upload(id, name, type, path);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.Upload:: \"{id}\" \"{name}\" \"{type}\" \"{path}\" failed", e);
            }
            return false;
        }

        public bool Upload(string id, string name, Stream stream)
        {
            // The stream length is read once, for the log and the error. If the stream is null or
            // cannot seek, both show empty parentheses.
            var length = stream != null && stream.CanSeek ? stream.Length.ToString() : null;
            Logger.TraceVerbose($"Base.ConfigBaseApi.Upload:: \"{id}\" \"{name}\" ({length})");
            ClearLastError();

            try
            {
                return Wrapper.Upload(id, name, stream);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.Upload:: \"{id}\" \"{name}\" ({length}) failed", e);
            }
            return false;
        }

        public bool Download(string id, string path)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.Download::1 \"{id}\" \"{path}\"");
            ClearLastError();

            try
            {
                return Wrapper.Download(id, path);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.Download:: \"{id}\" \"{path}\" failed", e);
            }
            return false;
        }

        /// <summary>
        /// The caller keeps ownership of the stream; this method does not dispose it.
        /// </summary>
        public bool Download(string id, Stream stream)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.Download::2 \"{id}\"");
            ClearLastError();

            try
            {
                return Wrapper.Download(id, stream);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.Download:: \"{id}\" failed", e);
            }
            return false;
        }

        public bool Delete(string id)
        {
            Logger.TraceVerbose($"Base.ConfigBaseApi.Delete:: \"{id}\"");
            ClearLastError();

            try
            {
                // False covers both a delete the wrapper refused and one that threw; check the
                // last error to tell them apart.
                return Wrapper.Delete(id);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.Delete:: \"{id}\" failed", e);
            }
            return false;
        }

        public string GetAuthorizationUrl()
        {
            Logger.TraceVerbose("Base.ConfigBaseApi.GetAuthorizationUrl::");
            try
            {
                // An empty string means the call failed; the URL is never null on the error path.
                return Wrapper.GetAuthorizationUrl();
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetAuthorizationUrl:: failed", e);
            }
            return string.Empty;
        }

        public string GetAccessToken(string request)
        {
            // The request text is written to the verbose trace log.
            Logger.TraceVerbose($"Base.ConfigBaseApi.GetAccessToken::\"{request}\"");
            try
            {
                // Failures return an empty string, so callers must treat an empty token as "no
                // token".
                return Wrapper.GetAccessToken(request);
            }
            catch (ICException e)
            {
                Config.Log(e);
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.InternalError, "Internal error", $"Base.ConfigBaseApi.GetAccessToken:: failed", e);
            }
            return string.Empty;
        }
    }
}
