namespace DrareNo.Api
{
	using System;
	using System.IO;
	using System.Reflection;

	/// <remarks/>
	public class Core
	{
		#region Protected members

		/// <summary>
		/// Common data access variables
		/// </summary>
		protected Assembly Assembly;

		/// <summary>
		/// Common data access variables
		/// </summary>
		protected Type Type;

		/// <summary>
		/// Common data access variables
		/// </summary>
		internal Object ClassObject;

		/// <summary>
		/// Common data access variables
		/// </summary>
		protected string Path;

		/// <summary>
		/// Common data access variables
		/// </summary>
		protected string BaseDirectory;

		/// <summary>
		/// Common data access variables
		/// </summary>
		protected string Api;

		/// <summary>
		/// device error status
		/// </summary>
		protected ErrorMessage Error = new ErrorMessage();

		#endregion Protected members

		/// <summary>
		/// Creates an instance of the assembly engine api
		/// </summary>
		/// <remarks></remarks>
		public Core()
		{
			// Every new instance adds its own handlers to the shared AppDomain, and nothing here
			// removes them, so each Core object keeps resolving and logging for the life of the
			// process.
			var domain = AppDomain.CurrentDomain;
			domain.AssemblyResolve += OnAssemblyResolve;
			domain.UnhandledException += OnUnhandledException;
		}

		/// <summary>
		/// Method for loading an assembly file into the appdomain.
		/// </summary>
		/// <param name="file">path to the .net assembly file</param>
		/// <returns>true on success and false otherwise</returns>
		/// <remarks></remarks>
		public bool Load(string file)
		{
			// Collects the message of each failed load attempt so that Error.Message can list all
			// of them when every attempt fails.
			var message = "";

			// get path
			Path = GetPath(file);
			// GetPath returns null whenever the file does not exist at the chosen location, so
			// this branch covers missing files as well as empty input.
			if (string.IsNullOrEmpty(Path))
			{
				// file not found
				Error.Level = ErrorLevel.Error;

				Error.Code = ErrorCode.FileNotFound;
				Error.Text = "File not found";
				Error.Message = "Assembly file '" + file + "' was not found.";

				Log(ErrorLevel.Error, "Api.Core.Load::FileNotFound(\"" + file + "\")");

				return false;
			}

			// reset
			Assembly = null;
			ClassObject = Type = null;
			// The load attempts form a chain: Load by name, then LoadFile, then LoadFrom, then
			// loading the raw bytes. Each later step runs only when the one before it has thrown.
			try
			{
				// Assembly::Load
				AssemblyName assemblyName = AssemblyName.GetAssemblyName(Path);
				// Loading by AssemblyName places the assembly in the default load context, so its
				// dependencies can be bound there the usual way.
				Assembly = Assembly.Load(assemblyName);

				Logger.TraceVerbose("Api.Core.Load::Assembly.Load(\"" + Path + "\"): success");
			}
			catch (Exception exception)
			{
				Error.Level = ErrorLevel.Error;
				Error.Code = ErrorCode.InternalError;

				// load failed
				Error.Text = "Load failed";

				// exception
				message += "Assembly.Load: " + exception.Message;

				Log(ErrorLevel.Error, "Api.Core.Load::Assembly.Load(\"" + Path + "\")", exception);

				// LoadFile loads this exact file without probing, which can succeed when binding
				// by name fails.
				try
				{
					// reset
					ClassObject = Type = null;

					// Assembly::LoadFile
					Assembly = Assembly.LoadFile(Path);
					Logger.TraceVerbose("Api.Core.Load::Assembly.LoadFile('" + Path + "'): success");
				}
				catch (Exception e)
				{
					// exception
					message += "\nAssembly.LoadFile: " + e.Message;

					Log(ErrorLevel.Error, "Api.Core.Load::Assembly.LoadFile(\"" + Path + "\")", e);

					// LoadFrom uses the load-from context, so dependencies that sit next to the
					// file can be found.
					try
					{
						// reset
						ClassObject = Type = null;

						// Assembly::Load
						Assembly = Assembly.LoadFrom(Path);
						Logger.TraceVerbose("Api.Core.Load::Assembly.LoadFrom(\"" + Path + "\"): success");
					}
					catch (Exception exc)
					{
						// exception
						message += "\nAssembly.LoadFrom: " + exc.Message;

						Log(ErrorLevel.Error, "Api.Core.Load::Assembly.LoadFrom(\"" + Path + "\")", exc);

						// The last resort loads the file as a byte image. The result has no
						// location on disk.
						try
						{
							// reset
							ClassObject = Type = null;

							// Assembly::Load from binary image
							byte[] rawAssembly = File.ReadAllBytes(Path);
							Assembly = AppDomain.CurrentDomain.Load(rawAssembly);

							Log(ErrorLevel.Info, "Core.Load::AppDomain.CurrentDomain.Load(\"" + Path + "\"): success");
						}
						catch (Exception ex)
						{
							// exception
							message += "\nAppDomain.CurrentDomain.Load: " + ex.Message;
							Log(ErrorLevel.Error, "Api.Core.Load::AppDomain.CurrentDomain.Load(\"" + Path + "\")", ex);
						}
					}
				}

				// load failed
				Error.Message = message;
				// The type lookup below runs when one of the fallbacks loaded the assembly.
				if (Assembly == null) return false;
			}

			// do not continue if the assembly could not be loaded
			// load types of this assembly
			try
			{
				// GetTypes throws ReflectionTypeLoadException when any type fails to load, and the
				// catch below reports that as a CreateInstance failure.
				foreach (Type type in Assembly.GetTypes())
				{
					// Only classes whose full name ends with the Api suffix are instantiated. With
					// Api ".ConfigApi", a type X.ConfigApi matches, but X.ConfigApiHelper does
					// not.
					if (!type.IsClass) continue;
					// EndsWith uses the current culture for comparison, and Api must be set by the
					// subclass beforehand, because a null Api makes this call throw.
					if (type.FullName != null && !type.FullName.EndsWith(Api))
						continue;

					// The loop does not stop at the first match, so when several types match, the
					// last one wins and each match is instantiated and given the base directory.
					Type = type;

					// create an instance of this class
					ClassObject = Activator.CreateInstance(type);
					Logger.TraceVerbose($"Api.Core.Load::Activator.CreateInstance(\"{type}\"): success");

					// set base directory
					if (!string.IsNullOrEmpty(BaseDirectory))
					{
						// Passes the stored base directory on to the new engine object straight
						// after it is created, so the engine and this resolver look in the same
						// folder.
						SetParameter("baseDirectory", BaseDirectory);
					}
				}

				// False here means no class in the assembly matched the Api suffix. Error is not
				// updated in that case.
				return (ClassObject != null);
			}
			catch (Exception exception)
			{
				Error.Level = ErrorLevel.Error;
				Error.Code = ErrorCode.InternalError;

				// create instance failed
				Error.Text = "CreateInstance failed";
				Error.Message = "Activator.CreateInstance: " + exception.Message;

				Log(ErrorLevel.Error, "Api.Core.Load::Activator.CreateInstance failed", exception);
			}

			return false;
		}

