using System;
using System.Collections.Generic;
using System.Linq;
using DrareNo;

namespace ECMConnectors
{
    /// <summary>
    /// Export to an IRIS Next server through the DrareNo.IRISNext connector: server, user name and
    /// password are asked, and each document is filed under an object type, the content type.
    /// </summary>
    public class IRISNextExport : AbstractExport
    {
        private const String assemblyFileName = "DrareNo.IRISNext.dll";

        public override Boolean IsUserNameRequired() { return true; }

        public override Boolean IsPasswordRequired() { return true; }

        public override Boolean IsServerRequired() { return true; }

        /// <summary>The connector takes no proxy.</summary>
        public override Boolean IsProxyServerRequired() { return false; }

        public override Boolean IsBrowsablePath() { return true; }

        public override Boolean CanExportToRootFolder() { return false; }

        public override Boolean ContentTypeMustBeSelected() { return true; }

        public override void Connect(IConfig iconfig)
        {
            _connect(iconfig, assemblyFileName);
        }

        public override void DisConnect()
        {
            _disConnect();
        }

        /// <summary>The folders under pathID, each with its own sub-folders.</summary>
        public override void GetPathNodes(ref List<PathNode> nodesLst, String pathID, String path)
        {
            _connection.ClearLastError();
            Node[] nodes = _connection.GetNodes(pathID);
            if (_connection.GetLastError() != null && _connection.GetLastError().Code != ErrorCode.Undefined)
            {
                throw new Exception(_connection.GetLastError());
            }
            _recursNodes(nodes, ref nodesLst, path, FOLDER_LOOKING_DEEP, new String[] { "Folder" }, new String[0]);
        }

        public override void GetFields(out List<IndexField> optionalFields, out List<IndexField> mandatoryFields)
        {
            optionalFields = new List<IndexField>();
            mandatoryFields = new List<IndexField>();
            _getFields(ref optionalFields, ref mandatoryFields, _config.PathID, _config.ContentType);
        }

        /// <summary>The IDs of the object types a document under PathId can have.</summary>
        public override List<String> GetContentTypes(String Path, String PathId)
        {
            _connection.ClearLastError();
            ObjectType[] types = _connection.GetObjectTypes(PathId);
            if (_connection.GetLastError() != null && _connection.GetLastError().Code != ErrorCode.Undefined)
            {
                throw new Exception(_connection.GetLastError());
            }
            return types.Select(type => type.Id).ToList();
        }

        /// <summary>
        /// Exports the file to the connected path; a refused export comes back in error. The
        /// integrated host's magic key is not held here, so the connector's own registration decides.
        /// </summary>
        public override void Run(String filepath, String filename, ref DrareNo.ErrorMessage error, List<IndexField> idxfieldLst)
        {
            try
            {
                _run(false, filepath, filename, _constructConfigXml(_config, false, false, false, false, false,
                    idxfieldLst, "", "", _config.ContentType, ""), assemblyFileName, "");
            }
            catch (Exception e)
            {
                error = e.Error;
            }
        }
    }
}
