/*
 * Wraps the subscriber REST API in static async calls for login, sign-up, password flows, profile,
 * billing, servers, WireGuard configs, devices, feedback, support tickets and account deletion,
 * plus the JSON models for subscriptions and billing rows. Every call builds its own HttpClient
 * through CreateHttpClient, sends JSON to a path under BaseUrl, and disposes the client when the
 * request ends. Authenticated calls read the bearer token from AuthSession.AccessToken at call
 * time, so a login or refresh has to store a token there before those calls can succeed. No call
 * lets an exception escape: failures come back as a result object whose success flag is false and
 * whose message is the exception text. Raw-result calls return an ApiResponse holding status and
 * body, and callers can pull a readable message from that body with TryExtractMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Obdavex.Model;
using System.Threading.Tasks;

namespace Obdavex.ApiManager
{
    /// <summary>
    /// Static and stateless apart from the settings and session it reads, so calls may run
    /// concurrently; each one owns its client and request.
    /// </summary>
    public static class ApiCalls
    {
        /// <summary>
        /// Read again on every access, so a changed setting applies to the next request. Paths are
        /// appended with their own leading slash, so the setting holds the API root without a
        /// trailing one.
        /// </summary>
        private static string BaseUrl => Properties.Settings.Default.ApiBaseUrl;
        
        /// <summary>
        /// Returns a new client that the caller must dispose; all calls in this class wrap it in a
        /// using block.
        /// </summary>
        private static HttpClient CreateHttpClient(string bearerToken = null)
        {
            var client = new HttpClient();
            // After 12 seconds a pending request is cancelled and throws, which each caller's
            // catch turns into a failure result carrying the exception message.
            client.Timeout = System.TimeSpan.FromSeconds(12);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            // An empty or null token leaves out the Authorization header entirely rather than
            // sending an empty Bearer value, so the server sees an anonymous request.
            if (!string.IsNullOrEmpty(bearerToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            
            return client;
        }

        // Login endpoint - calls new API /api/v1/subscriber/login
        public static async Task<NewLoginApiResponse> LoginAsync(string username, string password, string udid, 
            string deviceType = "windows", string osName = "Windows", string osPlatform = "Windows",
            string osVersion = null, string model = null)
        {
            using (var client = CreateHttpClient())
            {
                try
                {
                    // Only username, password, device fields and OS details go into the body;
                    // device_name is always the literal "windows", and null osVersion or model
                    // fall back to the running machine's values.
                    var requestData = new
                    {
                        username = username,
                        password = password,
                        device_name = "windows",
                        device_udid = udid,
                        os_version = osVersion ?? System.Environment.OSVersion.VersionString,
                        model = model ?? System.Environment.MachineName
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    // The HTTP status is not checked; error bodies are parsed into the same
                    // response type and judged by their Success field.
                    var response = await client.PostAsync($"{BaseUrl}/subscriber/login", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // A body that deserializes to null, such as an empty response, becomes a
                    // failure object so the Success check below never sees null. Malformed JSON
                    // throws instead and lands in the catch.
                    var result = JsonConvert.DeserializeObject<NewLoginApiResponse>(responseContent) ?? new NewLoginApiResponse { Success = false };
                    if (!result.Success)
                    {
                        // Field-level validation errors, when present, replace the server's
                        // general message so the user sees the specific reasons; without any, the
                        // original Message is kept.
                        var validationMessage = ExtractLaravelValidationMessage(responseContent);
                        if (!string.IsNullOrWhiteSpace(validationMessage))
                        {
                            result.Message = validationMessage;
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Timeouts, network errors and unparseable bodies all end here as a plain
                    // failure with the exception text.
                    return new NewLoginApiResponse { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Collects every string found under any property named "errors", at any depth, and joins
        /// them one per line. Example: {"errors":{"username":["Required."," required. "]}} trims to
        /// "Required." and "required.", and the case-insensitive Distinct keeps only "Required.".
        /// Returns null for blank input, no messages, or unparseable text.
        /// </summary>
        private static string ExtractLaravelValidationMessage(string responseContent)
        {
            if (string.IsNullOrWhiteSpace(responseContent))
                return null;

            try
            {
                var token = JToken.Parse(responseContent);
                // The "$..errors" path is a recursive descent, so errors nested inside a data or
                // meta object are found as well as top-level ones.
                var messages = token.SelectTokens("$..errors")
                    .SelectMany(EnumerateStringValues)
                    .Select(message => message?.Trim())
                    .Where(message => !string.IsNullOrWhiteSpace(message))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Messages keep the order they appear in the document, with the first spelling of
                // each duplicate winning.
                return messages.Count > 0 ? string.Join(Environment.NewLine, messages) : null;
            }
            catch (JsonException)
            {
                // JToken.Parse signals bad input with a JsonReaderException, which derives from
                // JsonException, so non-JSON bodies such as HTML error pages yield null here.
                return null;
            }
        }

        /// <summary>
        /// Depth-first walk that yields only string leaves in document order; numbers, booleans and
        /// nulls are skipped, so an error value like 422 would not appear in the message.
        /// </summary>
        private static IEnumerable<string> EnumerateStringValues(JToken token)
        {
            if (token == null)
                yield break;

            // A string ends the walk for this branch because a JValue has no children.
            if (token.Type == JTokenType.String)
            {
                yield return token.Value<string>();
                yield break;
            }

            // Objects, arrays and properties are all JContainers, so a property's value is reached
            // through the property's single child.
            if (token is JContainer container)
            {
                foreach (var child in container.Children())
                {
                    foreach (var value in EnumerateStringValues(child))
                    {
                        yield return value;
                    }
                }
            }
        }

        /// <summary>
        /// An explicit token lets a caller check a freshly issued token before it is stored in the
        /// session; a blank argument falls back to the session token.
        /// </summary>
        public static async Task<SubscriberProfileResponse> GetSubscriberProfileAsync(string accessToken = null)
        {
            using (var client = CreateHttpClient(string.IsNullOrWhiteSpace(accessToken) ? AuthSession.AccessToken : accessToken))
            {
                try
                {
                    var url = $"{BaseUrl}/subscriber/profile";
                    var response = await client.GetAsync(url);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // The result is whatever the body deserializes to, whatever the status code;
                    // there is no null replacement here, unlike LoginAsync.
                    return JsonConvert.DeserializeObject<SubscriberProfileResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new SubscriberProfileResponse { Success = false, Message = ex.Message };
                }
            }
        }
        
        public static async Task<ApiResponse> SignUpAsync(string subscriptionModelSlug, string businessDomainSlug,
            string username, string password, string passwordConfirmation,
            string firstName, string lastName, string deviceName, string platformSlug,
            string deviceUdid, string pushToken = null, string pushType = "onesignal")
        {
            // Sign-up is anonymous, so no bearer header is set.
            using (var client = CreateHttpClient())
            {
                try
                {
                    // Null text inputs become empty strings and are trimmed so the server's
                    // validation reports them as missing rather than the JSON carrying null.
                    // Passwords are sent untouched, since spaces in them are significant.
                    subscriptionModelSlug = (subscriptionModelSlug ?? "").Trim();
                    businessDomainSlug = (businessDomainSlug ?? "").Trim();
                    username = (username ?? "").Trim();
                    firstName = (firstName ?? "").Trim();
                    lastName = (lastName ?? "").Trim();
                    // Blank device name and platform get defaults: the machine name and "windows".
                    deviceName = string.IsNullOrWhiteSpace(deviceName) ? System.Environment.MachineName : deviceName.Trim();
                    platformSlug = string.IsNullOrWhiteSpace(platformSlug) ? "windows" : platformSlug.Trim();
                    deviceUdid = (deviceUdid ?? "").Trim();

                    // The device name appears twice, at the top level and inside device_info;
                    // push_token is an empty string when none is given, and push_type defaults to
                    // "onesignal" even when null is passed explicitly.
                    var requestData = new
                    {
                        subscription_model = subscriptionModelSlug,
                        business_domain = businessDomainSlug,
                        username = username,
                        password = password,
                        password_confirmation = passwordConfirmation,
                        firstname = firstName,
                        lastname = lastName,
                        device_name = deviceName,
                        platform = platformSlug,
                        device_udid = deviceUdid,
                        device_info = new
                        {
                            os = "Windows",
                            device_name = deviceName,
                            sim_is_connected = "no",
                            push = new
                            {
                                push_token = pushToken ?? "",
                                push_type = pushType ?? "onesignal"
                            }
                        }
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{BaseUrl}/subscriber/signup", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // The body is returned raw; callers read IsSuccess and StatusCode and can pass
                    // Content to TryExtractMessage.
                    return new ApiResponse
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Content = responseContent
                    };
                }
                catch (Exception ex)
                {
                    // StatusCode is not assigned on this path, so it keeps the model's default,
                    // and Content holds the exception text instead of a response body.
                    return new ApiResponse { IsSuccess = false, Content = ex.Message };
                }
            }
        }

        public static async Task<ApiResponse> ForgotPasswordTokenRequestAsync(string username)
        {
            using (var client = CreateHttpClient())
            {
                try
                {
                    // The anonymous type serializes to {"username": value}; a null username is
                    // sent as JSON null.
                    var requestData = new { username };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{BaseUrl}/subscriber/forgot-password", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    return new ApiResponse
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Content = responseContent
                    };
                }
                catch (Exception ex)
                {
                    return new ApiResponse { IsSuccess = false, Content = ex.Message };
                }
            }
        }

        public static async Task<ApiResponse> ResetPasswordAsync(string token, string password, string passwordConfirmation)
        {
            using (var client = CreateHttpClient())
            {
                try
                {
                    // Null inputs become empty strings so the server's own validation rejects them
                    // with its usual messages.
                    var requestData = new
                    {
                        token = token ?? "",
                        password = password ?? "",
                        password_confirmation = passwordConfirmation ?? ""
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{BaseUrl}/subscriber/reset-password", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    return new ApiResponse
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Content = responseContent
                    };
                }
                catch (Exception ex)
                {
                    return new ApiResponse { IsSuccess = false, Content = ex.Message };
                }
            }
        }

        /// <summary>
        /// Unlike most calls here, the token check and the client creation sit inside the try, and
        /// every failure path returns an empty Data list so callers can bind the list without a
        /// null check.
        /// </summary>
        public static async Task<BillingHistoryResponse> GetBillingHistoryAsync(int page = 1)
        {
            try
            {
                var token = AuthSession.AccessToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    return new BillingHistoryResponse { Success = false, Message = "Not authenticated", Data = new List<BillingHistoryItem>() };
                }

                using (var client = CreateHttpClient(token))
                {
                    // Page numbers come from the caller unchecked; the server decides what a page
                    // of zero or below returns.
                    var url = $"{BaseUrl}/payment-gateway/payments?page={page}";
                    var response = await client.GetAsync(url);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var parsed = JsonConvert.DeserializeObject<BillingHistoryResponse>(responseContent);
                    // A null parse, such as an empty body, falls back to the HTTP status and
                    // reason phrase so a successful empty reply still reports success with no
                    // items.
                    return parsed ?? new BillingHistoryResponse
                    {
                        Success = response.IsSuccessStatusCode,
                        Message = response.ReasonPhrase,
                        Data = new List<BillingHistoryItem>()
                    };
                }
            }
            catch (Exception ex)
            {
                return new BillingHistoryResponse { Success = false, Message = ex.Message, Data = new List<BillingHistoryItem>() };
            }
        }

        public static async Task<ApiResponse> ChangeAccountPasswordAsync(string currentPassword, string password, string passwordConfirmation)
        {
            using (var client = CreateHttpClient(AuthSession.AccessToken))
            {
                try
                {
                    // The field names shift here: currentPassword goes out as "password", and the
                    // new password and its confirmation go out as "new_password" and
                    // "new_password_confirmation".
                    var requestData = new
                    {
                        password = currentPassword ?? "",
                        new_password = password ?? "",
                        new_password_confirmation = passwordConfirmation ?? ""
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{BaseUrl}/subscriber/change-password", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    return new ApiResponse
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Content = responseContent
                    };
                }
                catch (Exception ex)
                {
                    return new ApiResponse { IsSuccess = false, Content = ex.Message };
                }
            }
        }

        /// <summary>
        /// Returns the top-level "message" of a JSON object, null when the object has none or the
        /// input is blank, and the raw text when the input is not a JSON object. Example: a
        /// plain-text body "Server error" comes back unchanged, and so does a JSON array, because
        /// JObject.Parse rejects both.
        /// </summary>
        public static string TryExtractMessage(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return null;

            try
            {
                var obj = Newtonsoft.Json.Linq.JObject.Parse(content);
                // A non-string message value, such as a nested object, comes back as its JSON
                // text.
                return obj["message"]?.ToString();
            }
            catch
            {
                return content;
            }
        }
        
        // Refresh token endpoint - calls new API /api/v1/subscriber/refresh
        public static async Task<TokenRefreshResponse> RefreshTokenAsync(string refreshToken)
        {
            // Refresh runs without a bearer header; the refresh token in the body is the only
            // credential.
            using (var client = CreateHttpClient())
            {
                try
                {
                    var requestData = new
                    {
                        refresh_token = refreshToken
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{BaseUrl}/subscriber/refresh", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // Returned as parsed whatever the status; the caller decides from Success
                    // whether to store new tokens.
                    return JsonConvert.DeserializeObject<TokenRefreshResponse>(responseContent);
                }
                catch (Exception ex)
                {
                    return new TokenRefreshResponse { Success = false, Message = ex.Message };
                }
            }
        }

        public static async Task<ApiResponse> LogoutAsync()
        {
            using (var client = CreateHttpClient(AuthSession.AccessToken))
            {
                try
                {
                    // An empty JSON object is sent so the POST still carries a JSON content type
                    // and body.
                    var content = new StringContent("{}", Encoding.UTF8, "application/json");
                    var response = await client.PostAsync($"{BaseUrl}/subscriber/logout", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    return new ApiResponse
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Content = responseContent
                    };
                }
                catch (Exception ex)
                {
                    return new ApiResponse { IsSuccess = false, Content = ex.Message };
                }
            }
        }

        public static async Task<ApiResponse> ResendEmailVerificationAsync(string username, string password)
        {
            // No bearer token is used because the account cannot sign in until it is verified; the
            // credentials in the body identify it.
            using (var client = CreateHttpClient())
            {
                try
                {
                    var requestData = new
                    {
                        username = username,
                        password = password
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{BaseUrl}/subscriber/resend-verification", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    return new ApiResponse
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Content = responseContent
                    };
                }
                catch (Exception ex)
                {
                    return new ApiResponse { IsSuccess = false, Content = ex.Message };
                }
            }
        }

        /// <summary>
        /// Every failure, including no session token, a non-success status, an unsuccessful
        /// payload, or an exception, returns an empty list, so callers cannot tell a failure from
        /// an account with no servers. The username and password parameters take no part in the
        /// request.
        /// </summary>
        public static async Task<List<ServerInfo>> FetchServerListAsync(string username = null, string password = null)
        {
            try
            {
                // New API uses Bearer token from login
                var token = AuthSession.AccessToken;
                if (string.IsNullOrEmpty(token))
                {
                    return new List<ServerInfo>();
                }

                using (var client = CreateHttpClient(token))
                {
                    // Only the first page is requested, with up to 100 servers per page.
                    var url = $"{BaseUrl}/subscriber/servers?per_page=100";
                    var response = await client.GetAsync(url);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    if (!response.IsSuccessStatusCode) return new List<ServerInfo>();
                    
                    var parsed = JsonConvert.DeserializeObject<ServerListApiResponse>(responseContent);
                    if (parsed == null || !parsed.Success || parsed.Data == null)
                        return new List<ServerInfo>();
                    
                    var servers = new List<ServerInfo>();
                    
                    foreach (var x in parsed.Data)
                    {
                        var protocolSlug = x.BusinessDomainProtocol?.Protocol?.ToLowerInvariant() ?? "";
                        // Protocol slugs containing "wireguard" map to type "5"; anything else,
                        // including a missing protocol, maps to "1".
                        var type = protocolSlug.Contains("wireguard") ? "5" : "1";
                        // Both slug and name of each subscription model are collected, trimmed and
                        // lowercased for whole-value matching. Example: [{slug:"premium-plan",
                        // name:"Premium"}] gives ["premium-plan","premium"], so premium is
                        // supported and free is not.
                        var subscriptionValues = (x.SubscriptionModels ?? new List<NameSlug>())
                            .SelectMany(model => new[] { model?.Slug, model?.Name })
                            .Where(value => !string.IsNullOrWhiteSpace(value))
                            .Select(value => value.Trim().ToLowerInvariant())
                            .ToList();
                        // A server that lists no subscription models counts as open to both free
                        // and premium plans.
                        var supportsFreePlan = subscriptionValues.Count == 0 || subscriptionValues.Contains("free");
                        var supportsPremiumPlan = subscriptionValues.Count == 0 || subscriptionValues.Contains("premium");
                        
                        servers.Add(new ServerInfo
                        {
                            BundleName = x.Name,
                            IpID = x.Uuid,
                            CountryCode = x.Country?.IsoCode ?? "",
                            CountryName = x.Country?.Name ?? "",
                            ServerCity = x.Location?.Name ?? "",
                            Ip = x.Ip,
                            Type = type,
                            IpType = x.IpType,
                            config = x.Config,
                            Lat = 0,
                            Lng = 0,
                            SupportsFreePlan = supportsFreePlan,
                            SupportsPremiumPlan = supportsPremiumPlan
                        });
                    }
                    
                    return servers;
                }
            }
            catch (Exception)
            {
                return new List<ServerInfo>();
            }
        }

        /// <summary>
        /// Checks run in a fixed order before any network call: session token, then server uuid,
        /// then connection type and its required config uuid. Each failed check returns a failure
        /// with its own message.
        /// </summary>
        public static async Task<WireguardConfigResponse> WireguardConfigAsync(string ipUuid, string connectionType, string configUuid = null)
        {
            try
            {
                var token = AuthSession.AccessToken;
                if (string.IsNullOrEmpty(token))
                {
                    return new WireguardConfigResponse { Success = false, Message = "Not authenticated" };
                }

                if (string.IsNullOrEmpty(ipUuid))
                {
                    return new WireguardConfigResponse { Success = false, Message = "Invalid server (ip_uuid is empty)" };
                }

                object requestData;
                
                // Matching is exact and case-sensitive, so "Connect" falls to the default branch.
                switch (connectionType)
                {
                    case "connect":
                        requestData = new
                        {
                            ip_uuid = ipUuid,
                            connection_type = "connect"
                        };
                        break;
                    case "disconnect":
                        // Disconnect and switch both name the existing config through config_uuid;
                        // connect has no config yet, so it sends only the server.
                        if (string.IsNullOrEmpty(configUuid))
                        {
                            return new WireguardConfigResponse { Success = false, Message = "config_uuid is required for disconnect" };
                        }
                        requestData = new
                        {
                            ip_uuid = ipUuid,
                            connection_type = "disconnect",
                            config_uuid = configUuid
                        };
                        break;
                    case "switch":
                        if (string.IsNullOrEmpty(configUuid))
                        {
                            return new WireguardConfigResponse { Success = false, Message = "config_uuid is required for switch" };
                        }
                        requestData = new
                        {
                            ip_uuid = ipUuid,
                            connection_type = "switch",
                            config_uuid = configUuid
                        };
                        break;
                    default:
                        return new WireguardConfigResponse { Success = false, Message = $"Unknown connection_type: {connectionType}" };
                }

                using (var client = CreateHttpClient(token))
                {
                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    var url = $"{BaseUrl}/subscriber/wireguard/config";
                    var response = await client.PostAsync(url, content);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // Failures embed both the status code and the raw body in Message, for example
                    // "HTTP 403: {...}".
                    if (!response.IsSuccessStatusCode)
                    {
                        return new WireguardConfigResponse 
                        { 
                            Success = false, 
                            Message = $"HTTP {(int)response.StatusCode}: {responseContent}"
                        };
                    }
                    
                    // A successful response whose body is empty deserializes to null and is
                    // returned as-is.
                    return JsonConvert.DeserializeObject<WireguardConfigResponse>(responseContent);
                }
            }
            catch (Exception ex)
            {
                return new WireguardConfigResponse { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Asks for a new config on the given server.
        /// </summary>
        public static Task<WireguardConfigResponse> WireguardConnectAsync(string ipUuid)
            => WireguardConfigAsync(ipUuid, "connect", null);

        /// <summary>
        /// Releases the config identified by configUuid on the given server.
        /// </summary>
        public static Task<WireguardConfigResponse> WireguardDisconnectAsync(string ipUuid, string configUuid)
            => WireguardConfigAsync(ipUuid, "disconnect", configUuid);

        /// <summary>
        /// Passes the new server's uuid together with the current config's uuid so the server can
        /// swap one for the other in a single request.
        /// </summary>
        public static Task<WireguardConfigResponse> WireguardSwitchAsync(string newIpUuid, string oldConfigUuid)
            => WireguardConfigAsync(newIpUuid, "switch", oldConfigUuid);
        
        public static async Task<DeviceApiResult> GetDevicesAsync()
        {
            using (var client = CreateHttpClient(AuthSession.AccessToken))
            {
                try
                {
                    var response = await client.GetAsync($"{BaseUrl}/subscriber/devices");
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // The body is parsed whatever the status; Success and Message on the result
                    // carry the server's verdict.
                    return JsonConvert.DeserializeObject<DeviceApiResult>(responseContent);
                }
                catch (Exception ex)
                {
                    return new DeviceApiResult { Success = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// The device id is placed straight into the URL path, and the request goes out with no
        /// body.
        /// </summary>
        public static async Task<ApiResponse> RemoveDeviceAsync(string deviceId, string username, string password)
        {
            // The bearer token names the account, so username and password are not sent.
            return await SendAsync(HttpMethod.Delete, $"/subscriber/devices/{deviceId}", null);
        }

        /// <summary>
        /// Only the emoji and feedback text are sent; the user is identified by the bearer token.
        /// </summary>
        public static async Task<ApiResponse> SaveCustomerFeedbackAsync(string username, string keywords, string selectedEmoji, string feedbackText)
        {
            return await SendAsync(HttpMethod.Post, "/subscriber/feedback", new { emoji = selectedEmoji, feedback = feedbackText });
        }

        /// <summary>
        /// The ticket body carries category, subject and description; the account comes from the
        /// bearer token.
        /// </summary>
        public static async Task<ApiResponse> sendSupportTicketApi(string username, string password, string issue_category, string issue_subject, string issue_description)
        {
            return await SendAsync(HttpMethod.Post, "/subscriber/support-ticket", new { category = issue_category, subject = issue_subject, description = issue_description });
        }

        /// <summary>
        /// Sends a bodiless DELETE for the account tied to the current session token.
        /// </summary>
        public static async Task<ApiResponse> DeleteAccountAsync()
        {
            return await SendAsync(HttpMethod.Delete, "/subscriber/account", null);
        }

        // Sends an authenticated request with an optional JSON body and returns the raw result.
        private static async Task<ApiResponse> SendAsync(HttpMethod method, string path, object requestData)
        {
            // The session token is read when the request starts, so a refresh that finishes later
            // does not affect a request already in flight.
            using (var client = CreateHttpClient(AuthSession.AccessToken))
            {
                try
                {
                    var request = new HttpRequestMessage(method, $"{BaseUrl}{path}");
                    // With null data the request has no content at all, which lets DELETE go out
                    // without a body or Content-Type header.
                    if (requestData != null)
                        request.Content = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

                    var response = await client.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    return new ApiResponse
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Content = responseContent
                    };
                }
                catch (Exception ex)
                {
                    // As with the other raw calls, StatusCode is left unset when the request
                    // throws before any response arrives.
                    return new ApiResponse { IsSuccess = false, Content = ex.Message };
                }
            }
        }
    }

    // New subscription response models
    public class NewSubscription
    {
        /// <summary>
        /// The uuid identifies the subscription on the server.
        /// </summary>
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("access_username")] public string AccessUsername { get; set; }
        [JsonProperty("access_password")] public string AccessPassword { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        /// <summary>
        /// Kept as the raw server string; nothing here parses it into a date.
        /// </summary>
        [JsonProperty("expire_at")] public string ExpireAt { get; set; }
        [JsonProperty("is_active")] public bool IsActive { get; set; }
        [JsonProperty("is_expired")] public bool IsExpired { get; set; }
        /// <summary>
        /// Nullable so that a missing or null value in the JSON stays null rather than reading as
        /// zero days.
        /// </summary>
        [JsonProperty("days_until_expiry")] public int? DaysUntilExpiry { get; set; }
        /// <summary>
        /// The same slug-and-name model is reused on billing rows.
        /// </summary>
        [JsonProperty("business_domain")] public BusinessDomain BusinessDomain { get; set; }
        [JsonProperty("subscription_model")] public SubscriptionModel SubscriptionModel { get; set; }
        [JsonProperty("subscription_plan")] public SubscriptionPlan SubscriptionPlan { get; set; }
    }

    /// <summary>
    /// Slug and name pair that both NewSubscription and BillingHistoryItem share.
    /// </summary>
    public class BusinessDomain
    {
        [JsonProperty("slug")] public string Slug { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }

    /// <summary>
    /// One payment row from the payment-gateway history; most fields are nullable or strings so
    /// partial rows from the server still deserialize.
    /// </summary>
    public class BillingHistoryItem
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("transaction_id")] public string TransactionId { get; set; }
        [JsonProperty("payment_date")] public string PaymentDate { get; set; }
        /// <summary>
        /// Both amount_total and amount are mapped, each nullable so that an absent value stays
        /// null instead of zero.
        /// </summary>
        [JsonProperty("amount_total")] public decimal? AmountTotal { get; set; }
        [JsonProperty("amount")] public decimal? Amount { get; set; }
        /// <summary>
        /// payment_status and status are separate server fields and are both kept.
        /// </summary>
        [JsonProperty("payment_status")] public string PaymentStatus { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("mode")] public string Mode { get; set; }
        /// <summary>
        /// The value goes through YesNoBoolConverter instead of Json.NET's default bool reading.
        /// </summary>
        [JsonProperty("is_sandbox")]
        [JsonConverter(typeof(YesNoBoolConverter))]
        public bool IsSandbox { get; set; }
        [JsonProperty("gateway")] public BillingGateway Gateway { get; set; }
        [JsonProperty("plan")] public BillingPlan Plan { get; set; }
        [JsonProperty("plan_name")] public string PlanName { get; set; }
        /// <summary>
        /// The JSON name billing_cycle is mapped to a property called BillingCycleName.
        /// </summary>
        [JsonProperty("billing_cycle")] public string BillingCycleName { get; set; }
        [JsonProperty("business_domain")] public BusinessDomain BusinessDomain { get; set; }
        /// <summary>
        /// Both a single business_domain and a business_domains list are mapped, so a row may fill
        /// either one or both.
        /// </summary>
        [JsonProperty("business_domains")] public List<BusinessDomain> BusinessDomains { get; set; }
        /// <summary>
        /// Kept as the server's string like the other dates on this model.
        /// </summary>
        [JsonProperty("created_at")] public string CreatedAt { get; set; }
    }
}
