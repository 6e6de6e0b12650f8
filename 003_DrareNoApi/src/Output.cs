namespace DrareNo.Api
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <remarks/>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
	public class Output : Core
	{
		/// <summary>
		/// Creates an instance of the assembly engine api
		/// </summary>
		/// <remarks></remarks>
		public Output() : base() { this.Api = ".OutputApi"; }

		/// <summary>
		/// Loads the specified configuration in the selection mode.
		/// </summary>
		/// <param name="iniFile">path/filename read configuration</param>
		/// <param name="logFile">path/filename write log to</param>
		/// <param name="trace">trace level</param>
		/// <returns>true to continue or false if this was not successful or no more connections are allowed. See the last error in such case.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool Initialize(string iniFile, string logFile, string trace)
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { iniFile, logFile, trace };
			object result = Type.InvokeMember("Initialize", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Loads the specified configuration in the selection mode.
		/// </summary>
		/// <param name="iniFile">binary read configuration</param>
		/// <param name="logFile">path/filename write log to</param>
		/// <param name="trace">trace level</param>
		/// <returns>true to continue or false if this was not successful or no more connections are allowed. See the last error in such case.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool InitializeFromBuffer(string iniFile, string logFile, string trace)
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { iniFile, logFile, trace };
			// The engine receives the configuration content in iniFile itself, not a path to it.
			object result = Type.InvokeMember("InitializeFromBuffer", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Close all open connections of an assembly api instance.
		/// This should finally be used to close all connections.
		/// </summary>
		/// <returns>true to continue or false if this was not successful.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool Release()
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { };
			object result = Type.InvokeMember("Release", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Close all open connections of an assembly api instance.
		/// </summary>
		/// <returns>true to continue or false if this was not successful.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool CloseConnections()
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { };
			// This calls the same engine member as Release, so the two methods behave the same.
			object result = Type.InvokeMember("Release", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Displays the global settings dialog.
		/// </summary>
		/// <param name="configBuff">buffer to provide current settings and to return the modified settings</param>
		/// <returns>true on success and false on error or if no settings were changed.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool Setup(ref string configBuff)
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { configBuff };
			// The engine may replace arguments[0] through a by-reference parameter. Copying it
			// back is what makes configBuff return the changed settings.
			object result = Type.InvokeMember("Setup", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			configBuff = (string) arguments[0];
			return ((bool)result);
		}

		/// <summary>
		/// Displays the global settings dialog.
		/// </summary>
		/// <returns>true on success and false on error or if no settings were changed.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool Setup()
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { };
			try
			{
				object result = Type.InvokeMember("Setup", BindingFlags.InvokeMethod, null, ClassObject, arguments);
				return ((bool)result);
			}
			catch (TargetInvocationException e) when (e.InnerException is ICException ex)
			{
				// operation not supported
				switch (ex.Code)
				{
					// Every ICException code is only traced, and the method then reports false.
					default:
						Logger.TraceException(ex);
						break;
				}
			}

			return false;
		}

		/// <summary>
		/// Check if the output driver is registered to the output.
		/// </summary>
		/// <returns>true on success and false on error.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool IsRegistered()
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { };
			object result = Type.InvokeMember("IsRegistered", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Register the output driver to the output
		/// </summary>
		/// <returns>true on success and false on error.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool Register()
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { };
			object result = Type.InvokeMember("Register", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Sets the value of a specific field in the output file.
		/// The setting is kept until next "Commit".
		/// </summary>
		/// <param name="label">image tag of the field (case insensitive) or the predefined destination type (scan, copy, ...).</param>
		/// <param name="value">value of label</param>
		/// <remarks></remarks>
		public void SetField(string label, string value)
		{
			if (ClassObject == null) return;

			// invoke
			object[] arguments = { label, value };
			Type.InvokeMember("SetField", BindingFlags.InvokeMethod, null, ClassObject, arguments);
		}

		/// <summary>
		/// Adds a free typed raw field to the object.
		/// </summary>
		/// <param name="currentType">type of the input given in the file</param>
		/// <param name="currentName">name of the object from the host</param>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public void AddField(string currentType, string currentName)
		{
			if (ClassObject == null) return;

			// invoke
			object[] arguments = { currentType, currentName };
			Type.InvokeMember("AddField", BindingFlags.InvokeMethod, null, ClassObject, arguments);
		}

		/// <summary>
		/// Adds a signal to the object.
		/// </summary>
		/// <param name="currentType">type of the signal given in the input file</param>
		/// <param name="currentName">name of the object from the host</param>
		/// <returns>true on success and false on error</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool AddSignal(string currentType, string currentName)
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { currentType, currentName };
			object result = Type.InvokeMember("AddSignal", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Adds free typed raw image or signal data to the object
		/// </summary>
		/// <param name="currentType">type of the input given in the file</param>
		/// <param name="currentName">name of the object from the host</param>
		/// <param name="files">raw encoded image or signal</param>
		/// <returns>true on success or false on error</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool AddObject(string currentType, string currentName, IEnumerable<String> files)
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { currentType, currentName, files };
			// Late binding chooses between the engine's AddObject overloads by the runtime
			// argument type. A null third argument may match either overload.
			object result = Type.InvokeMember("AddObject", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool) result);
		}

		/// <summary>
		/// Adds free typed raw image or signal data to the hub database
		/// </summary>
		/// <param name="currentType">type of the input given in the file</param>
		/// <param name="currentName">name of the object from the host</param>
		/// <param name="instance">instance to the object (class) which contains the raw encoded image or signal</param>
		/// <returns>true on success or false on error</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool AddObject(string currentType, string currentName, Object instance)
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { currentType, currentName, instance };
			object result = Type.InvokeMember("AddObject", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}

		/// <summary>
		/// Executes the engine startup process
		/// </summary>
		/// <param name="path">path to .exe file of main program</param>
		/// <returns>true to continue or false if this was not successful.</returns>
		/// <remarks>GetLastError() should be used for error handling in any case.</remarks>
		public bool Execute(string path)
		{
			if (ClassObject == null) return false;

			// invoke
			object[] arguments = { path };
			object result = Type.InvokeMember("Execute", BindingFlags.InvokeMethod, null, ClassObject, arguments);
			return ((bool)result);
		}
	}
}
