/*
 * Connects the connector's OAuthWrapper contract to the Box REST API v2. It resolves ids or
 * slash-separated paths to nodes, lists folder contents, reports files created since a stored
 * timestamp, creates folders and uploads files under a per-rule overwrite policy, and downloads
 * and deletes items. Most public methods first await Prepare and return an empty, false or default
 * result when it fails. CheckId turns an empty id or "/" into the root id "0". Any id that still
 * contains '/' is treated as a path and resolved by walking folder listings down from the root.
 * Folder listings are read in pages of 100 entries, and the OAuth delegate is built once and then
 * reused.
 */
using System.Net;
using System.Text;
using DrareNo.Core.Connector;
using DrareNo.Core.Connector.Configuration;
using DrareNo.Core.Connector.Configuration.Model;
using DrareNo.Core.Discovery;
using DrareNo.Core.System;
using DrareNo.Core.Tools;
using DrareNo.Core.Model;
using HttpMethod = System.Net.Http.HttpMethod;

namespace DrareNo.Box
{
    class Wrapper : OAuthWrapper
    {
        /// <summary>
        /// Uploads go to this separate upload host, while every other call is built on
        /// ApiEndpointUrl.
        /// </summary>
        const string UploadApiEndPoint = "https://upload.box.com/api/2.0/";
        
        /// <summary>
        /// Cache for the OAuthBrokerDelegate getter below; it stays null until the first read.
        /// </summary>
        IOAuthBrokerDelegate _oauthBrokerDelegate;
        public Wrapper(Config config) : base(config) { }

        /// <summary>
        /// Built lazily on first read, so later changes to the key, secret, callback or token
        /// attributes do not reach the existing delegate.
        /// </summary>
        protected override IOAuthBrokerDelegate OAuthBrokerDelegate
        {
            get
            {
                if (_oauthBrokerDelegate == null)
                {
                    // The configured app key and secret are used only when both are non-empty;
                    // otherwise the delegate gets the fixed fallback values below.
                    if (!String.IsNullOrEmpty(OauthAppKey) && !String.IsNullOrEmpty(OauthAppSecret))
                    {
                        _oauthBrokerDelegate =
                            new OAuthBrokerDelegate(OauthAppKey, OauthAppSecret, "http://localhost:8689/oauth/");
                    }
                    else
                    {
                        _oauthBrokerDelegate = new OAuthBrokerDelegate("YOUR_BOX_CLIENT_ID",
                                                                        "YOUR_BOX_CLIENT_SECRET",
                                                                        "http://localhost:8689/oauth/");
                    }

                    if (!string.IsNullOrEmpty(OauthCallback))
                    {
                        _oauthBrokerDelegate.Callback = OauthCallback;
                    }

                    // The access token, refresh token and expiry are read from the connection
                    // attributes, defaulting to empty strings and 0, so the broker can continue an
                    // earlier session.
                    var t = Config.Connection.GetAttribute("oauth_token", "");
                    var r = Connection.GetAttribute("oauth_refresh_token", "");
                    var e = Connection.GetAttribute("expires_at", 0L);
                    _oauthBrokerDelegate.SetTokens(t, r, e);
                }

                return _oauthBrokerDelegate;
            }
        }

        /// <summary>
        /// Maps both null and empty to the root: "" becomes "/", which then becomes "0". Any other
        /// value, including a path such as "Docs/a.txt", passes through unchanged, so calling it
        /// again is harmless.
        /// </summary>
        static void CheckId(ref string id)
        {
            id = String.IsNullOrEmpty(id) ? "/" : id;
            id = id == "/" ? "0" : id;
        }
        
        /// <summary>
        /// Resolves the id through GetNode and returns its Path. Any failure, including one from
        /// GetNode's file lookup, is logged and rethrown as an ApiError ICException.
        /// </summary>
        public override async Task<string> GetPath(string id)
        {
            var path = "";
            if (!await Prepare())
            {
                return string.Empty;
            }

            try
            {
                var node = await GetNode(id);
                if (node != null) path = node.Path;
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
                throw new ICException(ErrorCode.ApiError, "Internal error", e);
            }

            return path;
        }

