/*
 * Holds the configuration for one connector: the connection and rule attribute labels, the factory
 * that builds its Connection, and a software-key check tied to the hardware key. Connection stores
 * server settings and forwards every assignment to its Target wrapper. Each RuleSet builds and
 * copies Rule objects and owns its own Wrapper.Context. Rule and Connection read and write their
 * fields through case-insensitive string labels, so the label lists here must stay in step with
 * their GetAttribute and SetAttribute branches.
 */
using System;
using System.Collections.Generic;

namespace DrareNo.TorroVan
{
    using Base;

    class Config : ConfigBase
    {
        /// <summary>
        /// Handed to the base constructor; each entry matches a label handled by
        /// Connection.GetAttribute and SetAttribute below.
        /// </summary>
        readonly static List<string> ConnectionAttrs = new List<string> { "server", "database", "username", "password", "language" };
        /// <summary>
        /// Each entry matches a label handled by Rule.GetAttribute and SetAttribute below.
        /// </summary>
        readonly static List<string> RuleAttrs = new List<string> { "name", "path", "type", "overwrite", "guid", "acl", "rtd" };

        public Config() : base("IRISNext", "IRISNext", ConnectionAttrs, RuleAttrs) { }

        protected override ConnectionBase CreateConnection(ConfigBase config)
        {
            // The cast throws InvalidCastException if the base passes any ConfigBase that is not a
            // Config.
            return new Connection((Config)config);
        }

