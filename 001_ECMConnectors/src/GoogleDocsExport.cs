namespace ECMConnectors
{
    /// <summary>Export to Google Docs through the DrareNo.GoogleDocs connector.</summary>
    public class GoogleDocsExport : ConnectorExport
    {
        public GoogleDocsExport() : base("DrareNo.GoogleDocs.dll", false, true) { }
    }
}
