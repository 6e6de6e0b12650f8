namespace ECMConnectors
{
    /// <summary>Export to SkyDrive through the DrareNo.SkyDrive connector.</summary>
    public class SkyDriveExport : ConnectorExport
    {
        public SkyDriveExport() : base("DrareNo.SkyDrive.dll", false) { }
    }
}
