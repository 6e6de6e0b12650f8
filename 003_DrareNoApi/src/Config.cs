namespace DrareNo.Api
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <remarks/>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Config : Core
    {
        /// <summary>
        /// Creates an instance of the assembly engine api
        /// </summary>
        /// <remarks></remarks>
        public Config() : base() 
        { 
            // Load creates an instance only of engine classes whose full name ends with this
            // suffix.
            Api = ".ConfigApi";
        }

        /// <summary>
        /// Get operational parameters
        /// </summary>
        /// <param name="label">parameter identifier</param>
        /// <returns>optional returned values, e.g. path for temporary or report files.</returns>
        /// <remarks></remarks>
        public String GetParameter(String label)
        {
            // Every wrapper in this class checks for a missing engine first and returns a neutral
            // value (null, false, an empty array or a new Node) instead of throwing.
            if (ClassObject == null) return null;

            // Only this getter is logged. Labels are written to the log file as given.
            Core.Log(ErrorLevel.Info, "Api.Config.GetParameter:: \"" + label + "\"");

            // invoke
            object[] arguments = { label };
            // The cast assumes the engine returns a string or null. Any other type throws
            // InvalidCastException.
            object result = Type.InvokeMember("GetParameter", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (String)result;
        }

        /// <summary>
        /// Connects to the engine according to the parameters and initializes the engine by retrieving the configuration.
        /// </summary>
        /// <returns>true on success and false on error, e.g. the engine initialization data is invalid, a connection could not be established, ...</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public bool Connect()
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("Connect", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// True when successfully connected to the engine or directory containing the configuration.
        /// </summary>
        /// <returns>the true on if all is initialized, otherwise false</returns>
        /// <remarks></remarks>
        public bool IsValid()
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("IsValid", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// True if the user is authorized to work with the engine
        /// </summary>
        /// <returns>the true on if the user is correctly authenticated</returns>
        /// <remarks></remarks>
        public bool IsAuthorized()
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("IsAuthorized", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// True if someone is connected to the engine
        /// </summary>
        /// <returns>the true on if the user is correctly connected</returns>
        /// <remarks></remarks>
        public bool IsLogged()
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("IsLogged", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// True if engine has been initialized
        /// </summary>
        /// <returns>the true on if the configuration has benn correctly retrieved</returns>
        /// <remarks></remarks>
        public bool IsInitialized()
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("IsInitialized", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// Authorizes the user using a callback.
        /// </summary>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public void Authorize(Action<bool> callback)
        {
            if (ClassObject == null) return;

            // invoke
            object[] arguments = { callback };
            // The callback is passed straight to the engine, which decides when and on which
            // thread it is invoked.
            Type.InvokeMember("Authorize", BindingFlags.InvokeMethod, null, ClassObject, arguments);
        }

        /// <summary>
        /// This is to abort authorization.
        /// </summary>
        public void AbortAuthorization(string userId)
        {
            if (ClassObject == null) return;

            // invoke
            object[] arguments = { userId };
            // The engine method called here is named Abort, not AbortAuthorization.
            Type.InvokeMember("Abort", BindingFlags.InvokeMethod, null, ClassObject, arguments);
        }

        /// <summary>
        /// Close the engine connection or the directory of the configuration.
        /// </summary>
        /// <returns></returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public bool Disconnect()
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("Disconnect", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// Gets the MIME type list for supported document file types
        /// </summary>
        /// <returns>list of unique identifiers</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public String[] GetMimeTypes()
        {
            // An empty array lets callers loop over the result without a null check while no
            // engine is loaded.
            if (ClassObject == null) return new List<String>().ToArray();

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("GetMimeTypes", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (String[])result;
        }

        /// <summary>
        /// Gets the list of unique identifier of available resources
        /// </summary>
        /// <param name="id">unique identifier of parent resource for child elements or null/empty for a root collection</param>
        /// <returns>list of unique identifiers</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public String[] GetList(String id)
        {
            if (ClassObject == null) return new List<String>().ToArray();

            // invoke
            object[] arguments = { id };
            try
            {
                // Only an ICException thrown by the engine is treated as unsupported, giving an
                // empty list. Other engine failures still reach the caller.
                object result = Type.InvokeMember("GetList", BindingFlags.InvokeMethod, null, ClassObject, arguments);
                return (String[])result;
            }
            catch (TargetInvocationException e) when (e.InnerException is ICException)
            {
            }

            // fallback: might not be supported
            return new List<String>().ToArray();
        }

        /// <summary>
        /// Gets the nodes of available resources
        /// </summary>
        /// <param name="id">unique identifier of parent resource for child elements or null/empty for a root collection</param>
        /// <returns>list of network nodes</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public Node[] GetNodes(String id)
        {
            if (ClassObject == null) return new List<Node>().ToArray();

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("GetNodes", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (Node[])result;
        }

        /// <summary>
        /// Gets a list of changes for a destination
        /// </summary>
        /// <param name="id">unique identifier of destination</param>
        /// <returns>list of changes</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public Node[] Diff(String id)
        {
            if (ClassObject == null) return new List<Node>().ToArray();

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("Diff", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (Node[])result;
        }

        /// <summary>
        /// Gets the network node of given resource.
        /// </summary>
        /// <param name="id">id unique identifier of queried resource.</param>
        /// <returns>network node of resource</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public Node GetNode(String id)
        {
            // Unlike the other getters, this one returns a default Node rather than null when no
            // engine is loaded.
            if (ClassObject == null) return new Node();

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("GetNode", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (Node)result;
        }

        /// <summary>
        /// Gets the node path of given resource.
        /// </summary>
        /// <param name="id">unique identifier of queried resource.</param>
        /// <returns>path of parents e.g. "ORG/DEPT/NODE" or null on error</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public String GetNodePath(String id)
        {
            if (ClassObject == null) return null;

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("GetNodePath", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (String)result;
        }

        /// <summary>
        /// Gets current user for available resources.
        /// </summary>
        /// <returns>current user of this connection</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public User GetUser()
        {
            if (ClassObject == null) return null;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("GetUser", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (User)result;
        }

        /// <summary>
        /// Gets the available user logins for the current user
        /// </summary>
        /// <returns>all available logins for the current user</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public String[] GetLogins()
        {
            if (ClassObject == null) return new List<String>().ToArray();

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("GetLogins", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (String[])result;
        }

        /// <summary>
        /// Gets the available databases
        /// </summary>
        /// <returns>list of database identifiers</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public Database[] GetDatabases()
        {
            if (ClassObject == null) return new List<Database>().ToArray();

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("GetDatabases", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (Database[])result;
        }

        /// <summary>
        /// Gets the index fields for the given database selection
        /// </summary>
        /// <param name="id">id unique identifier of destination.</param>
        /// <returns>list of index fields</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public IndexField[] GetIndexFields(String id)
        {
            if (ClassObject == null) return new List<IndexField>().ToArray();

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("GetIndexFields", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (IndexField[])result;
        }

        /// <summary>
        /// Sets the defaults of the given database selection
        /// </summary>
        /// <param name="id">identifier of database</param>
        /// <param name="label">label of index field which should be omitted by the given selected default value if new object is added to an output destination</param>
        /// <param name="value">default value for the given label</param>
        /// <returns>list of related index fields</returns>
        public IndexField[] SetIndexFields(String id, String label, String value)
        {
            if (ClassObject == null) return new List<IndexField>().ToArray();

            // invoke
            object[] arguments = { id, label, value };
            object result = Type.InvokeMember("SetIndexFields", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (IndexField[])result;
        }

        /// <summary>
        /// Gets the available object types in a given destination
        /// </summary>
        /// <param name="id">id unique identifier of destination.</param>
        /// <returns>list of object types</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public ObjectType[] GetObjectTypes(String id)
        {
            if (ClassObject == null) return new List<ObjectType>().ToArray();

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("GetObjectTypes", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (ObjectType[])result;
        }

        /// <summary>
        /// Gets the available object classes in a given destination
        /// </summary>
        /// <param name="id">id unique identifier of destination.</param>
        /// <returns>list of object classes</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public ObjectClass[] GetObjectClasses(String id)
        {
            if (ClassObject == null) return new List<ObjectClass>().ToArray();

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("GetObjectClasses", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (ObjectClass[])result;
        }

        /// <summary>
        /// Gets the available data sources for the current user
        /// </summary>
        /// <returns>list of data sources</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public DataSource[] GetDataSources()
        {
            if (ClassObject == null) return new List<DataSource>().ToArray();

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("GetDataSources", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (DataSource[])result;
        }

        /// <summary>
        /// Gets the available documents for the current user
        /// </summary>
        /// <param name="id">unique identifier of data source</param>
        /// <returns>list of data source paths</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public String[] GetData(String id)
        {
            if (ClassObject == null) return new List<String>().ToArray();

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("GetData", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (String[])result;
        }

        /// <summary>
        /// Uploads a given file to data source
        /// </summary>
        /// <param name="id">unique identifier of data source</param>
        /// <param name="name">name e.g. /file.jpg of document to upload</param>
        /// <param name="type">type e.g. image/jpeg of document to upload</param>
        /// <param name="path">path e.g. C:\Temp\file.jpg of document to upload, null/empty for directory type</param>
        /// <returns>true if uploaded or false on error</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public bool Upload(String id, String name, String type, String path)
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { id, name, type, path };
            // The file and stream overloads call the same engine member name. Late binding chooses
            // between them by the runtime types of the arguments, so a null argument can make the
            // choice ambiguous.
            object result = Type.InvokeMember("Upload", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// Uploads a given stream to data source
        /// </summary>
        /// <param name="id">unique identifier of data source</param>
        /// <param name="name">name e.g. /file.jpg of document to upload</param>
        /// <param name="stream">stream containing data which should be uploaded</param>
        /// <returns>true if uploaded or false on error</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public bool Upload(String id, String name, Stream stream)
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { id, name, stream };
            // The stream is handed over as it is. Its position and disposal stay with the caller
            // and the engine.
            object result = Type.InvokeMember("Upload", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// Downloads a given file from data source
        /// </summary>
        /// <param name="id">unique identifier of data source</param>
        /// <param name="path">path e.g. C:\Temp\file.jpg of downloading document</param>
        /// <returns>true if downloaded or false on error</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public bool Download(String id, String path)
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { id, path };
            object result = Type.InvokeMember("Download", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// Downloads a given stream from data source
        /// </summary>
        /// <param name="id">unique identifier of data source</param>
        /// <param name="stream">stream containing data which should be downloaded</param>
        /// <returns>true if downloaded or false on error</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public bool Download(String id, Stream stream)
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { id, stream };
            // The engine writes into the caller's stream. This wrapper neither rewinds nor closes
            // it.
            object result = Type.InvokeMember("Download", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// Deletes a given document from data source
        /// </summary>
        /// <param name="id">unique identifier of document</param>
        /// <returns>true if deleted or false on error</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public bool Delete(String id)
        {
            if (ClassObject == null) return false;

            // invoke
            object[] arguments = { id };
            object result = Type.InvokeMember("Delete", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (bool)result;
        }

        /// <summary>
        /// Gets the url for authorization
        /// </summary>
        /// <returns>url where the app should be redirected and retrieves the response for the token retrieval</returns>
        /// <remarks>A custom user client can be set via SetCustomApp(string appKey, string appSecret)</remarks>
        public String GetAuthorizationUrl()
        {
            if (ClassObject == null) return null;

            // invoke
            object[] arguments = { };
            object result = Type.InvokeMember("GetAuthorizationUrl", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (String)result;
        }

        /// <summary>
        /// Request for retrieving the tokens for user authentication
        /// </summary>
        /// <returns>custom state from request</returns>
        /// <remarks>GetLastError() should be used for error handling in any case.</remarks>
        public String GetAccessToken(String request)
        {
            if (ClassObject == null) return null;

            // invoke
            object[] arguments = { request };
            object result = Type.InvokeMember("GetAccessToken", BindingFlags.InvokeMethod, null, ClassObject, arguments);
            return (String)result;
        }

        /// <summary>
        /// Sets the custom application key and secret for authentication
        /// </summary>
        /// <param name="appKey">application key</param>
        /// <param name="appSecret">application secret</param>
        /// <returns>True on success, otherwise <code>false</code></returns>
        /// <remarks>Note that not all user clients are registered and some require to set a custom user client.</remarks>
        public bool SetCustomApp(string appKey, string appSecret)
        {
            // The key is set first, and the secret is set only if that succeeds, because && stops
            // early.
            return (SetParameter("oauthAppKey", appKey) && SetParameter("oauthAppSecret", appSecret));
        }
    }
}
