using System;

namespace ECMConnectors
{
    /// <summary>Instanciate the export of a destination whose connector this program holds.</summary>
    public class ExportFactory
    {
        /// <summary>
        /// Returns the export for conType, matched case-insensitively as ConfigFactory does; a type
        /// without a connector here throws ArgumentException with the type name as its message.
        /// </summary>
        public static IExport GetExport(String conType)
        {
            if ("DROPBOX" == conType.ToUpper())
                return new DropboxExport();
            else if ("IRISNEXT" == conType.ToUpper())
                return new IRISNextExport();
            else if ("SKYDRIVE" == conType.ToUpper())
                return new SkyDriveExport();
            else
                throw new ArgumentException(conType);
        }
    }
}
