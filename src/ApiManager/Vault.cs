/*
 * Defines the data shapes that Newtonsoft.Json fills from the vault API's JSON. Response wrappers
 * derive from VaultBaseResponse and carry their payload under "data", while item classes map
 * snake_case keys onto properties. Several classes accept two layouts of the same information and
 * expose one computed view: a nested permissions object or flat can_* flags, a nested recipient
 * username or a flat recipient_email key, and URL lists or single legacy URL keys. The computed
 * properties are read-only, so deserialization never assigns them, and they are worked out from
 * the stored fields on every read.
 */
#nullable disable

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdavex.ApiManager
{
    /// <summary>
    /// One field of a vault item. Its EncryptedValue is read through JsonStringOrObjectConverter
    /// instead of Newtonsoft's default string handling.
    /// </summary>
    public class VaultItemEncryptedField
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("field_name")]
        public string FieldName { get; set; }

        [JsonProperty("field_label")]
        public string FieldLabel { get; set; }

        [JsonProperty("field_type")]
        public string FieldType { get; set; }

        /// <summary>
        /// The Legacy* single-value keys are consulted only when the matching plural list below has
        /// no non-blank entry.
        /// </summary>
        [JsonProperty("file_url")]
        public string LegacyFileUrl { get; set; }

        [JsonProperty("download_url")]
        public string LegacyDownloadUrl { get; set; }

        [JsonProperty("attachment_url")]
        public string LegacyAttachmentUrl { get; set; }

        [JsonProperty("file_name")]
        public string LegacyFileName { get; set; }

        /// <summary>
        /// When a plural key is absent, its list stays null. FirstNonEmpty treats that the same as
        /// a list of only blank entries.
        /// </summary>
        [JsonProperty("file_urls")]
        public List<string> FileUrls { get; set; }

        [JsonProperty("download_urls")]
        public List<string> DownloadUrls { get; set; }

        [JsonProperty("attachment_urls")]
        public List<string> AttachmentUrls { get; set; }

        [JsonProperty("file_names")]
        public List<string> FileNames { get; set; }

        [JsonProperty("encrypted_value")]
        [JsonConverter(typeof(JsonStringOrObjectConverter))]
        public string EncryptedValue { get; set; }

        /// <summary>
        /// For example, FileUrls ["", "  ", "a"] with LegacyFileUrl "b" yields "a". If FileUrls is
        /// null or holds only blanks, the result is "b", which may itself be null.
        /// </summary>
        [JsonIgnore]
        public string FileUrl => FirstNonEmpty(FileUrls, LegacyFileUrl);

        [JsonIgnore]
        public string DownloadUrl => FirstNonEmpty(DownloadUrls, LegacyDownloadUrl);

        [JsonIgnore]
        public string AttachmentUrl => FirstNonEmpty(AttachmentUrls, LegacyAttachmentUrl);

        [JsonIgnore]
        public string FileName => FirstNonEmpty(FileNames, LegacyFileName);

        /// <summary>
        /// Scans in list order and returns the first entry that is not null, empty or whitespace.
        /// The fallback is returned without any check, so a blank or null legacy value can still
        /// come back.
        /// </summary>
        private static string FirstNonEmpty(IEnumerable<string> values, string fallback)
        {
            if (values != null)
            {
                foreach (var value in values)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            return fallback;
        }
    }

    /// <summary>
    /// Per-recipient share data for an item. The permission flags pass through YesNoBoolConverter,
    /// and a flag whose key is absent stays false. This class reads can_share, unlike the
    /// can_reshare key read by the share item classes below.
    /// </summary>
    public class VaultItemShareData
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("encrypted_item_key_for_recipient")]
        public string EncryptedItemKeyForRecipient { get; set; }

        [JsonProperty("can_view")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanView { get; set; }

        [JsonProperty("can_edit")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanEdit { get; set; }

        [JsonProperty("can_share")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanShare { get; set; }

        [JsonProperty("can_delete")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanDelete { get; set; }
    }

    // ============================================================================
    // Folder API Responses
    // ============================================================================

    public class VaultFolderListResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public List<VaultFolder> Data { get; set; }
    }

    public class VaultFolderDetailResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public VaultFolder Data { get; set; }
    }

    /// <summary>
    /// Nested recipient object. The Username of its Subscriber is what RecipientEmail prefers over
    /// the flat recipient_email key.
    /// </summary>
    public class VaultShareRecipientInfo
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("subscriber")]
        public VaultShareSubscriber Subscriber { get; set; }
    }

    // ============================================================================
    // Share API Responses
    // ============================================================================

    public class VaultShareListResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public List<VaultShareItem> Data { get; set; }
    }

    public class VaultShareItem
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("vault_item_uuid")]
        public string VaultItemUuid { get; set; }

        /// <summary>
        /// These ids are kept as strings and read through JsonLooseStringConverter.
        /// VaultPublicShareListItem, by contrast, reads vault_item_id as a nullable long.
        /// </summary>
        [JsonProperty("vault_item_id")]
        [JsonConverter(typeof(JsonLooseStringConverter))]
        public string VaultItemId { get; set; }

        [JsonProperty("owner_id")]
        [JsonConverter(typeof(JsonLooseStringConverter))]
        public string OwnerId { get; set; }

        [JsonProperty("recipient_id")]
        [JsonConverter(typeof(JsonLooseStringConverter))]
        public string RecipientId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// This property is private but still filled on deserialization, because [JsonProperty]
        /// makes Newtonsoft include non-public members. Callers see it only through RecipientEmail.
        /// </summary>
        [JsonProperty("recipient_email")]
        private string _recipientEmailFlat { get; set; }

        [JsonProperty("recipient")]
        public VaultShareRecipientInfo Recipient { get; set; }

        // Prefer username from nested object, fall back to flat field
        public string RecipientEmail => Recipient?.Subscriber?.Username ?? _recipientEmailFlat;

        [JsonProperty("shared_by_email")]
        public string SharedByEmail { get; set; }

        [JsonProperty("owner_email")]
        public string OwnerEmail { get; set; }

        [JsonProperty("permissions")]
        public VaultFolderSharePermissions Permissions { get; set; }

        /// <summary>
        /// The flat permission flags are private and matter only when the nested "permissions"
        /// object is absent from the response.
        /// </summary>
        [JsonProperty("can_view")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canViewFlat { get; set; }

        [JsonProperty("can_edit")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canEditFlat { get; set; }

        [JsonProperty("can_reshare")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canReshareFlat { get; set; }

        [JsonProperty("can_delete")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canDeleteFlat { get; set; }

        /// <summary>
        /// When "permissions" is present, all four answers come from it and the flat flags are
        /// ignored even if they disagree. For example, permissions.can_edit false with a flat
        /// can_edit true gives CanEdit false.
        /// </summary>
        public bool CanView => Permissions != null ? Permissions.CanView : _canViewFlat;
        public bool CanEdit => Permissions != null ? Permissions.CanEdit : _canEditFlat;
        public bool CanReshare => Permissions != null ? Permissions.CanReshare : _canReshareFlat;
        public bool CanDelete => Permissions != null ? Permissions.CanDelete : _canDeleteFlat;

        /// <summary>
        /// ExpiresAt and ExpiredAt come from separate keys and are kept as raw strings, so no date
        /// parsing happens here.
        /// </summary>
        [JsonProperty("expires_at")]
        public string ExpiresAt { get; set; }

        [JsonProperty("expired_at")]
        public string ExpiredAt { get; set; }

        [JsonProperty("is_expired")]
        public bool IsExpired { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        [JsonProperty("vault_item")]
        public VaultItem VaultItem { get; set; }
    }

    public class VaultPublicShareListResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public List<VaultPublicShareListItem> Data { get; set; }
    }

    public class VaultPublicShareListItem
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// Because the type is nullable, a missing or null vault_item_id stays null rather than
        /// becoming 0.
        /// </summary>
        [JsonProperty("vault_item_id")]
        public long? VaultItemId { get; set; }

        [JsonProperty("share_token")]
        public string Token { get; set; }

        [JsonProperty("public_url")]
        public string PublicUrl { get; set; }

        [JsonProperty("encrypted_shared_key")]
        public string EncryptedSharedKey { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("requires_password")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool RequiresPassword { get; set; }

        [JsonProperty("expires_at")]
        public string ExpiresAt { get; set; }

        /// <summary>
        /// MaxViews is null when the key is missing, which is distinct from a limit of 0.
        /// ViewCount, being non-nullable, defaults to 0.
        /// </summary>
        [JsonProperty("max_views")]
        public int? MaxViews { get; set; }

        [JsonProperty("view_count")]
        public int ViewCount { get; set; }

        /// <summary>
        /// CanDownload and AllowCopy stay raw strings. They are not converted to bool the way
        /// RequiresPassword is.
        /// </summary>
        [JsonProperty("can_download")]
        public string CanDownload { get; set; }

        [JsonProperty("allow_copy")]
        public string AllowCopy { get; set; }

        [JsonProperty("last_accessed_at")]
        public string LastAccessedAt { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        [JsonProperty("is_expired")]
        public bool IsExpired { get; set; }
    }

    public class VaultFolderShareListResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public List<VaultFolderShareItem> Data { get; set; }
    }

    /// <summary>
    /// Nested permissions object shared by VaultShareItem and VaultFolderShareItem. Whether it is
    /// present decides if their flat can_* flags are used.
    /// </summary>
    public class VaultFolderSharePermissions
    {
        [JsonProperty("can_view")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanView { get; set; }

        [JsonProperty("can_edit")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanEdit { get; set; }

        [JsonProperty("can_reshare")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanReshare { get; set; }

        [JsonProperty("can_delete")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// Folder share record that follows the same fallback rules as VaultShareItem for recipient
    /// email and permissions. It also carries the folder under both the vault_folder_uuid and
    /// folder_uuid keys, along with display fields.
    /// </summary>
    public class VaultFolderShareItem
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("recipient_email")]
        private string _recipientEmailFlat { get; set; }

        [JsonProperty("recipient_name")]
        public string RecipientName { get; set; }

        [JsonProperty("recipient")]
        public VaultShareRecipientInfo Recipient { get; set; }

        /// <summary>
        /// Returns null when neither the nested subscriber username nor the flat recipient_email is
        /// present. An empty username string is returned as is, because ?? skips only null.
        /// </summary>
        public string RecipientEmail => Recipient?.Subscriber?.Username ?? _recipientEmailFlat;

        [JsonProperty("shared_by_email")]
        public string SharedByEmail { get; set; }

        [JsonProperty("owner_email")]
        public string OwnerEmail { get; set; }

        [JsonProperty("vault_folder_uuid")]
        public string VaultFolderUuid { get; set; }

        [JsonProperty("folder_uuid")]
        public string FolderUuid { get; set; }

        [JsonProperty("folder_name")]
        public string FolderName { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        [JsonProperty("color")]
        public string Color { get; set; }

        [JsonProperty("sort_order")]
        public int? SortOrder { get; set; }

        /// <summary>
        /// IncludeSubitems is a plain bool without YesNoBoolConverter, unlike the permission flags.
        /// </summary>
        [JsonProperty("include_subitems")]
        public bool IncludeSubitems { get; set; }

        [JsonProperty("permissions")]
        public VaultFolderSharePermissions Permissions { get; set; }

        [JsonProperty("can_view")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canViewFlat { get; set; }

        [JsonProperty("can_edit")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canEditFlat { get; set; }

        [JsonProperty("can_reshare")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canReshareFlat { get; set; }

        [JsonProperty("can_delete")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        private bool _canDeleteFlat { get; set; }

        /// <summary>
        /// Same precedence as in VaultShareItem: a non-null Permissions overrides every flat flag.
        /// </summary>
        public bool CanView => Permissions != null ? Permissions.CanView : _canViewFlat;
        public bool CanEdit => Permissions != null ? Permissions.CanEdit : _canEditFlat;
        public bool CanReshare => Permissions != null ? Permissions.CanReshare : _canReshareFlat;
        public bool CanDelete => Permissions != null ? Permissions.CanDelete : _canDeleteFlat;

        [JsonProperty("expires_at")]
        public string ExpiresAt { get; set; }

        [JsonProperty("expired_at")]
        public string ExpiredAt { get; set; }

        [JsonProperty("is_expired")]
        public bool IsExpired { get; set; }

        [JsonProperty("accepted_at")]
        public string AcceptedAt { get; set; }

        [JsonProperty("revoked_at")]
        public string RevokedAt { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        [JsonProperty("vault_folder")]
        public VaultFolder VaultFolder { get; set; }

        // Captures any extra fields the API may return beyond those declared above
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtraFields { get; set; }
    }

    public class VaultPublicShareAccessResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public VaultPublicShareData Data { get; set; }
    }

    // ============================================================================
    // Invitation API Responses
    // ============================================================================

    public class VaultPendingInvitationResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public VaultPendingInvitationData Data { get; set; }
    }

    // ============================================================================
    // Family Vault API Responses
    // ============================================================================

    public class VaultFamilyVaultResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public VaultFamilyVaultData Data { get; set; }
    }

    public class VaultFamilyVaultData
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("subscriber_subscription_id")]
        public int? SubscriberSubscriptionId { get; set; }

        /// <summary>
        /// The limit and counters are non-nullable, so a missing key reads as 0 rather than null.
        /// </summary>
        [JsonProperty("max_members")]
        public int MaxMembers { get; set; }

        [JsonProperty("member_count")]
        public int MemberCount { get; set; }

        [JsonProperty("active_members_count")]
        public int ActiveMembersCount { get; set; }

        [JsonProperty("pending_members_count")]
        public int PendingMembersCount { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// This flag is taken from the JSON as sent and is not computed here from MemberCount and
        /// MaxMembers.
        /// </summary>
        [JsonProperty("has_reached_max_members")]
        public bool HasReachedMaxMembers { get; set; }

        [JsonProperty("admin_vault_user_id")]
        public int? AdminVaultUserId { get; set; }

        [JsonProperty("admin_vault_user")]
        public VaultFamilyVaultUser AdminVaultUser { get; set; }

        [JsonProperty("members")]
        public List<VaultFamilyMember> Members { get; set; }
    }

    public class VaultUsageResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public VaultUsageData Data { get; set; }
    }

    public class VaultUsageData
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("active")]
        public int Active { get; set; }

        [JsonProperty("trashed")]
        public int Trashed { get; set; }

        /// <summary>
        /// MaxPasswords and CanCreate are nullable, so a missing key stays null and can be told
        /// apart from 0 or false.
        /// </summary>
        [JsonProperty("max_passwords")]
        public int? MaxPasswords { get; set; }

        [JsonProperty("can_create")]
        public bool? CanCreate { get; set; }
    }

    public class VaultBulkImportResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public VaultBulkImportData Data { get; set; }

        /// <summary>
        /// EndpointSupported is never read from JSON and starts true. Only code that builds or
        /// inspects the response object can change it.
        /// </summary>
        [JsonIgnore]
        public bool EndpointSupported { get; set; } = true;

        /// <summary>
        /// These counters fall back to 0 when Data is null, so callers can read them without
        /// checking for a missing data object. ImportErrors, by contrast, returns null in that
        /// case.
        /// </summary>
        [JsonIgnore]
        public int Imported => Data?.Imported ?? 0;

        [JsonIgnore]
        public int Failed => Data?.Failed ?? 0;

        [JsonIgnore]
        public int Skipped => Data?.Skipped ?? 0;

        [JsonIgnore]
        public List<string> ImportErrors => Data?.Errors;
    }

    /// <summary>
    /// Payload under "data" for a bulk import. The counts default to 0 and Errors to null when
    /// their keys are absent.
    /// </summary>
    public class VaultBulkImportData
    {
        [JsonProperty("imported")]
        public int Imported { get; set; }

        [JsonProperty("failed")]
        public int Failed { get; set; }

        [JsonProperty("skipped")]
        public int Skipped { get; set; }

        [JsonProperty("errors")]
        public List<string> Errors { get; set; }
    }

    public class VaultFamilyVaultUser
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("subscriber_id")]
        public int? SubscriberId { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }
    }

    public class VaultFamilyMembersResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public List<VaultFamilyMember> Data { get; set; }
    }

    // ============================================================================
    // Other API Responses
    // ============================================================================

    public class VaultNotificationsResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public List<VaultNotification> Data { get; set; }
    }

    public class VaultActivityLogResponse : VaultBaseResponse
    {
        [JsonProperty("data")]
        public List<VaultActivityLog> Data { get; set; }

        /// <summary>
        /// Pagination metadata sent alongside the log entries under "meta". It is null when the
        /// response has no "meta" key.
        /// </summary>
        [JsonProperty("meta")]
        public VaultPaginationMeta Meta { get; set; }
    }
}
