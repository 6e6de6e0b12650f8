/*
 * Data-contract types that map JSON bodies of the Box API: users, folders, files, paged listings
 * and error replies, each property bound to its JSON key by DataMember. Users and entries build up
 * by inheritance. BoxObject's type, id and name come first, then the mini forms, then full forms
 * with timestamps, owners and parent. Every member sets EmitDefaultValue = false, so null strings
 * and objects, zero numbers and false flags are left out when serialized. Because of this, a body
 * built with the two-argument constructors carries little more than a parent id and a name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DrareNo.Box;

/// <summary>
/// Only groups the nested contract types and has no members of its own. Being internal, none of
/// them are visible outside this assembly.
/// </summary>
internal static class BoxHelper
{
    #region Objects

    /// <summary>
    /// Base for the user and entry types. The id is kept as a string, so it passes through
    /// unchanged rather than being parsed as a number.
    /// </summary>
    [DataContract]
    public class BoxObject
    {
        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Reduced user form, used by the entry and lock types for created_by, modified_by and
    /// owned_by.
    /// </summary>
    [DataContract]
    public class BoxMiniUser : BoxObject
    {
        [DataMember(EmitDefaultValue = false, Name = "login")]
        public string Login { get; set; }
    }

    [DataContract]
    public class BoxUser : BoxMiniUser
    {
        [DataMember(EmitDefaultValue = false, Name = "created_at")]
        public string CreatedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "modified_at")]
        public string ModifiedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "language")]
        public string Language { get; set; }

        /// <summary>
        /// A zero is not emitted, and a missing key reads back as 0, so "no space" and "not sent"
        /// cannot be told apart here.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "space_amount")]
        public long SpaceAmount { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "space_used")]
        public long SpaceUsed { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "max_upload_size")]
        public long MaxUploadSize { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "job_title")]
        public string JobTitle { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "phone")]
        public string Phone { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "address")]
        public string Address { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "avatar_url")]
        public string AvatarUrl { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "role")]
        public string Role { get; set; }

        /// <summary>
        /// Declared as object, so its JSON shape is not mapped to typed members in this file.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "tracking_codes")]
        public object TrackingCodes { get; set; }

        /// <summary>
        /// Like the other bool flags, false is never emitted and an absent key reads as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "can_see_managed_users")]
        public bool CanSeeManagedUsers { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "is_sync_enabled")]
        public bool IsSyncEnabled { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "is_exempt_from_device_limit")]
        public bool IsExemptFromDeviceLimit { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "is_exempt_from_login_verification")]
        public bool IsExemptFromLoginVerification { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "enterprise")]
        public object Enterprise { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "my_tags")]
        public string[] MyTags { get; set; }
    }

    # region Folder
    /// <summary>
    /// Minimal reference to a folder or file. BoxMiniFolder and BoxMiniFile add no members, so only
    /// the declared C# type tells them apart.
    /// </summary>
    [DataContract]
    public class BoxMiniEntry : BoxObject
    {
        [DataMember(EmitDefaultValue = false, Name = "sequence_id")]
        public string SequenceId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "etag")]
        public string Etag { get; set; }
    }

    /// <summary>
    /// Full entry shared by BoxFolder and BoxFile, holding timestamps, owners, parent and path.
    /// </summary>
    [DataContract]
    public class BoxEntry : BoxMiniEntry
    {
        public BoxEntry()
        {
        }

        /// <summary>
        /// Sets only Parent, holding just an id, and Name. Size is 0 and all other members are
        /// null, so none of them are serialized. For example, new BoxFile("0", "a.txt") yields a
        /// body with name "a.txt" and parent { id "0" } and nothing else.
        /// </summary>
        public BoxEntry(string parentId, string name)
        {
            Parent = new BoxMiniFolder { Id = parentId };
            Name = name;
        }

        [DataMember(EmitDefaultValue = false, Name = "created_at")]
        public string CreatedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "modified_at")]
        public string ModifiedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "description")]
        public string Description { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "size")]
        public long Size { get; set; }

        /// <summary>
        /// Mini folders listed under path_collection, with total_count giving their number.
        /// </summary>
        [DataContract]
        public class BoxPathCollection
        {
            [DataMember(EmitDefaultValue = false, Name = "total_count")]
            public long TotalCount { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "entries")]
            public IList<BoxMiniFolder> Entries { get; set; }
        }

        [DataMember(EmitDefaultValue = false, Name = "path_collection")]
        public BoxPathCollection PathCollection { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "created_by")]
        public BoxMiniUser CreatedBy { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "modified_by")]
        public BoxMiniUser ModifiedBy { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "trashed_at")]
        public string TrashedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "purged_at")]
        public string PurgedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "content_created_at")]
        public string ContentCreatedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "content_modified_at")]
        public string ContentModifiedAt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "owned_by")]
        public BoxMiniUser OwnedBy { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "shared_link")]
        public object SharedLink { get; set; }

        /// <summary>
        /// When set by the two-argument constructor this holds only an id. Its other fields stay
        /// null and are not emitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "parent")]
        public BoxMiniFolder Parent { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "item_status")]
        public string ItemStatus { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "permissions")]
        public object Permissions { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "tags")]
        public string[] Tags { get; set; }
    }

    [DataContract]
    public class BoxMiniFolder : BoxMiniEntry
    {
    }

    /// <summary>
    /// Full folder. Its item_collection holds full entries together with paging fields.
    /// </summary>
    [DataContract]
    public class BoxFolder : BoxEntry
    {
        public BoxFolder()
        {
        }

        /// <summary>
        /// Passes straight to BoxEntry, so the folder body has only parent and name.
        /// </summary>
        public BoxFolder(string parentId, string name) : base(parentId, name)
        {
        }

        [DataMember(EmitDefaultValue = false, Name = "folder_upload_email")]
        public object FolderUploadEmail { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "item_collection")]
        public BoxItemCollection ItemCollection { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "sync_state")]
        public string SyncState { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "has_collaborations")]
        public bool HasCollaborations { get; set; }
    }
    #endregion

    #region ItemCollection
    /// <summary>
    /// Paging fields shared by both listing forms. A zero offset or limit is not emitted, and an
    /// absent one reads back as 0.
    /// </summary>
    [DataContract]
    public abstract class AbstractBoxItemCollection
    {
        [DataMember(EmitDefaultValue = false, Name = "total_count")]
        public long TotalCount { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "offset")]
        public int Offset { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "limit")]
        public int Limit { get; set; }
    }

    /// <summary>
    /// Listing whose entries are typed as mini entries, carrying only type, id, name, sequence_id
    /// and etag.
    /// </summary>
    [DataContract]
    public class BoxMiniItemCollection : AbstractBoxItemCollection
    {
        [DataMember(EmitDefaultValue = false, Name = "entries")]
        public IList<BoxMiniEntry> Entries { get; set; }
    }

    /// <summary>
    /// Same paging shape as the mini listing, but each entry is read as a full BoxEntry.
    /// </summary>
    [DataContract]
    public class BoxItemCollection : AbstractBoxItemCollection
    {
        [DataMember(EmitDefaultValue = false, Name = "entries")]
        public IList<BoxEntry> Entries { get; set; }
    }
    #endregion

    #region File
    [DataContract]
    public class BoxMiniFile : BoxMiniEntry
    {
    }

    /// <summary>
    /// Full file, which adds a hash, version and lock to the shared entry fields.
    /// </summary>
    [DataContract]
    public class BoxFile : BoxEntry
    {
        public BoxFile()
        {
        }

        public BoxFile(string parentId, string name) : base(parentId, name)
        {
        }

        /// <summary>
        /// The SHA-1 is held as the text received, not as bytes.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "sha1")]
        public string Sha1 { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "version_number")]
        public string VersionNumber { get; set; }

        /// <summary>
        /// A file with no comments serializes without comment_count, since 0 is the default.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "comment_count")]
        public int CommentCount { get; set; }

        /// <summary>
        /// Lock details nested in a file. created_by reuses the reduced user form.
        /// </summary>
        [DataContract]
        public class BoxLock
        {
            [DataMember(EmitDefaultValue = false, Name = "type")]
            public string Type { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "id")]
            public string Id { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "created_by")]
            public BoxMiniUser CreatedBy { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "created_at")]
            public string CreatedAt { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "expires_at")]
            public string ExpiresAt { get; set; }

            /// <summary>
            /// When false this flag is omitted, just like a missing lock field.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "is_download_prevented")]
            public bool IsDownloadPrevented { get; set; }
        }

        [DataMember(EmitDefaultValue = false, Name = "lock")]
        public BoxLock Lock { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "extension")]
        public string Extension { get; set; }
    }
    #endregion

    #region Folders
    /// <summary>
    /// Folder listing that adds sort order to the mini-entry listing and its paging fields.
    /// </summary>
    [DataContract]
    public class BoxFolders : BoxMiniItemCollection
    {
        [DataContract]
        internal class BoxOrder
        {
            /// <summary>
            /// By and Direction are free strings; no values are checked here.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "by")]
            public string By { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "direction")]
            public string Direction { get; set; }
        }

        [DataMember(EmitDefaultValue = false, Name = "order")]
        public IList<BoxOrder> Order { get; set; }
    }
    #endregion
    #endregion

    #region JsonErrors
    /// <summary>
    /// Error reply body. status is read as a string, and code and message are left to callers to
    /// inspect.
    /// </summary>
    [DataContract]
    public class JsonBoxError
    {
        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "code")]
        public string Code { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "help_url")]
        public string HelpUrl { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "message")]
        public string Message { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "request_id")]
        public string RequestId { get; set; }
    }

    #region Conflict
    /// <summary>
    /// A file conflict carries one conflicting object under context_info.conflicts.
    /// </summary>
    [DataContract]
    public class JsonBoxFileConflictError : JsonBoxError
    {
        [DataMember(EmitDefaultValue = false, Name = "context_info")]
        public JsonBoxFileConflictErrorContext ContextInfo { get; set; }
    }

    /// <summary>
    /// A folder conflict carries a list of objects under the same key. It therefore needs its own
    /// type, since the conflicts shape differs from the file case.
    /// </summary>
    [DataContract]
    public class JsonBoxFolderConflictError : JsonBoxError
    {
        [DataMember(EmitDefaultValue = false, Name = "context_info")]
        public JsonBoxFolderConflictErrorContext ContextInfo { get; set; }
    }

    [DataContract]
    public class JsonBoxFileConflictErrorContext
    {
        [DataMember(EmitDefaultValue = false, Name = "conflicts")]
        public BoxObject Conflicts { get; set; }
    }

    [DataContract]
    public class JsonBoxFolderConflictErrorContext
    {
        [DataMember(EmitDefaultValue = false, Name = "conflicts")]
        public IList<BoxObject> Conflicts { get; set; }
    }
    #endregion
    #endregion
}
