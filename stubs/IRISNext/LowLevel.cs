// Stand-in for the IRIS Next client library (see Types.cs): the exceptions, and the repository
// that plays the server. It is read from a data file and keeps, for the life of the process,
// the objects, batches, documents and pages that calls create.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IRISNext.FiniteStateMachines;
using IRISNext.Messages;
using IRISNext.Services;
using IRISNext.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IRISNext.LowLevel
{
    public class SystemException : Exception
    {
        public SystemException(string message) : base(message) { }
    }

    // The server refused the request
    public class IRISNextRestApiException : Exception
    {
        public IRISNextRestApiException(string message) : base(message) { }
    }

    public class RemoteException : Exception
    {
        public RemoteException(string message) : base(message) { }
    }

    public class StoredObject
    {
        public string Code, Parent, Type, Acl, Rtd, VersionCode, OriginalFileName, MimeType;
        public List<MLocalizedDescription> Labels = new List<MLocalizedDescription>();
        public MIndexCard IndexCard;
        public byte[] Content;

        // The description is any of the labels; other fields are read from the index card
        internal IEnumerable<string> FieldValues(string field)
        {
            if (field == ReservedObjects.RESERVED_OBJECT_FIELD_DESCRIPTION.Code)
                return Labels.Select(l => l.Value);
            if (field == ReservedObjects.RESERVED_OBJECTTYPE_FIELD_CODE.Code)
                return new[] { Type };
            return IndexCard?.Groups.SelectMany(g => g.Fields).Where(f => f.Code.Code == field).Select(f => f.Value) ?? new string[0];
        }
    }

    public class ImportBatch
    {
        public string Code, Job, Path;
        public JObject Variables;
        public bool Committed;
        public List<ImportDocument> Documents = new List<ImportDocument>();
    }

    public class ImportDocument
    {
        public string Filename;
        public JObject Variables;
        public byte[] Content;
    }

    // A standard import batch, a unit, a document or a page, with the items it holds
    public class BatchItem
    {
        public string Code, OriginalFilename;
        public JObject Variables;
        public byte[] Content;
        public bool Committed;
        public string Job;
        public List<BatchItem> Items = new List<BatchItem>();
    }

    public class Repository
    {
        private static readonly Dictionary<string, Repository> Opened = new Dictionary<string, Repository>();
        private int _next;

        private Dictionary<string, Dictionary<string, bool>> _databases = new Dictionary<string, Dictionary<string, bool>>();
        private Dictionary<string, string> _users = new Dictionary<string, string>();
        public List<MDCObjectTypeInfo> Types = new List<MDCObjectTypeInfo>();
        public List<MIndexModelInfo> IndexModels = new List<MIndexModelInfo>();
        public List<MAuthorityListInfo> AuthorityLists = new List<MAuthorityListInfo>();
        public List<MReferenceInfo> Acls = new List<MReferenceInfo>();
        public List<MReferenceInfo> RetentionDefinitions = new List<MReferenceInfo>();
        public List<MImportJobInfo> ImportJobs = new List<MImportJobInfo>();
        public List<StoredObject> Objects = new List<StoredObject>();
        public List<ImportBatch> ImportBatches = new List<ImportBatch>();
        public List<BatchItem> StandardImportBatches = new List<BatchItem>();
        public string Root;

        // One repository per data file and process
        public static Repository Open(string path)
        {
            path = System.IO.Path.GetFullPath(path);
            lock (Opened)
            {
                if (!Opened.ContainsKey(path))
                    Opened[path] = Load(JObject.Parse(File.ReadAllText(path)));
                return Opened[path];
            }
        }

        private static Repository Load(JObject data)
        {
            var r = new Repository();
            r._databases = data["databases"].ToObject<Dictionary<string, Dictionary<string, bool>>>();
            r._users = data["users"].ToObject<Dictionary<string, string>>();
            foreach (JObject t in data["objectTypes"])
                r.Types.Add(new MDCObjectTypeInfo
                {
                    Code = new MCode((string)t["code"]),
                    Labels = Labels<MLocalizedLabel>(t["labels"]),
                    Icon = (string)t["icon"] ?? "",
                    IndexModel = t["model"] != null ? new MCode((string)t["model"]) : null,
                    IsRoot = (bool?)t["root"] ?? false,
                    AclEditMode = (string)t["aclEditMode"] ?? "",
                    IsRetentionChosen = (bool?)t["retentionChosen"] ?? false,
                    VersionOptions = (bool?)t["binary"] == true ? new MVersionOptions { AllowsInternalStorage = true } : null,
                    State = new MStateInfo { Value = (string)t["state"] ?? "Active" },
                    CanHaveSavedQueryData = (bool?)t["savedQuery"] ?? false,
                    ChildObjectTypes = (t["children"] ?? new JArray()).Select(c => new MCode((string)c)).ToList(),
                    DefaultRetention = (string)t["defaultRetention"],
                    CanHaveRetention = (string)t["retention"] ?? ""
                });
            foreach (JObject m in data["indexModels"])
                r.IndexModels.Add(new MIndexModelInfo
                {
                    Code = new MCode((string)m["code"]),
                    State = new MStateInfo { Value = (string)m["state"] ?? IndexModelFSM.STATE_ACTIVE },
                    Groups = m["groups"].Select(g => new MIndexGroupInfo
                    {
                        Code = new MCode((string)g["code"]),
                        Fields = g["fields"].Select(f => new MIndexFieldInfo
                        {
                            Code = new MCode((string)f["code"]),
                            Labels = Labels<MLocalizedLabel>(f["labels"]),
                            Type = (string)f["type"],
                            Required = (bool?)f["required"] ?? false,
                            AuthorityList = f["list"] != null ? new MCode((string)f["list"]) : null,
                            MaximumCardinality = (int?)f["max"] ?? 1
                        }).ToList()
                    }).ToList()
                });
            foreach (JProperty l in data["authorityLists"])
                r.AuthorityLists.Add(new MAuthorityListInfo
                {
                    Code = new MCode(l.Name),
                    Entries = ((JObject)l.Value).Properties().Select(e => new MAuthorityListEntry { Code = new MCode(e.Name), Labels = Labels<MLocalizedDescription>(e.Value) }).ToList()
                });
            r.Acls = References(data["acls"]);
            r.RetentionDefinitions = References(data["retentionDefinitions"]);
            foreach (JObject j in data["importJobs"])
                r.ImportJobs.Add(new MImportJobInfo
                {
                    Code = new MCode((string)j["code"]),
                    Labels = Labels<MLocalizedLabel>(j["labels"]),
                    State = new MStateInfo { Value = (string)j["state"] ?? ImportFSM.STATE_ACTIVE },
                    Details = new MImportJobDetails { ImportDataSource = new MImportDataSource { Type = (string)j["source"] } }
                });
            r.Root = (string)data["root"];
            foreach (JObject o in data["objects"])
                r.Objects.Add(new StoredObject { Code = (string)o["code"], Parent = (string)o["parent"], Type = (string)o["type"], Labels = Labels<MLocalizedDescription>(o["labels"]) });
            r._next = r.Objects.Select(o => int.TryParse(o.Code, out var n) ? n : 0).DefaultIfEmpty(0).Max();
            return r;
        }

        // { "EN": "Invoice", "FR": "Facture" } gives one label per language
        private static List<T> Labels<T>(JToken labels)
        {
            return ((JObject)labels ?? new JObject()).Properties()
                .Select(p => JObject.FromObject(new { Language = p.Name, Value = (string)p.Value }).ToObject<T>()).ToList();
        }

        private static List<MReferenceInfo> References(JToken items)
        {
            return ((JObject)items).Properties().Select(p => new MReferenceInfo { Code = new MCode(p.Name), Labels = Labels<MLocalizedLabel>(p.Value) }).ToList();
        }

        internal string NewCode()
        {
            lock (this)
                return (++_next).ToString();
        }

        internal MDatabaseInfo Login(string database, string user, string password)
        {
            if (database == null || !_databases.ContainsKey(database))
                throw new IRISNextRestApiException("Unknown database " + database);
            if (user == null || !_users.TryGetValue(user, out var expected) || expected != password)
                throw new IRISNextRestApiException("Invalid user name or password");
            return new MDatabaseInfo { Languages = _databases[database].Select(l => new MDatabaseLanguage { Language = l.Key, Required = l.Value }).ToList() };
        }

        internal StoredObject Find(MCode code)
        {
            return Objects.FirstOrDefault(o => o.Code == code?.Code) ?? throw new IRISNextRestApiException("Object " + code + " not found");
        }

        internal MDCObjectTypeInfo Type(string code)
        {
            return Types.FirstOrDefault(t => t.Code.Code == code) ?? throw new IRISNextRestApiException("Object type " + code + " not found");
        }

        // Variables are a JSON object, e.g. {"name":"a"}; a repeated key keeps its last value
        internal static JObject Variables(string json)
        {
            try
            {
                return JObject.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
            }
            catch (JsonException e)
            {
                throw new IRISNextRestApiException("Invalid variables: " + e.Message);
            }
        }

        internal static JObject Variables(JRaw body)
        {
            return Variables("{" + (string)body?.Value + "}");
        }
    }
}
