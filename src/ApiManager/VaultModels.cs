/*
 * Defines the JSON shapes exchanged with the vault API, which Json.NET maps to snake_case keys
 * through JsonProperty attributes. Request classes are filled in by the client and serialized.
 * Response classes derive from VaultBaseResponse, which supplies the shared success, message and
 * error fields, and each one redeclares the "data" payload with its own type. Two string
 * converters let ciphertext-like fields arrive either as plain strings or as embedded JSON values.
 * Both converters always hand the rest of the code a string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdavex.ApiManager
{

/// <summary>
/// Json.NET converter: a szerver formák között ez a mező néha string, néha objektum.
/// String → nyers szöveg; bármilyen JSON tag (objektum/tömb) → kompakt JSON szöveg.
/// Null → null.
/// </summary>
internal class JsonStringOrObjectConverter : JsonConverter<string>
{
    /// <summary>
    /// A string token is returned as is and a JSON null becomes null; any other token is captured
    /// whole and re-serialized, so an object such as {"iv": "a", "ct": "b"} becomes the compact
    /// text {"iv":"a","ct":"b"}.
    /// </summary>
    public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null) return null;
        if (reader.TokenType == JsonToken.String) return (string)reader.Value;
        // JToken.Load reads the entire object or array, leaving the reader past the value as
        // Json.NET requires of a converter; numbers and booleans also land here and come out in
        // JSON spelling, e.g. true becomes "true".
        return JToken.Load(reader).ToString(Formatting.None);
    }

    /// <summary>
    /// Writing always emits a JSON string, so a value that was read from an object goes back to the
    /// server as a quoted string containing that JSON, not as a nested object.
    /// </summary>
    public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer)
    {
        if (value == null) writer.WriteNull(); else writer.WriteValue(value);
    }
}

/// <summary>
/// Json.NET converter: a mező értéke lehet szöveg, szám, logikai érték vagy JSON tag.
/// Minden skaláris tokent stringgé olvas; JSON tagnál compact JSON-szöveget ad vissza.
/// </summary>
internal class JsonLooseStringConverter : JsonConverter<string>
{
    /// <summary>
    /// Unlike JsonStringOrObjectConverter, scalars are stringified through .NET rather than JSON
    /// formatting, so a boolean true reads as "True" here.
    /// </summary>
    public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null) return null;
        if (reader.TokenType == JsonToken.String || reader.TokenType == JsonToken.Integer ||
            reader.TokenType == JsonToken.Float || reader.TokenType == JsonToken.Boolean)
        {
            // The invariant culture keeps number formatting independent of the machine locale,
            // e.g. 1.5 stays "1.5" and never becomes "1,5".
            return Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        // Objects and arrays fall through to the same compact JSON capture as in the other
        // converter.
        return JToken.Load(reader).ToString(Formatting.None);
    }

    public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer)
    {
        if (value == null) writer.WriteNull(); else writer.WriteValue(value);
    }
}

#region Vault Management Requests

/// <summary>
/// The KDF fields carry initializer defaults, so a caller that sets only the key material, salt and
/// public key still sends a complete parameter set.
/// </summary>
public class VaultCreateRequest
{
    [JsonProperty("encrypted_vault_key")]    public string EncryptedVaultKey { get; set; }
    [JsonProperty("public_key")]              public string PublicKey { get; set; }
    [JsonProperty("kdf_salt")]               public string KdfSalt { get; set; }
    [JsonProperty("kdf_memory")]             public long KdfMemory { get; set; } = 67108864;
    [JsonProperty("kdf_iterations")]         public int KdfIterations { get; set; } = 2;
    [JsonProperty("kdf_parallelism")]        public int KdfParallelism { get; set; } = 1;
    /// <summary>
    /// Starts as an empty list, so an unset hint serializes as [] rather than null.
    /// </summary>
    [JsonProperty("password_hint")]          public List<string> PasswordHint { get; set; } = new List<string>();
}

/// <summary>
/// Its KDF defaults match VaultCreateRequest, so leaving them untouched sends the same parameter
/// values as at vault creation.
/// </summary>
public class VaultChangeMasterPasswordRequest
{
    [JsonProperty("new_encrypted_vault_key")] public string NewEncryptedVaultKey { get; set; }
    [JsonProperty("new_kdf_salt")]            public string NewKdfSalt { get; set; }
    [JsonProperty("kdf_memory")]              public long KdfMemory { get; set; } = 67108864;
    [JsonProperty("kdf_iterations")]          public int KdfIterations { get; set; } = 2;
    [JsonProperty("kdf_parallelism")]         public int KdfParallelism { get; set; } = 1;
}

/// <summary>
/// A new item carries its name and item key as strings that the converter may also have read from
/// embedded JSON, plus per-field encrypted values and plain custom-field metadata.
/// </summary>
public class VaultItemCreateRequest
{
    [JsonProperty("vault_item_type_id")]       public string VaultItemTypeId { get; set; }
    /// <summary>Item kulcsával titkosított név — base64 ciphertext vagy legacy JSON.</summary>
    [JsonProperty("encrypted_name")]           [JsonConverter(typeof(JsonStringOrObjectConverter))] public string EncryptedName { get; set; }
    /// <summary>Vault kulccsal titkosított item kulcs — base64 ciphertext vagy legacy JSON.</summary>
    [JsonProperty("encrypted_item_key")]       [JsonConverter(typeof(JsonStringOrObjectConverter))] public string EncryptedItemKey { get; set; }
    [JsonProperty("folder_id")]                public string FolderId { get; set; }
    [JsonProperty("encrypted_fields")]         public List<VaultEncryptedField> EncryptedFields { get; set; }
    [JsonProperty("custom_fields_metadata")]   public List<VaultCustomField> CustomFieldsMetadata { get; set; }
    [JsonProperty("template_id")]              public string TemplateId { get; set; }
    /// <summary>
    /// Favorite state is sent as text rather than a bool, defaulting to "no".
    /// </summary>
    [JsonProperty("is_favorite")]              public string IsFavorite { get; set; } = "no";
}

/// <summary>
/// Only the name, fields, custom metadata, folder and favorite flag can be changed through this
/// shape; type, template and item key are not part of it.
/// </summary>
public class VaultItemUpdateRequest
{
    /// <summary>
    /// IsFavorite below defaults to "no" here too, so an update built without setting it sends
    /// "no".
    /// </summary>
    [JsonProperty("encrypted_name")]           [JsonConverter(typeof(JsonStringOrObjectConverter))] public string EncryptedName { get; set; }
    [JsonProperty("encrypted_fields")]         public List<VaultEncryptedField> EncryptedFields { get; set; }
    [JsonProperty("custom_fields_metadata")]   public List<VaultCustomField> CustomFieldsMetadata { get; set; }
    [JsonProperty("folder_id")]                public string FolderId { get; set; }
    [JsonProperty("is_favorite")]              public string IsFavorite { get; set; } = "no";
}

/// <summary>
/// One encrypted field entry; only EncryptedValue passes through the string-or-object converter,
/// and the other properties are plain strings.
/// </summary>
public class VaultEncryptedField
{
    [JsonProperty("service_field_uuid")]       public string ServiceFieldUuid { get; set; }
    [JsonProperty("uuid")]                     public string Uuid { get; set; }
    [JsonProperty("field_label")]              public string FieldLabel { get; set; }
    [JsonProperty("field_type")]               public string FieldType { get; set; }
    [JsonProperty("field_name")]               public string FieldName { get; set; }
    /// <summary>Titkosított mezőérték — base64 vagy legacy JSON; converter kezeli.</summary>
    [JsonProperty("encrypted_value")]          [JsonConverter(typeof(JsonStringOrObjectConverter))] public string EncryptedValue { get; set; }
}

/// <summary>
/// Shares one item with one recipient by email, sending the item key already encrypted for that
/// recipient; expiry can be given in days or minutes, and both are nullable.
/// </summary>
public class VaultShareCreateRequest
{
    [JsonProperty("vault_item_uuid")]                  public string VaultItemUuid { get; set; }
    [JsonProperty("recipient_email")]                  public string RecipientEmail { get; set; }
    [JsonProperty("encrypted_item_key_for_recipient")] public string EncryptedItemKeyForRecipient { get; set; }
    [JsonProperty("expires_in_days")]                  public int? ExpiresInDays { get; set; }
    [JsonProperty("expires_in_minutes")]               public int? ExpiresInMinutes { get; set; }
    /// <summary>
    /// Permission defaults make a share view-only unless the caller opts in to edit, reshare or
    /// delete.
    /// </summary>
    [JsonProperty("can_view")]                         public bool CanView { get; set; } = true;
    [JsonProperty("can_edit")]                         public bool CanEdit { get; set; } = false;
    [JsonProperty("can_reshare")]                      public bool CanReshare { get; set; } = false;
    [JsonProperty("can_delete")]                       public bool CanDelete { get; set; } = false;
}

/// <summary>Folder-level share request. item_keys maps vault item UUIDs to encrypted item keys.</summary>
public class VaultFolderShareCreateRequest
{
    [JsonProperty("vault_folder_uuid")]   public string VaultFolderUuid { get; set; }
    [JsonProperty("recipient_email")]     public string RecipientEmail { get; set; }
    [JsonProperty("item_keys")]           public Dictionary<string, string> ItemKeys { get; set; }
    [JsonProperty("expires_in_days")]     public int? ExpiresInDays { get; set; }
    [JsonProperty("can_view")]            public bool CanView { get; set; } = true;
    [JsonProperty("can_edit")]            public bool CanEdit { get; set; } = false;
    [JsonProperty("can_reshare")]         public bool CanReshare { get; set; } = false;
    [JsonProperty("can_delete")]          public bool CanDelete { get; set; } = false;
    /// <summary>
    /// Defaults to true, so a folder share covers the folder's sub-items unless the caller turns
    /// this off.
    /// </summary>
    [JsonProperty("include_subitems")]    public bool IncludeSubitems { get; set; } = true;
}

/// <summary>
/// Creates a public share of one item guarded by an optional password, with optional limits on
/// lifetime and view count.
/// </summary>
public class VaultPublicShareCreateRequest
{
    [JsonProperty("vault_item_uuid")]         public string VaultItemUuid { get; set; }
    /// <summary>Shared kulccsal titkosított item kulcs, base64-ként küldjük.</summary>
    [JsonProperty("encrypted_shared_key")]    public string EncryptedSharedKey { get; set; }
    [JsonProperty("password")]                public string Password { get; set; }
    [JsonProperty("expires_in_minutes")]      public int? ExpiresInMinutes { get; set; }
    [JsonProperty("expires_in_hours")]        public int? ExpiresInHours { get; set; }
    [JsonProperty("max_views")]               public int? MaxViews { get; set; }
    /// <summary>
    /// Download and copy permissions are sent as "yes"/"no" text, both defaulting to "yes".
    /// </summary>
    [JsonProperty("can_download")]            public string CanDownload { get; set; } = "yes";
    [JsonProperty("allow_copy")]              public string AllowCopy { get; set; } = "yes";
}

#endregion

#region Vault Management Responses

/// <summary>
/// Common envelope of every vault response; derived classes add a typed payload under the same
/// "data" key.
/// </summary>
public class VaultBaseResponse
{
    [JsonProperty("success")]                  public bool Success { get; set; }
    [JsonProperty("message")]                  public string Message { get; set; }
    [JsonProperty("public_url")]               public string PublicUrl { get; set; }
    [JsonProperty("data")]                     public JToken Data { get; set; }
    [JsonProperty("errors")]                   public Dictionary<string, List<string>> Errors { get; set; }

    /// <summary>
    /// Builds one display string from Message and Errors. For example, Message "Validation failed"
    /// with Errors {"email": ["required", "invalid"]} gives "Validation failed — email: required;
    /// email: invalid".
    /// </summary>
    public string FullErrorMessage
    {
        get
        {
            // With no error map, or an empty one, the plain Message is returned, which may itself
            // be null.
            if (Errors == null || Errors.Count == 0) return Message;
            var messages = new List<string>();
            foreach (var kvp in Errors)
            {
                // Each key's list is enumerated directly, so every list in Errors must be
                // non-null.
                foreach (string msg in kvp.Value) messages.Add($"{kvp.Key}: {msg}");
            }
            string combined = string.Join("; ", messages);
            // If every key maps to an empty list, the joined text is blank and only Message is
            // returned, without a trailing separator.
            return string.IsNullOrWhiteSpace(combined) ? Message : $"{Message} — {combined}";
        }
    }
}

/// <summary>
/// Redeclaring Data hides the base JToken property in C#; code holding a VaultBaseResponse
/// reference reads the base property, not this typed one.
/// </summary>
public class VaultCheckResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultCheckData Data { get; set; }
}

public class VaultCheckData
{
    [JsonProperty("has_vault")]                public bool HasVault { get; set; }
    [JsonProperty("exists")]                   public bool Exists { get; set; }
}

public class VaultCreateResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultCoreData Data { get; set; }
}

/// <summary>
/// The unlock payload below returns the same KDF fields and password hints that VaultCreateRequest
/// sends, together with the vault UUID and the stored encrypted vault key.
/// </summary>
public class VaultUnlockResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultUnlockData Data { get; set; }
}

public class VaultUnlockData
{
    [JsonProperty("vault_uuid")]               public string VaultUuid { get; set; }
    [JsonProperty("encrypted_vault_key")]      public string EncryptedVaultKey { get; set; }
    [JsonProperty("public_key")]               public string PublicKey { get; set; }
    [JsonProperty("kdf_salt")]                 public string KdfSalt { get; set; }
    [JsonProperty("kdf_memory")]               public long KdfMemory { get; set; }
    [JsonProperty("kdf_iterations")]           public int KdfIterations { get; set; }
    [JsonProperty("kdf_parallelism")]          public int KdfParallelism { get; set; }
    [JsonProperty("password_hint")]            public List<string> PasswordHint { get; set; }
}

/// <summary>
/// Returns the KDF parameters, salt and hints without any key material.
/// </summary>
public class VaultKdfParamsResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultKdfParamsData Data { get; set; }
}

public class VaultKdfParamsData
{
    [JsonProperty("vault_uuid")]               public string VaultUuid { get; set; }
    [JsonProperty("kdf_salt")]                 public string KdfSalt { get; set; }
    [JsonProperty("kdf_memory")]               public long KdfMemory { get; set; }
    [JsonProperty("kdf_iterations")]           public int KdfIterations { get; set; }
    [JsonProperty("kdf_parallelism")]          public int KdfParallelism { get; set; }
    [JsonProperty("password_hint")]            public List<string> PasswordHint { get; set; }
}

public class VaultCoreData
{
    [JsonProperty("uuid")]                     public string Uuid { get; set; }
    [JsonProperty("public_key")]               public string PublicKey { get; set; }
}

/// <summary>
/// Carries the vault key encrypted under the recovery path together with the vault's public key.
/// </summary>
public class VaultRecoveryKeyResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultRecoveryKeyData Data { get; set; }
}

public class VaultRecoveryKeyData
{
    [JsonProperty("encrypted_vault_key_with_recovery")] public string EncryptedVaultKeyWithRecovery { get; set; }
    [JsonProperty("public_key")]                         public string PublicKey { get; set; }
}

#endregion

#region Vault Management Core Responses

public class VaultUserResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultUserData Data { get; set; }
}

/// <summary>
/// Paged list of item types; Meta holds the pagination block that sits beside "data".
/// </summary>
public class VaultItemTypesResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public List<VaultItemType> Data { get; set; }
    [JsonProperty("meta")]                     public VaultPaginationMeta Meta { get; set; }
}

public class VaultItemTypeDetailResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultItemType Data { get; set; }
}

/// <summary>
/// Each row is an untyped dictionary, so nested JSON values arrive as Json.NET token objects and
/// scalars arrive as boxed primitives.
/// </summary>
public class VaultModelDataResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public List<Dictionary<string, object>> Data { get; set; }
}

public class VaultTemplateCategoriesResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public List<VaultTemplateCategory> Data { get; set; }
}

public class VaultTemplateDetailResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultTemplate Data { get; set; }
}


#endregion

#region Vault Items Responses

/// <summary>
/// Item list with the same pagination meta block as the item-type list.
/// </summary>
public class VaultItemListResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public List<VaultItem> Data { get; set; }
    [JsonProperty("meta")]                     public VaultPaginationMeta Meta { get; set; }
}

public class VaultItemDetailResponse : VaultBaseResponse
{
    [JsonProperty("data")]                     public VaultItem Data { get; set; }
}

/// <summary>
/// Server view of an item; Name and EncryptedItemKey use the string-or-object converter, so either
/// form reaches callers as a string.
/// </summary>
public class VaultItem
{
    [JsonProperty("uuid")]                     public string Uuid { get; set; }
    /// <summary>Item kulccsal titkosított név (base64 vagy legacy JSON ciphertext).</summary>
    [JsonProperty("name")]                     [JsonConverter(typeof(JsonStringOrObjectConverter))] public string Name { get; set; }
    [JsonProperty("template_id")]              public string TemplateId { get; set; }
    [JsonProperty("is_shared")]                public bool IsShared { get; set; }
    [JsonProperty("image_url")]                public string ImageUrl { get; set; }
    [JsonProperty("encrypted_item_key")]       [JsonConverter(typeof(JsonStringOrObjectConverter))] public string EncryptedItemKey { get; set; }
    [JsonProperty("share_data")]               public VaultItemShareData ShareData { get; set; }
    [JsonProperty("vault_item_type")]          public VaultItemType VaultItemType { get; set; }
    [JsonProperty("folder_id")]                public string FolderId { get; set; }
    /// <summary>
    /// Unlike the request classes, this has no default; a response that omits the key leaves it
    /// null rather than "no".
    /// </summary>
    [JsonProperty("is_favorite")]              public string IsFavorite { get; set; }
    [JsonProperty("encrypted_fields")]         public List<VaultItemEncryptedField> EncryptedFields { get; set; }
    [JsonProperty("custom_fields_metadata")]   public List<VaultCustomField> CustomFieldsMetadata { get; set; }
    [JsonProperty("last_accessed_at")]         public string LastAccessedAt { get; set; }
    [JsonProperty("last_used_at")]             public string LastUsedAt { get; set; }
    [JsonProperty("status")]                   public string Status { get; set; }
    [JsonProperty("created_at")]               public string CreatedAt { get; set; }
    [JsonProperty("updated_at")]               public string UpdatedAt { get; set; }
    [JsonProperty("deleted_at")]               public string DeletedAt { get; set; }
    /// <summary>Igaz, ha az itemhez tartozik titkosított item kulcs (sajátként vagy megosztásból).</summary>
    public bool IsCurrentFormat => !string.IsNullOrEmpty(EncryptedItemKey) ||
                             (ShareData != null && !string.IsNullOrEmpty(ShareData.EncryptedItemKeyForRecipient));
}

#endregion
}
