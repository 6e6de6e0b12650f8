using System;
using System.Collections.Generic;
using System.Linq;
using DrareNo;
using DrareNo.Api;
using System.IO;
using System.Xml;

namespace ECMConnectors
{
    /// <summary>
    /// Abstract Export Object.
    /// </summary>
    public abstract class AbstractExport : IExport
    {
        /// <summary>
        /// Document type
        /// </summary>
        protected  const string type = "Document";

        /// <summary>Max node deep recursion.</summary>
        protected const int MAXDEEP_OFF = -1;

        /// <summary>Max node deep recursion to detect wether folders contain subfolders.</summary>
        protected const int FOLDER_LOOKING_DEEP = 2;

        /// <summary>Is Fusion connected to the ECM</summary>
        protected bool _connected;

        /// <summary>
        /// DrareNo.Api.Config instance
        /// </summary>
        protected Config _connection;

        /// <summary>
        /// Dico to keep childrens for each node
        /// </summary>
        private Dictionary<string, Node[]> _nodesDico = new Dictionary<string, Node[]>();
        
        /// <summary>
        /// Constructor
        /// </summary>
        public AbstractExport()
        {
            // A fresh Config is created per instance; _connect replaces it again when
            // reconnecting, so nothing else should hold on to it.
            _connection = new Config();
            _connected = false;
        }


        /// <summary>
        /// Destructor
        /// </summary>
        ~AbstractExport()
        {
            // The finalizer closes a connection left open by the caller. It runs on the finalizer
            // thread at an unspecified time, so callers should not rely on it for a timely
            // disconnect.
            if (_connected)
            {
                DisConnect();
            }
        }
        
        /// <summary>
        /// IConfig instance
        /// </summary>
        protected IConfig _config;

        /// <summary>
        /// Returns user name status
        /// </summary>
        /// <returns></returns>
        public abstract Boolean IsUserNameRequired();

        /// <summary>
        /// Returns password status
        /// </summary>
        /// <returns></returns>
        public abstract Boolean IsPasswordRequired();

        /// <summary>
        /// Returns server status
        /// </summary>
        /// <returns></returns>
        public abstract Boolean IsServerRequired();

        /// <summary>
        /// Returns Proxy Server status
        /// </summary>
        /// <returns></returns>
        public abstract Boolean IsProxyServerRequired();

        /// <summary>
        /// Returns a Boolean indicating whether path is browsable
        /// </summary>
        /// <returns></returns>
        public abstract Boolean IsBrowsablePath();

        /// <summary>
        /// Returns a Boolean indicating whether content type must be selected before exporting
        /// </summary>
        /// <returns></returns>
        public abstract Boolean ContentTypeMustBeSelected();

        /// <summary>
        /// Exports a batch to ECM using passed filename
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="filename"></param>
        /// <param name="error"></param>
        /// <param name="idxfieldLst"></param>
        public abstract void Run(String filepath, String filename, ref DrareNo.ErrorMessage error,
            List<IndexField> idxfieldLst);

        /// <summary>
        /// Returns list of index fields from current folder_id (through out arguments)
        /// </summary>
        /// <param name="optionalFields"></param>
        /// <param name="mandatoryFields"></param>
        public abstract void GetFields(out List<IndexField> optionalFields,
            out List<IndexField> mandatoryFields);

        /// <summary>
        /// Returns list of path nodes for passed id (through ref arguments)
        /// </summary>
        /// <param name="nodesLst"></param>
        public abstract void GetPathNodes(ref List<PathNode> nodesLst,String pathID,String path);

        /// <summary>
        /// Connects Fusion to the Export
        /// </summary>
        /// <param name="iconfig"></param>
        public abstract void Connect(IConfig iconfig);

        /// <summary>
        /// Returns the list of content types
        /// </summary>
        /// <returns></returns>
        public abstract List<String> GetContentTypes(String Path,String PathId);

        /// <summary>
        /// Returns Boolen value if export supports export to root folder or not, returns false if export doesn't support root folder export
        /// </summary>
        /// <returns></returns>
        public abstract Boolean CanExportToRootFolder();

