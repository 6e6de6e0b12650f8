using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Google.Documents;
using Google.GData.Client;
using Google.GData.Documents;
using Scripting;

namespace DrareNo.GoogleDocs
{
    /// <summary>
    /// Talks to the Google Documents List: signs in with the username and password (ClientLogin),
    /// finds, makes and deletes folders and documents by a '/'-path of titles or resource ids, and
    /// uploads through the Google Docs uploader.
    /// </summary>
    class Wrapper : DrareNo.Wrapper
    {
        private const string Application = "contoso-Capture.GoogleDocs-1";
        private const string Feeds = "https://docs.google.com/feeds/default/private/full";

        protected override DrareNo.Config Config { get { return config; } }

        private Config config = null;
        private string username;
        private string password;
        private string proxyHost;
        private int proxyPort;
        private DocumentsRequest request;

        public Wrapper(Config config)
        {
            this.config = config;
            Logged = Connected = false;
        }

        public class Context
        {
        }

        public bool IsReady()
        {
            return Logged && Connected;
        }

        /// <summary>
        /// Takes the account and the proxy; a change of them signs out.
        /// </summary>
        public override bool SetParameter(string label, string value)
        {
            if (base.SetParameter(label, value))
                return true;

            if (label.Equals("username", StringComparison.InvariantCultureIgnoreCase))
                username = value;
            else if (label.Equals("password", StringComparison.InvariantCultureIgnoreCase))
                password = value;
            else if (label.Equals("proxyHost", StringComparison.InvariantCultureIgnoreCase))
                proxyHost = value;
            else if (label.Equals("proxyPort", StringComparison.InvariantCultureIgnoreCase))
                int.TryParse(value, out proxyPort);
            else
                return false;
            Logged = Connected = false;
            return true;
        }

        /// <summary>
        /// Signs in with ClientLogin; a refused account or an unreachable server leaves the wrapper
        /// signed out and is logged.
        /// </summary>
        public override bool Connect()
        {
            Logged = Connected = false;
            try
            {
                WebProxy proxy = string.IsNullOrEmpty(proxyHost) ? null : new WebProxy(string.Format("http://{0}:{1}", proxyHost, proxyPort), true);
                DocumentsService service = new DocumentsService(Application);
                ((GDataRequestFactory)service.RequestFactory).Proxy = proxy;
                service.setUserCredentials(username, password);
                GDataCredentials credentials = new GDataCredentials(username, password);
                credentials.ClientToken = service.QueryClientLoginToken();
                request = new DocumentsRequest(new RequestSettings(Application, credentials));
                request.Proxy = proxy;
                Logged = Connected = true;
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Error, ErrorCode.Unauthorized, "invalid connection", ex);
            }
            return Connected;
        }

        public override bool Disconnect()
        {
            Logged = Connected = false;
            request = null;
            return true;
        }

        /// <summary>
        /// The one field an entry takes besides its content is its title: mapped in a rule, it names
        /// the entry instead of the rule's name.
        /// </summary>
        public override List<IndexField> GetIndexFields(string id)
        {
            List<IndexField> fields = new List<IndexField>();
            IndexField field = new IndexField();
            field.Id = "title";
            field.Name = "Title";
            fields.Add(field);
            return fields;
        }

        /// <summary>
        /// A "Collection" rule makes a folder, any other uploads the files.
        /// </summary>
        public override List<ObjectType> GetObjectTypes(string id)
        {
            List<ObjectType> types = new List<ObjectType>();

            ObjectType type = new ObjectType();
            type.Id = "Document";
            type.Name = "Document";
            types.Add(type);

            type = new ObjectType();
            type.Id = "Collection";
            type.Name = "Collection";
            types.Add(type);

            return types;
        }