        /// <summary>
        /// First tries the id as a folder. If that request or its parsing throws, it falls back to
        /// the files endpoint, so a file id costs one failed folder request first.
        /// </summary>
        public override async Task<Node> GetNode(string id)
        {
            Logger.TraceVerbose($"Box.Wrapper.GetNode:: \"{id}\"");

            var node = new Node();
            if (!await Prepare())
            {
                return node;
            }

            CheckId(ref id);
            // Path ids are resolved from the root; "/" never reaches here because CheckId has
            // already turned it into "0".
            if (id.Contains('/')) return await GetNodeFromPath("0", id);
            try
            {
                var response = await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Get, ApiEndpointUrl + "folders/" + id);
                var folder = JsonHelper.FromJson<BoxHelper.BoxFolder>(response);

                node.Type = "Folder";
                node.Name = folder.Name;
                node.Id = folder.Id;
                node.Path = "";
                node.ParentId = folder.Parent?.Id;
                // An empty path collection means the root folder itself, whose path is "/" with no
                // name appended.
                if (folder.PathCollection.Entries.Count == 0)
                {
                    node.Path = "/";
                }
                else
                {
                    // The root entry (id "0") contributes only "/", and every other ancestor
                    // contributes "Name/". For example, ancestors [0, Docs] and folder "Q1" give
                    // "/Docs/Q1".
                    var sb = new StringBuilder();
                    foreach (var miniFolder in folder.PathCollection.Entries)
                    {
                        if (miniFolder.Id == "0") sb.Append('/');
                        else sb.Append(miniFolder.Name).Append('/');
                    }
                    node.Path = sb.Append(folder.Name).ToString();
                }
            }
            catch
            {
                var response = await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Get, ApiEndpointUrl + "files/" + id);
                var file = JsonHelper.FromJson<BoxHelper.BoxFile>(response);
                
                node.Type = "Document";
                node.Name = file.Name;
                node.Id = file.Id;
                node.Path = "";
                var sb = new StringBuilder();
                if (file.PathCollection.Entries.Count == 0)
                {
                    node.Path = "/";
                }
                else
                {
                    foreach (var miniFolder in file.PathCollection.Entries)
                    {
                        if (miniFolder.Id == "0") sb.Append('/');
                        else sb.Append(miniFolder.Name).Append('/');
                    }
                }

                node.Path = sb.Append(file.Name).ToString();
            }

