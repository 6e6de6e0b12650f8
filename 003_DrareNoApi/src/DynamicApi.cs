using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using DrareNo.Core.Connector.Api;
using DrareNo.Core.Model;
using DrareNo.Core.Tools;
using DrareNo.Core.Connector.Configuration.Model;
using DrareNo.Core.System;
using Database = DrareNo.Core.Model.Database;
using DataSource = DrareNo.Core.Model.DataSource;
using Node = DrareNo.Core.Model.Node;
using ObjectClass = DrareNo.Core.Model.ObjectClass;
using ObjectType = DrareNo.Core.Model.ObjectType;
using ErrorLevel = DrareNo.Core.System.ErrorLevel;
using ErrorMessage = DrareNo.Core.System.ErrorMessage;

namespace DrareNo.Api
{
    /// <summary>
    /// Api is a wrapper class implementing generic interface IApi to perform agnostic dynamic assembly loading.
    /// </summary>
    public class DynamicApi : IApi
    {
        /// <summary>
        /// The loaded API assembly.
        /// </summary>
        private Assembly _assembly;

        /// <summary>
        /// The class type loaded from the assembly.
        /// </summary>
        protected Type Type;

        /// <summary>
        /// The callable object.
        /// </summary>
        internal object ClassObject;

        /// <summary>
        /// The path to the API assembly.
        /// </summary>
        protected string Path;

        /// <summary>
        /// The base directory of the API assembly structure.
        /// </summary>
        protected string BaseDirectory;

        /// <summary>
        /// The error message.
        /// </summary>
        protected ErrorMessage Error = new ErrorMessage();
        
        /// <summary>
        /// The assembly name ends.
        /// </summary>
        private const string Api = ".Api";