        /// <summary>
        /// Disconnect Fusion from Export
        /// </summary>
        public abstract void DisConnect();

        /// <summary>
        /// Run export process
        /// </summary>
        /// <param name="irisNextBatchImpJob"></param>
        /// <param name="filepath"></param>
        /// <param name="filename"></param>
        protected void _run(Boolean irisNextBatchImpJob, String filepath, String filename, XmlDocument xmldoc, 
            String assemblyFileName, String SoftwareKey)
        {            
            // The temporary folder cleans itself up unless AutoDelete is cleared. The failure
            // paths below clear it so that export.log, export.trc and config.xml stay available
            // for diagnosis.
            TMPFolder tempFolder = new TMPFolder(true, "ECM_Connectors");
            Output output = new Output();

            if (!output.Load(assemblyFileName))
            {
                throw new Exception(output.GetLastError());
            }

            try
            {
            // The software key must be set after Load and before InitializeFromBuffer, because the
            // output module is configured from the XML only at initialisation.
            if (!output.SetParameter("MagicKey", SoftwareKey))
            {
                throw new Exception(output.GetLastError());
            }

            if (output.InitializeFromBuffer(xmldoc.InnerXml,
                Path.Combine(tempFolder.Path, "export.log"), Path.Combine(tempFolder.Path, "export.trc")))
            {
                // Each call uses a new GUID as the batch name, so two exports never share a batch
                // even when they carry the same file name.
                String batchName = Guid.NewGuid().ToString();

                // For a batch import job, the object is wrapped in StartBatch/StartDocument and
                // EndDocument/EndBatch signals. The end signals are only sent when AddObject
                // succeeds, because a failure throws first.
                if (irisNextBatchImpJob)
                {
                    output.AddSignal(batchName, "StartBatch");
                    output.AddSignal(batchName, "StartDocument");
                }
                
                List<String> LstFilePath = new List<String>();
                LstFilePath.Add(filepath);
                System.GC.Collect();
                // For a batch job, the object is filed under the batch name; otherwise it is filed
                // under the fixed "Document" type. Only one file path is passed per call.
                if (!output.AddObject(irisNextBatchImpJob ? batchName : type, filename, LstFilePath))
                {
                    // The generated configuration is written next to the logs before throwing, so
                    // the failing export can be reproduced from the kept folder.
                    xmldoc.Save(Path.Combine(tempFolder.Path, "config.xml"));                        
                    tempFolder.AutoDelete = false;
                    throw new Exception(output.GetLastError());
                }

                if (irisNextBatchImpJob)
                {
                    output.AddSignal(batchName, "EndDocument");
                    output.AddSignal(batchName, "EndBatch");
                }               
            }
            else
            {
                xmldoc.Save(Path.Combine(tempFolder.Path, "config.xml"));
                tempFolder.AutoDelete = false;
                throw new Exception(output.GetLastError());
            }
            }
            finally
            {
                // The output engine is released on every path, so no export leaves its
                // connection open.
                output.Release();
            }
        }

