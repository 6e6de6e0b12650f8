/*
 * Sets out an export destination: queries report which settings it needs and whether paths can be
 * browsed, Connect takes an IConfig, and Run sends one file with index fields, reporting failure
 * through the ref error.
 */
using System.Collections.Generic;

namespace ECMConnectors{
	public interface IExport{
        void Run(string filepath, string filename, ref DrareNo.ErrorMessage error, List<IndexField> idxfieldLst);
        void GetFields(out List<IndexField> optionalFields, out List<IndexField> mandatoryFields);
        /// <summary>
        /// Fills the caller's list with the nodes under the given path and path ID.
        /// </summary>
        void GetPathNodes(ref List<PathNode> nodesLst, string pathID, string path);
        bool IsServerRequired();
        bool IsUserNameRequired();
        bool IsPasswordRequired();
        bool IsProxyServerRequired();
        bool IsBrowsablePath();
        bool CanExportToRootFolder();
        bool ContentTypeMustBeSelected();
        void SetPath(string path);
        void SetPathID(string pathid);
        void Connect(IConfig iconfig);
        List<string> GetContentTypes(string Path, string PathId);
        bool IsConnected();
        void DisConnect();
    }
}