        /// <summary>
        /// Class constructor.
        /// </summary>
        public DynamicApi()
        {
            // These handlers are attached to the whole process, not to this instance. Each new
            // wrapper adds another pair, and they stay attached for as long as the domain lives.
            var domain = AppDomain.CurrentDomain;
            domain.AssemblyResolve += OnAssemblyResolve;
            domain.UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// This method loads by default assembly and its implemented class.
        /// </summary>
        /// <param name="assemblyFileName">Assembly path.</param>
        /// <param name="configPath">The path to the config.xml file to be passed to the API Initialize method for Setup.</param>
        /// <returns>Return true if load succeeds, otherwise failure.</returns>
        public bool Load(string assemblyFileName, string configPath)
        {
            var message = "";

            Path = GetAssemblyPath(assemblyFileName);
            if (string.IsNullOrEmpty(Path))
            {
                Error.Level = ErrorLevel.ApplicationFormat;
                Error.Code = ErrorCode.NoMatches;
                Error.Text = "File not found";
                Error.Message = $"Assembly file '{assemblyFileName}' was not found.";
                Log(ErrorLevel.ApplicationFormat, $"Api.Core.Load::FileNotFound(\"{assemblyFileName}\")");
                return false;
            }

            // Both are cleared before loading, so a failed load leaves the wrapper unloaded and
            // every forwarding method returns its empty or false result.
            ClassObject = Type = null;

            // 1.) just load the .DLL with [3.] variant
            try
            {
                // Loading by assembly identity is tried first. If it fails, the code falls back to
                // LoadFile, then LoadFrom, then loading raw bytes, and stops at the first one that
                // succeeds.
                var name = AssemblyName.GetAssemblyName(Path);
                _assembly = Assembly.Load(name);
                Logger.TraceVerbose($"Api.Core.Load::Assembly.Load(\"{Path}\"): success");
            }
            catch (Exception ex)
            {
                _assembly = null;
                Error.Level = ErrorLevel.ApplicationFormat;
                Error.Code = ErrorCode.ApiIsInvalid;
                Error.Text = "Load failed";
                // Each failed attempt adds its own line to this text, so the final message lists
                // every loader that was tried and why it failed.
                message += $"Assembly.Load: {ex.Message}";
                Log(ErrorLevel.ApplicationFormat, $"Api.Core.Load::Assembly.Load(\"{Path}\")", ex);
                try
                {
                    ClassObject = Type = null;
                    _assembly = Assembly.LoadFile(Path);
                    Logger.TraceVerbose($"Api.Core.Load::Assembly.LoadFile('{Path}'): success");
                }
                catch (Exception e)
                {
                    message += $"\nAssembly.LoadFile: {e.Message}";
                    Log(ErrorLevel.ApplicationFormat, $"Api.Core.Load::Assembly.LoadFile(\"{Path}\")", e);
                    try
                    {
                        ClassObject = Type = null;
                        _assembly = Assembly.LoadFrom(Path);
                        Logger.TraceVerbose($"Api.Core.Load::Assembly.LoadFrom(\"{Path}\"): success");
                    }
                    catch (Exception f)
                    {
                        message += $"\nAssembly.LoadFrom: {f.Message}";
                        Log(ErrorLevel.ApplicationFormat, $"Api.Core.Load::Assembly.LoadFrom(\"{Path}\")", f);
                        try
                        {
                            ClassObject = Type = null;
                            // The bytes are loaded with no file location, so the assembly's
                            // Location is empty afterwards.
                            var b = File.ReadAllBytes(Path);
                            _assembly = AppDomain.CurrentDomain.Load(b);
                            Log(ErrorLevel.Info, $"Core.Load::AppDomain.CurrentDomain.Load(\"{Path}\"): success");
                        }
                        catch (Exception g)
                        {
                            message += $"\nAppDomain.CurrentDomain.Load: {g.Message}";
                            Log(ErrorLevel.ApplicationFormat, $"Api.Core.Load::AppDomain.CurrentDomain.Load(\"{Path}\")", g);
                        }
                    }
                }

                // This is set whenever the first attempt failed, even if a later fallback
                // succeeded. GetLastError can therefore report loader failures after a successful
                // load.
                Error.Message = message;
                if (_assembly == null)
                    return false;
            }

            // [2.] create instance of the assembly .Api suffix and return
            try
            {
                foreach (var type in _assembly.GetTypes())
                {
                    // Only classes whose full name ends in ".Api" are used. For example,
                    // "Vendor.Connector.Api" matches and "Vendor.Connector.ApiHelper" does not. A
                    // type with a null FullName passes the name test.
                    if (!type.IsClass || (type.FullName != null && !type.FullName.EndsWith(Api)))
                        continue;

                    // The first matching type wins because of the break below. Other types ending
                    // in ".Api" in the same assembly are ignored.
                    Type = type;
                    ClassObject = Activator.CreateInstance(type);
                    Logger.TraceVerbose($"Api.Core.Load::Activator.CreateInstance(\"{type}\"): success");

                    // The base directory is passed on before Initialize, so the plugin already has
                    // it while it sets itself up.
                    if (!string.IsNullOrEmpty(BaseDirectory))
                    {
                        SetParameter("baseDirectory", BaseDirectory);
                    }

                    if (ClassObject == null) return false;
                    // pass the provided configPath when invoking Initialize so the API may perform Setup(path)
                    var args = new object[] { configPath ?? "" };
                    var init = Type.InvokeMember("Initialize", BindingFlags.InvokeMethod, null, ClassObject, args);
                    // The result of Initialize is only logged. Load still returns true when
                    // Initialize reports false or returns null.
                    Logger.TraceVerbose($"Api.Core.Load::Type.Initialize(\"{configPath}\"): {((init != null && (bool)init) ? "initialized" : "not initialized")}");
                    break;
                }

                // This is false only when no class matched. In that case Error is left as it was,
                // so the caller sees no new error text.
                return ClassObject != null;
            }
            catch (Exception ex)
            {
                // Exceptions from GetTypes, from the constructor, or from Initialize all end up
                // here and are reported as a CreateInstance failure.
                Error.Level = ErrorLevel.ApplicationFormat;
                Error.Code = ErrorCode.ApiIsInvalid;
                Error.Text = "CreateInstance failed";
                Error.Message = $"Activator.CreateInstance: {ex.Message}";
                Log(ErrorLevel.ApplicationFormat, "Api.Core.Load::Activator.CreateInstance failed", ex);
            }

            return false;
        }

        ///
        /// <summary>
        /// The implementation of the event to resolve the loaded assembly.
        /// </summary>
        ///
        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;

            if (args?.Name == null)
            {
                Log(ErrorLevel.Warning, "Api.Core.OnAssemblyResolve::Invalid arguments");
                return null;
            }

            // first argument is only the name without extension and path
            var pos = args.Name.IndexOf(',');
            if (pos < 0)
            {
                // resolve the assembly from application folder

                // 1.) loads the resolved original *.DLL from path
                var path = GetAssemblyPath(args.Name);
                if (string.IsNullOrEmpty(path))
                    return null;

                try
                {
                    assembly = Assembly.LoadFile(path);
                    Log(ErrorLevel.Info, $"Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"{args.Name}\"): success");
                    return assembly;
                }
                catch (Exception ex)
                {
                    Log(ErrorLevel.ApplicationFormat, $"Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"{args.Name}\")", ex);
                }
            }

            // 2.) resolve the assembly from application folder by its simple name

            var subpath = GetAssemblyPath($"{args.Name[..pos]}.dll");
            // Returning null tells the runtime this handler could not resolve the name, so
            // resolution continues or fails as usual.
            if (string.IsNullOrEmpty(subpath))
                return assembly;

            try
            {
                assembly = Assembly.LoadFile(subpath);
                Log(ErrorLevel.Info, $"Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"{subpath}\"): success");

            }
            catch (Exception ex)
            {
                Log(ErrorLevel.ApplicationFormat, $"Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"{subpath}\")", ex);
            }

            return assembly;
        }

