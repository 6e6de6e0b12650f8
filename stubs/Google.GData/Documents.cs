// Stand-in for the Documents List part of the Google Data client library (Google.GData.Documents,
// Google.Documents), which can't be had: only the members that 002_DrareNoGoogleDocsUploader and
// 012_DrareNo/src/GoogleDocs call. It reads the folder, folder-contents and everything feeds of
// the Documents List API (version 3), through Google.GData.Client.
using System;
using System.Xml.Linq;
using Google.GData.Client;
using Google.GData.Documents;

namespace Google.GData.Documents
{
    public class DocumentsService : Service
    {
        public DocumentsService(string applicationName)
            : base(ServiceNames.Documents, applicationName)
        {
        }
    }

    public class DocumentEntry : AbstractEntry
    {
        private static readonly XNamespace GData = "http://schemas.google.com/g/2005";
        internal string ResourceId;

        internal override void Read(XElement entry)
        {
            base.Read(entry);
            ResourceId = (string)entry.Element(GData + "resourceId");
        }
    }
}

namespace Google.Documents
{
    /// <summary>
    /// A document or folder of the Documents List, known by its resource id (e.g. "folder:abc").
    /// </summary>
    public class Document : Entry
    {
        public enum DocumentType
        {
            Document,
            Spreadsheet,
            PDF,
            Presentation,
            Folder,
            Form,
            Unknown,
        }

        public Document()
            : base(new DocumentEntry())
        {
        }

        public DocumentType Type { get; set; }

        public string ResourceId
        {
            get { return DocumentEntry.ResourceId; }
        }

        public DocumentEntry DocumentEntry
        {
            get { return (DocumentEntry)AtomEntry; }
        }
    }

    public class DocumentsRequest : FeedRequest<DocumentsService>
    {
        private const string Feeds = "https://docs.google.com/feeds/default/private/full";

        public DocumentsRequest(RequestSettings settings)
            : base(settings, new DocumentsService(settings.Application))
        {
        }

        /// <summary>
        /// All folders, wherever they are.
        /// </summary>
        public Feed<Document> GetFolders()
        {
            return Get<Document>(Feeds + "/-/folder");
        }

        /// <summary>
        /// The documents and folders in a folder.
        /// </summary>
        public Feed<Document> GetFolderContent(Document folder)
        {
            return Get<Document>(Feeds + "/" + Uri.EscapeDataString(folder.ResourceId) + "/contents");
        }

        /// <summary>
        /// All documents and folders.
        /// </summary>
        public Feed<Document> GetEverything()
        {
            return Get<Document>(Feeds + "?showfolders=true");
        }
    }
}
