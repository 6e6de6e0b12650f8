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
    public class IRISNextExport : ConnectorExport
    {
        public IRISNextExport() : base("DrareNo.IRISNext.dll", false) { }

        public override Boolean IsUserNameRequired() { return true; }

        public override Boolean IsPasswordRequired() { return true; }

        public override Boolean IsServerRequired() { return true; }

        /// <summary>The connector takes no proxy.</summary>
        public override Boolean IsProxyServerRequired() { return false; }

        public override Boolean CanExportToRootFolder() { return false; }

        public override Boolean ContentTypeMustBeSelected() { return true; }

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
    }
}