        /// <summary>
        /// This method detects the full path deriving from the BaseDirectory if exists.
        /// </summary>
        /// <param name="file">The file name with or without the path.</param>
        /// <returns>Returns system path that is full and valid, otherwise the located file path.</returns>
        private string GetAssemblyPath(string file)
        {
            var path = file;
            try
            {
                // Once BaseDirectory is set, it is the only place searched. The application folder
                // and the executing assembly's folder are no longer tried.
                if (BaseDirectory != null)
                {
                    path = System.IO.Path.Combine(BaseDirectory, file);
                }
                else if (!File.Exists(path) || !System.IO.Path.IsPathRooted(path))
                {
                    // Without a base directory, a relative or missing path is looked up first in
                    // the application base folder.
                    path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                    if (!File.Exists(path) && !File.Exists(path))
                    {
                        // As a last resort, the folder of the assembly containing this wrapper is
                        // used. The Uri turns its location into a plain path.
                        path = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().Location).AbsolutePath);
                        if (path != null)
                            path = System.IO.Path.Combine(path, file);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
                Log(ErrorLevel.Info, $"Api.Core.GetAssemblyPath:: exception occurred while getting path.");
            }

            // The result is null unless a file really exists at the final path, so callers only
            // need to check for null or empty.
            if (File.Exists(path))
            {
                Logger.TraceVerbose($"Api.Core.GetAssemblyPath:: success -> returns path \"{path}\".");
                return path;
            }

            Logger.TraceVerbose($"Api.Core.GetAssemblyPath:: path \"{path}\" not found.");
            return null;
        }

        ///
        /// <summary>
        /// On unhandled exceptions, this function dumps the exception object (via Logger only, no file).
        /// </summary>
        ///
        /// <param name="sender">   Source of the event. </param>
        /// <param name="args">     Event information. </param>
        ///
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // This only traces the exception. It does not stop the process from terminating.
            Logger.TraceException((Exception)args.ExceptionObject);
        }

        /// <summary>
        /// Call the main API application log to file.
        /// </summary>
        /// <param name="errorLevel">The error level: info, warning, debug.</param>
        /// <param name="errorTitle">The log title.</param>
        /// <param name="ex">Optional exception details.</param>
        internal static void Log(ErrorLevel errorLevel, string errorTitle, Exception ex = null)
        {
            try
            {
                string emsg = null;
                if (ex != null)
                {
                    emsg = ex.ToString();
                    // Inner exceptions are appended one after another, so the log entry holds the
                    // whole chain and not just the outer message.
                    for (var ie = ex.InnerException; ie != null; ie = ie.InnerException)
                        emsg += $"\n{ie}";
                }

                // With no log file configured, nothing is written to a file, but the trace in the
                // finally block still runs.
                var filename = CurrentSystem.GetLogFile();
                if (filename == null)
                    return;

                Logger.WriteLog(filename, errorLevel, errorTitle, emsg);
            }
            catch (Exception ex2)
            {
                // A failure while writing the log is only traced, so logging never throws back to
                // the caller.
                Logger.TraceException(ex2);
            }
            finally
            {
                // This always runs, so every Log call produces a trace entry whether or not the
                // file write happened.
                Logger.TraceLog(errorLevel, ErrorCode.Success, errorTitle);
                if (ex != null)
                {
                    Logger.TraceException(ex);
                }
            }
        }

