/*
 * Connects to a REST file service through an OAuth helper and carries out rule-based output.
 * Connect obtains a token, and doConnect confirms it with a "me" request and keeps the returned id
 * as cid. GetNodes and GetPath browse folders for the setup UI. AddObject walks a connection's
 * rule sets, filters each by its type and condition, then creates folders or uploads files. The
 * instance field path is shared across rules: a rule's path sets it, and CreateFolder replaces it
 * with the new folder's id, so later rules in the same run upload into that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using OAuth;
using OAuth2;
using OAuth.Browser;
using RestSharp;
using Scripting;
using System.Diagnostics;
using System.Web;

namespace DrareNo.SkyDrive
{
    class Wrapper : WebWrapper
    {
        protected override DrareNo.Config Config { get { return config; } }

        private Config config = null;

        /// <summary>
        /// Passed through GetUrl in the constructor, so an override of the environment variable
        /// also redirects the REST client.
        /// </summary>
        public string server = "https://apis.live.net/v5.0/";
        public string version = "0";

        RestClient restClient = null;

        /// <summary>
        /// Current target item id, shared between rules: a rule with an empty path keeps the
        /// previous value, including an id that CreateFolder has just set.
        /// </summary>
        public string path = "";
        private string appKey = "<APP_KEY>";
        private string appSecret = "<APP_SECRET>";
        /// <summary>
        /// Passed to the OAuth helper on each Connect; it can be changed through
        /// SetParameter("saveToken", ...).
        /// </summary>
        private bool saveToken = true;
        OAuthHelper helper = null;

        /// <summary>
        /// Set by doConnect from the "me" response; UploadFile uses it as the default view id for
        /// the trace link.
        /// </summary>
        string cid = null;

        public Wrapper(Config config)
        {
            this.config = config;
            Logged = Connected = false;
            server = GetUrl(server);
        }

        /// <summary>
        /// DRARENO_SKYDRIVE_URL, when set, replaces the scheme and host of a Live address; the path
        /// is kept.
        /// </summary>
        internal static string GetUrl(string url)
        {
            // Without the variable, the URL is returned unchanged. With it, the variable supplies
            // the scheme, host and port, and the original URL is kept from the first '/' after
            // "://", so a server URL ending in "/v5.0/" keeps "/v5.0/" behind the new host.
            string root = Environment.GetEnvironmentVariable("DRARENO_SKYDRIVE_URL");
            if (string.IsNullOrEmpty(root))
                return url;
            return new Uri(root).GetLeftPart(UriPartial.Authority) + url.Substring(url.IndexOf('/', url.IndexOf("://") + 3));
        }

        public bool IsReady()
        {
            // Both flags are cleared together by Disconnect and set together by doConnect, so this
            // is true only after a successful doConnect.
            return Logged && Connected;
        }

        public override bool SetParameter(string label, string value)
        {
            // A null label is logged and rejected before any comparison.
            if (label == null)
            {
                config.Log(ErrorLevel.Error,ErrorCode.InvalidParameter,
                  "Invalid Parameter");
                return false;
            }

            if (label.Equals("saveToken", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only "1" or "true", in any case, turn token saving on; null or any other text
                // turns it off.
                bool b = value != null && (value.Equals("1", StringComparison.InvariantCultureIgnoreCase) ||
                    value.Equals("true", StringComparison.InvariantCultureIgnoreCase));
                saveToken = b;
                return true;
            }
            return base.SetParameter(label, value);
        }

        private bool doConnect()
        {
            // Both flags are set before the request and then overwritten with the request's
            // result.
            Connected = Logged = true;

            restClient = new RestClient(server);
            var request = new RestRequest(Method.GET) { Resource = "me" };
            request.AddParameter("access_token", helper.GetToken());

            IRestResponse response = restClient.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK && response.Content != null)
            {
                // Looks for the literal text "id": " with exactly one space after the colon; a
                // response spaced any other way leaves cid unchanged. For example, {"id": "abc",
                // ...} gives cid "abc".
                string key = "\"id\": \"";
                int pos = response.Content.IndexOf(key);
                if (pos > -1)
                {
                    pos += key.Length;
                    int pos2 = response.Content.IndexOf("\"", pos);
                    if (pos2 > - 1)
                    {
                        cid = response.Content.Substring(pos, pos2 - pos);
                    }
                }
            }

            // The result depends only on the status code, so an OK response without a parsable id
            // still counts as connected.
            return Connected = Logged = response.StatusCode == HttpStatusCode.OK;
        }

        public override bool Connect()
        {
            // In this branch the connection is rebuilt from scratch: the flags are cleared, the
            // proxy is read, a new helper is made, and the stored token is tried. Other calls go
            // to the base DoConnect.
            if (InConnect || !Config.IsInteractive) // InConnect is our reentrance protection
            {
                Connected = Logged = false;
                Disconnect();
                try
                {
                    GetProxy();
                    helper = new OAuthHelper(GetUrl("https://login.live.com/oauth20_token.srf"), appKey, appSecret, 
                        saveToken, OauthPath);
                           helper.SetProxy(Proxy);
                    if (!doConnect())
                    {
                        // When the stored token fails, interactive authorization runs once and the
                        // token check is retried a single time.
                        helper.Authorize();
                        doConnect();
                    }
                    string invalidLogin = "invalid connection";
                    if (!Connected)
                    {
                        // Reached when the retry after authorization still fails.
                        config.Log(ErrorLevel.Error, ErrorCode.Unauthorized, invalidLogin);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    config.Log(ErrorLevel.Error, ErrorCode.UnknownServer,
                      "Unavailable Server", ex);
                }
                // After an exception, Connected still holds the value from doConnect, which may be
                // false.
                return Connected;
            }
            return DoConnect();
        }

        public override bool Disconnect()
        {
            // Only the flags are cleared; the helper and its token are kept.
            Connected = Logged = false;
            return true;
        }

        /// <summary>
        /// Builds a display path by walking up the parent ids. An empty ID or "/" gives
        /// "/SkyDrive"; otherwise each level fetches the item and prepends its parent's path. An
        /// item "doc" in folder "F" whose parent_id is empty gives "/F/doc". Any failure at one
        /// level returns that level's ID in place of the names above it.
        /// </summary>
        public string GetPath(string ID)
        {
            string path;
            if (string.IsNullOrEmpty(ID))
                path = "/SkyDrive";
            else if (ID.Equals("/"))
                path = "/SkyDrive";
            else
            {
                try
                {
                    restClient = new RestClient(server);
                    var request = new RestRequest(Method.GET) { Resource = ID };
                    request.AddParameter("access_token", helper.GetToken());
                    var response = restClient.Execute<JSONFile>(request);
                    JSONFile data = response.Data;
                    path = (string.IsNullOrEmpty(data.parent_id) ? "" : GetPath(data.parent_id))
                        + "/" + data.name;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                    path = ID;
                }
            }
            return path;
        }

        public override List<Node> GetNodes(string ID)
        {
            List<Node> nodes = new List<Node>();
            // Connects on demand; if connecting fails, the empty list is returned.
            if (!Connected && !Connect())
                return nodes;

            try
            {
                // An empty ID means the root, which lists "me/skydrive/files"; any other ID lists
                // "{ID}/files".
                ID = string.IsNullOrEmpty(ID) ? "/" : ID;

                restClient = new RestClient(server);
                var request = new RestRequest(Method.GET) { Resource =
                  ID.Equals("/") ? "me/skydrive/files" : string.Format("{0}/files", ID) };
                request.AddParameter("access_token", helper.GetToken());
                var response = restClient.Execute<JSONFiles>(request);
                JSONFiles data = response.Data;

                foreach (JSONFile file in data.data)
                {
                    // Only folders and albums become nodes, so files are never offered as targets.
                    if (file.type.Equals("folder") || file.type.Equals("album"))
                    {
                        Node node = new Node();
                        node.Id = file.id;
                        node.Name = file.name;
                        node.Type = "Folder";
                        // node.Path holds the item id, which later becomes rule.path and the
                        // target for uploads.
                        node.Path = file.id;
                        nodes.Add(node);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, such as a response with no data list, are only traced, and the nodes
                // gathered so far are returned.
                Trace.WriteLine(ex.ToString());
            }
            return nodes;
        }

        public override List<IndexField> GetIndexFields(string ID)
        {
            List<IndexField> fields = new List<IndexField>();
            if (!Connected && !Connect())
                return fields;

            // No index fields are ever returned; the call only makes sure a connection exists.
            IndexField field = new IndexField(); // dummy
            return fields;
        }

        public override List<ObjectType> GetObjectTypes(string ID)
        {
            List<ObjectType> types = new List<ObjectType>();

            if (!Connected && !Connect())
                return types;

            // The two fixed choices match the objectType values that AddObject compares with
            // "Folder"; any other value is handled as an upload.
            ObjectType type = new ObjectType(); // dummy
            type.Id = "Document";
            type.Name = "Document";
            types.Add(type);

            type = new ObjectType(); // dummy
            type.Id = "Folder";
            type.Name = "Folder";
            types.Add(type);

            return types;            
        }

        public class Context
        {
        }

        /// <summary>
        /// Rule sets run in list order, and a set with no rules is skipped. A set whose type or
        /// condition evaluates false is skipped before any connection is attempted, so connecting
        /// happens only when a set matches. The first failed connect, folder creation or upload
        /// returns false and stops the remaining rules and sets.
        /// </summary>
        public bool AddObject(Config config, Config.Connection connection,
            Evaluator evaluator, Dictionary<string, string> fields, IEnumerable<string> files)
        {
            try
            {
                foreach (Config.RuleSet ruleSet in connection.ruleSets)
                {
                    if (ruleSet.rules.Count < 1)
                        continue;

                    if (ruleSet.type.Length > 0)
                    {
                        // A type of "batch" becomes type.Equals("batch"), evaluated against the
                        // "type" variable that OutputApi set.
                        string expression = "type.Equals(\"" + ruleSet.type + "\")";
                        if (!evaluator.EvaluateBool(expression, fields))
                        {
                            continue;
                        }
                    }
                    if (ruleSet.condition.Length > 0)
                    {
                        string expression = ruleSet.condition;
                        if (!evaluator.EvaluateBool(expression, fields))
                        {
                            continue;
                        }
                    }

                    if (!IsReady())
                    {
                        if (!Connect())
                            return false;
                    }

                    foreach (Config.Rule rule in ruleSet.rules)
                    {
                        // An empty rule path keeps the current path, so a Folder rule followed by
                        // an upload rule with no path uploads into the new folder.
                        if (!string.IsNullOrEmpty(rule.path))
                        {
                            path = rule.path;
                        }

                        if (rule.objectType.Equals("Folder", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The default expression "name" evaluates to the object's name.
                            string name = string.IsNullOrEmpty(rule.name) ? "name" : rule.name;
                            evaluator.variables["counter"] = "" + rule.counter;
                            // The file variables are cleared so that a folder name cannot pick up
                            // values left by an earlier upload.
                            evaluator.variables["filename"] = "";
                            evaluator.variables["filepath"] = "";
                            evaluator.variables["extension"] = "";
                            name = evaluator.Evaluate(name, fields);

                            if (!CreateFolder(name))
                            {
                                config.Log(ErrorLevel.Error, ErrorCode.CreateObjectError,
                                    "CreateFolder failed");
                                return false;
                            }
                        }
                        else
                        {
                            foreach (string file in files)
                            {
                                // The default expression "filename" gives the file's own name, for
                                // example "scan.pdf" from a full path ending in scan.pdf.
                                string name = string.IsNullOrEmpty(rule.name) ? "filename" :
                                  rule.name;
                                // All files in one pass see the same counter; with counter 1 and
                                // two files, both names see "1", and the counter becomes 2
                                // afterwards.
                                evaluator.variables["counter"] = "" + rule.counter;
                                evaluator.variables["filename"] = Path.GetFileName(file);
                                evaluator.variables["filepath"] = Path.GetFullPath(file);
                                evaluator.variables["extension"] = GetFileExtension(file);
                                name = evaluator.Evaluate(name, fields);
                                // The path field is passed by value, so the upload does not change
                                // the shared target.
                                if (!UploadFile(name, path, new FileInfo(file)))
                                {
                                    config.Log(ErrorLevel.Error, ErrorCode.CreateObjectError,
                                      "CreateObject failed");
                                    return false;
                                }
                            }
                            rule.counter++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                config.Log(ErrorLevel.Error, ErrorCode.CreateObjectError, 
                  "CreateObject failed", ex);
                return false;
            }
            // success if any rule has run
            return true;
        }

        /// <summary>
        /// Creates a folder under the current path (or "me/skydrive" when the path is empty or "/")
        /// and, on success, replaces the path with the new folder's id. It returns false when a
        /// request throws or the id is not found in the response.
        /// </summary>
        private bool CreateFolder(string name)
        {
            try
            {
                // The name is escaped for JSON and sent as UTF-8.
                byte[] data = System.Text.Encoding.UTF8.GetBytes("{ \"name\": \"" + 
                  HttpUtility.JavaScriptStringEncode(name) + "\", \"type\": \"folder\" }");

                if (path.Equals("/"))
                    path = "";
                path = string.IsNullOrEmpty(path) ? "me/skydrive" : path;
                string url = string.Format(GetUrl("https://apis.live.net/v5.0/{0}?access_token={1}"), 
                  path, helper.GetToken());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.AllowWriteStreamBuffering = true;
                request.ContentType = "application/json";
                // The token is sent both in the query string and as a Bearer header.
                request.Headers.Add("Authorization", "Bearer " + helper.GetToken());
                request.ContentLength = data.Length;

                Stream newStream = request.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                
                WebResponse webResponse = request.GetResponse();
                StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                string response = "";
                while (true)
                {
                    string s = sr.ReadLine();
                    if (s == null)
                        break; // end of stream
                    response += s;
                }
                // Closing frees the connection: Mono keeps it, two to a host, until then
                webResponse.Close();

                // parse ID from response
                string key = "\"id\": \"";
                int pos = response.IndexOf(key);
                if (pos < 0)
                    return false;
                pos += key.Length;
                int pos2 = response.IndexOf("\"", pos);
                if (pos2 < 0)
                    return false;
                path = response.Substring(pos, pos2 - pos);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Uploads one file under the given name into the given folder, then records a trace link.
        /// A path in the form "folder.X.Y!1" gives viewID "X" and item "Y%211" for the link. A path
        /// that is empty or not in that form keeps cid as viewID.
        /// </summary>
        private bool UploadFile(string name, string path, FileInfo localFile)
        {
            try
            {
                string str = "";

                string viewID = cid;
                if (path.Equals("/"))
                    path = "";
                if (!string.IsNullOrEmpty(path))
                {
                    // example: "folder.CF720B7CC8A76DC.CF720B7CC8A76DC!109"
                    int pos = path.IndexOf('.');
                    if (pos > -1)
                    {
                        int pos2 = path.IndexOf('.', pos + 1);
                        if (pos2 > -1)
                        {
                            viewID = path.Substring(pos + 1, pos2 - pos - 1);
                            str = path.Substring(pos2 + 1);
                            str = str.Replace("!", "%21");
                        }
                    }
                }

                // An empty path or "/" uploads to the root, "me/skydrive".
                path = string.IsNullOrEmpty(path) ? "me/skydrive" : path;
                // The name is escaped for the URL, so "a b.pdf" is sent as "a%20b.pdf".
                string url = string.Format(GetUrl("https://apis.live.net/v5.0/{0}/files/{1}?access_token={2}"),
                  path, Uri.EscapeDataString(name), helper.GetToken()); 

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "PUT";
                request.AllowWriteStreamBuffering = true;

                FileStream stream = new FileStream(localFile.FullName, FileMode.Open, 
                  FileAccess.Read);
                BinaryReader reader = new BinaryReader(stream);
                long length = localFile.Length;
                // The whole file is read into memory and sent as the request body.
                byte[] data = reader.ReadBytes((int)length);
                request.ContentLength = data.Length;

                Stream newStream = request.GetRequestStream();
                newStream.Write(data, 0, data.Length);

                WebResponse webResponse = request.GetResponse();
                StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                string response = "";
                while (true)
                {
                    string s = sr.ReadLine();
                    if (s == null)
                        break; // end of stream
                    response += s;
                }
                // Closing frees the connection: Mono keeps it, two to a host, until then
                webResponse.Close();

                // The trace link uses both parts when the folder id was parsed, only the view id
                // when it came from cid, and otherwise a general files link.
                if (!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(viewID))
                    config.SaveTrace(0, 0, string.Format("https://skydrive.live.com/#cid={0}&id={1}",
                        viewID, str));
                else if (!string.IsNullOrEmpty(viewID))
                    config.SaveTrace(0, 0, string.Format("https://skydrive.live.com/#cid={0}", viewID));
                else
                    config.SaveTrace(0, 0, "https://skydrive.live.com/me/files");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return false;
        }

        #region Json classes
        /// <summary>
        /// JSON file representation
        /// </summary>
        public class JSONFile
        {
            private string _id;
            private string _name;
            private string _type;
            private string _parent_id;
            private string _upload_location;

            /// <summary>
            /// These property names match the JSON keys so the RestSharp deserializer fills them;
            /// upload_location is not read by this code.
            /// </summary>
            public string id
            {
                get
                {
                    return _id;
                }
                set
                {
                    _id = value;
                }
            }

            public string name
            {
                get
                {
                    return _name;
                }
                set
                {
                    _name = value;
                }
            }

            public string type            
            {
                get
                {
                    return _type;
                }
                set
                {
                    _type = value;
                }
            }

            public string parent_id
            {
                get
                {
                    return _parent_id;
                }
                set
                {
                    _parent_id = value;
                }
            }

            public string upload_location
            {
                get
                {
                    return _upload_location;
                }
                set
                {
                    _upload_location = value;
                }
            }
        }

        /// <summary>
        /// JSON files 
        /// </summary>
        public class JSONFiles
        {
            List<JSONFile> _data;

            /// <summary>
            /// The list of items under the response's "data" key; it stays null when that key is
            /// absent, and GetNodes then ends in its catch.
            /// </summary>
            public List<JSONFile> data
            {
                get
                {
                    return _data;
                }
                set
                {
                    _data = value;
                }
            }
        }
        #endregion
    }
}
