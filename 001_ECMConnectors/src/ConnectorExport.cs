using System;
using System.Collections.Generic;
using DrareNo;

namespace ECMConnectors
{
    /// <summary>
    /// Export through a connector of this program, loaded by file name. By default the destination
    /// is a cloud one whose connector signs in with OAuth, so no login field is asked; the
    /// connector takes a proxy (host:port), without one it looks up the system's.
    /// </summary>
    public abstract class ConnectorExport : AbstractExport
    {
        private readonly String assemblyFileName;
        private readonly Boolean isDropBox;

        protected ConnectorExport(String assemblyFileName, Boolean isDropBox)
        {
            this.assemblyFileName = assemblyFileName;
            this.isDropBox = isDropBox;
        }

        public override Boolean IsUserNameRequired() { return false; }

        public override Boolean IsPasswordRequired() { return false; }

        public override Boolean IsServerRequired() { return false; }

        public override Boolean IsProxyServerRequired() { return true; }

        public override Boolean IsBrowsablePath() { return true; }

        public override Boolean CanExportToRootFolder() { return true; }

        public override Boolean ContentTypeMustBeSelected() { return false; }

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

        /// <summary>The destination has no content types.</summary>
        public override List<String> GetContentTypes(String Path, String PathId)
        {
            return new List<String>();
        }

        /// <summary>
        /// Exports the file to the connected path; a refused export comes back in error. The
        /// integrated host's magic key is not held here, so the connector's own registration decides.
        /// </summary>
        public override void Run(String filepath, String filename, ref DrareNo.ErrorMessage error, List<IndexField> idxfieldLst)
        {
            try
            {
                _run(false, filepath, filename, _constructConfigXml(_config, isDropBox, false, false, false, false,
                    idxfieldLst, "", "", _config.ContentType, ""), assemblyFileName, "");
            }
            catch (Exception e)
            {
                error = e.Error;
            }
        }
    }
}