		/// <summary>
		/// Set optional parameters
		/// </summary>
		/// <param name="label">parameter identifier</param>
		/// <param name="value">value of parameter to be set</param>
		/// <returns></returns>
		/// <remarks>
		/// "baseDirectory" is also kept locally to resolve assembly files.
		/// </remarks>
		public bool SetParameter(string label, string value)
		{
			// The base directory is stored even before an engine is loaded, so it is applied to
			// GetPath and to the next Load.
			if (label.Equals("baseDirectory", StringComparison.InvariantCultureIgnoreCase))
			{
				Log(ErrorLevel.Info, "Api.Core.SetParameter:: \"baseDirectory\" -> (\"" + value + "\")");
				BaseDirectory = value;
			}

			// Every parameter other than baseDirectory is dropped with false when no engine object
			// exists.
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { label, value };
			// Late binding by name means a missing or mismatched SetParameter method on the engine
			// throws MissingMethodException. Exceptions the engine throws arrive wrapped in
			// TargetInvocationException.
			object result = Type.InvokeMember("SetParameter", BindingFlags.InvokeMethod, null, ClassObject, arguments);

			// done
			return ((bool)result);
		}

		/// <summary>
		/// Get Last error Code and Message generated by any operation.
		/// </summary>
		/// <returns></returns>
		/// <remarks></remarks>
		public ErrorMessage GetLastError()
		{
			// The local Error is only reported while no engine is loaded. Once an engine exists,
			// errors recorded locally in Load are no longer visible through this method.
			if (ClassObject == null) return Error;

			// invoke
			object[] argument = new object[] { };
			object result = Type.InvokeMember("GetLastError", BindingFlags.InvokeMethod, null, ClassObject, argument);
			return ((ErrorMessage)result);
		}

		/// <summary>
		/// Clear the error stored.
		/// </summary>
		/// <remarks></remarks>
		public void ClearLastError()
		{
			// Without an engine, clearing means replacing the local error record with a new one.
			if (ClassObject == null)
			{
				Error = new ErrorMessage();
				return;
			}

			// invoke
			object[] argument = new object[] { };
            Type.InvokeMember("ClearLastError", BindingFlags.InvokeMethod, null, ClassObject, argument);
		}

		#region Internal members

