/*
 * Holds a product's configuration: connections with their rule sets and rules, types and
 * fragments. It is read from an XML file or string and written back the same way. A subclass
 * supplies CreateConnection, which the XML reader loop calls for each connection element.
 * WriteConfig needs an earlier Init or InitFromBuffer, because which of the two ran decides
 * whether output goes to IniFile or to ConfigurationXml. Every Debug, Warn and Err overload
 * funnels into one private Log, which records the last error and writes to up to three sinks. A
 * trace file of "ruleSet#rule#path" lines can be loaded, searched and appended to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace DrareNo.Base
{
    public abstract class ConfigBase : Config
    {
        private readonly string _productName;
        /// <summary>
        /// Set by InitFromBuffer and cleared by Init(iniFile); together with an empty IniFile it
        /// makes WriteConfig build a string instead of writing a file.
        /// </summary>
        private bool _initializedFromBuffer;
        /// <summary>
        /// Set only once a load has run to its end; the ArgumentNullException path in Init(iniFile)
        /// throws first and leaves it false.
        /// </summary>
        private bool _initialized;

        public string IniFile;
        public string LogFile;
        /// <summary>
        /// Filled only by WriteConfig when it writes to a string buffer.
        /// </summary>
        public string ConfigurationXml;

        /// <summary>
        /// SetParameter hands every label it does not handle itself to this object, so it must be
        /// set before such a call.
        /// </summary>
        public Wrapper Wrapper { private get; set; }
        public List<string> ConnectionAttributes { get; }

        /// <summary>
        /// A new list is built on each read, so changes a caller makes to it are not kept.
        /// </summary>
        public List<string> RuleSetAttributes => new List<string>
        { 
            "type",
            "condition"
        };

        public List<string> RuleAttributes { get; }

        public readonly Dictionary<string, string> Options = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        public List<ConnectionBase> Connections = new List<ConnectionBase>();

        protected ConfigBase(string productId, string productName, List<string> connectionAttributes, List<string> ruleAttributes)
        {
            ProductId = productId;
            ProductName = productName;
            // E.g. productId "Abc" gives the section "DrareNo.Abc", which also names the log file
            // and, through WriteConfig, the config target.
            IniSection = "DrareNo." + productId;
            _productName = productName;

            ConnectionAttributes = connectionAttributes;
            RuleAttributes = ruleAttributes;

            try
            {
                LogFile = Path.GetTempPath() + "\\" + IniSection + ".log";
                // Removes the previous run's log so each instance starts a fresh one; File.Delete
                // does not throw when the file is absent.
                File.Delete(LogFile);
            }
            
            catch(Exception ex)
            {
                Err(ErrorCode.InternalError, "Internal error", ex);
            }
        }

        public override string GetProductName()
        {
            return _productName;
        }

        public void SetField(int connectionId, int ruleSetId, int ruleId, string id, string value)
        {
            try
            {
                // Any index out of range throws inside the chain and the catch drops the field
                // silently; Init gives each connection at least one rule set with one rule, so
                // indexes 0,0,0 exist after a load.
                Connections[connectionId].RuleSets[ruleSetId].Rules[ruleId].Fields.Add(new Field(id, value));
            }
            
            catch
            {
                // ignored
            }
        }

        protected abstract ConnectionBase CreateConnection(ConfigBase config);

        /// <summary>
        /// Starts non-null so the first Log call queries Tools.GetLogs; once that yields nothing or
        /// a write fails it becomes null and that sink is never tried again.
        /// </summary>
        private string _logs = "";
        /// <summary>
        /// Filled by InitTrace and searched by FindTrace.
        /// </summary>
        private readonly List<string> _traceLines = new List<string>();

        public string IniSection { get; }

        public bool IsInitialized() { return _initialized; }
        public string Trace { get; private set; }

        public bool SetParameter(string label, string value)
        {
            if(label == null)
            {
                Err(ErrorCode.InvalidParameter, "Invalid parameter", @"Base.ConfigBase.SetParameter:: Invalid parameter " + @"null", null);
                return false;
            }

            // Labels are matched ignoring case, and these four are checked before the Wrapper, so
            // the Wrapper never sees them.
            if(label.Equals("magicKey", StringComparison.InvariantCultureIgnoreCase))
            {
                MagicKey = value;
                return true;
            }

            if(label.Equals("softwareKey", StringComparison.InvariantCultureIgnoreCase))
            {
                SoftwareKey = value;
                return true;
            }

            if("interactive".Equals(label, StringComparison.InvariantCultureIgnoreCase))
            {
                Interactive = value;
                return true;
            }

            if(label.Equals("baseDirectory", StringComparison.InvariantCultureIgnoreCase))
            {
                BaseDirectory = value;
                return true;
            }

            if(Wrapper.SetParameter(label, value))
                return true;

            // A label neither this class nor the Wrapper accepts is recorded as an error and
            // reported to the caller as false.
            Err(ErrorCode.InvalidParameter, "Invalid parameter", @"Base.ConfigBase.SetParameter:: Invalid parameter """ + label + @"""", null);
            return false;
        }

        public void InitTrace(string trace)
        {
            if(string.IsNullOrEmpty(trace))
                return;

            try
            {
                // The do-while reads once before checking Peek, so an empty file adds a single
                // null entry; FindTrace skips nulls for this reason.
                using(var sr = new StreamReader(trace))
                    do
                    {
                        _traceLines.Add(sr.ReadLine());
                    }

                    while(sr.Peek() != -1);
            }

            catch(Exception e)
            {
                Logger.TraceException(e);
            }

            // Trace is set even when reading failed, e.g. a missing file, so SaveTrace still
            // appends to it and creates the file.
            Trace = trace;
        }

        public bool FindTrace(int ruleSet, int rule) { return FindTrace(ruleSet, rule, ""); }
        public bool FindTrace(int ruleSet, int rule, string path)
        {
            if(_traceLines == null)
                return false;
            
            // E.g. ruleSet 2, rule 5 and no path give "2#5#", the same form SaveTrace writes.
            var search = $"{ruleSet}#{rule}#{path}";
            // Only an exact, case-sensitive match of a whole line counts.
            return _traceLines.Where(traceLine => traceLine != null).Any(traceLine => traceLine.Equals(search));
        }

        public bool SaveTrace(int ruleSet, int rule) { return SaveTrace(ruleSet, rule, ""); }
        public bool SaveTrace(int ruleSet, int rule, string path)
        {
            // Without a trace file nothing is saved, yet the call still reports success.
            if(string.IsNullOrEmpty(Trace))
                return true;

            // A null path becomes empty so the written line matches what the two-argument
            // FindTrace looks for.
            if(string.IsNullOrEmpty(path))
                path = "";

            try
            {
                // Opens in append mode, creating the file if needed, so each call adds one line
                // after the earlier ones.
                using(var sw = new StreamWriter(Trace, true))
                    sw.WriteLine($"{ruleSet}#{rule}#{path}");
            }

            catch(Exception e)
            {
                Logger.TraceException(e);
            }

            return true;
        }

        public bool Log(ICException ex)
        {
            // No separate message is passed, so the text comes only from the exception.
            return Log(ex.Level, ex.Code, ex.Title, null, ex);
        }

        public bool Debug(ErrorCode errorCode, string errorTitle, string errorMessage, Exception ex = null)
        {
            return Log(ErrorLevel.Debug, errorCode, errorTitle, errorMessage, ex);
        }

        public bool Debug(ErrorCode errorCode, string errorTitle, Exception ex = null)
        {
            return Debug(errorCode, errorTitle, null, ex);
        }

        public bool Debug(string errorTitle, string errorMessage, Exception ex = null)
        {
            // Overloads without an error code record ErrorCode.Ok.
            return Debug(ErrorCode.Ok, errorTitle, errorMessage, ex);
        }

        public bool Debug(string errorTitle, Exception ex = null)
        {
            return Debug(ErrorCode.Ok, errorTitle, ex);
        }

        public bool Warn(ErrorCode errorCode, string errorTitle, string errorMessage, Exception ex = null)
        {
            return Log(ErrorLevel.Warning, errorCode, errorTitle, errorMessage, ex);
        }

        public bool Warn(ErrorCode errorCode, string errorTitle, Exception ex = null)
        {
            return Warn(errorCode, errorTitle, null, ex);
        }

        public bool Warn(string errorTitle, Exception ex = null)
        {
            return Warn(ErrorCode.Ok, errorTitle, ex);
        }

        public bool Err(ErrorCode errorCode, string errorTitle, string errorMessage, Exception ex = null)
        {
            return Log(ErrorLevel.Error, errorCode, errorTitle, errorMessage, ex);
        }

        public bool Err(ErrorCode errorCode, string errorTitle, Exception ex = null)
        {
            return Err(errorCode, errorTitle, null, ex);
        }

        public bool Err(string errorTitle, Exception ex = null)
        {
            return Err(ErrorCode.Ok, errorTitle, ex);
        }

        private bool Log(ErrorLevel errorLevel, ErrorCode errorCode, string errorTitle, string errorMessage, Exception ex)
        {
            // The text is the message followed by the exception and then each inner exception on
            // its own line; with no message the exception text comes first without a leading
            // newline.
            var str = errorMessage ?? string.Empty;

            if(ex != null)
            {
                str += string.IsNullOrEmpty(str) ? ex.ToString() : $"\n{ex}";

                for(var i = ex.InnerException; i != null; i = i.InnerException)
                    str += $"\n{i}";
            }

            // The last-error record is updated before any sink is written, so it is set even if
            // every sink fails.
            SetLastError(errorLevel, errorCode, errorTitle, str);

            if(_logs != null)
            {
                _logs = Tools.GetLogs();

                if(string.IsNullOrEmpty(_logs))
                    _logs = null;
                else
                {
                    try
                    {
                        var logFile = Tools.GetLogFile();
                        Logger.WriteLog(logFile, errorLevel, errorTitle, str);
                    }

                    catch(Exception ex2)
                    {
                        Logger.TraceException(ex2);

                        _logs = null;
                    }
                }
            }

            Logger.TraceLog(errorLevel, errorCode, errorTitle, str);

            // LogFile works like _logs: an empty name or a failed write turns it to null, and
            // later calls skip it.
            if(LogFile != null)
            {
                if(string.IsNullOrEmpty(LogFile))
                    LogFile = null;
                else
                {
                    try
                    {
                        Logger.WriteLog(LogFile, errorLevel, errorTitle, str);
                    }

                    catch(Exception ex1)
                    {
                        Logger.TraceException(ex1);
                        LogFile = null;
                    }
                }
            }

            // Always reports true, whatever the level and whether any sink was written.
            return true;
        }

        private void SetLastError(ErrorLevel errorLevel, ErrorCode errorCode, string errorTitle, string errorMessage)
        {
            // Error is created on first use.
            if(Error == null)
                Error = new ErrorMessage();

            // An error-level entry always replaces the record and sets OnError; lower levels
            // replace it only while no error has been recorded. E.g. Err then Warn leaves the
            // error in place.
            if(errorLevel == ErrorLevel.Error)
            {
                OnError = true;
                Error.Level = errorLevel;
                Error.Code = errorCode;
                Error.Text = errorTitle;
                Error.Message = errorMessage;
            }

            else if(!OnError)
            {
                Error.Level = errorLevel;
                Error.Code = errorCode;
                Error.Text = errorTitle;
                Error.Message = errorMessage;
            }
        }

        public virtual bool DisplayLog()
        {
            var dlg = new DlgError();
            dlg.Init(this);
            // Modal; true only when the dialog closes with OK.
            return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        }

        public void Init(string iniFile)
        {
            IniFile = iniFile;
            _initializedFromBuffer = false;

            try
            {
                // A null path makes XmlReader.Create throw ArgumentNullException, which becomes an
                // ICException, so _initialized stays false.
                using(var xmlReader = XmlReader.Create(iniFile, XmlReaderSettingsInit()))
                    Init(xmlReader);
            }

            catch(ArgumentNullException e)
            {
                throw new ICException(ErrorCode.MissingConfiguration, "Missing configuration", e);
            }

            catch(FileNotFoundException ex)
            {
                // A missing file is only a warning: the loader never runs, the existing lists stay
                // as they are, and the instance counts as initialized.
                Warn(ErrorCode.MissingConfiguration, "File not found", ex);
            }

            _initialized = true;
        }

        public bool Release()
        {
            Logger.TraceVerbose("Base.ConfigBase.Release::");

            // Disconnects every connection; the list itself is kept.
            foreach(var connection in Connections)
                connection.Disconnect();

            return true;
        }

        private void Init(XmlReader xmlReader)
        {
            // Only connections are cleared before reading; types are appended and fragments added
            // to what is already there.
            Connections.Clear();
            
            // Each child Read must move the reader past its element, as the else branch does for
            // any other node; otherwise this loop would not advance.
            while(!xmlReader.EOF)
                if(xmlReader.NodeType == XmlNodeType.Element && string.Compare(xmlReader.Name, "connection", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    var connection = CreateConnection(this);
                    connection.Read(xmlReader);

                    // A connection with no rule sets gets one default rule set holding one default
                    // rule.
                    if(connection.RuleSets.Count == 0)
                    {
                        var ruleSet = connection.CreateRuleSet();
                        var rule = ruleSet.CreateRule();
                        ruleSet.Rules.Add(rule);
                        connection.RuleSets.Add(ruleSet);
                    }

                    Connections.Add(connection);
                }

                else if(xmlReader.NodeType == XmlNodeType.Element && string.Compare(xmlReader.Name, "type", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Base.Type type = new Type();
                    type.Read(xmlReader);
                    Types.Add(type);
                }

                else if(xmlReader.NodeType == XmlNodeType.Element && string.Compare(xmlReader.Name, "fragment", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    var fragment = new Fragment();
                    fragment.Read(xmlReader);

                    // Fragment labels are compared ignoring case, and the first fragment with a
                    // label wins; later duplicates are dropped.
                    if(!Fragments.Any(f => f.Label.Equals(fragment.Label, StringComparison.InvariantCultureIgnoreCase)))
                        Fragments.Add(fragment);
                }

                else
                    xmlReader.Read();
        }

        public void InitFromBuffer(string xmlBuffer)
        {
            _initializedFromBuffer = true;

            // A null buffer is read as empty, leaving no connections.
            using(var sr = new StringReader(xmlBuffer ?? ""))
                using(var xmlReader = XmlReader.Create(sr, XmlReaderSettingsInit()))
                    Init(xmlReader);

            _initialized = true;
        }

        private XmlReaderSettings XmlReaderSettingsInit()
        {
            // Fragment conformance lets the input hold several top-level elements, such as
            // connection elements with no single root; comments and whitespace are skipped.
            var s = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                IgnoreWhitespace = true,
                IgnoreComments = true
            };

            return s;
        }

        public void WriteConfig ()
        {
            WriteConfig(IniSection);
        }

        public void WriteConfig(string iniSection)
        {
            StringBuilder sb = null;
            var xmlWriterSettings = new XmlWriterSettings();

            XmlWriter xmlWriter;
            // String output only when no file name is set and the last load came from a buffer; in
            // every other case IniFile is used, and a file load that set it sends output there.
            if(string.IsNullOrEmpty(IniFile) && _initializedFromBuffer)
            {
                xmlWriterSettings.OmitXmlDeclaration = true;
                sb = new StringBuilder();
                xmlWriter = XmlWriter.Create(sb, xmlWriterSettings);
            }
            
            else
            {
                xmlWriterSettings.Indent = true;
                xmlWriterSettings.IndentChars = "    ";
                // Writes an indented file with four-space steps, replacing the whole file.
                xmlWriter = XmlWriter.Create(IniFile, xmlWriterSettings);
            }
            
            xmlWriter.WriteStartElement("config");
            // E.g. iniSection "DrareNo.Abc" gives target="DrareNo.Abc.dll".
            xmlWriter.WriteAttributeString("target", $"{iniSection}.dll");

            // Connections, then types, then fragments, each wrapped in its own element, matching
            // the names the reader recognises.
            foreach(var c in Connections)
            {
                xmlWriter.WriteStartElement("connection");
                c.Write(xmlWriter);
                xmlWriter.WriteEndElement();
            }

            foreach(var t in Types)
            {
                xmlWriter.WriteStartElement("type");
                t.Write(xmlWriter);
                xmlWriter.WriteEndElement();
            }

            foreach(var fragment in Fragments)
            {
                xmlWriter.WriteStartElement("fragment");
                fragment.Write(xmlWriter);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            xmlWriter.Close();

            // sb exists only in buffer mode, so ConfigurationXml changes only there.
            if(sb != null)
                ConfigurationXml = sb.ToString();
        }

        public enum OverWrite
        {
            /// <summary>
            /// Update and AddVersion share the value 3, so the two compare equal.
            /// </summary>
            Never = 0,
            Ignore = 1,
            Rename = 2,
            Update = 3,
            AddVersion = 3,
            Synchronize = 4,
            Replace = 5,
            Duplicate = 6,
            Append = 7,
            // the IRIS Next names: fail, keep the existing object as the position of the next
            // rules, or update it in place
            Error = Never,
            /// <summary>
            /// These three names are aliases and equal Never, Ignore and Update.
            /// </summary>
            Position = Ignore,
            Overwrite = Update
        } 

        public interface IConnection
        {
            void Write(XmlWriter xml);
        }
    }
}
