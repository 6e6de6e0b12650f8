/*
 * Connects the generic wrapper base to a document repository server: it logs in through a service
 * factory, caches languages, ACLs, retention definitions and object types, and answers browse
 * requests for nodes, paths, object types, index fields and lists from those caches and from live
 * searches. Objects are written in one of three ways, chosen by each rule's object type: a ":job:"
 * prefix builds an import batch from a StartBatch, StartDocument, AddObject, AddFile, EndDocument,
 * EndBatch signal sequence; a ":sib:" prefix builds a batch of units, documents and pages; any
 * other code creates or updates repository objects directly. Per-rule batch state lives in
 * _batches and _sbatches and persists across calls, so signals must arrive in order. A RuleSet's
 * Context.CurrentNode carries the code of the last object created or found, so later rules of the
 * same set are placed under it. Every remote call goes through GetService, which needs the live
 * factory that DoLogin creates.
 */
namespace DrareNo.TorroVan
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using DrareNo.Base;
	using Node = DrareNo.Node;
	using global::IRISNext.Cache;
	using global::IRISNext.FiniteStateMachines;
	using global::IRISNext.LowLevel;
	using global::IRISNext.Messages;
	using global::IRISNext.Services;
	using global::IRISNext.Tools;
	using global::IRISNext.Types;
	using Microsoft.Win32;
	using Newtonsoft.Json.Linq;

	class Wrapper : Base.Wrapper
	{
		/// <summary>
		/// Per-ruleset placement state read and written by AddObject and CreateObject: it is
		/// cleared at the start of each AddObject call and then points at the object each rule
		/// created, found or moved to.
		/// </summary>
		public class Context
		{
			/// <summary>
			/// Null means no anchor; AddObject then substitutes the document tree root for non-root
			/// types.
			/// </summary>
			public MCode CurrentNode;
			public Context()
			{}
		}

		/// <summary>
		/// Set by DoLogin and cleared by DoLogout; GetService throws while it is null, so every
		/// service call needs a successful login first.
		/// </summary>
		private IServiceFactory _serviceFactory;

		public Wrapper(ConfigBase config) : base(config)
		{}

		/// <summary>
		/// Object-type cache keyed by request id: "" holds all usable types, "-1" the root types,
		/// and ":type:&lt;code&gt;" or an object code holds the child types of that type or of that
		/// object's type. Filled lazily by CacheObjectTypes when GetObjectTypes is asked for an id
		/// it has not seen.
		/// </summary>
		private Dictionary<string, List<ObjectType>> _objectTypes;
		/// <summary>
		/// Database languages with their required flag, loaded in DoInitialization; Upload,
		/// CreateObject and GetIndexFields produce one label or label field per entry.
		/// </summary>
		private List<Language> _languages;
		/// <summary>
		/// Entries have the form "&lt;code&gt;.&lt;label&gt;", so code A1 with label Public is
		/// stored as "A1.Public"; GetList(":acls") hands out this list itself.
		/// </summary>
		private List<string> _accessControlLists;
		/// <summary>
		/// Same "&lt;code&gt;.&lt;label&gt;" form for retention definitions; GetList(":rtds") hands
		/// out this list itself.
		/// </summary>
		private List<string> _retentionDefinitions;

		/// <summary>
		/// Loaded in DoInitialization; used as the parent or target whenever an id is empty or
		/// cannot be resolved as a path, and shown as "/" by GetPath.
		/// </summary>
		private MCode _documentTreeRootCode;

		/// <summary>
		/// Pairs a database language code with whether the database marks that language as
		/// required.
		/// </summary>
		public class Language
		{
			public string Code;
			public bool Required;
			public Language(string code, bool required)
			{
				Code = code;
				Required = required;
			}
		}

		public class AccessControlList
		{
			public string Code;
			public string Label;
			public AccessControlList(string code, string label)
			{
				Code = code;
				Label = label;
			}
		}

		internal class RetentionDefinition
		{
			public string Code;
			public string Label;
			public RetentionDefinition(string code, string label)
			{
				Code = code;
				Label = label;
			}
		}

		/// <summary>
		/// State of one ":job:" import batch for a rule. Code is set at StartBatch,
		/// DocumentCreateData is replaced at each StartDocument, and HasObject and HasFile let
		/// CreateSignal accept only one AddObject and one AddFile per document.
		/// </summary>
		private class ImportBatch
		{
			public MCode Code;
			public MImportBatchCreateData CreateData;
			public MImportBatchDocumentCreateData DocumentCreateData;
			public bool HasObject;
			public bool HasFile;
		}

		/// <summary>
		/// State of one ":sib:" batch for a rule: Code is the remote batch, Cd its create data, and
		/// CurrentUnit and CurrentDocument are the codes that new documents and pages are attached
		/// to.
		/// </summary>
		private class StandardImportBatch
		{
			public MCode Code;
			public MSIBatchCreateData Cd;
			public MCode CurrentUnit;
			public MCode CurrentDocument;
		}

		// Parameters
		private string _server = "";
		private string _userName = "";
		private string _password = "";
		private string _database = "";
		/// <summary>
		/// Used both for the login and to choose which localized label GetLabel and GetDescription
		/// prefer.
		/// </summary>
		private string _language = "EN";

		/// <summary>
		/// The base class gets the first chance at every label; only labels it does not consume are
		/// matched here, ignoring case. Returns false for labels that neither handles.
		/// </summary>
		public override bool SetParameter(string label, string value)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.SetParameter:: \"" + label + "\"");
			if (base.SetParameter(label, value))
			{
				return true;
			}

			if (label.Equals("server", System.StringComparison.InvariantCultureIgnoreCase))
			{
				// A null value, or one that differs other than by letter case, counts as a change:
				// a new server invalidates the whole wrapper, while the other settings only log
				// out so that the next Connect logs in again with the new value.
				if ((value == null) || (!value.Equals(this._server, System.StringComparison.InvariantCultureIgnoreCase)))
				{
					this.DoInvalidate();
				}
				this._server = value;
				return true;
			}

			if (label.Equals("username", System.StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value == null) || (!value.Equals(this._userName, System.StringComparison.InvariantCultureIgnoreCase)))
				{
					this.DoLogout();
				}
				this._userName = value;
				return true;
			}

			if (label.Equals("password", System.StringComparison.InvariantCultureIgnoreCase))
			{
				// The password is compared ignoring case as well, so a new password that differs
				// only in letter case does not end the session.
				if ((value == null) || (!value.Equals(this._password, System.StringComparison.InvariantCultureIgnoreCase)))
				{
					this.DoLogout();
				}
				this._password = value;
				return true;
			}

			if (label.Equals("database", System.StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value == null) || (!value.Equals(this._database, System.StringComparison.InvariantCultureIgnoreCase)))
				{
					this.DoLogout();
				}
				this._database = value;
				return true;
			}

			if (label.Equals("language", System.StringComparison.InvariantCultureIgnoreCase))
			{
				if ((value == null) || (!value.Equals(this._language, System.StringComparison.InvariantCultureIgnoreCase)))
				{
					this.DoLogout();
				}
				this._language = value;
				return true;
			}

			return false;

		}

		/// <summary>
		/// The label is lowercased before matching, so "Descriptor" and "descriptor" behave the
		/// same; an unknown or empty label returns the empty string.
		/// </summary>
		public override string GetParameter(string label)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.GetParameter:: \"" + label + "\"");

			var result = "";
			if (string.IsNullOrEmpty(label)) return result;

			label = label.ToLower();

			// The "overwrite.<option>" parameter always lists the modes 0, 1, 2 and 3 for any
			// non-empty option.
			if (label.StartsWith("overwrite."))
			{
				// Strips the 10-character "overwrite." prefix: "overwrite.mode" gives option
				// "mode", while "overwrite." alone gives an empty option and an empty result.
				var option = label.Substring(10);
				if (string.IsNullOrEmpty(option)) return result;
				return new StringBuilder()
						   .Append("0;")
						   .Append("1;")
						   .Append("2;")
						   .Append("3").ToString();
			}

			// XML describing the setup steps: the connection step with its five parameters, then
			// the node, objectType and indexFields steps.
			if ("descriptor".Equals(label, StringComparison.InvariantCultureIgnoreCase))
			{
				result += "<descriptor>";
				result += "<step name=\"connection\">";
				result += "<parameter name=\"server\" type=\"url\"/>";
				result += "<parameter name=\"language\" type=\"language\"/>";
				result += "<parameter name=\"username\" type=\"username\"/>";
				result += "<parameter name=\"password\" type=\"password\"/>";
				result += "<parameter name=\"database\" type=\"database\"/>";
				result += "</step>";
				result += "<step name=\"node\"/>";
				result += "<step name=\"objectType\"/>";
				result += "<step name=\"indexFields\"/>";
				result += "</descriptor>";
			}

			if ("configuration".Equals(label, StringComparison.InvariantCultureIgnoreCase))
			{
				// Only the password is encrypted in the emitted configuration. The other values
				// are escaped into XML attributes.
				var encryptedPassword = Crypto.Encrypt(this._password);
				// SecurityElement.Escape replaces XML special characters, so a server value such
				// as a&b is written as a&amp;b inside the attribute.
				result += "<config target=\"DrareNo.IRISNext.dll\">";
				result += "<connection name=\"(Default)\"";
				result += " server=\"" + System.Security.SecurityElement.Escape(this._server) + "\"";
				result += " language=\"" + System.Security.SecurityElement.Escape(this._language) + "\"";
				result += " username=\"" + System.Security.SecurityElement.Escape(this._userName) + "\"";
				result += " password=\"" + encryptedPassword + "\"";
				result += " database=\"" + System.Security.SecurityElement.Escape(this._database) + "\">";
				result += "<ruleset name=\"(Default)\">";
				result += "<rule";
				// Each rule attribute is written only when it differs from its default: path when
				// a node is set, name unless it is "name" in any letter case (the same default
				// CreateObject and GetFields use when Rule.Name is empty), type and overwrite only
				// when set.
				if (!string.IsNullOrEmpty(this.Node))
				{
					result += " path=\"" + System.Security.SecurityElement.Escape(this.Node) + "\"";
				}
				if (!ObjectName.Equals("name", System.StringComparison.InvariantCultureIgnoreCase))
				{
					result += " name=\"" + System.Security.SecurityElement.Escape(this.ObjectName) + "\"";
				}
				if (!string.IsNullOrEmpty(this.ObjectType))
				{
					result += " type=\"" + System.Security.SecurityElement.Escape(this.ObjectType) + "\"";
				}
				if (!string.IsNullOrEmpty(this.Overwrite))
				{
					result += " overwrite=\"" + System.Security.SecurityElement.Escape(this.Overwrite) + "\"";
				}
				result += ">";
				result += this.WriteFields();
				result += "</rule>";
				result += "</ruleset>";
				result += "</connection>";
				result += "</config>";

			}
			return result;
		}

		/// <summary>
		/// The server URI is checked before the base validation runs; the return value of
		/// Tools.ValidateUri is not used here.
		/// </summary>
		protected sealed override bool DoValidation()
		{
			Tools.ValidateUri(this._server);

			return base.DoValidation();
		}

		/// <summary>
		/// Rejects empty credentials and an empty database before any network call, then builds the
		/// service factory. Exceptions from creating the factory become an ICException with
		/// ERROR_UNHANDLED; a null factory makes the method return false.
		/// </summary>
		protected sealed override bool DoLogin()
		{
			if (string.IsNullOrEmpty(this._userName) || string.IsNullOrEmpty(this._password))
			{
				throw new ICException(ErrorCode.LOGIN_FAILURE, "Invalid credentials");
			}

			if (string.IsNullOrEmpty(this._database))
			{
				throw new ICException(ErrorCode.ERROR_INVALID_PARAMETER, "Invalid database");
			}

			var connectionInfos = new ConnectionInformations(this._server, this._database, this._userName, this._password, null, true, this._language, false);

			try
			{
				// The factory is stored before the connection is checked. DoInitialization then
				// rejects it if it is not connected.
				_serviceFactory = APIFactory.CreateFactoryFactory(connectionInfos, false);
			}
			catch (Exception e)
			{
				throw new ICException(ErrorCode.ERROR_UNHANDLED, "Access denied", "Login failed", e);
			}

			return _serviceFactory != null;
		}

		/// <summary>
		/// Loads everything the browse methods later read from memory: the tree root code, the
		/// languages, the ACL and retention lists and the object-type cache. Any exception raised
		/// inside the try, including the ICExceptions thrown there, is wrapped as LOGIN_REJECTED,
		/// so one failed lookup fails the connection as a whole.
		/// </summary>
		protected sealed override bool DoInitialization()
		{
			if (!_serviceFactory.IsConnected)
			{ 
				throw new ICException(ErrorCode.LOGIN_REJECTED, "Invalid connection", "Not connected");
			}

			try
			{
				_documentTreeRootCode = GetService<IDCObjectService>().GetRoot();

				var databaseInfo = _serviceFactory.Session.getDatabaseInfo();

				foreach (var dbLang in databaseInfo.Languages)
				{
					// Appends without clearing, so running this twice without DoReset in between
					// would list each language twice.
					this._languages.Add(new Language(dbLang.Language, dbLang.Required));
				}

				// Access Control Lists
				{
					var searchCriteria = new MAccessControlListSearchCriteria();
					var accessControlLists = GetService<IAccessControlListService>().Search(searchCriteria);
					if (accessControlLists == null) throw new ICException(ErrorCode.ERROR_EXTERNAL, "External error", "Failed to get ACLs infos");
					foreach (var accessControlListInfo in accessControlLists)
					{
						var label = GetLabel(accessControlListInfo.Labels);

						// Stored as "<code>.<label>", where the label is the one GetLabel picks
						// for the configured language.
						this._accessControlLists.Add(accessControlListInfo.Code.Code + "." + label);
					}
				}

				// Retention Definitions
				{
					var searchCriteria = new MRetentionDefinitionSearchCriteria();
					var retentionDefinitions =
						GetService<IRetentionDefinitionService>().Search(searchCriteria);
					if (retentionDefinitions == null)
						throw new ICException(ErrorCode.ERROR_EXTERNAL, "External error",
							"Failed to get retention definitions infos");
					foreach (var retentionDefinitionInfo in retentionDefinitions)
					{
						var label = GetLabel(retentionDefinitionInfo.Labels);
						this._retentionDefinitions.Add(retentionDefinitionInfo.Code.Code + "." + label);
					}
				}

				// CacheObjectTypes adds the "" and "-1" keys with Dictionary.Add, which throws on
				// an existing key, so the dictionary must not already hold them, as is the case
				// after DoReset.
				this.CacheObjectTypes();

				return true;

			}
			catch(Exception e)
			{
				throw new ICException(ErrorCode.LOGIN_REJECTED, "Invalid connection", e);
			}
		}

		/// <summary>
		/// Fills _objectTypes for one request id. Null or "-1" loads every object type and stores
		/// two lists; ":type:&lt;code&gt;" stores the child types of that type; any other id is
		/// treated as an object code and stores the child types of that object's type. Ids starting
		/// with ":job:" or ":sib:" store nothing, so GetObjectTypes returns an empty list for them
		/// and calls this method again on every request.
		/// </summary>
		private void CacheObjectTypes(string id = null)
		{
			var rootObjects = new List<ObjectType>();
			var all = new List<ObjectType>();

			if (id == null || id == "-1")
			{
				var searchCriteria = new MDCObjectTypeSearchCriteria();
				var objectTypes = GetService<IDCObjectTypeService>().SearchInfo(searchCriteria);
				if (objectTypes == null) throw new ICException(ErrorCode.ERROR_EXTERNAL, "External error", "Failed to get object types infos");

				foreach (var objectType in objectTypes)
				{
					// Types in the Reserved state and types that can hold saved query data are
					// left out of both lists; GetRootNodes applies the same two filters, except
					// for the TR type.
					if(objectType.State.Value == "Reserved") continue;
					if (objectType.CanHaveSavedQueryData) continue;

					var type = this.InitObjectType(objectType);

					all.Add(type);

					if (objectType.IsRoot) rootObjects.Add(type);
				}

				// Key "-1" holds only the root types while key "" holds all of them, so a root
				// type appears in both lists.
				this._objectTypes.Add("-1", rootObjects);
				this._objectTypes.Add("", all);
				return;
			}

			var list = new List<ObjectType>();
			if (id.StartsWith(":job:")){}
			else if (id.StartsWith(":sib:")){}
			else if (id.StartsWith(":type:"))
			{
				// Removes the 6-character ":type:" prefix, so ":type:FOLDER" loads the type with
				// code FOLDER.
				var parentObjectType = id.Substring(6);
				var objectType = GetService<IDCObjectTypeService>().Load(new MCode(parentObjectType));
				if (objectType != null)
				{
					if (objectType.ChildObjectTypes.Count > 0)
					{
						foreach (var childObjectType in objectType.ChildObjectTypes)
						{
							var objType = GetService<IDCObjectTypeService>().Load(childObjectType);
							list.Add(this.InitObjectType(objType));
						}
					}
				}
				// An unknown type still stores an empty list, so the lookup is not repeated for
				// that id.
				this._objectTypes.Add(id, list);
			}
			else
			{
				var code = this.GetCode(id);
				// A code with no matching object stores nothing, so the lookup is repeated on the
				// next GetObjectTypes call for that id.
				if (!ObjectFound(code)) return;
				var document = GetService<IDCObjectService>().Load(code);
				var type = GetService<IDCObjectTypeService>().Load(document?.Properties.ObjectType);
				if (type != null)
				{
					if (type.ChildObjectTypes.Count > 0)
					{
						foreach (var childObjectType in type.ChildObjectTypes)
						{
							var objType = GetService<IDCObjectTypeService>().Load(childObjectType);
							list.Add(this.InitObjectType(objType));
						}
					}
				}
				this._objectTypes.Add(id, list);
			}
		}

		/// <summary>
		/// Disconnects only while the base reports a login, and then drops the factory so
		/// GetService fails until the next DoLogin. The base logout runs in every case.
		/// </summary>
		protected override void DoLogout()
		{
			if (base.IsLogged())
			{
				if (_serviceFactory != null && _serviceFactory.IsConnected)
				{
					_serviceFactory.Disconnect();
				}
				_serviceFactory = null;
			}

			base.DoLogout();
		}

		/// <summary>
		/// Replaces the caches that DoInitialization and CacheObjectTypes fill with empty ones; the
		/// per-rule batch dictionaries _batches and _sbatches are not touched here.
		/// </summary>
		protected override void DoReset()
		{
			this._languages = new List<Language>();
			this._accessControlLists = new List<string>();
			this._retentionDefinitions = new List<string>();
			this._objectTypes = new Dictionary<string, List<ObjectType>>();

			base.DoReset();
		}

		/// <summary>
		/// Looks for an object with a given description and object type, optionally under a parent,
		/// and returns its code or null. The server search is an AND of a description-equals
		/// filter, a parent filter when parentCode is set, and an object-type code filter; the
		/// results are then checked again against the description GetDescription picks, and only an
		/// exact, case-sensitive match is returned. rootVersionCode receives the object's root
		/// version when it has one, which CreateObject uses to replace the binary when overwriting.
		/// </summary>
		private MCode Find(MCode parentCode, MCode objectTypeCode, string label, out MCode rootVersionCode)
		{
			rootVersionCode = null;

			var filter = new MDCObjectSearchFilterGroup
			{
				Operator = MDCObjectSearchFilterGroup.OPERATOR_AND
			};
			filter.Filters.Add(new MDCObjectSearchFilterOnField
			{
				Field = new MCode(ReservedObjects.RESERVED_OBJECT_FIELD_DESCRIPTION.Code),
				Operator = MDCObjectSearchFilterOnField.OPERATOR_EQUALS,
				Values = new List<string> { label }
			});
			// With a null parent the search covers every parent; CreateObject passes null when a
			// root type is placed without a current node.
			if (parentCode != null)
			{
				filter.Filters.Add(new MDCObjectSearchFilterOnParent
				{
					Parent = parentCode
				});
			}
			var filter2 = new MDCObjectSearchFilterOnObjectType();
			filter2.Filters.Add(new MDCObjectSearchFilterOnField
			{
				Field = new MCode(ReservedObjects.RESERVED_OBJECTTYPE_FIELD_CODE.Code),
				Operator = MDCObjectSearchFilterOnField.OPERATOR_EQUALS,
				Values = new List<string> { objectTypeCode.Code }
			});

			filter.Filters.Add(filter2);

			var searchCriteria = new MDCObjectUnifiedSearchCriteria
			{
				ShowDefaultCriteria = true,
				PrepareDatabaseStatement = false,
				LtaObjects = "A",
				ReplacedObjects = "A",
				DeletedObjects = 0,
				FilterVersionsAndRenditions = true,
				Filter = filter
			};

			var objects = GetService<IDCObjectService>().Search(searchCriteria).Results;
			// No results gives null and leaves rootVersionCode null.
			if (objects.Count <= 0) return null;

			foreach (var document in objects)
			{
				// An object whose preferred description is empty or differs from label is skipped;
				// the first remaining one wins, so among duplicates the earlier search result is
				// returned.
				var description = GetDescription(document.Properties.Labels);
				if (string.IsNullOrEmpty(description)) continue;
				if (description != label) continue;
				if (document.RootVersion != null)
				{
						rootVersionCode = document.RootVersion.Code;
				}
				return document.Code;
			}
			return null;
		}

		/// <summary>
		/// Builds a slash path by loading the object's description and recursing to its first
		/// parent until there is none or the parent has code "-1". The tree root contributes "/"
		/// instead of its description. Traced when the root has no parent: the root gives "/", its
		/// child Docs gives "/Docs", and a grandchild X gives "/Docs/X". Any exception is logged
		/// and whatever path was built, possibly empty, is returned.
		/// </summary>
		public override string GetPath(string id)
		{
			var path = string.Empty;

			if (!this.Connect()) return path;

			try
			{
				var code = this.GetCode(id);
				var document = GetService<IDCObjectService>().Load(code);
				string label = null;
				label = GetDescription(document.Properties.Labels);
				if (code.Equals(this._documentTreeRootCode))
				{
					label = "/";
				}

				var searchCriteria = new MDCObjectUnifiedSearchCriteria
				{
					Filter = new MDCObjectSearchFilterOnChild
					{
						Child = code
					}
				};

				var parents = GetService<IDCObjectService>().SearchShortInfo(searchCriteria).Results;
				if (parents.Count > 0)
				{
					var parent = parents[0];
					if (parent.Code.Code != "-1")
					{
						path = this.GetPath(parent.Code.Code);
					}

					// The separator is added only when the parent path is not already "/", so the
					// root's children do not get a double slash.
					path = "/".Equals(path) ? path : path + "/";
				}
				path += label;
			}
			catch (Exception e)
			{
				Logger.TraceException(e);
			}
			return path;
		}

		/// <summary>
		/// Maps an object type code to an icon name through the cached type list: types whose
		/// Content is "binary" give I_document, other known types I_dossier, unknown codes an empty
		/// string, and a null or empty id gives C. GetRootNodes and GetChildNodes compare these
		/// results to decide which nodes are folders.
		/// </summary>
		public string GetIcon(string id)
		{
			if (string.IsNullOrEmpty(id)) return "C";
			var objectTypes = this.GetObjectTypes(null);
			foreach (var objectType in objectTypes)
			{
				if ((objectType.Id != null) && (objectType.Id.Equals(id)))
			    {
					return string.Equals(objectType.Content, "binary", StringComparison.InvariantCultureIgnoreCase) ? "I_document" : "I_dossier";
				}
			}
			return "";
		}

		/// <summary>
		/// Picks a label for the configured language: it keeps the last non-empty value seen but
		/// stops at the first non-empty one in _language. For FR "Dossier", EN "Folder", DE
		/// "Ordner", language EN gives Folder and language IT gives Ordner. No non-empty label
		/// gives the empty string.
		/// </summary>
		private string GetLabel(IList<MLocalizedLabel> labels)
		{
			var label = "";
			foreach (var labelInfo in labels)
			{
				if (!string.IsNullOrEmpty(labelInfo.Value))
				{
					label = labelInfo.Value;
					if (labelInfo.Language == this._language)
					{
						break;
					}
				}
			}
			return label;
		}

		/// <summary>
		/// Same choice as GetLabel, applied to localized descriptions; Find, GetPath and the node
		/// builders use it for object names.
		/// </summary>
		private string GetDescription(IList<MLocalizedDescription> descriptions)
		{
			var description = "";
			foreach (var descriptionInfo in descriptions)
			{
				if (!string.IsNullOrEmpty(descriptionInfo.Value))
				{
					description = descriptionInfo.Value;
					if (descriptionInfo.Language == this._language)
					{
						break;
					}
				}
			}
			return description;
		}

		/// <summary>
		/// Counts the objects with this code on the server, so callers can return empty results for
		/// an unknown code instead of loading it.
		/// </summary>
		private bool ObjectFound(MCode id)
		{
			var searchCriteria = new MDCObjectUnifiedSearchCriteria
			{
				Id = id
			};
			var objectService = GetService<IDCObjectService>();
			return objectService != null && objectService.SearchId(searchCriteria).Size > 0;
		}

		/// <summary>
		/// Same existence check for object types, used by GetIndexFields before loading a type.
		/// </summary>
		private bool ObjectTypeFound(MCode id)
		{
			var searchCriteria = new MDCObjectTypeSearchCriteria
			{
				Id = id
			};

			var objectTypeService = GetService<IDCObjectTypeService>();
			return objectTypeService?.SearchCode(searchCriteria).Count > 0;
		}

		/// <summary>
		/// Same existence check for authority lists, used by GetList before loading a list.
		/// </summary>
		private bool AuthorityListFound(MCode id)
		{
			var searchCriteria = new MAuthorityListSearchCriteria
			{
				Id = id
			};

			var authorityListService = GetService<IAuthorityListService>();
			return authorityListService?.Search(searchCriteria).Count > 0;
		}

		/// <summary>
		/// Stores one file as a new last child. The id is resolved first as a slash path below the
		/// tree root, then as a raw object code, and an empty id means the tree root itself. Every
		/// database language gets the same label, the given name, and the file becomes the root
		/// version. Returns true once Create returns; service exceptions are not caught here.
		/// </summary>
		public override bool Upload(string id, string name, string type, string path)
		{
			this.Config.Debug("IRISNext.Wrapper.Upload:: \"" + id + "\" \"" + name + "\" \"" + type + "\" \"" + path + "\"");

			if (!this.Connect()) return false;

			var parentCode = GetCodeFromPath(this._documentTreeRootCode, id);
			if (parentCode == null) parentCode = id.Length > 0 ? new MCode(id) : this._documentTreeRootCode;
			var createData = new MDCObjectCreateData();
			var position = new MDCObjectPosition
			{
				Reference = parentCode,
				Position = MDCObjectPosition.POSITION_LAST_CHILD_OF
			};
			createData.Properties = new MDCObjectBaseProperties();
			foreach (var lang in this._languages)
			{
				var labelName = name;
				var label = new MLocalizedDescription
				{
					Language = lang.Code,
					Value = labelName
				};
				createData.Properties.Labels.Add(label);
			}

			createData.Properties.ObjectType = new MCode(type);
			createData.Position = position;

			createData.BinaryContent = new MDCObjectVersionCreateData
			{
				Data = BuildBinaryContent(path, Path.GetFileName(path)),
				VersionType = MDCObjectVersionData.VERSIONTYPE_ROOT,
				GenerateBarcode = false
			};

			var service = GetService<IDCObjectService>();
			service.Create(createData);

			return true;
		}

		/// <summary>
		/// Resolves id the same way as Upload, so a path that matches no object is tried as an
		/// object code before deleting.
		/// </summary>
		public override bool Delete(string id)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.Delete:: \"" + id + "\"");

			if (!this.Connect()) return false;
			var objectCode = this.GetCodeFromPath(this._documentTreeRootCode, id);
			if(objectCode == null) objectCode = id.Length > 0 ? new MCode(id) : this._documentTreeRootCode;

			var service = GetService<IDCObjectService>();
			service.Delete(objectCode);
			return true;
		}

		/// <summary>
		/// Returns a single Node for an id, or an empty Node when not connected or nothing loads.
		/// The id "-1" is loaded directly and gets the icon for a null id; other ids resolve as
		/// path, code or tree root like Upload. The parent is the first result of a search for
		/// objects having this one as a child; with no such parent the node is marked as root.
		/// </summary>
		public override Node GetNode(string id)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.GetNode:: \"" + id + "\"");

			if (!this.Connect()) return new Node();

			if (id == "-1")
			{
				var retainedDocuments = GetService<IDCObjectService>().Load(new MCode("-1"));
				if (retainedDocuments == null) return new Node();
				var documentNode = new Node
				{
					Id = "-1",
					Type = retainedDocuments.Properties.ObjectType.Code,
					Icon = this.GetIcon(null),
					Name = this.GetDescription(retainedDocuments.Properties.Labels)
				};
				return documentNode;
			}


			var code = this.GetCodeFromPath(this._documentTreeRootCode, id);
			if (code == null) code = id.Length > 0 ? new MCode(id) : this._documentTreeRootCode;
			var document = GetService<IDCObjectService>().Load(code);
			if (document == null) return new Node();
			var parents = GetService<IDCObjectService>().SearchShortInfo(new MDCObjectUnifiedSearchCriteria { Filter = new MDCObjectSearchFilterOnChild { Child = code } }).Results;

			// The browse dialog walks up from the node to the root, and lets it be chosen.
			var node = new Node
			{
				Id = document.Code.Code,
				Type = document.Properties.ObjectType.Code,
				Icon = this.GetIcon(document.Properties.ObjectType.Code),
				Name = this.GetDescription(document.Properties.Labels),
				ParentId = parents.Count > 0 ? parents[0].Code.Code : null,
				IsRoot = parents.Count == 0,
				Selectable = true
			};

			return node;
		}

		/// <summary>
		/// Dispatches on the id: the ":sibs" and ":jobs" prefixes list active import jobs of each
		/// kind, an empty id or "-1" lists the top level, and anything else is taken as an object
		/// code whose children are listed.
		/// </summary>
		public override List<Node> GetNodes(string id)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.GetNodes:: \"" + id + "\"");

			var nodes = new List<Node>();
			if (!this.Connect()) return nodes;

			if (id.StartsWith(":sibs"))
			{
				return this.GetStandardImportBatches();
			}

			if (id.StartsWith(":jobs"))
			{
				return this.GetImportJobs();
			}

			if (string.IsNullOrEmpty(id) || id == "-1")
			{
				return this.GetRootNodes();
			}

			return this.GetChildNodes(id);
		}

		/// <summary>
		/// Lists every job whose data source type is STD and whose state is not inactive; the job
		/// code becomes the node id and the type is ":job".
		/// </summary>
		private List<Node> GetImportJobs()
		{
			var nodes = new List<Node>();
            var searchCriteria = new MImportJobSearchCriteria();
			var importJobs = GetService<IImportService>().SearchJobs(searchCriteria);
			foreach (var importJob in importJobs)
			{
				if (importJob.Details.ImportDataSource.Type == "STD" && importJob.State.Value != ImportFSM.STATE_INACTIVE)
				{
					var node = new Node { Id = importJob.Code.Code, Type = ":job", Icon = "job", Name = this.GetLabel(importJob.Labels) };
					nodes.Add(node);
				}
			}
			return nodes;
		}

		/// <summary>
		/// Same as GetImportJobs but keeps jobs whose data source type is SIB, typed ":sib".
		/// </summary>
		private List<Node> GetStandardImportBatches()
		{
			var nodes = new List<Node>();
            var searchCriteria = new MImportJobSearchCriteria();
			var importJobs = GetService<IImportService>().SearchJobs(searchCriteria);
			foreach (var importJob in importJobs)
			{
				if (importJob.Details.ImportDataSource.Type == "SIB" && importJob.State.Value != ImportFSM.STATE_INACTIVE)
				{
					var node = new Node { Id = importJob.Code.Code, Type = ":sib", Icon = "sib", Name = this.GetLabel(importJob.Labels) };
					nodes.Add(node);
				}
			}
			return nodes;
		}

		/// <summary>
		/// Builds the top level from the root object types. The TR type gives one selectable Folder
		/// node for the document tree root; every other usable root type gives one node per
		/// existing object of that type, found with an object-type filter. A node is selectable and
		/// typed Folder only when GetIcon returns I_dossier for its type; otherwise Type is the
		/// type code. A failed search for one type is logged and the other types still produce
		/// nodes.
		/// </summary>
		private List<Node> GetRootNodes()
		{
			var nodes = new List<Node>();
			var searchCriteria = new MDCObjectTypeSearchCriteria
			{
				IsRoot = true
			};

			var rootObjectTypes = GetService<IDCObjectTypeService>().SearchInfo(searchCriteria);
			foreach (var objectType in rootObjectTypes)
			{
				// Reserved types are skipped except TR, which is kept because the switch below
				// turns it into the tree root entry.
				if (objectType.State.Value == "Reserved"
				    && objectType.Code.Code != "TR")
					continue;
				if (objectType.CanHaveSavedQueryData)
					continue;

				var objectTypeCode = objectType.Code;
				MDCObjectSearchFilterGroup filter;
				MDCObjectSearchFilterOnObjectType filter2;
				switch (objectTypeCode.Code)
				{
					case "TR":
						nodes.Add(new Node { Id = this._documentTreeRootCode.Code, Type = "Folder", Icon = this.GetIcon(""), Name = this.GetLabel(objectType.Labels), Path = this.GetPath(this._documentTreeRootCode.Code), Selectable = true });
						break;
					default:
						{
							filter = new MDCObjectSearchFilterGroup
							{
								Operator = MDCObjectSearchFilterGroup.OPERATOR_AND
							};
							filter2 = new MDCObjectSearchFilterOnObjectType();
							filter2.Filters.Add(new MDCObjectSearchFilterOnField
							{
								Field = new MCode(ReservedObjects.RESERVED_OBJECTTYPE_FIELD_CODE.Code),
								Operator = MDCObjectSearchFilterOnField.OPERATOR_EQUALS,
								Values = new List<string> { objectTypeCode.Code }
							});

							filter.Filters.Add(filter2);

							try
							{
								var searchCriteria2 = new MDCObjectUnifiedSearchCriteria
								{
									ShowDefaultCriteria = true,
									PrepareDatabaseStatement = false,
									LtaObjects = "A",
									ReplacedObjects = "A",
									DeletedObjects = 0,
									FilterVersionsAndRenditions = true,
									Filter = filter
								};

								var documents = GetService<IDCObjectService>().SearchShortInfo(searchCriteria2).Results;
								foreach (var document in documents)
								{
									// GetPath runs for each object, so every node costs one extra
									// search per ancestor level.
									nodes.Add(new Node
									{
										Id = document.Code.Code,
										Icon = this.GetIcon(document.Properties.ObjectType.Code),
										Selectable = this.GetIcon(document.Properties.ObjectType.Code) == "I_dossier",
										Name = this.GetDescription(document.Properties.Labels),
										Type =
											this.GetIcon(document.Properties.ObjectType.Code) == "I_dossier"
												? "Folder"
												: document.Properties.ObjectType.Code,
										Path = this.GetPath(document.Code.Code)
									});
								}
							}
							catch (Exception e)
							{
								Logger.TraceException(e);
							}
						}
						break;
				}
			}
			return nodes;
		}

		/// <summary>
		/// Lists the direct children of an object. Nothing is returned when the code is unknown or
		/// its type allows no child types. Children are sorted the way SavedQueryTools sets up for
		/// the parent's type, and each child becomes a selectable Folder when its own type has
		/// child types.
		/// </summary>
		private List<Node> GetChildNodes(string id)
		{
			var nodes = new List<Node>();
			var code = new MCode(id);
			if (!ObjectFound(code)) return nodes;

			var doc = GetService<IDCObjectService>().Load(code);
			var type = GetService<IDCObjectTypeService>().Load(doc.Properties.ObjectType);
			if (type.ChildObjectTypes.Count <= 0) return nodes;

			var criteria = new MDCObjectUnifiedSearchCriteria();
			var group = new MDCObjectSearchFilterGroup();
			group.Filters.Add(new MDCObjectSearchFilterOnParent() {Parent = code});
			group.Filters.Add(new MDCObjectSearchFilterOnObjectType());
			group.Operator = 1;
			criteria.Filter = group;
			SavedQueryTools.InitializeSorting(criteria, type);

			var children = GetService<IDCObjectService>().SearchShortInfo(criteria).Results;
			foreach (var child in children)
			{
				var node = new Node
				{
					Id = child.Code.Code,
					Type = child.Properties.ObjectType.Code,
					Icon = this.GetIcon(child.Properties.ObjectType.Code),
					Name = this.GetDescription(child.Properties.Labels),
					Path = this.GetPath(child.Code.Code)
				};

				// CodeContaining can also match longer codes, as DOC matches DOC2, so the loop
				// below keeps only the exact code before reading its child types.
				var types = GetService<IDCObjectTypeService>().SearchInfo(new MDCObjectTypeSearchCriteria() {CodeContaining = child.Properties.ObjectType.Code});
				foreach (var objectType in types)
				{
					if (objectType.Code.Code.Equals(child.Properties.ObjectType.Code))
					{
						// The first exact match decides; a type without child types leaves the
						// node with its type code and not selectable.
						if (objectType.ChildObjectTypes.Count <= 0) break;
						node.Type = "Folder";
						node.Selectable = true;
						break;
					}
				}
				nodes.Add(node);
			}
			return nodes;
		}

		/// <summary>
		/// Serves type lists from _objectTypes. A null or empty id returns the all-types list built
		/// in DoInitialization; other ids are cached on first request by CacheObjectTypes, and ids
		/// it does not store give a fresh empty list.
		/// </summary>
		public override List<ObjectType> GetObjectTypes(string id)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.GetObjectTypes:: \"" + id + "\"");

			if (!this.Connect()) return new List<ObjectType>();

			if (String.IsNullOrEmpty(id))
			{
				// The "" entry exists only after DoInitialization; the cached list itself is
				// returned, not a copy, so callers share it.
				return this._objectTypes[""];
			}

			if (!this._objectTypes.ContainsKey(id))
			{
				this.CacheObjectTypes(id);
			}

			return !this._objectTypes.ContainsKey(id) ? new List<ObjectType>() : this._objectTypes[id];
		}

		/// <summary>
		/// Copies a server type into the generic ObjectType. Content is "binary" only when version
		/// options exist and allow internal storage, which GetIcon reads to tell documents from
		/// folders; CanChangeAcl needs AclEditMode "M" and a non-root type.
		/// </summary>
		private ObjectType InitObjectType(MDCObjectTypeInfo typeInfo)
		{
			var hasVersions = typeInfo.VersionOptions != null && typeInfo.VersionOptions.AllowsInternalStorage;

			var type = new ObjectType
			{
				Id = typeInfo.Code.Code,
				Name = this.GetLabel(typeInfo.Labels),
				Icon = typeInfo.Icon,
				Model = typeInfo.IndexModel != null ? typeInfo.IndexModel.Code : "",
				Content = hasVersions ? "binary" : "",
				IsRoot = typeInfo.IsRoot,
				CanChangeAcl = ("M".Equals(typeInfo.AclEditMode)
				           && !typeInfo.IsRoot),
				CanChangeRtd = typeInfo.IsRetentionChosen
			};

			return type;
		}

		/// <summary>
		/// Uses the ObjectType currently selected on the base wrapper.
		/// </summary>
		public override List<IndexField> GetIndexFields()
		{
			return this.GetIndexFields(this.ObjectType);
		}

		/// <summary>
		/// Describes the fields a rule may fill for a type id. Empty and ":job:" ids give no
		/// fields, and ":sib:" collects the fields of each type GetObjectTypes reports for that id.
		/// Other ids not starting with SIB_ get one "#label.&lt;language&gt;" field per database
		/// language followed by the fields of the type's index model; SIB_BATCH, SIB_UNIT,
		/// SIB_DOCUMENT and SIB_PAGE get fixed field sets. Exceptions are logged and the fields
		/// gathered so far are returned.
		/// </summary>
		public override List<IndexField> GetIndexFields(string id)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.GetIndexFields:: \"" + id + "\"");

			var fields = new List<IndexField>();
			if (!this.Connect()) return fields;

			if(string.IsNullOrEmpty(id)) return fields;
			if (id.StartsWith(":job:")) return fields;
			if (id.StartsWith(":sib:"))
			{
				var batches = this.GetObjectTypes(":sib:");
				foreach (var batch in batches)
				{
					fields.AddRange(this.GetIndexFields(batch.Id));
				}
				return fields;
			}

			try
			{
				if (!id.StartsWith("SIB_"))
			    {
					// These pseudo fields carry per-language labels: GetFields turns "#label.EN"
					// into the key "_label_EN", and CreateObject reads a rule field labelled
					// "#Label.EN", in any case, as the label for language EN.
					foreach (var language in this._languages)
					{
						var field = new IndexField
						{
							Id = "#label." + language.Code,
							Name = "Label (" + language.Code + ")",
							Type = "VCHAR",
							Language = language.Code,
							Required = false
						};
						fields.Add(field);
					}

					var code = new MCode(id);
					// An unknown type returns only the label fields.
					if (!ObjectTypeFound(code)) return fields;

					var objectType = GetService<IDCObjectTypeService>().Load(code);
					if (objectType?.IndexModel != null)
					{
						var indexModel = GetService<IIndexModelService>().Load(objectType.IndexModel);
						// Index model fields are offered only when the model is active or
						// reserved; CreateIndexCard applies the same state test.
						if (indexModel.State.Value == IndexModelFSM.STATE_ACTIVE || indexModel.State.Value == IndexModelFSM.STATE_RESERVED)
						{
							foreach (var group in indexModel.Groups)
							{
								foreach (var fieldInfo in group.Fields)
								{
									var field = new IndexField
									{
										Id = fieldInfo.Code.Code,
										Name = this.GetLabel(fieldInfo.Labels),
										Type = fieldInfo.Type,
										Required = fieldInfo.GetRequired()
									};
									// Authority-list fields are exposed as List fields carrying
									// the list code, which GetList resolves to sorted entry
									// descriptions.
									if ("AUTH".Equals(fieldInfo.Type))
									{
										field.Type = "List";
										field.List = fieldInfo.AuthorityList.Code;
									}
									// A maximum cardinality above 1 marks the field multi-valued;
									// CreateIndexCard then splits its value on the separator
									// option.
									field.Multiple = fieldInfo.MaximumCardinality > 1;
									fields.Add(field);
								}
							}
						}
					}
				}
				// The switch also runs for ordinary type ids, but only the four SIB_ ids match a
				// case.
				switch (id)
				{
					case "SIB_BATCH":
						fields.Add(new IndexField { Id = "IM_SIB_BATCH_F_EXTERNAL_ID", Name = "External Id", Type = "String" });
						fields.Add(new IndexField { Id = "IM_SIB_BATCH_F_VARIABLES", Name = "Variables", Type = "String" });
						break;
					case "SIB_UNIT":
						fields.Add(new IndexField { Id = "IM_SIB_UNIT_F_EXTERNAL_ID", Name = "External Id", Type = "String" });
						fields.Add(new IndexField { Id = "IM_SIB_UNIT_F_VARIABLES", Name = "Variables", Type = "String" });
						break;
					case "SIB_DOCUMENT":
						fields.Add(new IndexField { Id = "IM_SIB_DOCUMENT_F_EXTERNAL_ID", Name = "External Id", Type = "String" });
						fields.Add(new IndexField { Id = "IM_SIB_DOCUMENT_F_FILENAME", Name = "Original filename", Type = "String" });
						fields.Add(new IndexField { Id = "IM_SIB_DOCUMENT_F_VARIABLES", Name = "Variables", Type = "String" });
						break;
					case "SIB_PAGE":
						fields.Add(new IndexField { Id = "IM_SIB_PAGE_F_EXTERNAL_ID", Name = "External Id", Type = "String" });
						fields.Add(new IndexField { Id = "IM_SIB_PAGE_F_FILENAME", Name = "Original filename", Type = "String" });
						fields.Add(new IndexField { Id = "IM_SIB_PAGE_F_VARIABLES", Name = "Variables", Type = "String" });
						break;
				}
			}
			catch (global::IRISNext.LowLevel.SystemException e)
			{
				Logger.TraceException(e);
			}
			catch (Exception e)
			{
				Logger.TraceException(e);
			}

			return fields;
		}

		/// <summary>
		/// Returns choice values for a list id. ":acls" and ":rtds" return the cached lists
		/// themselves, not copies. Any other id is treated as an authority list code: an unknown
		/// list or one without entries gives an empty list, otherwise the preferred description of
		/// each entry, sorted with the default string comparison.
		/// </summary>
		public override List<string> GetList(string id)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.GetList:: \"" + id + "\"");

			var entries = new List<string>();
			if (!this.Connect()) return entries;

			if (String.IsNullOrEmpty(id)) return entries;

			if (id.Equals(":acls")) return this._accessControlLists;

			if (id.Equals(":rtds")) return this._retentionDefinitions;

			var authorityListCode = new MCode(id);
			if (!this.AuthorityListFound(authorityListCode)) return entries;
			var authorityListInfo = GetService<IAuthorityListService>().Load(authorityListCode);
			if (authorityListInfo?.Entries == null) return entries;

			foreach (var authorityListEntry in authorityListInfo.Entries)
			{
				entries.Add( GetDescription(authorityListEntry.Labels));
			}
			entries.Sort();

			return entries;
		}

		/// <summary>
		/// ":job:" batch state per rule; CreateSignal and RollbackJob read and update it through
		/// GetImportBatch.
		/// </summary>
		private readonly Dictionary<Config.Rule, ImportBatch> _batches = new Dictionary<Config.Rule, ImportBatch>();

		/// <summary>
		/// Forwards a batch signal, read from evaluator.Variables["signal"], to every rule of the
		/// set. ":job:" rules go to CreateSignal and any false result throws; ":sib:" rules go to
		/// HandleSignal; other rules ignore signals. Returns true when every rule handled the
		/// signal.
		/// </summary>
		public override bool AddSignal<T>(T ruleSetBase, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.AddSignal::");

			var ruleSet = ruleSetBase as Config.RuleSet;
			if (ruleSet == null)
			{
				throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Provided ruleset is incompatible");
			}

			foreach (var ruleBase in ruleSet.Rules)
			{
				var rule = (Config.Rule) ruleBase;
				if (rule.ObjectType.StartsWith(":job:"))
				{
					if (!this.CreateSignal(rule, evaluator, fields))
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to create signal");
					continue;
				}
				if (!rule.ObjectType.StartsWith(":sib:")) continue;
				// A StartBatch that fails inside HandleSignal throws directly, so the rollback
				// below is reached only on a false result, such as a failed unit creation or
				// commit.
				if (this.HandleSignal(rule, evaluator, fields)) continue;
				// HandleSignal failed: the batch is rolled back. On EndBatch the rule's SIB batch
				// entry is also dropped, so a later StartBatch begins fresh.
				var signal = (string)evaluator.Variables["signal"];
				if (!this.RollbackBatch(rule))
				{
					if (signal.Equals("EndBatch", StringComparison.InvariantCultureIgnoreCase)) this._sbatches.Remove(rule);
					throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to rollback batch");
				}
				if (signal.Equals("EndBatch", StringComparison.InvariantCultureIgnoreCase)) this._sbatches.Remove(rule);
				throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to handle signal");
			}
			return true;
		}

		/// <summary>
		/// Writes one object with its files through each rule of the set and returns true when at
		/// least one rule produced something. ":job:" rules emit AddObject and AddFile signals into
		/// the current import batch, ":sib:" rules add a document or pages to the current batch of
		/// that kind, and other rules create or update repository objects with CreateObject, each
		/// nested under the previous one.
		/// </summary>
		public override bool AddObject<T>(T ruleSetBase, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields, IEnumerable<string> files)
		{
			Logger.TraceVerbose("IRISNext.Wrapper.AddObject::");

			var result = false;
			// The file sequence is materialized once because several rules enumerate it.
			var localFiles = files as IList<string> ?? files.ToList();

			var ruleSet = ruleSetBase as Config.RuleSet;
			if (ruleSet == null)
			{
				throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Provided ruleset is incompatible");
			}

			// Each object starts without an anchor, so the first rule places its object at the top
			// level or under its rule path, and each later rule nests under what the previous rule
			// created or found.
			ruleSet.Context.CurrentNode = null;
			foreach (var ruleBase in ruleSet.Rules)
			{
				var rule = (Config.Rule)ruleBase;

				if (rule.ObjectType.StartsWith(":job:"))
				{
					var oldVariables = evaluator.Variables;
					// The signal values are written into the same dictionary that CreateSignal
					// reads from.
					evaluator.Variables["signal"] = "AddObject";

					if (!this.CreateSignal(rule, evaluator, fields))
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to add object");
				
					foreach (var file in localFiles)
					{
						evaluator.Variables["signal"] = "AddFile";
						evaluator.Variables["filename"] = Path.GetFileName(file);
						evaluator.Variables["filepath"] = Path.GetFullPath(file);
						evaluator.Variables["extension"] = this.GetFileExtension(file);
						var filenameExtension = System.IO.Path.GetExtension(file).ToLower();
						var mimeType = GetMimeTypeFromFileExtension(filenameExtension);
						evaluator.Variables["mimetype"] = mimeType;

						if (!this.CreateSignal(rule, evaluator, fields))
						{
							throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to add file");
						}

						// The loop stops after the first file, so a ":job:" document receives at
						// most one file, in line with the single AddFile that CreateSignal accepts
						// per document.
						break;
					}

					evaluator.Variables = oldVariables;

					result = true;
					continue;
				}

				if (rule.ObjectType.StartsWith(":sib:"))
				{
					StandardImportBatch batch;
					try{
						// A rolled-back batch makes GetStandardImportBatch throw; returning true
						// here ends AddObject at once, so the remaining rules of the set are
						// skipped as well.
						batch = this.GetStandardImportBatch(rule);
					}
					catch(ICException){ return true; }

					string formatId;
					// The formatId option decides how files map to documents and pages and must be
					// set for ":sib:" rules.
					if (!this.Config.Options.TryGetValue("formatId", out formatId) || string.IsNullOrEmpty(formatId))
					{
						throw new ICException(ErrorCode.ERROR_INVALID_CONFIG, "Missing configuration", "Missing option: \"formatId\"");
					}

					switch (formatId)
					{
						case "pdf":
						case "pdf-ihqc":
						case "pdf-archive":
						case "tif-multipage":
							// These formats send one document per object built from the first
							// file; with no files, First throws InvalidOperationException.
							result = this.CreateDocument(rule, evaluator, fields, localFiles.First());
							if (!result)
							{
								if(!this.RollbackBatch(rule))
								{
									throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to rollback batch");
								}
								throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to create document");
							}
							break;
						case "tif":
							// For tif, a new document is opened only when StartDocument has
							// cleared CurrentDocument, so later objects of the same document only
							// add pages. Each file then becomes one page, and the first failing
							// page rolls the batch back.
							if (batch.CurrentDocument == null)
							{
								result = this.CreateDocument(rule, evaluator, fields, null);
								if (!result)
								{
									if(!this.RollbackBatch(rule))
									{
										throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to rollback batch");
									}
									throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to create document");
								}
							}
							{
								foreach (var file in localFiles)
								{
									result = this.CreatePage(rule, evaluator, fields, file);
									if (result) continue;
									if (!this.RollbackBatch(rule))
									{
										throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to rollback batch");
									}
									throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to create page");
								}
							}
							break;
						default:
							// An unsupported format rolls the batch back before throwing
							// ERROR_INVALID_FORMAT.
							if (!this.RollbackBatch(rule))
							{
								throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to rollback batch");
							}
							throw new ICException(ErrorCode.ERROR_INVALID_FORMAT, "Invalid format", formatId + " is not supported");
					}

					continue;
				}
				{
					var code = new MCode(rule.ObjectType);
					var type = GetService<IDCObjectTypeService>().Load(code);
					// A non-root type needs a parent; with no anchor from earlier rules it goes
					// under the document tree root.
					if (ruleSet.Context.CurrentNode == null && !type.IsRoot) ruleSet.Context.CurrentNode = this._documentTreeRootCode;
					// Types without version options take no binary, so the files are ignored for
					// them.
					if (type.VersionOptions == null)
					{
						if (this.CreateObject(ruleSet, rule, evaluator, fields, type, null))
							result = true;
					}
					else
					{
						// Only the first file is used; the loop breaks after it whether or not the
						// creation succeeded. An empty file list creates the object without binary
						// content.
						var any = false;
						foreach (var file in localFiles)
						{
							any = true;
							if (!this.CreateObject(ruleSet, rule, evaluator, fields, type, file)) break;
							result = true;
							break;
						}
						if (!any)
						{
							// object without attached binary data
							result = this.CreateObject(ruleSet, rule, evaluator, fields, type, null);
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Job batches are keyed by rule and created on first use. They are never removed; the
		/// next StartBatch sets a new batch code.
		/// </summary>
		private ImportBatch GetImportBatch(Config.Rule rule)
		{
			if (this._batches.ContainsKey(rule))
			{
				return this._batches[rule];
			}
			var batch = new ImportBatch();
			this._batches.Add(rule, batch);
			return batch;
		}

		/// <summary>
		/// Returns the rule's batch, creating an empty one on first use. A null entry is the marker
		/// RollbackBatch leaves; it makes this throw ERROR_CONFLICT, which every caller catches and
		/// treats as a quiet skip until CreateBatch removes the marker at the next StartBatch.
		/// </summary>
		private StandardImportBatch GetStandardImportBatch(Config.Rule rule)
		{
			if (this._sbatches.ContainsKey(rule))
			{
				var val = this._sbatches[rule];
				if (val != null)
				{
					return val;
				}
				throw new ICException(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Batch has been rolled back");
			}
			var batch = new StandardImportBatch();
			this._sbatches.Add(rule, batch);
			return batch;
		}

		/// <summary>
		/// Drives the ":job:" import batch for one rule and signal. StartBatch creates the remote
		/// batch, StartDocument opens a document, AddObject and AddFile may each occur once per
		/// document, EndDocument sends the document and EndBatch commits. A missing StartBatch
		/// throws; other order errors log, roll the remote batch back through RollbackJob and
		/// return false. Unknown signals and non-job rules return true.
		/// </summary>
		private bool CreateSignal(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			if (!rule.ObjectType.StartsWith(":job:")) return true;

			var signal = (string)evaluator.Variables["signal"];

			if (signal.Equals("StartBatch", StringComparison.InvariantCultureIgnoreCase))
			{
				// The batch path is Rule.Guid evaluated with the fields, or the "name" expression
				// when Guid is empty; "counter" is set to the rule's counter first so the
				// expression can use it.
				var path = rule.Guid.Length > 0 ? rule.Guid : "name";
				evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
				path = evaluator.Evaluate(path, fields);
				var searchCriteria = new MImportBatchSearchCriteria();
				var batches = GetService<IImportBatchService>().Search(searchCriteria);
				if (batches == null)
				{
					throw new ICException(ErrorCode.ERROR_EXTERNAL, "External error", "Failed to get import batch service");
				}
				// The path must differ from every existing batch path, compared ordinally
				// including case; a duplicate throws ERROR_ALREADY_EXISTS before anything is
				// created.
				if (batches.Any(batchInfo => batchInfo.Path.Equals(path, StringComparison.InvariantCulture)))
				{
					throw new ICException(ErrorCode.ERROR_ALREADY_EXISTS, "Batch already exists", "Batch " + path + " already exists");
				}
				var batch = this.GetImportBatch(rule);
				// The job code is the object type without its 5-character ":job:" prefix, so
				// ":job:IMP1" gives IMP1; the batch variables are the JSON object
				// GetStringVariables builds.
				batch.CreateData = new MImportBatchCreateData
				{
					Job = new MCode(rule.ObjectType.Substring(5)),
					Path = path,
					Variables = GetStringVariables(rule, evaluator, fields)
				};

				batch.Code = GetService<IImportBatchService>().StartCreate(batch.CreateData);
				// The counter advances on every StartBatch that reaches the service, even when the
				// returned code is null.
				rule.Counter++;
				return batch.Code != null;
			}

			if (signal.Equals("StartDocument", StringComparison.InvariantCultureIgnoreCase))
			{
				var batch = this.GetImportBatch(rule);
				if (batch.Code == null)
				{
					throw new ICException(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start batch first");
				}
				// A fresh document with cleared flags; EndDocument does not clear them, so an
				// extra AddObject or AddFile after one was accepted is rejected until the next
				// StartDocument.
				batch.DocumentCreateData = new MImportBatchDocumentCreateData();
				batch.HasObject = false;
				batch.HasFile = false;
				return true;
			}

			if (signal.Equals("AddObject", StringComparison.InvariantCultureIgnoreCase))
			{
				var batch = this.GetImportBatch(rule);
				if (batch.Code == null)
				{
					throw new ICException(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start batch first");
				}
				if (batch.DocumentCreateData == null)
				{
					this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start document first");
					if(!this.RollbackJob(rule))
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
					}
					return false;
				}
				if (batch.HasObject)
				{
					this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Object already added");
					if(!this.RollbackJob(rule))
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
					}
					return false;
				}
				// Marks the document as having its object and returns true in one step.
				return batch.HasObject = true;
			}

			if (signal.Equals("AddFile", StringComparison.InvariantCultureIgnoreCase))
			{
				var batch = this.GetImportBatch(rule);
				if (batch.Code == null)
				{
					throw new ICException(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start batch first");
				}
				if (batch.DocumentCreateData == null)
				{
					this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start document first");
					if(!this.RollbackJob(rule))
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
					}
					return false;
				}
				if (batch.HasFile)
				{
					this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Binary data has already been set");
					if(!this.RollbackJob(rule))
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
					}
					return false;
				}

				// An empty filepath skips the binary but still sets the variables and HasFile, so
				// the document is sent without content.
				var path = evaluator.Variables["filepath"].ToString();
				if (!string.IsNullOrEmpty(path))
				{
					try
					{
						batch.DocumentCreateData.Binary.SetFromFile(path, false);
						if (!batch.HasFile)
						{
							// The stored filename is the evaluated rule name, or the "name"
							// expression, plus the extension variable, not the source file's own
							// name.
							var filename = evaluator.Evaluate(rule.Name.Length > 0 ? rule.Name : "name", fields);
							var filenameExtension = evaluator.Variables["extension"].ToString();
							batch.DocumentCreateData.Filename = filename + filenameExtension;
						}
					}
					catch (Exception e)
					{
						this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Failed to set binary data", e);
						if(!this.RollbackJob(rule))
						{
							throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
						}
						return false;
					}
				}

				batch.DocumentCreateData.Variables = GetStringVariables(rule, evaluator, fields);
				return batch.HasFile = true;
			}

			if (signal.Equals("EndDocument", StringComparison.InvariantCultureIgnoreCase))
			{
				var batch = this.GetImportBatch(rule);
				if (batch.DocumentCreateData == null)
				{
					this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Document not started");
					if(!this.RollbackJob(rule))
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
					}
					return false;
				}
				try
				{
					// The document reaches the server only here; until EndDocument it exists only
					// in DocumentCreateData.
					GetService<IImportBatchService>().AddDocument(batch.Code, batch.DocumentCreateData);
				}
				catch (Exception e)
				{
					this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Failed to add document", e);
					if(!this.RollbackJob(rule))
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
					}
					return false;
				}
				return true;
			}

			if (signal.Equals("EndBatch", StringComparison.InvariantCultureIgnoreCase))
			{
				var batch = this.GetImportBatch(rule);
				if (batch.Code == null)
				{
					throw new ICException(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Batch not started");
				}
				try
				{
					// CommitCreate finishes the batch that StartCreate opened at StartBatch,
					// including every document sent at EndDocument.
					GetService<IImportBatchService>().CommitCreate(batch.Code);
				}
				catch (Exception e)
				{
					this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Failed to commit batch", e);
					if(!this.RollbackJob(rule))
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to roll batch back");
					}
					return false;
				}
				return true;
			}

			return true;
		}

		/// <summary>
		/// Makes a label usable as a JSON key by replacing '.', '#' and ' ' with '_': "#label.EN"
		/// becomes "_label_EN" and "Due date" becomes "Due_date".
		/// </summary>
		private static string NormalizeLabel(string label)
		{
			var result = label.Replace('.', '_');
			result = result.Replace('#', '_');
			result = result.Replace(' ', '_');
			return result;
		}

		/// <summary>
		/// Escapes backslashes before quotes so the value fits inside a JSON string: a\b"c becomes
		/// a\\b\"c. Escaping quotes first would double the backslashes they add.
		/// </summary>
		private static string EscapeValue(string value)
		{
			var result = value.Replace("\\", "\\\\");
			result = result.Replace("\"", "\\\"");
			return result;
		}

		/// <summary>
		/// Passes the member list from GetFields as raw JSON for the SIB create data; JRaw writes
		/// the text as it is, without parsing it.
		/// </summary>
		private JRaw GetJRawVariables(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			return new JRaw(GetFields(rule, evaluator, fields));
		}

		/// <summary>
		/// Wraps the member list in braces to form a JSON object string, such as
		/// {"name":"Invoice"}, for the ":job:" batch and document variables.
		/// </summary>
		private string GetStringVariables(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			return "{" + GetFields(rule, evaluator, fields) + "}";
		}

		/// <summary>
		/// Builds a comma-separated list of JSON members from three sources in order: the rule's
		/// fields, the caller's fields, then every evaluator variable. Keys are normalized with
		/// NormalizeLabel and values escaped; keys are not de-duplicated, so the same key can
		/// appear more than once. Afterwards file, mime, name and type members are added from the
		/// evaluator when none of the sources supplied them.
		/// </summary>
		private string GetFields(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			var variables = "";
			var has_file = false;
			var has_name = false;
			var has_type = false;
			var has_mime = false;

			// The default name is the evaluated rule name, or the "name" expression when the rule
			// has none; it fills empty label fields and the derived file member.
			var defaultName = evaluator.Evaluate(rule.Name.Length > 0 ? rule.Name : "name", fields);

			foreach (var field in rule.Fields)
			{
				var label = NormalizeLabel(field.Label);
				// Rule fields without a value are skipped, and so is any field whose expression
				// throws when evaluated.
				if (string.IsNullOrEmpty(field.Value)) continue;
				string value;
				// A value of the form key#expression sets the key and evaluates only the part
				// after the first '#': "Due date#date" gives the key Due_date with the evaluated
				// date expression as value.
				if (field.Value.Contains('#'))
				{
					var pos = field.Value.IndexOf("#", StringComparison.Ordinal);
					label = NormalizeLabel(field.Value.Substring(0, pos));
					try
					{
						value = EscapeValue(evaluator.Evaluate(field.Value.Substring(pos + 1), fields));
					}
					catch (Exception)
					{
						continue;
					}
				}
				else
				{
					try
					{
						value = EscapeValue(evaluator.Evaluate(field.Value, fields));
					}
					catch (Exception)
					{
						continue;
					}
				}
				// These flags record which of the four standard keys were supplied, so the
				// defaults at the end are not added for them.
				if (label.Equals("file"))
				{
					has_file = true;
				}
				else if (label.Equals("name"))
				{
					has_name = true;
				}
				else if (label.Equals("type"))
				{
					has_type = true;
				}
				else if (label.Equals("mime"))
				{
					has_mime = true;
				}
				else if (label.StartsWith("_label_"))
				{
					// A label field such as "#label.EN" that evaluates to empty takes the default
					// name, so that label is never sent empty.
					if (string.IsNullOrEmpty(value))
					{
						value = defaultName;
					}
				}
				if (variables.Length > 0) variables += ",";
				variables += "\"" + label + "\"" + ":" + "\"" + value + "\"";
			}

			// Caller fields are copied as given, without evaluation.
			foreach (var key in fields.Keys)
			{
				var key_label = NormalizeLabel(key);
				var key_value = EscapeValue(fields[key]);

				if (key_label.Equals("file"))
				{
					has_file = true;
				}
				else if (key_label.Equals("name"))
				{
					has_name = true;
				}
				else if (key_label.Equals("type"))
				{
					has_type = true;
				}
				else if (key_label.Equals("mime"))
				{
					has_mime = true;
				}
				if (variables.Length > 0) variables += ",";
				variables += "\"" + key_label + "\"" + ":" + "\"" + key_value + "\"";
			}

			// Every evaluator variable is sent as well, including signal, counter, filename,
			// filepath, extension and mimetype when they have been set.
			foreach (var variable in evaluator.Variables)
			{
				var key_label = NormalizeLabel(variable.Key);
				var key_value = EscapeValue(variable.Value.ToString());

				if (key_label.Equals("file"))
				{
					has_file = true;
				}
				else if (key_label.Equals("name"))
				{
					has_name = true;
				}
				else if (key_label.Equals("type"))
				{
					has_type = true;
				}
				else if (key_label.Equals("mime"))
				{
					has_mime = true;
				}
				if (variables.Length > 0) variables += ",";
				variables += "\"" + key_label + "\"" + ":" + "\"" + key_value + "\"";
			}

			// Derived file member: default name plus the extension variable, so default name
			// Invoice with extension variable .pdf gives "file":"Invoice.pdf".
			if (!has_file && evaluator.Variables.ContainsKey("extension"))
			{
				var extension = evaluator.Variables["extension"].ToString();
				if (variables.Length > 0) variables += ",";
				variables += "\"file\""+":"+"\"" + defaultName + extension + "\"";
			}
			// The mimetype variable set from the file is exposed under the key mime when no source
			// used that key.
			if (!has_mime && evaluator.Variables.ContainsKey("mimetype"))
			{
				var mimetype = evaluator.Variables["mimetype"].ToString();
				if (variables.Length > 0) variables += ",";
				variables += "\"mime\"" + ":" + "\"" + mimetype + "\"";
			}
			if (!has_name && evaluator.Variables.ContainsKey("name"))
			{
				var name = evaluator.Variables["name"].ToString();
				if (variables.Length > 0) variables += ",";
				variables += "\"name\"" + ":" + "\"" + name + "\"";
			}
			if (!has_type && evaluator.Variables.ContainsKey("type"))
			{
				var type = evaluator.Variables["type"].ToString();
				if (variables.Length > 0) variables += ",";
				variables += "\"type\"" + ":" + "\"" + type + "\"";
			}
			return variables;
		}

		/// <summary>
		/// Applies a signal to the rule's ":sib:" batch. StartBatch creates a new remote batch and
		/// throws if that fails; StartUnit adds a unit; StartDocument makes sure a unit exists and
		/// clears the current document; EndBatch commits. The page, document-end and unit-end
		/// signals are only logged. Returns false when a unit cannot be created or the commit
		/// fails, which makes AddSignal roll back.
		/// </summary>
		private bool HandleSignal(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			if (!rule.ObjectType.StartsWith(":sib:")) return true;

			var signal = (string) evaluator.Variables["signal"];
			var name = (string) evaluator.Variables["name"];

			if (signal.Equals("StartBatch", StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Starting batch " + name);
				var batch = this.CreateBatch(rule, evaluator, fields);
				if (batch == null)
				{
					throw new ICException(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to create batch");
				}
				this.Config.Debug("Start create batch " + batch.Code + " succeeded");
			}

			if (signal.Equals("StartUnit", StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Starting unit " + name);
				if (!this.CreateUnit(rule, evaluator, fields))
				{
					this.Config.Err(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to create unit");
					return false;
				}
			}

			if (signal.Equals("StartDocument", StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Starting document " + name);
				StandardImportBatch batch;
				try
				{
					batch = this.GetStandardImportBatch(rule);
				}
				catch(ICException){ return true; }
				// Without a StartUnit, the first document of a batch opens a unit itself; EndUnit
				// does not clear CurrentUnit, so later documents keep going into it until the next
				// StartUnit.
				if (batch.CurrentUnit == null)
				{
					if (!this.CreateUnit(rule, evaluator, fields))
					{
						this.Config.Err(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to create unit");
						return false;
					}
				}

				// Clearing the document here is what lets AddObject with the tif format open a new
				// document for the next object.
				batch.CurrentDocument = null;
			}

			if (signal.Equals("StartPage", StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Starting page " + name);
			}

			if (signal.Equals("EndPage", StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Ending page " + name);
			}

			if (signal.Equals("EndDocument", StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Ending document " + name);
			}

			if (signal.Equals("EndUnit", StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Ending unit " + name);
			}

			// Any signal other than EndBatch is finished at this point.
			if (!signal.Equals("EndBatch", StringComparison.InvariantCultureIgnoreCase)) return true;

			Logger.TraceLog(ErrorLevel.OK, ErrorCode.OK, "Ending batch " + name);
			if (this.CommitBatch(rule)) return true;
			this.Config.Err(ErrorCode.ERROR_INTERNAL, "Internal error", "Failed to commit batch");
			return false;
		}

		/// <summary>
		/// Starts a new remote batch for the rule and returns its code, or null after logging when
		/// the service call throws. The counter is published to the evaluator before the variables
		/// are built and advances only after a successful start.
		/// </summary>
		private MCode CreateBatch(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
			// Each StartBatch begins a new batch, after a committed or a rolled back one.
			this._sbatches.Remove(rule);
			var batch = this.GetStandardImportBatch(rule);
			// The job code is the object type without its 5-character ":sib:" prefix, and the
			// batch variables come from GetJRawVariables.
			batch.Cd = new MSIBatchCreateData
			{
				Job = new MCode(rule.ObjectType.Substring(5)),
				Variables = GetJRawVariables(rule, evaluator, fields)
			};
			try
			{
				batch.Code = GetService<IStandardImportBatchService>().StartCreateBatch(batch.Cd);
				rule.Counter++;
			}
			catch (Exception e)
			{
				this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Start create batch failed", e);
				return null;
			}

			return batch.Code;
		}

		/// <summary>
		/// Adds a unit to the rule's open batch and makes it the current unit. A rolled-back batch
		/// returns true without doing anything; a batch that was never started, or a failing
		/// AddUnit call, logs and returns false.
		/// </summary>
		private bool CreateUnit(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields)
		{
			StandardImportBatch batch;
			try{
				batch = this.GetStandardImportBatch(rule);
			}
			catch(ICException){ return true; }
			if (batch.Code == null)
			{
				this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start batch first");
				return false;
			}

			evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
			var unitCreateData = new MSIUnitCreateData
			{
				Variables = GetJRawVariables(rule, evaluator, fields)
			};

			try
			{
				batch.CurrentUnit = GetService<IStandardImportBatchService>().AddUnit(batch.Code, unitCreateData);
			}
			catch (Exception e)
			{
				this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Add unit failed on batch " + batch.Code.Code, e);
				return false;
			}

			return batch.CurrentUnit != null;
		}

		/// <summary>
		/// Adds a document to the current unit, optionally with the file's content, and stores it
		/// as batch.CurrentDocument, where CreatePage finds it. The file variables are set, or
		/// blanked when there is no path, before the JSON variables are built. A missing batch or
		/// unit, or a failed upload, logs and returns false, while a failing AddDocument call
		/// throws.
		/// </summary>
		private bool CreateDocument(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields, string path)
		{
			evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
			if (!string.IsNullOrEmpty(path))
			{
				evaluator.Variables["filename"] = Path.GetFileName(path);
				evaluator.Variables["filepath"] = Path.GetFullPath(path);
				evaluator.Variables["extension"] = this.GetFileExtension(path);
				var filenameExtension = System.IO.Path.GetExtension(path).ToLower();
				var mimeType = GetMimeTypeFromFileExtension(filenameExtension);
				evaluator.Variables["mimetype"] = mimeType;
			}
			else
			{
				// Blank values keep the variables of a previous file out of this document's
				// variables.
				evaluator.Variables["filename"] = "";
				evaluator.Variables["filepath"] = "";
				evaluator.Variables["extension"] = "";
				evaluator.Variables["mimetype"] = "";
			}
			StandardImportBatch batch;
			try{
				batch = this.GetStandardImportBatch(rule);
			}
			catch(ICException){ return true; }
			if (batch.Code == null)
			{
				this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start batch first");
				return false;
			}

			if (batch.CurrentUnit == null)
			{
				this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start unit first");
				return false;
			}

			var documentCreateData = new MSIDocumentCreateData
			{
				Variables = GetJRawVariables(rule, evaluator, fields)
			};

			if (!string.IsNullOrEmpty(path))
			{
				documentCreateData.OriginalFilename = Path.GetFileName(path);
			}

			batch.CurrentDocument = GetService<IStandardImportBatchService>().AddDocument(batch.Code, batch.CurrentUnit, documentCreateData);

			if (!string.IsNullOrEmpty(path))
			{
				// BinaryData is disposed after the upload, whether or not the upload succeeds.
				using (var data = new BinaryData())
				{
					data.SetFromFile(path, false);

					try
					{
						GetService<IStandardImportBatchService>().UploadDocument(batch.Code, batch.CurrentUnit, batch.CurrentDocument, data);
					}
					catch (Exception e)
					{
						this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Upload document failed on batch " + batch.Code.Code + ", unit " + batch.CurrentUnit.Code, e);
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Adds one page with the file's content to the current document. An empty path adds
		/// nothing and counts as success; a missing batch, unit or document logs and returns false.
		/// The page's variables include this file's name, path, extension and mime type, set just
		/// before they are built.
		/// </summary>
		private bool CreatePage(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields, string path)
		{
			if (string.IsNullOrEmpty(path)) return true;

			evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
			evaluator.Variables["filename"] = Path.GetFileName(path);
			evaluator.Variables["filepath"] = Path.GetFullPath(path);
			evaluator.Variables["extension"] = this.GetFileExtension(path);
			var filenameExtension = System.IO.Path.GetExtension(path).ToLower();
			var mimeType = GetMimeTypeFromFileExtension(filenameExtension);
			evaluator.Variables["mimetype"] = mimeType;

			StandardImportBatch batch;
			try{
				batch = this.GetStandardImportBatch(rule);
			}
			catch(ICException){ return true; }
			if (batch.Code == null)
			{
				this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start batch first");
				return false;
			}

			if (batch.CurrentUnit == null)
			{
				this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start unit first");
				return false;
			}

			if (batch.CurrentDocument == null)
			{
				this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Start document first");
				return false;
			}

			var name = Path.GetFileName(path);
			var pageCreateData = new MSIPageCreateData
			{
				OriginalFilename = name,
				Variables = GetJRawVariables(rule, evaluator, fields)
			};

			// AddPage is outside the try, so its failures propagate as exceptions, unlike the
			// upload below.
			var pageCode = GetService<IStandardImportBatchService>().AddPage(batch.Code, batch.CurrentUnit,
				batch.CurrentDocument, pageCreateData);

			using (var data = new BinaryData())
			{
				data.SetFromFile(path, false);

				try
				{
					GetService<IStandardImportBatchService>().UploadPage(batch.Code, batch.CurrentUnit, batch.CurrentDocument, pageCode, data);
				}
				catch (Exception e)
				{
					this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Upload page failed on batch " + batch.Code.Code + ", unit " + batch.CurrentUnit.Code + ", document " + batch.CurrentDocument.Code, e);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Commits the rule's batch. A rolled-back batch counts as done and returns true; a batch
		/// without a code or a failing commit logs and returns false. The entry stays in _sbatches
		/// after a commit until the next StartBatch replaces it.
		/// </summary>
		private bool CommitBatch(Config.Rule rule)
		{
			StandardImportBatch batch;
			try{
				batch = this.GetStandardImportBatch(rule);
			}
			catch(ICException){ return true; }

			if (batch.Code == null)
			{
				this.Config.Err(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Batch not started");
				return false;
			}

			try
			{
				GetService<IStandardImportBatchService>().CommitBatch(batch.Code);
			}
			catch (Exception e)
			{
				this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Commit batch " + batch.Code.Code + " failed", e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Rolls the rule's batch back on the server and then replaces its entry with null, the
		/// marker that turns later signals for this rule into no-ops until a new StartBatch. An
		/// already rolled-back or never started batch returns true; if the server call throws, the
		/// entry is kept and false is returned.
		/// </summary>
		private bool RollbackBatch(Config.Rule rule)
		{
			StandardImportBatch batch;
			try{
				batch = this.GetStandardImportBatch(rule);
			}
			catch(ICException){ return true; }

			if (batch.Code == null)
			{
				this.Config.Warn(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Batch not started");
				return true;
			}

			try
			{
				this.Config.Debug("Rolling batch " + batch.Code.Code + " back");
				GetService<IStandardImportBatchService>().RollbackBatch(batch.Code);
				// Null rather than removal: after a removal GetStandardImportBatch would create a
				// fresh empty batch, and the following unit or document signals would fail as out
				// of sequence.
				this._sbatches[rule] = null;
			}
			catch (Exception e)
			{
				this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Rollback batch " + batch.Code.Code + " failed", e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Rolls the rule's ":job:" batch back on the server. Unlike RollbackBatch it leaves the
		/// local state unchanged. A batch never started only warns and returns true.
		/// </summary>
		private bool RollbackJob(Config.Rule rule)
		{
			var batch = this.GetImportBatch(rule);

			if (batch.Code == null)
			{
				this.Config.Warn(ErrorCode.ERROR_CONFLICT, "Invalid sequence", "Batch not started");
				return true;
			}

			try
			{
				this.Config.Debug("Rolling batch " + batch.Code.Code + " back");
				GetService<IImportBatchService>().RollbackCreate(batch.Code);
			}
			catch (Exception e)
			{
				this.Config.Err(ErrorCode.ERROR_EXTERNAL, "External error", "Rollback batch " + batch.Code.Code + " failed", e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Creates or updates one repository object for a rule and moves
		/// ruleSet.Context.CurrentNode to it. Find looks for an object of the same type whose
		/// description equals the evaluated name under the current node, and Rule.Overwrite decides
		/// what a match means. A new object goes in as last child of the current node unless its
		/// type is root; an existing one is updated in place. ACL, retention, labels, index card
		/// and binary content go into whichever of the create or update data applies.
		/// </summary>
		private bool CreateObject(Config.RuleSet ruleSet, Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields, MDCObjectTypeInfo type, string path)
		{
			// A rule path other than "-1" overrides the anchor inherited from earlier rules and is
			// used as an object code.
			if (!string.IsNullOrEmpty(rule.Path) && rule.Path != "-1") ruleSet.Context.CurrentNode = this.GetCode(rule.Path);

			var value = rule.Name.Length > 0 ? rule.Name : "name";

			evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
			if (!string.IsNullOrEmpty(path))
			{
				evaluator.Variables["filename"] = Path.GetFileName(path);
				evaluator.Variables["filepath"] = Path.GetFullPath(path);
				evaluator.Variables["extension"] = this.GetFileExtension(path);
				var filenameExtension = System.IO.Path.GetExtension(path).ToLower();
				var mimeType = GetMimeTypeFromFileExtension(filenameExtension);
				evaluator.Variables["mimetype"] = mimeType;
			}
			else
			{
				evaluator.Variables["filename"] = "";
				evaluator.Variables["filepath"] = "";
				evaluator.Variables["extension"] = "";
				evaluator.Variables["mimetype"] = "";
			}

			// The counter and the file variables are set before evaluation so the name expression
			// can use them.
			value = evaluator.Evaluate(value, fields);
			
			var exists = false;

			MCode rootVersion;
			var found = this.Find(ruleSet.Context.CurrentNode, type.Code, value, out rootVersion);
			if (found != null)
			{
				switch (rule.Overwrite)
				{
					// Position: the existing object becomes the anchor for the next rules, nothing
					// is written and the counter does not advance.
					case ConfigBase.OverWrite.Position:
						ruleSet.Context.CurrentNode = found;
						return true;

					case ConfigBase.OverWrite.Rename:
						// Rename: Renamer proposes names starting from the taken one until Find
						// reports no object with that description and type under the same node.
						Renamer renamer = Renamer.Init(value);

						string testValue;
						do
						{
							testValue = renamer.Next();
						} while (this.Find(ruleSet.Context.CurrentNode, type.Code, testValue, out rootVersion) != null);
						value = testValue;

						break;

					// Overwrite: the found object becomes the target of an update, and the root
					// version code from Find is used to replace its binary.
					case ConfigBase.OverWrite.Overwrite:
						ruleSet.Context.CurrentNode = found;
						exists = true;
						break;

					// Any other overwrite mode throws ERROR_ALREADY_EXISTS and nothing is written.
					default:
						throw new ICException(ErrorCode.ERROR_ALREADY_EXISTS, "Object already exists", "Object " + value + " already exists");
				}
			}

			var createData = new MDCObjectCreateData();
			var updateData = new MDCObjectUpdateData();

			MDCObjectPosition position = null;
			// No position is given for root types, for updates, or when there is no anchor.
			if (!type.IsRoot && ruleSet.Context.CurrentNode != null && !exists)
			{
				position = new MDCObjectPosition
				{
					Reference = ruleSet.Context.CurrentNode,
					Position = MDCObjectPosition.POSITION_LAST_CHILD_OF
				};
			}

			if (string.IsNullOrEmpty(rule.Acl))
			{
				// An empty ACL is replaced by the code NONE in the rule itself, so it stays set
				// for later objects of this rule.
				rule.Acl = "NONE";
			}

			if (!exists)
			{
				createData.SecurityData = new MDCObjectSecurityData
				{
					AclInstanceData = new MAccessControlListInstanceData
					{
						Acl = new MCode(rule.Acl)
					}
				};
			}
			else
			{
				updateData.SecurityData = new MDCObjectSecurityDataUpdate
				{
					AclInstanceData = new MAccessControlListInstanceData
					{
						Acl = new MCode(rule.Acl)
					}
				};
			}

			// Retention comes from the rule, else from the type's default; it is sent only when
			// the type's retention setting is mandatory or optional, so other types get no
			// retention data even when the rule names one.
			var rtd = !string.IsNullOrEmpty(rule.Rtd) ? new MCode(rule.Rtd) : type.DefaultRetention != null ? new MCode(type.DefaultRetention) : null;
			if (rtd != null)
			{
				if (type.CanHaveRetention.Equals(MDCObjectTypeData.CANHAVERETENTION_MANDATORY) || type.CanHaveRetention.Equals(MDCObjectTypeData.CANHAVERETENTION_OPTIONAL))
				{
					if (!exists)
					{
						createData.RetentionData = new MDCObjectRetentionData
						{
							RetentionDefinition = rtd
						};
					}
					else
					{
						updateData.RetentionData = new MDCObjectRetentionDataUpdate
						{
							RetentionDefinition = rtd
						};
					}
				}
			}



			if (!exists)
			{
				createData.Properties = new MDCObjectBaseProperties();
			}
			else
			{
				updateData.Properties = new MDCObjectBaseProperties();
			}

			foreach (var lang in this._languages)
			{
				// Each language's label defaults to the evaluated name. A rule field labelled
				// "#Label.<code>", compared ignoring case, overrides it when its expression
				// evaluates to a non-empty value; the first matching field decides.
				var descriptionValue = "#Label."+lang.Code;
				var labelName = value;
				foreach (var field in rule.Fields)
				{
					if (!field.Label.Equals(descriptionValue, StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(descriptionValue) ||
					    string.IsNullOrEmpty(field.Value)) continue;
					evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
					descriptionValue = evaluator.Evaluate(field.Value, fields);
					if (string.IsNullOrEmpty(descriptionValue))
					{
						break;
					}
					labelName = descriptionValue;
					break;
				}
				var localizedDescription = new MLocalizedDescription()
				{
					Language = lang.Code,
					Value = labelName
				};
				if (!exists)
				{
					createData.Properties.Labels.Add(localizedDescription);
				}
				else
				{
					updateData.Properties.Labels.Add(localizedDescription);
				}
			}

			if (!exists)
			{
				// The type code is taken from the rule as written, the same code AddObject used to
				// load the type.
				createData.Properties.ObjectType = new MCode(rule.ObjectType);
			}
			else
			{
				updateData.Properties.ObjectType = new MCode(rule.ObjectType);
			}

			// An index card is built only for types with an index model.
			if (type.IndexModel != null)
			{
				if (!exists)
				{
					createData.IndexCard = this.CreateIndexCard(rule, evaluator, fields, type);
				}
				else
				{
					updateData.IndexCard = this.CreateIndexCard(rule, evaluator, fields, type);
				}
			}

			// A file becomes the root version of a new object, or replaces the root version Find
			// returned on an update.
			if (!string.IsNullOrEmpty(path))
			{
				if (!exists)
				{
					createData.BinaryContent = new MDCObjectVersionCreateData
					{
						Data = BuildBinaryContent(path, Path.GetFileName(path)),
						VersionType = MDCObjectVersionData.VERSIONTYPE_ROOT,
						GenerateBarcode = false
					};
				}
				else
				{
					updateData.VersionsData = new MDCObjectVersionsDataUpdate
					{
						VersionToUpdateData = new MDCObjectVersionUpdateData
						{
							Data = BuildBinaryContent(path, Path.GetFileName(path)),
							GenerateBarcode = false,
							VersionToUpdate = rootVersion
						}
					};
				}
			}

			try
			{
				if (!exists)
				{
					createData.Position = position;
					// The created code becomes the anchor for the next rule; the counter advances
					// only for creations, not for updates.
					if ((ruleSet.Context.CurrentNode = GetService<IDCObjectService>().Create(createData)) == null)
					{
						throw new ICException(ErrorCode.ERROR_INTERNAL, "Add object failed", "Object creation failed");
					}
					rule.Counter++;
				}
				else
				{
					GetService<IDCObjectService>().Update(ruleSet.Context.CurrentNode, updateData);
				}
			}
			catch (ICException)
			{
				// ICExceptions pass through unchanged; the handlers below map server API errors to
				// ERROR with the server's message, remote failures to ERROR_EXTERNAL and anything
				// else to ERROR_INTERNAL.
				throw;
			}
			catch (IRISNextRestApiException e)
			{
				throw new ICException(ErrorCode.ERROR, "Add object failed", !string.IsNullOrEmpty(e.Message) ? e.Message : "Object creation failed", e);
			}
			catch (RemoteException e)
			{
				throw new ICException(ErrorCode.ERROR_EXTERNAL, "Add object failed", "Object creation failed", e);
			}
			catch (Exception e)
			{
				throw new ICException(ErrorCode.ERROR_INTERNAL, "Add object failed", "Object creation failed", e);
			}
			// The trace is saved only after a successful create or update; a Position match
			// returns before this point.
			this.Config.SaveTrace(ruleSet.Id, rule.Id, path);
			return true;
		}
		
		/// <summary>
		/// Each wrapper, so each connection, has its own login session. Every failure, including
		/// a null factory, surfaces as ICException.
		/// </summary>
		private T GetService<T>() where T : IService
		{
			// The LOGIN_REJECTED and ERROR_UNEXPECTED exceptions thrown inside are caught by the
			// same handler below and come out wrapped as ERROR_EXTERNAL, with the original as
			// inner exception.
			try
			{
				if (_serviceFactory == null)
				{
					throw new ICException(ErrorCode.LOGIN_REJECTED, "Invalid connection", "Current service factory is null");
				}
				var service = _serviceFactory.GetCacheService<T>();
				if (service == null)
				{
					throw new ICException(ErrorCode.ERROR_UNEXPECTED, "Unexpected error", "Service is null");
				}
				return service;
			}
			catch (Exception e)
			{
				throw new ICException(ErrorCode.ERROR_EXTERNAL, "External error", "Error retrieving service", e);
			}
		}

		/// <summary>
		/// An empty id means the document tree root; anything else is used as an object code
		/// without checking that it exists.
		/// </summary>
		private MCode GetCode(string id)
		{
			return id.Length <= 0 ? this._documentTreeRootCode : new MCode(id);
		}

		/// <summary>
		/// Resolves a slash path one segment at a time from a starting code and returns the code of
		/// the last segment, or null when a segment is not found or a search throws. "/A/B/C" loses
		/// its leading slash, looks up A under the start, then recurses with "B/C" from A's code.
		/// When the start code is null, it prefers, among objects named like the first segment, one
		/// whose type is a root type; otherwise the first search result wins.
		/// </summary>
		private MCode GetCodeFromPath(MCode code, string path)
		{
			if (path.StartsWith("/"))
				path = path.Substring(1);
			string label = path;

			var pathTokenPos = path.IndexOf("/", StringComparison.Ordinal);
			// Only a slash after at least one character splits; without one the whole string is
			// the label and this is the last segment.
			if (pathTokenPos > 0)
			{
				label = path.Substring(0, pathTokenPos);
				path = path.Substring(pathTokenPos + 1);
			}

			try
			{
				var filter = new MDCObjectSearchFilterGroup
				{
					Operator = MDCObjectSearchFilterGroup.OPERATOR_AND
				};

				filter.Filters.Add(new MDCObjectSearchFilterOnField
				{
					Field = new MCode(ReservedObjects.RESERVED_OBJECT_FIELD_DESCRIPTION.Code),
					Operator = MDCObjectSearchFilterOnField.OPERATOR_EQUALS,
					Values = new List<string> { label }
				});
				if (code != null)
				{
					filter.Filters.Add(new MDCObjectSearchFilterOnParent()
					{
						Parent = code
					});
				}

				var searchCriteria = new MDCObjectUnifiedSearchCriteria
				{
					ShowDefaultCriteria = true,
					PrepareDatabaseStatement = false,
					LtaObjects = "A",
					ReplacedObjects = "A",
					DeletedObjects = 0,
					FilterVersionsAndRenditions = true,
					Filter = filter
				};

				var documents = GetService<IDCObjectService>().Search(searchCriteria).Results;
				if (documents != null && documents.Count > 0)
				{
					var document = documents[0];
					if (code == null)
					{
						foreach (var doc in documents)
						{
							try
							{
								var searchCriteria2 = new MDCObjectTypeSearchCriteria { IsRoot = true, Id = doc.Properties.ObjectType };
								// A failing type lookup for one candidate is logged and the next
								// candidate is tried.
								if (GetService<IDCObjectTypeService>().SearchCode(searchCriteria2)
									.Contains(doc.Properties.ObjectType))
								{
									document = doc;
									break;
								}
							}
							catch (Exception e)
							{
								Logger.TraceException(e);
							}
						}
					}
					// A split position below 1 means this was the last segment, so its code is the
					// result.
					return pathTokenPos < 1 ? document.Code : GetCodeFromPath(document.Code, path);
				}
			}
			catch (Exception e)
			{
				Logger.TraceException(e);
			}
			return null;
		}

		/// <summary>
		/// Builds the index card from the rule fields whose label equals an index field code. Each
		/// rule field is evaluated; an empty or failed value leaves the field out, DATE and
		/// DATETIME values are reformatted, and authority-list values are sent as entry codes
		/// looked up by description. Only ICException escapes; other exceptions are logged and the
		/// card built so far is returned.
		/// </summary>
		private MIndexCard CreateIndexCard(Config.Rule rule, DrareNo.Base.Evaluator evaluator, Dictionary<string, string> fields, MDCObjectTypeInfo type)
		{
			string separator;
			// The separator option defaults to ";" and only matters for fields whose maximum
			// cardinality is above 1.
			if (!Config.Options.TryGetValue("separator", out separator))
			{
				separator = ";";
			}
			var indexCard = new MIndexCard();
			indexCard.Initialize();

			var indexFields = GetIndexFields(rule.ObjectType);

			try
			{
				if (type.IndexModel != null)
				{
					var indexModel = GetService<IIndexModelService>().Load(type.IndexModel);
					if (indexModel.State.Value == IndexModelFSM.STATE_ACTIVE || indexModel.State.Value == IndexModelFSM.STATE_RESERVED)
					{
						foreach (var group in indexModel.Groups)
						{
							MIndexGroup idxGroup = null;
							foreach (var field in group.Fields)
							{
								// The group is created on its first field, so a model group
								// without fields is not added, while a group with fields is added
								// even when none of them gets a value.
								if (idxGroup == null)
								{
									idxGroup = new MIndexGroup {Code = new MCode(group.Code)};
									indexCard.Groups.Add(idxGroup);
								}
								foreach (var choosedField in rule.Fields)
								{
									// Rule fields are matched to index fields by exact code; the
									// first matching rule field decides the value.
									if (choosedField.Label != field.Code.Code) continue;
									string value = null;
									try
									{
										value = evaluator.Evaluate(choosedField.Value, fields);
									}
									catch (Exception e)
									{
										Logger.TraceException(e);
									}
									if (string.IsNullOrEmpty(value)) break;
									// Tools.CreateDateTime parses the value, which is then written
									// as zero-padded year-month-day for DATE, with
									// hours:minutes:seconds appended for DATETIME.
									if (field.Type.Equals("DATE") || field.Type.Equals("DATETIME"))
									{
										var date = Tools.CreateDateTime(value);
										value = field.Type.Equals("DATE")
											? string.Format("{0:0000}-{1:00}-{2:00}", date.Year, date.Month, date.Day)
											: string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
									}
									if (field.MaximumCardinality > 1)
									{
										// Multi-valued fields are split on the separator option.
										// With "a;b" and separator ";" this gives two values.
										var values = value.Contains(separator)
											? value.Split(new[] {separator}, StringSplitOptions.None)
											: new[] {value};
										foreach (var simpleValue in values)
										{
											MIndexField indexField;
											var fieldValue = simpleValue;
											// Each value equal to an entry's preferred description
											// is replaced by that entry's code; a value matching
											// no entry is sent as written.
											if ("AUTH".Equals(field.Type))
											{
												var code = new MCode(field.AuthorityList.Code);
												var authorityList = GetService<IAuthorityListService>().Load(code);
												foreach (var entry in authorityList.Entries)
												{
													var localeValue = this.GetDescription(entry.Labels);
													if (!localeValue.Equals(fieldValue)) continue;
													fieldValue = entry.Code.Code;
												}
											}
											indexField = new MIndexField {Code = new MCode(field.Code), Value = fieldValue};
											try
											{
												idxGroup.Fields.Add(indexField);
											}
											catch (Exception e)
											{
												Logger.TraceException(e);
											}
										}
										// Every part of the multi-valued value has been added, so
										// the rule-field loop stops here.
										break;
									}
									MIndexField idxField;
									if ("AUTH".Equals(field.Type))
									{
										var code = new MCode(field.AuthorityList.Code);
										var authorityList = GetService<IAuthorityListService>().Load(code);
										foreach (var entry in authorityList.Entries)
										{
											var localeValue = this.GetDescription(entry.Labels);
											if (!localeValue.Equals(value)) continue;
											value = entry.Code.Code;
										}
									}
									idxField = new MIndexField {Code = new MCode(field.Code), Value = value};
									try
									{
										idxGroup.Fields.Add(idxField);
									}
									catch (Exception e)
									{
										Logger.TraceException(e);
									}
									// Only the first matching rule field is used for an index
									// field.
									break;
								}
							}
						}
					}
				}
			}
			catch (ICException)
			{
				// An invalid value (e.g. a date) fails the object instead of a partial index card.
				throw;
			}
			catch (global::IRISNext.LowLevel.SystemException e)
			{
				Logger.TraceException(e);
			}
			catch (Exception e)
			{
				Logger.TraceException(e);
			}


			return indexCard;
		}

		/// <summary>
		/// Describes a file for internal storage with its original name, a mime type from its
		/// extension and a SHA-256 check, then reads the file content into the create data. Upload
		/// and CreateObject attach the result as a root or replacement version.
		/// </summary>
		private static MBinaryContentCreateData BuildBinaryContent(string filePath,
			string fileName)
		{
			// Path.GetExtension returns an empty string for a name without extension and null only
			// for a null name, so the fallback applies only then.
			var fileExtension = Path.GetExtension(fileName) ?? "application/unknown";
			var binaryContentCreateData = new MBinaryContentCreateData
			{
				BaseInfo = new MBinaryContentBaseInfo
				{
					OriginalFileName = fileName,
					MimeType = GetMimeTypeFromFileExtension(fileExtension.ToLower())
				},
				CheckData = new MBinaryContentCheckData
				{
					Algorithm = MBinaryContentCheckData.ALGORITHM_SHA256
				},
				Storage = MBinaryContentCreateData.STORAGE_INTERNAL
			};
			binaryContentCreateData.DataAsRawBinary.SetFromFile(filePath, false);
			return binaryContentCreateData;
		}
		
		/// <summary>
		/// Looks the extension, with its dot as in ".pdf", up under HKEY_CLASSES_ROOT and returns
		/// its "Content Type" value; a missing key or value gives application/unknown. The result
		/// therefore depends on the file types registered on the machine.
		/// </summary>
		private static string GetMimeTypeFromFileExtension(string fileExtension)
		{
			var mimeType = "application/unknown";
			var regKey = Registry.ClassesRoot.OpenSubKey(fileExtension);
			if (regKey?.GetValue("Content Type") != null)
			{
				mimeType = regKey.GetValue("Content Type").ToString();
			}
			return mimeType;
		}

		/// <summary>
		/// ":sib:" batch state per rule. A null value marks a batch rolled back by RollbackBatch;
		/// CreateBatch removes the entry at the next StartBatch, and AddSignal removes it after a
		/// failed EndBatch.
		/// </summary>
		private readonly Dictionary<Config.Rule, StandardImportBatch> _sbatches = new Dictionary<Config.Rule, StandardImportBatch>();
	}
}