		/// <summary>
		/// Internal error logging.
		/// </summary>
		internal static void Log(ErrorLevel errorLevel, string errorTitle, Exception ex = null)
		{
			// Logging must never throw back into its caller. Failures are sent to the trace
			// instead, and the finally block traces the entry in every case.
			try
			{
				String errorMessage = null;
				if (ex != null)
				{
					// build message from exception
					errorMessage = ex.ToString();

					// include inner exceptions
					for (var innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
					{
						// ex.ToString() already includes the inner exceptions, so they appear
						// twice in the log text.
						errorMessage += string.Format("\n{0}", innerException);
					}
				}

				String path = Tools.GetLogFile();
				// With no log file configured, only the trace output in the finally block is
				// written.
				if (path == null) return;

				Logger.WriteLog(path, errorLevel, errorTitle, errorMessage);
			}
			catch(Exception ex2)
			{
				Logger.TraceException(ex2);
			}
			finally
			{
				Logger.TraceLog(errorLevel, ErrorCode.UnknownError, errorTitle, null);
				if(ex != null) {
					Logger.TraceException(ex);
				}
			}
		}

		/// <summary>
		/// Assembly file resolver.
		/// </summary>
		private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			// result
			Assembly assembly = null;

			// Returning null lets the runtime carry on with its normal failure for names this
			// resolver cannot handle.
			if (args?.Name == null)
			{
				Log(ErrorLevel.Warning, "Api.Core.OnAssemblyResolve::Invalid arguments");
				return null;
			}

			// strip attributes
			int i = args.Name.IndexOf(',');
			// A name with no comma is taken as a plain file name and is looked up exactly as
			// given, without adding .dll.
			if (i < 0)
			{
				// without attributes just resolve the assembly file
				String path = GetPath(args.Name);
				if (String.IsNullOrEmpty(path))
				{
					return null;
				}

				try
				{
					assembly = Assembly.LoadFile(path);
					Log(ErrorLevel.Info, "Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"" + args.Name + "\"): success");
					return assembly;
				}
				catch (Exception exception)
				{
					Log(ErrorLevel.Error, "Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"" + args.Name + "\")", exception);
				}

				return assembly;
			}

			// load assembly file
			string assemblyPath = GetPath(args.Name.Substring(0, i) + ".dll");
			if (String.IsNullOrEmpty(assemblyPath))
			{
				return assembly;
			}

			try
			{
				// The file at the resolved path is loaded whatever its version, so the first file
				// found satisfies any requested version.
				assembly = Assembly.LoadFile(assemblyPath);

				Log(ErrorLevel.Info, "Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"" + assemblyPath + "\"): success");
				return assembly;
			}
			catch (Exception exception)
			{
				Log(ErrorLevel.Error, "Api.Core.OnAssemblyResolve::Assembly.LoadFile(\"" + assemblyPath + "\")", exception);
			}

			return assembly;
		}

		/// <summary>
		/// Helper to get full path of given file.
		/// </summary>
		/// <param name="file">file to locate</param>
		/// <returns>full path or null if not found</returns>
		private string GetPath(string file)
		{
			var path = file;

			try
			{
				// Once a base directory is set, it is the only place searched. The application
				// folder, the registry and the assembly's own folder are skipped.
				if (BaseDirectory != null)
				{
					path = System.IO.Path.Combine(BaseDirectory, file);
				}
				else if (!File.Exists(path) || !System.IO.Path.IsPathRooted(path))
				{
					// A rooted path to a file that exists is used as it is. Anything else is tried
					// against the application base directory first.
					path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
					if (!File.Exists(path))
					{
						// check the registry
						using (var key = Tools.GetRegKey())
						{
							if (key != null)
							{
								// The registry value is expected to be a folder. A missing value
								// yields just the file name, which is then relative to the current
								// directory.
								path = (string)key.GetValue("Path") ?? "";
								if (!path.EndsWith("/") && !path.EndsWith("\\"))
								{
									path += "\\";
								}

								path += file;
							}
						}

						// fallback to legacy location
						if (!File.Exists(path))
						{
							// CodeBase gives a URI; LocalPath undoes its escaping.
							path = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
							if (path != null) path = System.IO.Path.Combine(path, file);
						}
					}
				}
			}
			catch (Exception exc)
			{
				Logger.TraceException(exc);
				Log(ErrorLevel.Info, "Api.Core.GetPath:: exception occured while getting path.");
			}

			// Every branch ends at this single existence check, so the caller gets either a path
			// to a file that exists or null.
			if (File.Exists(path))
			{
				Logger.TraceVerbose("Api.Core.GetPath:: success -> returns path \"" + path + "\".");
				return path;
			}
			else
			{
				Logger.TraceVerbose("Api.Core.GetPath:: path \"" + path + "\" not found.");
				return null;
			}
		}

		/// <summary>
		/// Unhandled exception event loggging
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			// An exception object that is not an Exception makes the cast produce null rather than
			// fail.
			Logger.TraceException((Exception) args.ExceptionObject);
		}
		#endregion Internal members
	}
}
