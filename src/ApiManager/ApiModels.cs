/*
 * Maps the JSON that the account, VPN, billing and vault endpoints send and take onto plain
 * classes for Json.NET, using the snake_case names in the JsonProperty attributes. Most replies
 * share the success/message/data envelope, and the response classes derived from it only fix its
 * type parameter; billing history adds a pagination meta beside data. Request classes such as the
 * folder and activity-log requests go the other way and are serialized under the same names. The
 * local YesNoBoolConverter turns "yes"/"no" flags into bool, and two other converters, attached by
 * attribute, fill some string properties. Keys that are absent leave properties at their defaults:
 * null, 0 or false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdavex.ApiManager
{
    /// <summary>
    /// Json.NET converter for the API's "yes"/"no" flags: "yes" (any case) reads as true, any
    /// other text or null as false; a JSON boolean is taken as it is. Writes "yes" or "no".
    /// </summary>
    internal class YesNoBoolConverter : JsonConverter<bool>
    {
        /// <summary>
        /// Reads a flag from whichever token the reader is on; existingValue is ignored, so the
        /// result depends only on the current token.
        /// </summary>
        public override bool ReadJson(JsonReader reader, Type objectType, bool existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A real JSON boolean passes straight through, so true and "yes" both give true.
            if (reader.TokenType == JsonToken.Boolean) return (bool)reader.Value;
            // Text is trimmed and compared without regard to case, so " Yes " reads as true while
            // "no", "y" or "true" read as false.
            if (reader.TokenType == JsonToken.String)
                return string.Equals(((string)reader.Value)?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
            // Numbers, JSON null and any other token end here as false, so 1 is not read as true.
            return false;
        }

        public override void WriteJson(JsonWriter writer, bool value, JsonSerializer serializer)
        {
            // Writing always gives the string form, so a flag read from a JSON boolean goes back
            // out as "yes" or "no", which ReadJson turns back into the same value.
            writer.WriteValue(value ? "yes" : "no");
        }
    }

    #region Account

    /// <summary>
    /// Raw result of a call whose body the caller reads itself; StatusCode stays 0 when the
    /// request never got an answer.
    /// </summary>
    public class ApiResponse
    {
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// The success/message/data envelope the account, VPN and billing endpoints answer with.
    /// </summary>
    public class ApiDataResponse<T>
    {
        /// <summary>
        /// A reply without "success" reads as Success false, and one without "data" leaves Data at
        /// default(T), which is null for every class and list type used as T here.
        /// </summary>
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("data")] public T Data { get; set; }
    }

    public class NewLoginApiResponse : ApiDataResponse<NewLoginData> { }

    /// <summary>
    /// With two_factor_required the tokens are empty and ChallengeToken goes to the 2FA verify call.
    /// </summary>
    public class NewLoginData
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
        /// <summary>
        /// A plain bool with no converter attached, so it follows Json.NET's default boolean
        /// reading rather than the "yes"/"no" rule; a missing key reads as false.
        /// </summary>
        [JsonProperty("two_factor_required")] public bool TwoFactorRequired { get; set; }
        [JsonProperty("challenge_token")] public string ChallengeToken { get; set; }
        [JsonProperty("subscriber")] public NewSubscriber Subscriber { get; set; }
    }

    public class NewSubscriber
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("first_name")] public string FirstName { get; set; }
        [JsonProperty("last_name")] public string LastName { get; set; }
        [JsonProperty("full_name")] public string FullName { get; set; }
        [JsonProperty("profile_picture_url")] public string ProfilePictureUrl { get; set; }
        [JsonProperty("subscriptions")] public List<NewSubscription> Subscriptions { get; set; }
    }

    /// <summary>
    /// The profile call's data has the same shape as the subscriber field of the login reply, so
    /// both deserialize into NewSubscriber.
    /// </summary>
    public class SubscriberProfileResponse : ApiDataResponse<NewSubscriber> { }

    public class TokenRefreshResponse : ApiDataResponse<TokenRefreshData> { }

    /// <summary>
    /// The token field names match those in NewLoginData, so a caller can store the login reply and
    /// the refresh reply the same way.
    /// </summary>
    public class TokenRefreshData
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
    }

    /// <summary>
    /// The same name/slug pair as SubscriptionPlan, without the field values.
    /// </summary>
    public class SubscriptionModel
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("slug")] public string Slug { get; set; }
    }

    public class SubscriptionPlan
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("slug")] public string Slug { get; set; }
        /// <summary>
        /// Plan limits and features by name, for example is_family_enabled = "yes".
        /// </summary>
        [JsonProperty("service_field_values")] public List<SubscriptionPlanServiceFieldValue> ServiceFieldValues { get; set; }
    }

    /// <summary>
    /// Value stays a string whatever it holds, so a reader must parse numeric limits; Status is
    /// kept as sent.
    /// </summary>
    public class SubscriptionPlanServiceFieldValue
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    public class TwoFaStatusResponse : ApiDataResponse<TwoFaStatusData> { }

    /// <summary>
    /// Enabled reads false when absent. The method is mapped both at the top level and nested under
    /// setting, and each is null when its key is missing.
    /// </summary>
    public class TwoFaStatusData
    {
        [JsonProperty("enabled")] public bool Enabled { get; set; }
        [JsonProperty("configured_method")] public string ConfiguredMethod { get; set; }
        [JsonProperty("setting")] public TwoFaStatusSetting Setting { get; set; }
    }

    public class TwoFaStatusSetting
    {
        [JsonProperty("method")] public string Method { get; set; }
    }

    public class TwoFaSetupResponse : ApiDataResponse<TwoFaSetupData> { }

    /// <summary>
    /// Both values are kept exactly as sent; nothing here checks or formats them.
    /// </summary>
    public class TwoFaSetupData
    {
        [JsonProperty("secret")] public string Secret { get; set; }
        [JsonProperty("otpauth_url")] public string OtpauthUrl { get; set; }
    }

    #endregion

    #region VPN

    /// <summary>
    /// A generic name/slug pair with the same two keys SubscriptionModel maps.
    /// </summary>
    public class NameSlug
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("slug")] public string Slug { get; set; }
    }

    public class ServerCountry
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("iso_code")] public string IsoCode { get; set; }
    }

    public class BusinessDomainProtocol
    {
        [JsonProperty("protocol")] public string Protocol { get; set; }
    }

    /// <summary>
    /// Here data is a JSON array, so Data is a list; a reply without data leaves it null rather
    /// than empty.
    /// </summary>
    public class ServerListApiResponse : ApiDataResponse<List<ServerApiItem>> { }

    public class WireguardConfigResponse : ApiDataResponse<WireguardConfigData> { }

    /// <summary>
    /// Config is the encrypted WireGuard configuration; ConfigUuid names it for switch and
    /// disconnect.
    /// </summary>
    public class WireguardConfigData
    {
        [JsonProperty("config_uuid")] public string ConfigUuid { get; set; }
        [JsonProperty("config")] public string Config { get; set; }
    }

    #endregion

    #region Billing

    /// <summary>
    /// meta sits beside data at the envelope's top level and reuses the vault pagination shape. For
    /// example, "meta":{"current_page":2,"last_page":5,"total":47} gives Meta.CurrentPage 2,
    /// LastPage 5 and Total 47.
    /// </summary>
    public class BillingHistoryResponse : ApiDataResponse<List<BillingHistoryItem>>
    {
        [JsonProperty("meta")] public VaultPaginationMeta Meta { get; set; }
    }

    public class BillingGateway
    {
        [JsonProperty("name")] public string Name { get; set; }
    }

    /// <summary>
    /// With no members it keeps none of the keys of the JSON object it reads, under Json.NET's
    /// default handling of unknown members.
    /// </summary>
    public class BillingCycle
    {
    }

    #endregion

    #region Vault

    /// <summary>
    /// Each count reads as 0 when its key is missing, so a reply without these fields reads as zero
    /// pages and zero items.
    /// </summary>
    public class VaultPaginationMeta
    {
        [JsonProperty("current_page")] public int CurrentPage { get; set; }
        [JsonProperty("last_page")] public int LastPage { get; set; }
        [JsonProperty("total")] public int Total { get; set; }
    }

    public class VaultUserData
    {
        [JsonProperty("public_key")] public string PublicKey { get; set; }
    }

    public class VaultShareSubscriber
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
    }

    /// <summary>
    /// When this is sent as a request body under Json.NET's default null handling, properties left
    /// unset are written as JSON null. SortOrder is nullable, so it too can go out as null instead
    /// of 0.
    /// </summary>
    public class VaultFolderRequest
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; }
        [JsonProperty("color")] public string Color { get; set; }
        [JsonProperty("sort_order")] public int? SortOrder { get; set; }
        [JsonProperty("parent_folder_id")] public string ParentFolderId { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>
    /// A folder as the server returns it: the fields of a create/update request plus its uuid.
    /// </summary>
    public class VaultFolder : VaultFolderRequest
    {
        /// <summary>
        /// Inheriting from the request keeps a single set of field names, so a folder read from the
        /// server has all its editable fields filled as well as its uuid.
        /// </summary>
        [JsonProperty("uuid")] public string Uuid { get; set; }
    }

    public class VaultItemType
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; }
        [JsonProperty("color")] public string Color { get; set; }
        [JsonProperty("fields")] public List<VaultItemTypeField> Fields { get; set; }
    }

    /// <summary>
    /// Hidden and IsRequired stay "yes"/"no" strings as the server sends them. Options and
    /// FieldOptions hold whatever JSON came (a list or a JSON string) and are parsed by the caller.
    /// </summary>
    public class VaultItemTypeField
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("placeholder")] public string Placeholder { get; set; }
        [JsonProperty("help_text")] public string HelpText { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; }
        /// <summary>
        /// Goes through YesNoBoolConverter, so "yes" gives true, and "no", null or a missing key
        /// gives false.
        /// </summary>
        [JsonProperty("is_encrypted")] [JsonConverter(typeof(YesNoBoolConverter))] public bool IsEncrypted { get; set; }
        [JsonProperty("is_required")] [JsonConverter(typeof(JsonLooseStringConverter))] public string IsRequired { get; set; }
        [JsonProperty("hidden")] [JsonConverter(typeof(JsonLooseStringConverter))] public string Hidden { get; set; }
        [JsonProperty("option_source")] public string OptionSource { get; set; }
        [JsonProperty("option_model")] public string OptionModel { get; set; }
        [JsonProperty("option_label_field")] public string OptionLabelField { get; set; }
        [JsonProperty("option_value_field")] public string OptionValueField { get; set; }
        [JsonProperty("option_selection_type")] public string OptionSelectionType { get; set; }
        /// <summary>
        /// Because the property is typed as object, Json.NET stores a JSON array or object as a
        /// JArray or JObject and a JSON string as a plain string, so readers must test the runtime
        /// type before parsing.
        /// </summary>
        [JsonProperty("options")] public object Options { get; set; }
        [JsonProperty("field_options")] public object FieldOptions { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>
    /// The item type arrives both nested under vault_item_type and as flat uuid, code and name
    /// keys, and the template carries its own fields list too; each is null when the server leaves
    /// its key out.
    /// </summary>
    public class VaultTemplate
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; }
        [JsonProperty("icon_path")] public string IconPath { get; set; }
        [JsonProperty("vault_item_type")] public VaultItemType VaultItemType { get; set; }
        [JsonProperty("vault_item_type_uuid")] public string VaultItemTypeUuid { get; set; }
        [JsonProperty("vault_item_type_code")] public string VaultItemTypeCode { get; set; }
        [JsonProperty("vault_item_type_name")] public string VaultItemTypeName { get; set; }
        [JsonProperty("fields")] public List<VaultItemTypeField> Fields { get; set; }
    }

    public class VaultTemplateCategory
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("templates")] public List<VaultTemplate> Templates { get; set; }
    }

    public class VaultCustomField
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("encrypted_value")] [JsonConverter(typeof(JsonStringOrObjectConverter))] public string EncryptedValue { get; set; }
    }

    /// <summary>
    /// Keys the model does not name land in AdditionalData, where callers look for them as
    /// fallbacks.
    /// </summary>
    public class VaultFamilyMember
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("recipient_email")] public string RecipientEmail { get; set; }
        [JsonProperty("public_key")] public string PublicKey { get; set; }
        /// <summary>
        /// Nullable, so a missing or null vault_user_id stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("vault_user_id")] public int? VaultUserId { get; set; }
        [JsonProperty("vault_user")] public VaultFamilyVaultUser VaultUser { get; set; }
        [JsonProperty("subscriber")] public VaultShareSubscriber Subscriber { get; set; }
        /// <summary>
        /// Timestamps stay strings exactly as sent; no date parsing happens here.
        /// </summary>
        [JsonProperty("invited_at")] public string InvitedAt { get; set; }
        [JsonProperty("accepted_at")] public string AcceptedAt { get; set; }
        [JsonProperty("created_at")] public string CreatedAt { get; set; }
        [JsonExtensionData] public Dictionary<string, JToken> AdditionalData { get; set; }
    }

    public class VaultPendingInvitationData
    {
        [JsonProperty("status")] public string Status { get; set; }
        /// <summary>
        /// The admin name is reached through FamilyVault, which is null when family_vault is
        /// missing.
        /// </summary>
        [JsonProperty("family_vault")] public VaultPendingInvitationFamilyVault FamilyVault { get; set; }
    }

    public class VaultPendingInvitationFamilyVault
    {
        [JsonProperty("admin_username")] public string AdminUsername { get; set; }
    }

    /// <summary>
    /// Like BillingCycle, it has no members and keeps nothing from the JSON it reads.
    /// </summary>
    public class VaultPublicShareData
    {
    }

    public class VaultNotification
    {
    }

    public class VaultActivityLog
    {
        [JsonProperty("event")] public string Event { get; set; }
        [JsonProperty("event_display_name")] public string EventDisplayName { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("severity")] public string Severity { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; }
        [JsonProperty("loggable_id")] public string LoggableId { get; set; }
        [JsonProperty("loggable")] public VaultActivityLoggable Loggable { get; set; }
        /// <summary>
        /// Free-form details of the event, with each value read as a string.
        /// </summary>
        [JsonProperty("properties")] public Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// All three time forms arrive as display strings and none of them is parsed here.
        /// </summary>
        [JsonProperty("created_at")] public string CreatedAt { get; set; }
        [JsonProperty("created_at_time")] public string CreatedAtTime { get; set; }
        [JsonProperty("relative_time")] public string RelativeTime { get; set; }
    }

    public class VaultActivityLoggable
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("data")] public VaultActivityLoggableData Data { get; set; }
    }

    public class VaultActivityLoggableData
    {
        [JsonProperty("name")] [JsonConverter(typeof(JsonStringOrObjectConverter))] public string Name { get; set; }
        [JsonProperty("type_name")] public string TypeName { get; set; }
        [JsonProperty("image_url")] public string ImageUrl { get; set; }
        [JsonProperty("encrypted_item_key")] [JsonConverter(typeof(JsonStringOrObjectConverter))] public string EncryptedItemKey { get; set; }
        [JsonProperty("meta")] public VaultActivityLoggableMeta Meta { get; set; }
    }

    public class VaultActivityLoggableMeta
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
    }

    /// <summary>
    /// The request counterpart of VaultActivityLog: it uses the same event, category, severity,
    /// description and properties keys, plus loggable_type and loggable_id to point at the logged
    /// subject.
    /// </summary>
    public class VaultLogActivityRequest
    {
        [JsonProperty("event")] public string Event { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("severity")] public string Severity { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("loggable_type")] public string LoggableType { get; set; }
        [JsonProperty("loggable_id")] public string LoggableId { get; set; }
        [JsonProperty("properties")] public Dictionary<string, string> Properties { get; set; }
    }

    #endregion
}
