/*
 * Loads and saves the settings of the GoogleDocs export: account credentials, service flag,
 * connections with their rule sets, field types and fragments. Init reads either an INI file or an
 * XML file, chosen by extension, and only appends to the Connections, Types and Fragments lists.
 * In the INI form, numbered subsections are found from a stored count. In the XML form, elements
 * are matched by name and each subtree is handed to the matching Read method. Each Connection owns
 * its own Wrapper, which receives the decrypted credentials when the connection is read, and a
 * list of RuleSets whose rules are read and written by attribute label.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace DrareNo.GoogleDocs
{
	internal class Config : DrareNo.Config
	{
		private const string iniSection = "DrareNo.GoogleDocs";
		
		public bool				   service;
		public string username;
		public string password;
		public string proxyHost = "";
		public string proxyPort = "";
		public string interactive = null;
		public Dictionary<string, string> Parameters = new Dictionary<string, string>();

		#region IConfig Members

		public Config()
		{
			service = true;
			
			// Any failure here is swallowed, so a missing or locked log file never stops
			// construction.
			try
			{
				OnError = false;
				Types = new List<Base.Type>();
		
				LogFile = Path.GetTempPath() + @"\DrareNo.GoogleDocs.log";
				File.Delete(LogFile);
			}
			catch (Exception)
			{
			}
		}

		~Config()
		{
		}

		public override bool DisplayLog()
		{
			Base.DlgError d = new Base.DlgError();

			d.Init(this);
			return d.ShowDialog() == System.Windows.Forms.DialogResult.OK;
		}

		public override void Init(string iniFile, bool fromGARVAREN)
		{
			FromGarvaren = fromGARVAREN;
			string extension = Path.GetExtension(iniFile);
			
			// The comparison ignores case, so ".INI" also takes this branch; any other extension
			// is parsed as XML.
			if (String.Compare(extension, ".ini", true) == 0)
			{
				username = Ini.GetStringValue(iniFile, iniSection, "username");
				password = Ini.GetStringValue(iniFile, iniSection, "password");
				if (password != null) password = GARVAREN.Crypto.Decrypt(password);
				
				int tmp = Ini.GetIntValue(iniFile, @"StorageOutput", "Service");
				// Service is on for any stored value except 0 and -1.
				service = tmp != -1 && tmp != 0;
			
				// Counts are stored as the number of entries, and sections are numbered from 1, so
				// adding 1 lets the loop visit 1 to Count; a count of 3 reads "connections_01"
				// through "connections_03".
				int	numOfConnections = Ini.GetIntValue(iniFile, iniSection, "connections.Count") + 1;
				int cnt = 1;
				for (; cnt < numOfConnections;  cnt++)
				{
					Config.Connection connection = new Config.Connection(this);
					connection.Read(iniFile, @"DrareNo.GoogleDocs." + String.Format(@"connections_{0:00}", cnt));
					Connections.Add(connection);
				}
				// Field types are listed only when called from GARVAREN: the "batch" entry first, then
				// each batch field, then "document" and each document field, in that order.
				if (fromGARVAREN)
				{
					Types.Add(new Base.Type("batch", "batch"));
					int	numOfFields = Ini.GetIntValue(iniFile, BtcSection, "Number") + 1;
					cnt = 1;
					string typeName;
					for (; cnt < numOfFields;  cnt++)
					{
						typeName = Ini.GetStringValue(iniFile, BtcSection, String.Format(@"FieldsType{0}", cnt));
						Types.Add(new Base.Type(typeName, "batch"));
					}
					Types.Add(new Base.Type("document", "document"));
					numOfFields = Ini.GetIntValue(iniFile, DocSection, "Number") + 1;
					cnt = 1;
					for (; cnt < numOfFields;  cnt++)
					{
						typeName = Ini.GetStringValue(iniFile, DocSection, String.Format(@"FieldsType{0}", cnt));
						Types.Add(new Base.Type(typeName, "document"));
					}
				}
				// Otherwise the types are those WriteConfig wrote, as are the fragments.
				else
				{
					int numOfTypes = Ini.GetIntValue(iniFile, iniSection, "types.Count") + 1;
					for (cnt = 1; cnt < numOfTypes; cnt++)
					{
						Base.Type type = new Base.Type();
						type.Read(iniFile, iniSection + "." + String.Format(@"types_{0:00}", cnt));
						Types.Add(type);
					}
				}
				// Fragments sit as keys "fragments_01", "fragments_02"… in the
				// "DrareNo.GoogleDocs.fragments" section.
				int numOfFragments = Ini.GetIntValue(iniFile, iniSection, "fragments.Count") + 1;
				for (cnt = 1; cnt < numOfFragments; cnt++)
					Fragments.Add(Ini.GetStringValue(iniFile, iniSection + ".fragments", String.Format(@"fragments_{0:00}", cnt)));
			}
			else
			{
				XmlReader xmlReader  = XmlReader.Create(iniFile, XmlReaderSettingsInit());
				Init(xmlReader);
				xmlReader.Close();
			}
		}

		/// <summary>
		/// Every node in the document is visited, and elements are matched by name at any depth.
		/// Connection.Read and Type.Read must move the reader off the element they start on;
		/// otherwise this loop would see the same element again.
		/// </summary>
		protected override void Init(XmlReader xmlReader)
		{
			while (!xmlReader.EOF)
			{
				if(xmlReader.NodeType == XmlNodeType.Element && String.Compare(xmlReader.Name, "connection", true) == 0)
				{
					Config.Connection connection = new Config.Connection(this);
					connection.Read(xmlReader);
					Connections.Add(connection);
				}
				else if(xmlReader.NodeType == XmlNodeType.Element && String.Compare(xmlReader.Name, "type", true) == 0)
				{
					Base.Type type = new Base.Type();
					type.Read(xmlReader);
					Types.Add(type);
				}
				else if(xmlReader.NodeType == XmlNodeType.Element && String.Compare(xmlReader.Name, "fragment", true) == 0)
				{
					Fragments.Add(xmlReader.GetAttribute("label"));
					// A fragment carries only its label attribute, so one Read moves past the
					// element.
					xmlReader.Read();
				}
				else
					xmlReader.Read();
			}
		}
		
		public void WriteConfig()
		{
			WriteConfig(iniSection);
		}		
		#endregion

		public override string GetProductName()
		{
			return "DrareNo for GoogleDocs";
		}
		
		public override bool CheckSoftwareKey(string key)
		{
			// The hardware key is offset by the two decimal constants. Then r and l are each
			// derived in one of two ways, depending on whether key1 is odd. Each is formatted as 8
			// hex digits, and the 16-character result is compared with the key ignoring case.
			uint key1 = (uint)GetHardwareKey() + 011 + 069701;
			uint r = ((key1 % 2) != 0) ? Lrotl(key1 + 10, 2) : Lrotl(key1, 2);
			uint l = ((key1 % 2) != 0) ? ~Lrotr(key1, 4) : ~Lrotr(key1 - 5, 4);
			string app = String.Format("{0:x8}{1:x8}", r, l);
			return String.Compare(app, key, true) == 0;
		}

		public class Rule : DrareNo.Base.RuleBase
		{
			#region Members
			public string name;
			public string path;
			public string objectType;
			public int anchor;
			public OverWrite overwrite;
			public int counter;
			#endregion

			#region Constructors

			public Rule()
			{
				Id = 0;
				name = "name";
				path = "";
				objectType = "Document";
				anchor = 0;
				counter = 1;
				overwrite = OverWrite.Ignore;
			}

			/// <summary>
			/// Id is reset to 0 in the copy rather than taken from the source rule.
			/// </summary>
			public Rule(Config.Rule rule) : base(rule)
			{
				Id = 0;
				name = rule.name;
				path = rule.path;
				objectType = rule.objectType;
				anchor = rule.anchor;
				overwrite = rule.overwrite;
			}

			#endregion

			#region DrareNo.Base.RuleBase Members

			protected override string[] GetAttributes()
			{
				return new string[]{"name", "path", "type", "anchor", "overwrite"};
			}


			/// <summary>
			/// Name and type return null while they still hold their constructor defaults "name"
			/// and "Document", so a default reads as absent; overwrite is reported as the enum's
			/// integer value.
			/// </summary>
			protected override string GetAttribute(string label)
			{
				if (label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
					return name != "name" ? name : null;
				else if (label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
					return path;
				else if (label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
					return objectType != "Document" ? objectType : null;
				else if (label.Equals("anchor", StringComparison.InvariantCultureIgnoreCase))
					return anchor.ToString();
				else if (label.Equals("overwrite", StringComparison.InvariantCultureIgnoreCase))
					return ((int)overwrite).ToString();
				else
					return null;
			}

			public override void SetAttribute(string label, string value)
			{
				if (label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
					name = value;
				else if (label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
					path = value;
				else if (label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
					objectType = value;
				else if (label.Equals("anchor", StringComparison.InvariantCultureIgnoreCase))
					int.TryParse(value, out anchor);
				else if (label.Equals("overwrite", StringComparison.InvariantCultureIgnoreCase))
				{
					// Only "0" to "5" are recognised; any other value leaves overwrite unchanged.
					if (value.Equals("0"))
						overwrite = OverWrite.Never;
					else if (value.Equals("1"))
						overwrite = OverWrite.Ignore;
					else if (value.Equals("2"))
						overwrite = OverWrite.Rename;
					else if (value.Equals("3"))
						overwrite = OverWrite.Update;
					else if (value.Equals("4"))
						overwrite = OverWrite.Synchronize;
					else if (value.Equals("5"))
						overwrite = OverWrite.Replace;
				}
			}
			#endregion
		}
		
		public class RuleSet : DrareNo.Base.RuleSetBase
		{
			public Wrapper.Context context;
			
			public RuleSet():base()
			{
				context = new Wrapper.Context();
			}
			
			/// <summary>
			/// The copy gets a Context of its own and copies of the rules.
			/// </summary>
			public RuleSet(Config.RuleSet ruleSet):base(ruleSet)
			{
				context = new Wrapper.Context();
			}
			
			public override DrareNo.Base.RuleBase CreateRule()
			{
				return new Config.Rule();
			}
			
			protected override DrareNo.Base.RuleBase CopyRule(DrareNo.Base.RuleBase rule)
			{
				return new Config.Rule((Config.Rule)rule);
			}
		}
		
		public class Connection : DrareNo.Base.Node, DrareNo.Config.IConnection
		{
			#region Members
			public int					 id;
			public string				 name;
			public string username;
			public string password;
			public string proxyHost;
			public string proxyPort;
			public List<RuleSet>		 ruleSets;

			public	 Wrapper			 target;

			#endregion

			#region Constructors

			public Connection(Config config)
			{
				id = 0;
				name = "(Default)";
				username = "";
				password = "";
				proxyHost = "";
				proxyPort = "";
				ruleSets = new List<RuleSet>();
				
				target = new Wrapper(config);
			}

			/// <summary>
			/// The rule sets are copied one by one through the RuleSet copy constructor, so the two
			/// connections share no rule set, and a fresh Wrapper is built from config. The new
			/// target gets username and password only when Read is called.
			/// </summary>
			public Connection(Config config, Config.Connection connection)
			{
				id = 0;
				name = connection.name;
				username = connection.username;
				password = connection.password;
				proxyHost = connection.proxyHost;
				proxyPort = connection.proxyPort;
				
				ruleSets = new List<RuleSet>();
				
				foreach(RuleSet rule in connection.ruleSets)
				ruleSets.Add(new RuleSet(rule));
				
				target = new Wrapper(config);
			}

			#endregion

			#region DrareNo.Config.IConnection Members

			public bool Close()
			{
				// Always reports success; with no target there is nothing to disconnect.
				if (target != null) target.Disconnect();
				return true;
			}

			public void Read(string iniFile, string section)
			{
				name		 = Ini.GetStringValue(iniFile, section, "name");
				if (String.IsNullOrEmpty(name)) name = "(Default)";
				username		 = Ini.GetStringValue(iniFile, section, "username");
				password		 = Ini.GetStringValue(iniFile, section, "password");
				// The INI holds the password encrypted; it is decrypted before being passed to the
				// target.
				if (password != null) password = GARVAREN.Crypto.Decrypt(password);
				target.SetParameter("username", username);
				target.SetParameter("password", password);
				proxyHost = Ini.GetStringValue(iniFile, section, @"proxyHost");
				proxyPort = Ini.GetStringValue(iniFile, section, @"proxyPort");
				// Each rule set reads its own subsection, named from this section plus
				// "rulesets_NN".
				int numRuleSets = Ini.GetIntValue(iniFile, section, "rulesets.Count") + 1;
				for (int i = 1; i < numRuleSets; i++)
				{
					RuleSet ruleset = new RuleSet();
					ruleset.Read(iniFile, section + "." + string.Format(@"rulesets_{0:00}", i));
					ruleSets.Add(ruleset);
				}
			}

			public void Read(XmlReader xml)
			{
				name		 = xml.GetAttribute("name");
				if (String.IsNullOrEmpty(name)) name = "(Default)";
				username		 = xml.GetAttribute("username");
				password		 = xml.GetAttribute("password");
				if (password != null) password = GARVAREN.Crypto.Decrypt(password);
				target.SetParameter("username", username);
				target.SetParameter("password", password);
				proxyHost = xml.GetAttribute(@"proxyHost");
				proxyPort = xml.GetAttribute(@"proxyPort");
				// The connection element's depth marks where its subtree ends: reading stops at
				// the first node at that depth or above, usually the closing tag. That node is
				// left for the caller's loop.
				int depth = xml.Depth;

				xml.Read();
				while (xml.Depth > depth)
				{
					if (xml.NodeType == XmlNodeType.Element && String.Compare(xml.Name, "ruleset", true) == 0)
					{
						RuleSet ruleset = new RuleSet();
						// RuleSet.Read must advance the reader; the else branch only reads when
						// the node is not a ruleset, so a Read that did not move on would loop
						// forever.
						ruleset.Read(xml);
						ruleSets.Add(ruleset);
					}
					else if (xml.Depth > depth)
						xml.Read();
				}
			}

			public void Write(string iniFile, string section)
			{
				// The password is written encrypted, matching the Decrypt done in Read.
				string encrypted = GARVAREN.Crypto.Encrypt(password);
				if(!Base.Helper.IsDefault(name, "(Default)"))
				Ini.WriteValue(iniFile, section, @"name", name);
				Ini.WriteValue(iniFile, section, @"username", username);
				Ini.WriteValue(iniFile, section, @"password", encrypted);
				// The proxy port is only written together with a non-empty host.
				if (!String.IsNullOrEmpty(proxyHost))
				{
					Ini.WriteValue(iniFile, section, @"proxyHost", proxyHost);
					Ini.WriteValue(iniFile, section, @"proxyPort", proxyPort);
				}

				// Sections of the old rule sets are deleted using the count still in the file
				// before the new count is written. An old count of 5 and 3 current sets would
				// otherwise leave "rulesets_04" and "rulesets_05" behind.
				var numRuleSets = Ini.GetIntValue(iniFile, section, "rulesets.Count") + 1;
				for (int i = 1; i < numRuleSets; i++) Ini.DeleteSection(iniFile, section + "." + string.Format(@"rulesets_{0:00}", i));
				int j = 1;
				Ini.WriteValue(iniFile, section, @"rulesets.Count", ruleSets.Count + "");
				foreach (RuleSet ruleSet in ruleSets)
					ruleSet.Write(iniFile, section + "." + string.Format(@"rulesets_{0:00}", j++));
			}

			/// <summary>
			/// The caller opens and closes the connection element. Attributes are written first
			/// because an XmlWriter cannot add attributes after a child element has started.
			/// </summary>
			public void Write(XmlWriter xml)
			{
				String encrypted = GARVAREN.Crypto.Encrypt(password);
				if(!Base.Helper.IsDefault(name, "(Default)"))
				xml.WriteAttributeString("name", name);
				xml.WriteAttributeString("username", username);
				xml.WriteAttributeString("password", encrypted);
				if (!String.IsNullOrEmpty(proxyHost))
				{
					xml.WriteAttributeString("proxyHost", proxyHost);
					xml.WriteAttributeString("proxyPort", proxyPort);
				}
				
				foreach(RuleSet ruleSet in ruleSets)
				{
					// Each rule set is nested as a "ruleset" element, the name that
					// Read(XmlReader) looks for.
					xml.WriteStartElement("ruleset");
					ruleSet.Write(xml);
					xml.WriteEndElement();
				}
			}
			
			#endregion

			#region DrareNo.Base.Node
			public override DrareNo.Base.NodeType GetNodeType() { return DrareNo.Base.NodeType.Connection; }
			#endregion
			
			#region DrareNoViewer.Base.Node Members

			public string GetDisplayName()
			{
				return name;
			}
			#endregion
		}
	}
}
