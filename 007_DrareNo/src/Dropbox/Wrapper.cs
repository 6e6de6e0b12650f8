/*
 * Connects the program to Dropbox through its HTTP API: browsing folders, resolving ids or paths
 * to nodes, reporting files changed since a saved time, creating folders, uploading, downloading
 * and deleting. Every public operation first awaits Prepare from the OAuth base class and returns
 * an empty or false result when that fails. Listing, metadata and folder calls go to
 * ApiEndpointUrl, and file bytes go to ContentApiEndpoint. AddObject drives the write path: for
 * each rule it resolves the current node to a Dropbox path, then calls CreateFolder or UploadFile.
 * Both of those check the name with CheckName first and then apply the Overwrite policy when the
 * target already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using DrareNo.Core.Connector;
using DrareNo.Core.Connector.Configuration;
using DrareNo.Core.Connector.Configuration.Model;
using DrareNo.Core.Model;
using DrareNo.Core.Model.Tools;
using DrareNo.Core.System;
using DrareNo.Core.Tools;
using System.Net;

namespace DrareNo.Dropbox
{
    /// <summary>
    /// Dropbox connector built on OAuthWrapper, which supplies Prepare, the configuration, the REST
    /// helper and the API base URL used by every request below.
    /// </summary>
    internal class Wrapper : OAuthWrapper
    {
        /// <summary>
        /// Host for calls that carry file bytes (upload, upload sessions, download). Calls that
        /// only exchange JSON use ApiEndpointUrl from the base class.
        /// </summary>
        const string ContentApiEndpoint = "https://content.dropboxapi.com/2/";

        #region Construction

        /// <summary>
        /// Cached broker, created on first read of OAuthBrokerDelegate and reused for the life of
        /// this wrapper.
        /// </summary>
        private IOAuthBrokerDelegate _oauthBrokerDelegate = null;

        public Wrapper(Config config) : base(config)
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Builds the broker lazily, so that configuration values are read only when authentication
        /// is first needed.
        /// </summary>
        protected override IOAuthBrokerDelegate OAuthBrokerDelegate
        {
            get
            {
                if (_oauthBrokerDelegate == null)
                {
                    // Both the key and the secret must be non-empty to use the configured pair; if
                    // either one is missing, the fixed literal pair in the else branch is used
                    // instead.
                    if (!string.IsNullOrEmpty(OauthAppKey) && !string.IsNullOrEmpty(OauthAppSecret))
                    {
                        _oauthBrokerDelegate = new OAuthBrokerDelegate(OauthAppKey, OauthAppSecret, "http://localhost:8692/oauth/");
                    }
                    else
                    {
                        _oauthBrokerDelegate = new OAuthBrokerDelegate("YOUR_APP_KEY", "YOUR_APP_SECRET", "http://localhost:8692/oauth/");
                    }

                    // A configured callback replaces the one passed to the constructor; an empty
                    // value keeps the constructor's callback.
                    if (!string.IsNullOrEmpty(OauthCallback))
                    {
                        _oauthBrokerDelegate.Callback = OauthCallback;
                    }
                    // Retrieve Tokens from config file
                    string atoken = Config.Connection.GetAttribute<string>("oauth_token", "");
                    // Missing attributes fall back to an empty token and an expiry of 0, and the
                    // broker gets them through SetTokens.
                    string rtoken = Connection.GetAttribute<string>("oauth_refresh_token", "");
                    long expires = Connection.GetAttribute<long>("expires_at", 0);
                    _oauthBrokerDelegate.SetTokens(atoken, rtoken, expires);
                }

                // Later calls return the same instance, so configuration changes made after the
                // first read do not reach the broker.
                return _oauthBrokerDelegate;
            }
        }

        #endregion

        #region Public Methods


        /// <summary>
        /// Maps null, empty and "/" to the empty string, which is the form the calls below use for
        /// the root. Any other id is left unchanged, so "id:x" stays "id:x" and "/a" stays "/a".
        /// </summary>
        private static void CheckId(ref string id)
        {
            id = string.IsNullOrEmpty(id) ? "/" : id;
            id = id == "/" ? "" : id;
        }

        /// <summary>
        /// Makes sure a folder path starts and ends with a slash, so that appending a name gives a
        /// full path. For example "docs" becomes "/docs/" and "" becomes "/".
        /// </summary>
        private static void CheckPath(ref string path)
        {
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            if (!path.EndsWith("/"))
            {
                path += "/";
            }
        }

        /// <summary>
        /// Lists the direct children of a folder, paging with the cursor until HasMore is false,
        /// and returns them sorted by name.
        /// </summary>
        public override async Task<List<Node>> GetNodes(string id)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.GetNodes:: \"{id}\"");
            var nodes = new List<Node>();
            if (!await Prepare())
            {
                return nodes;
            }
            // The id as the caller passed it, before CheckId runs, so each child's ParentId
            // matches what the caller used. For the root this may be null, "" or "/".
            var parentId = id;
            CheckId(ref id);
            var json = JsonHelper.ToJson(new DropboxHelper.ListFolderArg{Path=id});
            var listFolderResult = JsonHelper.FromJson<DropboxHelper.ListFolderResult>(await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "files/list_folder", json));
            // Only the first page is filtered here. Entries from continuation pages are not, so
            // the switch below maps any other tag to "Deleted".
            listFolderResult.Entries.RemoveAll(e => e.Tag != "folder" && e.Tag != "file");
            while (true)
            {
                foreach (var entry in listFolderResult.Entries)
                {
                    // Files are skipped when ShowFiles is false. Because GetNodeFromPath walks
                    // paths through this method, that setting also affects path lookups.
                    if (entry.Tag == "file" && !ShowFiles) continue;

                    nodes.Add(new Node
                    {
                        Id = entry.Id,
                        Name = entry.Name,
                        Path = entry.PathDisplay,
                        Type = entry.Tag switch
                        {
                            "folder" => "Folder",
                            "file" => "Document",
                            _ => "Deleted"
                        },
                        ParentId = parentId,
                    });
                }
                if (!listFolderResult.HasMore)
                {
                    break;
                }
                // Each further page is requested with the cursor returned by the previous page.
                json = JsonHelper.ToJson(new DropboxHelper.ListFolderContinueArg() { Cursor = listFolderResult.Cursor });
                listFolderResult = JsonHelper.FromJson<DropboxHelper.ListFolderResult>(await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "files/list_folder/continue", json));
            }
            
            // Sorting uses the default string ordering on Name and happens only after all pages
            // have been collected.
            return nodes.OrderBy(n=>n.Name).ToList();
        }

        /// <summary>
        /// Returns the files in the folder that were modified after the time stored in DiffPath,
        /// then stores the newest modification time seen so the next call reports only later
        /// changes.
        /// </summary>
        public override async Task<List<Node>> Diff(string id)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.Diff:: \"{id}\"");
            var nodes = new List<Node>();
            if (!await Prepare())
            {
                return nodes;
            }

            var last = DateTime.MinValue;
            // With no DiffPath configured, nothing is listed and nothing is written.
            if (string.IsNullOrEmpty(DiffPath))
            {
                return nodes;
            }
            // On the first run no file exists, so last stays at DateTime.MinValue and every file
            // in the folder counts as changed.
            if (File.Exists(DiffPath))
            {
                last = DateTime.Parse(await File.ReadAllTextAsync(DiffPath));
            }

            last = await Diff(id, nodes, last);

            // Written with millisecond precision and no offset; the DateTime.Parse above reads
            // this format back on the next call.
            await File.WriteAllTextAsync(DiffPath, last.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
            
            return nodes;
        }

        /// <summary>
        /// Pages through the folder listing and adds each file whose ServerModified is later than
        /// last. Returns the greatest time found, or last unchanged if none is later. For example,
        /// with last = 10:00 and files at 09:00, 10:30 and 11:00, it adds two nodes and returns
        /// 11:00.
        /// </summary>
        private async Task<DateTime> Diff(string id, List<Node> nodes, DateTime last)
        {
            var next = last;
            CheckId(ref id);
            var json = JsonHelper.ToJson(new DropboxHelper.ListFolderArg{Path=id});
            var listFolderResult = JsonHelper.FromJson<DropboxHelper.ListFolderFilesResult>(await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "files/list_folder", json));
            // Folders and other entries are dropped from the first page, so only files are
            // compared against last.
            listFolderResult.Entries.RemoveAll(e => e.Tag != "file");
            while (true)
            {
                foreach (var entry in listFolderResult.Entries)
                {
                    var modified = DateTime.Parse(entry.ServerModified);
                    // The comparison is strict, so a file whose time equals the stored value is
                    // not reported again.
                    if (modified <= last) continue;
                    if (modified > next) next = modified;
                    nodes.Add(new Node
                    {
                        Id = entry.Id,
                        Name = entry.Name,
                        Path = entry.PathDisplay,
                        Type = "Document"
                    });
                }
                if (!listFolderResult.HasMore)
                {
                    break;
                }
                json = JsonHelper.ToJson(new DropboxHelper.ListFolderContinueArg() { Cursor = listFolderResult.Cursor });
                listFolderResult = JsonHelper.FromJson<DropboxHelper.ListFolderFilesResult>(await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "files/list_folder/continue", json));
            }
            
            return next;
        }

        /// <summary>
        /// The id is not used. After Prepare succeeds, the same two types, Document and Folder, are
        /// returned.
        /// </summary>
        public override async Task<List<ObjectType>> GetObjectTypes(string id)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.GetObjectTypes:: \"{id}\"");
            if (!await Prepare())
            {
                return new List<ObjectType>();
            }

            return new List<ObjectType>
            {
                new ObjectType { Id = "Document", Name = "Document", Model = "Document" },
                new ObjectType { Id = "Folder", Name = "Folder", Model = "Folder" },
            };
        }

        /// <summary>
        /// Runs every rule of the rule set in order and carries ruleSet.Context.CurrentNode from
        /// one rule to the next. A Folder rule creates a folder and moves CurrentNode into it, and
        /// any other rule uploads the file into the current folder. Returns false as soon as an
        /// upload returns false, otherwise true.
        /// </summary>
        public override async Task<bool> AddObject(RuleSet ruleSet, Evaluator evaluator, Dictionary<string, string> fields, string file)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.AddObject::");
            
            foreach (Rule rule in ruleSet.Rules.Values)
            {
                var rulePath = rule.GetAttribute("path", "");
                var objectType = rule.GetAttribute<string>("type", null);
                var name = rule.GetAttribute("name", "");
                var overwrite = rule.GetAttribute("overwrite", Overwrite.None);
                // A rule with a path moves the context there; a rule without one keeps the folder
                // left by the previous rule.
                if (!string.IsNullOrEmpty(rulePath))
                {
                    ruleSet.Context.CurrentNode = rulePath;
                }
                // CurrentNode may hold a Dropbox id or a slash path, for example after a Folder
                // rule appended a name. GetPath resolves either form through GetNode.
                var id = (string)ruleSet.Context.CurrentNode;
                CheckId(ref id);
                var path = await GetPath(id);
                var dropboxPath = path;
                // The default expression is the literal "name" for folders; the file branch
                // replaces it with "filename". The evaluator turns either one into the final name.
                string objectName = string.IsNullOrEmpty(name) ? "name" : name;
                if (objectType != null && objectType.Equals("Folder", StringComparison.InvariantCultureIgnoreCase))
                {
                    // File variables are cleared so that a folder name expression cannot pick up
                    // values left over from an earlier file rule.
                    evaluator.Variables["filename"] = "";
                    evaluator.Variables["filepath"] = "";
                    evaluator.Variables["extension"] = "";
                    path = await evaluator.Evaluate(objectName, fields);
                    objectName = path;
                    // CreateFolder may return a different name when Overwrite.Rename is used, so
                    // the returned name is the one used to extend the path.
                    objectName = await CreateFolder(dropboxPath, objectName, overwrite);
                    // Appends the created name to the current path, for example "/docs/" plus
                    // "2024" gives "/docs/2024", so later rules place their output inside the new
                    // folder.
                    ruleSet.Context.CurrentNode = $"{((string)ruleSet.Context.CurrentNode)?.TrimEnd('/')}/{objectName}";
                }
                else
                {
                    objectName = string.IsNullOrEmpty(name) ? "filename" : name;
                    // These three variables let the name expression refer to the local file's
                    // name, full path and extension.
                    evaluator.Variables["filename"] = Path.GetFileName(file);
                    evaluator.Variables["filepath"] = Path.GetFullPath(file);
                    evaluator.Variables["extension"] = GetFileExtension(file);
                    path = await evaluator.Evaluate(objectName, fields);
                    objectName = path;
                    var res = await UploadFile(dropboxPath, objectName, overwrite, new FileInfo(file));
                    // UploadFile returns false under Overwrite.Ignore when the file already
                    // exists, so the remaining rules are not run in that case.
                    if (!res)
                    {
                        return false;
                    }
                    // Builds a web link to the current folder by appending CurrentNode without its
                    // leading slash. When CurrentNode is empty or "/", the link points at the home
                    // page.
                    var request = "https://www.dropbox.com/home/";

                    var last = ruleSet.Context.CurrentNode as string;
                    if (!string.IsNullOrEmpty(last) && !last.Equals("/"))
                    {
                        request += last.StartsWith("/") ? last.Substring(1, last.Length-1) : last;
                    }
                    // Records the uploaded name under this rule, then records the folder link with
                    // empty GUIDs.
                    Config.SaveTrace(ruleSet.Id, rule.Id, objectName);
                    Config.SaveTrace(Guid.Empty, Guid.Empty, request);
                }
            }


            return true;
        }

        /// <summary>
        /// Throws an ICException when a name cannot be created, so that CreateFolder and UploadFile
        /// fail before sending any request. It applies the Windows naming rules plus a few names
        /// that sync tools treat specially.
        /// </summary>
        private void CheckName(string path, string objectName)
        {
            // Follow Windows rules from https://docs.microsoft.com/en-gb/windows/win32/fileio/naming-a-file#naming-conventions
            if (string.IsNullOrEmpty(objectName))
            {
                throw new ICException(ErrorCode.InvalidFilename, "Invalid filename", "Object name is null or empty");
            }
            if (path == null)
            {
                throw new ICException(ErrorCode.InvalidFilename, "Invalid filename", "Path is null");
            }

            // The same normalisation as CheckPath, done on a local copy so that the length check
            // counts the leading and trailing slashes.
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            if (!path.EndsWith("/"))
            {
                path += "/";
            }

            // The limit covers the whole path. For example, "/a/" (3 characters) plus a
            // 216-character name gives 219 and is rejected.
            if ((path+objectName).Length > 218)
            {
                throw new ICException(ErrorCode.FilenameTooLong, "Invalid filename", "Object name is too long");
            }
            if (objectName.Contains("/") ||
                objectName.Contains("\\") ||
                objectName.Contains("<") ||
                objectName.Contains(">") ||
                objectName.Contains(":") ||
                objectName.Contains("\"") ||
                objectName.Contains("|") ||
                objectName.Contains("?") ||
                objectName.Contains("*"))
            {
                throw new ICException(ErrorCode.InvalidFilename, "Invalid filename", "Object name cannot contain one of the following characters: '/', '\\', '<', '>', ':', '\"', '|', '?', '*'");
            }

            // Windows strips a trailing dot or space, so such names are rejected here instead.
            if (objectName.EndsWith(".") || objectName.EndsWith(" "))
            {
                throw new ICException(ErrorCode.InvalidFilename, "Invalid filename", "Object name cannot end with either '.' or ' '");
            }

            // Only exact matches are rejected, ignoring case. "CON" fails, but "con.txt" and
            // "com10" pass.
            switch (objectName.ToLower())
            {
                case "con":
                case "prn":
                case "aux":
                case "nul":
                case "com1":
                case "lpt1":
                case "com2":
                case "lpt2":
                case "com3":
                case "lpt3":
                case "com4":
                case "lpt4":
                case "com5":
                case "lpt5":
                case "com6":
                case "lpt6":
                case "com7":
                case "lpt7":
                case "com8":
                case "lpt8":
                case "com9":
                case "lpt9":
                    throw new ICException(ErrorCode.InvalidFilename, "Invalid filename", $"Invalid object name: {objectName}");
            }

            // Names of system and sync metadata files are rejected, ignoring case.
            if (objectName.ToLower() == "desktop.ini" || objectName.ToLower() == "thumbs.db" ||
                objectName.ToLower() == ".ds_store" || objectName.ToLower() == "icon\\r" ||
                objectName.ToLower() == ".dropbox" || objectName.ToLower() == ".dropbox.attr")
            {
                throw new ICException(ErrorCode.InvalidFilename, "Invalid filename", $"Invalid object name: {objectName}");
            }

            // Rejects temporary files: names that start with "~" and end with ".tmp" (for example
            // "~abc.TMP"), and any name starting with "~$" or ".~".
            if (objectName.ToLower().StartsWith("~") && objectName.ToLower().EndsWith(".tmp")
                || objectName.StartsWith("~$") || objectName.StartsWith(".~"))
            {
                throw new ICException(ErrorCode.InvalidFilename, "Invalid filename", $"Invalid object name: {objectName}");
            }

        }

        /// <summary>
        /// Resolves an id or path to its display path through GetNode. Returns "" when Prepare
        /// fails or GetNode returns null, "/" for an empty id, and the node's Path otherwise.
        /// </summary>
        public override async Task<string> GetPath(string id)
        {
            var path = "";
            if (!await Prepare())
            {
                return string.Empty;
            }

            // Only null and "" count as root here; "/" goes on to GetNode, which builds the root
            // node for it.
            if (string.IsNullOrEmpty(id))
            {
                return "/";
            }            

            try
            {
                var node = await GetNode(id);
                if (node != null)
                {
                    path = node.Path;
                }
            }
            catch (Exception ex)
            {
                // Every failure from the lookup is logged and then rethrown as a WrapperError
                // ICException that wraps the original exception.
                Logger.TraceException(ex);
                throw new ICException(ErrorCode.WrapperError, "Internal error", ex);
            }

            return path;
        }


        /// <summary>
        /// Turns an id into a Node by one of three routes: a value containing '/' is treated as a
        /// path and walked name by name, an empty value after CheckId becomes the root, and
        /// anything else is looked up with get_metadata.
        /// </summary>
        public override async Task<Node> GetNode(string id)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.GetNode:: \"{id}\"");
            var node = new Node();
            if (!await Prepare())
            {
                return node;
            }
            CheckId(ref id);
            // CheckId has already turned "/" into "", so only real paths such as "/docs/a.txt"
            // take this branch.
            if (id.Contains('/'))
            {
                node = await GetNodeFromPath("", id);
            }
            else if (string.IsNullOrEmpty(id))
            {
                // The root is built locally without a request. Its Id and Path are "/" and its
                // ParentId is empty.
                node = new Node { Id = "/", Name = "All Files", Path = "/", Type = "Folder", ParentId = "" };
            }
            else
            {
                var json = JsonHelper.ToJson(new DropboxHelper.GetMetadataArg { Path = id });
                var metadata = JsonHelper.FromJson<DropboxHelper.Metadata>(await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "files/get_metadata", json));
                node = new Node
                {
                    Id = metadata.Id,
                    Name = metadata.Name,
                    Path = metadata.PathDisplay,
                    Type = metadata.Tag == "folder" ? "Folder" : metadata.Tag == "file" ? "Document" : "Deleted"
                };
                // Finds the parent from the lower-case path. For "/docs/a.txt" the prefix is
                // "/docs/", which is not the root, so the parent's id is looked up from "/docs".
                // For "/a.txt" the prefix is "/" and the parent is the root.
                if (metadata.PathLower.Substring(0, metadata.PathLower.LastIndexOf('/') + 1) == "/")
                {
                    node.ParentId = "/";
                }
                else
                {
                    // This second get_metadata call, for entries below the root, is the only way
                    // the parent id is obtained here.
                    json = JsonHelper.ToJson(new DropboxHelper.GetMetadataArg() { Path = metadata.PathLower.Substring(0, metadata.PathLower.LastIndexOf('/')) });
                    metadata = JsonHelper.FromJson<DropboxHelper.Metadata>(await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "files/get_metadata", json));
                    node.ParentId = metadata.Id;
                }
            }

            return node;
        }

        /// <summary>
        /// Sends the id unchanged as the delete path; success means the request returned non-null
        /// content.
        /// </summary>
        public override async Task<bool> Delete(string id)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.Delete:: \"{id}\"");
            if (!await Prepare())
            {
                return false;
            }

            var json = JsonHelper.ToJson(new DropboxHelper.DeleteArg { Path = id });
            return await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "files/delete", json) != null;
        }

        /// <summary>
        /// Walks a slash path one segment at a time from the folder id, matching each segment to a
        /// child name without regard to case. For "/docs/a.txt" it finds "docs" among the root's
        /// children and then calls itself with that folder's id and "a.txt".
        /// </summary>
        private async Task<Node> GetNodeFromPath(string id, string path)
        {
            CheckId(ref id);

            // The leading slash is removed so that the first '/' found marks the end of the first
            // segment.
            if (path.StartsWith("/")) path = path.Substring(1, path.Length-1);
            var name = path;
            var k = path.IndexOf("/", StringComparison.Ordinal);
            if (k > -1)
            {
                name = path.Substring(0, k);
                // A trailing slash leaves the rest empty, so "docs/" resolves to the "docs" node
                // itself.
                path = path.Substring(k + 1, path.Length-k-1);
            }
            // Children come from GetNodes, so each path step costs a paged listing and is affected
            // by ShowFiles.
            var nodes = await GetNodes(id);
            foreach (var pnode in nodes)
            {
                if (!name.Equals(pnode.Name, StringComparison.InvariantCultureIgnoreCase)) continue;
                // The first child whose name matches is used; there is no backtracking to other
                // children with the same name.
                return !string.IsNullOrEmpty(path) ? await GetNodeFromPath(pnode.Id, path) : pnode;
            }
            // When no child matches, an empty Node is returned instead of null, so GetPath returns
            // its null Path.
            return new Node();
        }

        /// <summary>
        /// Creates path + objectName, handling a conflict according to overwrite. Rename keeps
        /// asking the Renamer for a new name until the create succeeds or fails. Any status other
        /// than Created or Conflict returns without an error. Returns the name the folder has.
        /// </summary>
        private async Task<string> CreateFolder(string path, string objectName, Overwrite overwrite)
        {
            // CheckPath runs before the loop, so every attempt joins the name to a path of the
            // form "/.../".
            CheckPath(ref path);
            var renamer = Renamer.Init(objectName);
            var folderName = objectName;
            while (true)
            {
                var fileName = path + folderName;
                // Each candidate name, including each new name from the renamer, is checked before
                // the request is sent.
                CheckName(path, folderName);
                // AutoRename is false so that the conflict comes back as a status and the
                // overwrite policy chosen here decides what happens.
                var json = JsonHelper.ToJson(new DropboxHelper.CreateFolderArg { Path = fileName, AutoRename = false });
                switch (await RestHelper.FromJsonRequestApiStatusAsync(HttpMethod.Post, ApiEndpointUrl + "files/create_folder",
                    json))
                {
                    case HttpStatusCode.Created:
                        return folderName;
                    case HttpStatusCode.Conflict:
                        switch (overwrite)
                        {
                            case Overwrite.None:
                                throw new ICException(ErrorCode.FolderAlreadyExists, "Folder already exists", "Folder already exists: " + folderName + " -> Cannot be created");
                            case Overwrite.Ignore:
                                Config.Debug("Folder already exists: " + folderName + " -> Creation ignored");
                                return folderName;
                            case Overwrite.Rename:
                                Config.Debug("Folder already exists: " + folderName + " -> Rename");
                                folderName = renamer.Next();
                                continue;
                            case Overwrite.Update:
                                throw new ICException(ErrorCode.FolderAlreadyExists, "Folder already exists", "Folder already exists: " + folderName + " -> Cannot be updated");
                            default:
                                return folderName;
                        }
                    default:
                        return folderName;
                }
            }
        }

        private static string ToSafeJson(string json)
        {
            var sb = new StringBuilder();
            foreach (var c in json.ToCharArray())
            {
                sb.Append(c > 127 ? $"\\u{(int)c:x4}" : c.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uploads a local file to path + objectName and returns true once the upload succeeds.
        /// Files up to 10 MiB go in a single upload call; larger files go through an upload
        /// session. On a conflict the overwrite policy picks the next step: throw, return false,
        /// retry under a new name, or retry in Update mode with the existing revision.
        /// </summary>
        private async Task<bool> UploadFile(string path, string objectName, Overwrite overwrite, FileInfo localFile)
        {
            CheckPath(ref path);
            var target = objectName;
            var renamer = Renamer.Init(objectName);
            // Every upload starts in Add mode; only the Update policy changes the mode and sets
            // rev for the next pass.
            var mode = DropboxHelper.CommitInfo.WriteMode.Mode.Add;
            string rev = null;
            // 10 MiB, the size of each part sent in a session and the threshold for using a
            // session at all.
            const long BufferSize = 10 * 1024 * 1024;
            while (true)
            {
                CheckName(path, target);
                var path2 = path + target;
                // The file size is read on every pass, so a retry after renaming or switching to
                // Update starts from the full length again.
                var length = localFile.Length;
                var remaining = length;
                if (remaining <= BufferSize)
                {
                    var commitInfo = DropboxHelper.CommitInfo.GetInstance(mode, rev);
                    commitInfo.Path = path2;
                    commitInfo.AutoRename = false;
                    // The commit info is serialised through its concrete type so that the fields
                    // for that write mode, such as rev in Update mode, are included.
                    var commitJson = mode switch
                    {
                        DropboxHelper.CommitInfo.WriteMode.Mode.Add => JsonHelper.ToJson((DropboxHelper.AddCommitInfo)commitInfo),
                        DropboxHelper.CommitInfo.WriteMode.Mode.Overwrite => JsonHelper.ToJson((DropboxHelper.OverwriteCommitInfo)commitInfo),
                        _ => JsonHelper.ToJson((DropboxHelper.UpdateCommitInfo)commitInfo)
                    };
                    try
                    {
                        var bytes = await File.ReadAllBytesAsync(localFile.FullName);
                        var hd = new Dictionary<string, string>
                        {
                            {"Dropbox-API-Arg", ToSafeJson(commitJson)}
                        };
                        // The whole file is sent as the body, and the upload arguments go in the
                        // Dropbox-API-Arg header.
                        var responseJson = await RestHelper.FromByteArrayRequestApiContentAsStringAsync(HttpMethod.Post, ContentApiEndpoint + "files/upload", hd, bytes);
                        var fileMetadata = JsonHelper.FromJson<DropboxHelper.FileMetadata>(responseJson);
                        // The preview link lookup is best effort: any failure is swallowed, and
                        // the upload still counts as successful.
                        try
                        {
                            var jsonMetadata = JsonHelper.ToJson(new DropboxHelper.GetFileMetadataArg { File = fileMetadata.Id});
                            var preview = JsonHelper.FromJson<DropboxHelper.SharedFileMetadata>(
                                await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post,
                                    ApiEndpointUrl + "sharing/get_file_metadata", jsonMetadata));
                            if (!string.IsNullOrEmpty(preview?.PreviewUrl))
                            {
                                Config.SaveTrace(Guid.Empty, Guid.Empty, preview.PreviewUrl);

                            }
                        }
                        catch
                        {
                            // ignored
                        }
                        return true;
                    }
                    catch (ICException ex)
                    {
                        // A FolderAlreadyExists error is treated as the conflict case and falls
                        // through to the overwrite policy below; any other error is rethrown.
                        if (ex.Code != ErrorCode.FolderAlreadyExists) throw;
                    }
                }
                else
                {
                    byte[] localfileBytes;
                    await using (var fs = new FileStream(localFile.FullName, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new BinaryReader(fs))
                        {
                            // The first 10 MiB opens the session; later parts are appended at
                            // increasing offsets.
                            localfileBytes = reader.ReadBytes((int)BufferSize);
                            var json = JsonHelper.ToJson(new DropboxHelper.UploadSessionStartArg { Close = false });
                            var hd = new Dictionary<string, string>
                            {
                                {"Dropbox-API-Arg", json}
                            };
                            var responseJson = await RestHelper.FromByteArrayRequestApiContentAsStringAsync(HttpMethod.Post, ContentApiEndpoint + "files/upload_session/start",
                                hd, localfileBytes);
                            var uploadSessionStartResult = JsonHelper.FromJson<DropboxHelper.UploadSessionStartResult>(responseJson);
                            var sessionId = uploadSessionStartResult.SessionId;
                            // read is the offset of the next part to append. It starts at 10 MiB
                            // because the start call already sent that part.
                            var read = BufferSize;
                            while (true)
                            {
                                // The header for the next append is built before the counters
                                // advance, so its offset is that of the part about to be read.
                                var uploadSessionAppendArg = JsonHelper.ToJson(new DropboxHelper.UploadSessionAppendArg
                                {
                                    Cursor = new DropboxHelper.UploadSessionCursor {SessionId = sessionId, Offset = read},
                                    Close = false
                                });
                                hd = new Dictionary<string, string>
                                {
                                    {"Dropbox-API-Arg", uploadSessionAppendArg}
                                };
                                read += BufferSize;
                                remaining -= BufferSize;
                                // The loop stops once 10 MiB or less remains, and that last piece
                                // goes with the finish call. For a 25 MiB file: start sends 0–10
                                // MiB, an append sends 10–20 MiB, and finish sends the last 5 MiB
                                // at offset 20 MiB.
                                if (remaining <= BufferSize)
                                {
                                    break;
                                }
                                localfileBytes = reader.ReadBytes((int)BufferSize);
                                await RestHelper.FromByteArrayRequestApiAsync(HttpMethod.Post, ContentApiEndpoint + "files/upload_session/append_v2",
                                    hd, localfileBytes);
                            }
                            var commitInfo = DropboxHelper.CommitInfo.GetInstance(mode, rev);
                            commitInfo.Path = path2;
                            commitInfo.AutoRename = false;
                            // The finish argument is built with the concrete type for the write
                            // mode, in the same way as the single upload's commit info.
                            var finishArgs = mode switch
                            {
                                DropboxHelper.CommitInfo.WriteMode.Mode.Add => (DropboxHelper.UploadSessionFinishArg) new
                                    DropboxHelper.AddUploadSessionFinishArg()
                                    {
                                        Cursor = new DropboxHelper.UploadSessionCursor
                                            { SessionId = sessionId, Offset = length - remaining },
                                        Commit = (DropboxHelper.AddCommitInfo)commitInfo
                                    }, 
                                DropboxHelper.CommitInfo.WriteMode.Mode.Overwrite => new
                                    DropboxHelper.OverwriteUploadSessionFinishArg()
                                    {
                                        Cursor = new DropboxHelper.UploadSessionCursor
                                            { SessionId = sessionId, Offset = length - remaining },
                                        Commit = (DropboxHelper.OverwriteCommitInfo) commitInfo
                                    },
                                _ => new DropboxHelper.UpdateUploadSessionFinishArg()
                                {
                                    Cursor = new DropboxHelper.UploadSessionCursor
                                        { SessionId = sessionId, Offset = length - remaining },
                                    Commit = (DropboxHelper.UpdateCommitInfo) commitInfo
                                }
                            };
                            var finishJson =
                                mode switch
                                {
                                    DropboxHelper.CommitInfo.WriteMode.Mode.Add => JsonHelper.ToJson(
                                        (DropboxHelper.AddUploadSessionFinishArg) finishArgs),
                                    DropboxHelper.CommitInfo.WriteMode.Mode.Overwrite => JsonHelper.ToJson(
                                        (DropboxHelper.OverwriteUploadSessionFinishArg) finishArgs),
                                    _ => JsonHelper.ToJson((DropboxHelper.UpdateUploadSessionFinishArg) finishArgs)
                                };
                            // Reads exactly what is left, so the finish body plus the earlier
                            // parts add up to the file length.
                            localfileBytes = reader.ReadBytes((int)remaining);
                            var headers = new Dictionary<string, string>
                            {
                                {"Dropbox-API-Arg", ToSafeJson(finishJson)}
                            };
                            var status = await RestHelper.FromByteArrayRequestApiStatusAsync(HttpMethod.Post,
                                ContentApiEndpoint + "files/upload_session/finish", headers, localfileBytes);
                            if (status == HttpStatusCode.OK)
                            {
                                return true;
                            }

                            // OK returns at once and Conflict falls through to the overwrite
                            // policy; any other status throws a WrapperError.
                            if (status != HttpStatusCode.Conflict)
                            {
                                throw new ICException(ErrorCode.WrapperError, "REST request failed", $"REST request failed : {status}");
                            }

                        }
                    }
                }

                // Handles a target that already exists. None throws, Ignore returns false, and
                // Rename retries with the renamer's next name.
                switch (overwrite)
                {
                    case Overwrite.None:
                        throw new ICException(ErrorCode.FolderAlreadyExists, "File already exists", "File already exists: " + target + " -> Cannot be created");
                    case Overwrite.Ignore:
                        Config.Debug(ErrorCode.FolderAlreadyExists, "File already exists: " + target + " -> Creation ignored");
                        return false;
                    case Overwrite.Rename:
                        Config.Debug("File already exists: " + target + " -> Rename");
                        target = renamer.Next();
                        continue;
                    case Overwrite.Update:
                        // Fetches the existing file's revision and retries in Update mode, so the
                        // new upload replaces that revision.
                        Config.Debug("File already exists: " + target + " -> Update");
                        var json = JsonHelper.ToJson(new DropboxHelper.GetMetadataArg
                        {
                            Path = path2,
                            IncludeMediaInfo = false,
                            IncludeDeleted = false,
                            IncludeHasExplicitSharedMembers = false
                        });
                        var metadata = JsonHelper.FromJson<DropboxHelper.FileMetadata>(
                                await RestHelper.FromJsonRequestApiContentAsStringAsync(HttpMethod.Post,
                                    ApiEndpointUrl + "files/get_metadata", json));
                        if (!string.IsNullOrEmpty(metadata?.Id))
                        {
                            rev = metadata.Rev;
                        }
                        mode = DropboxHelper.CommitInfo.WriteMode.Mode.Update;
                        continue;
                }
            }
        }

        /// <summary>
        /// Uploads the local file at path into the folder resolved from id, with the name given and
        /// under Overwrite.Ignore. The type argument is only logged. Once the upload call has
        /// completed, returns (true, null).
        /// </summary>
        public override async Task<(bool Success, string Id)> Upload(string id, string name, string type, string path)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.Upload:: \"{id}\" \"{name}\" \"{type}\" \"{path}\"");
            if (!await Prepare())
            {
                return (false, null);
            }

            // A copy is normalised so that the logged id stays as the caller passed it.
            var id2 = id;
            CheckId(ref id2);

            var parent = await GetPath(id2);
            await UploadFile(parent, name, Overwrite.Ignore, new FileInfo(path));

            return (true, null);
        }

        /// <summary>
        /// Downloads the file at id into target, overwriting any existing local file, and returns
        /// true once the bytes have been written.
        /// </summary>
        public override async Task<bool> Download(string id, string target)
        {
            Logger.TraceVerbose($"Dropbox.Wrapper.Download:: \"{id}\" \"{target}\"");
            if (!await Prepare())
            {
                return false;
            }
          
            // Create truncates an existing file but does not create parent folders.
            var writer = File.Create(target);
            try
            {
                // The id is passed unchanged as the download path in the Dropbox-API-Arg header.
                var json = JsonHelper.ToJson(new DropboxHelper.DownloadArg { Path = id });
                var headerParams = new Dictionary<string, string>
                    {{"Dropbox-API-Arg", json}};
                var bytes = await RestHelper.RequestApiContentAsByteArrayAsync(HttpMethod.Post,
                    ContentApiEndpoint + "files/download", headerParams);
                // The whole response is held in memory and written in one call.
                writer.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                // The stream is closed in every case, including when the request throws, so the
                // local file handle is always released.
                if (writer != null)
                {
                    await writer.DisposeAsync();
                }
            }

            Config.Debug("Download complete");
            return true;
        }

        #endregion
    }
}
