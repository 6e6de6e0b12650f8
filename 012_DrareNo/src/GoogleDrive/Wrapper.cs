using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DrareNo.Base;

namespace DrareNo.GoogleDrive
{
	/// <summary>
	/// The Google Drive account behind a connection: it signs in through the OAuth broker and
	/// names the folders of the Drive API v3 by their paths.
	/// </summary>
	internal class Wrapper : OAuthWebWrapper
	{
		[DataContract]
		class JsonFile
		{
			[DataMember(Name = "name")]
			public string Name { get; set; }

			[DataMember(Name = "parents")]
			public List<string> Parents { get; set; }
		}

		OAuthBrokerDelegate _oauthBrokerDelegate;

		public Wrapper(ConfigBase config) : base(config) { }

		/// <summary>
		/// Made with the app key, secret and callback of the connection, else with placeholders
		/// and the local callback.
		/// </summary>
		protected override OAuthBrokerDelegateBase OAuthBrokerDelegate
		{
			get
			{
				if(_oauthBrokerDelegate == null)
					_oauthBrokerDelegate = new OAuthBrokerDelegate(string.IsNullOrEmpty(OauthAppKey) ? "YOUR_APP_KEY" : OauthAppKey,
						string.IsNullOrEmpty(OauthAppSecret) ? "YOUR_APP_SECRET" : OauthAppSecret,
						string.IsNullOrEmpty(OauthCallback) ? "http://localhost:8692/oauth/" : OauthCallback);
				return _oauthBrokerDelegate;
			}
		}

		public override bool SetParameter(string label, string value)
		{
			Logger.TraceVerbose("GoogleDrive.Wrapper.SetParameter:: \"" + label + "\"");
			if(!base.SetParameter(label, value))
				return false;

			// The broker keeps the delegate, and so the app settings, it was made with: new ones
			// make a new broker.
			if(label.StartsWith("oauthApp", StringComparison.InvariantCultureIgnoreCase) || label.Equals("oauthCallback", StringComparison.InvariantCultureIgnoreCase))
			{
				_oauthBroker = null;
				_oauthBrokerDelegate = null;
			}
			return true;
		}

		/// <summary>
		/// The value of a connection attribute as it is written: null for an unset text, a port
		/// only with its proxy host.
		/// </summary>
		internal string Get(string label)
		{
			switch(label)
			{
				case "proxyHost": return ProxyHost;
				case "proxyPort": return string.IsNullOrEmpty(ProxyHost) ? null : ProxyPort.ToString();
				case "proxyAuto": return ProxyAuto.ToString();
				case "proxyBypass": return ProxyBypass.ToString();
				case "proxyBypassList": return ProxyBypassList;
				case "oauthPath": return OauthPath;
				case "oauthUser": return OauthUser;
				case "oauthAppKey": return OauthAppKey;
				case "oauthAppSecret": return OauthAppSecret;
				case "oauthCallback": return OauthCallback;
			}
			return null;
		}

		public override List<ObjectType> GetObjectTypes(string id)
		{
			Logger.TraceVerbose("GoogleDrive.Wrapper.GetObjectTypes:: \"" + id + "\"");
			if(!Connect())
				return new List<ObjectType>();
			return new List<ObjectType>
			{
				new ObjectType { Id = "Document", Name = "Document", Model = "Document" },
				new ObjectType { Id = "Folder", Name = "Folder", Model = "Folder" }
			};
		}

		/// <summary>
		/// The names of the folders from the top of the drive down to the item, e.g. "Inbox/2024"
		/// for the id of folder 2024 in folder Inbox; "" for no id or the top ("root").
		/// </summary>
		public override string GetPath(string id)
		{
			Logger.TraceVerbose("GoogleDrive.Wrapper.GetPath:: \"" + id + "\"");
			if(string.IsNullOrEmpty(id) || !Connect())
				return string.Empty;

			// The top folder is the one without parents; its name ("My Drive") is not part of a path.
			var path = "";
			for(var file = GetFile(id); file.Parents != null && file.Parents.Count > 0; file = GetFile(file.Parents[0]))
				path = path.Length == 0 ? file.Name : file.Name + "/" + path;
			return path;
		}

		JsonFile GetFile(string id)
		{
			return JsonHelper.FromJson<JsonFile>(OAuthBroker.GetApiStringContent("/files/" + Uri.EscapeDataString(id) + "?fields=name,parents"));
		}

		public override bool AddObject<T>(T ruleSet, Evaluator evaluator, Dictionary<string, string> fields, IEnumerable<string> files)
		{
			Config.Warn(ErrorCode.ICE_BADPARAMETER, "Not supported", "AddObject is not supported");
			return false;
		}
	}
}
