/*
 * Holds the shared runtime state used by the API classes: connections, types, fragments, trace
 * lines and the last error. Init, InitFromBuffer and InitFromConfig each mark the object
 * initialized even when loading fails, recording a warning instead. The abstract Init overloads do
 * the actual parsing. Log is the common message sink: it updates the shared ErrorMessage, giving
 * Error-level entries priority, and appends to a daily file in a folder read from the registry, to
 * the trace logger, and to LogFile when set. WriteConfig writes connections, types and fragments
 * back as INI sections or as XML, into a file or into ConfigurationXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using DrareNo.Base;

namespace DrareNo
{
    internal abstract class Config : Base.Config
    {
        /// <summary>
        /// Each connection can write itself as an INI section or as XML content for WriteConfig,
        /// and is closed by CloseConnections.
        /// </summary>
        public interface IConnection
        {
            void Write(string iniFile, string section);
            void Write(XmlWriter xml);
            bool Close();
        }

        /// <summary>
        /// AddVersion is an alias with Update's value 3, so Synchronize follows it as 4 and Replace
        /// is 5.
        /// </summary>
        public enum OverWrite
        {
            Never,
            Ignore,
            Rename,
            Update,
            AddVersion = Update,
            Synchronize,
            Replace
        }

        protected const string BtcSection = "FieldsTypesBatch";
        protected const string DocSection = "FieldsTypesDocument";

        public List<IConnection> Connections = new List<IConnection>();
        /// <summary>
        /// Defaults to the DOM route in OutputBaseApi.Execute.
        /// </summary>
        public bool XmlDom = true;
        /// <summary>
        /// An empty string means the registry has not been consulted yet. Null means logging to
        /// that folder is switched off, either because no folder was configured or because writing
        /// failed, and once null it is not looked up again.
        /// </summary>
        private string _logs = "";
        public bool FromGarvaren { get; protected set; }
        private bool _initializedFromBuffer;
        private bool _initialized;

        private readonly List<string> _traceLines = new List<string>();

        /// <summary>
        /// Its extension decides whether WriteConfig writes INI sections or XML.
        /// </summary>
        public string IniFile;
        public string LogFile;
        public List<string> Fragments = new List<string>();

        protected Config() { }

        public abstract void Init(string iniFile, bool fromGarvaren);
        protected abstract void Init(XmlReader xmlReader);

        public bool IsInitialized()
        {
            return _initialized;
        }

        private string _trace;

        public string Trace
        {
            get { return _trace; }
        }

        /// <summary>
        /// Accepts only magickey, softwarekey and interactive, ignoring case. A null value is
        /// stored as given.
        /// </summary>
        public bool SetParameter(string label, string value)
        {
            if (label == null)
            {
                Log(ErrorLevel.Error, ErrorCode.Invalid_Command, "Invalid Parameter 'null'.");
                return false;
            }
            if (label.Equals("magickey", StringComparison.InvariantCultureIgnoreCase))
            {
                MagicKey = value;
                return true;
            }
            if (label.Equals("softwarekey", StringComparison.InvariantCultureIgnoreCase))
            {
                SoftwareKey = value;
                return true;
            }
            if ("interactive".Equals(label, StringComparison.InvariantCultureIgnoreCase))
            {
                Interactive = value;
                return true;
            }
            Log(ErrorLevel.Error, ErrorCode.Invalid_Command, string.Format("Invalid Parameter '{0}'.", label));
            return false;
        }

        /// <summary>
        /// The do-while reads a line before testing Peek, so an empty file adds a single null
        /// entry, which FindTrace filters out. _trace is set even when reading failed, so SaveTrace
        /// still appends to that path later.
        /// </summary>
        public void InitTrace(string trace)
        {
            if (string.IsNullOrEmpty(trace)) return;
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(trace);
                do
                {
                    _traceLines.Add(sr.ReadLine());
                } while (sr.Peek() != -1);
            }
            catch (System.Exception ex)
            {
                Logger.TraceException(ex);
            }
            if (sr != null) sr.Close();
            _trace = trace;
        }

        public bool FindTrace(int ruleSet, int rule)
        {
            return FindTrace(ruleSet, rule, "");
        }

        /// <summary>
        /// Matches whole lines exactly. FindTrace(2, 5) searches for "2#5#". Only lines read by
        /// InitTrace are searched, so entries appended by SaveTrace in the same run are not found.
        /// </summary>
        public bool FindTrace(int ruleSet, int rule, string path)
        {
            if (_traceLines == null) return false;
            string search = string.Format("{0}#{1}#{2}", ruleSet, rule, path);
            return _traceLines.Where(traceLine => traceLine != null).Any(traceLine => traceLine.Equals(search));
        }

        public bool SaveTrace(int ruleSet, int rule)
        {
            return SaveTrace(ruleSet, rule, "");
        }

        /// <summary>
        /// Appends this entry to the trace file; the result is always true.
        /// </summary>
        public bool SaveTrace(int ruleSet, int rule, string path)
        {
            if (string.IsNullOrEmpty(_trace)) return true;
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(_trace, true);
                sw.WriteLine("{0}#{1}#{2}", ruleSet, rule, path);
            }
            catch (System.Exception ex)
            {
                Logger.TraceException(ex);
            }
            if (sw != null) sw.Close();
            return true;
        }

        public bool Log(ErrorLevel errorLevel, ErrorCode errorCode, string errorTitle)
        {
            return Log(errorLevel, errorCode, errorTitle, null);
        }

        /// <summary>
        /// An Error-level entry always overwrites the shared error and sets OnError. Lower levels
        /// update it only while no error has been recorded, so the last Error-level entry wins. The
        /// method returns true on every path.
        /// </summary>
        public bool Log(ErrorLevel errorLevel, ErrorCode errorCode, string errorTitle, System.Exception ex)
        {
            if (Error == null) Error = new ErrorMessage();

            string errorMessage = null;
            if (ex != null)
            {
                errorMessage = ex.ToString();
            }
            if (errorLevel == ErrorLevel.Error)
            {
                OnError = true;
                Error.Level = errorLevel;
                Error.Code = errorCode;
                Error.Text = errorTitle;
                Error.Message = errorMessage;
            }
            else
            {
                if (!OnError)
                {
                    Error.Level = errorLevel;
                    Error.Code = errorCode;
                    Error.Text = errorTitle;
                    Error.Message = errorMessage;
                }
            }
            // The text is normalized only for file output. The message stored in Error keeps its
            // original line breaks. For "a\r\nb", the first Replace gives "a\r\r\nb" and the
            // second restores "a\r\nb", while a bare "\n" becomes "\r\n".
            if (!string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = errorMessage.Replace("\n", "\r\n");
                errorMessage = errorMessage.Replace("\r\r", "\r");
            }
            if (ex != null)
            {
                ICException ex2 = ex as ICException;
                // An exception that carries its own code replaces the logged code, but only while
                // no error has been recorded.
                if (ex2 != null && !OnError) Error.Code = ex2.Code;
            }
            StreamWriter sw = null;
            if (_logs != null)
            {
                // The registry value is read again on each call while _logs is not null, so a
                // folder configured later is picked up without a restart.
                RegistryKey key = Registry.LocalMachine;
                try
                {
                    key = key.OpenSubKey("Software\\I.R.I.S.\\DrareNo");
                    if (key != null) _logs = key.GetValue("Logs", "") as string;
                }
                catch (System.Exception ex2)
                {
                    Logger.TraceException(ex2);
                }
                if (string.IsNullOrEmpty(_logs)) _logs = null; else
                {
                    try
                    {
                        // A new file is started each day, named from the current date in the form
                        // yyyyMMdd.log.
                        string fileName = string.Format("{0:yyyyMMdd}.log", DateTime.Now.Date);
                        string logFile = Path.Combine(_logs, fileName);
                        sw = new StreamWriter(logFile, true);
                        sw.WriteLine("{0:dd/MM/yyyy HH:mm:ss}\t({1}) {2}", DateTime.Now, (int) errorLevel, errorTitle);
                        if (!string.IsNullOrEmpty(errorMessage)) sw.WriteLine(errorMessage);
                    }
                    catch (System.Exception ex2)
                    {
                        Logger.TraceException(ex2);
                        _logs = null;
                    }
                    finally
                    {
                        try
                        {
                            if (sw != null)
                            {
                                sw.Flush();
                                sw.Close();
                            }
                        }
                        catch (System.Exception ex3)
                        {
                            Logger.TraceException(ex3);
                        }
                    }
                }
            }
            Logger.TraceLog(errorLevel, errorCode, errorTitle, errorMessage);
            if (string.IsNullOrEmpty(LogFile)) return true;
            try
            {
                sw = new StreamWriter(LogFile, true);
                sw.WriteLine("{0:dd/MM/yyyy HH:mm:ss}\t({1}) {2}", DateTime.Now, (int) errorLevel, errorTitle);
                if (!string.IsNullOrEmpty(errorMessage)) sw.WriteLine(errorMessage);
            }
            catch (System.Exception ex3)
            {
                Logger.TraceException(ex3);
            }
            try
            {
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (System.Exception ex4)
            {
                Logger.TraceException(ex4);
            }
            return true;
        }

        public virtual bool DisplayLog()
        {
            return false;
        }

        /// <summary>
        /// _initialized is set even when loading throws, so callers that need a usable
        /// configuration must check GetLastError for the warning.
        /// </summary>
        public void Init(string iniFile)
        {
            IniFile = iniFile;
            _initializedFromBuffer = false;

            try
            {
                Init(iniFile, false);
            }
            catch (System.Exception ex)
            {
                Log(ErrorLevel.Warning, ErrorCode.Missing_File, "Missing configuration", ex);
            }

            _initialized = true;
        }

        public bool CloseConnections()
        {
            // Close results are ignored and the list is not cleared, so a second call closes the
            // same connections again.
            foreach (var conn in Connections)
            {
                conn.Close();
            }
            return true;
        }

        /// <summary>
        /// Marks the configuration as buffer-based, which lets WriteConfig write to
        /// ConfigurationXml instead of a file when IniFile is empty.
        /// </summary>
        public void InitFromBuffer(string xmlBuffer)
        {
            FromGarvaren = false;
            _initializedFromBuffer = true;

            try
            {
                TextReader reader = new StringReader(xmlBuffer);
                XmlReader xmlReader = XmlReader.Create(reader, XmlReaderSettingsInit());
                Init(xmlReader);
                xmlReader.Close();
            }
            catch (System.Exception ex)
            {
                Log(ErrorLevel.Warning, ErrorCode.Invalid_File, "Invalid configuration", ex);
            }

            _initialized = true;
        }

        public void InitFromConfig(IConnection connection)
        {
            FromGarvaren = false;
            _initializedFromBuffer = true;

            try
            {
                // Connections are appended, so repeated calls accumulate them.
                Connections.Add(connection);
            }
            catch (System.Exception ex)
            {
                Log(ErrorLevel.Warning, ErrorCode.Invalid_File, "Invalid configuration", ex);
            }

            _initialized = true;
        }

        /// <summary>
        /// Uses the same fragment, whitespace and comment settings as OutputBaseApi.Execute.
        /// </summary>
        protected XmlReaderSettings XmlReaderSettingsInit()
        {
            var xmlReaderSettings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                IgnoreWhitespace = true,
                IgnoreComments = true
            };
            return xmlReaderSettings;
        }

        public string ConfigurationXml;

        public void WriteConfig(string iniSection)
        {
            // A null or empty IniFile has no ".ini" extension and takes the XML branch.
            string ext = Path.GetExtension(IniFile);
            if (string.Compare(ext, ".ini", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Sections left from the previous save are deleted using the stored count before
                // the new ones are written. With an old connections.Count of 3, sections
                // "<section>.connections_01" to "_03" are removed, so no stale numbered sections
                // remain when the list shrinks.
                int n, count = Ini.GetIntValue(IniFile, iniSection, "connections.Count") + 1;
                for (n = 1; n < count; n++)
                {
                    Ini.DeleteSection(IniFile, iniSection + "." + (@"connections_" + string.Format("{0:00}", n)));
                }
                n = 1;
                Ini.WriteValue(IniFile, iniSection, "connections.Count", "" + Connections.Count);
                foreach (var conn in Connections)
                {
                    conn.Write(IniFile, iniSection + "." + (@"connections_" + string.Format("{0:00}", n++)));
                }

                count = Ini.GetIntValue(IniFile, iniSection, "types.Count") + 1;
                for (n = 1; n < count; n++)
                {
                    Ini.DeleteSection(IniFile, iniSection + "." + (@"types_" + string.Format("{0:00}", n)));
                }
                n = 1;
                Ini.WriteValue(IniFile, iniSection, "types.Count", "" + Types.Count);
                foreach (var type in Types)
                {
                    type.Write(IniFile, iniSection + "." + (@"types_" + string.Format("{0:00}", n++)));
                }

                // All fragments go into one section, so deleting that section clears every old
                // entry at once.
                Ini.DeleteSection(IniFile, iniSection + ".fragments");
                n = 1;
                Ini.WriteValue(IniFile, iniSection, "fragments.Count", "" + Fragments.Count);
                foreach (var fragment in Fragments)
                {
                    Ini.WriteValue(IniFile, iniSection + ".fragments", string.Format(@"fragments_{0:00}", n++), fragment);
                }
            }
            else
            {
                XmlWriter xmlWriter;
                StringBuilder sb = null;
                var settings = new XmlWriterSettings();
                // XML goes into a string buffer only for a buffer-initialized configuration
                // without a file. Unindented and without a declaration, it can be fed straight
                // back to InitFromBuffer.
                if (string.IsNullOrEmpty(IniFile) && _initializedFromBuffer)
                {
                    settings.OmitXmlDeclaration = true;
                    sb = new StringBuilder();
                    xmlWriter = XmlWriter.Create(sb, settings);
                }
                else
                {
                    settings.Indent = true;
                    settings.IndentChars = @"    ";
                    xmlWriter = XmlWriter.Create(IniFile, settings);
                }
                xmlWriter.WriteStartElement("config");
                // The target attribute is the section name with ".dll" appended.
                xmlWriter.WriteAttributeString("target", iniSection + ".dll");

                foreach (var conn in Connections)
                {
                    xmlWriter.WriteStartElement("connection");
                    conn.Write(xmlWriter);
                    xmlWriter.WriteEndElement();
                }

                foreach (var type in Types)
                {
                    xmlWriter.WriteStartElement("type");
                    type.Write(xmlWriter);
                    xmlWriter.WriteEndElement();
                }

                foreach (var fragment in Fragments)
                {
                    xmlWriter.WriteStartElement("fragment");
                    xmlWriter.WriteAttributeString("label", fragment);
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();

                xmlWriter.Flush();
                xmlWriter.Close();

                if (sb != null)
                {
                    ConfigurationXml = sb.ToString();
                }
            }
        }
    }
}