            return node;
        }

        /// <summary>
        /// Lists the direct children of a folder id or path, with files included only when
        /// ShowFiles is set.
        /// </summary>
        public override async Task<List<Node>> GetNodes(string id)
        {
            Logger.TraceVerbose($"Box.Wrapper.GetNodes:: \"{id}\"");

            var nodes = new List<Node>();
            if (!await Prepare())
            {
                return nodes;
            }

            CheckId(ref id);
            if (id.Contains('/'))
            {
                // A path that resolves to nothing yields a Node with an empty Id, and an empty
                // list is returned.
                var resolved = await GetNode(id);
                if (string.IsNullOrEmpty(resolved.Id)) return nodes;
                id = resolved.Id;
            }

            nodes = await GetAccountTree(id, nodes, ShowFiles);
            return nodes;
        }

        /// <summary>
        /// Returns files created after the timestamp stored in DiffPath, then writes the newest
        /// creation time seen back to that file. The next call therefore reports only newer files.
        /// </summary>
        public override async Task<List<Node>> Diff(string id)
        {
            Logger.TraceVerbose($"Box.Wrapper.Diff:: \"{id}\"");

            var nodes = new List<Node>();
            if (!await Prepare())
            {
                return nodes;
            }

            // With no stored timestamp the baseline stays DateTime.MinValue, so every file in the
            // folder counts as new.
            var diffResult = (DateTime.MinValue, nodes);
            if (string.IsNullOrEmpty(DiffPath))
            {
                return nodes;
            }

            if (File.Exists(DiffPath))
            {
                var s = await File.ReadAllTextAsync(DiffPath);
                diffResult.Item1 = DateTime.Parse(s);
            }

            diffResult = await Diff(id, nodes, diffResult.Item1);
            await File.WriteAllTextAsync(DiffPath, diffResult.Item1.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
            return diffResult.Item2;
        }

        /// <summary>
        /// The two type ids match the Node.Type values that GetNode and GetAccountTree assign.
        /// </summary>
        public override async Task<List<ObjectType>> GetObjectTypes(string id)
        {
            Logger.TraceVerbose($"Box.Wrapper.GetObjectTypes:: \"{id}\"");

            if (!await Prepare())
            {
                return new List<ObjectType>();
            }

            return new List<ObjectType>
            {
                new ObjectType { Id = "Document", Name = "Document", Model = "Document" },
                new ObjectType { Id = "Folder", Name = "Folder", Model = "Folder" }
            };
        }

        /// <summary>
        /// Applies each rule in turn. A rule's "path" attribute moves ruleSet.Context.CurrentNode,
        /// and a created folder becomes the new CurrentNode, so later rules work inside it. Returns
        /// false only when a rule meets an existing object under Overwrite.ignore; otherwise
        /// returns true after all rules.
        /// </summary>
        public override async Task<bool> AddObject(RuleSet ruleSet, Evaluator evaluator, Dictionary<string, string> fields, string file)
        {
            Logger.TraceVerbose($"Box.Wrapper.AddObject::");

            foreach (var rule in ruleSet.Rules.Values)
            {
                var path = rule.GetAttribute("path", "");
                var type = rule.GetAttribute<string>("type");
                var name = rule.GetAttribute("name", "");
                var overwrite = rule.GetAttribute("overwrite", Overwrite.fail);

                if (!String.IsNullOrEmpty(path))
                {
                    ruleSet.Context.CurrentNode = path;
                }

                var currentNode = ruleSet.Context.CurrentNode;
                CheckId(ref currentNode);
            
                // Without a "name" attribute the expression "name" is evaluated against the
                // fields.
                var objectName = String.IsNullOrEmpty(name) ? "name" : name;

                var nameCounter = 1;

                if (type != null && type.Equals("Folder", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Folders have no source file, so the file variables are cleared before
                    // evaluation.
                    evaluator.Variables["filename"] = "";
                    evaluator.Variables["filepath"] = "";
                    evaluator.Variables["extension"] = "";
                    objectName = await evaluator.Evaluate(objectName, fields);

                    var folderName = objectName;
                    (bool, string?) tuple = (false, null);
                    // CreateFolder returns (true, id) on success, (false, conflicting id or empty
                    // string) on a 409 conflict, and (false, null) on any other failure; only the
                    // last case throws below.
                    while (!tuple.Item1)
                    {
                        tuple = await CreateFolder(currentNode, objectName, tuple.Item2);
                        if (!tuple.Item1)
                        {
                            if (tuple.Item2 != null)
                            {
                                switch (overwrite)
                                {
                                    case Overwrite.fail:
                                        throw new ICException(ErrorCode.ObjectAlreadyExist, "Folder already exists",
                                            $"Folder already exists: {objectName} -> Cannot be created");
                                    case Overwrite.ignore:
                                        Config.Debug($"Box.Wrapper.AddObject:: Folder already exists: {objectName} -> Creation ignored");
                                        return false;
                                    case Overwrite.rename:
                                        Config.Debug($"Box.Wrapper.AddObject:: Folder already exists: {objectName} -> Rename");
                                        // Suffixes are always built from the original evaluated
                                        // name: "Reports" is tried as "Reports_1", then
                                        // "Reports_2". Clearing Item2 makes the next attempt a new
                                        // create.
                                        objectName = $"{folderName}_{nameCounter++}";
                                        tuple.Item2 = null;
                                        continue;
                                    case Overwrite.update:
                                        Config.Debug($"Box.Wrapper.AddObject:: Folder already exists: {objectName} -> Update");
                                        // Keeping the conflicting id in Item2 makes the next
                                        // CreateFolder call a PUT on that existing folder instead
                                        // of a create.
                                        continue;
                                }
                                // Any other overwrite value also retries with the same tuple.
                                continue;
                            }
                            throw new ICException(ErrorCode.ApiError, "Internal error", "CreateFolder failed");
                        }
                        Config.Debug($"Box.Wrapper.AddObject:: CreateFolder succeeded");
                    }
                    // After success, Item2 holds the id of the created or updated folder.
                    ruleSet.Context.CurrentNode = tuple.Item2;
                }
                else
                {
                    // File names default to the expression "filename", which is bound to the
                    // source file's name below.
                    objectName = String.IsNullOrEmpty(name) ? "filename" : name;
                    evaluator.Variables["filename"] = Path.GetFileName(file);
                    evaluator.Variables["filepath"] = Path.GetFullPath(file);
                    evaluator.Variables["extension"] = GetFileExtension(file);
                    objectName = await evaluator.Evaluate(objectName, fields);
                    // The evaluated name is capped at 255 characters; longer names are rejected
                    // before any upload.
                    if (objectName.Length > 255) throw new ICException(ErrorCode.InvalidFileName, "Invalid filename", "File name is too long");
                    // The name is split once so renames keep the extension: "report.pdf" becomes
                    // "report_1.pdf", then "report_2.pdf", and "README" becomes "README_1".
                    var namePart = Path.GetFileNameWithoutExtension(objectName);
                    var extensionPart = Path.GetExtension(objectName);
                    if (!String.IsNullOrEmpty(extensionPart) && extensionPart.StartsWith("."))
                    {
                        extensionPart = extensionPart[1..];
                    }

                    (bool, string?) tuple = (false, null);
                    nameCounter = 1;
                    while (!tuple.Item1)
                    {
                        tuple = await UploadFile(currentNode, objectName, file, tuple.Item2);
                        if (!tuple.Item1)
                        {
                            if (tuple.Item2 != null)
                            {
                                switch (overwrite)
                                {
                                    case Overwrite.fail:
                                        throw new ICException(ErrorCode.ObjectAlreadyExist, "File already exists",
                                            $"File already exists: {objectName} -> Cannot be uploaded");
                                    case Overwrite.ignore:
                                        Config.Debug(ErrorCode.ObjectAlreadyExist, $"Box.Wrapper.AddObject:: File already exists: {objectName} -> Upload ignored");
                                        return false;
                                    case Overwrite.rename:
                                        Config.Debug($"Box.Wrapper.AddObject:: File already exists: {objectName} -> Rename");
                                        objectName = string.IsNullOrEmpty(extensionPart) ? $"{namePart}_{nameCounter++}" : $"{namePart}_{nameCounter++}.{extensionPart}";
                                        tuple.Item2 = null;
                                        continue;
                                    case Overwrite.update:
                                        Config.Debug($"Box.Wrapper.AddObject:: File already exists: {objectName} -> Upload new version");
                                        // Item2 now holds the conflicting file's id, so the retry
                                        // posts to that file's content endpoint and adds a new
                                        // version.
                                        continue;
                                }
                                continue;
                            }
                            throw new ICException(ErrorCode.UnexpectedError, "Unexpected error", "Upload failed");
                        }
                    }
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Always starts as a new upload (no file id). On a name conflict the caller gets (false,
        /// conflicting file id).
        /// </summary>
        public override async Task<(bool, string?)> Upload(string id, string name, string type, string path)
        {
            Logger.TraceVerbose($"Box.Wrapper.Upload:: \"{id}\" \"{name}\" \"{type}\" \"{path}\"");
            
            if (!await Prepare())
            {
                return (false, null);
            }

            return await UploadFile(id, name, path, null);
        }
        
        /// <summary>
        /// Accepts an id or a path. The file content is fetched in one request and held fully in
        /// memory before it is written to the target.
        /// </summary>
        public override async Task<bool> Download(string id, string target)
        {
            Logger.TraceVerbose($"Box.Wrapper.Download:: \"{id}\" \"{target}\"");
            
            if (!await Prepare())
            {
                return false;
            }

            var node = await GetNode(id);
            // An empty Id means GetNode found nothing, so nothing is downloaded.
            if (string.IsNullOrEmpty(node?.Id))
            {
                return false;
            }

            // File.Create truncates an existing target, so no old bytes remain after the new
            // content.
            await using var writer = File.Create(target);
            var responseContent = await RestHelper.RequestApiContentAsByteArrayAsync(HttpMethod.Get,
                ApiEndpointUrl + "files/" + node.Id + "/content");
            writer.Write(responseContent,0, responseContent.Length);
            return true;
        }
        
        /// <summary>
        /// Folders are deleted recursively. Files are first fetched again so their current Etag can
        /// accompany the delete.
        /// </summary>
        public override async Task<bool> Delete(string id)
        {
            Logger.TraceVerbose($"Box.Wrapper.Delete:: \"{id}\"");
            
            if (!await Prepare())
            {
                return false;
            }

            var node = await GetNode(id);
            if (string.IsNullOrEmpty(node.Id))
            {
                return false;
            }
            
            if (node.Type.Equals("folder", StringComparison.InvariantCultureIgnoreCase))
            {
                return await DeleteFolder(node.Id);
            }

            var file = await GetFile(node.Id);
            return file != null && await DeleteFile(file.Id, file.Etag);
        }

        /// <summary>
        /// Returns true only when the API answers 204 No Content. The recursive flag lets a folder
        /// that still has contents be removed together with them.
        /// </summary>
        async Task<bool> DeleteFolder(string id)
        {
            if (String.IsNullOrEmpty(id))
            {
                return false;
            }

            var status = await RestHelper.RequestApiStatusAsync(HttpMethod.Delete, ApiEndpointUrl + "folders/" + id + "?recursive=true");
            return status != null && status == HttpStatusCode.NoContent;
        }

        /// <summary>
        /// The Etag is passed as an "If-Match" entry, which ties the delete to the file version
        /// that was just read. Success, as for folders, means 204 No Content.
        /// </summary>
        async Task<bool> DeleteFile(string id, string fileEtag)
        {
            if (String.IsNullOrEmpty(id))
            {
                return false;
            }

            Dictionary<string, string> query = new Dictionary<string, string>()
            {
                { "If-Match", fileEtag }
            };
            var status = await RestHelper.RequestApiStatusAsync(HttpMethod.Delete, ApiEndpointUrl + "files/" + id + "?recursive=true", query);
            return status != null && status == HttpStatusCode.NoContent;
        }

        /// <summary>
        /// Unlike the delete helpers, which return false for an empty id, this one throws
        /// InvalidParameter.
        /// </summary>
        async Task<BoxHelper.BoxFile> GetFile(string id)
        {
            if (String.IsNullOrEmpty(id))
            {
                throw new ICException(ErrorCode.InvalidParameter, "Invalid parameter", "GetFile:: File id cannot be null");
            }

            var response = await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Get, ApiEndpointUrl + "files/" + id);
            var file = JsonHelper.FromJson<BoxHelper.BoxFile>(response);
            return file;
        }

        /// <summary>
        /// Appends to the given list and returns it. ParentId is the normalized id, and entries
        /// other than folders and files are skipped.
        /// </summary>
        async Task<List<Node>> GetAccountTree(string id, List<Node> nodes, bool files)
        {
            Config.Debug($"Box.Wrapper.GetAccountTree():: files = {files}");
            
            var offset = 0;
            bool isFirst;
            do
            {
                // Normalizes inside the loop; this is harmless because CheckId gives the same
                // result when applied again.
                CheckId(ref id);
                var response = await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Get, $"{ApiEndpointUrl}folders/{id}/items?limit={100}&offset={offset}");
                var folders = JsonHelper.FromJson<BoxHelper.BoxFolders>(response);
                var totalCount = folders.TotalCount;
                foreach (var miniFolder in folders.Entries)
                {
                    var node = new Node
                    {
                        Id = miniFolder.Id,
                        Name = miniFolder.Name,
                        ParentId = id
                    };
                    if (miniFolder.Type?.Equals("folder", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        node.Type = "Folder";
                        nodes.Add(node);
                    }
                    else if (miniFolder.Type?.Equals("file", StringComparison.InvariantCultureIgnoreCase) == true & files)
                    {
                        node.Type = "Document";
                        nodes.Add(node);
                    }
                }

                // Paging continues while the next offset is below the reported total. For a total
                // of 250, offsets 0, 100 and 200 are fetched, and then 300 ends the loop.
                offset += 100;
                isFirst = offset < totalCount;
            }
            while (isFirst);
            return nodes;
        }

        /// <summary>
        /// Scans only the direct children of one folder and does not descend into subfolders. Every
        /// file entry costs one extra GetFile call to read its creation time.
        /// </summary>
        async Task<(DateTime, List<Node>)> Diff(string id, List<Node> nodes, DateTime last)
        {
            var offset = 0;
            var next = last;
            // Works on a copy, so the list passed in is not modified.
            var nextNodes = new List<Node>(nodes);
            bool isFirst;
            do
            {
                CheckId(ref id);
                var response = await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Get, $"{ApiEndpointUrl}folders/{id}/items?limit={100}&offset={offset}");
                var folders = JsonHelper.FromJson<BoxHelper.BoxFolders>(response);
                var totalCount = folders.TotalCount;
                foreach (var entry in folders.Entries)
                {
                    if (entry.Type?.Equals("file", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        var file = await GetFile(entry.Id);
                        var d = DateTime.Parse(file.CreatedAt);
                        // Only files strictly newer than the baseline count, and next keeps the
                        // maximum. With a baseline of 10:00 and files at 09:00, 10:30 and 11:00,
                        // two nodes are returned and next becomes 11:00.
                        if (d <= last) continue;
                        if (d > next) next = d;
                        var node = new Node
                        {
                            Id = entry.Id,
                            Name = entry.Name,
                            Type = "Document"
                        };
                        nextNodes.Add(node);
                    }
                }
                
                offset += 100;
                isFirst = offset < totalCount;
            }
            while (isFirst);
            return (next, nextNodes);
        }

        /// <summary>
        /// Resolves one path segment per call and recurses with the rest. "/A/B/c.txt" first looks
        /// for "A" under the root, then for "B/c.txt" under A's id.
        /// </summary>
        async Task<Node> GetNodeFromPath(string id, string path)
        {
            CheckId(ref id);
            if (path.StartsWith("/"))
            {
                path = path[1..];
            }

            var name = path;
            var index = path.IndexOf("/", StringComparison.Ordinal);
            if (index > -1)
            {
                name = path[..index];
                // A trailing slash leaves an empty remainder, so "A/" resolves to A itself.
                path = path[(index + 1)..];
            }
            else
            {
                path = null;
            }
            
            try
            {
                var nodes = new List<Node>();
                nodes = await GetAccountTree(id, nodes, true);
                // Names match case-insensitively, files are included, and the first match wins.
                // With no match, an empty Node with a null Id is returned.
                foreach (var node in nodes)
                {
                    if (name.Equals(node.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return !string.IsNullOrEmpty(path)
                            ? await GetNodeFromPath(node.Id, path)
                            : node;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures in nested calls are caught again at each level, so a deep failure
                // arrives wrapped once per remaining segment.
                throw new ICException(ErrorCode.ApiError, "Internal error", "GetNodeFromPath:: failed", e);
            }
            return new Node();
        }

        /// <summary>
        /// The first argument is the parent folder id that goes into the request body. With no
        /// newFolderId this POSTs a new folder; otherwise it PUTs to that existing folder and marks
        /// it not_synced.
        /// </summary>
        async Task<(bool, string?)> CreateFolder(string path, string name, string? newFolderId)
        {
            var folder = new BoxHelper.BoxFolder(path, name);
            if (newFolderId != null)
            {
                folder.SyncState = "not_synced";
            }
            var method = newFolderId == null ? HttpMethod.Post : HttpMethod.Put;
            var resource = newFolderId == null ? "folders" : "folders/" + newFolderId;
            var content = JsonHelper.ToJson(folder);
            var (responseContent, status) = await RestHelper.FromJsonRequestApiContentAsStringAndStatusAsync(method, ApiEndpointUrl + resource, content);
            if (status == HttpStatusCode.Created)
            {
                folder = JsonHelper.FromJson<BoxHelper.BoxFolder>(responseContent);
                return (true, folder.Id);
            }
            // A 200 counts as success only for the PUT update; a create must return 201.
            if (newFolderId != null && status == HttpStatusCode.OK)
            {
                folder = JsonHelper.FromJson<BoxHelper.BoxFolder>(responseContent);
                return (true, folder.Id);
            }
            if (status == HttpStatusCode.Conflict)
            {
                Config.Debug("Box.Wrapper.CreateFolder:: conflict");
                var ctxInfo = JsonHelper.FromJson<BoxHelper.JsonBoxFolderConflictError>(responseContent)?.ContextInfo;
                // A conflict without conflict details returns an empty string rather than null, so
                // AddObject still treats it as an existing object.
                if (ctxInfo?.Conflicts == null)
                {
                    return (false, string.Empty);
                }
                foreach (var obj in ctxInfo.Conflicts)
                {
                    // Returns the first conflicting folder. If none of the conflicts is a folder,
                    // the method falls through to (false, null), which AddObject treats as a hard
                    // failure.
                    if (obj.Type != "folder") continue;
                    return (false, obj.Id);
                }
            }
            return (false, null);
        }

        /// <summary>
        /// The parent may be given as an id or a path; GetNode resolves it, and the raw id is kept
        /// when no node Id comes back. A null fileId creates a new file, and a given fileId uploads
        /// a new version of that file.
        /// </summary>
        async Task<(bool, string?)> UploadFile(string id, string name, string file, string? fileId)
        {
            Config.Debug($"Box.Wrapper.Upload:: \"{id}\" \"{name}\" \"{file}\"");

            var node = await GetNode(id);
            if (node.Id != null)
            {
                id = node.Id;
            }
            CheckId(ref id);
            Config.Debug($"Box.Wrapper.Upload:: Parent ID: {id}");
            Config.Debug($"Box.Wrapper.Upload:: File: {file}");

            var resource = String.IsNullOrEmpty(fileId) ? "files/content" : "files/" + fileId + "/content";
            string? content = JsonHelper.ToJson(new BoxHelper.BoxFile(id, name));
            // The whole file is read into memory and sent as one request together with the JSON
            // attributes.
            var data = await File.ReadAllBytesAsync(file);
            var (responseContent, status) = await RestHelper.FromJsonAndFileRequestApiContentAsStringAndStatusAsync(
                HttpMethod.Post, UploadApiEndPoint + resource, content, data, name);
            Config.Debug($"Box.Wrapper.Upload:: response status: {status}");

            switch (status)
            {
                case HttpStatusCode.Created:
                    var retObj = JsonHelper.FromJson<BoxHelper.BoxItemCollection>(responseContent);
                    var parentId = retObj.Entries[0].Parent.Id;
                    // A trace link to the parent folder of the first returned entry is recorded.
                    Config.SaveTrace(Guid.Empty, Guid.Empty, "https://www.box.com/folder/" + parentId);
                    // On success the returned id is the fileId passed in, which is null for a
                    // first upload.
                    return (true, fileId);
                case HttpStatusCode.Conflict:
                    var cValue = JsonHelper.FromJson<BoxHelper.JsonBoxFileConflictError>(responseContent)?.ContextInfo?.Conflicts;
                    // The conflicting file's id lets AddObject retry the upload as a new version.
                    // Without it, the conflict is reported as (false, null).
                    if (cValue != null) return (false, cValue.Id);
                    break;
            }
            return (false, null);
        }
    }
}
