/*
 * Defines the public API layers that sit on a shared Config: BaseApi exposes the recorded last
 * error, ConfigBaseApi logs each call and forwards configuration queries and file operations to a
 * Wrapper, and OutputBaseApi collects fields and objects for a concrete output. An OutputBaseApi
 * must be initialized through one of its Initialize methods first, because AddField, AddObject,
 * Execute and GetConfigXml each check Config.IsInitialized and do nothing otherwise. Execute
 * either parses an XML file, as a DOM or with a streaming reader depending on Config.XmlDom, or
 * walks a folder tree of index.txt files. Both routes end in SetField, the abstract AddObject and
 * AddSignal. Fields set through SetField stay in the Fields dictionary between objects, because
 * this class never clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DrareNo.Base;

// ReSharper disable once CheckNamespace
namespace DrareNo
{
    /// <summary>
    /// Error state lives in the Config supplied by each subclass, so every API object reports only
    /// the errors logged through its own Config.
    /// </summary>
    public abstract class BaseApi
    {
        internal abstract Config Config { get; }
        public abstract bool SetParameter(string label, string value);

        /// <summary>
        /// Config.Log changes the fields of this same ErrorMessage in place. The object returned
        /// here therefore keeps reflecting later log calls until ClearLastError swaps in a new
        /// instance.
        /// </summary>
        public ErrorMessage GetLastError()
        {
            return Config.Error;
        }

        public void ClearLastError()
        {
            Config.Error = new ErrorMessage();
        }
    }

    public abstract class ConfigBaseApi : BaseApi
    {
        internal abstract Wrapper Wrapper { get; }

        internal ConfigBaseApi()
        {
        }

        /// <summary>
        /// A null label is rejected here, before it reaches the Wrapper. Both failure paths log at
        /// Error level and return false, so GetLastError then names the rejected label.
        /// </summary>
        public override bool SetParameter(string label, string value)
        {
            if (label == null)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.Invalid_Command, "Invalid Parameter 'null'.");
                return false;
            }
            if (!Wrapper.SetParameter(label, value))
            {
                Config.Log(ErrorLevel.Error, ErrorCode.Invalid_Command, string.Format("Invalid Parameter '{0}'.", label));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the other members, this call is not logged and does not check label for null.
        /// </summary>
        public string GetParameter(string label)
        {
            return Wrapper.GetParameter(label);
        }

        public bool Connect()
        {
            // Success-level entries also overwrite the last-error text with the call name, unless
            // an Error-level entry has already set OnError. After a clean run, GetLastError
            // reports the most recent call.
            Config.Log(ErrorLevel.Success, ErrorCode.Success, "ConfigBaseApi.Connect");
            return Wrapper.Connect();
        }

        public bool Disconnect()
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, "ConfigBaseApi.Disconnect");
            return Wrapper.Disconnect();
        }

        public Database[] GetDatabases()
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, "ConfigBaseApi.GetDatabases");
            List<Database> ret = Wrapper.GetDatabases();
            // Each list from the Wrapper is copied into an array, so callers never hold the
            // Wrapper's list.
            return ret.ToArray();
        }

        public string[] GetMimeTypes()
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, "ConfigBaseApi.GetMimeTypes");
            List<string> ret = Wrapper.GetMimeTypes();
            return ret.ToArray();
        }

        public string[] GetList(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetList {0}", id));
            List<string> ret = Wrapper.GetList(id);
            return ret.ToArray();
        }

        public Node[] GetNodes(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetNodes {0}", id));
            List<Node> ret;
            // Failures while reading nodes are logged at Error level, so GetLastError tells them
            // from no nodes, and the caller receives an empty array.
            try
            {
                ret = Wrapper.GetNodes(id);
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.InternalError, ex.ToString());
                ret = new List<Node>();
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Returns null when the Wrapper throws, so callers must test for null rather than expect
        /// an exception.
        /// </summary>
        public Node GetNode(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetNode {0}", id));
            Node ret = null;
            try
            {
                ret = Wrapper.GetNode(id);
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Success, ErrorCode.Success, ex.ToString());
            }
            return ret;
        }

        public IndexField[] GetIndexFields(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetIndexFields {0}", id));
            // Unlike GetNodes, this method has no try/catch, so exceptions from the Wrapper reach
            // the caller. The same holds for every method below it.
            return Wrapper.GetIndexFields(id).ToArray();
        }

        public IndexField[] SetIndexFields(string id, string label, string value)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.SetIndexFields {0} {1} {2}", id, label, value));
            // Returns the index fields as they are after the update, not only the changed one.
            return Wrapper.SetIndexFields(id, label, value).ToArray();
        }

        public ObjectType[] GetObjectTypes(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetObjectTypes {0}", id));
            return Wrapper.GetObjectTypes(id).ToArray();
        }

        public ObjectClass[] GetObjectClasses(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetObjectClasses {0}", id));
            return Wrapper.GetObjectClasses(id).ToArray();
        }

        public DataSource[] GetDataSources()
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetObjectDataSources"));
            return Wrapper.GetDataSources().ToArray();
        }

        public string[] GetData(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.GetData"));
            return Wrapper.GetData(id).ToArray();
        }

        public bool Upload(string id, string file, string type, string path)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.Upload"));
            return Wrapper.Upload(id, path, file, type);
        }

        public bool Download(string id, string path)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.Download"));
            return Wrapper.Download(id, path);
        }

        public bool Delete(string id)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("ConfigBaseApi.Delete"));
            return Wrapper.Delete(id);
        }

        /// <summary>
        /// The base implementation returns null, so only subclasses that override it provide an
        /// output API.
        /// </summary>
        public virtual OutputBaseApi GetOutputApi(string trace = null)
        {
            return null;
        }
    }

    public abstract class OutputBaseApi : BaseApi
    {
        /// <summary>
        /// Maps each field label to its latest value. SetField with a label that is already present
        /// replaces the earlier value.
        /// </summary>
        internal Dictionary<string, string> Fields = new Dictionary<string, string>();
        /// <summary>
        /// Only subclasses set this flag. This class only reads it, in IsRegistered.
        /// </summary>
        internal bool Registered = false;

        /// <summary>
        /// The key check runs during construction. Its exceptions are logged rather than rethrown,
        /// so construction succeeds even when the check throws.
        /// </summary>
        protected OutputBaseApi()
        {
            try
            {
                CheckSoftwareKey();
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Success, ErrorCode.Obsolete_File, ex.Message);
            }
        }

        internal abstract bool CheckSoftwareKey();

        /// <summary>
        /// When the label matches "SoftwareKey" ignoring case, the key is checked again after it is
        /// stored. The result reflects only whether Config accepted the label, not the outcome of
        /// that check.
        /// </summary>
        public override bool SetParameter(string label, string value)
        {
            bool ret = Config.SetParameter(label, value);
            if ("SoftwareKey".Equals(label, StringComparison.InvariantCultureIgnoreCase)) CheckSoftwareKey();
            return ret;
        }

        /// <summary>
        /// Logs an Error-level entry on each failing call, so GetLastError explains why a dependent
        /// call did nothing.
        /// </summary>
        internal bool IsInitialized()
        {
            if (!Config.IsInitialized())
            {
                Config.Log(ErrorLevel.Error, ErrorCode.Missing_File, "Call the Initialize method first!");
                return false;
            }
            return true;
        }

        public bool IsRegistered()
        {
            return Registered;
        }

        /// <summary>
        /// Config.Init logs a warning and still marks the configuration initialized when the file
        /// can't be loaded, so this method returns true in that case too. LogFile is assigned only
        /// after Init, so warnings raised while loading don't go to the new log file.
        /// </summary>
        public bool Initialize(string iniFile, string logFile, string trace)
        {
            try
            {
                Config.Init(iniFile);
                Config.LogFile = logFile;
                if (!string.IsNullOrEmpty(trace)) Config.InitTrace(trace);
                Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("OutputApi.Initialize {0} {1} {2}", iniFile, logFile, trace));
                return true;
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.Invalid_File, string.Format("OutputApi.Initialize failed file={0}", iniFile), ex);
            }
            return false;
        }

        /// <summary>
        /// The parameter named iniFile holds the XML text itself, not a path. It is handed to
        /// Config.InitFromBuffer.
        /// </summary>
        public bool InitializeFromBuffer(string iniFile, string logFile, string trace)
        {
            try
            {
                Config.InitFromBuffer(iniFile);
                Config.LogFile = logFile;
                if (!string.IsNullOrEmpty(trace)) Config.InitTrace(trace);
                Config.Log(ErrorLevel.Success, ErrorCode.Success,
                    string.Format("OutputApi.InitializeFromBuffer {0} {1} {2}", iniFile, logFile, trace));
                return true;
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.Invalid_File, "OutputApi.InitializeFromBuffer failed", ex);
            }
            return false;
        }

        /// <summary>
        /// Registers an existing connection instead of parsing anything, then sets up logging and
        /// tracing in the same order as Initialize.
        /// </summary>
        internal bool InitializeFromConfig(Config.IConnection connection, string logFile, string trace)
        {
            try
            {
                Config.InitFromConfig(connection);
                Config.LogFile = logFile;
                if (!string.IsNullOrEmpty(trace)) Config.InitTrace(trace);
                Config.Log(ErrorLevel.Success, ErrorCode.Success,
                    string.Format("OutputApi.InitializeFromConfig {0} {1} {2}", connection, logFile, trace));
                return true;
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.Invalid_File, "OutputApi.InitializeFromConfig failed", ex);
            }
            return false;
        }

        public bool Release()
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, "Release");
            // Config.CloseConnections returns true whatever each connection's Close reports.
            return Config.CloseConnections();
        }

        /// <summary>
        /// ConfigurationXml is filled only when Config.WriteConfig writes XML to a buffer. That
        /// happens when the configuration was initialized from a buffer and has no IniFile, so
        /// otherwise this can return null.
        /// </summary>
        internal string GetConfigXml()
        {
            if (!IsInitialized()) return string.Empty;
            return Config.ConfigurationXml;
        }

        public abstract bool Setup();

        /// <summary>
        /// Pass a null configBuffer when the XML isn't wanted. A non-null buffer is replaced only
        /// when Setup succeeds.
        /// </summary>
        public bool Setup(ref string configBuffer)
        {
            bool ret = Setup();
            if (configBuffer != null && ret) configBuffer = GetConfigXml();
            return ret;
        }

        /// <summary>
        /// Unlike AddField, this works before initialization, because it only writes to the local
        /// dictionary.
        /// </summary>
        public void SetField(string label, string value)
        {
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("OutputApi.SetField {0} {1}", label, value));
            Fields[label] = value;
        }

        /// <summary>
        /// Finds or creates the type by exact, case-sensitive name, then does the same for the
        /// field. Repeated calls add no duplicates, and an empty or null name registers only the
        /// type. For example, AddField("Invoice", "") followed by AddField("Invoice", "Number")
        /// leaves one type holding one field.
        /// </summary>
        public void AddField(string currentType, string currentName)
        {
            if (!IsInitialized()) return;
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("OutputApi.AddField {0} {1}", currentType, currentName));
            Base.Type type = Config.Types.Find(t => t.Name.Equals(currentType));
            if (type == null)
            {
                type = new Base.Type(currentType);
                Config.Types.Add(type);
            }
            if (!string.IsNullOrEmpty(currentName))
            {
                Field field = type.Fields.Find(f => f.Label.Equals(currentName));
                if (field == null)
                {
                    field = new Field(currentName);
                    type.Fields.Add(field);
                }
            }
        }

        /// <summary>
        /// Accepts either an object[] or a single string. Array elements that are not strings
        /// become null, so { "a.tif", 5 } is forwarded as { "a.tif", null }. Any other instance
        /// type returns false without calling the abstract overload.
        /// </summary>
        public bool AddObject(string currentType, string currentName, object instance)
        {
            if (!IsInitialized()) return false;
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("OutputApi.AddObject {0} {1}", currentType, currentName));
            var array = instance as object[];
            if (array != null)
            {
                var len = array.Length;
                var strings = new string[len];
                for (int n = 0; n < len; n++) strings[n] = array[n] as string;
                return AddObject(currentType, currentName, strings);
            }
            var files = instance as string;
            if (files != null)
            {
                return AddObject(currentType, currentName, new[] { files });
            }
            return false;
        }

        public abstract bool AddObject(string currentType, string currentName, IEnumerable<string> files);

        /// <summary>
        /// By default every signal is accepted, so a signal element never stops parsing unless a
        /// subclass overrides this.
        /// </summary>
        public virtual bool AddSignal(string currentType, string currentName)
        {
            return true;
        }

        public bool Execute(string path)
        {
            if (!IsInitialized()) return false;
            Config.Log(ErrorLevel.Success, ErrorCode.Success, string.Format("OutputApi.Execute {0}", path));

            // When path is not an existing file, the folder above it is walked.
            // "C:\in\batch\job.xml" walks "C:\in\batch", while a folder path such as "C:\in\batch"
            // walks its parent "C:\in".
            if (!File.Exists(path))
            {
                try
                {
                    return Recurse(Path.GetDirectoryName(path));
                }
                catch (System.Exception ex)
                {
                    Config.Log(ErrorLevel.Error, ErrorCode.File_Not_Found, "Folder not found", ex);
                    return false;
                }
            }
            bool ret;
            try
            {
                var xmlReaderSettings = new XmlReaderSettings
                {
                    ConformanceLevel = ConformanceLevel.Fragment,
                    IgnoreWhitespace = true,
                    IgnoreComments = true
                };
                // Fragment conformance allows top-level content without a single root, and
                // ignoring whitespace and comments leaves only content nodes for the parsers
                // below.
                XmlReader reader = XmlReader.Create(path, xmlReaderSettings);
                // With XmlDom set, the whole file is loaded and parsed recursively from the
                // document element. Otherwise the streaming parser reads it in one forward pass.
                if (Config.XmlDom)
                {
                    var xmldoc = new XmlDocument();
                    xmldoc.Load(reader);
                    ret = Parse(xmldoc.DocumentElement);
                }
                else
                {
                    ret = Parse(reader);
                }
                reader.Close();
            }
            catch (System.Exception ex)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.Invalid_Xml, "Invalid xml", ex);
                return false;
            }
            return ret;
        }

        /// <summary>
        /// A folder counts as an object only if it holds index.txt. Its other files, except
        /// index.txt and thumbs.db, become the object's files, and subfolders are then visited
        /// depth-first. The method returns true whatever AddObject reports.
        /// </summary>
        private bool Recurse(string path)
        {
            var xmlDir = new DirectoryInfo(path);

            // The index path is built with a backslash separator.
            var index = path + @"\index.txt";
            if (File.Exists(index))
            {
                string type = Ini.GetStringValue(index, "System", "type");
                string name = Ini.GetStringValue(index, "System", "name");
                // Missing values fall back to the folder name and to the type "object".
                if (name.Length < 1) name = Path.GetFileName(path);
                if (type.Length < 1) type = "object";
                // Every key in the System section becomes a field through SetField, including type
                // and name.
                var idx = Ini.GetKeys(index, "System");
                foreach (string label in idx)
                {
                    string value = Ini.GetStringValue(index, "System", label);
                    Logger.TraceVerbose("SetField: {0} = {1}", label, value);
                    SetField(label, value);
                }

                var idxf = new List<string>();
                var dir = xmlDir.GetFiles();
                foreach (FileInfo file in dir)
                {
                    if (string.Compare("index.txt", file.Name, StringComparison.OrdinalIgnoreCase) == 0) continue;
                    if (string.Compare("thumbs.db", file.Name, StringComparison.OrdinalIgnoreCase) == 0) continue;
                    Logger.TraceVerbose("AddFile: {0}", path);
                    idxf.Add(file.FullName);
                }
                Logger.TraceVerbose("AddObject: {0} {1} {2}", type, name, path);
                AddObject(type, name, idxf);
            }

            var dirs = xmlDir.GetDirectories();
            foreach (var dir in dirs)
            {
                Recurse(dir.FullName);
            }
            return true;
        }

        /// <summary>
        /// Handles field, object and signal elements and otherwise descends into child elements. A
        /// missing label, name or type attribute throws a NullReferenceException, which Execute
        /// logs as invalid XML.
        /// </summary>
        private bool Parse(XmlNode xml)
        {
            if (string.Compare(xml.Name, "field", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (xml.Attributes != null)
                {
                    string label = xml.Attributes["label"].Value;
                    string value = xml.InnerText;
                    Logger.TraceVerbose("SetField: {0} = {1}", label, value);
                    SetField(label, value);
                }
                return true;
            }
            if (string.Compare(xml.Name, "object", StringComparison.OrdinalIgnoreCase) == 0 && xml.Attributes != null)
            {
                string name = xml.Attributes["name"].Value;
                string type = xml.Attributes["type"].Value;
                var idx = new List<string>();
                foreach (XmlNode node in xml.ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    if (string.Compare(node.Name, "file", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string file = node.InnerText;
                        try
                        {
                            // Relative file paths are resolved against the process's current
                            // directory. A missing file stops the whole parse and returns false
                            // before AddObject is called.
                            file = Path.GetFullPath(file);
                            Logger.TraceVerbose("AddFile: {0}", file);
                            if (!File.Exists(file)) throw new System.Exception(file);
                        }
                        catch (System.Exception ex)
                        {
                            Config.Log(ErrorLevel.Error, ErrorCode.File_Not_Found, "File not found", ex);
                            return false;
                        }
                        idx.Add(file);
                    }
                }
                Logger.TraceVerbose("AddObject: {0} {1}", name, type);
                return AddObject(type, name, idx);
            }
            if (string.Compare(xml.Name, "signal", StringComparison.OrdinalIgnoreCase) == 0 && xml.Attributes != null)
            {
                string name = xml.Attributes["name"].Value;
                string type = xml.Attributes["type"].Value;
                Logger.TraceVerbose("AddSignal: {0} {1}", name, type);
                return AddSignal(type, name);
            }
            // All stops at the first child that returns false, so later sibling elements are not
            // processed.
            return xml.ChildNodes.Cast<XmlNode>().Where(node => node.NodeType == XmlNodeType.Element).All(Parse);
        }

        /// <summary>
        /// ReadElementContentAsString already moves the reader to the node after the element.
        /// Setting handled to false makes the next loop test skip Read once, so that node is not
        /// skipped. Unlike the DOM parser, this one does not check that files exist and ignores the
        /// result of AddObject.
        /// </summary>
        private bool Parse(XmlReader xml)
        {
            bool handled = true;
            while (!handled || xml.Read())
            {
                handled = true;
                if (xml.NodeType != XmlNodeType.Element) continue;
                if (string.Compare(xml.Name, "field", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string label = xml.GetAttribute("label");
                    string value = xml.ReadElementContentAsString();
                    Logger.TraceVerbose("SetField: {0} = {1}", label, value);
                    SetField(label, value);
                    handled = false;
                }
                else if (string.Compare(xml.Name, "object", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string name = xml.GetAttribute("name");
                    string type = xml.GetAttribute("type");
                    var idx = new List<string>();
                    // The inner loop stops at the first node back at the object's depth. For
                    // <object>…</object> that is its end element. For an empty <object/> it is the
                    // next sibling, which the outer loop then handles without a further Read.
                    // Child elements other than file are ignored.
                    int depth = xml.Depth;
                    while (!handled || xml.Read())
                    {
                        handled = true;
                        if (xml.Depth == depth)
                        {
                            handled = false;
                            break;
                        }
                        if (xml.Depth <= depth) continue;
                        if (xml.NodeType != XmlNodeType.Element) continue;
                        if (string.Compare(xml.Name, "file", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            string file = xml.ReadElementContentAsString();
                            file = Path.GetFullPath(file);
                            Logger.TraceVerbose("AddFile: {0}", file);
                            idx.Add(file);
                            handled = false;
                        }
                    }
                    Logger.TraceVerbose("AddObject: {0} {1}", name, type);
                    AddObject(type, name, idx);
                }
                else if (string.Compare(xml.Name, "signal", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string name = xml.GetAttribute("name");
                    string type = xml.GetAttribute("type");
                    Logger.TraceVerbose("AddSignal: {0} {1}", name, type);
                    if (!AddSignal(type, name)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// First stores the key in the DrareNo section through Ini.WriteValue with a null file
        /// argument. Only if that throws does it start an external "register" process with the same
        /// values. In that case it returns whether the process started, without waiting for it.
        /// </summary>
        protected bool RegisterSoftwareKey(string connector, string key)
        {
            try
            {
                Ini.WriteValue(null, "DrareNo", connector, key);
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.TraceException(ex);
            }
            var processStartInfo = new System.Diagnostics.ProcessStartInfo(
                "register", "DrareNo " + connector + " " + key)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var process = new System.Diagnostics.Process
            {
                StartInfo = processStartInfo
            };
            return process.Start();
        }
    }
}