        /// <summary>
        /// The titles from the top to the entry that the path or resource id names, e.g.
        /// "/Invoices/2024" for the id of the folder 2024; the id itself when it is not found.
        /// </summary>
        public string GetPath(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Equals("/"))
                return "/";
            try
            {
                if (!IsReady() && !Connect())
                    return id;
                Document doc = Find(id);
                if (doc == null)
                    return id;
                string path = "";
                for (; doc != null; doc = doc.ParentFolders.Count > 0 ? request.Retrieve<Document>(new Uri(doc.ParentFolders[0])) : null)
                    path = "/" + doc.Title + path;
                return path;
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Warning, ErrorCode.InternalError, "GetPath failed", ex);
            }
            return id;
        }

        /// <summary>
        /// The entry that the path names, with its resource id; a node without id when there is
        /// none.
        /// </summary>
        public override Node GetNode(string id)
        {
            Node node = new Node();
            if (!IsReady() && !Connect())
                return node;
            try
            {
                Document doc = Find(id);
                if (doc != null)
                {
                    node.Id = doc.ResourceId;
                    node.Name = doc.Title;
                    node.Path = id;
                    node.Type = doc.Type == Document.DocumentType.Folder ? "Collection" : "Document";
                }
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Warning, ErrorCode.InternalError, "GetNode failed", ex);
            }
            return node;
        }

        public override bool Delete(string id)
        {
            return DeleteObject(id);
        }

        /// <summary>
        /// Deletes the entry that the path names, e.g. "/Invoices/scan.PDF"; false when there is
        /// none.
        /// </summary>
        public bool DeleteObject(string path)
        {
            if (!IsReady() && !Connect())
                return false;
            try
            {
                Document doc = Find(path);
                if (doc == null)
                {
                    config.Log(ErrorLevel.Error, ErrorCode.File_Not_Found, "DeleteObject: " + path + " not found");
                    return false;
                }
                request.Delete(doc);
                return true;
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Error, ErrorCode.InternalError, "DeleteObject failed", ex);
            }
            return false;
        }

        /// <summary>
        /// Runs every rule set whose type and condition match. A rule's path names the folder its
        /// entries go to, made where missing (an empty one keeps the folder before, at first the
        /// top); a "Collection" rule then finds or makes the folder it names there, any other
        /// uploads each file under its name. False on the first failure.
        /// </summary>
        public bool AddObject(Config config, Config.Connection connection,
            Evaluator evaluator, Dictionary<string, string> fields, IEnumerable<string> files)
        {
            try
            {
                foreach (Config.RuleSet ruleSet in connection.ruleSets)
                {
                    if (ruleSet.Rules.Count < 1)
                        continue;
                    if (!string.IsNullOrEmpty(ruleSet.Type) && !evaluator.EvaluateBool("type.Equals(\"" + ruleSet.Type + "\")", fields))
                        continue;
                    if (!string.IsNullOrEmpty(ruleSet.Condition) && !evaluator.EvaluateBool(ruleSet.Condition, fields))
                        continue;

                    if (!IsReady() && !Connect())
                        return false;

                    Document folder = null;
                    foreach (Config.Rule rule in ruleSet.Rules)
                    {
                        if (!string.IsNullOrEmpty(rule.path))
                            folder = GetFolder(rule.path);
                        evaluator.variables["counter"] = "" + rule.counter;

                        if (rule.objectType.Equals("Collection", StringComparison.InvariantCultureIgnoreCase))
                        {
                            evaluator.variables["filename"] = "";
                            evaluator.variables["filepath"] = "";
                            evaluator.variables["extension"] = "";
                            folder = GetFolder(folder, GetName(rule, evaluator, fields));
                            continue;
                        }

                        foreach (string file in files)
                        {
                            evaluator.variables["filename"] = Path.GetFileName(file);
                            evaluator.variables["filepath"] = Path.GetFullPath(file);
                            evaluator.variables["extension"] = GetFileExtension(file);
                            string name = GetName(rule, evaluator, fields);
                            int error = new Uploader.Uploader().UploadFile(username, password, folder == null ? "" : folder.ResourceId,
                                name, MimeMapping.GetMimeMapping(file), file, proxyHost, proxyPort);
                            if (error != 0)
                            {
                                config.Log(ErrorLevel.Error, ErrorCode.CreateObjectError,
                                    string.Format("UploadFile failed on '{0}': {1}", name, (Uploader.UploaderError)error));
                                return false;
                            }
                        }
                        rule.counter++;
                    }
                }
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Error, ErrorCode.CreateObjectError, "CreateObject failed", ex);
                return false;
            }
            return true;
        }

        // The rule's name, or its mapped title, evaluated; an empty name is "name"
        private static string GetName(Config.Rule rule, Evaluator evaluator, Dictionary<string, string> fields)
        {
            DrareNo.Base.Field title = rule.Fields.Find(f => f.Label == "title");
            string name = title != null ? title.Value : rule.name;
            return evaluator.Evaluate(string.IsNullOrEmpty(name) ? "name" : name, fields);
        }

        // The entry of a '/'-path of titles or resource ids, read as the uploader reads it: a
        // single name anywhere, else the first among all folders and each next one in the one before
        private Document Find(string path)
        {
            string[] names = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0)
                return null;
            Document found = Match((names.Length == 1 ? request.GetEverything() : request.GetFolders()).Entries, names[0]);
            for (int i = 1; found != null && i < names.Length; i++)
                found = Match(request.GetFolderContent(found).Entries, names[i]);
            return found;
        }

        private static Document Match(IEnumerable<Document> entries, string name)
        {
            return entries.FirstOrDefault(d => d.Title.Equals(name, StringComparison.InvariantCultureIgnoreCase)
                || d.ResourceId.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        // The folder of a '/'-path, each missing one made; null for the top
        private Document GetFolder(string path)
        {
            Document folder = null;
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                folder = GetFolder(folder, name);
            return folder;
        }

        // The folder of the title or resource id in the parent (at the top, among all folders, as
        // the uploader looks), made when missing
        private Document GetFolder(Document parent, string name)
        {
            Feed<Document> feed = parent == null ? request.GetFolders() : request.GetFolderContent(parent);
            Document found = Match(feed.Entries.Where(d => d.Type == Document.DocumentType.Folder), name);
            if (found != null)
                return found;

            Document folder = new Document();
            folder.Type = Document.DocumentType.Folder;
            folder.Title = name;
            return request.Insert(new Uri(Feeds + (parent == null ? "" : "/" + Uri.EscapeDataString(parent.ResourceId) + "/contents")), folder);
        }
    }
}
