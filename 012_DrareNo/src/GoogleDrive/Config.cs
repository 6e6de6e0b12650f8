using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

// The tests start behind the licence check, at the connections of the internal Config.
[assembly: InternalsVisibleTo("Backend.Tests")]

namespace DrareNo.GoogleDrive
{
	using Base;

	/// <summary>
	/// The Google Drive configuration: a connection carries the settings of its wrapper, a rule
	/// the object type, the name expression and the folder (a Drive id) of what it exports.
	/// </summary>
	internal class Config : ConfigBase
	{
		// The proxy settings come first: the OAuth settings reach the broker, which needs the proxy
		static readonly List<string> ConnectionAttrs = new List<string> { "proxyHost", "proxyPort", "proxyAuto", "proxyBypass", "proxyBypassList", "oauthPath", "oauthUser", "oauthAppKey", "oauthAppSecret", "oauthCallback" };
		static readonly List<string> RuleAttrs = new List<string> { "type", "name", "path" };

		public Config() : base("GoogleDrive", "Google Drive", ConnectionAttrs, RuleAttrs) { }

		protected override ConnectionBase CreateConnection(ConfigBase config)
		{
			return new Connection((Config)config);
		}

		/// <summary>
		/// The key of this connector is derived from the hardware key by a rule that is not in the
		/// repository, so no key passes here.
		/// </summary>
		public override bool CheckSoftwareKey(string key)
		{
			return false;
		}

		public class Rule : RuleBase
		{
			internal string ObjectType = "Document";
			internal string Name = "";
			internal string Path = "";

			public Rule(ConfigBase config) : base(config) { }

			public Rule(Rule rule) : base(rule)
			{
				ObjectType = rule.ObjectType;
				Name = rule.Name;
				Path = rule.Path;
			}

			protected override string GetAttribute(string label)
			{
				if(label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
					return ObjectType;
				if(label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
					return Name;
				if(label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
					return Path;
				return null;
			}

			public override void SetAttribute(string label, string value)
			{
				if(label.Equals("type", StringComparison.InvariantCultureIgnoreCase))
					ObjectType = string.IsNullOrEmpty(value) ? "Document" : value;
				else if(label.Equals("name", StringComparison.InvariantCultureIgnoreCase))
					Name = value ?? "";
				else if(label.Equals("path", StringComparison.InvariantCultureIgnoreCase))
					Path = value ?? "";
			}
		}

		public class RuleSet : RuleSetBase
		{
			public RuleSet(ConfigBase config) : base(config) { }
			public RuleSet(RuleSet ruleSet) : base(ruleSet) { }
			public override RuleBase CreateRule() { return new Rule(Config); }
			protected override RuleBase CopyRule(RuleBase rule) { return new Rule((Rule)rule); }
		}

		/// <summary>
		/// Keeps its settings in its wrapper, which also learns the account on sign-in: what is
		/// written is what the wrapper holds. The app key and secret are written encrypted.
		/// </summary>
		public class Connection : ConnectionBase
		{
			public Connection(Config config) : base(config)
			{
				Target = new Wrapper(config);
			}

			public Connection(Config config, Connection connection) : base(connection)
			{
				Target = new Wrapper(config);
				foreach(string label in config.ConnectionAttributes)
				{
					string value = connection.GetAttribute(label);
					if(!string.IsNullOrEmpty(value))
						SetAttribute(label, value);
				}
			}

			public override RuleSetBase CreateRuleSet() { return new RuleSet(Config); }
			protected override RuleSetBase CopyRuleSet(RuleSetBase ruleSet) { return new RuleSet((RuleSet)ruleSet); }

			static bool IsSecret(string label)
			{
				return label.Equals("oauthAppKey", StringComparison.InvariantCultureIgnoreCase) || label.Equals("oauthAppSecret", StringComparison.InvariantCultureIgnoreCase);
			}

			protected override string GetAttribute(string label)
			{
				string value = ((Wrapper)Target).Get(label);
				return IsSecret(label) && !string.IsNullOrEmpty(value) ? Crypto.Encrypt(value) : value;
			}

			public override void SetAttribute(string label, string value)
			{
				Target.SetParameter(label, IsSecret(label) && !string.IsNullOrEmpty(value) ? Crypto.Decrypt(value) : value);
			}
		}
	}
}
