/*
 * Models a configuration tree: connections hold rule sets, rule sets hold rules, and rules hold
 * fields and labelled fragments, next to types with fields and a Config with shared lists and
 * keys. Every node reads and writes itself as XML. Read starts on the element's start tag, takes
 * the attributes, then loops while the reader is deeper than that tag, letting each child's Read
 * advance the reader. Write fills an element the caller opens and closes. Types, fields, rules and
 * rule sets also have an INI form, with children in numbered sections such as "section.rules_01"
 * counted by a key like "rules.Count".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace DrareNo.Base
{
    /// <summary>
    /// Base of every node kind here; GetNodeType lets callers tell the kinds apart without type
    /// tests.
    /// </summary>
    public abstract class Node
    {
        public abstract NodeType GetNodeType();
    }

    /// <summary>
    /// A named, coded group of Field entries. Constructors without a name or code fill the missing
    /// values with "Default".
    /// </summary>
    public class Type : Node
    {
        public string Name;
        public string Code;
        public List<Field> Fields;

        public Type() : this("Default", "Default")
        {
        }

        public Type(string name) : this(name, "Default")
        {
        }

        public Type(string name, string code)
        {
            Name = name;
            Code = code;
            Fields = new List<Field>();
        }

        /// <summary>
        /// Deep copy: each Field is copied, so changing the copy's fields leaves the source
        /// untouched.
        /// </summary>
        public Type(Type type) : this(type.Name, type.Code)
        {
            foreach (Field field in type.Fields)
            {
                Fields.Add(new Field(field));
            }
        }

        /// <summary>
        /// Expects the reader on the element's start tag. It reads the name and code attributes,
        /// then every "field" child in any letter case, appending to Fields; a missing attribute
        /// gives null.
        /// </summary>
        public void Read(XmlReader xml)
        {
            Name = xml.GetAttribute("name");
            Code = xml.GetAttribute("code");

            int depth = xml.Depth;

            // Read node start
            xml.Read();

            // The loop ends on the element's end tag. For an empty element, the first Read already
            // lands on the next node at the same depth, so no child is read. Field.Read advances
            // past its own element, which is why only other nodes are stepped over with Read here.
            while (xml.Depth > depth)
            {
                if (xml.NodeType == XmlNodeType.Element && string.Compare(xml.Name, "field", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Field field = new Field();
                    field.Read(xml);
                    Fields.Add(field);
                }
                else if (xml.Depth > depth)
                {
                    xml.Read();
                }
            }
        }

        /// <summary>
        /// Writes attributes and one "field" child per entry into an element the caller has already
        /// started and will end.
        /// </summary>
        public void Write(XmlWriter xml)
        {
            xml.WriteAttributeString("name", Name);
            xml.WriteAttributeString("code", Code);

            foreach (Field field in Fields)
            {
                xml.WriteStartElement("field");
                field.Write(xml);
                xml.WriteEndElement();
            }
        }

        /// <summary>
        /// INI form of Read: the fields come from the numbered sections "section.fields_01", ...
        /// </summary>
        public void Read(string iniFile, string section)
        {
            // Values come through Ini.GetStringValue, so a null file name reads win.ini and
            // missing keys give empty strings. Fields are appended to the current list rather than
            // replacing it.
            Name = Ini.GetStringValue(iniFile, section, "name");
            Code = Ini.GetStringValue(iniFile, section, "code");
            // A fields.Count of 3 gives count 4 and reads sections fields_01 to fields_03; a
            // missing count reads -1 and gives no fields. The {0:00} format pads to two digits but
            // widens beyond 99, for example fields_100.
            int count = Ini.GetIntValue(iniFile, section, "fields.Count") + 1;
            for (int n = 1; n < count; n++)
            {
                Field field = new Field();
                field.Read(iniFile, section + "." + string.Format("fields_{0:00}", n));
                Fields.Add(field);
            }
        }

        /// <summary>
        /// INI form of Write: the fields go to the numbered sections "section.fields_01", ...
        /// </summary>
        public void Write(string iniFile, string section)
        {
            // Each key is written by its own WriteValue call, so the file is reread and rewritten
            // once per key. Read consults only as many numbered sections as fields.Count names, so
            // any higher-numbered ones are not read.
            Ini.WriteValue(iniFile, section, "name", Name);
            Ini.WriteValue(iniFile, section, "code", Code);
            Ini.WriteValue(iniFile, section, "fields.Count", "" + Fields.Count);
            int index = 1;
            foreach (Field field in Fields)
            {
                field.Write(iniFile, section + "." + string.Format("fields_{0:00}", index++));
            }
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Type;
        }
    }

    /// <summary>
    /// A label and text value pair. Value is stored as element content in XML and as the "value"
    /// key in INI.
    /// </summary>
    public class Field : Node
    {
        public string Label;
        public string Value;

        public Field() : this("", "")
        {
        }

        public Field(string label) : this(label, "")
        {
        }

        public Field(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public Field(Field field) : this(field.Label, field.Value)
        {
        }

        /// <summary>
        /// ReadElementContentAsString returns the text and moves the reader past the element's end
        /// tag, so callers must not Read again for this element.
        /// </summary>
        public void Read(XmlReader xml)
        {
            Label = xml.GetAttribute("label");
            Value = xml.ReadElementContentAsString();
        }

        /// <summary>
        /// An empty Value writes no content, and reading that element back gives an empty string,
        /// so the round trip keeps it.
        /// </summary>
        public void Write(XmlWriter xml)
        {
            xml.WriteAttributeString("label", Label);
            if (Value.Length > 0)
            {
                xml.WriteCData(Value);
            }
        }

        /// <summary>
        /// Missing keys read as empty strings, not null.
        /// </summary>
        public void Read(string iniFile, string section)
        {
            Label = Ini.GetStringValue(iniFile, section, "label");
            Value = Ini.GetStringValue(iniFile, section, "value");
        }

        public void Write(string iniFile, string section)
        {
            Ini.WriteValue(iniFile, section, "label", Label);
            Ini.WriteValue(iniFile, section, "value", Value);
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Field;
        }
    }

    /// <summary>
    /// Has the same XML form as Field but no INI form. RuleBase keeps its fragments in a
    /// label-to-value dictionary and does not use this class.
    /// </summary>
    public class Fragment : Node
    {
        public string Label;
        public string Value;

        public Fragment() : this("", "")
        {
        }

        public Fragment(string label) : this(label, "")
        {
        }

        public Fragment(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public Fragment(Fragment fragment) : this(fragment.Label, fragment.Value)
        {
        }

        public void Read(XmlReader xml)
        {
            Label = xml.GetAttribute("label");
            Value = xml.ReadElementContentAsString();            
        }

        public void Write(XmlWriter xml)
        {
            xml.WriteAttributeString("label", Label);
            if (Value.Length > 0)
            {
                xml.WriteCData(Value);
            }
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Fragment;
        }
    }

    /// <summary>
    /// A rule with an Id, a Counter, fields, label-keyed fragments and named attributes.
    /// GetAttributes supplies the attribute names, and values pass through the virtual GetAttribute
    /// and SetAttribute. The base accessors store nothing and return null, so a subclass overrides
    /// them to hold attribute values.
    /// </summary>
    public class RuleBase : Node
    {
        /// <summary>
        /// Id and Counter start at 0 and 1; the Read and Write methods of this class never touch
        /// them.
        /// </summary>
        public int Id;
        public int Counter;
        public List<Field> Fields;
        public Dictionary<string, string> Fragments = new Dictionary<string, string>();
        protected ConfigBase Config;

        /// <summary>
        /// A rule without a ConfigBase names its attributes itself, by overriding GetAttributes.
        /// </summary>
        protected RuleBase() : this((ConfigBase)null)
        {
        }

        protected RuleBase(ConfigBase config)
        {
            Id = 0;
            Counter = 1;
            Fields = new List<Field>();
            Config = config;
        }

        /// <summary>
        /// The copy takes only the fields and the config. Id and Counter are reset, and Fragments
        /// starts empty.
        /// </summary>
        protected RuleBase(RuleBase rule)
        {
            Id = 0;
            Counter = 1;
            Fields = new List<Field>();
            foreach (Field field in rule.Fields)
            {
                Fields.Add(new Field(field));
            }
            Config = rule.Config;
        }

        /// <summary>
        /// ToArray builds a new array on each call, so callers may keep or change the result
        /// freely.
        /// </summary>
        protected virtual string[] GetAttributes()
        {
            return Config.RuleAttributes.ToArray();
        }

        protected virtual string GetAttribute(string label)
        {
            return null;
        }

        public virtual void SetAttribute(string label, string value)
        {
        }

        /// <summary>
        /// Attributes absent from the element leave the current values in place; an attribute
        /// present but empty is still passed to SetAttribute. Fields and fragments are then read
        /// with the same depth loop as Type.Read.
        /// </summary>
        public virtual void Read(XmlReader xml)
        {
            string[] attributes = GetAttributes();
            if (attributes != null)
            {
                foreach (string attribute in attributes)
                {
                    string value = xml.GetAttribute(attribute);
                    if (value != null)
                    {
                        SetAttribute(attribute, value);
                    }
                }
            }

            int depth = xml.Depth;

            // Read node start
            xml.Read();

            while (xml.Depth > depth)
            {
                if (xml.NodeType == XmlNodeType.Element && string.Compare(xml.Name, "field", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Field field = new Field();
                    field.Read(xml);
                    Fields.Add(field);
                }
                else if (xml.NodeType == XmlNodeType.Element && string.Compare(xml.Name, "fragment", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string label = xml.GetAttribute("label");
                    // Reading the content moves the reader past the fragment, so the loop
                    // continues from the next node.
                    string value = xml.ReadElementContentAsString();
                    // Fragments with no label attribute are skipped, and Add throws if a label
                    // repeats.
                    if (label != null)
                    {
                        Fragments.Add(label, value);
                    }
                }
                else if (xml.Depth > depth)
                {
                    xml.Read();
                }
            }
        }

        /// <summary>
        /// Attributes are written before any child element, as XmlWriter requires. A null value
        /// omits the attribute, while an empty one writes it empty.
        /// </summary>
        public virtual void Write(XmlWriter xml)
        {
            string[] attributes = GetAttributes();
            if (attributes != null)
            {
                foreach (string attribute in attributes)
                {
                    string value = GetAttribute(attribute);
                    if (value != null)
                    {
                        xml.WriteAttributeString(attribute, value);
                    }
                }
            }

            foreach (Field field in Fields)
            {
                xml.WriteStartElement("field");
                field.Write(xml);
                xml.WriteEndElement();
            }

            if (Fragments != null)
            {
                // Each fragment becomes a "fragment" element with a label attribute, in dictionary
                // enumeration order, with CDATA text only when the value is non-empty.
                foreach (string label in Fragments.Keys)
                {
                    xml.WriteStartElement("fragment");
                    xml.WriteAttributeString("label", label);
                    string value = Fragments[label];
                    if (value.Length > 0)
                    {
                        xml.WriteCData(value);
                    }
                    xml.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// INI form of Read: the attributes are keys of the section, the fields its numbered
        /// sections "section.fields_01", ...; an empty key leaves the current value in place.
        /// </summary>
        public void Read(string iniFile, string section)
        {
            // Fragments have no INI form: neither this method nor the INI Write touches them, so
            // Fragments keeps whatever it already holds.
            foreach (string attribute in GetAttributes())
            {
                string value = Ini.GetStringValue(iniFile, section, attribute);
                if (!string.IsNullOrEmpty(value))
                {
                    SetAttribute(attribute, value);
                }
            }
            // Same count rule as Type.Read: a fields.Count of 2 reads fields_01 and fields_02,
            // appended after any fields already in the list.
            int count = Ini.GetIntValue(iniFile, section, "fields.Count") + 1;
            for (int n = 1; n < count; n++)
            {
                Field field = new Field();
                field.Read(iniFile, section + "." + string.Format("fields_{0:00}", n));
                Fields.Add(field);
            }
        }

        /// <summary>
        /// INI form of Write: attributes whose value is null are not written, and the field
        /// sections of the count already in the file are removed before the new ones are written.
        /// </summary>
        public void Write(string iniFile, string section)
        {
            foreach (string attribute in GetAttributes())
            {
                string value = GetAttribute(attribute);
                if (value != null)
                {
                    Ini.WriteValue(iniFile, section, attribute, value);
                }
            }
            // The old count must be read before fields.Count is overwritten below, or the sections
            // to clear would be unknown. With 3 stored and 1 now, fields_01 to fields_03 are
            // deleted and then fields_01 is written anew.
            int count = Ini.GetIntValue(iniFile, section, "fields.Count") + 1;
            for (int n = 1; n < count; n++)
            {
                Ini.DeleteSection(iniFile, section + "." + string.Format("fields_{0:00}", n));
            }
            Ini.WriteValue(iniFile, section, "fields.Count", "" + Fields.Count);
            int index = 1;
            foreach (Field field in Fields)
            {
                field.Write(iniFile, section + "." + string.Format("fields_{0:00}", index++));
            }
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Rule;
        }
    }

    /// <summary>
    /// A named rule set with a type, a condition text and rules. A subclass supplies rule objects
    /// by overriding CreateRule and CopyRule, whose base versions return null.
    /// </summary>
    public abstract class RuleSetBase : Node
    {
        public int Id;
        public string Name;
        public string Type;
        public string Condition;
        public List<RuleBase> Rules;
        protected ConfigBase Config;        

        protected RuleSetBase() : this((ConfigBase)null)
        {
        }

        protected RuleSetBase(ConfigBase config)
        {
            Id = 0;
            // "(Default)" stands for an unnamed set. XML reading maps a missing name, or
            // "(Default)" in any letter case, to this exact text, and XML writing leaves the name
            // attribute out for it.
            Name = "(Default)";
            Config = config;
            Type = "";
            Condition = "";
            Rules = new List<RuleBase>();
        }

        /// <summary>
        /// This constructor calls the virtual CopyRule, so an override runs before the derived
        /// constructor body and must not rely on state that body sets. Id is reset to 0 rather than
        /// copied.
        /// </summary>
        protected RuleSetBase(RuleSetBase ruleSet)
        {
            Id = 0;
            Name = ruleSet.Name;
            Config = ruleSet.Config;
            Type = ruleSet.Type;
            Condition = ruleSet.Condition;
            CopyRules(ruleSet);
        }
        /// <summary>
        /// Matches "type" and "condition" in any letter case; other labels are ignored.
        /// </summary>
        public void SetAttribute(string label, string value)
        {
            if (label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
            {
                Type = value;
            }

            else if (label.Equals("condition", StringComparison.InvariantCultureIgnoreCase))
            {
                Condition = value;
            }
        }

        private void CopyRules(RuleSetBase ruleSet)
        {
            Rules = new List<RuleBase>();
            foreach (RuleBase rule in ruleSet.Rules)
            {
                Rules.Add(CopyRule(rule));
            }
        }

        /// <summary>
        /// Both XML and INI reading call Read on the result, so a subclass that reads rules must
        /// return a new rule here.
        /// </summary>
        public virtual RuleBase CreateRule()
        {
            return null;
        }

        protected virtual RuleBase CopyRule(RuleBase rule)
        {
            return null;
        }

        /// <summary>
        /// Expects the reader on the ruleset start tag, and rules are appended to the current list.
        /// Condition keeps its value when no condition element is present, while Type becomes null
        /// when the attribute is missing.
        /// </summary>
        public void Read(XmlReader xml)
        {
            Name = xml.GetAttribute("name");
            if (string.IsNullOrEmpty(Name) || Name.Equals("(Default)", StringComparison.InvariantCultureIgnoreCase))
            {
                Name = "(Default)";
            }

            Type = xml.GetAttribute("type");
            int depth = xml.Depth;

            // Read node start
            xml.Read();

            while (xml.Depth > depth)
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    // Reading a condition moves the reader past it; any other element is skipped.
                    if (string.Compare(xml.Name, "condition", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Condition = xml.ReadElementContentAsString();
                    }
                    else if (string.Compare(xml.Name, "rule", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // RuleBase.Read stops on the rule's end tag, which is not an Element, so
                        // the else branch below steps over it.
                        RuleBase rule = CreateRule();
                        rule.Read(xml);
                        Rules.Add(rule);
                    }
                    else
                    {
                        xml.Skip();
                    }
                }
                else if (xml.Depth > depth)
                {
                    xml.Read();
                }
            }
        }

        public void Write(XmlWriter xml)
        {
            if (!string.IsNullOrEmpty(Name) && !Name.Equals("(Default)", StringComparison.InvariantCultureIgnoreCase))
            {
                xml.WriteAttributeString("name", Name);
            }
            // A null Type, as XML reading leaves it when the attribute is missing, is written as
            // an empty attribute.
            xml.WriteAttributeString("type", Type);
            // An empty condition writes no element, so reading it back leaves Condition at its
            // current value.
            if (!string.IsNullOrEmpty(Condition))
            {
                xml.WriteStartElement("condition");
                xml.WriteCData(Condition);
                xml.WriteEndElement();
            }

            foreach (RuleBase rule in Rules)
            {
                xml.WriteStartElement("rule");
                rule.Write(xml);
                xml.WriteEndElement();
            }
        }

        /// <summary>
        /// INI form of Read: name, type and condition are keys of the section, the rules its
        /// numbered sections "section.rules_01", ...
        /// </summary>
        public void Read(string iniFile, string section)
        {
            // Unlike XML reading, only an empty name becomes "(Default)"; other letter cases are
            // kept as stored. Write stores the name as it is, "(Default)" included.
            Name = Ini.GetStringValue(iniFile, section, "name");
            if (string.IsNullOrEmpty(Name))
            {
                Name = "(Default)";
            }
            Type = Ini.GetStringValue(iniFile, section, "type");
            Condition = Ini.GetStringValue(iniFile, section, "condition");
            // A rules.Count of 2 reads rules_01 and rules_02, each into a rule made by CreateRule
            // and appended after any rules already in the list.
            int count = Ini.GetIntValue(iniFile, section, "rules.Count") + 1;
            for (int n = 1; n < count; n++)
            {
                RuleBase rule = CreateRule();
                rule.Read(iniFile, section + "." + string.Format("rules_{0:00}", n));
                Rules.Add(rule);
            }
        }

        /// <summary>
        /// INI form of Write: the rule sections of the count already in the file are removed
        /// before the new ones are written.
        /// </summary>
        public void Write(string iniFile, string section)
        {
            Ini.WriteValue(iniFile, section, "name", Name);
            Ini.WriteValue(iniFile, section, "type", Type);
            Ini.WriteValue(iniFile, section, "condition", Condition);
            // The stored rules.Count is read before it is replaced, so the earlier rule sections
            // can be deleted first. With 3 stored and 2 now, rules_01 to rules_03 are removed,
            // then rules_01 and rules_02 are written.
            int count = Ini.GetIntValue(iniFile, section, "rules.Count") + 1;
            for (int n = 1; n < count; n++)
            {
                Ini.DeleteSection(iniFile, section + "." + string.Format("rules_{0:00}", n));
            }
            Ini.WriteValue(iniFile, section, "rules.Count", "" + Rules.Count);
            int index = 1;
            foreach (RuleBase rule in Rules)
            {
                rule.Write(iniFile, section + "." + string.Format("rules_{0:00}", index++));
            }
        }

        public override NodeType GetNodeType()
        {
            return NodeType.RuleSet;
        }

        /// <summary>
        /// Shows "(Default)" for a null or empty Name, the same text the constructors and Read
        /// methods store for an unnamed set.
        /// </summary>
        public string GetDisplayName()
        {
            if (string.IsNullOrEmpty(Name))
            {
                return "(Default)";
            }
            return Name;
        }
    }

    /// <summary>
    /// A connection holding its rule sets and a Wrapper target. Each service call except AddSignal
    /// and AddObject forwards to Target inside the same guard. An ICException goes to
    /// Target.Config.Log, any other exception goes to Target.Config.Err with ErrorCode.Internal,
    /// and the method then returns a neutral result: false, an empty string, an empty list, a new
    /// DrareNo.Node, or null from GetUser. Neither constructor sets Target.
    /// </summary>
    public abstract class ConnectionBase : Node, IWrapper, IParameterizable, ConfigBase.IConnection
    {
        public int Id;
        public string Name;
        public List<RuleSetBase> RuleSets;
        /// <summary>
        /// The forwarding methods call it directly, and their logging goes through Target.Config,
        /// not through the Config field below.
        /// </summary>
        protected Wrapper Target;
        protected ConfigBase Config;

        protected ConnectionBase(ConfigBase config)
        {
            Id = 0;
            Name = "(Default)";
            Config = config;
            RuleSets = new List<RuleSetBase>();
        }

        /// <summary>
        /// Copies the name, the config and, through the virtual CopyRuleSet, the rule sets; Id is
        /// reset to 0. The base CopyRuleSet returns null, so a subclass overrides it to get real
        /// copies. The override runs before the derived constructor body.
        /// </summary>
        protected ConnectionBase(ConnectionBase connection)
        {
            Id = 0;
            Name = connection.Name;
            Config = connection.Config;
            CopyRuleSets(connection);
        }

        private void CopyRuleSets(ConnectionBase connection)
        {
            RuleSets = new List<RuleSetBase>();
            foreach (RuleSetBase ruleSet in connection.RuleSets)
            {
                RuleSets.Add(CopyRuleSet(ruleSet));
            }
        }

        public virtual RuleSetBase CreateRuleSet()
        {
            return null;
        }

        protected virtual RuleSetBase CopyRuleSet(RuleSetBase ruleSet)
        {
            return null;
        }

        /// <summary>
        /// Not virtual, unlike RuleBase.GetAttributes, so Config must be set with its
        /// ConnectionAttributes before Read or Write.
        /// </summary>
        protected string[] GetAttributes()
        {
            return Config.ConnectionAttributes.ToArray();
        }

        protected virtual string GetAttribute(string label)
        {
            return null;
        }


        public virtual void SetAttribute(string label, string value)
        {
        }

        /// <summary>
        /// Unlike rule reading, an attribute present but empty is not passed to SetAttribute. Rule
        /// sets come from CreateRuleSet and are appended; other children are stepped over.
        /// </summary>
        public virtual void Read(XmlReader xml)
        {
            Name = xml.GetAttribute("name");
            if (string.IsNullOrEmpty(Name) || Name.Equals("(Default)", StringComparison.InvariantCultureIgnoreCase))
            {
                Name = "(Default)";
            }

            string[] attributes = GetAttributes();
            if (attributes != null)
            {
                foreach (string attribute in attributes)
                {
                    string value = xml.GetAttribute(attribute);
                    if (!string.IsNullOrEmpty(value))
                    {
                        SetAttribute(attribute, value);
                    }
                }
            }

            int depth = xml.Depth;

            // Read node start
            xml.Read();

            while (xml.Depth > depth)
            {
                if (xml.NodeType == XmlNodeType.Element && string.Compare(xml.Name, "ruleset", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    RuleSetBase ruleSet = CreateRuleSet();
                    // RuleSetBase.Read stops on the ruleset end tag, which the else branch then
                    // steps over.
                    ruleSet.Read(xml);
                    RuleSets.Add(ruleSet);
                }
                else if (xml.Depth > depth)
                {
                    xml.Read();
                }
            }
        }
        
        /// <summary>
        /// The name is omitted for "(Default)". Null or empty attribute values are left out, so on
        /// reading those attributes keep their current values.
        /// </summary>
        public virtual void Write(XmlWriter xml)
        {
            if (!string.IsNullOrEmpty(Name) && !Name.Equals("(Default)", StringComparison.InvariantCultureIgnoreCase))
            {
                xml.WriteAttributeString("name", Name);
            }
            string[] attributes = GetAttributes();
            if (attributes != null)
            {
                foreach (string attribute in attributes)
                {
                    string value = GetAttribute(attribute);
                    if (!string.IsNullOrEmpty(value))
                    {
                        xml.WriteAttributeString(attribute, value);
                    }
                }
            }

            foreach (RuleSetBase ruleSet in RuleSets)
            {
                xml.WriteStartElement("ruleset");
                ruleSet.Write(xml);
                xml.WriteEndElement();
            }
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Connection;
        }

        public string GetDisplayName()
        {
            if(string.IsNullOrEmpty(Name))
            {
                return "(Default)";
            }
            return Name;
        }

        /// <summary>
        /// Returns false without calling anything when no Target is set.
        /// </summary>
        public bool Connect()
        {
            if(Target == null)
            {
                return false;
            }
            try
            {
                return Target.Connect();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public string GetPath(string id)
        {
            try
            {
                return Target.GetPath(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return string.Empty;
        }        
        
        /// <summary>
        /// Returns Target's answer. Because false also stands for a caught exception, callers
        /// cannot tell a rejected parameter from a failure.
        /// </summary>
        public bool SetParameter(string label, string value)
        {
            try
            {
                return Target.SetParameter(label, value);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public string GetParameter(string label)
        {
            try
            {
                return Target.GetParameter(label);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return string.Empty;
        }

        public bool IsValid()
        {
            try
            {
                return Target.IsValid();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool IsAuthorized()
        {
            try
            {
                return Target.IsAuthorized();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool IsLogged()
        {
            try
            {
                return Target.IsLogged();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool IsInitialized()
        {
            try
            {
                return Target.IsInitialized();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool IsConnected()
        {
            try
            {
                return Target.IsConnected();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        /// <summary>
        /// Returns true at once when already authorized. Otherwise it resets the broker's
        /// completion event, adds a handler that passes args.Authorized to callback, and calls
        /// Target.Connect. The return value is IsLogged after a successful connect and false
        /// otherwise, so the result the broker reports reaches the caller only through callback.
        /// </summary>
        public bool Authorize(Action<bool> callback)
        {
            try
            {
                if (IsAuthorized())
                {
                    return true;
                }

                OAuthBroker.ResetAuthorizationCompletedEvent();
                OAuthBroker.AuthorizationCompleted += (sender, args) =>
                {
                    callback.Invoke(args.Authorized);
                };

                // Calls Target.Connect directly, not this.Connect, so a failure is logged by this
                // method's own catch blocks.
                if (Target.Connect())
                {
                    return IsLogged();
                }
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool AbortAuthorization(string userId)
        {
            try
            {
                return Target.AbortAuthorization(userId);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool Disconnect()
        {
            try
            {
                return Target.Disconnect();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public List<string> GetMimeTypes()
        {
            try
            {
                return Target.GetMimeTypes();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<string>();
        }

        public List<string> GetList(string id)
        {
            try
            {
                return Target.GetList(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns a new DrareNo.Node rather than null on failure. Breadcrumb checks the Id of what
        /// comes back and stops its parent walk when that Id is null.
        /// </summary>
        public DrareNo.Node GetNode(string id)
        {
            try
            {
                return Target.GetNode(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new DrareNo.Node();
        }

        public List<DrareNo.Node> GetNodes(string id)
        {
            try
            {
                return Target.GetNodes(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<DrareNo.Node>();
        }

        public List<DrareNo.Node> Diff(string id)
        {
            try
            {
                return Target.Diff(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<DrareNo.Node>();
        }

        public List<string> GetLogins()
        {
            try
            {
                return Target.GetLogins();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<string>();
        }

        /// <summary>
        /// Unlike the list methods, a failure here gives null.
        /// </summary>
        public User GetUser()
        {
            try
            {
                return Target.GetUser();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return null;
        }

        public List<Database> GetDatabases()
        {
            try
            {
                return Target.GetDatabases();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<Database>();
        }

        public List<IndexField> GetIndexFields(string id)
        {
            try
            {
                return Target.GetIndexFields(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<IndexField>();
        }

        public List<IndexField> SetIndexFields(string id, string label, string value)
        {
            try
            {
                return Target.SetIndexFields(id, label, value);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<IndexField>();
        }

        public List<ObjectType> GetObjectTypes()
        {
            try
            {
                return Target.GetObjectTypes();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<ObjectType>();
        }

        public List<ObjectType> GetObjectTypes(string id)
        {
            try
            {
                return Target.GetObjectTypes(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<ObjectType>();
        }

        public List<ObjectClass> GetObjectClasses()
        {
            try
            {
                return Target.GetObjectClasses();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<ObjectClass>();
        }

        public List<ObjectClass> GetObjectClasses(string id)
        {
            try
            {
                return Target.GetObjectClasses(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<ObjectClass>();
        }

        public List<string> GetData(string id)
        {
            try
            {
                return Target.GetData(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return new List<string>();
        }
        
        public bool Upload(string id, string name, string type, string path)
        {
            try
            {
                return Target.Upload(id, name, type, path);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool Upload(string id, string name, System.IO.Stream stream)
        {
            try
            {
                return Target.Upload(id, name, stream);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool Download(string id, string path)
        {
            try
            {
                return Target.Download(id, path);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool Download(string id, System.IO.Stream stream)
        {
            try
            {
                return Target.Download(id, stream);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public bool Delete(string id)
        {
            try
            {
                return Target.Delete(id);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return false;
        }

        public string GetAuthorizationUrl()
        {
            try
            {
                return Target.GetAuthorizationUrl();
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return string.Empty;
        }

        public string GetAccessToken(string request)
        {
            try
            {
                return Target.GetAccessToken(request);
            }
            catch (ICException ic)
            {
                Target.Config.Log(ic);
            }
            catch (Exception e)
            {
                Target.Config.Err(ErrorCode.Internal, "Internal error", e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Has no try/catch, so exceptions from Target reach the caller. T is unconstrained here,
        /// while AddObject requires a RuleSetBase.
        /// </summary>
        public bool AddSignal<T>(T ruleSet, Evaluator evaluator, Dictionary<string, string> fields)
        {
            return Target.AddSignal(ruleSet, evaluator, fields);
        }

        public bool AddObject<T>(T ruleSet, Evaluator evaluator, Dictionary<string, string> fields, IEnumerable<string> files) where T : RuleSetBase
        {
            return Target.AddObject(ruleSet, evaluator, fields, files);
        }
    }

    /// <summary>
    /// Shared settings: the type and fragment lists, key strings, error state and the interactive
    /// flag. It also provides a hardware key from the system volume and protected bit-rotation
    /// helpers for subclasses, which implement CheckSoftwareKey.
    /// </summary>
    public abstract class Config
    {
        public List<Type> Types;
        public List<Fragment> Fragments;
        public string SoftwareKey;
        public string MagicKey;
        public bool OnError;
        public ErrorMessage Error;
        /// <summary>
        /// Read only through IsInteractive. It defaults to "true", so a config is interactive until
        /// a subclass changes it.
        /// </summary>
        protected string Interactive = "true";

        /// <summary>
        /// Only the lists and OnError are set here; ProductId, ProductName, BaseDirectory,
        /// SoftwareKey, MagicKey and Error stay null until assigned.
        /// </summary>
        protected Config()
        {
            try
            {
                OnError = false;
                Types = new List<Type>();
                Fragments = new List<Fragment>();
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
            }
        }

        public abstract string GetProductName();
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string BaseDirectory { get; set; }

        /// <summary>
        /// True only for "1" or "true" in any letter case; null, "0", "yes" and anything else give
        /// false.
        /// </summary>
        public bool IsInteractive => Interactive != null && (Interactive.Equals("1", StringComparison.InvariantCultureIgnoreCase) || Interactive.Equals("true", StringComparison.InvariantCultureIgnoreCase));

        //
        // Hardware key
        //

        public long GetHardwareKey()
        {
            // Finds the drive of the system directory and returns that volume's serial number. The
            // uint serial widens to a long, so the result is never negative.
            uint serialNumber;
            uint y;

            // GetSystemDirectory writes the path into a 256-character buffer, and only its first
            // three characters, a drive root such as "C:\", are passed on.
            StringBuilder pathName = new StringBuilder(256);

            GetSystemDirectory(pathName, 256);

            string volumePath = pathName.ToString().Substring(0, 3);

            StringBuilder volumeName = new StringBuilder(256);
            StringBuilder SysName = new StringBuilder(256);

            // Only the serial number is used; the volume label, component length, flags and file
            // system name are discarded.
            GetVolumeInformation(volumePath, volumeName, (uint) volumeName.Capacity, out serialNumber, out y, out _, SysName, (uint)SysName.Capacity);

            return serialNumber;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetSystemDirectory")]
        private static extern uint GetSystemDirectory([System.Runtime.InteropServices.Out] System.Text.StringBuilder lpBuffer,uint uSize);

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, System.Text.StringBuilder volumeNameBuffer, uint volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, System.Text.StringBuilder fileSystemNameBuffer, uint fileSystemNameSize);

        //
        // Supporting methods
        //

        public abstract bool CheckSoftwareKey(string key);

        /// <summary>
        /// Rotates the 32 bits right: Lrotr(0x00000003, 1) gives 0x80000001. C# masks a uint shift
        /// count to its low five bits, so a shift of 0 gives value | value = value, and a shift of
        /// 33 acts like 1.
        /// </summary>
        protected uint Lrotr(uint value, int shift)
        {
            return (value >> shift) | (value << (32 - shift));
        }

        /// <summary>
        /// Rotates left, undoing Lrotr with the same shift: Lrotl(0x80000001, 1) gives 0x00000003.
        /// </summary>
        protected uint Lrotl(uint value, int shift)
        {
            return (value << shift) | (value >> (32 - shift));
        }
    }
}
