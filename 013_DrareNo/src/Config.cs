/*
 * Holds one connector's configuration and diagnostics: its connections, field types and fragments,
 * the log and trace file paths, and the last error. Init, InitFromBuffer and InitFromConfig each
 * load state through an abstract hook or a connection, then mark the instance initialized even
 * when loading failed and was logged as a warning. Log records each entry in the inherited Error
 * object and writes it to a daily file in a folder named in the registry, and to LogFile. Trace
 * lines of the form ruleSet#rule#path are loaded by InitTrace, matched by FindTrace and appended
 * by SaveTrace. WriteConfig writes connections, types and fragments back either as INI sections or
 * as XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace DrareNo
{
    /// <summary>
    /// Types, Error, OnError, MagicKey, SoftwareKey and Interactive are not declared here; they are
    /// used as members of Base.Config.
    /// </summary>
    abstract class Config : Base.Config
    {
        protected const string BtcSection = "FieldsTypesBatch";
        protected const string DocSection = "FieldsTypesDocument";

        /// <summary>
        /// Backing field of FromGarvaren; InitFromBuffer and InitFromConfig set it to false
        /// directly.
        /// </summary>
        private bool _fromGarvaren;
        /// <summary>
        /// True after InitFromBuffer or InitFromConfig and false after Init(string); WriteConfig
        /// writes its XML to ConfigurationXml instead of a file only when this is true and IniFile
        /// is empty.
        /// </summary>
        private bool _initializedFromBuffer;
        /// <summary>
        /// Set at the end of every Init variant whether or not loading succeeded, so IsInitialized
        /// only tells that one of them was called.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// InitFromConfig appends to this list, WriteConfig writes each entry, and CloseConnections
        /// closes each one.
        /// </summary>
        public List<IConnection> Connections = new List<IConnection>();

        public string IniFile;
        public string LogFile;

        /// <summary>
        /// OutputBaseApi.Execute loads its input into an XmlDocument when this is true, and walks
        /// it with a forward-only XmlReader when false.
        /// </summary>
        public bool XmlDom = true;

        private string _trace;

        /// <summary>
        /// Set only when WriteConfig writes to memory; otherwise it keeps its previous value, which
        /// starts as null.
        /// </summary>
        public string ConfigurationXml;

        /// <summary>
        /// fromGarvaren is stored by the subclass; the public Init(string) always passes false.
        /// </summary>
        public abstract void Init(string iniFile, bool fromGarvaren);
        protected abstract void Init(XmlReader xmlReader);

        public bool FromGarvaren
        {
            get
            {
                return _fromGarvaren;
            }
            protected set
            {
                _fromGarvaren = value;
            }
        }

        public bool IsInitialized()
        {
            return _initialized;
        }

        /// <summary>
        /// Starts as "" so that the first Log call looks up the folder in the registry. While it is
        /// non-null, the registry is read again on every Log call; once it is set to null, the
        /// daily log stays off for the life of this object.
        /// </summary>
        String _logs = "";
        /// <summary>
        /// Filled by InitTrace; a trace file with no content yields one null entry, which is why
        /// FindTrace filters out nulls.
        /// </summary>
        private readonly List<string> _traceLines = new List<string>();
        /// <summary>
        /// Fragment labels, written by WriteConfig either as fragment elements or as INI keys.
        /// </summary>
        public List<string> Fragments = new List<string>();

        public string Trace
        {
            get { return _trace; }
        }

        /// <summary>
        /// Matches three labels, ignoring case, and stores the value as given, null included; any
        /// other label, or a null one, records a SetParameterFailed error and returns false.
        /// </summary>
        public bool SetParameter(string label, string value)
        {
            if (label == null)
            {
				Log(ErrorLevel.Error, ErrorCode.SetParameterFailed, "Invalid Parameter 'null'.");
                return false;
            }
			// config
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
            Log(ErrorLevel.Error, ErrorCode.SetParameterFailed, string.Format("Invalid Parameter '{0}'.", label));
            return false;
        }
		
        /// <summary>
        /// The do-while calls ReadLine once before the first Peek, so a file with no content adds a
        /// single null line. A read failure is passed to Logger and swallowed, and _trace is still
        /// set, so SaveTrace will append to that path even if it could not be read.
        /// </summary>
        public void InitTrace(string trace)
        {
            if (string.IsNullOrEmpty(trace))
            {
                return;
            }
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(trace);
                do
                {
                    _traceLines.Add(reader.ReadLine());
                } while (reader.Peek() != -1);
            }
            catch (System.Exception ex)
            {
                Logger.TraceException(ex);
            }
            if (reader != null)
            {
                reader.Close();
            }
            _trace = trace;
        }

        public bool FindTrace(int ruleSet, int rule)
        {
            return FindTrace(ruleSet, rule, "");
        }

        public bool FindTrace(int ruleSet, int rule, string path)
        {
            if (_traceLines == null)
            {
                return false;
            }
            // Example: ruleSet 3, rule 7 and the default path give "3#7#"; a trace line must equal
            // this exactly, including case and spacing.
            var search = string.Format("{0}#{1}#{2}", ruleSet, rule, path);
            // Only the lines loaded by InitTrace are searched; a line written later by SaveTrace
            // is not seen until the file is loaded again.
            return _traceLines.Where(traceLine => traceLine != null).Any(traceLine => traceLine.Equals(search));
        }

        public bool SaveTrace(int ruleSet, int rule)
        {
            return SaveTrace(ruleSet, rule, "");
        }

        /// <summary>
        /// Appends one line to the trace file. Returns true even when there is no trace file or
        /// the write fails.
        /// </summary>
        public bool SaveTrace(int ruleSet, int rule, string path)
        {
            if (string.IsNullOrEmpty(_trace))
            {
                return true;
            }
            StreamWriter writer = null;
            try
            {
                // Opens the file in append mode, creating it if it does not exist, and writes the
                // same ruleSet#rule#path form that FindTrace looks for.
                writer = new StreamWriter(_trace, true);
                writer.WriteLine("{0}#{1}#{2}", ruleSet, rule, path);
            }
            catch (System.Exception ex)
            {
                Logger.TraceException(ex);
            }
            if (writer != null)
            {
                writer.Close();
            }
            return true;
        }

        public bool Log(ErrorLevel errorLevel, ErrorCode errorCode, string errorTitle)
        {
            return Log(errorLevel, errorCode, errorTitle, null);
        }
		
        /// <summary>
        /// Updates Error, then writes the entry to the daily log folder, to Logger.TraceLog and to
        /// LogFile. Every failure inside is passed to Logger.TraceException rather than thrown, and
        /// both return statements give true.
        /// </summary>
        public bool Log(ErrorLevel errorLevel, ErrorCode errorCode, string errorTitle, System.Exception ex)
        {
            if (Error == null)
            {
                Error = new ErrorMessage();
            }
			
            string errorMessage = null;
			
			if (ex!=null) {
				errorMessage = ex.ToString();
			}
			
			// An Error entry always replaces Error and sets OnError. A lower level replaces Error
			// only while OnError is false, so an Info entry logged after an error leaves that
			// error visible to GetLastError.
			if (errorLevel == ErrorLevel.Error)
			{
				OnError = true;
				Error.Level = errorLevel;
				Error.Code = errorCode;
				Error.Text = errorTitle;
				Error.Message = errorMessage;
			}
			else if (OnError == false)
			{
				Error.Level = errorLevel;
				Error.Code = errorCode;
				Error.Text = errorTitle;
				Error.Message = errorMessage;
			}
			// Normalizes line breaks for the log files only, after Error.Message has already taken
			// the raw text: "a\nb" becomes "a\r\nb", and "a\r\nb" first becomes "a\r\r\nb" and
			// then goes back to "a\r\nb".
			if (!string.IsNullOrEmpty(errorMessage)) 
			{
                errorMessage = errorMessage.Replace("\n", "\r\n");
                errorMessage = errorMessage.Replace("\r\r","\r");
			}

            // Get error code from Exceptions
            if (ex != null)
            {
                // Exception here resolves to a DrareNo type that has a Code, not to
                // System.Exception. Its Code is copied only when OnError is false, which after the
                // Error branch above means only for lower levels while no error is pending.
                var exception = ex as Exception;
                if (exception != null && !OnError)
                {
                    Error.Code = exception.Code;
                }
            }
			
			StreamWriter logWriter;
			
			logWriter = null;
			if (_logs!=null) {
				RegistryKey hklm = Registry.LocalMachine;
				try
				{
					// Reads the Logs value under HKLM. When the key is missing, _logs keeps its
					// previous value, so on the first call it stays empty and the daily log is
					// switched off.
					hklm = hklm.OpenSubKey("Software\\BRAROZO\\DrareNo");
					if (hklm!=null) {
						_logs = hklm.GetValue("Logs", "") as string;
					}
				}
				catch (System.Exception ex2)
				{
					Logger.TraceException(ex2);
				}
				if (string.IsNullOrEmpty(_logs))
				{
					_logs = null;
				}
				else
				{
					try
					{
						// One file per day, named yyyyMMdd.log, in that folder. Each entry is a
						// line holding the time, a tab, the numeric level in brackets and the
						// title, followed by the exception text if there is any.
						string logFile = string.Format("{0:yyyyMMdd}.log", DateTime.Now.Date);
						logFile = Path.Combine(_logs, logFile);

						logWriter = new StreamWriter(logFile, true);
						logWriter.WriteLine("{0:dd/MM/yyyy HH:mm:ss}\t({1}) {2}", DateTime.Now, (int)errorLevel, errorTitle);
						if (!string.IsNullOrEmpty(errorMessage))
						{
							logWriter.WriteLine(errorMessage);
						}
					}
					catch (System.Exception ex3)
					{
						Logger.TraceException(ex3);
						// A failed write turns the daily log off for every later call.
						_logs = null;
					}
					finally
					{
						try
						{
							if (logWriter != null)
							{
								logWriter.Flush();
								logWriter.Close();
							}
						}
						catch (System.Exception ex3)
						{
							Logger.TraceException(ex3);
						}
					}
				}
			}
			// Runs whether or not either file log is configured.
			Logger.TraceLog(errorLevel, errorCode, errorTitle, errorMessage);
			
            // LogFile is set by the OutputBaseApi initializers; when it is empty, only the
            // registry folder and Logger receive the entry.
            if (string.IsNullOrEmpty(LogFile))
            {
                return true;
            }
            // Uses the same line format as the daily log; a failure to open or write goes to
            // Logger, and the method still returns true.
            try
            {
                logWriter = new StreamWriter(LogFile, true);
                logWriter.WriteLine("{0:dd/MM/yyyy HH:mm:ss}\t({1}) {2}", DateTime.Now, (int)errorLevel, errorTitle);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    logWriter.WriteLine(errorMessage);
                }
            }
            catch (System.Exception e)
            {
                Logger.TraceException(e);
            }
            try
            {
                if (logWriter != null)
                {
                    logWriter.Flush();
                    logWriter.Close();
                }
            }
            catch (System.Exception e)
            {
                Logger.TraceException(e);
            }
            return true;
        }

        public virtual bool DisplayLog()
        {
            return false;
        }

        /// <summary>
        /// IniFile is stored before the abstract Init runs, and _initializedFromBuffer is cleared
        /// so that WriteConfig targets that file. A failure inside the subclass Init becomes a
        /// ClassNotInitialized warning, yet _initialized is still set to true.
        /// </summary>
        public void Init(String iniFile)
        {
			IniFile = iniFile;
			_initializedFromBuffer = false;
            try
            {
                Init(iniFile, false);
            }
            catch (System.Exception ex)
            {
                Log(ErrorLevel.Warning, ErrorCode.ClassNotInitialized, "Missing configuration", ex);
            }
			_initialized = true;
        }

        /// <summary>
        /// Calls Close on each connection, ignores what it returns and leaves the list intact, so a
        /// later WriteConfig still writes them.
        /// </summary>
        public bool CloseConnections()
        {
            foreach (var connection in Connections)
            {
                connection.Close();
            }
            return true;
        }
		
        /// <summary>
        /// Parses the string as an XML fragment, so several top-level elements are accepted, with
        /// whitespace and comments skipped. IniFile is left as it was, so WriteConfig writes to
        /// memory afterwards only if no file path had been set. Parse errors are logged as an
        /// InitFailed warning, and the object is still marked initialized.
        /// </summary>
        public void InitFromBuffer(string xmlBuffer)
        {
            _fromGarvaren = false;
			_initializedFromBuffer = true;
            try
            {
                var readerSettings = new XmlReaderSettings
                    {
                        ConformanceLevel = ConformanceLevel.Fragment,
                        IgnoreWhitespace = true,
                        IgnoreComments = true
                    };
                var ioReader = new StringReader(xmlBuffer);
                var xmlReader = XmlReader.Create(@ioReader, readerSettings);
                Init(xmlReader);
                xmlReader.Close();
            }
            catch (System.Exception ex)
            {
                Log(ErrorLevel.Warning, ErrorCode.InitFailed, "Invalid configuration", ex);
            }
            _initialized = true;
        }

		/// <summary>
		/// Adds the given connection without reading any configuration, and marks the object as
		/// buffer-initialized so that, with IniFile empty, WriteConfig produces ConfigurationXml.
		/// </summary>
		public void InitFromConfig(IConnection connection)
        {
            _fromGarvaren = false;
			_initializedFromBuffer = true;
            try
            {
				Connections.Add(connection);
            }
            catch (System.Exception ex)
            {
                Log(ErrorLevel.Warning, ErrorCode.InitFailed, "Invalid configuration", ex);
            }
            _initialized = true;
        }

        /// <summary>
        /// Same reader settings as InitFromBuffer, for subclasses that parse configuration XML
        /// themselves.
        /// </summary>
        protected XmlReaderSettings XmlReaderSettingsInit()
        {
            return new XmlReaderSettings
                {
                    ConformanceLevel = ConformanceLevel.Fragment,
                    IgnoreWhitespace = true,
                    IgnoreComments = true
                };
        }

        /// <summary>
        /// Chooses the INI format when IniFile ends in .ini, compared without regard to case, and
        /// XML for any other path or for none. The INI branch first deletes the numbered sections
        /// counted by the previous write, then writes each list again under fresh numbers.
        /// </summary>
        public void WriteConfig(string iniSection)
        {
            if (String.Compare(Path.GetExtension(IniFile), ".ini", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // remove bank if exists
                int n, bank = Ini.GetIntValue(IniFile, iniSection, "connections.Count") + 1;
                for (n = 1; n < bank; n++)
                {
                    Ini.DeleteSection(IniFile, iniSection + "." + string.Format("connections_{0:00}", n));
                }

                int i = 1;
                Ini.WriteValue(IniFile, iniSection, "connections.Count", ""+Connections.Count);
                foreach (var connection in Connections)
                {
                    connection.Write(IniFile, iniSection + "." + string.Format("connections_{0:00}", i));
                    i++;
                }

                // remove bank if exists
                bank = Ini.GetIntValue(IniFile, iniSection, "types.Count") + 1;
                for (n = 1; n < bank; n++)
                {
                    Ini.DeleteSection(IniFile, iniSection + "." + string.Format("types_{0:00}", n));
                }

                i = 1;
                Ini.WriteValue(IniFile, iniSection, "types.Count", ""+Types.Count);
                foreach (var type in Types)
                {
                    type.Write(IniFile, iniSection + "." + string.Format("types_{0:00}", i));
                    i++;
                }

                // remove bank if exists
                Ini.DeleteSection(IniFile, iniSection + "." + "fragments");
                i = 1;
                Ini.WriteValue(IniFile, iniSection, "fragments.Count", ""+Fragments.Count);
                foreach (var fragment in Fragments)
                {
                    Ini.WriteValue(IniFile, iniSection + "." + "fragments", string.Format("fragments_{0:00}", i), fragment);
                    i++;
                }
            }
            else
            {
          		XmlWriter xml;
				StringBuilder configBuilder = null;
                var writerSettings = new XmlWriterSettings();
                // With no file path after a buffer or connection initialization, the XML goes to a
                // StringBuilder without an XML declaration and ends up in ConfigurationXml;
                // otherwise it is written to IniFile, indented by four spaces.
                if (string.IsNullOrEmpty(IniFile) && _initializedFromBuffer == true)
				{
                    writerSettings.OmitXmlDeclaration = true;
                    configBuilder = new StringBuilder();
                    xml = XmlWriter.Create(configBuilder, writerSettings);
				}
				else {
                    writerSettings.Indent = true;
                    writerSettings.IndentChars = "    ";
                    xml = XmlWriter.Create(IniFile, writerSettings);
				}

                xml.WriteStartElement("config");
                // Example: iniSection "Out" gives target="Out.dll".
                xml.WriteAttributeString("target", iniSection + ".dll");

                foreach (var connection in Connections)
                {
                    xml.WriteStartElement("connection");
                    // Each connection writes its own attributes and children inside the connection
                    // element opened here.
                    connection.Write(xml);
                    xml.WriteEndElement();
                }

                foreach (var type in Types)
                {
                    xml.WriteStartElement("type");
                    type.Write(xml);
                    xml.WriteEndElement();
                }
            
                foreach (var fragment in Fragments)
                {
                    xml.WriteStartElement("fragment");
                    // A fragment is stored only as its label attribute, with no content.
                    xml.WriteAttributeString("label", fragment);
                    xml.WriteEndElement();
                }
                

                xml.WriteEndElement();
                xml.Flush();
                xml.Close();

				if (configBuilder!=null) 
				{
					ConfigurationXml = configBuilder.ToString();
				}
            }
        }

        /* Exported connection data.
         */
        public interface IConnection
        {
            void Write(String iniFile, String section);
            void Write(XmlWriter xml);
            bool Close();
        }

        public enum OverWrite
        {
            Never = 0,
            Ignore = 1,
            Rename = 2,
            Update = 3,
            /// <summary>
            /// AddVersion and Update share the value 3, so they compare equal, and a stored 3
            /// cannot tell which one was meant.
            /// </summary>
            AddVersion = 3,
            Synchronize = 4,
            Replace = 5
        }
    } // class Config
} // namespace