        /// <summary>
        /// This method sets a valid parameter to the API near the interface wrapper.
        /// </summary>
        /// <param name="label">The expected label.</param>
        /// <param name="value">The expected parameter key value.</param>
        /// <returns>True if parameter was set, false on failure.</returns>
        public bool SetParameter(string label, string value)
        {

            // The base directory is stored locally even when no plugin is loaded. Calling this
            // before Load changes where the plugin assembly and its dependencies are looked up.
            if (label.Equals("baseDirectory", StringComparison.InvariantCultureIgnoreCase))
            {
                Log(ErrorLevel.Info, $"Api.Core.SetParameter:: \"baseDirectory\" -> (\"{value}\")");
                BaseDirectory = value;
            }

            // Without a plugin, the local value is still kept but the call reports false.
            if (ClassObject == null)
                return false;

            object[] args = { label, value };
            var result = Type.InvokeMember("SetParameter", BindingFlags.InvokeMethod, null, ClassObject, args);

            // A null result from the plugin counts as failure. Any other non-boolean result throws
            // on the cast.
            return result != null && (bool)result;
        }

        /// <summary>
        /// This will return the last error of the API.
        /// </summary>
        /// <returns>Returns an Error with error message.</returns>
        public ErrorMessage GetLastError()
        {
            // Without a plugin, the error filled in by Load is returned, so load failures stay
            // visible to the caller.
            if (ClassObject == null)
                return Error;

            object[] args = Array.Empty<object>();
            return (ErrorMessage)Type.InvokeMember("GetLastError", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// this method clears the last error from the API.
        /// </summary>
        public void ClearLastError()
        {
            if (ClassObject == null)
            {
                // Replacing the object resets the level, code and text all at once.
                Error = new ErrorMessage();
                return;
            }
            object[] args = Array.Empty<object>();
            Type.InvokeMember("ClearLastError", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// This method gets a parameter from the API.
        /// </summary>
        /// <param name="label">The expected label.</param>
        /// <returns>The parameter value or null if label was not found.</returns>
        public string GetParameter(string label)
        {
            if (ClassObject == null)
                return null;
            Log(ErrorLevel.Info, $"Api.Config.GetParameter:: \"{label}\"");
            object[] args = { label };
            // Without a plugin, this returns null rather than an empty string, which matches the
            // "not found" case.
            return (string)Type.InvokeMember("GetParameter", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        ///
        /// <summary>
        /// Logs the given.
        /// </summary>
        ///
        public Task<bool> Login()
        {
            if (ClassObject == null)
                return Task.FromResult(false);

            object[] args = Array.Empty<object>();
            // The plugin's Login is called synchronously here. Its boolean result is wrapped in an
            // already completed task.
            var result = Type.InvokeMember("Login", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }

        ///
        /// <summary>
        /// Gets an account.
        /// </summary>
        ///
        public Task<string> GetAccount()
        {
            if (ClassObject == null)
                return Task.FromResult(string.Empty);

            object[] args = Array.Empty<object>();
            var result = Type.InvokeMember("GetAccount", BindingFlags.InvokeMethod, null, ClassObject, args);
            // The plugin's GetAccount must return a Task<string> itself. Any other return type
            // throws on this cast.
            return (Task<string>)result;
        }

        ///
        /// <summary>
        /// Abort login.
        /// </summary>
        ///
        public void AbortLogin()
        {
            if (ClassObject == null) return;

            object[] args = Array.Empty<object>();
            Type.InvokeMember("AbortLogin", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        ///
        /// <summary>
        /// Log out of the remote system.
        /// </summary>
        ///
        public void Logout()
        {
            if (ClassObject == null) return;

            object[] args = Array.Empty<object>();
            Type.InvokeMember("Logout", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        ///
        /// <summary>
        /// Closes this channel.
        /// </summary>
        ///
        public bool Disconnect()
        {
            if (ClassObject == null) return false;

            object[] args = Array.Empty<object>();
            var result = Type.InvokeMember("Disconnect", BindingFlags.InvokeMethod, null, ClassObject, args);
            return result != null && (bool)result;
        }
        
        ///
        /// <summary>
        /// Gets mime types.
        /// </summary>
        ///
        public string[] GetMimeTypes()
        {
            // Every query returns an empty array when there is no plugin, so callers can iterate
            // the result without a null check.
            if (ClassObject == null) return new List<string>().ToArray();

            object[] args = Array.Empty<object>();
            return (string[])Type.InvokeMember("GetMimeTypes", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// This method resolves an node and returns the child nodes depending on the id.
        /// </summary>
        /// <param name="id">The node symbolic for the child.</param>
        /// <returns>Returns a list of strings forming the nodes as path.</returns>
        public Task<string[]> GetList(string id)
        {
            if (ClassObject == null) return Task.FromResult(new List<string>().ToArray());
            object[] args = { id };
            try
            {
                // Only ICException is caught. Other exceptions from the call propagate to the
                // caller.
                return Task.FromResult((string[])Type.InvokeMember("GetList", BindingFlags.InvokeMethod, null, ClassObject, args));
            }
            catch (TargetInvocationException e) when (e.InnerException is ICException) { }

            return Task.FromResult(new List<string>().ToArray());
        }

        /// <summary>
        /// This method gets the node for an given node Id.
        /// </summary>
        /// <param name="id">The node whose Nodes to load.</param>
        /// <returns>Returns an array of node.</returns>
        public Task<Node[]> GetNodes(string id)
        {
            if (ClassObject == null) return Task.FromResult(new List<Node>().ToArray());
            object[] args = { id };
            return Task.FromResult((Node[])Type.InvokeMember("GetNodes", BindingFlags.InvokeMethod, null, ClassObject, args));
        }

        /// <summary>
        /// This method gets the node for an given local Id.
        /// </summary>
        /// <param name="id">The node whose database diff to load.</param>
        /// <returns>Returns an array of strings.</returns>
        public Task<Node[]> Diff(string id)
        {
            if (ClassObject == null) return Task.FromResult(new List<Node>().ToArray());
            object[] args = { id };
            return Task.FromResult((Node[])Type.InvokeMember("Diff", BindingFlags.InvokeMethod, null, ClassObject, args));
        }
        /// <summary>
        /// This method gets the node for an given node Id.
        /// </summary>
        /// <param name="id">The node to load.</param>
        /// <returns>Returns a node with the given Id.</returns>
        public Task<Node> GetNode(string id)
        {
            // Without a plugin, a new empty Node is returned rather than null.
            if (ClassObject == null) return Task.FromResult(new Node()); 
            object[] args = { id };
            return Task.FromResult((Node)Type.InvokeMember("GetNode", BindingFlags.InvokeMethod, null, ClassObject, args));
        }

        /// <summary>
        /// This method gets the path for an given node Id or local Id. 
        /// </summary>
        /// <param name="id">The node whose path to load.</param>
        /// <returns>Returns the path of a node with the given node Id or local Id.</returns>
        public Task<string> GetPath(string id)
        {
            // Without a plugin, an empty path is returned rather than null.
            if (ClassObject == null) return Task.FromResult(""); 
            object[] args = { id };
            return Task.FromResult(
                (string)Type.InvokeMember("GetPath", BindingFlags.InvokeMethod, null, ClassObject, args));
        }

        /// <summary>
        /// This method gets a list of databases.
        /// </summary>
        /// <returns>Returns an array of databases.</returns>
        public Task<Database[]> GetDatabases()
        {
            if (ClassObject == null) return Task.FromResult(new List<Database>().ToArray()); 
            object[] args = Array.Empty<object>();
            return Task.FromResult((Database[])Type.InvokeMember("GetDatabases", BindingFlags.InvokeMethod, null, ClassObject, args));
        }

        /// <summary>
        /// This method gets the index fields for a given node Id.
        /// </summary>
        /// <param name="id">The node whose index fields to load.</param>
        /// <returns>Returns an array index fields.</returns>
        public Task<IndexField[]> GetIndexFields(string id)
        {
            if (ClassObject == null) return Task.FromResult(new List<IndexField>().ToArray()); 
            object[] args = { id };
            return Task.FromResult((IndexField[])Type.InvokeMember("GetIndexFields", BindingFlags.InvokeMethod, null, ClassObject, args));
        }

        /// <summary>
        /// This method relay on GetIndexFields API method to set fields of the node.
        /// </summary>
        /// <param name="id">The node whose index fields to set.</param>
        /// <param name="label">The label to set.</param>
        /// <param name="value">The value of the label to set.</param>
        /// <returns>Returns the index fields of the node.</returns>
        public IndexField[] SetIndexFields(string id, string label, string value)
        {
            if (ClassObject == null) return new List<IndexField>().ToArray(); 
            object[] args = { id, label, value };
            return (IndexField[])Type.InvokeMember("SetIndexFields", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// This method gets object types for a given node Id.
        /// </summary>
        /// <param name="id">The node whose object types to load.</param>
        /// <returns>Returns an array of object types.</returns>
        public Task<ObjectType[]> GetObjectTypes(string id)
        {
            if (ClassObject == null) return Task.FromResult(new List<ObjectType>().ToArray());
            object[] args = { id };
            return Task.FromResult((ObjectType[])Type.InvokeMember("GetObjectTypes", BindingFlags.InvokeMethod, null, ClassObject, args));
        }

        /// <summary>
        /// This method gets object classes for a given node Id.
        /// </summary>
        /// <param name="id">The node whose object classes to load.</param>
        /// <returns>Returns an array of object classes.</returns>
        public ObjectClass[] GetObjectClasses(string id)
        {
            if (ClassObject == null) return new List<ObjectClass>().ToArray();
            object[] args = { id };
            return (ObjectClass[])Type.InvokeMember("GetObjectClasses", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// This method gets data sources.
        /// </summary>
        /// <returns>Returns an array of data sources.</returns>
        public DataSource[] GetDataSources()
        {
            if (ClassObject == null) return new List<DataSource>().ToArray();
            object[] args = Array.Empty<object>();
            return (DataSource[])Type.InvokeMember("GetDataSources", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// This method gets data sources.
        /// </summary>
        /// <param name="id">The node whose data source is to get data.</param>
        /// <returns>Returns an array of data source.</returns>
        public string[] GetData(string id)
        {
            if (ClassObject == null) return new List<string>().ToArray();
            object[] args = { id };
            return (string[])Type.InvokeMember("GetData", BindingFlags.InvokeMethod, null, ClassObject, args);
        }



        /// <summary>
        /// This method uploads a file to the provided node id resource.
        /// </summary>
        /// <param name="id">The destination node id.</param>
        /// <param name="name">The file display name.</param>
        /// <param name="type">The assumed mime type of the file.</param>
        /// <param name="path">File path to be uploaded.</param>
        /// <returns>{true} on success, {false} on failure.</returns>
        public Task<bool> Upload(string id, string name, string type, string path)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { id, name, type, path };
            // The plugin overload is chosen by InvokeMember from the runtime types of the
            // arguments. Four strings select the path-based Upload on the plugin.
            var result = Type.InvokeMember("Upload", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }

        /// <summary>
        /// This method uploads a file to the provided node id resource.
        /// </summary>
        /// <param name="id">The destination node id.</param>
        /// <param name="name">The file display name.</param>
        /// <param name="stream">The file stream.</param>
        /// <returns>{true} on success, {false} on failure.</returns>
        public Task<bool> Upload(string id, string name, Stream stream)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { id, name, stream };
            // Passing a Stream selects the plugin's stream-based Upload overload.
            var result = Type.InvokeMember("Upload", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }
        
        
        /// <summary>
        /// This method downloads a node resource as file.
        /// </summary>
        /// <param name="id">The node id of the resource.</param>
        /// <param name="path">The file path where to save the resource as file.</param>
        /// <returns>{true} on success, {false} on failure.</returns>
        public Task<bool> Download(string id, string path)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { id, path };
            var result = Type.InvokeMember("Download", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }

        /// <summary>
        /// This method downloads a node resource as file.
        /// </summary>
        /// <param name="id">The node id of the resource.</param>
        /// <param name="stream">The file stream where to save the resource as file.</param>
        /// <returns>{true} on success, {false} on failure.</returns>
        public Task<bool> Download(string id, Stream stream)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { id, stream };
            // Passing a Stream selects the plugin's stream-based Download overload.
            var result = Type.InvokeMember("Download", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }

        /// <summary>
        /// This method deletes an node resource.
        /// </summary>
        /// <param name="id">The id of the resource to delete.</param>
        /// <returns>{true} on success, {false} on failure.</returns>
        public Task<bool> Delete(string id)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { id };
            var result = Type.InvokeMember("Delete", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }

        /// <summary>
        /// This method returns uri link which should be opened in browser.
        /// </summary>
        /// <returns>Returns the authorization uri link as string.</returns>
        public string GetAuthorizationUrl()
        {
            if (ClassObject == null) return null;
            object[] args = Array.Empty<object>();
            return (string)Type.InvokeMember("GetAuthorizationUrl", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// This method performs the security token request
        /// - OAuth 2.0 implementation.
        /// </summary>
        /// <param name="request">The oAuth 2.0 request.</param>
        /// <returns>The OAuth 2.0 string response.</returns>
        public Task<string> ExchangeAuthorizationCode(string request)
        {
            // Without a plugin, this returns a null Task rather than a completed one, so an await
            // on it throws.
            if (ClassObject == null) return null;
            object[] args = { request };
            // This forwards to the plugin member named "GetAccessToken", not to one named after
            // this method.
            return (Task<string>)Type.InvokeMember("GetAccessToken", BindingFlags.InvokeMethod, null, ClassObject, args);
        }
        
        /// <summary>
        /// This method checks whether the access token parameter has expired.
        /// - OAuth 2.0 implementation.
        /// </summary>
        /// <param name="oauthString">The parameter string from oAuth response.</param>
        /// <returns>{true} when still valid, otherwise {false}.</returns>
        public bool CheckAccessToken(string oauthString)
        {
            if (ClassObject == null) return false;
            object[] args = { oauthString };
            var result = Type.InvokeMember("CheckAccessToken", BindingFlags.InvokeMethod, null, ClassObject, args);
            return result != null && (bool)result;
        }
        
        /// <summary>
        /// This method refreshes the security token request if not expired.
        /// - OAuth 2.0 implementation.
        /// </summary>
        /// <param name="oauthString">The oauth string.</param>
        /// <returns>Returns the OAuth string response if activated and when valid token exists, otherwise null.</returns>
        public Task<string> RefreshAccessToken(string oauthString)
        {
            // As with the token exchange, a missing plugin gives a null Task.
            if (ClassObject == null) return null;
            object[] args = { oauthString };
            return (Task<string>)Type.InvokeMember("RefreshAccessToken", BindingFlags.InvokeMethod, null, ClassObject, args);
        }

        /// <summary>
        /// This method provides capabilities for the API to disconnect all connections.
        /// </summary>
        /// <returns>Returns true on success, otherwise false on failure.</returns>
        public bool Release()
        {
            if (ClassObject == null) return false;
            object[] args = Array.Empty<object>();
            var result = Type.InvokeMember("Release", BindingFlags.InvokeMethod, null, ClassObject, args);
            return result != null && (bool)result;
        }

        ///<summary>
        /// This method performs action to the API to handle the configuration.
        ///</summary>
        /// <param name="configBuff">The initial config (if any).</param>
        /// <returns>The adapted config as xml string.</returns>
        public bool Setup(ref string configBuff)
        {
            if (ClassObject == null) return false;
            // InvokeMember writes by-ref results back into the argument array, so the updated
            // config is read from args[0] after the call.
            object[] args = { configBuff };
            var result = Type.InvokeMember("Setup", BindingFlags.InvokeMethod, null, ClassObject, args);
            configBuff = (string)args[0];
            // The config buffer is updated even when the plugin reports failure.
            return result != null && (bool)result;
        }

        /// <summary>
        /// This method performs action to the API to handle the configuration.
        /// </summary>
        /// <returns>The config instance with the set config parameters.</returns>
        public Task<Config> Setup()
        {
            // Without a plugin, a null Task is returned. The plugin's Setup must return a
            // Task<Config> for the cast to succeed.
            if (ClassObject == null) return null;
            object[] args = Array.Empty<object>();
            try
            {
                var result = Type.InvokeMember("Setup", BindingFlags.InvokeMethod, null, ClassObject, args);
                return (Task<Config>)result;
            }
            catch (TargetInvocationException e) when (e.InnerException is ICException)
            {
                Logger.TraceException(e.InnerException);
            }

            return null;
        }

        /// <summary>
        /// This method performs action to the API to handle the configuration.
        /// </summary>
        /// <returns>The config instance with the set config parameters.</returns>
        public Task<Config> Setup(string path)
        {
            // The single string argument selects the plugin's path-based Setup overload.
            if (ClassObject == null) return null;
            object[] args = { path };
            try
            {
                var result = Type.InvokeMember("Setup", BindingFlags.InvokeMethod, null, ClassObject, args);
                return (Task<Config>)result;
            }
            catch (TargetInvocationException e) when (e.InnerException is ICException)
            {
                Logger.TraceException(e.InnerException);
            }

            return null;
        }

        /// <summary>
        /// This method performs the validity check.
        /// </summary>
        /// <returns>Returns true if connector is registered, otherwise returns false.</returns>
        public bool IsRegistered()
        {
            if (ClassObject == null) return false;
            object[] args = Array.Empty<object>();
            var result = Type.InvokeMember("IsRegistered", BindingFlags.InvokeMethod, null, ClassObject, args);
            return result != null && (bool)result;
        }
        
        /// <summary>
        /// This method performs the registration for the connector.
        /// </summary>
        /// <returns>Returns true on success registration, otherwise false on failed or canceled process.</returns>
        public bool Register()
        {
            if (ClassObject == null) return false;
            object[] args = Array.Empty<object>();
            var result = Type.InvokeMember("Register", BindingFlags.InvokeMethod, null, ClassObject, args);
            return result != null && (bool)result;
        }

        /// <summary>
        /// This method sets the filed to this agent.
        /// </summary>
        /// <param name="label">The label to set.</param>
        /// <param name="value">The accompanied value.</param>
        public void SetField(string label, string value)
        {
            if (ClassObject == null) return;
            object[] args = { label, value };
            Type.InvokeMember("SetField", BindingFlags.InvokeMethod, null, ClassObject, args);
        }
        /// <summary>
        /// This method adds a field (container) to the current node.
        /// </summary>
        /// <param name="currentType">The field type name of the container.</param>
        /// <param name="currentName">The field display name of the container.</param>
        public void AddField(string currentType, string currentName)
        {
            if (ClassObject == null) return;
            object[] args = { currentType, currentName };
            Type.InvokeMember("AddField", BindingFlags.InvokeMethod, null, ClassObject, args);
        }
        /// <summary>
        /// This method adds a signal .
        /// </summary>
        /// <param name="currentType">The field type name that serves as the history main node.</param>
        /// <param name="currentName">The signal text.</param>
        public Task<bool> AddSignal(string currentType, string currentName)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { currentType, currentName };
            var result = Type.InvokeMember("AddSignal", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }
        /// <summary>
        /// This method adds a file to current node.
        /// </summary>
        /// <param name="currentType">The field type name of the container.</param>
        /// <param name="currentName">The field display name of the container.</param>
        /// <param name="file">The file path to add.</param>
        public async Task<bool> AddObject(string currentType, string currentName, string file)
        {
            if (ClassObject == null) return await Task.FromResult(false);
            object[] args = { currentType, currentName, file };
            // The plugin returns a task whose result type is not known at compile time, so it is
            // awaited as a plain Task.
            Task result = (Task)Type.InvokeMember("AddObject", BindingFlags.InvokeMethod, null, ClassObject, args);
            if (result == null) return false;
            await result;
            // The boolean result is read through reflection. A non-generic Task has no Result
            // property and is reported as false.
            System.Reflection.PropertyInfo resultProperty = result.GetType().GetProperty("Result");
            if (resultProperty == null) return false;
            var b = resultProperty.GetValue(result);
            // A null or missing result counts as failure.
            return b != null && (bool)b;
        }
        /// <summary>
        /// This method adds the instance of a file to current node.
        /// </summary>
        /// <param name="currentType">The field type name of the container.</param>
        /// <param name="currentName">The field display name of the container.</param>
        /// <param name="instance">The stream object instance to add.</param>
        public Task<bool> AddObject(string currentType, string currentName, object instance)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { currentType, currentName, instance };
            // An object argument that is not a string makes InvokeMember pick the plugin's
            // instance-based AddObject overload.
            var result = Type.InvokeMember("AddObject", BindingFlags.InvokeMethod, null, ClassObject, args);
            // This overload expects the plugin to return a bool directly, not a task.
            return Task.FromResult(result != null && (bool)result);
        }

        /// <summary>
        /// This method executes/performs the connection to the system.
        /// </summary>
        /// <param name="path">A valid positionable path within the system.</param>
        /// <returns>Returns true on success.</returns>
        public Task<bool> Execute(string path)
        {
            if (ClassObject == null) return Task.FromResult(false);
            object[] args = { path };
            // The plugin call runs synchronously, and its result is wrapped in an already
            // completed task.
            var result = Type.InvokeMember("Execute", BindingFlags.InvokeMethod, null, ClassObject, args);
            return Task.FromResult(result != null && (bool)result);
        }
    }
}
