using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DrareNo.Base
{
    /// <summary>
    /// Base API for classes that implement <see cref="DrareNo.IConnectClient"/>.
    /// This class is abstract and can't be used stand-alone.
    /// </summary>
    public abstract class OutputBaseApi : BaseApi
    {
        /// <summary>
        /// Keys ending in "#" plus a number, such as "amount#2", are treated as line items and
        /// removed after every AddObject call. All other fields stay set between calls until they
        /// are overwritten.
        /// </summary>
        protected internal Dictionary<string, string> Fields = new Dictionary<string, string>();
        protected internal Dictionary<string, string> Fragments = new Dictionary<string, string>();
        protected bool Registered;
        /// <summary>
        /// This is created on first use and reused. Its variable set is replaced at the start of
        /// every AddObject and AddSignal call.
        /// </summary>
        private Evaluator _evaluator;
        /// <summary>
        /// This is the directory of the file most recently passed to Execute. Parse resolves
        /// relative file paths against it.
        /// </summary>
        private string _root;

        /// <summary>
        /// The magic key that is used to validate a software key.
        /// </summary>
        protected string MagicKey { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OutputBaseApi"/> class. 
        /// Every class deriving from OutputBaseApi has to provide a magickey
        /// which is used to validate a software key.
        /// </summary>
        /// <param name="config">A ConfigBase class that holds all configuration data.</param>
        /// <param name="magicKey">The magic key that is used to validate a software key that has been provided by user.</param>
        protected OutputBaseApi( ConfigBase config, string magicKey )
            : base(config)
        {
            // The key must be assigned before CheckSoftwareKey runs, because that check hashes it.
            this.MagicKey = magicKey;
            try
            {
                // A failed check here is only reported and does not stop construction. Registered
                // then stays false, and AddObject and AddSignal run the check again.
                CheckSoftwareKey();
            }
            catch (Exception e)
            {
                Config.Err(ErrorCode.eRobotAPIErr, "CheckSoftwareKey failed", "Base.OutputBaseApi.CheckSoftwareKey:: failed", e );
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OutputBaseApi"/> class 
        /// with the default magic key.
        /// </summary>
        /// <param name="config">A ConfigBase class that holds all configuration data.</param>
        protected OutputBaseApi( ConfigBase config )
            : this(config,"MAGIC-KEY-PLACEHOLDER") // default magic key
        {
        }

        /// <summary>
        /// Validate a given software key.
        /// </summary>
        /// <returns>Return true if software key is correct, false otherwise.</returns>
        public bool Register()
        {
            Logger.TraceVerbose("Base.OutputBaseApi.Register::");
            try
            {
                //
                // if registration is successful, write info to ini file
                //
                if (DlgRegister.Register(this.Config, this.Config.ProductId, "DrareNo for " + this.Config.ProductName))
                {
                    // The key is stored under the product id. CheckSoftwareKey reads it back from
                    // there when no key has been configured.
                    Ini.WriteValue(null, "DrareNo", this.Config.ProductId, this.Config.SoftwareKey);
                    return (Registered = true);
                }
            }
            catch (Exception e)
            {
                this.Config.Err(ErrorCode.eRobotAPIErr, "Register failed", e);
            }
            return false;
        }

        /// <summary>
        /// Set the value of parameter label to value.
        /// </summary>
        /// <param name="label">The name of the parameter.</param>
        /// <param name="value">The value to set the parameter to.</param>
        /// <returns>Returns true in case if success, false otherwise.</returns>
        public override bool SetParameter(string label, string value)
        {
            Logger.TraceVerbose("Base.OutputBaseApi.SetParameter:: \"" + label + "\"");
            if (label != null && label.StartsWith("variable.", StringComparison.InvariantCultureIgnoreCase))
            {
                // Substring(9) removes the "variable." prefix, so "variable.customer" becomes
                // "customer". Variables are cleared after every AddObject or AddSignal call, so
                // they must be set again before each one.
                this.Config.Variables.Add(label.Substring(9), value ?? "");
                return true;
            }
            if (label != null && label.StartsWith("option.", StringComparison.InvariantCultureIgnoreCase))
            {
                // Substring(7) removes the "option." prefix. Options are cleared after every call,
                // just like variables.
                this.Config.Options.Add(label.Substring(7), value ?? "");
                return true;
            }
            if (label != null && label.Equals("baseDirectory", StringComparison.InvariantCultureIgnoreCase))
            {
                // There is no return here, so "baseDirectory" is also passed on to the
                // configuration below.
                this.BaseDirectory = value;
            }

            //
            // Map parameter onto configuration
            //

            var ret = this.Config.SetParameter(label, value);

            //
            // If label is SoftwareKey check if not valid
            //

            if ("SoftwareKey".Equals(label, StringComparison.InvariantCultureIgnoreCase))
            {
                // This runs after Config.SetParameter, so the check sees the newly set key. The
                // result of the check is not returned; only Registered changes.
                CheckSoftwareKey();
            }

            return ret;
        }

        /// <summary>
        /// Check if ConfigBase class is initialized.
        /// </summary>
        /// <returns>Return true if DrareNo is initialized, false otherwise.</returns>
        protected internal bool IsInitialized()
        {
            if (this.Config.IsInitialized())
                return true;

            this.Config.Err(ErrorCode.eObjectNotInitializedErr, "Missing configuration", "Call the Initialize method first!", null);
            return false;
        }

        /// <summary>
        /// Check if this instance of DrareNo is successfully registered.
        /// </summary>
        /// <returns>Return true if DrareNo is registered, false otherwise.</returns>
        public bool IsRegistered()
        {
            Logger.TraceVerbose("Base.OutputBaseApi.IsRegistered::");
            return Registered;
        }

        /// <summary>
        /// Check if a software key is combatible with a magic key or a registered software key.
        /// </summary>
        /// <returns>Return true if CheckSoftwareKey is successful, false otherwise.</returns>
        internal bool CheckSoftwareKey()
        {
            if (!string.IsNullOrEmpty(this.Config.MagicKey))
            {
                // The configured magic key must equal the hash of this instance's magic key,
                // compared ordinally. If they match, the software key is not checked at all.
                if (string.CompareOrdinal(this.Config.MagicKey, Crypto.Hash(this.MagicKey)) == 0)
                {
                    return (Registered = true);
                }
            }

            if (string.IsNullOrEmpty(this.Config.SoftwareKey))
            {
                // If no key is configured, the one saved by Register in the ini file is used.
                this.Config.SoftwareKey = Ini.GetStringValue(null, "DrareNo", this.Config.ProductId);
            }
            if (this.Config.CheckSoftwareKey(this.Config.SoftwareKey))
            {
                return (Registered = true);
            }

            // A failed check resets Registered, even if an earlier check had passed.
            return (Registered = false);
        }

        /// <summary>
        /// The Initialize method initializes the instance of the DrareNo SDK.
        /// The initialize method has to be called successfully once before any other member function can be called.
        /// Every DrareNo instance must have it's own copy of the iniFile.
        /// </summary>
        /// <param name="iniFile">The path to the configuration file.</param>
        /// <param name="logFile">The path to the log file.</param>
        /// <param name="trace">The trace level in string format  (0 to 5, default is 0).</param>
        /// <returns>Return true if DrareNo is successfully initialized and false otherwise.</returns>
        public bool Initialize(string iniFile, string logFile, string trace)
        {
            this.Config.LogFile = logFile;
            Logger.TraceVerbose("Base.OutputBaseApi.Initialize:: \"" + iniFile + "\" \"" + logFile + "\" \"" + trace + "\"");
            try
            {
                // Init can throw ICException. That is logged as is, while other exceptions are
                // reported as a failed initialization.
                this.Config.Init(iniFile);
                // The trace level is only changed when one is given. An empty or null value keeps
                // the current level.
                if (!string.IsNullOrEmpty(trace))
                    this.Config.InitTrace(trace);
                return true;
            }
            catch (ICException ice)
            {
                this.Config.Log(ice);
            }
            catch (Exception ex)
            {
                this.Config.Err(ErrorCode.eNotInitializedErr, "Initialize failed", ex);
            }
            return false;
        }

        /// <summary>
        /// The InitializeFromBuffer method functions the same as the Initialize function 
        /// except the configuration is already loaded from a buffer in memory.
        /// </summary>
        /// <param name="iniFile">The configuration held in a buffer in memory.</param>
        /// <param name="logFile">The path to the log file or null if no logging required.</param>
        /// <param name="trace">The trace level in string format  (0 to 5, default is 0).</param>
        /// <returns>Return true if DrareNo is successfully initialized and false otherwise.</returns>
        public bool InitializeFromBuffer(string iniFile, string logFile, string trace)
        {
            this.Config.LogFile = logFile;
            Logger.TraceVerbose("Base.OutputBaseApi.InitializeFromBuffer:: \"" + iniFile + "\" \"" + logFile + "\" \"" + trace + "\"");
            try
            {
                this.Config.InitFromBuffer(iniFile);
                if (!string.IsNullOrEmpty(trace))
                    this.Config.InitTrace(trace);
                return true;
            }
            catch (Exception ex)
            {
                this.Config.Err(ErrorCode.eNotInitializedErr, "Initialize failed", ex);
            }
            return false;
        }

        /// <summary>
        /// The Release method is the opposite of the Initialize method. It frees up all internal memory used in the DrareNo SDK.
        /// </summary>
        /// <returns>Return true if initialization is successfully released and false otherwise.</returns>
        public bool Release()
        {
            Logger.TraceVerbose("Base.OutputBaseApi.Release::");
            try
            {
                return this.Config.Release();
            }
            catch (ICException ice)
            {
                this.Config.Log(ice);
            }
            catch (Exception ex)
            {
                this.Config.Err(ErrorCode.eRobotAPIErr, "Release failed", ex);
            }

            return false;
        }

        /// <summary>
        /// This function gets the xml that was loaded by the initialize function. This 
        /// allows the interface to either first check or store the configuration in some way.
        /// </summary>
        /// <returns>Return the configuration xml read on initialization or 
        /// an empty string if DrareNo is not initialized.</returns>
        private string GetConfigXml()
        {
            if (!IsInitialized())
                return string.Empty;
            return this.Config.ConfigurationXml;
        }

        /// <summary>
        /// This function presents the configuration of KEYWatcher+. If Setup completes successfully, 
        /// all the data is stored to the ini file. The system that call KEYWatcher+ to export data should 
        /// call the <see cref="SetParameter"/> method at least once before calling Setup().
        /// </summary>
        /// <returns>Return true if setup completes successfully and false if the user cancels.</returns>
        public virtual bool Setup()
        {
            Logger.TraceVerbose("Base.OutputBaseApi.Setup::1");
            Config.Warn(ErrorCode.eNotSupportedErr, "Not supported", "Base.OutputBaseApi.Setup:: Setup is not supported");

            // Derived classes override this to show their setup. The base version always reports
            // "not supported" and returns false.
            return false;
        }

        /// <summary>
        /// This function presents the configuration of DrareNo. If Setup completes successfully, 
        /// all the data is stored to the passed buffer. The system that call DrareNo to export data should call 
        /// the <see cref="InitializeFromBuffer"/> method at least once before calling Setup.
        /// The buffer is a null-terminated string data buffer contains characters,
        /// and the size of the buffer has to be 20480 characters. The contents of the 
        /// buffer after the call is the XML stored in the passed value.
        /// </summary>
        /// <param name="configBuffer">A reference to a string containing configuration data or an empty string.</param>
        /// <returns>Return true if if setup completes successfully and false if the user cancels.</returns>
        public bool Setup(ref string configBuffer)
        {
            Logger.TraceVerbose("Base.OutputBaseApi.Setup::2 \"" + configBuffer + "\"");
            try
            {
                //
                // Call the specific Setup method to prompt the user to fill the values.
                //
                var ret = Setup();

                //
                // If Setup completes successfully buffer out the contents of
                // the configuration xml store in the object data member.
                //
                if (configBuffer != null && ret)
                    configBuffer = GetConfigXml();

                return ret;
            }
            catch (ICException ice)
            {
                this.Config.Log(ice);
            }
            catch (Exception ex)
            {
                this.Config.Err(ErrorCode.eRobotAPIErr, "Setup failed", ex);
            }

            return false;
        }

        /// <summary>
        /// Sets the value of a field that is used when a DET is passed to DrareNo.
        /// </summary>
        /// <param name="label">The field name.</param>
        /// <param name="value">The field value to set.</param>
        public void SetField(string label, string value)
        {
            Logger.TraceVerbose("Base.OutputBaseApi.SetField:: \"" + label + "\" \"" + value + "\"");
            try
            {
                // The indexer overwrites an existing value. A null label throws, and that
                // exception is reported here rather than passed on.
                Fields[label] = value;
            }
            catch (Exception ex)
            {
                this.Config.Err(ErrorCode.eRobotAPIErr, "SetField failed", ex);
            }
        }

        /// <summary>
        /// Before a DET can be passed to DrareNo, AddField is called to add the fields which will be defined in the DET as well as the type.
        /// </summary>
        /// <param name="currentType">The object type. If null or empty, type is ignored.</param>
        /// <param name="currentName">The field name. If null or empty, only the type is registered.</param>
        public void AddField(string currentType, string currentName)
        {
            Logger.TraceVerbose("Base.OutputBaseApi.AddField:: \"" + currentType + "\" \"" + currentName + "\"");
            if (!this.IsInitialized())
                return;

            try
            {
                // The type name match is case-sensitive. An unknown name, including null, adds a
                // new type.
                var type = this.Config.Types.Find(t => t.Name.Equals(currentType));
                if (type == null)
                {
                    type = new Type(currentType);
                    this.Config.Types.Add(type);
                }

                if (string.IsNullOrEmpty(currentName))
                    return;

                // A field name that is already registered for the type is ignored, so calling this
                // twice is harmless.
                var field = type.Fields.Find(f => f.Label.Equals(currentName));
                if (field != null)
                    return;

                field = new Field(currentName);
                type.Fields.Add(field);
            }
            catch (Exception ex)
            {
                this.Config.Err(ErrorCode.eRobotAPIErr, "AddField failed", ex);
            }
        }

        /// <summary>
        /// This function is called once for a DET.
        /// </summary>
        /// <param name="currentType">The object type.</param>
        /// <param name="currentName">The user defined DET name.</param>
        /// <param name="files">The file names the KEYWatcher+ should handle for this DET. The named files can de body or attachment parts, and even the DET XML itself.</param>
        /// <returns>Return true if AddObject completes successfully and false otherwise.</returns>
        public bool AddObject( string currentType, string currentName, IEnumerable<string> files )
        {
            if (!this.IsInitialized())
                return false;
            // The key is checked again on every call, so a key set later through SetParameter
            // takes effect here.
            if (!this.CheckSoftwareKey())
            {
                this.Config.Err(ErrorCode.eInvalidRegCodeErr, "Not registered");
                return false;
            }

            bool any = false;
            try
            {
                //
                // get the ruleset depending on the type (ie new, replace, reply) of mail being handled.
                // for each map associated with this type, interation over the fire rule and conditions 
                // then apply the map.
                //
                if (_evaluator == null)
                    _evaluator = new Evaluator();
                // A new dictionary is built on each call so that variables from the previous
                // document do not carry over. Configured variables are added with Add after "name"
                // and "type", so a variable with either of those names throws and fails the call.
                _evaluator.Variables = new Dictionary<string, dynamic> { { "name", currentName }, { "type", currentType } };

                foreach (var variable in Config.Variables)
                {
                    _evaluator.Variables.Add(variable.Key, variable.Value);
                }

                // The files are materialized once because they are passed to both the evaluator
                // and each connection.
                var filelist = files as IList<string> ?? files.ToList();
                _evaluator.SetFiles(filelist);
                Logger.TraceVerbose(string.Format("Base.OutputBaseApi.AddObject:: \"{0}\" \"{1}\" \"{2}\"", currentType, currentName, filelist.Count));

                foreach (var connection in this.Config.Connections)
                {
                    foreach (var ruleSet in connection.RuleSets)
                    {
                        //
                        // test if types associated with conditions match the type
                        // of message itself
                        //
                        if (!string.IsNullOrEmpty(ruleSet.Type))
                        {
                            // The rule set's type is placed inside quotes in an expression, which
                            // the evaluator then runs against the "type" variable.
                            var cond = "type.Equals(\"" + ruleSet.Type + "\")";
                            if (!_evaluator.EvaluateBool(cond, Fields))
                                continue; // check next fire rule for match in condition
                        }

                        if (string.IsNullOrEmpty(ruleSet.Condition) || _evaluator.EvaluateBool(ruleSet.Condition, Fields))
                        {
                            // A matching rule set with no rules counts as handled without opening
                            // the connection.
                            if (ruleSet.Rules.Count < 1)
                            {
                                any = true;
                            }
                            else
                            {
                                // Returning here still runs the finally block, so line items,
                                // variables and options are cleared.
                                if (!connection.IsConnected() && !connection.Connect())
                                    return false;
                                if (connection.AddObject(ruleSet, _evaluator, Fields, filelist))
                                    any = true;
                            }
                        }
                    }
                }

                if (!any)
                {
                    Config.Err(ErrorCode.eNoMatchingRuleErr, "No matching rule", "Base.OutputBaseApi.AddObject:: failed on \"" + currentType + "\" \"" + currentName + "\": no matching rule", null);
                    return false;
                }

                return true;
            }
            catch (ICException ice)
            {
                this.Config.Log(ice);
                return false;
            }
            catch (Exception ex)
            {
                Config.Err(ErrorCode.eRobotAPIErr, "Internal error", "Base.OutputBaseApi.AddObject:: failed on \"" + currentType + "\" \"" + currentName + "\"", ex);
                return false;
            }
            finally
            {
                // Cleanup runs on success, on failure and on early return. Only line-item fields
                // are removed; plain fields stay.
                this.ClearLineItems();
                this.Config.Variables.Clear();
                this.Config.Options.Clear();
            }
        }

        /// <summary>
        /// This function is called once for a DET.
        /// </summary>
        /// <param name="currentType">The object type.</param>
        /// <param name="currentName">The user defined DET name.</param>
        /// <param name="instance">An object of type string or string[].</param>
        /// <returns>Return true if AddObject completes successfully and false otherwise.</returns>
        public bool AddObject(string currentType, string currentName, object instance)
        {
            Logger.TraceVerbose("Base.OutputBaseApi.AddObject::2 \"" + currentType + "\" \"" + currentName + "\" " + (instance != null ? instance.ToString() : null));
            if ( !this.IsInitialized() )
                return false;

            try
            {
                // Inputs that are neither an object array nor a string fall through and return
                // false without any error being reported.
                if (instance is object[])
                {
                    // Array items that are not strings become null entries in the file list.
                    string[] files = ((object[])instance).Select(item => item as string).ToArray();
                    return this.AddObject(currentType, currentName, files);
                }
                else if (instance is string)
                {
                    string[] files = { (string)instance };
                    return this.AddObject(currentType, currentName, files);
                }
            }
            catch (ICException ice)
            {
                this.Config.Log(ice);
            }
            catch (Exception ex)
            {
                Config.Err(ErrorCode.eRobotAPIErr, "Internal error", "Base.OutputBaseApi.AddObject:: \"" + currentType + "\" \"" + currentName + "\" failed", ex);
            }

            return false;
        }

        /// <summary>
        /// Informs an event.
        /// </summary>
        /// <param name="currentType">The type of this event.</param>
        /// <param name="currentName">The name of this event.</param>
        /// <returns>Return true if AddSignal completes successfully and false otherwise.</returns>
        public virtual bool AddSignal(string currentType, string currentName)
        {
            Logger.TraceVerbose("Base.OutputBaseApi.AddSignal:: \"" + currentType + "\" \"" + currentName + "\"");
            if (!this.IsInitialized())
                return false;
            if (!this.CheckSoftwareKey())
            {
                this.Config.Err(ErrorCode.eInvalidRegCodeErr, "Not registered");
                return false;
            }

            bool any = false;
            try
            {
                //
                // get the ruleset depending on the type (ie new, replace, reply) of mail being handled.
                // for each map associated with this type, interation over the fire rule and conditions 
                // then apply the map.
                //
                if (_evaluator == null)
                    _evaluator = new Evaluator();
                // Signals also get a "signal" variable, holding the same value as "name".
                _evaluator.Variables = new Dictionary<string, dynamic> { { "signal", currentName }, { "name", currentName }, { "type", currentType } };

                foreach (var variable in Config.Variables)
                {
                    _evaluator.Variables.Add(variable.Key, variable.Value);
                }

                foreach (var connection in this.Config.Connections)
                {
                    foreach (var ruleSet in connection.RuleSets)
                    {
                        //
                        // test if types associated with conditions match the type
                        // of message itself
                        //
                        var ruleset = ruleSet;
                        if (!string.IsNullOrEmpty(ruleset.Type))
                        {
                            var cond = "type.Equals(\"" + ruleset.Type + "\")";
                            if (!_evaluator.EvaluateBool(cond, Fields))
                                continue; // check next fire rule for match in condition
                        }

                        if (string.IsNullOrEmpty(ruleset.Condition) || _evaluator.EvaluateBool(ruleset.Condition, Fields))
                        {
                            if (ruleset.Rules.Count >= 1)
                            {
                                // This throws instead of returning, so the failure is logged by
                                // the ICException handler and the finally block still runs.
                                if (!connection.IsConnected() && !connection.Connect())
                                    throw new ICException(ErrorLevel.eWarning, ErrorCode.eInvalidObjectErr, "Invalid connection", "Base.OutputBaseApi.AddSignal:: failed on \"" + currentType + "\" \"" + currentName + "\" : invalid connection");
                                if (connection.AddSignal(ruleset, _evaluator, Fields))
                                    any = true;
                            }
                            else
                                any = true;
                        }
                    }
                }

                if (!any)
                {
                    Config.Err(ErrorCode.eNoMatchingRuleErr, "Base.OutputBaseApi.AddSignal:: failed on \"" + currentType + "\" \"" + currentName + "\": no matching rule");
                    return false;
                }
                return true;
            }
            catch (ICException ice)
            {
                this.Config.Log(ice);
                return false;
            }
            catch (Exception ex)
            {
                // A KeyNotFoundException wrapped as the inner exception is reported as an unknown
                // field in the object mapping of this event.
                var kex = ex.InnerException as KeyNotFoundException;
                if (kex != null)
                {
                    Config.Err(ErrorCode.eRobotAPIErr, "Base.OutputBaseApi.AddSignal:: failed on type \"" + currentType + "\" : unknown field found in object mapping for \"" + currentName + "\" event");
                    return false;
                }
                Config.Err(ErrorCode.eRobotAPIErr, "Base.OutputBaseApi.AddSignal:: failed on \"" + currentType + "\" \"" + currentName + "\"", ex);
                return false;
            }
            finally
            {
                // Only variables and options are cleared here. Fields, including line items, stay
                // set after a signal.
                this.Config.Variables.Clear();
                this.Config.Options.Clear();
            }
        }

        /// <summary>
        /// Remove all fields with a line item.
        /// </summary>
        private void ClearLineItems()
        {
            var keys = this.Fields.Keys.ToList();
            foreach (var key in keys)
            {
                var index = key.LastIndexOf('#');
                // A number is required after the last "#", and "#" must not be the first
                // character. So "amount#3" is removed, while "#3" and "a#b" are kept.
                if ((index > 0) && (int.TryParse(key.Substring(index + 1), out _)))
                    this.Fields.Remove(key);
            }
        }

        /// <summary>
        /// Load xml data from file and send to KEYWatcher+ for processing.
        /// </summary>
        /// <param name="path">The xml file to load.</param>
        /// <returns>Return true if the file has been successfully processed, false otherwise.</returns>
        public bool Execute( string path )
        {
            Logger.TraceVerbose("Base.OutputBaseApi.Execute:: \"" + path + "\"");
            if (!this.IsInitialized())
                return false;

            try
            {
                if ( !File.Exists( path ) )
                {
                    Config.Err(ErrorCode.eNoFileErr, "File not found", "Input file not found" );
                    return false;
                }
                // This is stored before parsing, because relative file paths inside the document
                // are resolved against it.
                _root = Path.GetDirectoryName( path );

                try
                {
                    // Fragment conformance lets the reader accept input that is not a single
                    // well-formed document. Whitespace and comments are skipped, so only element
                    // nodes matter to Parse.
                    var settings = new System.Xml.XmlReaderSettings
                    {
                        ConformanceLevel = System.Xml.ConformanceLevel.Fragment,
                        IgnoreWhitespace = true,
                        IgnoreComments = true
                    };
                    using (var reader = System.Xml.XmlReader.Create(path, settings))
                    {
                        var doc = new System.Xml.XmlDocument();
                        doc.Load(reader);
                        // Any exception other than ICException raised while loading or parsing is
                        // reported as invalid XML.
                        return Parse(doc.DocumentElement);
                    }
                }
                catch (ICException ice)
                {
                    this.Config.Log(ice);
                    return false;
                }
                catch (Exception ex)
                {
                    Config.Err( ErrorCode.eRobotParseErr, "Invalid xml", ex );
                    return false;
                }
            }
            catch (ICException ice)
            {
                this.Config.Log(ice);
            }
            catch (Exception ex)
            {
                Config.Err(ErrorCode.eRobotAPIErr, "Internal error", "Base.OutputBaseApi.Execute:: \"" + path + "\" failed", ex);
            }

            return false;
        }

        /// <summary>
        /// Recursive routine for parsing xml file.
        /// </summary>
        /// <param name="xml">The current xml document node.</param>
        /// <returns>Return true if the node has been successfully processed, false otherwise.</returns>
        private bool Parse(System.Xml.XmlNode xml)
        {
            // handle simple fields
            if (string.Compare(xml.Name, "field", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // A field element without attributes is skipped but still counts as success.
                if (xml.Attributes == null)
                    return true;
                // A missing "label" attribute throws a NullReferenceException, which Execute
                // reports as invalid XML.
                var label = xml.Attributes["label"].Value;
                var value = xml.InnerText;
                Logger.TraceVerbose("Base.OutputBaseApi.Parse:: SetField {0} {1}", label, value);
                this.SetField(label, value);

                return true;
            }

            // handle objects
            if (string.Compare(xml.Name, "object", StringComparison.OrdinalIgnoreCase) == 0 && (xml.Attributes != null))
            {
                // The "name" and "type" attributes are required. If either is missing, parsing
                // stops with an exception.
                var name = xml.Attributes["name"].Value;
                var type = xml.Attributes["type"].Value;
                var files = new List<String>();

                foreach (System.Xml.XmlNode child in xml.ChildNodes)
                {
                    // Only child elements named "file" are used. Field elements nested inside an
                    // object are not applied.
                    if (child.NodeType != System.Xml.XmlNodeType.Element || (string.Compare(child.Name, "file", StringComparison.OrdinalIgnoreCase) != 0))
                        continue;
                    var file = child.InnerText;
                    if (!Path.IsPathRooted(file))
                        file = Path.Combine(this._root, file);
                    if (!File.Exists(file))
                        file = Path.GetFullPath(file);
                    if (!File.Exists(file))
                    {
                        Config.Err(ErrorCode.eNoFileErr, "File not found", "File " + file + " not found");
                        // A single missing file fails this object. Because the caller uses All, it
                        // also stops processing of the elements that follow.
                        return false;
                    }
                    Logger.TraceVerbose("Base.OutputBaseApi.Parse:: add file {0}", file);
                    files.Add(file);
                }
                Logger.TraceVerbose("Base.OutputBaseApi.Parse:: AddObject {0} {1}", name, type);

                // Fields set by earlier field elements in document order apply to this object. Its
                // line items are cleared once the object is done.
                return this.AddObject(type, name, files.ToArray());
            }

            // handle signals
            if (string.Compare(xml.Name, "signal", StringComparison.OrdinalIgnoreCase) == 0 && (xml.Attributes != null))
            {
                var name = xml.Attributes["name"].Value;
                var type = xml.Attributes["type"].Value;
                Logger.TraceVerbose("Base.OutputBaseApi.Parse:: AddSignal {0} {1}", name, type);

                // The signal sees the fields set by elements before it in document order.
                return this.AddSignal(type, name);
            }

            // process child nodes
            return xml.ChildNodes.Cast<System.Xml.XmlNode>().Where(node => node.NodeType == System.Xml.XmlNodeType.Element).All(Parse);
        }
    }
}
