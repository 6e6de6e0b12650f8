// Stand-in for the IRIS Next client library, which cannot be had: the namespaces and only the
// members that 013_DrareNo/src/TorroVan/Wrapper.cs calls, over the in-memory repository of
// LowLevel.cs, which a data file fills (see Services.cs for the setting that names it).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace IRISNext.Types
{
    public class MCode
    {
        public string Code { get; set; }
        public MCode(string code) { Code = code; }
        public MCode(MCode code) : this(code.Code) { }
        public override bool Equals(object obj) { return obj is MCode other && other.Code == Code; }
        public override int GetHashCode() { return Code == null ? 0 : Code.GetHashCode(); }
        public override string ToString() { return Code; }
    }

    public class MLocalizedLabel
    {
        public string Language { get; set; }
        public string Value { get; set; }
    }

    public class MLocalizedDescription
    {
        public string Language { get; set; }
        public string Value { get; set; }
    }

    public class MStateInfo
    {
        public string Value { get; set; }
    }

    public static class ReservedObjects
    {
        public static readonly MCode RESERVED_OBJECT_FIELD_DESCRIPTION = new MCode("DESCRIPTION");
        public static readonly MCode RESERVED_OBJECTTYPE_FIELD_CODE = new MCode("OBJECTTYPE");
    }

    // Objects
    public class MDCObjectBaseProperties
    {
        public IList<MLocalizedDescription> Labels { get; set; } = new List<MLocalizedDescription>();
        public MCode ObjectType { get; set; }
    }

    public class MDCObjectVersionInfo
    {
        public MCode Code { get; set; }
    }

    public class MDCObjectInfo
    {
        public MCode Code { get; set; }
        public MDCObjectBaseProperties Properties { get; set; }
        public MDCObjectVersionInfo RootVersion { get; set; }
    }

    public class MSearchResult<T>
    {
        public List<T> Results { get; set; } = new List<T>();
    }

    public class MSearchIdResult
    {
        public int Size { get; set; }
    }

    public class MDCObjectPosition
    {
        public const int POSITION_LAST_CHILD_OF = 1;
        public MCode Reference { get; set; }
        public int Position { get; set; }
    }

    public class MDCObjectVersionData
    {
        public const string VERSIONTYPE_ROOT = "ROOT";
    }

    public class MDCObjectVersionCreateData
    {
        public MBinaryContentCreateData Data { get; set; }
        public string VersionType { get; set; }
        public bool GenerateBarcode { get; set; }
    }

    public class MDCObjectVersionUpdateData
    {
        public MBinaryContentCreateData Data { get; set; }
        public bool GenerateBarcode { get; set; }
        public MCode VersionToUpdate { get; set; }
    }

    public class MDCObjectVersionsDataUpdate
    {
        public MDCObjectVersionUpdateData VersionToUpdateData { get; set; }
    }

    public class MAccessControlListInstanceData
    {
        public MCode Acl { get; set; }
    }

    public class MDCObjectSecurityData
    {
        public MAccessControlListInstanceData AclInstanceData { get; set; }
    }

    public class MDCObjectSecurityDataUpdate : MDCObjectSecurityData
    {
    }

    public class MDCObjectRetentionData
    {
        public MCode RetentionDefinition { get; set; }
    }

    public class MDCObjectRetentionDataUpdate : MDCObjectRetentionData
    {
    }

    public class MIndexField
    {
        public MCode Code { get; set; }
        public string Value { get; set; }
    }

    public class MIndexGroup
    {
        public MCode Code { get; set; }
        public List<MIndexField> Fields { get; } = new List<MIndexField>();
    }

    public class MIndexCard
    {
        public List<MIndexGroup> Groups { get; private set; }
        public void Initialize() { Groups = new List<MIndexGroup>(); }
    }

    public class MDCObjectCreateData
    {
        public MDCObjectBaseProperties Properties { get; set; }
        public MDCObjectPosition Position { get; set; }
        public MDCObjectVersionCreateData BinaryContent { get; set; }
        public MDCObjectSecurityData SecurityData { get; set; }
        public MDCObjectRetentionData RetentionData { get; set; }
        public MIndexCard IndexCard { get; set; }
    }

    public class MDCObjectUpdateData
    {
        public MDCObjectBaseProperties Properties { get; set; }
        public MDCObjectSecurityDataUpdate SecurityData { get; set; }
        public MDCObjectRetentionDataUpdate RetentionData { get; set; }
        public MIndexCard IndexCard { get; set; }
        public MDCObjectVersionsDataUpdate VersionsData { get; set; }
    }

    // Binaries
    public class BinaryData : IDisposable
    {
        public byte[] Bytes { get; private set; }
        public void SetFromFile(string path, bool delete)
        {
            Bytes = File.ReadAllBytes(path);
            if (delete)
                File.Delete(path);
        }
        public void Dispose() { Bytes = null; }
    }

    public class MBinaryContentBaseInfo
    {
        public string OriginalFileName { get; set; }
        public string MimeType { get; set; }
    }

    public class MBinaryContentCheckData
    {
        public const string ALGORITHM_SHA256 = "SHA-256";
        public string Algorithm { get; set; }
    }

    public class MBinaryContentCreateData
    {
        public const string STORAGE_INTERNAL = "INTERNAL";
        public MBinaryContentBaseInfo BaseInfo { get; set; }
        public MBinaryContentCheckData CheckData { get; set; }
        public string Storage { get; set; }
        public BinaryData DataAsRawBinary { get; } = new BinaryData();
    }

    // Object types and index models
    public class MDCObjectTypeData
    {
        public const string CANHAVERETENTION_MANDATORY = "MANDATORY";
        public const string CANHAVERETENTION_OPTIONAL = "OPTIONAL";
    }

    public class MVersionOptions
    {
        public bool AllowsInternalStorage { get; set; }
    }

    public class MDCObjectTypeInfo
    {
        public MCode Code { get; set; }
        public IList<MLocalizedLabel> Labels { get; set; } = new List<MLocalizedLabel>();
        public string Icon { get; set; }
        public MCode IndexModel { get; set; }
        public bool IsRoot { get; set; }
        public string AclEditMode { get; set; }
        public bool IsRetentionChosen { get; set; }
        public MVersionOptions VersionOptions { get; set; }
        public MStateInfo State { get; set; }
        public bool CanHaveSavedQueryData { get; set; }
        public List<MCode> ChildObjectTypes { get; set; } = new List<MCode>();
        public string DefaultRetention { get; set; }
        public string CanHaveRetention { get; set; } = "";
    }

    public class MIndexFieldInfo
    {
        public MCode Code { get; set; }
        public IList<MLocalizedLabel> Labels { get; set; } = new List<MLocalizedLabel>();
        public string Type { get; set; }
        public bool Required { get; set; }
        public MCode AuthorityList { get; set; }
        public int MaximumCardinality { get; set; } = 1;
        public bool GetRequired() { return Required; }
    }

    public class MIndexGroupInfo
    {
        public MCode Code { get; set; }
        public List<MIndexFieldInfo> Fields { get; set; } = new List<MIndexFieldInfo>();
    }

    public class MIndexModelInfo
    {
        public MCode Code { get; set; }
        public MStateInfo State { get; set; }
        public List<MIndexGroupInfo> Groups { get; set; } = new List<MIndexGroupInfo>();
    }

    // Lists
    public class MReferenceInfo
    {
        public MCode Code { get; set; }
        public IList<MLocalizedLabel> Labels { get; set; } = new List<MLocalizedLabel>();
    }

    public class MAuthorityListEntry
    {
        public MCode Code { get; set; }
        public IList<MLocalizedDescription> Labels { get; set; } = new List<MLocalizedDescription>();
    }

    public class MAuthorityListInfo
    {
        public MCode Code { get; set; }
        public List<MAuthorityListEntry> Entries { get; set; } = new List<MAuthorityListEntry>();
    }

    // Import jobs and batches
    public class MImportDataSource
    {
        public string Type { get; set; }
    }

    public class MImportJobDetails
    {
        public MImportDataSource ImportDataSource { get; set; }
    }

    public class MImportJobInfo
    {
        public MCode Code { get; set; }
        public IList<MLocalizedLabel> Labels { get; set; } = new List<MLocalizedLabel>();
        public MStateInfo State { get; set; }
        public MImportJobDetails Details { get; set; }
    }

    public class MImportBatchInfo
    {
        public MCode Code { get; set; }
        public string Path { get; set; }
    }

    public class MImportBatchCreateData
    {
        public MCode Job { get; set; }
        public string Path { get; set; }
        public string Variables { get; set; }
    }

    public class MImportBatchDocumentCreateData
    {
        public BinaryData Binary { get; } = new BinaryData();
        public string Filename { get; set; }
        public string Variables { get; set; }
    }

    // Standard import batches: Variables hold the body of a JSON object, without its braces
    public class MSIBatchCreateData
    {
        public MCode Job { get; set; }
        public JRaw Variables { get; set; }
    }

    public class MSIUnitCreateData
    {
        public JRaw Variables { get; set; }
    }

    public class MSIDocumentCreateData
    {
        public JRaw Variables { get; set; }
        public string OriginalFilename { get; set; }
    }

    public class MSIPageCreateData
    {
        public JRaw Variables { get; set; }
        public string OriginalFilename { get; set; }
    }
}

namespace IRISNext.Types
{
    public class MDatabaseLanguage
    {
        public string Language { get; set; }
        public bool Required { get; set; }
    }

    public class MDatabaseInfo
    {
        public List<MDatabaseLanguage> Languages { get; set; } = new List<MDatabaseLanguage>();
    }
}