        /// <summary>
        /// Consutrcs Temp Config XML
        /// </summary>
        protected static XmlDocument _constructConfigXml(IConfig conf, Boolean isDropBox, 
            Boolean isGoogleDrive, Boolean isSharepoint, Boolean isTherefore, 
            Boolean isIrisNextBatchImpJob, List<IndexField> idxfieldLst, String objType,
            String batchImpJobDBName, String contentTypeID, String tenant)
		{
			// The structure is built as config > connection > ruleset > rule > field*. The output
			// module reads this as the whole export definition.
			XmlDocument xmldocOutput = new XmlDocument();

			XmlNode declarationNode = xmldocOutput.CreateNode(XmlNodeType.XmlDeclaration, "", "");
			xmldocOutput.AppendChild(declarationNode);

			XmlElement configElement = xmldocOutput.CreateElement("", "config", "");
			xmldocOutput.AppendChild(configElement);

			// create connection node
			XmlElement connectionElement = xmldocOutput.CreateElement("", "connection", "");
			connectionElement.SetAttribute("name", "MyConnection");
			connectionElement.SetAttribute("server", conf.Server);
			connectionElement.SetAttribute("username", conf.Username);
            // Dropbox and Google Drive are flagged as OAuth-based. Only Therefore gets a tenant
            // attribute, and the two flags are never written together.
            if (isDropBox | isGoogleDrive)
            {
                connectionElement.SetAttribute("oauthBased", "true");
                // The OAuth connectors know the account by the name oauthUser.
                connectionElement.SetAttribute("oauthUser", conf.Username);
            }
            else if (isTherefore)
                connectionElement.SetAttribute("tenant", tenant);

            if (!String.IsNullOrEmpty(conf.ProxyServer))
            {
                connectionElement.SetAttribute("proxyHost", conf.ProxyServer.Split(':')[0]);
                connectionElement.SetAttribute("proxyPort", conf.ProxyServer.Split(':').Last());
            }

            // The password is stored only in encrypted form in the generated XML.
            connectionElement.SetAttribute("password", DrareNo.Tools.Encrypt(conf.Password));

            // The database is the part of Path before the first '/'. For example, "Sales/Invoices"
            // gives "Sales"; a path without '/' is used whole.
            String database = conf.Path;
            if (conf.Path.IndexOf('/') > -1)
            {
                database = conf.Path.Remove(conf.Path.IndexOf('/'), conf.Path.Length - conf.Path.IndexOf('/'));
            }

            // A batch import job gets its database attribute later from batchImpJobDBName instead
            // of from the path.
            if (!isIrisNextBatchImpJob)
            {
                connectionElement.SetAttribute("database", database);
            }


            configElement.AppendChild(connectionElement);

            XmlElement rulesetElement = xmldocOutput.CreateElement("", "ruleset", "");
            rulesetElement.SetAttribute("name", "MyRuleSet");
            rulesetElement.SetAttribute("type", "");
            connectionElement.AppendChild(rulesetElement);

            XmlElement ruleElement = xmldocOutput.CreateElement("", "rule", "");
            ruleElement.SetAttribute("name", "name");

            // The rule type is chosen in this order: Therefore uses PathID; SharePoint uses
            // contentTypeID; other targets use objType, or "Document" when objType is empty.
            // Branches further down can still overwrite this value.
            if (!isTherefore)
            {
                if (isSharepoint)
                    ruleElement.SetAttribute("type", contentTypeID);
                else if (objType.Length > 0)
                    ruleElement.SetAttribute("type", objType);
                else
                    ruleElement.SetAttribute("type", type);
            }
            else
                ruleElement.SetAttribute("type", conf.PathID);

            if (isSharepoint)
            {
                if (conf.Path != null && conf.Path.Length > 0)
                {
                    // For SharePoint, the database segment and its '/' are stripped. For example,
                    // "Sales/Invoices" becomes the rule path "Invoices", and "Sales" becomes "".
                    String path = conf.Path.Substring(Math.Min(database.Length + 1, conf.Path.Length));
                    ruleElement.SetAttribute("path", path);
                }
            }
            else if (isIrisNextBatchImpJob)
            {
                ruleElement.SetAttribute("path", "");
                // The GUID is written with surrounding double quotes, in the same quoted form used
                // for field values.
                ruleElement.SetAttribute("guid", "\"" + Guid.NewGuid().ToString() + "\"");
                connectionElement.SetAttribute("database",batchImpJobDBName);
                // A batch job overrides any type set above with ":job:" followed by PathID.
                ruleElement.SetAttribute("type", ":job:" + conf.PathID);
            }
            else
            {
                // Dropbox addresses folders by their textual path; other services use the folder
                // ID. A non-empty contentTypeID overrides the type chosen above.
                ruleElement.SetAttribute("path", isDropBox ? conf.Path : conf.PathID);
                if ("" != contentTypeID)
                    ruleElement.SetAttribute("type", contentTypeID);
            }

            ruleElement.SetAttribute("class", "");
            ruleElement.SetAttribute("anchor", "0");
            ruleElement.SetAttribute("acl", "");
            // overwrite="3" (Update) lets an upload replace an existing document of the same name.
            ruleElement.SetAttribute("overwrite", "3");
            rulesetElement.AppendChild(ruleElement);

            // An empty list produces a rule with no field elements.
            if (idxfieldLst.Count > 0)
            {
                foreach (IndexField idxfield in idxfieldLst)
                {
                    XmlElement fieldElement = xmldocOutput.CreateElement("", "field", "");
                    fieldElement.SetAttribute("label", idxfield.ID);

                    String value = idxfield.Value;
                    // SharePoint multi-select values are separated by ';' rather than ','. For
                    // example, "a,b" is written as "a;b".
                    if (isSharepoint && idxfield.MultiSelect)
                    {
                        value = value.Replace(',', ';');
                    }

                    // Every value is wrapped in double quotes inside CDATA. For example, a value
                    // of abc is written as "abc", and an empty value becomes "".
                    XmlCDataSection cdataElement = xmldocOutput.CreateCDataSection("\"" + value + "\"");
                    fieldElement.AppendChild(cdataElement);

                    ruleElement.AppendChild(fieldElement);
                }
            }
            return xmldocOutput;
        }

