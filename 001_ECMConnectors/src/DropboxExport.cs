using System;
using System.Collections.Generic;

namespace ECMConnectors
{
    /// <summary>
    /// Export to Dropbox through the DrareNo.DropBox connector: the user name is the account whose
    /// sign-in the connector keeps; folders are addressed by their path.
    /// </summary>
    public class DropboxExport : ConnectorExport
    {
        public DropboxExport() : base("DrareNo.DropBox.dll", true) { }

        public override Boolean IsUserNameRequired() { return true; }

        /// <summary>The destination has no index fields (the connector refuses GetIndexFields).</summary>
        public override void GetFields(out List<IndexField> optionalFields, out List<IndexField> mandatoryFields)
        {
            optionalFields = new List<IndexField>();
            mandatoryFields = new List<IndexField>();
        }
    }
}
