/*
 * Connects the DrareNo wrapper framework to Dropbox's v2 HTTP API for browsing folders, resolving
 * ids and paths to nodes, reporting recently modified files, creating folders, uploading,
 * downloading and deleting. Each browsing and transfer entry point except AddObject first calls
 * Connect and returns an empty, false or default result when it fails. All requests go through
 * OAuthBroker, with JSON built by JsonHelper, and the argument headers for single uploads, session
 * finishes and downloads are passed through ToSafeJson. AddObject drives the rule engine: it walks
 * a rule set in order, keeps the current folder in the rule set's Context, and calls CreateFolder
 * or UploadFile. Both of those validate names with CheckName and resolve name clashes through the
 * overwrite mode and a Renamer. Ids and paths are normalised by CheckId, which turns the root into
 * "", and by CheckPath, which adds leading and trailing slashes, before they are joined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DrareNo.Base;

namespace DrareNo.DropBox
{
    internal class Wrapper : OAuthWebWrapper
    {
        /// <summary>
        /// Resolved once per process through OAuthBrokerDelegate.GetUrl. Calls that send or receive
        /// raw file bytes use this base with a full address, while PostApiContent calls pass only a
        /// relative route such as "/files/list_folder".
        /// </summary>
        private static readonly string ContentApiEndpoint = DropBox.OAuthBrokerDelegate.GetUrl("https://content.dropboxapi.com/2");

        public override string GetProxyUrl()
        {
            return "https://api.dropbox.com";
        }


        public Wrapper(ConfigBase config)
            : base(config)
        {
            // Default object type. GetParameter("configuration") omits the type attribute while it
            // is still "Document", so a saved configuration at defaults restores this value.
            ObjectType = "Document";
        }

        public override bool SetParameter(string label, string value)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.SetParameter:: \"" + label + "\"");
            return base.SetParameter(label, value);
        }

        public override string GetParameter(string label)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.GetParameter:: \"" + label + "\"");
            // Every unmatched case falls back to the empty string: null or empty labels, and
            // "overwrite." suffixes other than folder or document, which then match neither later
            // branch.
            string str = "";
            if (string.IsNullOrEmpty(label))
                return str;
            // Lowercasing here makes the prefix test case-insensitive. "overwrite." is ten
            // characters long, so Substring(10) leaves the part after the dot; for example
            // "Overwrite.Folder" gives "folder".
            label = label.ToLower();
            if (label.StartsWith("overwrite."))
            {
                string str2 = label.Substring(10);
                if (string.IsNullOrEmpty(str2))
                    return str;
                if (str2.ToLower().Equals("folder"))
                {
                    // Folder rules and document rules accept different sets of overwrite values,
                    // each returned as a semicolon-separated list.
                    return new StringBuilder().Append("0;").Append("1;").Append("2").ToString();
                }
                if (str2.ToLower().Equals("document"))
                {
                    return new StringBuilder().Append("0;").Append("1;").Append("2;").Append("3;").Append("6").ToString();
                }
            }
            if ("descriptor".Equals(label, StringComparison.InvariantCultureIgnoreCase))
            {
                // Lists the setup steps in order: connection, node, and an optional objectType.
                str = str + "<descriptor>";
                str = str + "<step name=\"connection\">";

                str = str + "</step>";
                str = str + "<step name=\"node\"/>";
                str = str + "<step name=\"objectType\" optional=\"true\"/>";
                str = str + "</descriptor>";
            }
            if ("configuration".Equals(label, StringComparison.InvariantCultureIgnoreCase))
            {
                // Builds the saved configuration as one XML string: a single "(Default)"
                // connection holding a "(Default)" ruleset with one rule. Most attributes are
                // written only when they hold a value.
                str = str + "<config target=\"DrareNo.DropBox.dll\">";
                str = str + "<connection name=\"(Default)\"";
                if (!string.IsNullOrEmpty(base.ProxyHost))
                    str = str + " proxyHost=\"" + base.ProxyHost + "\"";
                if (!string.IsNullOrEmpty(base.ProxyHost))
                    str = str + string.Format(" proxyPort=\"{0}\"", base.ProxyPort);
                if (!base.ProxyBypass)
                    str = str + string.Format(" proxyBypass=\"{0}\"", Convert.ToString(base.ProxyBypass));
                if (!string.IsNullOrEmpty(base.ProxyBypassList))
                    str = str + " proxyBypassList=\"" + base.ProxyBypassList + "\"";
                if (!string.IsNullOrEmpty(OauthPath))
                    str = str + " oauthPath=\"" + OauthPath + "\"";
                if (!string.IsNullOrEmpty(OauthUser))
                    str = str + " oauthUser=\"" + OauthUser + "\"";
                // The app key and secret are the only values passed through Crypto.Encrypt; every
                // other attribute is written as plain text.
                if (!string.IsNullOrEmpty(OauthAppKey))
                    str = str + " oauthAppKey=\"" + Crypto.Encrypt(OauthAppKey) + "\"";
                if (!string.IsNullOrEmpty(OauthAppSecret))
                    str = str + " oauthAppSecret=\"" + Crypto.Encrypt(OauthAppSecret) + "\"";
                if (!string.IsNullOrEmpty(OauthCallback))
                    str = str + " oauthCallback=\"" + OauthCallback + "\"";
                
               
                str = str + ">";
                str = str + "<ruleset name=\"(Default)\">";
                str = str + "<rule";
                if (!string.IsNullOrEmpty(Node))
                    str = str + " path=\"" + Node + "\"";
                // Name and type are written only when they differ from their defaults, "name" and
                // "Document" compared ignoring case. A rule at defaults therefore serializes with
                // at most path and overwrite.
                if (!ObjectName.Equals("name", StringComparison.InvariantCultureIgnoreCase))
                    str = str + " name=\"" + ObjectName + "\"";
                if (!ObjectType.Equals("Document", StringComparison.InvariantCultureIgnoreCase))
                    str = str + " type=\"" + ObjectType + "\"";

                if (!string.IsNullOrEmpty(Overwrite))
                    str = str + " overwrite=\"" + Overwrite + "\"";

              
                str = str + "/>";
                str = str + "</ruleset>";
                str = str + "</connection>";
                str = str + "</config>";
            }
            return str;
        }

        /// <summary>
        /// Per-rule-set state for AddObject. CurrentNode is the folder path the next rule works in,
        /// with "" standing for the root.
        /// </summary>
        public class Context
        {
            public string CurrentNode = "";
        }

        public class UserLogin
        {
            public string Token { get; set; }

            public string Secret { get; set; }
        }

        public class DropBoxFile
        {
            public bool ThumbExists { get; set; }

            public int Bytes { get; set; }

            public string Modified { get; set; }

            public string Path { get; set; }

            public bool IsDir { get; set; }

            public string Size { get; set; }

            public string Root { get; set; }

            public string Icon { get; set; }

            public List<DropBoxFile> Contents { get; set; }
        }

        private OAuthBrokerDelegateBase _oauthBrokerDelegate;
        /// <summary>
        /// Created on first access and cached for the wrapper's lifetime, so OauthAppKey,
        /// OauthAppSecret or OauthCallback set after that first use do not change it. The built-in
        /// key pair is used when either configured value is empty. A configured callback replaces
        /// the delegate's default callback.
        /// </summary>
        protected override OAuthBrokerDelegateBase OAuthBrokerDelegate
        {
            get
            {
                if (_oauthBrokerDelegate == null)
                {
                    _oauthBrokerDelegate = string.IsNullOrEmpty(OauthAppKey) || string.IsNullOrEmpty(OauthAppSecret)
                        ? new OAuthBrokerDelegate("YOUR_APP_KEY", "YOUR_APP_SECRET", "http://localhost:8692/oauth/")
                        : new OAuthBrokerDelegate(OauthAppKey, OauthAppSecret, "http://localhost:8692/oauth/");
                    if (!string.IsNullOrEmpty(OauthCallback))
                        _oauthBrokerDelegate.Callback = OauthCallback;
                }
                return _oauthBrokerDelegate;
            }
        }

        /// <summary>
        /// Maps every form of the root to the empty string: null, "" and "/" all end as "", while
        /// any other id, such as "/a", is kept unchanged. AddObject relies on this so that a root
        /// folder never yields a double slash when a name is joined to it.
        /// </summary>
        private static void CheckId(ref string id)
        {
            id = string.IsNullOrEmpty(id) ? "/" : id;
            id = id == "/" ? "" : id;
        }

        /// <summary>
        /// Guarantees a leading and a trailing slash, so a name can be appended directly. "a"
        /// becomes "/a/", "/a" becomes "/a/", and "" becomes "/".
        /// </summary>
        private static void CheckPath(ref string path)
        {
            if (!path.StartsWith("/")) path = "/" + path;
            if (!path.EndsWith("/")) path += "/";
        }

        public override List<string> GetLogins()
        {
            return OAuthBroker.GetLogins(null, "dropbox");
        }

        /// <summary>
        /// Walks a slash-separated path from the root, making one GetNodes call per segment. Names
        /// are matched case-sensitively and the first match wins. Returns the id of the last
        /// matched entry, or "" when no segment matched.
        /// </summary>
        private string GetIdForPath(string path)
        {
            if (path.StartsWith("/")) path = path.Substring(1);
            var paths = path.Split('/');
            var id = "";
            foreach (var p in paths)
            {
                var nodes = GetNodes(id);
                foreach (var n in nodes)
                {
                    if (n.Name.Equals(p))
                    {
                        id = n.Id;
                        break;
                    }
                }
            }
            return id;
        }

        /// <summary>
        /// Lists the direct entries of a folder, one request per page, following the returned
        /// cursor until HasMore is false. Files are skipped when ShowFiles is off, so a folder-only
        /// tree can be browsed. ParentId is the normalised id, so children of the root get ParentId
        /// "".
        /// </summary>
        public override List<Node> GetNodes(string id)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.GetNodes:: \"" + id + "\"");
            var nodes = new List<Node>();
            if (!Connect())
                return nodes;
            CheckId(ref id);

            var result = JsonHelper.FromJson<DropboxHelper.ListFolderResult>(OAuthBroker.PostApiContent("/files/list_folder", JsonHelper.ToJson(new DropboxHelper.ListFolderArg{Path = id})));
            // Keeps only folder and file entries of the first page.
            result.Entries.RemoveAll(e => e.Tag != "folder" && e.Tag != "file");
            while (true)
            {
                foreach (var m in result.Entries)
                {
                    if (m.Tag == "file" && !ShowFiles)
                        continue;

                    // Tag "folder" maps to Folder, "file" maps to Document, and any other tag maps
                    // to Deleted.
                    var node = new Node
                    {
                        Id = m.Id,
                        Name = m.Name,
                        Path = m.PathDisplay,
                        Type = m.Tag == "folder" ? "Folder" : m.Tag == "file" ? "Document" : "Deleted",
                        ParentId = id
                    };

                    nodes.Add(node);
                }
                if (result.HasMore)
                    result = JsonHelper.FromJson<DropboxHelper.ListFolderResult>(OAuthBroker.PostApiContent("/files/list_folder/continue", JsonHelper.ToJson(new DropboxHelper.ListFolderContinueArg { Cursor = result.Cursor })));
                else
                    break;
            }
            return nodes;
        }

        /// <summary>
        /// Reports files changed since the timestamp stored in the DiffPath file, then stores the
        /// newest modification time seen, so consecutive calls return only newer files. Without a
        /// DiffPath nothing is read, written or returned. When the file does not exist yet, the
        /// start is DateTime.MinValue and every file is reported.
        /// </summary>
        public override List<Node> Diff(string id)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.Diff:: \"" + id + "\"");
            var nodes = new List<Node>();
            if (!Connect())
                return nodes;
            var last = DateTime.MinValue;
            if (string.IsNullOrEmpty(DiffPath))
                return nodes;
            if (File.Exists(DiffPath))
            {
                var s = File.ReadAllText(DiffPath);
                last = DateTime.Parse(s);
            }
            last = Diff(id, ref nodes, last);
            // Rewritten even when nothing newer was found; in that case it keeps the previous
            // timestamp. Milliseconds are included in the format so the next strict comparison
            // keeps that precision.
            File.WriteAllText(DiffPath, last.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
            return nodes;
        }

        /// <summary>
        /// Collects the files of folder id whose ServerModified is strictly later than last, and
        /// returns the latest such time, or last when none is newer. For example, with last at
        /// 10:00:00.000 and files at 09:59, 10:00 and 10:05, only the 10:05 file is added and 10:05
        /// is returned. Uses the same cursor paging as GetNodes.
        /// </summary>
        private DateTime Diff(string id, ref List<Node> nodes, DateTime last)
        {
            var next = last;

            CheckId(ref id);
            var result = JsonHelper.FromJson<DropboxHelper.ListFolderFilesResult>(OAuthBroker.PostApiContent("/files/list_folder", JsonHelper.ToJson(new DropboxHelper.ListFolderArg { Path = id })));
            result.Entries.RemoveAll(e => e.Tag != "file");
            while (true)
            {
                foreach (var m in result.Entries)
                {
                    var modified = DateTime.Parse(m.ServerModified);
                    if (modified <= last)
                        continue;
                    if (modified > next)
                        next = modified;

                    var node = new Node
                    {
                        Id = m.Id,
                        Name = m.Name,
                        Path = m.PathDisplay,
                        Type = "Document"
                    };
                    nodes.Add(node);
                }
                if (result.HasMore)
                    result = JsonHelper.FromJson<DropboxHelper.ListFolderFilesResult>(OAuthBroker.PostApiContent("/files/list_folder/continue", JsonHelper.ToJson(new DropboxHelper.ListFolderContinueArg { Cursor = result.Cursor })));
                else
                    break;
            }
            return next;
        }

        /// <summary>
        /// Returns the same two types, Document and Folder, whatever the id, or an empty list when
        /// Connect fails.
        /// </summary>
        public override List<ObjectType> GetObjectTypes(string id)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.GetObjectTypes:: \"" + id + "\"");
            if (!Connect())
                return new List<ObjectType>();
            var objectTypes = new List<ObjectType>();
            objectTypes.Add(new ObjectType
            {
                Id = "Document",
                Name = "Document",
                Model = "Document"
            });
            objectTypes.Add(new ObjectType
            {
                Id = "Folder",
                Name = "Folder",
                Model = "Folder"
            });

            return objectTypes;
        }

        public override bool AddObject<T>(T ruleSetBase, Evaluator evaluator, Dictionary<string, string> fields, IEnumerable<string> files)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.AddObject::");
            // Cast the ruleset base back to this specific ruleset type
            var ruleSet = ruleSetBase as Config.RuleSet;
            // Ensure the files argument is a list, converting it to one if someone tries to pass in an alternate collection type (e.g. dictionary)
            var enumerable = files as IList<string> ?? files.ToList();

            // The cast above yields null for any other rule set type, so such input stops here
            // before any request is made.
            if (ruleSet == null)
                throw new ICException(ErrorCode.UnknownError, "Internal error", "Provided ruleset is incompatible");

            // Rules run in order and share ruleSet.Context.CurrentNode. A rule with a Path resets
            // it, and a Folder rule moves it into the folder it created. Later rules without a
            // Path then work inside that folder.
            foreach (var baseRule in ruleSet.Rules)
            {
                // Cast the rule base back to this specific rule type
                var rule = (Config.Rule)baseRule;

                if (!string.IsNullOrEmpty(rule.Path))
                    ruleSet.Context.CurrentNode = rule.Path;

                // Normalises the root to "", so the join below yields "/Reports" rather than
                // "//Reports" for a folder made at the root.
                CheckId(ref ruleSet.Context.CurrentNode);
                if (rule.ObjectType.Equals("Folder", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The name is a template evaluated against fields and the variables set here;
                    // folders default to the template "name". The file variables are cleared so
                    // that values from a previous document rule do not leak into folder names.
                    var objName = string.IsNullOrEmpty(rule.Name) ? "name" : rule.Name;
                    evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
                    evaluator.Variables["filename"] = "";
                    evaluator.Variables["filepath"] = "";
                    evaluator.Variables["extension"] = "";



                    objName = evaluator.Evaluate(objName, fields);

                    // Example: with CurrentNode "" and an evaluated name "Reports", CreateFolder
                    // normalises the path to "/", creates "/Reports" and returns "Reports", and
                    // CurrentNode becomes "/Reports".
                    objName = CreateFolder(ruleSet.Context.CurrentNode, objName, rule.Overwrite);

                    // CurrentNode uses the name the folder was created under, which Rename may
                    // have changed.
                    ruleSet.Context.CurrentNode = ruleSet.Context.CurrentNode + "/" + objName;

                    // The counter belongs to the rule and advances once per folder created here,
                    // or once per file in the document branch.
                    rule.Counter++;

                }
                else
                {
                    // Every file passed to the call is uploaded into the same current folder under
                    // this rule. The default template "filename" keeps the local file name.
                    foreach (var f in enumerable)
                    {
                        var objName = string.IsNullOrEmpty(rule.Name) ? "filename" : rule.Name;
                        evaluator.Variables["counter"] = string.Format("{0}", rule.Counter);
                        evaluator.Variables["filename"] = Path.GetFileName(f);
                        evaluator.Variables["filepath"] = Path.GetFullPath(f);
                        evaluator.Variables["extension"] = GetFileExtension(f);

                        objName = evaluator.Evaluate(objName, fields);

                        UploadFile(ruleSet.Context.CurrentNode, objName, rule.Overwrite, new FileInfo(f));
                        // The second trace is a web link to the folder: the fixed home prefix
                        // followed by CurrentNode without its leading slash. For example,
                        // "/Invoices/North" gives the prefix plus "Invoices/North"; the root keeps
                        // the bare prefix.
                        var currentStep = "https://www.dropbox.com/home/";
                        if (!string.IsNullOrEmpty(ruleSet.Context.CurrentNode) &&
                            !ruleSet.Context.CurrentNode.Equals("/"))
                            currentStep = currentStep + (ruleSet.Context.CurrentNode.StartsWith("/")
                                              ? ruleSet.Context.CurrentNode.Substring(1)
                                              : ruleSet.Context.CurrentNode);
                        Config.SaveTrace(ruleSet.Id, rule.Id, objName);
                        Config.SaveTrace(0, 0, currentStep);

                        rule.Counter++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects names that cannot be stored, throwing ICException before any request is sent.
        /// The length limit covers the normalised folder path plus the name. For path "docs",
        /// "/docs/" takes 6 characters, which leaves at most 212 for the name before the 218 limit
        /// is exceeded.
        /// </summary>
        private void CheckName(string path, string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                throw new ICException(ErrorCode.FileInvalidFilename, "Invalid filename", "Object name is null or empty");
            }
            if (path == null)
            {
                throw new ICException(ErrorCode.FileInvalidFilename, "Invalid filename", "Path is null");
            }
            if (!path.StartsWith("/")) path = "/" + path;
            if (!path.EndsWith("/")) path = path + "/";
            if ((path + objectName).Length > 218)
            {
                throw new ICException(ErrorCode.FileNameTooLong, "Invalid filename", "Object name is too long");
            }
            if ((objectName.Contains("/") ||
                 objectName.Contains("\\") ||
                 objectName.Contains("<") ||
                 objectName.Contains(">") ||
                 objectName.Contains(":") ||
                 objectName.Contains("\"") ||
                 objectName.Contains("|") ||
                 objectName.Contains("?")) ||
                objectName.Contains("*"))
            {
                throw new ICException(ErrorCode.FileInvalidFilename, "Invalid filename", "Object name cannot contain one of the following characters: '/', '\\', '<', '>', ':', '\"', '|', '?', '*'");
            }
            if (objectName.EndsWith(".") || objectName.EndsWith(" "))
            {
                throw new ICException(ErrorCode.FileInvalidFilename, "Invalid filename", "Object name cannot end with eiher '.' or ' '");
            }
            // Windows reserved device names are rejected only as the whole name, so "con.txt"
            // passes this check.
            switch (objectName.ToLower())
            {
                case "con":
                case "prn":
                case "aux":
                case "nul":
                case "com1":
                case "com2":
                case "com3":
                case "com4":
                case "com5":
                case "com6":
                case "com7":
                case "com8":
                case "com9":
                case "lpt1":
                case "lpt2":
                case "lpt3":
                case "lpt4":
                case "lpt5":
                case "lpt6":
                case "lpt7":
                case "lpt8":
                case "lpt9":
                    throw new ICException(ErrorCode.FileInvalidFilename, "Invalid filename", "Invalid object name: " + objectName);
            }
            // A fixed list of special file names, compared ignoring case.
            switch (objectName.ToLower())
            {
                case "desktop.ini":
                case "thumbs.db":
                case ".ds_store":
                case "icon\\r":
                case ".dropbox":
                case ".dropbox.attr":
                    throw new ICException(ErrorCode.FileInvalidFilename, "Invalid filename", "Invalid object name: " + objectName);
            }
            // Temporary-file patterns: a "~" start with a ".tmp" ending, or a "~$" or ".~" start.
            // For example, "~$report.docx" is rejected.
            if ((objectName.StartsWith("~") && objectName.ToLower().EndsWith(".tmp")) ||
                objectName.StartsWith("~$") ||
                objectName.StartsWith(".~"))
            {
                throw new ICException(ErrorCode.FileInvalidFilename, "Invalid filename", "Invalid object name: " + objectName);
            }
        }

        /// <summary>
        /// Resolves an id to its display path. An empty id means the root "/"; otherwise the result
        /// is GetNode's Path, or "" when GetNode returns null. Any failure inside the lookup is
        /// logged and rethrown as an UnknownError ICException that wraps the original exception.
        /// </summary>
        public override string GetPath(string id)
        {
            var path = "";
            if (!Connect())
                return string.Empty;
            if (string.IsNullOrEmpty(id))
            {
                path = "/";
            }
            else
            {
                try
                {
                    var node = GetNode(id);
                    if (node != null)
                    {
                        path = node.Path;
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceException(ex);
                    throw new ICException(ErrorCode.UnknownError, "Internal error", ex);
                }
            }
            return path;
        }

        public override Node GetNode(string id)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.GetNode:: \"" + id + "\"");
            if (!Connect())
                return new Node();

            // After normalisation, an id containing "/" is treated as a path and resolved folder
            // by folder. The root gets a synthetic "All Files" node without a request.
            CheckId(ref id);
            if (id.Contains("/"))
                return GetNodeFromPath("", id);
            if (string.IsNullOrEmpty(id))
                return new Node
                {
                    Id = "",
                    Name = "All Files",
                    Path = "/",
                    Type = "Folder",
                    IsRoot = true
                };
            // Any other id takes one get_metadata request, plus a second one when the item has a
            // parent folder.
            var result = JsonHelper.FromJson<DropboxHelper.Metadata>(
                OAuthBroker.PostApiContent("/files/get_metadata", JsonHelper.ToJson(new DropboxHelper.GetMetadataArg { Path = id })));
            var parentId = "";
            // Skipping the leading slash tells top-level items from nested ones. "/a/b.txt" gives
            // "a/b.txt", which still has a slash, so the parent path is "/a" (everything before
            // the last slash) and its id is fetched. "/b.txt" keeps ParentId "", the root id.
            if (result.PathLower.Substring(1).Contains("/"))
            {
                var index = result.PathLower.LastIndexOf("/", StringComparison.Ordinal);
                var parentPath = result.PathLower.Substring(0, index);
                var parentResult = JsonHelper.FromJson<DropboxHelper.Metadata>(OAuthBroker.PostApiContent("/files/get_metadata", JsonHelper.ToJson(new DropboxHelper.GetMetadataArg { Path = parentPath })));
                parentId = parentResult.Id;
            }
            return new Node
            {
                Id = result.Id,
                Name = result.Name,
                Path = result.PathDisplay,
                Type = result.Tag == "folder" ? "Folder" : result.Tag == "file" ? "Document" : "Deleted",
                ParentId = parentId
            };
        }

        /// <summary>
        /// The id is sent as the path without CheckId. Success is reported by whether the broker
        /// returned a non-null response.
        /// </summary>
        public override bool Delete(string id)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.Delete:: \"" + id + "\"");
            if (!Connect())
                return false;
            var response = OAuthBroker.PostApiContent("/files/delete", JsonHelper.ToJson(new DropboxHelper.DeleteArg { Path = id }));
            return response != null;
        }

        /// <summary>
        /// Resolves a path one segment per call. It splits off the first segment, lists the
        /// children of id and, on a case-insensitive name match, recurses with that child's id and
        /// the rest of the path. For "/a/b/c" it looks for "a" at the root, then for "b/c" inside
        /// "a", then for "c" inside "b", taking the first matching child at each level. When a
        /// segment has no match the result is an empty Node, not null.
        /// </summary>
        private Node GetNodeFromPath(string id, string path)
        {
            CheckId(ref id);
            if (path.StartsWith("/")) path = path.Substring(1);
            var name = path;
            var index = path.IndexOf("/", StringComparison.Ordinal);
            if (index > -1)
            {
                name = path.Substring(0, index);
                path = path.Substring(index + 1);
            }
            else
                path = "";
            var nodes = GetNodes(id);
            foreach (var n in nodes)
            {
                if (!name.Equals(n.Name, StringComparison.InvariantCultureIgnoreCase)) continue;
                return !string.IsNullOrEmpty(path) ? GetNodeFromPath(n.Id, path) : n;
            }
            return new Node();
        }

        /// <summary>
        /// Creates path/objectName, and on HTTP 409 applies the overwrite rule. With Rename it
        /// keeps asking the renamer for new names until creation succeeds. Autorename is off so
        /// that conflicts reach this code instead of being resolved on the server. Returns the
        /// name the folder has.
        /// </summary>
        private string CreateFolder(string path, string objectName, ConfigBase.OverWrite overwrite)
        {
            CheckPath(ref path);

            // The renamer derives alternative names from the requested name and is consulted only
            // after a conflict.
            var renamer = Renamer.Init(objectName);
            var nameToCreate = objectName;

            while (true)
            {
                var fullPath = path + nameToCreate;
                // Each candidate is validated, so a renamed name that breaks a rule throws instead
                // of being sent.
                CheckName(path, nameToCreate);

                var res = OAuthBroker.PostApiStatus("/files/create_folder", JsonHelper.ToJson(new DropboxHelper.CreateFolderArg {Path = fullPath, Autorename = false}));

                // Only a 409 reply enters the overwrite handling; every other reply returns the
                // current name. Overwrite modes without a case below also leave the switch and
                // return the current name.
                if (res == HttpStatusCode.Conflict)
                {
                    switch (overwrite)
                    {
                        case ConfigBase.OverWrite.Never:
                            throw new ICException(ErrorCode.NodeFolderExists, "Folder already exists", "Folder already exists: " + nameToCreate + " -> Cannot be created");

                        case ConfigBase.OverWrite.Ignore:
                            Config.Debug("Folder already exists: " + nameToCreate + " -> Creation ignored", null);
                            return nameToCreate;

                        case ConfigBase.OverWrite.Rename:
                            Config.Debug("Folder already exists: " + nameToCreate + " -> Rename", null);
                            nameToCreate = renamer.Next();
                            continue;

                        case ConfigBase.OverWrite.Update:
                            throw new ICException(ErrorCode.NodeFolderExists, "Folder already exists", "Folder already exists: " + nameToCreate + " -> Cannot be updated");

                    }
                }
                return nameToCreate;
            }
        }

        private static string ToSafeJson(string json)
        {
            var result = new StringBuilder();
            foreach (var c in json.ToCharArray())
            {
                result.Append(c > 127 ? string.Format("\\u{0:x4}", (int) c) : c.ToString());
            }
            return result.ToString();
        }

        /// <summary>
        /// Uploads a local file to path/objectName, looping until the upload succeeds, the
        /// overwrite rule ends it, or an error is thrown. The write mode starts as Add with no rev,
        /// so an existing file is reported as a clash rather than replaced. Files up to 10 MiB
        /// (10,485,760 bytes) go in one request; larger ones use an upload session.
        /// </summary>
        private void UploadFile(string path, string objectName, ConfigBase.OverWrite overwrite, FileInfo localFile)
        {
            CheckPath(ref path);
            var nameToUpload = objectName;
            var renamer = Renamer.Init(objectName);
            var writeMode = DropboxHelper.CommitInfo.WriteMode.Mode.Add;
            string rev = null;
            while (true)
            {
                CheckName(path, nameToUpload);
                var fullPath = path + nameToUpload;

                var fileLength = localFile.Length;
                if (fileLength <= 10*1024*1024)
                {
                    // GetInstance returns the commit type for the current mode. The casts below
                    // select the matching concrete type, so each mode is serialized as its own
                    // type.
                    var info = DropboxHelper.CommitInfo.GetInstance(writeMode, rev);
                    info.Path = fullPath;
                    // Autorename is off so that a clash comes back as an error for the overwrite
                    // rule instead of being resolved on the server.
                    info.Autorename = false;
                    
                    var jObjString = writeMode == DropboxHelper.CommitInfo.WriteMode.Mode.Add
                        ? JsonHelper.ToJson((DropboxHelper.AddCommitInfo) info)
                        : writeMode == DropboxHelper.CommitInfo.WriteMode.Mode.Overwrite
                            ? JsonHelper.ToJson((DropboxHelper.OverwriteCommitInfo) info)
                            : JsonHelper.ToJson((DropboxHelper.UpdateCommitInfo) info);
                    try
                    {
                        // The whole file is read into memory and sent in one request, with the
                        // commit info in the Dropbox-API-Arg header.
                        var result = JsonHelper.FromJson<DropboxHelper.FileMetadata>(OAuthBroker.PostStringContent($"{ContentApiEndpoint}/files/upload",
                            File.ReadAllBytes(localFile.FullName),
                            new Dictionary<string, string> { { "Dropbox-API-Arg", ToSafeJson(jObjString) } }));
                        // Get the shared URL and pass that through instead of just the ID; it is only
                        // a trace, so failing to get it does not fail the upload.
                        try
                        {
                            var metadata = JsonHelper.FromJson<DropboxHelper.SharedFileMetadata>(OAuthBroker.PostApiContent("/sharing/get_file_metadata",
                                JsonHelper.ToJson(new DropboxHelper.GetFileMetadataArg { File = result.Id })));
                            if (!string.IsNullOrEmpty(metadata?.PreviewUrl))
                                Config.SaveTrace(0, 0, metadata.PreviewUrl);
                        }
                        catch (Exception ex)
                        {
                            Logger.TraceException(ex);
                        }
                        return;
                    }
                    catch (ICException icex)
                    {
                        // The single-request upload reports a name clash (HTTP 409) as AlreadyExists.
                        // Only that code falls through to the overwrite handling below; any other
                        // error propagates.
                        if (icex.Code != ErrorCode.AlreadyExists) throw;
                    }
                }
                else
                {
                    // Upload session: start sends the first 10 MiB read and returns a session id.
                    // Each append sends the next read at the running offset. Finish sends one more
                    // read from the same reader, with a cursor offset equal to the file's full
                    // length, and commits using the same kind of commit info as the single
                    // request.
                    using (var fs = new FileStream(localFile.FullName, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new BinaryReader(fs))
                        {
                            var startResult =
                                JsonHelper.FromJson<DropboxHelper.UploadSessionStartResult>(
                                    OAuthBroker.PostStringContent($"{ContentApiEndpoint}/files/upload_session/start", reader.ReadBytes(10*1024*1024)
                                        , new Dictionary<string, string>
                                        {
                                            {
                                                "Dropbox-API-Arg",
                                                JsonHelper.ToJson(new DropboxHelper.UploadSessionStartArg { Close = false })
                                            }
                                        }));

                            var sessionId = startResult.SessionId;
                            // Counts the bytes already sent in the session, starting just after
                            // the first chunk.
                            long offset = 10*1024*1024;

                            do
                            {
                                OAuthBroker.Post($"{ContentApiEndpoint}/files/upload_session/append_v2",
                                    reader.ReadBytes(10*1024*1024)
                                    , new Dictionary<string, string>
                                    {
                                        {
                                            "Dropbox-API-Arg", JsonHelper.ToJson(new DropboxHelper.UploadSessionAppendArg
                                            {
                                                Cursor = new DropboxHelper.UploadSessionCursor { SessionId = sessionId, Offset = offset },
                                                Close = false
                                            })
                                        }
                                    });
                                offset = offset + 10*1024*1024;
                                fileLength = fileLength - 10*1024*1024;
                            } while (fileLength > 10*1024*1024);

                            var info = DropboxHelper.CommitInfo.GetInstance(writeMode, rev);
                            info.Path = fullPath;
                            info.Autorename = false;

                            // The finish argument type follows the write mode in the same way as
                            // the single-request commit info.
                            var finishArg = writeMode == DropboxHelper.CommitInfo.WriteMode.Mode.Add
                                ? new DropboxHelper.AddUploadSessionFinishArg
                                {
                                    Cursor = new DropboxHelper.UploadSessionCursor { SessionId = sessionId, Offset = (long)localFile.Length },
                                    Commit = (DropboxHelper.AddCommitInfo)info
                                }
                                : writeMode == DropboxHelper.CommitInfo.WriteMode.Mode.Overwrite
                                    ? new DropboxHelper.OverwriteUploadSessionFinishArg
                                    {
                                        Cursor = new DropboxHelper.UploadSessionCursor { SessionId = sessionId, Offset = (long)localFile.Length },
                                        Commit = (DropboxHelper.OverwriteCommitInfo)info
                                    }
                                    : (DropboxHelper.UploadSessionFinishArg)new DropboxHelper.UpdateUploadSessionFinishArg
                                    {
                                        Cursor = new DropboxHelper.UploadSessionCursor { SessionId = sessionId, Offset = (long)localFile.Length },
                                        Commit = (DropboxHelper.UpdateCommitInfo)info
                                    };
                            
                            var jObjString = writeMode == DropboxHelper.CommitInfo.WriteMode.Mode.Add
                                ? JsonHelper.ToJson((DropboxHelper.AddUploadSessionFinishArg)finishArg)
                                : writeMode == DropboxHelper.CommitInfo.WriteMode.Mode.Overwrite
                                    ? JsonHelper.ToJson((DropboxHelper.OverwriteUploadSessionFinishArg)finishArg)
                                    : JsonHelper.ToJson((DropboxHelper.UpdateUploadSessionFinishArg)finishArg);
                            
                            var status =
                                OAuthBroker.PostStatus($"{ContentApiEndpoint}/files/upload_session/finish",
                                    reader.ReadBytes((int) fileLength)
                                    , new Dictionary<string, string>
                                    {
                                        {
                                            "Dropbox-API-Arg", ToSafeJson(jObjString)
                                        }
                                    });
                            // OK ends the upload. A 409 conflict falls through to the overwrite
                            // handling below, and any other status throws UnknownError.
                            if (status == HttpStatusCode.OK)
                            {
                                return;
                            }
                            if (status != HttpStatusCode.Conflict)
                            {
                                throw new ICException(ErrorCode.UnknownError, "REST request failed", $"REST request failed : {status}");
                            }
                        }
                    }
                }

                // This is reached only after a name clash. Rename (and Duplicate) retries the loop
                // with the next candidate name. Update fetches the existing file's rev and retries
                // in Update mode against the same path. Ignore returns without uploading, and Never
                // and any other mode throw.
                switch (overwrite)
                {
                    case ConfigBase.OverWrite.Never:
                    default:
                        throw new ICException(ErrorCode.NodeFolderExists, "File already exists",
                            "File already exists: " + nameToUpload + " -> Cannot be created");

                    case ConfigBase.OverWrite.Ignore:
                        Config.Debug("File already exists: " + nameToUpload + " -> Creation ignored", null);
                        return;

                    case ConfigBase.OverWrite.Rename:
                    case ConfigBase.OverWrite.Duplicate:
                        Config.Debug("File already exists: " + nameToUpload + " -> Rename", null);
                        // The next pass validates this candidate with CheckName before it is sent.
                        nameToUpload = renamer.Next();
                        break;

                    case ConfigBase.OverWrite.Update:
                        Config.Debug("File already exists: " + nameToUpload + " -> Update", null);
                        // Looks up the existing file's rev so the next pass commits in Update mode
                        // against that revision. When the lookup returns no id, rev keeps its
                        // previous value but the mode still changes.
                        var metadata = JsonHelper.FromJson<DropboxHelper.FileMetadata>(OAuthBroker.PostApiContent("/files/get_metadata",
                            JsonHelper.ToJson(new DropboxHelper.GetMetadataArg { Path = fullPath, IncludeMediaInfo = false, IncludeDeleted = false, IncludeHasExplicitSharedMembers = false })));
                        if (!string.IsNullOrEmpty(metadata?.Id))
                            rev = metadata.Rev;
                        writeMode = DropboxHelper.CommitInfo.WriteMode.Mode.Update;
                        break;
                }
            }
        }

        /// <summary>
        /// Resolves id to its path through GetPath and uploads with Ignore. An existing file with
        /// the same name is left unchanged and the call still returns true.
        /// </summary>
        public override bool Upload(string id, string name, string type, string path)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.Upload:: \"" + id + "\" \"" + name + "\" \"" + type + "\" \"" + path + "\"");
            if (!Connect())
                return false;
            UploadFile(GetPath(id), name, ConfigBase.OverWrite.Ignore, new FileInfo(path));
            return true;
        }

        public override bool Download(string id, string target)
        {
            Logger.TraceVerbose("Dropbox.Wrapper.Download:: \"" + id + "\" \"" + target + "\"");
            if (!Connect())
                return false;

            // The downloaded bytes are written in a single call once the whole response is read,
            // over a truncated target.
            using (var fileStream = File.Create(target))
            {
                // The id is sent as the download path without CheckId. The argument header goes
                // through ToSafeJson, so non-ASCII characters in the id are escaped.
                var data = OAuthBroker.RequestStream($"{ContentApiEndpoint}/files/download"
                    , new Dictionary<string,string>
                    {
                        {
                            "Dropbox-API-Arg", ToSafeJson(JsonHelper.ToJson(new DropboxHelper.DownloadArg { Path = id }))
                        }
                    }, "POST");

                fileStream.Write(data, 0, data.Length);
            }
            Config.Debug("Download complete", null);
            return true;
        }
    }
}