        /// <summary> Sort ndoes by name.</summary>
        protected static void sortByName(ref DrareNo.Node[] nodes)
        {
            // Nodes with a null name sort before named ones, two null names compare as equal, and
            // named nodes use culture-sensitive string comparison.
            Array.Sort(nodes, delegate (Node node1, Node node2)
                {
                    if (node1.Name != null || node2.Name != null)
                    {
                        if (node1.Name != null)
                        {
                            if (node2.Name != null)
                            {
                                return node1.Name.CompareTo(node2.Name);
                            }
                            else
                            {
                                return 1;
                            }
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
            );
        }

        /// <summary>Recursion method to build Path Nodes list.</summary>
        ///  <param name="nodesParam"> The list of nodes to add in the pathNode list.</param>
        ///  <param name="Nodes"> The final list of pathnode</param>
        ///  <param name="path"> The node path to build </param>
        ///  <param name="maxdeep"> The max detph of childrens to search</param>
        ///  <param name="typesToInclude"> In case you want to include only some type of nodes</param>
        ///  <param name="typesToExclude"> In case you want to exclude only some type of nodes (this parameter cannot be informed at the same time with typesToInclude)</param>
        protected void _recursNodes(Node[] nodesParam, ref List<PathNode> Nodes, String path, int maxdeep, String[] typesToInclude, String[] typesToExclude)
        {
            // The array is sorted in place, so the caller's array order changes too.
            sortByName(ref nodesParam);
            // Exactly one of the include and exclude lists must be non-empty. Both set throws
            // here; neither set throws on the first named node.
            if (typesToInclude.Length > 0 && typesToExclude.Length > 0)
            {
                throw new System.Exception();
            }
            // MAXDEEP_OFF (-1) means no depth limit. Any other value drops by one per level and
            // stops at 0. For example, maxdeep 2 returns a node and its direct children.
            if (MAXDEEP_OFF != maxdeep)
            {
                if (maxdeep == 0)
                {
                    return;
                }
            }
            if (nodesParam.Length == 0)
            {
                return;
            }
            foreach (Node node in nodesParam)
            {
                // Nodes without a name are skipped entirely, and their children are never fetched.
                if (node.Name != null)
                {
                    bool match = false;
                    if (typesToInclude.Length > 0)
                    {
                        foreach (String tmp in typesToInclude)
                        {
                            // Type matching ignores case, so "Folder" and "folder" are treated as
                            // the same type.
                            if (tmp.ToLower() == node.Type.ToLower())
                            {
                                match = true;
                            }
                        }
                    }
                    else if (typesToExclude.Length > 0)
                    {
                        match = true;
                        foreach (String tmp in typesToExclude)
                        {
                            if (tmp.ToLower() == node.Type.ToLower())
                            {
                                match = false;
                            }
                        }
                    }
                    else
                    {
                        throw new System.Exception();
                    }
                    if (match)
                    {
                        PathNode pathNode = new PathNode(node.Name, node.Id);
                        Nodes.Add(pathNode);
                        // The last error is cleared first so the check below reflects only this
                        // GetNodes call, even when the children come from the cache.
                        _connection.ClearLastError();
                        Node[] children;
                        // Children that were read without error are cached per node ID for the
                        // lifetime of this instance, so repeated browsing reuses them and never
                        // sees later changes on the server.
                        if (_nodesDico.ContainsKey(node.Id))
                            children = _nodesDico[node.Id];
                        else
                        {
                            _nodesDico[node.Id] = _connection.GetNodes(node.Id);
                            children = _nodesDico[node.Id];
                        }
                        if (_connection.GetLastError() != null && _connection.GetLastError().Code != ErrorCode.Undefined)
                        {
                            // A failed lookup is not kept, so the next browse asks again.
                            _nodesDico.Remove(node.Id);
                            throw new Exception(_connection.GetLastError());
                        }
                        // Children are fetched before the depth check in the recursive call. A
                        // node at the last allowed level therefore still costs one GetNodes call,
                        // but its Children list stays empty.
                        _recursNodes(children, ref pathNode.Children, path+node.Name+"/", maxdeep - 1, typesToInclude, typesToExclude);
                    }
                }
            }
        }

        /// <summary>Disconnect method.</summary>
        protected void _disConnect()
        {
            // Calling this when already disconnected does nothing.
            if (_connected)
            {
                _connection.Disconnect();
                _connected = false;
            }
        }

        /// <summary>Get Fields of current ECM folder.</summary>
        protected void _getFields(ref List<IndexField> optionalFields, ref List<IndexField> mandatoryFields, String id, String contentTypeID)
        {
            // An empty or null ID leaves both lists unchanged.
            if (id != null && id.Length > 0)
            {
                _connection.ClearLastError();
                DrareNo.IndexField[] fields = null;
                // A non-empty content type takes precedence over the folder ID when looking up
                // fields.
                if ("" != contentTypeID)
                {
                    fields = _connection.GetIndexFields(contentTypeID);
                }
                else
                {
                    fields = _connection.GetIndexFields(id);
                }
                DrareNo.ErrorMessage lr = _connection.GetLastError();
                // Errors coded FolderName, or with an Undefined level, are tolerated, and the
                // fields returned so far are still processed.
                if (lr != null && lr.Code != DrareNo.ErrorCode.Undefined &&
                    DrareNo.ErrorCode.FolderName != lr.Code && lr.Level != DrareNo.ErrorLevel.Undefined)
                {
                    throw new Exception(_connection.GetLastError());
                }
                foreach (DrareNo.IndexField field in fields)
                {
                    String[] list = null;
                    ECMConnectors.IndexField indexfield = null;
                    // Only fields that reference a list trigger a GetList call. The error check
                    // here uses the same tolerance as the one above.
                    if (field.List != null && field.List.Length > 0)
                    {
                        _connection.ClearLastError();
                        list = _connection.GetList(field.List);
                        DrareNo.ErrorMessage errMsg = _connection.GetLastError();
                        if (errMsg != null && errMsg.Code != DrareNo.ErrorCode.Undefined && DrareNo.ErrorCode.FolderName != errMsg.Code && errMsg.Level != DrareNo.ErrorLevel.Undefined)
                        {
                            throw new Exception(_connection.GetLastError());
                        }
                    }
                    if (list != null)
                    {
                        // A field counts as a file field when its type equals "FILE", ignoring
                        // case. Every field starts with an empty value.
                        indexfield = new ECMConnectors.IndexField(field.Id, field.Name, "", list, field.Multiple, ("FILE".ToUpper() == field.Type.ToUpper()));
                    }
                    else
                    {
                        indexfield = new ECMConnectors.IndexField(field.Id, field.Name, "", ("FILE".ToUpper() == field.Type.ToUpper()));
                    }
                    // Each field goes into exactly one of the two lists, depending on its Required
                    // flag.
                    if (field.Required)
                    {
                        mandatoryFields.Add(indexfield);
                    }
                    else
                    {
                        optionalFields.Add(indexfield);
                    }
                }
            }
        }

        /// <summary>Returns the database path ID associated to the passed path.</summary>
        protected String _getDatabasePathID(String path)
        {
            // Only the database segment before the first '/' is looked up. The name match is exact
            // and case-sensitive.
            if (path != null && path.Length > 0)
            {
                String database = path;
                if (path.IndexOf('/') > -1)
                {
                    database = path.Remove(path.IndexOf('/'), path.Length - path.IndexOf('/'));
                }
                _connection.ClearLastError();
                DrareNo.Database[] databases = _connection.GetDatabases();
                if (_connection.GetLastError() != null && _connection.GetLastError().Code != DrareNo.ErrorCode.Undefined)
                {
                    throw new Exception(_connection.GetLastError());
                }
                foreach (DrareNo.Database db in databases)
                {
                    if (db.Name.Equals(database))
                    {
                        return db.Id;
                    }
                }
            }
            // An empty string means the path was empty or no database matched.
            return "";
        }

        ///<summary>Sets the path of the export.</summary>
        public void SetPath(String path)
        {
            _config.Path = path;
        }

        ///<summary>Sets the path id of the export.</summary>
        public void SetPathID(String pathid)
        {
            _config.PathID = pathid;
        }

        /// <summary>Indicates whether Fusion is connected to the ECM.</summary>
        public bool IsConnected()
        {
            return _connected;
        }

        /// <summary>
        /// This must run before SetPath and SetPathID, because those write to the _config assigned
        /// here.
        /// </summary>
        protected void _connect(IConfig iconfig, String assemblyFileName)
        {
            _config = iconfig;
            // if connected then disconnect
            if (_connected)
            {
                // Reconnecting disconnects first and starts from a new Config, so parameters from
                // the earlier session are not carried over.
                this.DisConnect();
                _connected = false;
                _connection = new Config();
            }
            if (!_connection.Load(assemblyFileName))
            {
                throw new Exception(_connection.GetLastError());
            }
            // The connector is picked by the full type name, so renaming or moving
            // GoogleDocsConfig or ThereforeConfig changes this behaviour.
            if ("ECMConnectors.GoogleDocsConfig" == iconfig.GetType().FullName)
            {
                _connection.SetParameter("oauthBased", "true");
            }
            else if("ECMConnectors.ThereforeConfig" == iconfig.GetType().FullName)
            {
                String server = "";
                String tenant = "";
                Therefore.readThereforeSettings(out server,out tenant);
                if (tenant.Length>0)
                {
                    _connection.SetParameter("tenant", tenant);
                }
                // For Therefore, the server from readThereforeSettings overwrites whatever server
                // the caller's config held.
                iconfig.Server = server;
            }
            else if ("ECMConnectors.IRISNextConfig" == iconfig.GetType().FullName)
            {
                // The database is the part of Path before the first '/', as in _constructConfigXml.
                _connection.SetParameter("database", iconfig.Path.Split('/')[0]);
            }

            // The proxy server is "host:port"; without one the connector looks up the system's. It
            // goes first, since a changed account makes the connector sign out through it.
            if (!String.IsNullOrEmpty(iconfig.ProxyServer))
            {
                _connection.SetParameter("proxyHost", iconfig.ProxyServer.Split(':')[0]);
                _connection.SetParameter("proxyPort", iconfig.ProxyServer.Split(':').Last());
            }

            // Empty credentials are simply not sent, and no error is raised for them. Username,
            // Password and Server must not be null, though, because Length is read on each.
            // The Dropbox connector knows the account by the name oauthUser.
            String userLabel = "ECMConnectors.DropboxConfig" == iconfig.GetType().FullName ? "oauthUser" : "username";
            if (iconfig.Username.Length > 0 && !_connection.SetParameter(userLabel, iconfig.Username))
            {
                throw new Exception(_connection.GetLastError());
            }
            if (iconfig.Password.Length > 0 && !_connection.SetParameter("password", iconfig.Password))
            {
                throw new Exception(_connection.GetLastError());
            }

            if (iconfig.Server.Length > 0 && !_connection.SetParameter("server", iconfig.Server))
            {
                throw new Exception(_connection.GetLastError());
            }
         
            if (!_connection.Connect())
            {
                throw new Exception(_connection.GetLastError());
            }
            // The connected flag is set only after Connect succeeds, so a failed attempt leaves
            // the instance disconnected.
            _connected = true;
        }
    }
}
