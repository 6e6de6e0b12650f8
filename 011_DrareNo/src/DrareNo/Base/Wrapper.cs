/*
 * Base for connectors to an external service. It stores shared settings, answers unsupported
 * operations with a warning and an empty result, and runs a staged connection. Connect brings the
 * connection up through validation, authorization, login, initialization and opening, in that
 * order, and each stage is recorded in a flag that a subclass's Do method sets. A stage found down
 * is first torn down together with every later stage and then tried once, and a failure stops
 * Connect there. Values set through extern labels fill the field and fragment XML written for
 * index fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace DrareNo.Base
{
    public abstract class Wrapper : IWrapper, IParameterizable
    {
        public ConfigBase Config { get; }
        /// <summary>
        /// Values set through extern.* labels, keyed by the full label as given. Lookups on this
        /// dictionary are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        protected bool ShowFiles;
        protected string Overwrite = "";
        protected string ObjectName = "name";
        protected string ObjectType = "";
        protected string ObjectClass = "";
        protected string Node = "";
        protected User User;

        protected Wrapper(ConfigBase config)
        {
            Config = config;
            // Registers this wrapper on the config, so code holding the config can reach it.
            Config.Wrapper = this;
            // Authorized is not listed here and starts false as a bool default.
            Initialized = Connected = Logged = Validated = false;
        }

        public abstract bool AddObject<T>(T ruleSet, Evaluator evaluator, Dictionary<string, string> fields,
            IEnumerable<string> files) where T : RuleSetBase;

        /// <summary>
        /// The default accepts every signal without doing anything and returns true.
        /// </summary>
        public virtual bool AddSignal<T>(T ruleSet, Evaluator evaluator, Dictionary<string, string> fields)
        {
            Logger.TraceVerbose("Base.Wrapper.AddSignal::");
            return true;
        }

        public virtual bool SetParameter(string label, string value)
        {
            // name and val feed only the trace line below: secrets appear there encrypted, and
            // node and object labels appear under their short names, such as "node" as "path". The
            // dispatch below uses the original label and value.
            var name = label;
            var val = value;
            if (name.Equals("password", StringComparison.CurrentCultureIgnoreCase))
            {
                val = Crypto.Encrypt(value);
            }
            else if (name.Equals("oauthAppKey", StringComparison.CurrentCultureIgnoreCase))
            {
                val = Crypto.Encrypt(value);
            }
            else if (name.Equals("oauthAppSecret", StringComparison.CurrentCultureIgnoreCase))
            {
                val = Crypto.Encrypt(value);
            }
            if (name.Equals("node", StringComparison.CurrentCultureIgnoreCase))
            {
                name = "path";
            }
            else if (name.Equals("objectType", StringComparison.CurrentCultureIgnoreCase))
            {
                name = "type";
            }
            else if (name.Equals("objectClass", StringComparison.CurrentCultureIgnoreCase))
            {
                name = "class";
            }
            else if (name.Equals("objectName", StringComparison.CurrentCultureIgnoreCase))
            {
                name = "name";
            }
            Logger.TraceVerbose("Base.Wrapper.SetParameter:: \"" + label + "\" (\"" + name + "\") \"" + val + "\"");
            if (label.Equals("interactive", StringComparison.InvariantCultureIgnoreCase))
            {
                return Config.SetParameter(label, value);
            }
            // Only "1" or "true", in any case, set ShowFiles; anything else, null included, clears
            // it.
            if (label.Equals("showFiles", StringComparison.InvariantCultureIgnoreCase))
            {
                var set = value != null && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) || value.Equals("true", StringComparison.InvariantCultureIgnoreCase));
                ShowFiles = set;
                return true;
            }
            // These labels are stored as given, null included. Unlike the proxy and OAuth
            // settings, none of them tears down the connection.
            if (label.Equals("overwrite", StringComparison.InvariantCultureIgnoreCase))
            {
                Overwrite = value;
                return true;
            }
            if (label.Equals("objectName", StringComparison.InvariantCultureIgnoreCase))
            {
                ObjectName = value;
                return true;
            }
            if (label.Equals("objectType", StringComparison.InvariantCultureIgnoreCase))
            {
                ObjectType = value;
                return true;
            }
            if (label.Equals("objectClass", StringComparison.InvariantCultureIgnoreCase))
            {
                ObjectClass = value;
                return true;
            }
            if (label.Equals("node", StringComparison.InvariantCultureIgnoreCase))
            {
                Node = value;
                return true;
            }
            // Labels of the form "extern.X" store the raw value under the full label and set field
            // X on the config. Setting the same label again replaces the stored value.
            if (label.StartsWith("extern.", StringComparison.InvariantCultureIgnoreCase))
            {
                // A null value is stored as an empty string but passed to SetField as null.
                // Substring(7) drops the "extern." prefix, so "extern.Title" sets field "Title".
                _values[label] = value ?? "";
                Config.SetField(0, 0, 0, label.Substring(7), value);
                return true;
            }
            // False tells the overriding SetParameter methods that the label is still unhandled.
            return false;
        }

        public virtual string GetParameter(string label)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetParameter is not supported");
            return string.Empty;
        }

        /// <summary>
        /// Writes one &lt;field&gt; element per index field. The value comes from the extern label
        /// for the field's Id, else from the one for its Name, else from a literal placeholder.
        /// Example: Id "7", Name "Title" and extern.Title set to "X" give &lt;field
        /// label="7"&gt;&lt;![CDATA[X]]&gt;&lt;/field&gt;. With neither label set, the body is
        /// fields["extern.7"], whose closing ']' sits right before the CDATA end. With the base
        /// GetIndexFields the list is empty and the result is "".
        /// </summary>
        protected string WriteFields()
        {
            var xml = string.Empty;
            var fields = GetIndexFields();
            foreach (var field in fields)
            {
                xml += "<field label=\"" + field.Id + "\">";
                var label = "extern." + field.Id;
                if (!_values.ContainsKey(label))
                {
                    label = "extern." + field.Name;
                }

                if (!_values.ContainsKey(label))
                {
                    xml += "<![CDATA[fields[\"extern." + field.Id + "\"]]]>";
                }
                else
                {
                    xml += "<![CDATA[" + _values[label] + "]]>";
                }

                xml += "</field>";
            }
            return xml;
        }

        /// <summary>
        /// Uses the same lookup and placeholder as WriteFields, writing &lt;fragment&gt; elements
        /// instead.
        /// </summary>
        protected string WriteFragments()
        {
            var xml = "";
            var fields = GetIndexFields();
            foreach (var field in fields)
            {
                xml += "<fragment label=\"" + field.Id + "\">";
                var label = "extern." + field.Id;
                if (!_values.ContainsKey(label))
                {
                    label = "extern." + field.Name;
                }

                if (!_values.ContainsKey(label))
                {
                    xml += "<![CDATA[fields[\"extern." + field.Id + "\"]]]>";
                }
                else
                {
                    xml += "<![CDATA[" + _values[label] + "]]>";
                }

                xml += "</fragment>";
            }
            return xml;
        }

        /// <summary>
        /// Default for callback-based authorization: it does nothing, never invokes the callback
        /// and returns false.
        /// </summary>
        public virtual bool Authorize(Action<bool> callback)
        {
            Logger.TraceVerbose("Base.Wrapper.Authorize::");
            return false;
        }

        public virtual bool AbortAuthorization(string userId)
        {
            Logger.TraceVerbose("Base.Wrapper.AbortAuthorization::");
            return false;
        }

        /// <summary>
        /// Stage flags read by Connect. Each is set from the matching Do method and cleared by the
        /// teardown helpers below.
        /// </summary>
        protected bool Validated { get; set; }
        protected bool Authorized { get; set; }
        protected bool Logged { get; set; }
        protected bool Initialized { get; set; }
        protected bool Connected { get; set; }

        protected void Validate()
        {
            Config.Debug("Validating connection to " + Config.ProductName);
            Validated = DoValidation();
        }

        /// <summary>
        /// The base Do methods succeed at once or only clear their flag. Overrides decide the real
        /// outcome of each stage.
        /// </summary>
        protected virtual bool DoValidation()
        {
            return true;
        }

        public virtual bool IsValid()
        {
            return Validated;
        }

        /// <summary>
        /// Tears down every stage, newest first: connection, initialization, login, authorization,
        /// then validation. Unauthorize, Logout and Reset below run the same chain but stop one,
        /// two and three steps earlier, so each stage's teardown also drops the stages built on it.
        /// </summary>
        void Invalidate()
        {
            Config.Debug("Invalidating connection to " + Config.ProductName);
            DoCloseConnection();
            DoReset();
            DoLogout();
            DoUnauthorize();
            DoInvalidate();
        }

        protected virtual void DoInvalidate()
        {
            Validated = false;
        }

        /// <summary>
        /// Private and parameterless, separate from the public Authorize(Action&lt;bool&gt;). Only
        /// Connect calls it.
        /// </summary>
        void Authorize()
        {
            Config.Debug("Authorizing connection to " + Config.ProductName);
            Authorized = DoAuthorization();
        }

        protected virtual bool DoAuthorization()
        {
            return true;
        }

        public virtual bool IsAuthorized()
        {
            return Authorized;
        }

        protected void Unauthorize()
        {
            Config.Debug("Unauthorizing connection to " + Config.ProductName);
            DoCloseConnection();
            DoReset();
            DoLogout();
            DoUnauthorize();
        }

        protected virtual void DoUnauthorize()
        {
            Authorized = false;
        }

        /// <summary>
        /// Also called from GetUser and, in a subclass, from the authorization event. An exception
        /// from DoLogin leaves Logged unchanged.
        /// </summary>
        protected void Login()
        {
            Logger.TraceVerbose("Base.Wrapper.Login::");
            Logged = DoLogin();
        }

        protected virtual bool DoLogin()
        {
            Config.Debug("Log in " + Config.ProductName);
            return true;
        }

        public bool IsLogged()
        {
            return Logged;
        }

        protected void Logout()
        {
            Config.Debug("Log out " + Config.ProductName);
            DoCloseConnection();
            DoReset();
            DoLogout();
        }

        protected virtual void DoLogout()
        {
            Logged = false;
        }

        /// <summary>
        /// Called only by Connect, after Reset.
        /// </summary>
        void Initialize()
        {
            Config.Debug("Initializing connection to " + Config.ProductName);
            Initialized = DoInitialization();
        }

        protected virtual bool DoInitialization()
        {
            return true;
        }

        public bool IsInitialized()
        {
            return Initialized;
        }

        protected void Reset()
        {
            Config.Debug("Resetting connection to " + Config.ProductName);
            DoCloseConnection();
            DoReset();
        }

        protected virtual void DoReset()
        {
            Initialized = false;
        }

        /// <summary>
        /// Each stage is checked and rebuilt only if down: teardown from that stage on, one
        /// attempt, one recheck. A failed recheck returns the current Connected flag at once, which
        /// the base DoCloseConnection sets false, and the later stages are not touched. Example: a
        /// connection that is valid and authorized but not logged in runs Logout, Login and
        /// IsLogged, and goes on to initialization only if the login took.
        /// </summary>
        public bool Connect()
        {
            Config.Debug("Connecting to " + Config.ProductName);
            if (!IsValid())
            {
                Invalidate();
                Validate();
                if (!IsValid())
                {
                    Config.Debug("Connection to " + Config.ProductName + " is invalid");
                    return Connected;
                }
                Config.Debug("Connection to " + Config.ProductName + " is valid");
            }

            // IsValid and IsAuthorized are virtual, so a subclass's own check, not just the flag,
            // decides each recheck.
            if (!IsAuthorized())
            {
                Unauthorize();
                Authorize();
                if (!IsAuthorized())
                {
                    Config.Debug("Connection to " + Config.ProductName + " is not authorized");
                    return Connected;
                }
                Config.Debug("Connection to " + Config.ProductName + " is authorized");
            }

            if (!IsLogged())
            {
                Logout();
                Login();
                if (!IsLogged())
                {
                    Config.Debug("Not logged in " + Config.ProductName);
                    return Connected;
                }
                Config.Debug("Logged in " + Config.ProductName);
            }

            if (!IsInitialized())
            {
                Reset();
                Initialize();
                if (!IsInitialized())
                {
                    Config.Debug("Connection to " + Config.ProductName + " is not initialized");
                    return Connected;
                }
                Config.Debug("Connection to " + Config.ProductName + " is initialized");
            }

            // Opening has no recheck; its result is only reported and returned.
            if (!IsConnected())
            {
                DoCloseConnection();
                OpenConnection();
            }
            Config.Debug((Connected ? "Connected" : "Not connected") + " to " + Config.ProductName);
            return Connected;
        }

        void OpenConnection()
        {
            Connected = DoConnection();
        }

        protected virtual bool DoConnection()
        {
            return true;
        }

        public virtual bool IsConnected()
        {
            Logger.TraceVerbose($"Base.Wrapper.IsConnected:: {Connected}");
            return Connected;
        }

        protected virtual void DoCloseConnection()
        {
            Connected = false;
        }

        /// <summary>
        /// Runs the full teardown. Any exception is traced and reported as ICE_INTERNALERROR, and
        /// the method returns false instead of throwing.
        /// </summary>
        public bool Disconnect()
        {
            Config.Debug("Disconnecting from " + Config.ProductName);
            try
            {
                Invalidate();
                return true;
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
                Config.Err(ErrorCode.ICE_INTERNALERROR, "Internal error", "Base.Wrapper.Disconnect::", ex);
            }
            return false;
        }

        /// <summary>
        /// This and the following defaults warn ICE_BADPARAMETER through the config. They return an
        /// empty list or Node, an empty string from GetPath, false from the transfer and delete
        /// methods, or null from GetNodePath and the two OAuth methods. Subclasses can override the
        /// ones the service supports.
        /// </summary>
        public virtual List<string> GetMimeTypes()
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetMimeTypes is not supported");
            return new List<string>();
        }

        public virtual List<string> GetList(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetList is not supported");
            return new List<string>();
        }

        public virtual DrareNo.Node GetNode(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetNode is not supported");
            return new DrareNo.Node();
        }

        public virtual string GetNodePath(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetNodePath is not supported");
            return null;
        }


        public virtual string GetPath(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetPath is not supported");
            return string.Empty;
        }


        /// <summary>
        /// The parameterless overloads pass null as the id, so overriding the id form covers both.
        /// </summary>
        public virtual List<DrareNo.Node> GetNodes()
        {
            Logger.TraceVerbose("Base.Wrapper.GetNodes::");
            return GetNodes(null);
        }

        public virtual List<DrareNo.Node> GetNodes(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetNodes is not supported");
            return new List<DrareNo.Node>();
        }

        public virtual List<DrareNo.Node> Diff(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "Diff is not supported");
            return new List<DrareNo.Node>();
        }

        public virtual List<string> GetLogins()
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetLogins is not supported");
            return new List<string>();
        }

        /// <summary>
        /// Logs in on demand and returns null when the login fails.
        /// </summary>
        public User GetUser()
        {
            if (!IsLogged())
            {
                Login();
            }
            return IsLogged() ? User : null;
        }

        public virtual List<Database> GetDatabases()
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetDatabases is not supported");
            return new List<Database>();
        }

        public virtual List<IndexField> GetIndexFields()
        {
            Logger.TraceVerbose("Base.Wrapper.GetIndexFields::");
            return GetIndexFields(null);
        }

        public virtual List<IndexField> GetIndexFields(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetIndexFields is not supported");
            return new List<IndexField>();
        }

        public virtual List<IndexField> SetIndexFields(string id, string label, string value)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "SetIndexFields is not supported");
            return new List<IndexField>();
        }

        public virtual List<ObjectType> GetObjectTypes()
        {
            Logger.TraceVerbose("Base.Wrapper.GetObjectTypes::");
            return GetObjectTypes(null);
        }

        public virtual List<ObjectType> GetObjectTypes(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetObjectTypes is not supported");
            return new List<ObjectType>();
        }

        public virtual List<ObjectClass> GetObjectClasses()
        {
            Logger.TraceVerbose("Base.Wrapper.GetObjectClasses::");
            return GetObjectClasses(null);
        }

        public virtual List<ObjectClass> GetObjectClasses(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetObjectClasses is not supported");
            return new List<ObjectClass>();
        }

        public virtual List<DataSource> GetDataSources()
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetDataSources is not supported");
            return new List<DataSource>();
        }

        public virtual List<string> GetData(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetData is not supported");
            return new List<string>();
        }

        public virtual bool Upload(string id, string name, string type, string path)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "Upload is not supported");
            return false;
        }

        public virtual bool Upload(string id, string name, Stream stream)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "Upload is not supported");
            return false;
        }

        public virtual bool Download(string id, string path)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "Download is not supported");
            return false;
        }

        public virtual bool Download(string id, Stream stream)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "Download is not supported");
            return false;
        }

        public virtual bool Delete(string id)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "Delete is not supported");
            return false;
        }

        /// <summary>
        /// Keeps the double extensions .ihqc.pdf and .ihqc.xps whole, matching them in any case and
        /// returning them in lowercase; other names go to Path.GetExtension. Example: "A.IHQC.PDF"
        /// gives ".ihqc.pdf" and "a.pdf" gives ".pdf". A null name throws NullReferenceException at
        /// EndsWith.
        /// </summary>
        protected string GetFileExtension(string file)
        {
            if (file.EndsWith(".ihqc.pdf",StringComparison.InvariantCultureIgnoreCase))
            {
                return ".ihqc.pdf";
            }
            if (file.EndsWith(".ihqc.xps",StringComparison.InvariantCultureIgnoreCase))
            {
                return ".ihqc.xps";
            }
            return Path.GetExtension(file);
        }

        public virtual string GetAuthorizationUrl()
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "Authorize is not supported");
            return null;
        }

        public virtual string GetAccessToken(string request)
        {
            Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "GetAccessToken is not supported");
            return null;
        }

    }
}
