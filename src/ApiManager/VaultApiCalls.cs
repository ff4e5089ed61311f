/*
 * Wraps the vault service's HTTP endpoints as static async calls that return typed response
 * objects parsed from JSON with Newtonsoft. Each call gets a short-lived HttpClient from
 * CreateHttpClient, which can attach the bearer token from AuthSession. It builds its URL from the
 * configured BaseUrl, sends a JSON, multipart or bodiless request, and in most cases deserializes
 * the reply without checking the HTTP status. A few calls map particular status codes themselves.
 * Most methods turn any thrown exception into a response with Success false and the exception text
 * as Message. File downloads try several candidate URLs in turn, and activity logs go through a
 * parser that accepts several JSON shapes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Obdavex.ApiManager
{
    /// <summary>
    /// Keeps no state of its own between calls. The base URL and access token are read again on
    /// every request, so a changed setting or a new login takes effect on the next call without any
    /// reset.
    /// </summary>
    public static class VaultApiCalls
    {
        /// <summary>
        /// Read from application settings on every access rather than cached. Every endpoint path
        /// here begins with a slash and is concatenated directly, so a trailing slash in the
        /// setting would produce a doubled slash in each URL.
        /// </summary>
        private static string BaseUrl => Properties.Settings.Default.VaultApiBaseUrl;

        /// <summary>
        /// Returns a new client on each call, and the caller owns it and disposes it in its using
        /// block. Passing withAuth false omits the Authorization header; the public share access
        /// and 2FA login verification calls do this.
        /// </summary>
        private static HttpClient CreateHttpClient(bool withAuth = true)
        {
            var client = new HttpClient();
            // Twelve seconds applies to every request unless the caller overrides Timeout before
            // sending, as the download and synchronous logging paths do. HttpClient rejects
            // changes to Timeout once a request has started.
            client.Timeout = TimeSpan.FromSeconds(12);
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // An empty or missing token does not raise an error. The request is simply sent
            // without an Authorization header, and the server's reply decides the outcome.
            if (withAuth && !string.IsNullOrEmpty(AuthSession.AccessToken))
            {
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthSession.AccessToken);
            }
            return client;
        }

        /// <summary>
        /// Traces the timestamp fields of parsed vault items to the debugger. A null sequence
        /// counts as empty and null entries are skipped, so the reported count covers only non-null
        /// items. For example, three items with one null log ParsedItems=2 followed by two item
        /// lines.
        /// </summary>
        private static void DebugVaultItemResponseSummary(string scope, System.Collections.Generic.IEnumerable<VaultItem> items)
        {
            var safeItems = items == null
                ? new System.Collections.Generic.List<VaultItem>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, item => item != null));

            WriteVaultDiagnostic($"{scope} ParsedItems={safeItems.Count}");

            foreach (var item in safeItems)
            {
                // Each missing value prints as (null), so the line keeps a fixed field layout and
                // string interpolation never sees a null it would render as nothing.
                WriteVaultDiagnostic($"{scope} Item uuid={item.Uuid ?? "(null)"} last_used_at={item.LastUsedAt ?? "(null)"} last_accessed_at={item.LastAccessedAt ?? "(null)"} updated_at={item.UpdatedAt ?? "(null)"} deleted_at={item.DeletedAt ?? "(null)"}");
            }
        }

        /// <summary>
        /// Posts the message to an attached debugger under the category Vault at level 0. A newline
        /// is appended so consecutive messages land on separate lines.
        /// </summary>
        private static void WriteVaultDiagnostic(string message)
        {
            System.Diagnostics.Debugger.Log(0, "Vault", message + Environment.NewLine);
        }

        /// <summary>
        /// Writes a raw response body to a file named after the item uuid in the application's base
        /// directory, overwriting any earlier file with that name. A null body writes an empty
        /// file. Any exception, such as an invalid file name built from the uuid or a read-only
        /// directory, is swallowed.
        /// </summary>
        private static void TryWriteVaultItemDebugDump(string uuid, string responseContent)
        {
            try
            {
                // The uuid is inserted unchanged; uuid abc gives vault-item-abc.json.
                var fileName = $"vault-item-{uuid}.json";
                var fullPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                System.IO.File.WriteAllText(fullPath, responseContent ?? string.Empty, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

        #region Vault Check & Create

        /// <summary>
        /// GETs /subscriber/vault/check and parses the body as VaultCheckResponse whatever the
        /// status code. An empty body makes JsonConvert return null, so callers can receive null as
        /// well as a failure object.
        /// </summary>
        public static async Task<VaultCheckResponse> VaultCheckAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/check";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    // A non-JSON body, such as an HTML error page, makes DeserializeObject throw,
                    // and the catch below turns that into a failure carrying the parser's message.
                    return JsonConvert.DeserializeObject<VaultCheckResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    // Connection errors, timeouts (which HttpClient raises as
                    // TaskCanceledException) and parse errors all end here with Success false.
                    return new VaultCheckResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs the create request as JSON. NullValueHandling.Ignore omits null properties instead
        /// of sending them as null, so unset optional fields are absent from the payload.
        /// </summary>
        public static async Task<VaultCreateResponse> VaultCreateAsync(VaultCreateRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    // Dropping nulls here differs from most other JSON calls in this class, which
                    // use default settings and send nulls explicitly.
                    string json = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault/create";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultCreateResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultCreateResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Unlock

        /// <summary>
        /// GETs /subscriber/vault/unlock. A 401 short-circuits to a fixed Unauthorized failure; the
        /// body is read first but then ignored in that case. Every other status is deserialized as
        /// is.
        /// </summary>
        public static async Task<VaultUnlockResponse> VaultUnlockAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/unlock";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    // The status check comes after the body read. For a 401, whatever the server
                    // wrote is discarded, so callers only ever see the literal message
                    // Unauthorized.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        return new VaultUnlockResponse { Success = false, Message = "Unauthorized" };
                    return JsonConvert.DeserializeObject<VaultUnlockResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultUnlockResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs /subscriber/vault/kdf-params and returns the body as VaultKdfParamsResponse with no
        /// status checks.
        /// </summary>
        public static async Task<VaultKdfParamsResponse> VaultGetKdfParamsAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/kdf-params";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultKdfParamsResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultKdfParamsResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Password Hint

        /// <summary>
        /// PUTs the hint list as a JSON object with one key, password_hint. The default serializer
        /// keeps nulls, so a null list is sent as password_hint: null and an empty list as [].
        /// </summary>
        public static async Task<VaultBaseResponse> VaultUpdatePasswordHintAsync(System.Collections.Generic.List<string> hints)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    var requestData = new { password_hint = hints };
                    string json = JsonConvert.SerializeObject(requestData);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault/password-hint";
                    // The verb is set on an explicit HttpRequestMessage, and the JSON content is
                    // attached before SendAsync.
                    var request = new HttpRequestMessage(HttpMethod.Put, url)
                    {
                        Content = content
                    };
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Password Change & Delete

        /// <summary>
        /// POSTs the change request with default serializer settings, so unlike VaultCreateAsync
        /// its null properties go out as explicit JSON nulls.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultChangeMasterPasswordAsync(VaultChangeMasterPasswordRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault/change-master-password";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Sends a DELETE with no body to /subscriber/vault/delete-completely and parses whatever
        /// comes back. An empty reply body yields null rather than a failure object.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultDeleteCompletelyAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/delete-completely";
                    var request = new HttpRequestMessage(HttpMethod.Delete, url);
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault User

        /// <summary>
        /// GETs /subscriber/vault/user. No identifier goes into the URL; only the bearer header
        /// accompanies the request.
        /// </summary>
        public static async Task<VaultUserResponse> VaultGetUserAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/user";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultUserResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultUserResponse { Success = false, Message = ex.Message };
                }
            }
        }

        public static async Task<VaultUserResponse> VaultGetUserByEmailAsync(string email)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    // The email is percent-encoded with Uri.EscapeDataString so characters such as
                    // + and @ survive in the query string. A null email makes EscapeDataString
                    // throw ArgumentNullException, which the catch returns as a failure.
                    string url = BaseUrl + "/subscriber/vault/user/by-email?email=" + Uri.EscapeDataString(email);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultUserResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultUserResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Recovery Code

        /// <summary>
        /// POSTs the given string under the key encrypted_vault_key_with_recovery. This method
        /// applies no encoding or encryption of its own; the value is serialized exactly as passed.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultSaveRecoveryCodeAsync(string encryptedVaultKeyWithRecovery)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    var requestData = new { encrypted_vault_key_with_recovery = encryptedVaultKeyWithRecovery };
                    string json = JsonConvert.SerializeObject(requestData);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault/recovery-code";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs /subscriber/vault/recovery-code/check and parses the reply as a plain base
        /// response.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultCheckRecoveryCodeAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/recovery-code/check";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs /subscriber/vault/recovery-code/vault-key and parses the reply as
        /// VaultRecoveryKeyResponse.
        /// </summary>
        public static async Task<VaultRecoveryKeyResponse> VaultGetRecoveryVaultKeyAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/recovery-code/vault-key";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultRecoveryKeyResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultRecoveryKeyResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with null content, so the request carries no body and no Content-Type header.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultRevokeRecoveryCodeAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault/recovery-code/revoke";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Item Types

        /// <summary>
        /// Returns one page of item types. The page number is formatted into the query unvalidated,
        /// so zero or negative values are sent as given; for example, page -1 yields ?page=-1.
        /// </summary>
        public static async Task<VaultItemTypesResponse> VaultGetItemTypesAsync(int page = 1)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = string.Format("{0}/subscriber/vault-item-types?page={1}", BaseUrl, page);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultItemTypesResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultItemTypesResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// The uuid is appended to the path without escaping. A null uuid concatenates as empty
        /// text, producing a URL that ends at /subscriber/vault-item-types/.
        /// </summary>
        public static async Task<VaultItemTypeDetailResponse> VaultGetItemTypeAsync(string uuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-item-types/" + uuid;
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultItemTypeDetailResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultItemTypeDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Fetches only page 1 of the item list, filtered by vault_item_type_id; later pages are
        /// not requested. The debugger summary from VaultGetItemsAsync applies here as well.
        /// </summary>
        public static Task<VaultItemListResponse> VaultGetItemsByTypeUuidAsync(string uuid)
            => VaultGetItemsAsync(1, null, uuid);

        /// <summary>
        /// GETs model data for a model name, which is escaped into the model query parameter. A
        /// null model throws inside EscapeDataString and is returned as a failure.
        /// </summary>
        public static async Task<VaultModelDataResponse> VaultGetModelDataAsync(string model)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-item-types/model-data?model=" + Uri.EscapeDataString(model);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultModelDataResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultModelDataResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Item Template

        /// <summary>
        /// GETs every template category together with its templates in a single request to
        /// /subscriber/vault-item-template-categories/with-templates.
        /// </summary>
        public static async Task<VaultTemplateCategoriesResponse> VaultGetTemplateCategoriesAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-item-template-categories/with-templates";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultTemplateCategoriesResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultTemplateCategoriesResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs one template by uuid. The uuid is appended to the path unescaped, as in the other
        /// by-uuid lookups.
        /// </summary>
        public static async Task<VaultTemplateDetailResponse> VaultGetTemplateAsync(string uuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-item-templates/" + uuid;
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultTemplateDetailResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultTemplateDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Items

        /// <summary>
        /// Lists one page of items. Each filter is added only when non-empty, and values are
        /// appended as given, without the escaping the share filters use. For page 2 and status
        /// trash the query becomes page=2&amp;status=trash. isFavorite and folderId add is_favorite
        /// and folder_id after any type filter, in that order.
        /// </summary>
        public static async Task<VaultItemListResponse> VaultGetItemsAsync(int page = 1, string status = null, string vaultItemTypeId = null, string isFavorite = null, string folderId = null)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string query = string.Format("page={0}", page);
                    if (!string.IsNullOrEmpty(status)) query += "&status=" + status;
                    if (!string.IsNullOrEmpty(vaultItemTypeId)) query += "&vault_item_type_id=" + vaultItemTypeId;
                    if (!string.IsNullOrEmpty(isFavorite)) query += "&is_favorite=" + isFavorite;
                    if (!string.IsNullOrEmpty(folderId)) query += "&folder_id=" + folderId;
                    string url = BaseUrl + "/subscriber/vault-items?" + query;
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    var parsedResponse = JsonConvert.DeserializeObject<VaultItemListResponse>(responseContent);
                    // Traces each parsed item's timestamps. parsedResponse is null when the body
                    // is empty, and the null-conditional passes null Data on to the helper, which
                    // treats it as an empty list.
                    DebugVaultItemResponseSummary("[VaultApiCalls.VaultGetItems]", parsedResponse?.Data);
                    return parsedResponse;
                }
                catch (Exception ex)
                {
                    return new VaultItemListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Fetches a single item and traces both the raw body and the parsed item's timestamps to
        /// the debugger before returning the parsed response.
        /// </summary>
        public static async Task<VaultItemDetailResponse> VaultGetItemAsync(string uuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-items/" + uuid;
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    // The raw body is logged before parsing, so it reaches the debugger even when
                    // deserialization then throws.
                    WriteVaultDiagnostic($"[VaultApiCalls.VaultGetItem.Raw] uuid={uuid} body={responseContent}");
                    var parsedResponse = JsonConvert.DeserializeObject<VaultItemDetailResponse>(responseContent);
                    // Wraps the single item in a one-element array so the list summary helper can
                    // be reused. Missing Data passes null, which logs ParsedItems=0 and no item
                    // lines.
                    DebugVaultItemResponseSummary("[VaultApiCalls.VaultGetItem]", parsedResponse?.Data == null ? null : new[] { parsedResponse.Data });
                    return parsedResponse;
                }
                catch (Exception ex)
                {
                    return new VaultItemDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Creates an item with a JSON body using default serializer settings. This differs from
        /// the multipart variant, which sends form parts and supports file uploads.
        /// </summary>
        public static async Task<VaultItemDetailResponse> VaultCreateItemAsync(VaultItemCreateRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-items";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultItemDetailResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultItemDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Creates an item as multipart/form-data so an image and per-field files can travel with
        /// the encrypted metadata. request must be non-null; its properties are read inside the
        /// try, so a null request becomes a failure through NullReferenceException.
        /// </summary>
        public static async Task<VaultItemDetailResponse> VaultCreateItemMultipartAsync(
            VaultItemCreateRequest request,
            byte[] imageBytes = null,
            string imageFileName = null,
            System.Collections.Generic.Dictionary<string, (byte[] bytes, string fileName)> fileFields = null)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-items";
                    // Disposing the form after the response has been read also disposes every part
                    // added to it.
                    using (var form = new MultipartFormDataContent())
                    {
                        // These text parts are always sent. Null strings become empty text, and
                        // is_favorite defaults to no, so the server always receives these keys.
                        form.Add(new StringContent(request.VaultItemTypeId ?? ""), "vault_item_type_id");
                        form.Add(new StringContent(request.EncryptedName ?? ""), "encrypted_name");
                        form.Add(new StringContent(request.EncryptedItemKey ?? ""), "encrypted_item_key");
                        form.Add(new StringContent(request.FolderId ?? ""), "folder_id");
                        form.Add(new StringContent(request.IsFavorite ?? "no"), "is_favorite");
                        // template_id is included only when set. An empty TemplateId is treated
                        // the same as null and leaves the part out entirely.
                        if (!string.IsNullOrEmpty(request.TemplateId))
                            form.Add(new StringContent(request.TemplateId), "template_id");

                        // encrypted_fields is JSON-encoded into a single text part, and a null
                        // list becomes the literal text null. A non-null custom_fields_metadata is
                        // sent even when empty, as [].
                        form.Add(new StringContent(JsonConvert.SerializeObject(request.EncryptedFields)), "encrypted_fields");
                        if (request.CustomFieldsMetadata != null)
                            form.Add(new StringContent(JsonConvert.SerializeObject(request.CustomFieldsMetadata)), "custom_fields_metadata");

                        // The image part requires both bytes and a file name; supplying only one
                        // silently omits the image. The file name becomes the filename in the
                        // part's Content-Disposition header.
                        if (imageBytes != null && !string.IsNullOrEmpty(imageFileName))
                            form.Add(new ByteArrayContent(imageBytes), "image", imageFileName);

                        if (fileFields != null)
                        {
                            foreach (var kv in fileFields)
                            {
                                // Each file becomes a part named field_file_ followed by the
                                // dictionary key; for example, key f1 gives field_file_f1. The
                                // tuple's fileName fills the part's filename. Null bytes make
                                // ByteArrayContent throw ArgumentNullException, which ends as a
                                // failure response.
                                form.Add(new ByteArrayContent(kv.Value.bytes), $"field_file_{kv.Key}", kv.Value.fileName);
                            }
                        }

                        // The multipart content sets its own boundary and Content-Type, so no JSON
                        // media type is involved in this request.
                        HttpResponseMessage response = await client.PostAsync(url, form);
                        string responseContent = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<VaultItemDetailResponse>(responseContent);
                    }
                }
                catch (Exception ex)
                {
                    return new VaultItemDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Updates an item with a JSON body. The verb is POST, not PUT, and the URL is the same
        /// item URL the multipart update posts to.
        /// </summary>
        public static async Task<VaultItemDetailResponse> VaultUpdateItemAsync(string uuid, VaultItemUpdateRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-items/" + uuid;
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultItemDetailResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultItemDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Multipart counterpart of VaultUpdateItemAsync. Unlike creation, it sends no type, item
        /// key or template parts. custom_fields_metadata is added only when the list has at least
        /// one entry, so an empty list is omitted here, whereas creation would send [].
        /// </summary>
        public static async Task<VaultItemDetailResponse> VaultUpdateItemMultipartAsync(
            string uuid,
            VaultItemUpdateRequest request,
            byte[] imageBytes = null,
            string imageFileName = null,
            bool removeImage = false,
            System.Collections.Generic.Dictionary<string, (byte[] bytes, string fileName)> fileFields = null,
            System.Collections.Generic.IEnumerable<string> removedFileFieldUuids = null)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-items/" + uuid;
                    using (var form = new MultipartFormDataContent())
                    {
                        // As in creation, null strings become empty text and is_favorite falls
                        // back to no. An update therefore always resends these three values rather
                        // than leaving them untouched.
                        form.Add(new StringContent(request.EncryptedName ?? ""), "encrypted_name");
                        form.Add(new StringContent(request.IsFavorite ?? "no"), "is_favorite");
                        form.Add(new StringContent(request.FolderId ?? ""), "folder_id");
                        form.Add(new StringContent(JsonConvert.SerializeObject(request.EncryptedFields)), "encrypted_fields");
                        if (request.CustomFieldsMetadata != null && request.CustomFieldsMetadata.Count > 0)
                            form.Add(new StringContent(JsonConvert.SerializeObject(request.CustomFieldsMetadata)), "custom_fields_metadata");

                        // remove_image=1 takes precedence, and any new imageBytes are ignored
                        // while removeImage is true. Replacing an image needs removeImage false
                        // together with both bytes and a file name.
                        if (removeImage)
                            form.Add(new StringContent("1"), "remove_image");
                        else if (imageBytes != null && !string.IsNullOrEmpty(imageFileName))
                            form.Add(new ByteArrayContent(imageBytes), "image", imageFileName);

                        if (removedFileFieldUuids != null)
                        {
                            // Blank or whitespace ids are skipped. Each remaining id adds a part
                            // named remove_field_file_ plus the id, with value 1; for example, id
                            // f2 gives remove_field_file_f2. A duplicate id adds the same part
                            // twice.
                            foreach (var fieldUuid in System.Linq.Enumerable.Where(removedFileFieldUuids, id => !string.IsNullOrWhiteSpace(id)))
                            {
                                form.Add(new StringContent("1"), $"remove_field_file_{fieldUuid}");
                            }
                        }

                        // New files are added after the removal markers, so one field id can
                        // appear in both a remove_field_file_ part and a field_file_ part in the
                        // same request.
                        if (fileFields != null)
                        {
                            foreach (var kv in fileFields)
                            {
                                form.Add(new ByteArrayContent(kv.Value.bytes), $"field_file_{kv.Key}", kv.Value.fileName);
                            }
                        }

                        HttpResponseMessage response = await client.PostAsync(url, form);
                        string responseContent = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<VaultItemDetailResponse>(responseContent);
                    }
                }
                catch (Exception ex)
                {
                    return new VaultItemDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Sends DELETE to the item URL. The sibling permanent endpoint and the restore endpoint
        /// suggest this is a soft delete, but the method itself just parses the reply.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultDeleteItemAsync(string uuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-items/" + uuid;
                    var request = new HttpRequestMessage(HttpMethod.Delete, url);
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs /subscriber/vault-items/trash without a page parameter. Unlike the main list, the
        /// result is not traced to the debugger.
        /// </summary>
        public static async Task<VaultItemListResponse> VaultGetTrashAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-items/trash";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultItemListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultItemListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to the item's restore path; the uuid is inserted into the path
        /// unescaped.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultRestoreItemAsync(string uuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-items/" + uuid + "/restore";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Sends DELETE to the item's permanent path and returns the parsed base response.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultDeleteItemPermanentAsync(string uuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-items/" + uuid + "/permanent";
                    var request = new HttpRequestMessage(HttpMethod.Delete, url);
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Sends all uuids in one POST as a uuids array. An empty list still makes the request, and
        /// a null list is serialized as uuids: null.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultBulkDeleteItemsAsync(System.Collections.Generic.List<string> uuids)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    var requestData = new { uuids = uuids };
                    string json = JsonConvert.SerializeObject(requestData);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-items/bulk-delete";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// The body carries uuids and folder_id. A null folderId is serialized as an explicit null,
        /// not omitted, since default settings keep nulls.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultBulkMoveItemsAsync(System.Collections.Generic.List<string> uuids, string folderId)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    var requestData = new { uuids = uuids, folder_id = folderId };
                    string json = JsonConvert.SerializeObject(requestData);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-items/bulk-move";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Folders

        /// <summary>
        /// GETs the full folder list with no paging parameters.
        /// </summary>
        public static async Task<VaultFolderListResponse> VaultGetFoldersAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-folders";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFolderListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFolderListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// string.Format places folderUuid in the path and page in the query. A null folderUuid
        /// formats as empty text, giving vault-folders//items.
        /// </summary>
        public static async Task<VaultItemListResponse> VaultGetFolderItemsAsync(string folderUuid, int page = 1)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = string.Format("{0}/subscriber/vault-folders/{1}/items?page={2}", BaseUrl, folderUuid, page);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultItemListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultItemListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs a new folder as JSON and parses the created folder from the reply.
        /// </summary>
        public static async Task<VaultFolderDetailResponse> VaultCreateFolderAsync(VaultFolderRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-folders";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFolderDetailResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFolderDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Updates a folder with PUT to the folder URL, using an explicit HttpRequestMessage,
        /// unlike the item update, which uses POST.
        /// </summary>
        public static async Task<VaultFolderDetailResponse> VaultUpdateFolderAsync(string uuid, VaultFolderRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-folders/" + uuid;
                    var httpRequest = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
                    HttpResponseMessage response = await client.SendAsync(httpRequest);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFolderDetailResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFolderDetailResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Sends DELETE to the folder URL and returns the parsed base response.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultDeleteFolderAsync(string uuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-folders/" + uuid;
                    var request = new HttpRequestMessage(HttpMethod.Delete, url);
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Vault Shares

        /// <summary>
        /// Builds the query from non-blank filters only, each escaped, joined with &amp;. With
        /// neither filter the URL has no question mark; type alone gives ?type=value, and both give
        /// ?type=value&amp;status=value.
        /// </summary>
        public static async Task<VaultShareListResponse> VaultGetAllSharesAsync(string type = null, string status = null)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    var queryParts = new System.Collections.Generic.List<string>();
                    if (!string.IsNullOrWhiteSpace(type)) queryParts.Add("type=" + Uri.EscapeDataString(type));
                    if (!string.IsNullOrWhiteSpace(status)) queryParts.Add("status=" + Uri.EscapeDataString(status));
                    string url = BaseUrl + "/subscriber/vault-shares";
                    if (queryParts.Count > 0) url += "?" + string.Join("&", queryParts);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultShareListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultShareListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs the share request with default settings, so null properties are sent as JSON null
        /// rather than dropped.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultCreateShareAsync(VaultShareCreateRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-shares";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs the shares of one item; the item uuid goes into the path unescaped.
        /// </summary>
        public static async Task<VaultShareListResponse> VaultGetSharesForItemAsync(string itemUuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-shares/item/" + itemUuid;
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultShareListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultShareListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to the share's revoke path.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultRevokeShareAsync(string shareUuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-shares/" + shareUuid + "/revoke";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Folder Shares

        /// <summary>
        /// Creates a folder share by POSTing JSON to /subscriber/folder-shares, keeping null
        /// properties in the payload.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultCreateFolderShareAsync(VaultFolderShareCreateRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/folder-shares";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs /subscriber/folder-shares/pending with no filters.
        /// </summary>
        public static async Task<VaultFolderShareListResponse> VaultGetPendingFolderSharesAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/folder-shares/pending";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFolderShareListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFolderShareListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Applies the same filter rules as VaultGetAllSharesAsync, escaping and skipping blanks,
        /// against /subscriber/folder-shares.
        /// </summary>
        public static async Task<VaultFolderShareListResponse> VaultGetFolderSharesAsync(string type = null, string status = null)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    System.Collections.Generic.List<string> queryParts = new System.Collections.Generic.List<string>();
                    if (!string.IsNullOrWhiteSpace(type)) queryParts.Add("type=" + Uri.EscapeDataString(type));
                    if (!string.IsNullOrWhiteSpace(status)) queryParts.Add("status=" + Uri.EscapeDataString(status));
                    string url = BaseUrl + "/subscriber/folder-shares";
                    if (queryParts.Count > 0) url += "?" + string.Join("&", queryParts);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFolderShareListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFolderShareListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs the shares of one folder; the folder uuid is appended to the path unescaped.
        /// </summary>
        public static async Task<VaultFolderShareListResponse> VaultGetFolderSharesForFolderAsync(string folderUuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/folder-shares/folder/" + folderUuid;
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFolderShareListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFolderShareListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to the folder share's revoke path.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultRevokeFolderShareAsync(string shareUuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/folder-shares/" + shareUuid + "/revoke";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Public Shares

        /// <summary>
        /// With no item uuid, returns an empty successful list without making any request. Only
        /// per-item listing ever reaches the server, so a parameterless call never touches the
        /// network.
        /// </summary>
        public static async Task<VaultPublicShareListResponse> VaultGetPublicSharesAsync(string vaultItemUuid = null)
        {
            if (string.IsNullOrWhiteSpace(vaultItemUuid))
            {
                return new VaultPublicShareListResponse
                {
                    Success = true,
                    Data = new System.Collections.Generic.List<VaultPublicShareListItem>()
                };
            }

            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    // A non-blank uuid is appended unescaped; whitespace has already been excluded
                    // by the check above.
                    string url = BaseUrl + "/subscriber/vault-public-shares/item/" + vaultItemUuid;
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultPublicShareListResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultPublicShareListResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs the public share request with NullValueHandling.Ignore, so unset optional
        /// properties are left out of the JSON entirely.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultCreatePublicShareAsync(VaultPublicShareCreateRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string json = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/vault-public-shares";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to the public share's revoke path.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultRevokePublicShareAsync(string shareUuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-public-shares/" + shareUuid + "/revoke";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// A blank share uuid fails immediately without a request.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultGetPublicShareLogsAsync(string shareUuid)
        {
            if (string.IsNullOrWhiteSpace(shareUuid))
            {
                return new VaultBaseResponse { Success = false, Message = "Missing public share uuid." };
            }

            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/vault-public-shares/" + shareUuid + "/logs";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    // An empty body parses to null, and the fallback then builds a result from the
                    // HTTP status and reason phrase; for example, an empty 204 gives Success true.
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent) ?? new VaultBaseResponse
                    {
                        Success = response.IsSuccessStatusCode,
                        Message = response.ReasonPhrase
                    };
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Unlike the other calls, returns null rather than a failure object on any non-success
        /// status or exception, so callers must check for null. A 200 with an empty body also
        /// yields null.
        /// </summary>
        public static async Task<VaultUsageResponse> VaultGetUsageAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    var response = await client.GetAsync(BaseUrl + "/subscriber/vault-items/usage-count");
                    string body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode) return null;
                    return JsonConvert.DeserializeObject<VaultUsageResponse>(body);
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Bulk import. Returns a response with EndpointSupported = false if the endpoint
        /// is not available on the server (caller can then fall back to per-item create).
        /// </summary>
        public static async Task<VaultBulkImportResponse> VaultImportItemsAsync(System.Collections.Generic.IList<VaultItemCreateRequest> items)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    // Reshapes each request into snake_case keys, tagged with format obdavex and
                    // version json. A null items list sends an empty array, and a null
                    // EncryptedFields sends an empty array for that item. The Select projections
                    // are lazy and run inside SerializeObject, so a null entry in items throws
                    // there and is returned as a failure with EndpointSupported true.
                    var payload = new
                    {
                        format = "obdavex",
                        version = "json",
                        items = System.Linq.Enumerable.Select(items ?? new System.Collections.Generic.List<VaultItemCreateRequest>(), item => new
                        {
                            vault_item_type_id = item.VaultItemTypeId,
                            encrypted_name = item.EncryptedName,
                            encrypted_item_key = item.EncryptedItemKey,
                            template_id = item.TemplateId,
                            folder_id = item.FolderId,
                            is_favorite = item.IsFavorite,
                            encrypted_fields = System.Linq.Enumerable.Select(item.EncryptedFields ?? new System.Collections.Generic.List<VaultEncryptedField>(), f => new
                            {
                                service_field_uuid = f.ServiceFieldUuid,
                                encrypted_value = f.EncryptedValue
                            }),
                            custom_fields_metadata = item.CustomFieldsMetadata
                        })
                    };
                    string json = JsonConvert.SerializeObject(payload);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(BaseUrl + "/subscriber/vault-items/import", content);
                    string body = await response.Content.ReadAsStringAsync();
                    // A 404 or 405 is taken as the route being unavailable and mapped to
                    // EndpointSupported false with no other fields set. Any other status,
                    // including a 500, is parsed and marked as supported.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                        response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
                    {
                        return new VaultBulkImportResponse { EndpointSupported = false };
                    }
                    // An empty body parses to null and is replaced by a default response before
                    // the flag is set, so EndpointSupported is always true on this path.
                    var parsed = JsonConvert.DeserializeObject<VaultBulkImportResponse>(body) ?? new VaultBulkImportResponse();
                    parsed.EndpointSupported = true;
                    return parsed;
                }
                catch (Exception ex)
                {
                    // Exceptions such as timeouts keep EndpointSupported true, so a failed request
                    // is reported as a failed import rather than as a missing endpoint, and the
                    // fallback to per-item create is not signalled.
                    return new VaultBulkImportResponse { EndpointSupported = true, Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Opens a public share without an Authorization header. The token is placed into the path
        /// unescaped, and the reply is parsed as VaultPublicShareAccessResponse whatever the
        /// status.
        /// </summary>
        public static async Task<VaultPublicShareAccessResponse> VaultAccessPublicShareAsync(string token, string password = null)
        {
            using (HttpClient client = CreateHttpClient(false))
            {
                try
                {
                    // The cast to object lets the conditional unify two different anonymous types.
                    // No password sends {}, and otherwise the body carries a single password key.
                    var requestData = string.IsNullOrEmpty(password)
                        ? (object)new { }
                        : new { password = password };
                    string json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/public-share/" + token + "/access";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultPublicShareAccessResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultPublicShareAccessResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Family Vault

        /// <summary>
        /// GETs the family vault record and parses it as VaultFamilyVaultResponse.
        /// </summary>
        public static async Task<VaultFamilyVaultResponse> VaultGetFamilyVaultAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/family-vault";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFamilyVaultResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFamilyVaultResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs the family vault member list.
        /// </summary>
        public static async Task<VaultFamilyMembersResponse> VaultGetFamilyMembersAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/family-vault/members";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultFamilyMembersResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultFamilyMembersResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Sends one identifier under username_or_email.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultInviteFamilyMemberAsync(string usernameOrEmail)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    // Null becomes empty text and surrounding whitespace is trimmed, so "  name  "
                    // is sent as "name" and a null input still makes a request with an empty
                    // identifier.
                    var identifier = (usernameOrEmail ?? string.Empty).Trim();
                    var requestData = new { username_or_email = identifier };
                    string json = JsonConvert.SerializeObject(requestData);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/subscriber/family-vault/invite";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to accept the pending family invitation; no invitation id is sent.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultAcceptFamilyInvitationAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/family-vault/invitation/accept";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to decline the pending family invitation; no invitation id is sent.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultDeclineFamilyInvitationAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/family-vault/invitation/decline";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// GETs the pending family invitation, if any.
        /// </summary>
        public static async Task<VaultPendingInvitationResponse> VaultGetPendingInvitationAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/family-vault/invitation/pending";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    // A 404 is reported as success with null Data instead of being parsed, so
                    // callers should treat null Data as no pending invitation rather than as an
                    // error.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return new VaultPendingInvitationResponse { Success = true, Data = null };
                    return JsonConvert.DeserializeObject<VaultPendingInvitationResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultPendingInvitationResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to leave the family vault.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultLeaveFamilyVaultAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/family-vault/leave";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Notifications

        /// <summary>
        /// GETs unread notifications and parses them as VaultNotificationsResponse.
        /// </summary>
        public static async Task<VaultNotificationsResponse> VaultGetUnreadNotificationsAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/notifications/unread";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultNotificationsResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultNotificationsResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs with no body to mark all notifications read.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultMarkAllNotificationsReadAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/notifications/mark-all-read";
                    HttpResponseMessage response = await client.PostAsync(url, null);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region 2FA

        /// <summary>
        /// GETs the 2FA status from /twofa/status, outside the subscriber path prefix the vault
        /// calls use.
        /// </summary>
        public static async Task<TwoFaStatusResponse> TwoFaGetStatusAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/twofa/status";
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<TwoFaStatusResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new TwoFaStatusResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Starts authenticator setup with a POST.
        /// </summary>
        public static async Task<TwoFaSetupResponse> TwoFaSetupAuthenticatorAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/twofa/authenticator/setup";
                    // A literal {} body is sent rather than null content, so this request carries
                    // a JSON Content-Type where the other bodiless POSTs carry none.
                    var content = new StringContent("{}", Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<TwoFaSetupResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new TwoFaSetupResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// POSTs the entered code as a code property to confirm the authenticator.
        /// </summary>
        public static async Task<VaultBaseResponse> TwoFaConfirmAuthenticatorAsync(string code)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    var requestData = new { code = code };
                    string json = JsonConvert.SerializeObject(requestData);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/twofa/authenticator/confirm";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Disables 2FA with a bodiless DELETE to /twofa/disable.
        /// </summary>
        public static async Task<VaultBaseResponse> TwoFaDisableAsync()
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/twofa/disable";
                    var request = new HttpRequestMessage(HttpMethod.Delete, url);
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Verifies a login challenge without an Authorization header, sending challenge_token and
        /// code. The reply is parsed as NewLoginApiResponse.
        /// </summary>
        public static async Task<NewLoginApiResponse> TwoFaLoginVerifyAsync(string challengeToken, string code)
        {
            using (HttpClient client = CreateHttpClient(withAuth: false))
            {
                try
                {
                    var requestData = new { challenge_token = challengeToken, code = code };
                    string json = JsonConvert.SerializeObject(requestData);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = BaseUrl + "/twofa/login/verify";
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<NewLoginApiResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new NewLoginApiResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Activity Logs

        /// <summary>
        /// Passes the body, the success flag and the reason phrase to ParseVaultActivityLogResponse
        /// instead of deserializing directly, so differently shaped payloads still produce a list.
        /// </summary>
        public static async Task<VaultActivityLogResponse> VaultGetActivityLogsAsync(int page = 1)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = string.Format("{0}/subscriber/activity-logs?page={1}", BaseUrl, page);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return ParseVaultActivityLogResponse(responseContent, response.IsSuccessStatusCode, response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    return new VaultActivityLogResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Records one activity entry. If the body is empty, the fallback reports only the HTTP
        /// status, with no message.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultLogActivityAsync(VaultLogActivityRequest request)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/activity-logs";
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent) ?? new VaultBaseResponse
                    {
                        Success = response.IsSuccessStatusCode
                    };
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Blocking variant of VaultLogActivityAsync. It holds the calling thread until the POST
        /// and the body read finish or the timeout expires. GetAwaiter().GetResult() rethrows the
        /// original exception rather than an AggregateException, and the catch turns it into a
        /// failure.
        /// </summary>
        public static VaultBaseResponse VaultLogActivitySync(VaultLogActivityRequest request, int timeoutMilliseconds = 4000)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    // Overrides the 12-second default before any request is sent, which HttpClient
                    // requires; 4000 gives a four-second limit. Zero or a negative value keeps the
                    // default.
                    if (timeoutMilliseconds > 0)
                        client.Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    string url = BaseUrl + "/subscriber/activity-logs";
                    string json = JsonConvert.SerializeObject(request);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.PostAsync(url, content).GetAwaiter().GetResult();
                    string responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // Unlike the async variant, this fallback also carries the reason phrase as
                    // Message.
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent) ?? new VaultBaseResponse
                    {
                        Success = response.IsSuccessStatusCode,
                        Message = response.ReasonPhrase
                    };
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        #endregion

        #region Family Member Management

        /// <summary>
        /// Removes a family member with DeleteAsync on the member's URL; the member uuid is
        /// inserted unescaped.
        /// </summary>
        public static async Task<VaultBaseResponse> VaultRevokeFamilyMemberAsync(string memberUuid)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    string url = BaseUrl + "/subscriber/family-vault/members/" + memberUuid;
                    HttpResponseMessage response = await client.DeleteAsync(url);
                    string responseContent = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<VaultBaseResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new VaultBaseResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Downloads a file from an absolute URL or a server-relative path and returns its bytes,
        /// its file name from Content-Disposition and its media type. Blank input returns three
        /// nulls without any request. Candidate URLs are tried in order until one yields a non-HTML
        /// success.
        /// </summary>
        public static async Task<(byte[] bytes, string fileName, string contentType)> VaultDownloadFileAsync(string urlOrPath)
        {
            if (string.IsNullOrWhiteSpace(urlOrPath)) return (null, null, null);

            var candidateUrls = BuildDownloadCandidateUrls(urlOrPath);

            // The bearer header is attached only when every candidate points at the vault API host.
            using (HttpClient client = CreateHttpClient(candidateUrls.All(IsVaultApiUrl)))
            {
                // Files can be large, so the limit is raised to two minutes before the first
                // request, since HttpClient rejects Timeout changes after one has started.
                client.Timeout = TimeSpan.FromMinutes(2);

                foreach (var absoluteUrl in candidateUrls)
                {
                    try
                    {
                        HttpResponseMessage response = await client.GetAsync(absoluteUrl);
                        if (!response.IsSuccessStatusCode)
                        {
                            // A 404 moves on to the next candidate, because an alternate URL form
                            // may exist.
                            if (response.StatusCode == HttpStatusCode.NotFound)
                            {
                                continue;
                            }
                            // Any other failure status, such as 401 or 500, stops the whole search
                            // immediately, and later candidates are not tried.
                            return (null, null, null);
                        }

                        var bytes = await response.Content.ReadAsByteArrayAsync();
                        var contentType = response.Content.Headers.ContentType?.MediaType;

                        // An HTML page returned with a success status, such as a login or fallback
                        // page, is skipped like a 404 rather than returned as file content.
                        if (LooksLikeHtmlPayload(bytes, contentType))
                        {
                            continue;
                        }

                        string fileName = null;
                        if (response.Content.Headers.ContentDisposition != null)
                        {
                            var disposition = response.Content.Headers.ContentDisposition;
                            // FileNameStar, the RFC 5987 encoded form, wins over FileName, and
                            // surrounding quotes are stripped. With no disposition header,
                            // fileName stays null. A successful empty body is returned as a
                            // zero-length array, since the HTML check ignores empty payloads.
                            fileName = (disposition.FileNameStar ?? disposition.FileName ?? string.Empty).Trim('"');
                        }

                        return (bytes, fileName, contentType);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Reached when every candidate returned 404, returned HTML, or threw. Exceptions on
            // one candidate are swallowed and the next is tried.
            return (null, null, null);
        }

        /// <summary>
        /// True when the URL has the same scheme, host and port as BaseUrl.
        /// </summary>
        private static bool IsVaultApiUrl(string url)
        {
            // Both strings must parse as absolute URIs, so a relative or malformed target, or an
            // unparsable BaseUrl, returns false. Uri.Port fills in the scheme's default, so an
            // explicit :443 on an https target matches a base without a port, while http against
            // an https base fails on the scheme.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri target)
                && Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri baseUri)
                && string.Equals(target.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(target.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
                && target.Port == baseUri.Port;
        }

        /// <summary>
        /// Expands a path into the URL forms the file might be served under, in priority order. An
        /// absolute http or https URL is returned alone and unchanged.
        /// </summary>
        private static System.Collections.Generic.List<string> BuildDownloadCandidateUrls(string urlOrPath)
        {
            if (urlOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                urlOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return new System.Collections.Generic.List<string> { urlOrPath };
            }

            // These defaults apply only when BaseUrl cannot be parsed as a Uri; the constructor
            // then throws and the empty catch keeps them.
            var scheme = "https";
            var host = "vault-api.example";
            var portSuffix = string.Empty;

            try
            {
                var baseUri = new Uri(BaseUrl);
                scheme = baseUri.Scheme;
                host = baseUri.Host;
                // The port is added only when it differs from the scheme default; https on 443
                // gives no suffix, and 8443 gives :8443. The path of BaseUrl is dropped, so
                // candidates start at the host root.
                if (!baseUri.IsDefaultPort)
                    portSuffix = ":" + baseUri.Port;
            }
            catch
            {
            }

            // A leading slash is added when missing, so "files/a" and "/files/a" produce the same
            // candidates.
            var relativePath = urlOrPath.StartsWith("/", StringComparison.Ordinal) ? urlOrPath : "/" + urlOrPath;
            var rootBase = scheme + "://" + host + portSuffix;
            var apiV1Base = rootBase + "/api/v1";

            var urls = new System.Collections.Generic.List<string>();
            urls.Add(rootBase + relativePath);

            // A path under /api/ but not already under /api/v1/ gets a second candidate with /api
            // replaced by /api/v1. For example, /api/vault/x becomes root + /api/v1/vault/x.
            if (relativePath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) &&
                !relativePath.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase))
            {
                var offsetPath = relativePath.Substring("/api".Length);
                urls.Add(apiV1Base + offsetPath);
            }

            // Paths under /api/vault/ also map onto the subscriber items route.
            // /api/vault/vault-items/7/file gives root + /api/v1/subscriber/vault-items/7/file,
            // and /api/vault/abc gives root + /api/v1/subscriber/vault-items/abc. The vault-items/
            // prefix check is case-sensitive, while the /api/vault/ check is not.
            if (relativePath.StartsWith("/api/vault/", StringComparison.OrdinalIgnoreCase))
            {
                var remainder = relativePath.Substring("/api/vault/".Length);
                urls.Add(apiV1Base + "/subscriber/vault-items" + (remainder.StartsWith("vault-items/", StringComparison.Ordinal)
                    ? remainder.Substring("vault-items".Length)
                    : "/" + remainder));
            }

            // Duplicates are removed case-insensitively while keeping first occurrences, so the
            // order above decides which form is tried first.
            return urls.Where(candidate => !string.IsNullOrWhiteSpace(candidate)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Reports HTML only when the content type mentions html and the start of the body looks
        /// like a page, so a text/html response that holds other data passes through. Null or empty
        /// bytes are never treated as HTML.
        /// </summary>
        private static bool LooksLikeHtmlPayload(byte[] bytes, string contentType)
        {
            if (bytes == null || bytes.Length == 0) return false;

            var normalizedContentType = (contentType ?? string.Empty).Trim().ToLowerInvariant();
            // Any media type containing html qualifies, such as text/html or
            // application/xhtml+xml.
            if (normalizedContentType.IndexOf("html", StringComparison.Ordinal) < 0)
            {
                return false;
            }

            try
            {
                // Only the first 512 bytes are decoded as UTF-8 and stripped of leading
                // whitespace. The sample counts as a page if it starts with a doctype or html tag,
                // or contains a body tag anywhere.
                int sampleLength = Math.Min(bytes.Length, 512);
                var sampleText = Encoding.UTF8.GetString(bytes, 0, sampleLength).TrimStart();
                return sampleText.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
                    || sampleText.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                    || sampleText.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns an activity log reply of uncertain shape into a response whose Data is never null.
        /// It first tries the typed model, then walks the raw JSON, and falls back to an empty
        /// failed result only if the body is not JSON at all.
        /// </summary>
        private static VaultActivityLogResponse ParseVaultActivityLogResponse(string responseContent, bool isSuccessStatusCode, string reasonPhrase)
        {
            // A blank body, such as an empty 204, takes Success from the HTTP status and Message
            // from the reason phrase, with an empty list.
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return new VaultActivityLogResponse
                {
                    Success = isSuccessStatusCode,
                    Message = reasonPhrase,
                    Data = new System.Collections.Generic.List<VaultActivityLog>()
                };
            }

            try
            {
                // The typed result is used only when it produced a Data list. A false Success,
                // including one caused by a missing success key, is replaced by the HTTP status,
                // so a 200 without that key reads as success.
                var parsedResponse = JsonConvert.DeserializeObject<VaultActivityLogResponse>(responseContent);
                if (parsedResponse != null && parsedResponse.Data != null)
                {
                    if (!parsedResponse.Success)
                    {
                        parsedResponse.Success = isSuccessStatusCode;
                    }
                    return parsedResponse;
                }
            }
            catch
            {
            }

            try
            {
                // Reached when typed parsing threw or left Data null. Success and Message start
                // from the HTTP status and are then overridden by body fields when present.
                var root = JToken.Parse(responseContent);
                var response = new VaultActivityLogResponse
                {
                    Success = isSuccessStatusCode,
                    Message = reasonPhrase,
                    Data = new System.Collections.Generic.List<VaultActivityLog>()
                };
                JToken dataToken = null;
                JToken metaToken = null;

                // A bare JSON array is taken as the log list itself, with no success, message or
                // meta.
                if (root.Type == JTokenType.Array)
                {
                    dataToken = root;
                }
                else if (root.Type == JTokenType.Object)
                {
                    var obj = (JObject)root;
                    var successToken = obj["success"];
                    if (successToken != null && successToken.Type == JTokenType.Boolean)
                    {
                        response.Success = successToken.Value<bool>();
                    }

                    var messageToken = obj["message"];
                    if (messageToken != null && messageToken.Type == JTokenType.String)
                    {
                        response.Message = messageToken.Value<string>();
                    }

                    // A key holding an explicit JSON null returns a null-typed token rather than
                    // C# null, so logs is consulted only when data is absent, not when it is null.
                    dataToken = obj["data"] ?? obj["logs"];
                    metaToken = obj["meta"];

                    // Handles a paginated wrapper where data is an object. The outer meta wins,
                    // and the inner meta fills in otherwise. For
                    // {"data":{"data":[a,b],"meta":{...}}} the list has two entries and meta comes
                    // from inside.
                    if (dataToken != null && dataToken.Type == JTokenType.Object)
                    {
                        metaToken = metaToken ?? dataToken["meta"];
                        dataToken = dataToken["data"] ?? dataToken["logs"] ?? dataToken["items"];
                    }
                }

                // Only an array becomes Data. Anything else leaves the empty list created above.
                if (dataToken != null && dataToken.Type == JTokenType.Array)
                {
                    response.Data = dataToken.ToObject<System.Collections.Generic.List<VaultActivityLog>>() ?? new System.Collections.Generic.List<VaultActivityLog>();
                }

                if (metaToken != null && metaToken.Type == JTokenType.Object)
                {
                    // Meta is mapped only when it is a JSON object; other types are ignored.
                    response.Meta = metaToken.ToObject<VaultPaginationMeta>();
                }

                if (response.Data == null)
                {
                    response.Data = new System.Collections.Generic.List<VaultActivityLog>();
                }

                // A body that reports failure, or a non-success status, is still marked successful
                // if any log entries were recovered.
                if (!response.Success && response.Data.Count > 0)
                {
                    response.Success = true;
                }

                return response;
            }
            catch (Exception ex)
            {
                // Only input that is not valid JSON, or a token that cannot be converted, ends
                // here, as a failure carrying the parser message and an empty list.
                return new VaultActivityLogResponse
                {
                    Success = false,
                    Message = ex.Message,
                    Data = new System.Collections.Generic.List<VaultActivityLog>()
                };
            }
        }

        #endregion
    }
}
