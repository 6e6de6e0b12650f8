using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;

namespace DrareNo.DropBox
{
    /// <summary>
    /// Message shapes for the storage service's JSON interface. Member names map onto the service's
    /// snake_case field names.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    [SuppressMessage("ReSharper", "UnusedVariable")]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
    internal static class DropboxHelper
    {
        /// <summary>
        /// A class representing the basic data information about the account (with only a subset of all the fields shown)
        /// </summary>
        [DataContract]
        public class BasicAccount
        {
            /// <summary>
            /// With EmitDefaultValue = false, null, false and 0 are left out of the written JSON.
            /// For example, a false flag or a zero Offset is not sent at all.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "account_id")]
            public string AccountId { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "name")]
            public AccountName Name { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "email")]
            public string Email { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "email_verified")]
            public bool EmailVerified { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "disabled")]
            public bool Disabled { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "is_teammate")]
            public bool IsTeammate { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "profile_photo_url")]
            public string ProfilePhotoUrl { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "team_member_id")]
            public string TeamMemberId { get; set; }
            
            [DataContract]
            public class AccountName
            {
                [DataMember(EmitDefaultValue = false, Name = "given_name")]
                public string GivenName { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "surname")]
                public string Surname { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "familiar_name")]
                public string FamiliarName { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "display_name")]
                public string DisplayName { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "abbreviated_name")]
                public string AbbreviatedName { get; set; }
            }
        }
        /// <summary>
        /// A class representing the data that is returned by the users/get_current_account function call      
        /// </summary>
        [DataContract]
        public class FullAccount : BasicAccount
        {
            [DataMember(EmitDefaultValue = false, Name = "locale")]
            public string Locale { get; set; }
           
            [DataMember(EmitDefaultValue = false, Name = "referral_link")]
            public string ReferralLink { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "is_paired")]
            public bool IsPaired { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "country")]
            public string Country { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "team")]
            public BoxFullTeam Team { get; set; }
            
            [DataContract]
            public class BoxFullTeam
            {
                [DataMember(EmitDefaultValue = false, Name = "id")]
                public string Id { get; set; }
                [DataMember(EmitDefaultValue = false, Name = "name")]
                public string Name { get; set; }
            }
        }

        /// <summary>
        /// The contract name "File" lets a Metadata entry be read back as this subtype. Tag holds
        /// the service's own ".tag" discriminator.
        /// </summary>
        [DataContract(Name = "File")]
        public class FileMetadata : Metadata
        {
            [DataMember(EmitDefaultValue = false, Name = "client_modified")]
            public string ClientModified { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "server_modified")]
            public string ServerModified { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "rev")]
            public string Rev { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "size")]
            public long Size { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "media_info")]
            public MediaInfo MediaInfos { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "sharing_info")]
            public FileSharingInfo SharingInfo { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "has_explicit_shared_members")]
            public bool HasExplicitSharedMembers { get; set; }

            /// <summary>
            /// Empty on purpose: any media fields in a response are ignored.
            /// </summary>
            [DataContract]
            public class MediaInfo
            {
            }

            [DataContract]
            public class FileSharingInfo
            {
                [DataMember(EmitDefaultValue = false, Name = "read_only")]
                public bool ReadOnly { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "parent_shared_folder_id")]
                public string ParentSharedFolderId { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "modified_by")]
                public string ModifiedBy { get; set; }
            }
        }
        
        [DataContract]
        public class GetMetadataArg
        {
            [DataMember(EmitDefaultValue = false, Name = "path")]
            public string Path { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "include_media_info")]
            public bool IncludeMediaInfo { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "include_deleted")]
            public bool IncludeDeleted { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "include_has_explicit_shared_members")]
            public bool IncludeHasExplicitSharedMembers { get; set; }
        }

        [DataContract]
        public class ListFolderArg : GetMetadataArg
        {
            [DataMember(EmitDefaultValue = false, Name = "recursive")]
            public bool Recursive { get; set; }
        }
        
        [DataContract]
        public class ListFolderContinueArg
        {
            [DataMember(EmitDefaultValue = false, Name = "cursor")]
            public string Cursor { get; set; }
        }

        [DataContract]
        public class UploadSessionStartArg
        {
            /// <summary>
            /// A false Close is omitted from the request, so the session stays open by default.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "close")]
            public bool Close { get; set; }
        }

        [DataContract]
        public class UploadSessionAppendArg
        {
            [DataMember(EmitDefaultValue = false, Name = "cursor")]
            public UploadSessionCursor Cursor { get; set; }
            
            [DataMember(EmitDefaultValue = false, Name = "close")]
            public bool Close { get; set; }
        }

        [DataContract]
        public class UploadSessionCursor
        {
            [DataMember(EmitDefaultValue = false, Name = "session_id")]
            public string SessionId { get; set; }

            /// <summary>
            /// Offset is the count of bytes already sent in this session. A value of 0 is omitted
            /// from the JSON because of EmitDefaultValue = false.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "offset")]
            public long Offset { get; set; }
        }

        /// <summary>
        /// The KnownType entries let the serializer write and read each concrete finish argument
        /// through this abstract type.
        /// </summary>
        [DataContract]
        [KnownType(typeof(AddUploadSessionFinishArg))]
        [KnownType(typeof(OverwriteUploadSessionFinishArg))]
        [KnownType(typeof(UpdateUploadSessionFinishArg))]
        public abstract class UploadSessionFinishArg
        {
            [DataMember(EmitDefaultValue = false, Name = "cursor")]
            public UploadSessionCursor Cursor { get; set; }
        }
        
        [DataContract]
        public class AddUploadSessionFinishArg : UploadSessionFinishArg
        {
            [DataMember(EmitDefaultValue = false, Name = "commit")]
            public AddCommitInfo Commit { get; set; }
        }

        [DataContract]
        public class OverwriteUploadSessionFinishArg : UploadSessionFinishArg
        {
            [DataMember(EmitDefaultValue = false, Name = "commit")]
            public OverwriteCommitInfo Commit { get; set; }
        }
        
        [DataContract]
        public class UpdateUploadSessionFinishArg : UploadSessionFinishArg
        {
            [DataMember(EmitDefaultValue = false, Name = "commit")]
            public UpdateCommitInfo Commit { get; set; }
        }

        [DataContract]
        public class UploadSessionStartResult
        {
            [DataMember(EmitDefaultValue = false, Name = "session_id")]
            public string SessionId { get; set; }
        }
       
        [DataContract]
        public class DownloadArg
        {
            [DataMember(EmitDefaultValue = false, Name = "path")]
            public string Path { get; set; }
        }
        
        [DataContract]
        public class DeleteArg
        {
            [DataMember(EmitDefaultValue = false, Name = "path")]
            public string Path { get; set; }
        }
        /// <summary>
        /// Represents the json sent when Folder creation requested 
        /// </summary>
        [DataContract]
        public class CreateFolderArg
        {
            [DataMember(EmitDefaultValue = false, Name = "path")]
            public string Path { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "autorename")]
            public bool Autorename { get; set; }
        }
        /// <summary>
        /// A class representing the data that is sent to the client to create a new
        /// shared link for the user
        ///
        /// https://www.dropbox.com/developers-v1/core/docs#shares
        /// </summary>
        [DataContract]
        public class CreateSharedLinkWithSettingsArg
        {
            [DataMember(EmitDefaultValue = false, Name = "path")]
            public string Path { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "settings")]
            public SharedLinkSettings Settings { get; set; }

            [DataContract]
            public class SharedLinkSettings
            {
                /// <summary>
                /// Defaults to "public" when no visibility is set.
                /// </summary>
                private string _requestedVisibility = "public";

                [DataMember(EmitDefaultValue = false, Name = "requested_visibility")]
                public string RequestedVisibility
                {
                    get => _requestedVisibility;
                    set
                    {
                        // Only "public", "team_only" and "password" are accepted. Any other value,
                        // including null or empty, is silently ignored and the previous value is
                        // kept.
                        if (!string.IsNullOrEmpty(value) && (value == "public" || value == "team_only" || value == "password"))
                            _requestedVisibility = value;
                    }
                }
                [DataMember(EmitDefaultValue = false, Name = "link_password")]
                public string LinkPassword { get; set; }
                [DataMember(EmitDefaultValue = false, Name = "expires")]
                public string Expires { get; set; }
            }
        }

        [DataContract]
        public class GetFileMetadataArg
        {
            /// <summary>
            /// Identifies the file whose metadata is requested. Actions holds the action names to
            /// ask about; a null list is omitted from the JSON.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "file")]
            public string File { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "actions")]
            public IList<string> Actions { get; set; }
        }

        /// <summary>
        /// The contract name "Folder" pairs with FileMetadata's "File", so the Entries of a listing
        /// can hold either subtype.
        /// </summary>
        [DataContract(Name = "Folder")]
        public class FolderMetadata : Metadata
        {
            [DataMember(EmitDefaultValue = false, Name = "sharing_info")]
            public FolderSharingInfo SharingInfo { get; set; }

            [DataContract]
            public class FolderSharingInfo
            {
                [DataMember(EmitDefaultValue = false, Name = "read_only")]
                public bool ReadOnly { get; set; }
                [DataMember(EmitDefaultValue = false, Name = "parent_shared_folder_id")]
                public string ParentSharedFolderId { get; set; }
                [DataMember(EmitDefaultValue = false, Name = "shared_folder_id")]
                public string SharedFolderId { get; set; }
                [DataMember(EmitDefaultValue = false, Name = "traverse_only")]
                public bool TraverseOnly { get; set; }
                [DataMember(EmitDefaultValue = false, Name = "no_access")]
                public bool NoAccess { get; set; }
            }
        }

        [DataContract]
        public class PropertyGroup
        {
            [DataMember(EmitDefaultValue = false, Name = "template_id")]
            public string TemplateId { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "fields")]
            public IList<PropertyField> Fields { get; set; }

            [DataContract]
            public class PropertyField
            {
                [DataMember(EmitDefaultValue = false, Name = "name")]
                public string Name { get; set; }
                [DataMember(EmitDefaultValue = false, Name = "value")]
                public string Value { get; set; }
            }
        }

        [DataContract]
        public class ListFolderResult
        {
            /// <summary>
            /// Entries are typed as the base Metadata, so callers must check the runtime type or
            /// Tag to tell files from folders.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "entries")]
            public List<Metadata> Entries { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "cursor")]
            public string Cursor { get; set; }

            /// <summary>
            /// When true, the listing is incomplete. Pass Cursor in a ListFolderContinueArg to
            /// fetch the next batch.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "has_more")]
            public bool HasMore { get; set; }
        }

        [DataContract]
        public class ListFolderFilesResult
        {
            /// <summary>
            /// Same paging rules as ListFolderResult, but every entry is read as FileMetadata.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "entries")]
            public List<FileMetadata> Entries { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "cursor")]
            public string Cursor { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "has_more")]
            public bool HasMore { get; set; }
        }

        [DataContract]
        public class ListFolderGetLatestCursorResult
        {
            [DataMember(EmitDefaultValue = false, Name = "cursor")]
            public string Cursor { get; set; }
        }

        [DataContract]
        [KnownType(typeof(FileMetadata))]
        [KnownType(typeof(FolderMetadata))]
        public class Metadata
        {
            /// <summary>
            /// The service's type discriminator. It arrives under the literal JSON name ".tag".
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = ".tag")]
            public string Tag { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "name")]
            public string Name { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "id")]
            public string Id { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "path_lower")]
            public string PathLower { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "path_display")]
            public string PathDisplay { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "property_groups")]
            public IList<PropertyGroup> PropertyGroups { get; set; }
        }

        [DataContract]
        public class SharedFileMetadata
        {
            [DataMember(EmitDefaultValue = false, Name = "name")]
            public string Name { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "id")]
            public string Id { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "path_lower")]
            public string PathLower { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "path_display")]
            public string PathDisplay { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "policy")]
            public FolderPolicy Policy { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "preview_url")]
            public string PreviewUrl { get; set; }
            
            [DataContract]
            public class FolderPolicy
            {
                /// <summary>
                /// Each policy arrives as an object carrying only a ".tag" string. That is why
                /// every policy has its own small wrapper class.
                /// </summary>
                [DataMember(EmitDefaultValue = false, Name = "acl_update_policy")]
                public AclUpdatePolicyTag AclUpdatePolicy { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "shared_link_policy")]
                public SharedLinkPolicyTag SharedLinkPolicy { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "member_policy")]
                public MemberPolicyTag MemberPolicy { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "resolved_member_policy")]
                public MemberPolicyTag ResolvedMemberPolicy { get; set; }

                [DataMember(EmitDefaultValue = false, Name = "viewer_info_policy")]
                public ViewerInfoPolicyTag ViewerInfoPolicy { get; set; }

                [DataContract]
                public class AclUpdatePolicyTag
                {
                    [DataMember(EmitDefaultValue = false, Name = ".tag")]
                    public string Tag { get; set; }
                }

                [DataContract]
                public class SharedLinkPolicyTag
                {
                    [DataMember(EmitDefaultValue = false, Name = ".tag")]
                    public string Tag { get; set; }
                }

                [DataContract]
                public class MemberPolicyTag
                {
                    [DataMember(EmitDefaultValue = false, Name = ".tag")]
                    public string Tag { get; set; }
                }

                [DataContract]
                public class ViewerInfoPolicyTag
                {
                    [DataMember(EmitDefaultValue = false, Name = ".tag")]
                    public string Tag { get; set; }
                }
            }
        }

        /// <summary>
        /// The concrete subclass decides how "mode" is serialized. Add and Overwrite write a plain
        /// string, while Update writes an object that carries the revision.
        /// </summary>
        [DataContract]
        [KnownType(typeof(AddCommitInfo))]
        [KnownType(typeof(OverwriteCommitInfo))]
        [KnownType(typeof(UpdateCommitInfo))]
        public abstract class CommitInfo
        {
            [DataMember(EmitDefaultValue = false, Name = "path")]
            public string Path { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "autorename")]
            public bool Autorename { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "client_modified")]
            public string ClientModified { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "mute")]
            public bool Mute { get; set; }

            /// <summary>
            /// A single shared field. Every GetInstance call replaces it, so two callers that hold
            /// the result of separate calls may see different objects.
            /// </summary>
            private static CommitInfo _instance;

            /// <summary>
            /// rev is used only for Mode.Update. For Add and Overwrite it is ignored.
            /// </summary>
            public static CommitInfo GetInstance(WriteMode.Mode mode, string rev = null)
            {
                switch (mode)
                {
                    case WriteMode.Mode.Add:
                        _instance = new AddCommitInfo();
                        break;
                    case WriteMode.Mode.Overwrite:
                        _instance = new OverwriteCommitInfo();
                        break;
                    case WriteMode.Mode.Update:
                        _instance = new UpdateCommitInfo(rev);
                        break;
                }
                return _instance;
            }

            [DataContract]
            public class WriteMode
            {
                [DataMember(EmitDefaultValue = false, Name = ".tag")]
                public string Tag { get; set; }

                /// <summary>
                /// The revision the update is conditional on. It is serialized next to ".tag"
                /// inside the mode object.
                /// </summary>
                [DataMember(EmitDefaultValue = false, Name = "update")]
                public string Update { get; set; }

                public enum Mode
                {
                    Add,
                    Overwrite,
                    Update
                }
            }
        }
        
        [DataContract]
        public class AddCommitInfo : CommitInfo
        {
            public AddCommitInfo()
            {
                // Mode has a private setter, so the "add" wire value is fixed once the object is
                // built.
                Mode = "add";
            }

            [DataMember(EmitDefaultValue = false, Name = "mode")]
            public string Mode { get; private set; }
        }

        [DataContract]
        public class OverwriteCommitInfo : CommitInfo
        {
            public OverwriteCommitInfo()
            {
                Mode = "overwrite";
            }

            [DataMember(EmitDefaultValue = false, Name = "mode")]
            public string Mode { get; private set; }
        }

        [DataContract]
        public class UpdateCommitInfo : CommitInfo
        {
            /// <summary>
            /// A null rev is omitted from the JSON, which leaves the update without a revision.
            /// </summary>
            public UpdateCommitInfo(string rev)
            {
                Mode = new WriteMode
                {
                    Tag = "update",
                    Update = rev
                };
            }

            [DataMember(EmitDefaultValue = false, Name = "mode")]
            public WriteMode Mode { get; private set; }
        }

        [DataContract]
        public class DropboxError
        {
            /// <summary>
            /// error_summary is the service's readable error text. Error.Tag holds the
            /// machine-readable reason.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "error_summary")]
            public string ErrorSummary { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "error")]
            public ErrorDetails Error { get; set; }

            [DataContract]
            public class ErrorDetails
            {
                [DataMember(EmitDefaultValue = false, Name = ".tag")] 
                public string Tag { get; set; }
            }
        }

        public static string ToJson<T>(T obj) where T : class
        {
            return Base.JsonHelper.ToJson(obj);
        }
    }
}
