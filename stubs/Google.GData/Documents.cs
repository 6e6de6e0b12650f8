// Stand-in for the Documents List part of the Google Data client library (Google.GData.Documents,
// Google.Documents), which can't be had: only the members that 002_DrareNoGoogleDocsUploader and
// 012_DrareNo/src/GoogleDocs call. It reads the folder, folder-contents and everything feeds of
// the Documents List API (version 3), through Google.GData.Client, and tells an entry's kind and
// parent folders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Google.Documents;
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
        private const string Kind = "http://schemas.google.com/g/2005#kind";
        private const string Docs = "http://schemas.google.com/docs/2007#";
        internal string ResourceId;
        internal Document.DocumentType Type = Document.DocumentType.Unknown;
        internal List<string> ParentFolders = new List<string>();

        // The kind is the term of the kind category, e.g. "...#folder"
        internal override void Read(XElement entry)
        {
            base.Read(entry);
            ResourceId = (string)entry.Element(GData + "resourceId");
            var term = (string)entry.Elements(Atom + "category").FirstOrDefault(c => (string)c.Attribute("scheme") == Kind)?.Attribute("term");
            Type = Enum.TryParse(term?.Substring(term.IndexOf('#') + 1), true, out Document.DocumentType type) ? type : Document.DocumentType.Unknown;
            ParentFolders = Hrefs(entry, Docs + "parent").ToList();
        }

        // A folder is posted with its kind; other entries carry their content.
        internal override XElement Write()
        {
            var entry = base.Write();
            if (Type == Document.DocumentType.Folder)
            {
                entry.Add(new XElement(Atom + "category", new XAttribute("scheme", Kind), new XAttribute("term", Docs + "folder")));
            }
            return entry;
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

        public DocumentType Type
        {
            get { return DocumentEntry.Type; }
            set { DocumentEntry.Type = value; }
        }

        /// <summary>
        /// The addresses of the folders that hold the entry.
        /// </summary>
        public List<string> ParentFolders
        {
            get { return DocumentEntry.ParentFolders; }
        }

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
