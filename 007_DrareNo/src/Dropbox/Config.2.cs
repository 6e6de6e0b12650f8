using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DrareNo.Base;

[assembly: InternalsVisibleTo("Backend.Tests")]

namespace DrareNo.DropBox
{
    /// <summary>
    /// The Dropbox configuration: connections carry the wrapper's parameters, rules the folder,
    /// name, type and overwrite mode that Wrapper.AddObject applies.
    /// </summary>
    internal class Config : ConfigBase
    {
        private static readonly List<string> ConnectionAttrs = new List<string> { "proxyHost", "proxyPort", "proxyBypass", "proxyBypassList", "oauthPath", "oauthUser", "oauthAppKey", "oauthAppSecret", "oauthCallback", "diffPath" };
        private static readonly List<string> RuleAttrs = new List<string> { "path", "name", "type", "overwrite" };

        public Config() : base("DropBox", "Dropbox", ConnectionAttrs, RuleAttrs) { }

        protected override ConnectionBase CreateConnection(ConfigBase config)
        {
            return new Connection((Config)config);
        }

        /// <summary>
        /// The key must be 16 hex digits: two 8-digit parts derived from this machine's hardware
        /// key. Case is ignored, so upper- and lower-case keys both pass.
        /// </summary>
        public override bool CheckSoftwareKey(string key)
        {
            uint hwKey1 = (uint)GetHardwareKey() + 11 + 0x11046;
            // Odd and even hardware keys are adjusted differently before each rotation, so the two
            // parts never share one formula.
            uint lRotKey1 = (hwKey1 % 2) != 0 ? Lrotl(hwKey1 + 10, 2) : Lrotl(hwKey1, 2);
            uint lRotKey2 = (hwKey1 % 2) != 0 ? ~Lrotr(hwKey1, 4) : ~Lrotr(hwKey1 - 5, 4);
            return String.Compare($"{lRotKey1:x8}{lRotKey2:x8}", key, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public class Rule : RuleBase
        {
            internal string Path = "";
            internal string Name = "";
            internal string ObjectType = "Document";
            internal OverWrite Overwrite = OverWrite.Never;

            public Rule(ConfigBase config) : base(config) { }

            internal string Get(string label)
            {
                return GetAttribute(label);
            }

            protected override string GetAttribute(string label)
            {
                if (label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
                    return Path;
                if (label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
                    return Name;
                if (label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
                    return ObjectType;
                if (label.Equals("overwrite", StringComparison.InvariantCultureIgnoreCase))
                    return ((int)Overwrite).ToString();
                return null;
            }

            /// <summary>
            /// The overwrite mode is stored as its number, e.g. "2" for Rename.
            /// </summary>
            public override void SetAttribute(string label, string value)
            {
                if (label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
                    Path = value ?? "";
                else if (label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
                    Name = value ?? "";
                else if (label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
                    ObjectType = string.IsNullOrEmpty(value) ? "Document" : value;
                else if (label.Equals("overwrite", StringComparison.InvariantCultureIgnoreCase))
                    Overwrite = (OverWrite)int.Parse(value);
            }
        }

        public class RuleSet : RuleSetBase
        {
            // A field, because Wrapper.AddObject passes CurrentNode by reference.
            internal Wrapper.Context Context = new Wrapper.Context();

            public RuleSet(ConfigBase config) : base(config) { }
            public override RuleBase CreateRule() { return new Rule(Config); }
        }

        /// <summary>
        /// Keeps its attributes in plain text and hands each one to its wrapper; the app key and
        /// secret are written encrypted.
        /// </summary>
        public class Connection : ConnectionBase
        {
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            public Connection(Config config) : base(config)
            {
                Target = new Wrapper(config);
            }

            public override RuleSetBase CreateRuleSet() { return new RuleSet(Config); }

            private static bool IsSecret(string label)
            {
                return label.Equals("oauthAppKey", StringComparison.InvariantCultureIgnoreCase) || label.Equals("oauthAppSecret", StringComparison.InvariantCultureIgnoreCase);
            }

            protected override string GetAttribute(string label)
            {
                Values.TryGetValue(label, out var value);
                return IsSecret(label) && !string.IsNullOrEmpty(value) ? Crypto.Encrypt(value) : value;
            }

            public override void SetAttribute(string label, string value)
            {
                Set(label, IsSecret(label) ? Crypto.Decrypt(value) : value);
            }

            internal void Set(string label, string value)
            {
                Values[label] = value;
                Target.SetParameter(label, value);
            }
        }
    }
}
