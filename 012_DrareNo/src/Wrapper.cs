/*
 * Holds the shared settings and parsing logic for repository connectors. Derived classes receive
 * settings as label/value pairs through SetParameter, which records every pair (encrypting
 * credential values) in a dictionary exposed by GetConfigAttributes and copies recognised labels
 * into protected fields. The virtual repository operations mostly log a not-supported warning and
 * return an empty result, so a derived wrapper overrides only what its repository offers.
 * Protected helpers turn loosely formatted strings into booleans, numbers, dates and GUIDs by
 * trying the current culture and then a fixed culture list, and group "name#n" keys into per-line
 * dictionaries. WebWrapper adds OAuth and proxy settings, chaining to the base SetParameter first
 * and clearing Logged and Connected whenever one changes, and builds a cached WebProxy from
 * explicit settings or a native lookup.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using System.Linq;
using GARVAREN;

namespace DrareNo
{
	/// <summary>
	/// Base for repository wrappers; each derived class must supply Config, because SetParameter
	/// and most default operations log through it.
	/// </summary>
	abstract class Wrapper
	{
		/// <summary>
		/// Every label passed to SetParameter, stored under its own name and again under its alias,
		/// with password and OAuth values encrypted; handed out by reference through
		/// GetConfigAttributes.
		/// </summary>
		private readonly Dictionary<string, string> _configAttributes = new Dictionary<string, string>();
		protected string Overwrite = "";
		protected string ObjectName = "name";
		protected string ObjectType = "Document";
		protected string ObjectClass = "";
		protected string Node = "";
		/// <summary>
		/// Values whose labels start with "extern.", keyed by the full label; WriteFields reads
		/// them.
		/// </summary>
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

		protected bool ShowFiles;

		public bool Logged;
		public bool Connected;
		protected bool Unified;

		protected string UnifyId;
		protected string UnifyPath;
		protected string UnifyFile;
		protected string UnifyName;
		protected string UnifyType;

	    /// <summary>
	    /// Fallback cultures tried in this order after the current culture by the number and date
	    /// helpers; the first culture that parses wins, so reordering can change how ambiguous text
	    /// is read.
	    /// </summary>
	    protected string[] CultureNames = {
				"fr", "fr-BE", "fr-FR", "fr-CH", "nl", "de", "en-GB", "it", "es", "pt", "ja", "ko", "zh-CHS", "tr", "fa", "da", "no", "sv", "fi", 
      "en-US"
	    };

		/// <summary>
		/// True only while DoConnect is waiting on the dialog's Connect call.
		/// </summary>
		public bool InConnect;

		protected abstract Config Config { get; }

		// Send parameters to a wrapper
		public virtual bool SetParameter(string label, string value)
		{
			// Used to lookup the attributes
			string name = label;
			// Encryption matches these four labels case-sensitively. Every label is recorded below
			// before any return, so even labels this method answers false for appear in the
			// attribute dictionary.
			string actual = value;

			// Encrypt sensitive data before storing it
			if (name == "password")
				actual = Crypto.Encrypt(value);
			else if (name == "oauthAppKey")
				actual = Crypto.Encrypt(value);
			else if (name == "oauthAppSecret")
				actual = Crypto.Encrypt(value);
			else if (name == "oauthString")
			    actual = Crypto.Encrypt(value);

			// Store the configuration
			if (_configAttributes.ContainsKey(name))
			{
				_configAttributes[name] = actual;
			}
			else
			{
				_configAttributes.Add(name, actual);
			}
			
			// Rename configuration parameters
			if (name == "node")
				name = "path";
			else if (name.Equals("objectType", StringComparison.CurrentCultureIgnoreCase))
				name = "type";
			else if (name.Equals("objectClass", StringComparison.CurrentCultureIgnoreCase))
				name = "class";
			else if (name.Equals("objectName", StringComparison.CurrentCultureIgnoreCase))
				name = "name";
			else if (name.Equals("cxType", StringComparison.CurrentCultureIgnoreCase))
				name = "connectionType";
			else if (name.Equals("authMode", StringComparison.CurrentCultureIgnoreCase))
				name = "authenticationMode";

			// Store the configuration
			if (_configAttributes.ContainsKey(name))
			{
				// Second store under the alias, so "objectType" is found under both "objectType"
				// and "type"; a label with no alias just rewrites its own entry with the same
				// value.
				_configAttributes[name] = actual;
			}
			else
			{
				_configAttributes.Add(name, actual);
			}
			
			// Masking uses the same four exact labels as the encryption step, so the debug log
			// never shows those values.
			string logged = (label == "password" || label == "oauthAppKey" || label == "oauthAppSecret" || label == "oauthString") ? "***" : actual;
			Config.Log(ErrorLevel.Debug, ErrorCode.NoError, $"Wrapper.SetParameter()::{label} ({name}) = {logged}");

			// These values are stored in the base class 
			if (label.Equals("interactive", StringComparison.InvariantCultureIgnoreCase))
			{
				// The interactive flag is handed to Config with the raw value, and Config's answer
				// becomes this method's result.
				return Config.SetParameter(label, value);
			}

			if (label.Equals("showFiles", StringComparison.InvariantCultureIgnoreCase))
			{
				// Only "1" or "true" in any case switch this on; null or any other text switches
				// it off.
				ShowFiles = ((value != null) && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) ||
				                                 value.Equals("true", StringComparison.InvariantCultureIgnoreCase)));
				return true;
			}

			// Store special fields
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
			
			// Unified store
			if (label.Equals("unified", StringComparison.InvariantCultureIgnoreCase))
			{
				Unified = ((value != null) && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) ||
				                               value.Equals("true", StringComparison.InvariantCultureIgnoreCase)));
				return true;
			}
			// The unify.* labels are accepted only after "unified" has been set true; sent earlier
			// they fall through to false, although they are already recorded in the attribute
			// dictionary.
			if (label.Equals("unify.id", StringComparison.InvariantCultureIgnoreCase) && Unified)
			{
				UnifyId = value;
				return true;
			}
			if (label.Equals("unify.path", StringComparison.InvariantCultureIgnoreCase) && Unified)
			{
				UnifyPath = value;
				return true;
			}
			if (label.Equals("unify.file", StringComparison.InvariantCultureIgnoreCase) && Unified)
			{
				UnifyFile = value;
				return true;
			}
			if (label.Equals("unify.name", StringComparison.InvariantCultureIgnoreCase) && Unified)
			{
				UnifyName = value;
				return true;
			}
			if (label.Equals("unify.type", StringComparison.InvariantCultureIgnoreCase) && Unified)
			{
				UnifyType = value;
				return true;
			}
			
			// Store the fields given back to us by the wrapper
			if (label.StartsWith("extern.", StringComparison.InvariantCultureIgnoreCase))
			{
				// Null is stored as an empty string, so WriteFields emits an empty CDATA section
				// instead of its placeholder.
				_values[label] = value??"";
				return true;
			}
			// False tells an overriding SetParameter, such as WebWrapper's, that the label is
			// still unhandled; password and OAuth labels always reach here.
			return false;
		}

		// Get parameters from a wrapper
		public virtual string GetParameter(string label)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetParameter is not supported");
			return null;
		}

		// Write out the fields as an xml with CDATA encoding
		protected string WriteFields()
		{
			// Builds one field element per entry of GetIndexFields(), which in the base returns an
			// empty list, so without an override the result is an empty string.
			string xml = "";
			List<IndexField> fields = GetIndexFields();
			foreach (IndexField field in fields)
			{
				xml = xml + "<field label=\"" + field.Id + "\">";
				string fid = "extern." + field.Id;
				// A value stored under the field Id wins; the field Name is tried second.
				if (!_values.ContainsKey(fid))
					fid = "extern." + field.Name;
				// With neither key present the CDATA holds the literal text fields["extern.<Id>"]
				// instead of a value; stored values are inserted as they are, without escaping.
				if (!_values.ContainsKey(fid))
					xml = xml + "<![CDATA[fields[\"extern." + field.Id + "\"]]]>";
				else
					xml = xml + "<![CDATA[" + _values[fid] + "]]>";
				xml += "</field>";
			}
			return xml;
		}

		// Utility module to test the connection by calling connect in a non UI thread
		public bool DoConnect()
		{
			// InConnect is true for the duration of the dialog's Connect call and reset once it
			// returns.
			InConnect = true;
			DlgWrapper dlg = new DlgWrapper(this);
			bool result = dlg.Connect();
			InConnect = false;
			return result;
		}

		// Connect to the repository
		public virtual bool Connect()
		{
			// The base Connect and Disconnect report failure without logging, unlike most other
			// defaults.
			return false;
		}

		// Disconnect from the repository
		public virtual bool Disconnect()
		{
			return false;
		}
		
		// Get the supported mime types
		public virtual List<string> GetMimeTypes()
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetMimeTypes is not supported");
			return new List<string>();
		}
		
		// Get a list of sites/libraries/databases (?)
		public virtual List<string> GetList(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetList is not supported");
			return new List<string>();
		}
	
		// Get a specific node 
		public virtual Node GetNode(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetNode is not supported");
			return new Node();
		}	

		// Get the index fields specific for a node
		public virtual List<IndexField> GetNodeIndexFields(string id)
		{
			// Returns an empty list silently, unlike GetIndexFields, which also logs a warning.
			return new List<IndexField>();
		}	
		
		// Get all nodes
		public virtual List<Node> GetNodes()
		{
			// Parameterless overloads forward a null id, so overriding the id version covers both
			// calls.
			return GetNodes(null);
		}
	
		// Get all nodes
		public virtual List<Node> GetNodes(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetNodes is not supported");
			return new List<Node>();
		}
	
		// Get all databases (for compatibility)
		public virtual List<Database> GetDatabases()
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetDatabases is not supported");
			return new List<Database>();
		}
	
		// Get all the index fields
		public virtual List<IndexField> GetIndexFields()
		{
			return GetIndexFields(null);
		}
	
		// Get all the index fields
		public virtual List<IndexField> GetIndexFields(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetIndexFields is not supported");
			return new List<IndexField>();
		}
	
		// Set all the index fields
		public virtual List<IndexField> SetIndexFields(string id, string label, string value)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "SetIndexFields is not supported");
			return new List<IndexField>();
		}
	
		// Get the object types supported
		public virtual List<ObjectType> GetObjectTypes()
		{
			return GetObjectTypes(null);
		}
	
		// Get the object types supported, for a node (to allow repositories like OpenText to support it)
		public virtual List<ObjectType> GetObjectTypes(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetObjectTypes is not supported");
			return new List<ObjectType>();
		}	

		// Get the object classes supported
		public virtual List<ObjectClass> GetObjectClasses()
		{
			return GetObjectClasses(null);
		}
	
		// Get the object classes supported for a node
		public virtual List<ObjectClass> GetObjectClasses(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetObjectClasses is not supported");
			return new List<ObjectClass>();
		}

		// Get the different external data sources
		public virtual List<DataSource> GetDataSources()
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetDataSources is not supported");
			return new List<DataSource>();
		}
		
		// Get the data to be used to fill external fields
		public virtual List<string> GetData(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "GetData is not supported");
			return new List<string>();
		}
	
		// Upload a file 
		public virtual bool Upload(string id, string path, string name, string type)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "Upload is not supported");
			return false;
		}

		// Download a file
		public virtual bool Download(string id, string path)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "Download is not supported");
			return false;
		}

		// Delete a file 
		public virtual bool Delete(string id)
		{
			Config.Log(ErrorLevel.Warning, ErrorCode.NotSupported, "Delete is not supported");
			return false;
		}

		// Get the boolean value from a string
		protected bool CreateLogical(string s, ref bool d)
		{
			// The length test runs before trimming, so whitespace-only input reaches
			// bool.TryParse, fails, and leaves d false; empty input returns false with d
			// untouched.
			if (s.Length==0)
				return false;
			s = s.Trim();
			// Numeric forms come first: "1" and "-1" both mean true, and any other text goes to
			// bool.TryParse, which accepts "true" or "false" in any case.
			if (s=="0")
				d = false;
			else if ((s=="1")||(s=="-1"))
				d = true;
			else
				if (!bool.TryParse(s, out d))
					return false;
			return true;
		}	
		
		// Get the float value from a string
		protected bool CreateFloat(string s, ref float d, NumberStyles style)
		{
			if (s.Length==0)
				return false;

			// Tries the current culture, then CultureNames in order; with NumberStyles.Float and
			// an en-US current culture, "1,5" fails first and is then read as 1.5 under "fr". On
			// total failure d ends as 0, the out value of the last attempt.
			if (!float.TryParse(s, style, CultureInfo.CurrentCulture, out d))
			{
				bool success = false;
				foreach (string name in CultureNames)
				{
				    // CreateSpecificCulture turns a neutral name such as "fr" into a specific
				    // culture; a new CultureInfo is built on every attempt.
				    CultureInfo localCulture = CultureInfo.CreateSpecificCulture(name);
				    success = float.TryParse(s, style, localCulture, out d);
					if (success)
					{
						break;
					}
				}
				if (!success)
					return false;
			}
			return true;
		}

		// Get the double value from a string
		protected bool CreateDouble(string s, ref double d, NumberStyles style)
		{
			if (s.Length==0)
				return false;

			// Same current-culture-then-list order as CreateFloat, with the caller's style applied
			// in every culture.
			if (!double.TryParse(s, style, CultureInfo.CurrentCulture, out d))
			{
				bool success = false;
				foreach (string name in CultureNames)
				{
				    CultureInfo localCulture = CultureInfo.CreateSpecificCulture(name);
				    success = double.TryParse(s, style, localCulture, out d);
					if (success)
					{
						break;
					}
				}
				if (!success)
					return false;
			}
			return true;
		}
	
		// Get the decimal value from a string
		protected bool CreateDecimal(string s, ref decimal d, NumberStyles style)
		{
			if (s.Length==0)
				return false;

			// A value outside decimal's range fails in every culture, so the loop runs through the
			// whole list before returning false.
			if (!decimal.TryParse(s, style, CultureInfo.CurrentCulture, out d))
			{
				bool success = false;
				foreach (string name in CultureNames)
				{
				    CultureInfo localCulture = CultureInfo.CreateSpecificCulture(name);
				    success = decimal.TryParse(s, style, localCulture, out d);
					if (success)
					{
						break;
					}
				}
				if (!success)
					return false;
			}
			return true;
		}	

		// Get the date time value from a string
		protected bool CreateDateTime(string s, ref DateTime d)
		{
			// Minimum size is ddmmyy
			if (s.Length<6)
				return false;

			// Date detection, can be a long support dd/mm/yyyy, dd.mm.yyyy and the short ddmmyy format (short must be converted)
			int x;
			// Text with a separator, or text that is not a whole int (including digit runs too
			// long for int), is parsed as a general date; only a pure digit run of six or more
			// characters takes the compact branch.
			if ((s.Contains("/"))||(s.Contains("."))||(s.Contains("-"))||(s.Contains(":"))||(!int.TryParse(s, out x)))
			{
			    // Current culture first, then each fallback culture with default styles.
			    if (!DateTime.TryParse(s, out d))
			    {
					bool success = false;
					foreach (string name in CultureNames)
					{
					    CultureInfo localCulture = CultureInfo.CreateSpecificCulture(name);
					    DateTimeStyles styles = DateTimeStyles.None;
					    success = DateTime.TryParse(s, localCulture, styles, out d);
						if (success)
						{
							break;
						}
					}
					if (!success)
						return false;
				}
			}
			else
			{
			    // Compact form is two digits of day, two of month and the rest as year: "250312"
			    // gives 25, 3 and 12, and "25032012" gives year 2012 directly.
			    int day = Convert.ToInt32(s.Substring(0, 2));
			    int month = Convert.ToInt32(s.Substring(2, 2));
			    string y2 = s.Substring(4, s.Length - 4);
			    int year = Convert.ToInt32(y2);
			    // Any year below 100 is placed in the 2000s, so 12 becomes 2012 and 99 becomes
			    // 2099.
			    if (year < 100)
				    year += 2000;
			    try
			    {
				    // Impossible combinations such as month 13 or day 31 in a 30-day month throw
				    // here and become false.
				    d = new DateTime(year, month, day);
			    }
			    catch (ArgumentOutOfRangeException)
			    {
				    return false;
			    }
			}
			return true;
		}

		// Get the guid value from a string
		protected bool CreateGuid(string s, ref Guid d)
		{
			// Trimming happens before the emptiness check, so whitespace-only input returns false.
			s = s.Trim();
			if (string.IsNullOrEmpty(s))
				return false;
			
			try
			{
				// Text the Guid constructor rejects ends in one of the catches below, leaving d
				// unchanged.
				d = new Guid(s);
			}
			catch (FormatException)
			{
				// Wrong GUID format
				return false;
			}
			catch (OverflowException)
			{
				// wrong GUID format
				return false;
			}
			return true;
		}

		// Return a file extension managing XPS and PDF documents
		protected string GetFileExtension(string file)
		{
			// The two compound suffixes are returned whole, where Path.GetExtension would give
			// only ".pdf" or ".xps".
			if (file.EndsWith(".ihqc.pdf", StringComparison.InvariantCultureIgnoreCase))
				return ".ihqc.pdf";
			
			if (file.EndsWith(".ihqc.xps", StringComparison.InvariantCultureIgnoreCase))
				return ".ihqc.xps";

			// Content checks for .xml files run only when the configured ini file name ends in
			// "app.ini"; otherwise an XML file simply gets ".xml".
			if (!string.IsNullOrEmpty(Config.IniFile) && Config.IniFile.EndsWith("app.ini", StringComparison.InvariantCultureIgnoreCase) &&
			    file.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
			{
				try { 
			    	string str;
			    	StreamReader sr = new StreamReader(file);
			    	// The Office marker is looked for in the first line and then the second, which
			    	// covers a file that opens with an XML declaration.
			    	if ((str = sr.ReadLine()) != null)
			    	{
			    		if (str.Contains("<?mso-application progid=\"Word.Document\"?>"))
			    			return ".WordML.xml";
			    		else if (str.Contains("<?mso-application progid=\"Excel.Sheet\"?>"))
			    			return ".SpreadSheetML.xml";
			    	}
			    	if ((str = sr.ReadLine()) != null)
			    	{
			    		if (str.Contains("<?mso-application progid=\"Word.Document\"?>"))
			    			return ".WordML.xml";
			    		else if (str.Contains("<?mso-application progid=\"Excel.Sheet\"?>"))
			    			return ".SpreadSheetML.xml";
			    	}
			    	sr.Close();
				}
				catch (Exception ex)
				{
			    	// A read failure is traced, and the method falls back to Path.GetExtension.
			    	Logger.TraceException(ex);
			    	// define nothing
			    }
			}
			return Path.GetExtension(file);
		}

		// Get list of configuration attributes
		public Dictionary<string,string> GetConfigAttributes()
		{
			// Returns the live dictionary, not a copy, so callers see later SetParameter calls,
			// and their edits change this wrapper's record.
			return _configAttributes;
		}

		// Extract line items from the data sources
		protected Dictionary<int, Dictionary<string, string>> GetLineItems(Dictionary<string,string> fields)
		{
			Dictionary<int, Dictionary<string, string>> all = new Dictionary<int, Dictionary<string, string>>();
			foreach (string key in fields.Keys)
			{
                int splitter = key.LastIndexOf('#');
			    // Keys with no '#', starting with '#', or with a non-integer suffix are skipped;
			    // "x#2" and "x#02" land on the same line and field, and the key enumerated later
			    // wins.
			    if ((splitter > 0) && (int.TryParse(key.Substring(splitter + 1), out int line)))
			    {
					if (!all.ContainsKey(line))
					{
						all.Add(line, new Dictionary<string, string>());
					}
					if (all[line].ContainsKey(key.Substring(0, splitter)))
						all[line][key.Substring(0, splitter)] = fields[key];
					else
						all[line].Add(key.Substring(0, splitter), fields[key]);
				}
			}
			return all;
		}
	}

	#region Web Wrapper
	/// <summary>
	/// Adds OAuth and proxy state to the base wrapper; its SetParameter runs after the base one,
	/// and GetProxy builds and caches a WebProxy.
	/// </summary>
	abstract class WebWrapper : Wrapper
	{
		// OAuth configuration 
		protected bool OauthSave;
		protected string OauthPath;
		protected string OauthUser;
		protected string OauthString;
		protected string OauthAppKey;
		protected string OauthAppSecret;
		protected string OauthStyle;

		// Proxy configuration
		protected bool ProxyBypass = true;
		protected string ProxyHost;
		protected int ProxyPort;
		protected bool ProxyAuto;
		
		// Internal proxy variables
		protected bool ProxyLoad;
		/// <summary>
		/// Built by GetProxy and returned unchanged on later calls once set.
		/// </summary>
		protected WebProxy Proxy;

		// End of buffer
		private static readonly byte[] Eob = new byte[2];
 
		// Call the Proxy DLL to get the configuration url
		[DllImport("Proxy.dll", CharSet=CharSet.Unicode)]
		public static extern int fnGetProxy(string parameters, IntPtr result);

		/// <summary>
		/// The base runs first, so each label is also recorded in the attribute dictionary (OAuth
		/// values encrypted there) while these fields keep the plain value. Comparisons ignore
		/// case, so a change in case only keeps Logged and Connected, while null always clears
		/// them.
		/// </summary>
		public override bool SetParameter(string label, string value)
		{
			// These values are stored in the base class 
			if (base.SetParameter(label, value))
				return true;

			// Store special fields
			if (label.Equals("oauthString", StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value==null) || !value.Equals(OauthString, StringComparison.InvariantCultureIgnoreCase))
				{
					// A new OAuth string clears the stored path but keeps the app key and secret.
					Logged = Connected = false; 
					OauthPath = null;
				}
				OauthString = value;
				return true;
			}
			if (label.Equals("oauthAppKey", StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value==null) || !value.Equals(OauthAppKey, StringComparison.InvariantCultureIgnoreCase))
				{
					// A new app key or secret also clears the stored OAuth string and path, not
					// just the login flags.
					Logged = Connected = false; 
					OauthPath = null;
					OauthString = null;
				}
				OauthAppKey = value;
				return true;
			}
			if (label.Equals("oauthAppSecret", StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value==null) || !value.Equals(OauthAppSecret, StringComparison.InvariantCultureIgnoreCase))
				{
					Logged = Connected = false; 
					OauthPath = null;
					OauthString = null;
				}
				OauthAppSecret = value;
				return true;
			}
			if (label.Equals("oauthStyle", StringComparison.InvariantCultureIgnoreCase))
			{
				OauthStyle = value;
				return true;
			}
			if (label.Equals("oauthSave", StringComparison.InvariantCultureIgnoreCase))
			{
				bool save = ((value != null) && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) ||
				                                 value.Equals("true", StringComparison.InvariantCultureIgnoreCase)));
				// Compared as booleans, so "1" after "true" counts as no change.
				if (save != OauthSave)
				{
					Logged = Connected = false; 
				}
				OauthSave = save;
				return true;
			}
			if (label.Equals("oauthPath", StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value==null) || !value.Equals(OauthPath, StringComparison.InvariantCultureIgnoreCase))
				{
					Logged = Connected = false; 
				}
				OauthPath = value;
				return true;
			}
			if (label.Equals("oauthUser", StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value==null) || !value.Equals(OauthUser, StringComparison.InvariantCultureIgnoreCase))
				{
					Logged = Connected = false; 
				}
				OauthUser = value;
				return true;
			}

			// Proxy config values, store if changed
			if (label.Equals("proxyHost", StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value==null) || !value.Equals(ProxyHost, StringComparison.InvariantCultureIgnoreCase))
				{
					// Proxy changes clear ProxyLoad as well as the login flags.
					ProxyLoad = Logged = Connected = false; 
				}
				ProxyHost = value;
				return true;
			}
			if (label.Equals("proxyPort", StringComparison.InvariantCultureIgnoreCase))
			{
				// Empty input keeps the current port; non-numeric text makes TryParse write 0, so
				// "abc" after 8080 stores 0 and clears the flags.
				int port = ProxyPort;
				if (!string.IsNullOrEmpty(value))
					int.TryParse(value, out port);
				if (port != ProxyPort)
				{
					ProxyLoad = Logged = Connected = false; 
				}
				ProxyPort = port;
				return true;
			}
			if (label.Equals("proxyAuto", StringComparison.InvariantCultureIgnoreCase))
			{
				bool auto = ((value != null) && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) ||
				                                 value.Equals("true", StringComparison.InvariantCultureIgnoreCase)));
				if (auto != ProxyAuto)
				{
					ProxyLoad = Logged = Connected = false; 
				}
				ProxyAuto = auto;
				return true;
			}
			return false;
		}

		// Get the URL to used to lookup the ptoxy
		public virtual string GetProxyUrl()
		{
			// Derived wrappers can override this to change the URL whose proxy is looked up.
			return "http://www.google.com";
		}

		// Call the proxy dll that calls the PacketDLL (from Google)
		private bool GetProxy(string url, out string host, out int port)
		{
			host = null;
			port = 0;

			// Allocate the unicode url and terminate it correctly
			int l = System.Text.Encoding.Unicode.GetByteCount(url);
			// The UTF-16 copy is followed by the two zero bytes of Eob as a terminator, inside a
			// block of l+4 bytes.
			IntPtr p = Marshal.AllocHGlobal(l + 4);
			Marshal.Copy(System.Text.Encoding.Unicode.GetBytes(url), 0, p, l);
			Marshal.Copy(Eob, 0, p + l, 2);
			
			// Allocate the unicode URL to receive the proxy
			IntPtr p2 = Marshal.AllocHGlobal(1024);
			
			// Call the native function
			l = fnGetProxy(url, p2);
			// The native call fills the 1024-byte buffer and returns a byte count, which replaces
			// l and sets how many bytes are copied out.
			byte[] ar = new byte[1024];
			Marshal.Copy(p2, ar, 0, l);
			
			// Get rid of pointers
			Marshal.FreeHGlobal(p2);
			// Both native blocks are released before the count is examined, on the success path
			// and the failure path alike.
			Marshal.FreeHGlobal(p);

			// return whatever we managed to get
			if (l<=0) 
				return false;

			// The reply is read as UTF-16 "host:port", and text up to an '=' is dropped from the
			// host, so "a=h:80" gives host "h" and port 80; a non-numeric port leaves 0.
			string result = System.Text.Encoding.Unicode.GetString(ar, 0, l);
			int n = result.IndexOf(':');
			host = result.Substring(0, n);
			int.TryParse(result.Substring(n+1), out port);
			n = host.IndexOf('=');
			if (n>0)
				host = host.Substring(n+1);
				
			return true;
		}

		// Get the proxy to use
		protected WebProxy GetProxy()
		{
			// A null result is not cached, so when no proxy was built the lookup runs again on the
			// next call.
			if (Proxy!=null) 
				return Proxy;

			// Proxy host and port can be defined through the plugin parameters
			if (!ProxyAuto)
			{
				// An explicit host takes precedence; ProxyBypass, true by default, is passed as
				// the bypass-on-local flag.
				if (!string.IsNullOrEmpty(ProxyHost))
				{
					Proxy = new WebProxy($"http://{ProxyHost}:{ProxyPort}", ProxyBypass);
				}
				else
				{
					// Get the proxy settings from the internet options setup in IE
					Config.Log(ErrorLevel.Debug, ErrorCode.NoError, "Get Proxy from IE");
					if (GetProxy(GetProxyUrl(), out var proxyUrl, out var proxyPort))
					{
						if (!string.IsNullOrEmpty(proxyUrl))
						{
							// A discovered proxy is written back into ProxyHost and ProxyPort, so
							// the log lines below show it.
							ProxyHost = proxyUrl;
							ProxyPort = proxyPort;
							Proxy = new WebProxy($"http://{proxyUrl}:{proxyPort}", ProxyBypass);
						}
					}
					else
						Config.Log(ErrorLevel.Debug, ErrorCode.NoError, "Get Proxy from IE - FAILED");
				}
				if (Proxy != null)
				{
					// The current user's default credentials are attached to explicit and
					// discovered proxies alike.
					Proxy.Credentials = CredentialCache.DefaultCredentials;
				}
			}
			// Reached in both modes; with ProxyAuto set nothing is built here, and the result is
			// whatever Proxy holds, null if it was never assigned.
			Config.Log(ErrorLevel.Debug, ErrorCode.NoError, "ProxyHost: " + ProxyHost);
			Config.Log(ErrorLevel.Debug, ErrorCode.NoError, "ProxyPort: " + ProxyPort);
			Config.Log(ErrorLevel.Debug, ErrorCode.NoError, "ProxyAuto: " + ProxyAuto);
			return Proxy;
		}
	}
	#endregion
}
