/*
 * Base for output connectors. It sets up Config from a file, an XML buffer or a connection, then
 * turns input into calls to the abstract AddObject and the virtual AddSignal. Execute either
 * parses an XML file, where field elements feed SetField, object elements with file children feed
 * AddObject and signal elements feed AddSignal, or, when the path is not an existing file, walks a
 * folder tree in which each index.txt describes one object. One of the Initialize methods must run
 * first, because AddField, AddObject and Execute return early when Config is not initialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace DrareNo
{
	public abstract class OutputBaseApi : BaseApi
    {
		/// overrides
		internal bool Registered = false;

		/// <summary>
		/// Called from the constructor, and again whenever SoftwareKey is set through SetParameter.
		/// </summary>
		internal abstract bool CheckSoftwareKey();
		
        public abstract bool Setup();
		public abstract bool AddObject(string currentType, string currentName, IEnumerable<string> files);
		
		/// extra fields
		internal Dictionary<String, String> Fields = new Dictionary<string, string>();

		/// extra methods
        protected OutputBaseApi()
        {
            try
            {
                CheckSoftwareKey();
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Info, ErrorCode.LicenceKeyLimitationReached, ex.Message);
            }
        }

        #region Exported methods

    	public override bool SetParameter(string label, string value)
        {
            // Config stores the parameter first, so CheckSoftwareKey sees the new key. The key
            // check runs whether or not Config accepted the label, and the value returned is
            // Config's result.
            bool ret = Config.SetParameter(label, value);

            if ("SoftwareKey".Equals(label, StringComparison.InvariantCultureIgnoreCase))
            {
                CheckSoftwareKey();
            }
            return ret;
        }
        
		/// <summary>
		/// A failed check is logged at Error level, so GetLastError then reports
		/// ClassNotInitialized.
		/// </summary>
		internal bool IsInitialized()
        {
            if (Config.IsInitialized() == false)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.ClassNotInitialized, "Call the Initialize method first!");
                return false;
            }
            return true;
        }
		
		public bool IsRegistered()
		{
			return Registered;
		}

        /// <summary>
        /// Config.Init and InitTrace catch their own failures, so this returns true even when the
        /// file could not be loaded. The closing Info entry also replaces the Missing configuration
        /// warning in Error when no error is pending. The trace file is loaded only when a path is
        /// given.
        /// </summary>
        public bool Initialize(string iniFile, string logFile, string trace)
        {
            try
            {
                Config.Init(iniFile);
                Config.LogFile = logFile;
				if (!String.IsNullOrEmpty(trace)) {
	                Config.InitTrace(trace);
				}
                Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("OutputApi.Initialize {0} {1} {2}", iniFile, logFile, trace));
                return true;
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.InitFailed, string.Format("OutputApi.Initialize failed file={0}", iniFile), ex);
            }
            return false;
        }

        /// <summary>
        /// The first argument is the XML text itself, handed to Config.InitFromBuffer rather than
        /// treated as a path; it is also copied whole into the log entry.
        /// </summary>
        public bool InitializeFromBuffer(string iniFile, string logFile, string trace)
        {
            try
            {
                Config.InitFromBuffer(iniFile);
                Config.LogFile = logFile;
				if (!String.IsNullOrEmpty(trace)) {
	                Config.InitTrace(trace);
				}
                Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("OutputApi.InitializeFromBuffer {0} {1} {2}", iniFile, logFile, trace));
                return true;
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.InitFailed, "OutputApi.InitializeFromBuffer failed", ex);
            }
            return false;
        }
		
        internal bool InitializeFromConfig(Config.IConnection connection, string logFile, string trace)
        {
            try
            {
                Config.InitFromConfig(connection);
                Config.LogFile = logFile;
				if (!String.IsNullOrEmpty(trace)) {
	                Config.InitTrace(trace);
				}
                // The connection appears in the log through its ToString.
                Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("OutputApi.InitializeFromConfig {0} {1} {2}", connection, logFile, trace));
                return true;
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.InitFailed, "OutputApi.InitializeFromConfig failed", ex);
            }
            return false;
        }

        public bool CloseConnections()
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, "CloseConnections");
            return Config.CloseConnections();
        }	

		/// <summary>
		/// ConfigurationXml is filled only when WriteConfig writes to memory, so this can return
		/// null even after initialization; an uninitialized Config gives an empty string and
		/// records an Error entry.
		/// </summary>
		internal string GetConfigXml() {
            if (IsInitialized() == false)
            {
                return string.Empty;
            }
			return Config.ConfigurationXml;
		}
		
        /// <summary>
        /// Pass a non-null configBuffer to receive the configuration XML after a successful Setup.
        /// Example: configBuffer "" with Setup returning true gets the result of GetConfigXml,
        /// while Setup returning false leaves it "". A null configBuffer is left untouched.
        /// </summary>
        public bool Setup(ref string configBuffer)
        {
			var ret = Setup();
			if (configBuffer!=null & ret) {
				configBuffer = GetConfigXml();
			}
			return ret;
        }

        /// <summary>
        /// Works before initialization as well; only the log entry uses Config.
        /// </summary>
        public void SetField(string label, string value)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("OutputApi.SetField {0} {1}", label, value));
			Fields[label] = value;
        }

        /// <summary>
        /// Finds the type by exact, case-sensitive name and creates it if it is absent, then does
        /// the same for the field when a name is given; an empty name only registers the type.
        /// Repeated calls never add an entry twice.
        /// </summary>
        public void AddField(string currentType, string currentName)
        {
            if (IsInitialized() == false)
            {
                return;
            }
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("OutputApi.AddField {0} {1}", currentType, currentName));
			Base.Type type = Config.Types.Find(t => t.Name.Equals(currentType));
			if (type==null)
			{
				type = new Base.Type(currentType);
				Config.Types.Add(type);
			}
			if (!string.IsNullOrEmpty(currentName))
			{
				Base.Field field = type.Fields.Find(f => f.Label.Equals(currentName));
				if (field==null)
				{
					field = new Base.Field(currentName);
					type.Fields.Add(field);
				}
            }
        }

        /// <summary>
        /// An object[] is converted element by element, with non-strings becoming null, so {"a", 5}
        /// gives {"a", null}. A single string becomes a one-element array. Any other value, null
        /// included, returns false without calling the abstract overload. The string[] binds to the
        /// IEnumerable&lt;string&gt; overload, not back to this one.
        /// </summary>
        public bool AddObject(string currentType, string currentName, object instance)
        {
            if (IsInitialized() == false)
            {
                return false;
            }
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("OutputApi.AddObject {0} {1}", currentType, currentName));
            var ss = instance as object[];
            if (ss != null)
            {
                var n = ss.Length;
                var a = new string[n];
                for (var i = 0; i < n; i++)
                {
                    a[i] = ss[i] as string;
                }
                return AddObject(currentType, currentName, a);
            }
            var s = instance as string;
            return (s != null) && AddObject(currentType, currentName, new []{s});
        }
		
		/// <summary>
		/// Returns true here, so signals are accepted and dropped unless a subclass overrides this.
		/// </summary>
		public virtual bool AddSignal(string currentType, string currentName)
		{
		    return true;
		}
		
		/// <summary>
		/// A path that is not an existing file is treated as a folder to walk, but the walk starts
		/// at Path.GetDirectoryName(path). Example: "C:\in\" walks C:\in, while "C:\in" walks C:\.
		/// </summary>
		public bool Execute(string path)
        {
            if (IsInitialized() == false)
            {
                return false;
            }
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("OutputApi.Execute {0}", path));

            if (!File.Exists(path))
            {
                try
                {
                    // Recurse returns true unless it throws; the result AddObject gives for each
                    // folder is not checked.
                    return Recurse(Path.GetDirectoryName(path));
                }
                catch (System.Exception ex)
                {
                    Config.Log(ErrorLevel.Error, ErrorCode.NotFound, "Folder not found", ex);
                    return false;
                }
            }
			
            try
            {
                var readerSettings = new XmlReaderSettings
                    {
                        ConformanceLevel = ConformanceLevel.Fragment,
                        IgnoreWhitespace = true,
                        IgnoreComments = true
                    };
                // Fragment conformance allows several top-level elements in the file.
                var xmlReader = XmlReader.Create(@path, readerSettings);
                bool ret;
                // The DOM path stops at the first field, object or signal handler that returns
                // false. The streaming path ignores AddObject results and stops only on a failed
                // AddSignal.
                if (Config.XmlDom)
                {
                    var xmlDocument = new XmlDocument();
                    xmlDocument.Load(xmlReader);
                    ret = Parse(xmlDocument.DocumentElement);
                }
                else
                {
                    ret = Parse(xmlReader);
                }
                xmlReader.Close();
                return ret;
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.BadXml, "Invalid xml", ex);
                return false;
            }
        }
		
		/// <summary>
		/// Each folder holding index.txt becomes one object. Its type and name come from the System
		/// section, defaulting to "object" and the folder name, and every key of that section, type
		/// and name included, is passed to SetField first. Folders without index.txt add nothing
		/// but are still searched, depth-first.
		/// </summary>
		private bool Recurse(string path)
		{
            var currentFolder = new DirectoryInfo(path);
			
            // The path is joined with a backslash.
            var index = path + @"\index.txt";
            if (File.Exists(index))
            {
                var type = Ini.GetStringValue(index, "System", "type");
                var name = Ini.GetStringValue(index, "System", "name");
                if (name.Length<1)
                {
                    name = Path.GetFileName(path);
                }
                if (type.Length<1)
                {
                    type = "object";
                }
                
				foreach (var key in Ini.GetKeys(index, "System"))
				{
					var value = Ini.GetStringValue(index, "System", key);
                    Logger.TraceVerbose("SetField: {0} = {1}", key, value);
				    SetField(key, value);
				}
				var ifiles = new List<string>();
                foreach (var file in currentFolder.GetFiles())
				{
				    // Skips index.txt and thumbs.db, compared without regard to case. Every other
				    // file directly in the folder goes into the object, but none from its
				    // subfolders.
				    if (!(string.Compare("index.txt", file.Name, StringComparison.OrdinalIgnoreCase) != 0 && string.Compare("thumbs.db", file.Name, StringComparison.OrdinalIgnoreCase) != 0)) continue;
				    Logger.TraceVerbose("AddFile: {0}", path);
				    ifiles.Add(file.FullName);
				}
				
                Logger.TraceVerbose("AddObject: {0} {1} {2}", type, name, path);
                AddObject(type, name, ifiles);
            }

            foreach (var folder in currentFolder.GetDirectories())
            {
                Recurse(folder.FullName);
            }

			return true;			
		}

		/// <summary>
		/// Handles field, object and signal elements, and otherwise descends into element children.
		/// A missing label, name or type attribute throws, which Execute reports as BadXml.
		/// </summary>
		private bool Parse(XmlNode xml)
		{
            if (String.Compare(xml.Name, "field", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (xml.Attributes != null)
                {
                    var label = xml.Attributes["label"].Value;
                    var value = xml.InnerText;
                    Logger.TraceVerbose("SetField: {0} = {1}", label, value);
                    SetField(label, value);
                }
                return true;
            }
			
            if (String.Compare(xml.Name, "object", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (xml.Attributes != null)
                {
                    var name = xml.Attributes["name"].Value;
                    var type = xml.Attributes["type"].Value;
				    var files = new List<string>();
                    foreach (XmlNode child in xml.ChildNodes)
                    {
                        if (child.NodeType == XmlNodeType.Element && String.Compare(child.Name, "file", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var value = child.InnerText;
                            try
                            {
                                // Relative file paths resolve against the process's current
                                // directory. A file that does not exist ends the whole parse with
                                // NotFound before AddObject is called.
                                value = Path.GetFullPath(value);
                                Logger.TraceVerbose("AddFile: {0}", value);
                                if (!File.Exists(value))
                                {
                                    throw new System.Exception(value);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Config.Log(ErrorLevel.Error, ErrorCode.NotFound, "File not found", ex);
                                return false;
                            }
                            files.Add(value);
                        }
                    }
                    Logger.TraceVerbose("AddObject: {0} {1}", name, type);
                    return AddObject(type, name, files);
                }
            }
            
			if (String.Compare(xml.Name, "signal", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (xml.Attributes != null)
                {
                    var name = xml.Attributes["name"].Value;
                    var type = xml.Attributes["type"].Value;
                    Logger.TraceVerbose("AddSignal: {0} {1}", name, type);
                    return AddSignal(type, name);
                }
            }
			
			// All stops at the first child that returns false; the children of field, object and
			// signal elements are not visited here.
			return xml.Cast<XmlNode>().Where(node => node.NodeType == XmlNodeType.Element).All(Parse);
		}
		
        /// <summary>
        /// ReadElementContentAsString leaves the reader on the node after the element, so read is
        /// set to false to skip the next Read and handle that node instead of passing over it.
        /// </summary>
        private bool Parse(XmlReader xml)
		{
		    var read = true;
            while (!read || xml.Read())
			{
                read = true; // next iteration, read 
                if (xml.NodeType == XmlNodeType.Element)
				{
                    if (String.Compare(xml.Name, "field", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var label = xml.GetAttribute("label");
                        var value = xml.ReadElementContentAsString();
                        Logger.TraceVerbose("SetField: {0} = {1}", label, value);
                        SetField(label, value);
                        read = false;
                    }
                    else if (String.Compare(xml.Name, "object", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var name = xml.GetAttribute("name");
                        var type = xml.GetAttribute("type");
				        var files = new List<string>();
                        // Collects file elements at any depth below the object until the reader
                        // comes back to the object's depth: at its end tag or, for an empty object
                        // element, at the next sibling. The outer loop then handles that node
                        // because read is false. Unlike the DOM path, files are not checked for
                        // existence here.
                        var depth = xml.Depth;
                        while (!read || xml.Read())
                        {
                            read = true; // next iteration, read 
                            if (xml.Depth == depth)
                            {
                                read = false; // end of XmlElement, goto next child
                                break;
                            }
                            if (!(xml.Depth > depth && xml.NodeType == XmlNodeType.Element && String.Compare(xml.Name, "file", StringComparison.OrdinalIgnoreCase) == 0)) continue;
                            var value = xml.ReadElementContentAsString();
                            value = Path.GetFullPath(value);
                            Logger.TraceVerbose("AddFile: {0}", value);
                            files.Add(value);
                            read = false; // next iteration, read new node (child)
                        }
                        Logger.TraceVerbose("AddObject: {0} {1}", name, type);
                        AddObject(type, name, files);
                    }
                    else if (String.Compare(xml.Name, "signal", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var name = xml.GetAttribute("name");
                        var type = xml.GetAttribute("type");
                        Logger.TraceVerbose("AddSignal: {0} {1}", name, type);
                        if (!AddSignal(type, name))
                        {
                            return false;
                        }
                    }
				}
			}
			return true;
		}

        /// <summary>
        /// Writes the key under the DrareNo section. The external "register" process runs only
        /// when that write throws; the result is whether that process started, not whether it
        /// succeeded.
        /// </summary>
        protected bool RegisterSoftwareKey(string connector, String key)
        {
            try
            {
                Ini.WriteValue(null, "DrareNo", connector, key);
                return true;
            }
            catch (System.Exception e)
            {
                Logger.TraceException(e);
            }

            // The arguments are joined with plain spaces, so a connector or key that contains a
            // space reaches the process as more than one argument.
            var start = new System.Diagnostics.ProcessStartInfo("register", "DrareNo " + connector + " " + key)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
            var proc = new System.Diagnostics.Process {StartInfo = start};
            return proc.Start();

        }

        #endregion Exported methods
    }
}