        public override bool CheckSoftwareKey(string key)
        {
            // The key derives only from GetHardwareKey, so the same machine always expects the
            // same key.
            uint hw1 = (uint)GetHardwareKey() + 0x0B + 0x11040;
            // The parity of hw1 picks the branch, and hw3 below uses the same parity test.
            uint hw2 = (hw1 % 2 != 0) ? Lrotl(hw1 + 0x0A, 2) : Lrotl(hw1, 2);
            uint hw3 = (hw1 % 2 != 0) ? ~ Lrotr(hw1, 4) : ~ Lrotr(hw1 - 0x05, 4);

            // Each value is written as eight lowercase, zero-padded hex digits, so the expected
            // key is always sixteen characters.
            string answer = string.Format("{0:x8}{1:x8}", hw2, hw3);
            // The comparison ignores case, so an upper-case key also passes; a null key compares
            // as unequal and returns false.
            return string.Compare(answer, key, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public class Rule : RuleBase
        {
            internal string Path { get; set; }
            internal string Name { get; set; }
            internal string Guid { get; set; }
            internal string Acl { get; set; }
            internal string Rtd { get; set; }
            internal string ObjectType { get; set; }
            internal OverWrite Overwrite { get; set; }

            public Rule(ConfigBase config) : base(config) 
            { 
                ObjectType = "";
                // "name" marks an unset name: GetAttribute reports it as null, and SetAttribute
                // stores it for a null or empty value, so a rule truly named "name" also reads
                // back as null.
                Name = "name";
                Path = "";
                Guid = "";
                Acl = "";
                Rtd = "";
                // SetAttribute cannot restore this default, because it only maps "0" to "3" onto
                // other members.
                Overwrite = OverWrite.Overwrite;
            }
            /// <summary>
            /// Copies every rule field, so the copy can be edited without changing the source rule.
            /// </summary>
            public Rule(Rule rule) : base(rule) 
            {
                ObjectType = rule.ObjectType;
                Name = rule.Name;
                Path = rule.Path;
                Guid = rule.Guid;
                Acl = rule.Acl;
                Rtd = rule.Rtd;
                Overwrite = rule.Overwrite;
            }
            /// <summary>
            /// Labels match case-insensitively, and any unknown label returns null.
            /// </summary>
            protected override string GetAttribute(string label)
            {
                if (label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (Name == "name")
                        return null;
                    return Name;
                }
                
                if (label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
                    return Path;
                
                if (label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
                {
                    // "Document" is the value stored for an empty type, so it reads back as null;
                    // the constructor's empty string is returned as-is.
                    if (ObjectType == "Document")
                        return null;
                    return ObjectType;
                }
                
                if (label.Equals("overwrite", StringComparison.InvariantCultureIgnoreCase))
                    return ((int)Overwrite).ToString();
                
                if (label.Equals("guid", StringComparison.InvariantCultureIgnoreCase))
                    return Guid;
                
                if (label.Equals("acl", StringComparison.InvariantCultureIgnoreCase))
                    return Acl;
                
                if (label.Equals("rtd", StringComparison.InvariantCultureIgnoreCase))
                    return Rtd;
                    
                return null;
            }
            public override void SetAttribute(string label, string value)
            {
                if (label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
                    Name = String.IsNullOrEmpty(value) ? "name" : value;
                else if (label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
                    Path = value;
                else if (label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
                    ObjectType = String.IsNullOrEmpty(value) ? "Document" : value;
                else if (label.Equals("overwrite", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Any string other than "0" to "3" leaves Overwrite unchanged.
                    if (value.Equals("0"))
                        Overwrite = OverWrite.Never;
                    else if (value.Equals("1"))
                        Overwrite = OverWrite.Ignore;
                    else if (value.Equals("2"))
                        Overwrite = OverWrite.Rename;
                    else if (value.Equals("3"))
                        Overwrite = OverWrite.Update;
                }
                else if (label.Equals("guid", StringComparison.InvariantCultureIgnoreCase))
                    Guid = value;
                else if (label.Equals("acl", StringComparison.InvariantCultureIgnoreCase))
                    Acl = value;
                else if (label.Equals("rtd", StringComparison.InvariantCultureIgnoreCase))
                    Rtd = value;
                    
                return;
            }
        };

        public class RuleSet : RuleSetBase
        {
            /// <summary>
            /// Each constructor, the copy constructor included, creates a new Context, so copied
            /// rule sets never share one.
            /// </summary>
            internal Wrapper.Context Context;
            public RuleSet(ConfigBase config) : base(config) { Context = new Wrapper.Context(); }
            public RuleSet(RuleSet ruleSet) : base(ruleSet) { Context = new Wrapper.Context(); }
            public override RuleBase CreateRule() { return new Rule(Config); }
            protected override RuleBase CopyRule(RuleBase rule) { return new Rule((Rule)rule); }
        };
        
        public class Connection : ConnectionBase
        {
            internal string Server { get; set; }
            internal string Database { get; set; }
            internal string Username { get; set; }
            internal string Password { get; set; }
            internal string Language { get; set; }

            public Connection(Config config) : base(config) 
            {
                Server = "";
                Database = "";
                Username = "";
                Password = "";
                // Language defaults to "EN" while the other settings start empty.
                Language = "EN";

                // Each connection, copies included, gets its own Wrapper, so SetParameter calls on
                // one never reach another.
                Target = new Wrapper(config);
            }
            public Connection(Config config, Connection connection) : base(connection) 
            {
                Server = connection.Server;
                Database = connection.Database;
                Username = connection.Username;
                Password = connection.Password;
                Language = connection.Language;

                Target = new Wrapper(config);
            }

            public override RuleSetBase CreateRuleSet() { return new RuleSet(Config); }
            protected override RuleSetBase CopyRuleSet(RuleSetBase ruleSet) { return new RuleSet((RuleSet)ruleSet); }

            protected override string GetAttribute(string label)
            {
                if (label.Equals("server", StringComparison.InvariantCultureIgnoreCase))
                    return Server;
                
                if (label.Equals("database", StringComparison.InvariantCultureIgnoreCase))
                    return Database;
                
                if (label.Equals("username", StringComparison.InvariantCultureIgnoreCase))
                    return Username;
                
                if (label.Equals("password", StringComparison.InvariantCultureIgnoreCase))
                    return Crypto.Encrypt(Password);
                
                if (label.Equals("language", StringComparison.InvariantCultureIgnoreCase))
                    return Language;
                    
                return null;
            }
            public override void SetAttribute(string label, string value)
            {
                if (label.Equals("server", StringComparison.InvariantCultureIgnoreCase))
                    Server = value;
                else if (label.Equals("database", StringComparison.InvariantCultureIgnoreCase))
                    Database = value;
                else if (label.Equals("username", StringComparison.InvariantCultureIgnoreCase))
                    Username = value;
                else if (label.Equals("password", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A null password leaves the stored one unchanged, but null is still forwarded
                    // to Target below.
                    if (value != null)
                        Password = value = Crypto.Decrypt(value);
                }
                else if (label.Equals("language", StringComparison.InvariantCultureIgnoreCase))
                    Language = value;

                // Runs for every label, unknown ones included, so the wrapper sees each assignment
                // even when no field changes.
                Target.SetParameter(label, value);
                return;
            }
        };
    }
}
