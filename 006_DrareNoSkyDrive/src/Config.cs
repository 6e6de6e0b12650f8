/*
 * Loads and saves the module settings and a tree of connections, rule sets, rules and fields, from
 * an INI file or an XML file chosen by the file's extension. Rule, RuleSet and Connection each
 * pair an INI Read/Write with an XML Read/Write. In INI form a parent reads its own keys and a
 * "<child>.Count" key, then hands each child a section named from its own plus a "_NN" suffix, so
 * names nest as "DrareNo.SkyDrive.connections_01.rulesets_02.rules_01.fields_03". In XML form each
 * child reads its own element's descendants by depth. Passwords are decrypted on read and
 * encrypted on write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Xml;
using DrareNo;
using DrareNo.Base;
using GARVAREN;

namespace DrareNo.SkyDrive
{
    /// <summary>
    /// Driver / module configuration
    /// </summary>
    class Config : DrareNo.Config
    {
        /// <summary>
        /// INI section for the module-level keys, and the prefix of every nested section name; it
        /// is also the base name of the log file.
        /// </summary>
        const string iniSection = "DrareNo.SkyDrive";

        /// <summary>
        /// Defaults to true in the constructor; INI Init then sets it from the "StorageOutput"
        /// section, and XML Init leaves it alone.
        /// </summary>
        public bool        service;
        /// <summary>
        /// Module-level connection settings, filled only by the INI branch of Init; after Init the
        /// password holds the decrypted text.
        /// </summary>
        public string      server;
        public string      database;
        public string      username;
        public string      password;
        
        /// <summary>
        /// Starts with an empty type list and a fresh log. Any exception inside the try is ignored
        /// so construction still completes; service is assigned before the try, so it holds even
        /// then.
        /// </summary>
        public Config() : base()
        {
            service = true;
            
            try
            {
              OnError = false;
              Types = new List<DrareNo.Base.Type>();
              // The log lives in the user's temp folder, for example the temp path joined with
              // "DrareNo.SkyDrive.log".
              LogFile = Path.Combine(Path.GetTempPath(), iniSection + ".log");
              // Each new Config deletes the previous run's log, so the log only holds entries from
              // this instance.
              File.Delete(LogFile);
            }
            catch (Exception) {}
        }

        ~Config()
        {

        }

        //=========================================================================== DisplayLog
        public override bool DisplayLog()
        {
            // Shows the error dialog bound to this config; the result is true only when the dialog
            // closes with OK.
            DlgError dlgError = new DlgError();
            
            dlgError.Init(this);
            return dlgError.ShowDialog() == DialogResult.OK;
        }
        
        //=========================================================================== Init
        public override void Init(string iniFile, bool fromGARVAREN)
        {
            // Parses an INI file when the extension is ".ini", and XML otherwise. Connections and
            // types are appended to the existing lists, so each call adds to what is already
            // loaded.
            FromGarvaren = fromGARVAREN;
            
            string extension = Path.GetExtension(iniFile);
            // The comparison ignores case, so ".INI" also takes this branch; a path without an
            // extension yields "" and is parsed as XML.
            if (String.Compare(extension, ".ini", true) == 0)
            {
                server    = Ini.GetStringValue(iniFile, iniSection, "server");
                database  = Ini.GetStringValue(iniFile, iniSection, "database");
                username  = Ini.GetStringValue(iniFile, iniSection, "username");
                password  = Ini.GetStringValue(iniFile, iniSection, "password");
                // Only a value that is present is decrypted; a null is kept as null.
                if (password != null)
                    password = Crypto.Decrypt(password);

                int value = Ini.GetIntValue(iniFile, "StorageOutput", "Service");
                // A value of 0 or -1 turns the service off; any other number, for example 1 or 2,
                // turns it on.
                service = value != -1 && value != 0;
                
                // Numbered sections start at 1, so Count + 1 is the exclusive bound:
                // "connections.Count"=3 reads _01, _02 and _03, and a count of 0 or -1 reads none.
                int count = Ini.GetIntValue(iniFile, iniSection, "connections.Count") + 1;
                for (int n = 1; n < count; n++)
                {
                    // Each connection gets its own Wrapper, created by the Connection constructor
                    // with this config.
                    Config.Connection connection = new Config.Connection(this);
                    // The two-digit format gives section names like
                    // "DrareNo.SkyDrive.connections_07"; indices above 99 widen to three digits,
                    // which still matches what Write produces because both sides use the same
                    // format.
                    connection.Read(iniFile, iniSection + "." + String.Format("connections_{0:00}", n));
                    Connections.Add(connection);
                }

                // The type list is only built when called from GARVAREN; it starts with the fixed
                // "batch" entry, then each batch field, then "document" and its fields, and that
                // order is what consumers of the list see.
                if (fromGARVAREN)
                {
                    Types.Add(new DrareNo.Base.Type("batch", "batch"));
                    // BtcSection's "Number" gives the count of batch fields, read from keys
                    // FieldsType1..FieldsTypeN; for example Number=2 adds FieldsType1 and
                    // FieldsType2 after the "batch" entry.
                    count = Ini.GetIntValue(iniFile, BtcSection, "Number") + 1;
                    for (int n = 1; n < count; n++)
                    {
                        string field = Ini.GetStringValue(iniFile, BtcSection, String.Format("FieldsType{0}", n));
                        Types.Add(new DrareNo.Base.Type(field, "batch"));
                    }
                    
                    Types.Add(new DrareNo.Base.Type("document", "document"));
                    // The same as for batch, read from DocSection; these fields follow the
                    // "document" entry.
                    count = Ini.GetIntValue(iniFile, DocSection, "Number") + 1;
                    for (int n = 1; n < count; n++)
                    {
                        string field = Ini.GetStringValue(iniFile, DocSection, String.Format("FieldsType{0}", n));
                        Types.Add(new DrareNo.Base.Type(field, "document"));
                    }
                }
                // Otherwise the types are those WriteConfig wrote.
                else
                {
                    // Reads the types_NN sections with the same 1-based numbering as the
                    // connections.
                    count = Ini.GetIntValue(iniFile, iniSection, "types.Count") + 1;
                    for (int n = 1; n < count; n++)
                    {
                        DrareNo.Base.Type type = new DrareNo.Base.Type();
                        type.Read(iniFile, iniSection + "." + String.Format("types_{0:00}", n));
                        Types.Add(type);
                    }
                }
            }
            else
            {
                // The rest of the file is parsed by the XML overload; the reader is closed once
                // that returns.
                XmlReader xmlReader = XmlReader.Create(iniFile, XmlReaderSettingsInit());
                Init(xmlReader);
                xmlReader.Close();
            }
        }

        protected override void Init(XmlReader xmlReader)
        {
            // Walks the whole document. At each "connection" or "type" element (name compared
            // without case), it hands the reader to the child's Read, which consumes that
            // element's descendants and leaves the reader on its end tag or the next node. Every
            // other node is passed one Read at a time. The loop does not call Read after a child,
            // so the node the child stops on is examined next.
            while (!xmlReader.EOF)
            {
                if (xmlReader.NodeType == XmlNodeType.Element && String.Compare(xmlReader.Name, "connection", true) == 0)
                {
                    Config.Connection connection = new Config.Connection(this);
                    connection.Read(xmlReader);
                    Connections.Add(connection);
                }
                else if (xmlReader.NodeType == XmlNodeType.Element && String.Compare(xmlReader.Name, "type", true) == 0)
                {
                    DrareNo.Base.Type type = new DrareNo.Base.Type();
                    type.Read(xmlReader);
                    Types.Add(type);
                }
                else
                    xmlReader.Read();
            }
        }

        //=========================================================================== WriteConfig
        public void WriteConfig()
        {
            // Passes the module section name to the base WriteConfig overload.
            WriteConfig(iniSection);
        }

        //=========================================================================== GetProductName
        public override string GetProductName()
        {
            return "DrareNo for SkyDrive";
        }

        //=========================================================================== CheckSoftwareKey
        public override bool CheckSoftwareKey(string key)
        {          
            // Derives the expected key from the hardware key. k is the hardware key plus two fixed
            // offsets, with unchecked uint arithmetic that wraps on overflow. k's parity picks the
            // variant: when k is odd, l uses k + 10 and m uses k; when k is even, l uses k and m
            // uses k - 5. l goes through Lrotl with 2 and m is the bitwise NOT of Lrotr with 4.
            uint k  = (uint)GetHardwareKey() + 11u + 69726;
            uint l  = ((k % 2) != 0) ? Lrotl (k + 10, 2) : Lrotl (k, 2);
            uint m  = ((k % 2) != 0) ? ~Lrotr (k, 4) : ~Lrotr (k - 5, 4);
            
            // Each value becomes 8 lower-case hex digits, zero-padded, so l = 0x1A and m =
            // 0xFFFFFFFF give "0000001affffffff".
            String tmpKey = String.Format ("{0:x8}{1:x8}", l, m);

            // The comparison ignores case, so an upper-case key entered by the user also matches.
            return (String.Compare (tmpKey, key, true) == 0);
        }

        /// <summary>
        /// One output action inside a rule set: "type" selects a folder creation ("Folder") or a
        /// file upload, "path" is the target item id, and "name" is an expression for the created
        /// name. counter is not part of Read or Write, so it restarts at 1 each time the rules are
        /// built by the default constructor, and it grows by one after each upload pass.
        /// </summary>
        public class Rule : Base.Node
        {
            public int			id;
            public string		path;
            public string		name;
            public string		acl;
            public string		objectType;
            public string		objectClass;
            public int			anchor;
            /// <summary>
            /// Stored in INI and XML as "0".."3" for Never, Ignore, Rename and Update.
            /// </summary>
            public OverWrite	overwrite;
            public List<Field>	fields;
            public int          counter;

            public Rule()
            {
                id = 0;
                objectType = "";
                objectClass = "";
                // "name" is the default name expression; when it is evaluated it yields the
                // object's name variable.
                name = "name";
                path = "";
                anchor = 0;
                acl = "";
                fields = new List<DrareNo.Base.Field>();
                counter = 1;
                overwrite = OverWrite.Ignore;
            }

            /// <summary>
            /// The copy gets new Field instances built by Field's copy constructor, so edits to the
            /// copy leave the source's fields untouched; id starts at 0 rather than taking the
            /// source's id.
            /// </summary>
            public Rule (Config.Rule rule)
            {
              id = 0;
              objectType = rule.objectType;
              objectClass = rule.objectClass;
              name = rule.name;
              path = rule.path;
              anchor = rule.anchor;
              acl = rule.acl;
              overwrite = rule.overwrite;
              fields = new List<DrareNo.Base.Field>();
              foreach (Field field in rule.fields)
              {
                  fields.Add(new Field(field));
              }
            }

            //=========================================================================== Read Ini
            public void Read(string iniFile, string section)
            {
                name = Ini.GetStringValue(iniFile, section, "name");
                path = Ini.GetStringValue(iniFile, section, "path");
                objectType = Ini.GetStringValue(iniFile, section, "type");
                objectClass = Ini.GetStringValue(iniFile, section, "class");
                anchor = Ini.GetIntValue(iniFile, section, "anchor");
                acl = Ini.GetStringValue(iniFile, section, "acl");
                // Only the exact strings "0".."3" change overwrite; a missing key or any other
                // text keeps the current value (Ignore for a new Rule).
                string _overwrite = Ini.GetStringValue(iniFile, section, "overwrite");
                if (_overwrite != null)
                {
                    if      (_overwrite.Equals("0")) overwrite = OverWrite.Never;
                    else if (_overwrite.Equals("1")) overwrite = OverWrite.Ignore;
                    else if (_overwrite.Equals("2")) overwrite = OverWrite.Rename;
                    else if (_overwrite.Equals("3")) overwrite = OverWrite.Update;
                }
                // Reads the fields_NN subsections, 1-based, up to fields.Count.
                int count = Ini.GetIntValue(iniFile, section, "fields.Count") + 1;
                for(int n = 1 ; n < count ; n++)
                {
                    Field field = new Field();
                    field.Read(iniFile, section + "." + String.Format("fields_{0:00}", n));
                    fields.Add(field);
                }
            }

            //=========================================================================== Read Xml
            public void Read(XmlReader xml)
            {
                name = xml.GetAttribute("name");
                path = xml.GetAttribute("path");
                objectType = xml.GetAttribute("type");
                objectClass = xml.GetAttribute("class");

                // TryParse sets anchor to 0 when the attribute is missing or not a number.
                Int32.TryParse(xml.GetAttribute("anchor"), out anchor);
                acl = xml.GetAttribute("acl");
                
                string _overwrite = xml.GetAttribute("overwrite");
                if (_overwrite != null)
                {
                    if      (_overwrite.Equals("0")) overwrite = OverWrite.Never;
                    else if (_overwrite.Equals("1")) overwrite = OverWrite.Ignore;
                    else if (_overwrite.Equals("2")) overwrite = OverWrite.Rename;
                    else if (_overwrite.Equals("3")) overwrite = OverWrite.Update;
                }

                // Records the element's depth and steps into its children, then loops until the
                // reader comes back to that depth (the end tag). For an empty element, the first
                // Read already lands on a sibling at the same depth, so no fields are read.
                int depth = xml.Depth;
                xml.Read();
                while (xml.Depth > depth)
                {
                    if (xml.NodeType == XmlNodeType.Element && String.Compare(xml.Name, "field", true) == 0)
                    {
                        Field field = new Field();
                        field.Read(xml);
                        fields.Add(field);
                    }
                    else if (xml.Depth > depth)
                        xml.Read();
                }
            }

            //=========================================================================== Write Ini
            public void Write(string iniFile, string section)
            {
                // Writes the scalar keys, removes the old numbered subsections, then writes the
                // new count and subsections.
                Ini.WriteValue(iniFile, section, "name", name);
                Ini.WriteValue(iniFile, section, "path", path);
                Ini.WriteValue(iniFile, section, "type", objectType);
                Ini.WriteValue(iniFile, section, "class", objectClass);
                Ini.WriteValue(iniFile, section, "anchor", anchor.ToString());
                Ini.WriteValue(iniFile, section, "acl", acl);
                // Exactly one of these matches each of the four enum values; any other value
                // writes no overwrite key.
                if (overwrite == OverWrite.Never)  Ini.WriteValue(iniFile, section, "overwrite", "0");
                if (overwrite == OverWrite.Ignore) Ini.WriteValue(iniFile, section, "overwrite", "1");
                if (overwrite == OverWrite.Rename) Ini.WriteValue(iniFile, section, "overwrite", "2");
                if (overwrite == OverWrite.Update) Ini.WriteValue(iniFile, section, "overwrite", "3");
                
                // The count still stored in the file drives the deletion, so no stale section
                // survives: an old count of 3 and a new list of 1 removes fields_01..fields_03,
                // then rewrites only fields_01.
                int count = Ini.GetIntValue(iniFile, section, "fields.Count") + 1;
                for(int n = 1; n < count; n++)
                {
                    Ini.DeleteSection(iniFile, section + "." + String.Format("fields_{0:00}", n));
                }
                
                // The index starts at 1 to match the numbering that Read expects.
                int index = 1;
                Ini.WriteValue(iniFile, section, "fields.Count", "" + fields.Count);

                foreach (Field field in fields)
                {
                    field.Write(iniFile, section + "." + String.Format("fields_{0:00}", index++));
                }
            }

            //=========================================================================== Write Xml
            public void Write(XmlWriter xml)
            {
                // All attributes are written before any child element, because XmlWriter cannot
                // add attributes to an element once its content has started.
                xml.WriteAttributeString("name", name);
                xml.WriteAttributeString("path", path);
                xml.WriteAttributeString("type", objectType);
                xml.WriteAttributeString("class", objectClass);
                xml.WriteAttributeString("anchor", anchor.ToString());
                xml.WriteAttributeString("acl", acl);
                if (overwrite == OverWrite.Never)  xml.WriteAttributeString("overwrite", "0");
                if (overwrite == OverWrite.Ignore) xml.WriteAttributeString("overwrite", "1");
                if (overwrite == OverWrite.Rename) xml.WriteAttributeString("overwrite", "2");
                if (overwrite == OverWrite.Update) xml.WriteAttributeString("overwrite", "3");

                // Each field is wrapped in its own "field" element, the name that Read(XmlReader)
                // looks for.
                foreach (Field field in fields)
                {
                    xml.WriteStartElement("field");
                    field.Write(xml);
                    xml.WriteEndElement();
                }
            }

            //=========================================================================== GetNodeType
            public override DrareNo.Base.NodeType GetNodeType()
            {
                return NodeType.Rule;
            }               
        }

        /// <summary>
        /// A group of rules that runs only when its type and condition both match the current
        /// object; an empty type or condition does not filter. context is created here but is not
        /// read or written by either format.
        /// </summary>
        public class RuleSet : Base.Node
        {
            public int          id;
            public string		name;
            public string		type;
            public string       condition;
            public List<Rule>	rules;
            public Wrapper.Context		context; 

            public RuleSet()
            {
                id = 0;
                name = "";
                type = "";
                condition = "";
                rules = new List<Rule>();
                context = new Wrapper.Context();
            }

            /// <summary>
            /// Deep-copies the rules through Rule's copy constructor, so the copy can be edited on
            /// its own.
            /// </summary>
            public RuleSet(Config.RuleSet ruleSet)
            {
              id = 0;
              name = ruleSet.name;
              type = ruleSet.type;
              condition = ruleSet.condition;
              rules = new List<Rule>();
              foreach(Rule rule in ruleSet.rules)
              {
                  rules.Add(new Rule(rule));
              }
            }

            //=========================================================================== Read Ini
            public void Read(string iniFile, string section)
            {
                name = Ini.GetStringValue(iniFile, section, "name");
                type = Ini.GetStringValue(iniFile, section, "type");
                // The condition is an expression string evaluated at output time; an empty string
                // means no condition.
                condition = Ini.GetStringValue(iniFile, section, "condition");

                // Reads the rules_NN subsections, 1-based, up to rules.Count.
                int count = Ini.GetIntValue(iniFile, section, "rules.Count") + 1;
                for(int n = 1 ; n < count ; n++)
                {
                    Rule rule = new Rule();
                    rule.Read(iniFile, section + "." + String.Format("rules_{0:00}", n));
                    rules.Add(rule);
                }
            }

            //=========================================================================== Read Xml
            public void Read(XmlReader xml)
            {
                // Only name and type are attributes; the condition is read from a child element,
                // which is how Write(XmlWriter) stores it.
                name = xml.GetAttribute("name");
                type = xml.GetAttribute("type");

                // The same depth walk as Rule.Read: it consumes descendants until the reader
                // returns to this element's depth.
                int depth = xml.Depth;
                xml.Read();
                while (xml.Depth > depth)
                {
                    if (xml.NodeType == XmlNodeType.Element)
                    {
                        // ReadElementContentAsString and Skip move the reader past the element, so
                        // the loop then looks at the following node.
                        if (String.Compare(xml.Name, "condition", true) == 0)
                        {
                            condition = xml.ReadElementContentAsString();
                        }
                        else if (String.Compare(xml.Name, "rule", true) == 0)
                        {
                            Rule rule = new Rule();
                            rule.Read(xml);
                            rules.Add(rule);
                        }
                        else
                            xml.Skip();
                    }
                    else if (xml.Depth > depth)
                        xml.Read();
                }
            }

            //=========================================================================== Write Ini
            public void Write(string iniFile, string section)
            {
                // Follows the same order as Rule.Write: the scalar keys first, then the old
                // rules_NN sections are deleted by the stored count, then the new count and
                // sections are written.
                Ini.WriteValue(iniFile, section, "name", name);
                Ini.WriteValue(iniFile, section, "type", type);
                Ini.WriteValue(iniFile, section, "condition", condition);
                
                int count = Ini.GetIntValue(iniFile, section, "rules.Count") + 1;
                for(int n = 1; n < count; n++)
                {
                    Ini.DeleteSection(iniFile, section + "." + String.Format("rules_{0:00}", n));
                }
                
                int index = 1;
                Ini.WriteValue(iniFile, section, "rules.Count", "" + rules.Count);

                foreach (Rule rule in rules)
                {
                    rule.Write(iniFile, section + "." + String.Format("rules_{0:00}", index++));
                }
            }

            //=========================================================================== Write Xml
            public void Write(XmlWriter xml)
            {
                xml.WriteAttributeString("name", name);
                xml.WriteAttributeString("type", type);
                // A null or empty condition writes no element, and reading the file back then
                // leaves condition as "" from the constructor.
                if (!String.IsNullOrEmpty(condition))
                {
                    xml.WriteStartElement("condition");
                    // CDATA keeps quotes and characters such as < or & in an expression unescaped
                    // in the file.
                    xml.WriteCData(condition);
                    xml.WriteEndElement();
                }

                foreach (Rule rule in rules)
                {
                    xml.WriteStartElement("rule");
                    rule.Write(xml);
                    xml.WriteEndElement();
                }
            }

            //=========================================================================== GetNodeType
            public override DrareNo.Base.NodeType GetNodeType()
            {
                return NodeType.RuleSet;
            }

            public string GetDisplayName()
            {
              return name;
            }
        }

        /// <summary>
        /// One output target with its credentials, its rule sets and its own Wrapper. Both
        /// constructors create a new Wrapper, so a copied connection does not share login state
        /// with its source.
        /// </summary>
        public class Connection : Base.Node, DrareNo.Config.IConnection
        {
            public int              id;
            public string           name;
            public string           server;
            public string           database;
            public string           username;
            public string           password;
            public List<RuleSet>	ruleSets;
            public Wrapper              target;

            public Connection(Config config)
            {
                id = 0;
                name = "";
                server = "";
                database = "";
                username = "";
                password = "";
                ruleSets = new List<RuleSet>();
                target = new Wrapper(config);
            }

            /// <summary>
            /// Deep-copies the rule sets through RuleSet's copy constructor; id starts at 0.
            /// </summary>
            public Connection(Config config, Config.Connection connection)
            {
                id = 0;
                name = connection.name;
                server = connection.server;
                database = connection.database;
                username = connection.username;
                password = connection.password;
                ruleSets = new List<RuleSet>();
                foreach (RuleSet ruleSet in connection.ruleSets)
                {
                    ruleSets.Add(new RuleSet(ruleSet));
                }
                target = new Wrapper(config);
            }

            /// <summary>
            /// Only clears the target's connection flags; it returns true whether or not a target
            /// exists.
            /// </summary>
            public bool Close()
            {
                if (target != null)
                    target.Disconnect();
                return true;
            }            

            //=========================================================================== Read Ini
            public void Read(string iniFile, string section)
            {
                name = Ini.GetStringValue(iniFile, section, "name");
                server = Ini.GetStringValue(iniFile, section, "server");
                database = Ini.GetStringValue(iniFile, section, "database");
                username = Ini.GetStringValue(iniFile, section, "username");
                // Stored encrypted; only a value that is present is decrypted.
                password = Ini.GetStringValue(iniFile, section, "password");
                if (password != null)
                    password = Crypto.Decrypt(password);

                // Reads the rulesets_NN subsections, 1-based, up to rulesets.Count.
                int count = Ini.GetIntValue(iniFile, section, "rulesets.Count") + 1;
                for(int n = 1 ; n < count ; n++)
                {
                    RuleSet ruleSet = new RuleSet();
                    ruleSet.Read(iniFile, section + "." + String.Format("rulesets_{0:00}", n));
                    ruleSets.Add(ruleSet);
                }
            }

            //=========================================================================== Read Xml
            public void Read(XmlReader xml)
            {
                name = xml.GetAttribute("name");
                server = xml.GetAttribute("server");
                database = xml.GetAttribute("database");
                username = xml.GetAttribute("username");
                password = xml.GetAttribute("password");
                if (password != null)
                    password = Crypto.Decrypt(password);

                // The same depth walk as the other XML readers; only "ruleset" elements (without
                // case) are taken.
                int depth = xml.Depth;
                xml.Read();
                while (xml.Depth > depth)
                {
                    if (xml.NodeType == XmlNodeType.Element && String.Compare(xml.Name, "ruleset", true) == 0)
                    {
                        RuleSet ruleSet = new RuleSet();
                        ruleSet.Read(xml);
                        ruleSets.Add(ruleSet);
                    }
                    else if (xml.Depth > depth)
                        xml.Read();
                }
            }

            //=========================================================================== Write Ini
            public void Write(string iniFile, string section)
            {
                // The encrypted form goes only to the file; the password field keeps the plain
                // text.
                string _password = Crypto.Encrypt(password);
                Ini.WriteValue(iniFile, section, "name", name);
                Ini.WriteValue(iniFile, section, "server", server);
                Ini.WriteValue(iniFile, section, "username", username);
                Ini.WriteValue(iniFile, section, "password", _password);
                Ini.WriteValue(iniFile, section, "database", database);

                // Removes the old rulesets_NN sections by the stored count before writing the new
                // ones, so a shorter list leaves no leftovers.
                int count = Ini.GetIntValue(iniFile, section, "rulesets.Count") + 1;
                for(int n = 1; n < count; n++)
                {
                    Ini.DeleteSection(iniFile, section + "." + String.Format("rulesets_{0:00}", n));
                }
                
                int index = 1;
                Ini.WriteValue(iniFile, section, "rulesets.Count", "" + ruleSets.Count);

                foreach (RuleSet ruleSet in ruleSets)
                {
                    ruleSet.Write(iniFile, section + "." + String.Format("rulesets_{0:00}", index++));
                }
            }

            //=========================================================================== Write Xml
            public void Write(XmlWriter xml)
            {
                // Attributes, including the encrypted password, are written before the ruleset
                // child elements.
                string _password = Crypto.Encrypt(password);
                xml.WriteAttributeString("name", name);
                xml.WriteAttributeString("server", server);
                xml.WriteAttributeString("username", username);
                xml.WriteAttributeString("password", _password);
                xml.WriteAttributeString("database", database);

                foreach (RuleSet ruleSet in ruleSets)
                {
                    xml.WriteStartElement("ruleset");
                    ruleSet.Write(xml);
                    xml.WriteEndElement();
                }
            }

            //=========================================================================== GetNodeType
            public override DrareNo.Base.NodeType GetNodeType()
            {
                return NodeType.Connection;
            }
            
            public string GetDisplayName()
            {
              // Falls back to the server when the name is empty; for example, name "" and server
              // "srv" shows "srv".
              return name.Length > 0 ? name : server;
            }
        }
    }
}
