// Part of the API server stand-in: account, VPN, billing and 2FA endpoints.
// Sign-in and billing are plain stand-ins: any signed-up account logs in (no e-mail is sent; the
// verification is taken as done) and billing answers unpaid, with no subscription, until a test's own
// call to POST /test/grant-plan grants one. A reset token, which the real service e-mails, is read by
// tests from GET /test/reset-token.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OtpNet;

namespace Backend;

public static class AccountEndpoints
{
    // The client's placeholder key (VpnManager.WireGuardConfigEncryptionKey): configs are XORed with it.
    const string WireGuardConfigKey = "YOUR_WIREGUARD_CONFIG_KEY";
    const int PaymentsPerPage = 10;
    static int _nextDeviceId;
    static readonly ConcurrentDictionary<string, Account> ByRefreshToken = new();
    static readonly ConcurrentDictionary<string, Account> ByChallenge = new();
    static readonly ConcurrentDictionary<string, Account> ByResetToken = new();
    static readonly ConcurrentDictionary<string, string> ResetTokenByEmail = new(StringComparer.OrdinalIgnoreCase);

    static readonly JsonElement[] Servers =
        JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json"))).RootElement.EnumerateArray().ToArray();

    static IResult Ok(object data = null, string message = "OK") => Results.Json(new { success = true, message, data });
    static IResult Fail(int status, string message, object errors = null) => Results.Json(new { success = false, message, errors }, statusCode: status);
    static IResult Invalid(string field, string text) => Fail(422, "The given data was invalid.", new Dictionary<string, string[]> { [field] = new[] { text } });
    static readonly IResult Unauthenticated = Fail(401, "Unauthenticated.");

    static async Task<Dictionary<string, JsonElement>> Body(HttpContext ctx)
    {
        try { return await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(ctx.Request.Body) ?? new(); }
        catch (JsonException) { return new(); }
    }

    static string Str(this Dictionary<string, JsonElement> body, string name) =>
        body.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // A granted plan runs 30 days from its grant; the unpaid free plan always has 30 days left.
    static DateTime Expiry(Account a) => (a.PlanSlug == null ? DateTime.UtcNow : a.PlanGrantedAt).AddDays(30);

    static object Subscriber(Account a) => new
    {
        username = a.Username, first_name = a.FirstName, last_name = a.LastName,
        full_name = $"{a.FirstName} {a.LastName}".Trim(), profile_picture_url = (string)null,
        // Unpaid: only the free vault plan with its limits; a granted plan covers both domains.
        subscriptions = (a.PlanSlug == null ? new[] { "vault" } : new[] { "vpn", "vault" }).Select(domain => new
        {
            access_username = a.Username, access_password = a.Uuid, status = "active",
            expire_at = Expiry(a).ToString("yyyy-MM-dd"), is_active = true, is_expired = false, days_until_expiry = (Expiry(a).Date - DateTime.UtcNow.Date).Days,
            business_domain = new { slug = domain, name = domain },
            subscription_model = new { slug = a.PlanSlug ?? "free", name = a.PlanSlug ?? "free" },
            subscription_plan = new { slug = a.PlanSlug ?? "free", name = a.PlanSlug ?? "free", service_field_values = domain == "vault" ? VaultEndpoints.PlanServiceFields(a) : new JsonArray() }
        }).ToArray<object>()
    };

    static object Tokens(Account a)
    {
        if (a.RefreshToken != null) ByRefreshToken.TryRemove(a.RefreshToken, out _);
        a.RefreshToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        ByRefreshToken[a.RefreshToken] = a;
        return new { access_token = Accounts.IssueToken(a), refresh_token = a.RefreshToken, two_factor_required = false, subscriber = Subscriber(a) };
    }

    static bool CodeMatches(string secret, string code) =>
        secret != null && code != null && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Trim(), out _, new VerificationWindow(1, 1));

    static string Encrypt(string config)
    {
        var key = Encoding.UTF8.GetBytes(WireGuardConfigKey);
        var bytes = Encoding.UTF8.GetBytes(config);
        for (int i = 0; i < bytes.Length; i++) bytes[i] ^= key[i % key.Length];
        return Convert.ToBase64String(bytes);
    }

    // A Shadowsocks server's settings as the base64 JSON the client decodes; sent, like a WireGuard
    // config, only to an account whose plan covers the server.
    static string ShadowsocksConfig(Account a, JsonElement s)
    {
        var plans = s.GetProperty("plans").EnumerateArray().Select(p => p.GetString()).ToList();
        if (!s.TryGetProperty("method", out var method) || a.PlanSlug == null || (plans.Count > 0 && !plans.Contains(a.PlanSlug))) return null;
        var json = JsonSerializer.Serialize(new { server_ip = s.GetProperty("ip").GetString(), server_port = s.GetProperty("port").GetInt32(), password = s.GetProperty("password").GetString(), method = method.GetString() });
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    static string WgKey() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    public static void MapAccountEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api/v1");

        api.MapPost("/subscriber/signup", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            string username = b.Str("username"), password = b.Str("password");
            if (string.IsNullOrWhiteSpace(username)) return Invalid("username", "The username field is required.");
            if (string.IsNullOrEmpty(password) || password.Length < 8) return Invalid("password", "The password must be at least 8 characters.");
            if (password != b.Str("password_confirmation")) return Invalid("password", "The password confirmation does not match.");
            var account = Accounts.Add(username, username, password);
            if (account == null) return Results.Json(new { success = false, message = "The email has already been registered.", errors = new { error_code = 1049 } });
            account.FirstName = b.Str("firstname");
            account.LastName = b.Str("lastname");
            return Ok(message: "Signed up. Check your e-mail to verify your account.");
        });

        api.MapPost("/subscriber/resend-verification", async (HttpContext ctx) =>
            Accounts.FindByEmail((await Body(ctx)).Str("username")) == null ? Fail(404, "Account not found.") : Ok(message: "Verification e-mail sent."));

        api.MapPost("/subscriber/login", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            string username = b.Str("username"), password = b.Str("password");
            if (string.IsNullOrWhiteSpace(username)) return Invalid("username", "The username field is required.");
            if (string.IsNullOrEmpty(password)) return Invalid("password", "The password field is required.");
            var account = Accounts.FindByEmail(username);
            if (account == null || account.Password != password) return Fail(401, "These credentials do not match our records.");
            var udid = b.Str("device_udid");
            lock (account.Devices)
                if (!string.IsNullOrEmpty(udid) && !account.Devices.Any(d => d.Udid == udid))
                    account.Devices.Add(new Device { Id = Interlocked.Increment(ref _nextDeviceId), Udid = udid, Model = b.Str("model"), OsVersion = b.Str("os_version") });
            if (account.TwoFaSecret == null) return Ok(Tokens(account), "Logged in.");
            var challenge = Guid.NewGuid().ToString();
            ByChallenge[challenge] = account;
            return Ok(new { two_factor_required = true, challenge_token = challenge }, "Two-factor authentication required.");
        });

        api.MapPost("/twofa/login/verify", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (!ByChallenge.TryGetValue(b.Str("challenge_token") ?? "", out var account)) return Fail(401, "Invalid or expired challenge.");
            if (!CodeMatches(account.TwoFaSecret, b.Str("code"))) return Fail(422, "Invalid verification code.");
            ByChallenge.TryRemove(b.Str("challenge_token"), out _);
            return Ok(Tokens(account), "Logged in.");
        });

        api.MapPost("/subscriber/refresh", async (HttpContext ctx) =>
            ByRefreshToken.TryGetValue((await Body(ctx)).Str("refresh_token") ?? "", out var account) && Accounts.FindByEmail(account.Email) == account
                ? Ok(Tokens(account), "Token refreshed.") : Fail(401, "Invalid refresh token."));

        api.MapGet("/subscriber/profile", (HttpContext ctx) =>
            Accounts.FromRequest(ctx) is { } a ? Ok(Subscriber(a)) : Unauthenticated);

        api.MapPost("/subscriber/logout", (HttpContext ctx) =>
        {
            var token = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            return Accounts.ByAccessToken.TryRemove(token, out _) ? Ok(message: "Logged out.") : Unauthenticated;
        });

        api.MapPost("/subscriber/forgot-password", async (HttpContext ctx) =>
        {
            var account = Accounts.FindByEmail((await Body(ctx)).Str("username"));
            if (account == null) return Fail(404, "We can't find a user with that e-mail address.");
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
            ByResetToken[token] = account;
            ResetTokenByEmail[account.Email] = token;
            return Ok(message: "We have e-mailed your password reset token.");
        });

        api.MapPost("/subscriber/reset-password", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            string password = b.Str("password");
            if (string.IsNullOrEmpty(password) || password.Length < 8) return Invalid("password", "The password must be at least 8 characters.");
            if (password != b.Str("password_confirmation")) return Invalid("password", "The password confirmation does not match.");
            if (!ByResetToken.TryRemove(b.Str("token") ?? "", out var account)) return Fail(422, "This password reset token is invalid.");
            account.Password = password;
            return Ok(message: "Your password has been reset.");
        });

        api.MapPost("/subscriber/change-password", async (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } account) return Unauthenticated;
            var b = await Body(ctx);
            string password = b.Str("new_password");
            if (b.Str("password") != account.Password) return Invalid("password", "The current password is incorrect.");
            if (string.IsNullOrEmpty(password) || password.Length < 8) return Invalid("new_password", "The new password must be at least 8 characters.");
            if (password != b.Str("new_password_confirmation")) return Invalid("new_password", "The new password confirmation does not match.");
            account.Password = password;
            return Ok(message: "Password changed.");
        });

        api.MapGet("/subscriber/servers", (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } account) return Unauthenticated;
            var data = Servers.Select(s => new
            {
                uuid = s.GetProperty("uuid").GetString(), name = s.GetProperty("name").GetString(), ip = s.GetProperty("ip").GetString(),
                country = new { iso_code = s.GetProperty("country")[0].GetString(), name = s.GetProperty("country")[1].GetString() },
                location = new { name = s.GetProperty("location").GetString() },
                business_domain_protocol = new { protocol = s.GetProperty("protocol").GetString() },
                subscription_models = s.GetProperty("plans").EnumerateArray().Select(p => new { name = p.GetString(), slug = p.GetString() }).ToArray(),
                ip_type = s.GetProperty("ip_type").GetString(), config = ShadowsocksConfig(account, s)
            }).ToArray();
            return Ok(data);
        });

        api.MapPost("/subscriber/wireguard/config", async (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } account) return Unauthenticated;
            var b = await Body(ctx);
            var server = Servers.FirstOrDefault(s => s.GetProperty("uuid").GetString() == b.Str("ip_uuid"));
            if (server.ValueKind == JsonValueKind.Undefined) return Invalid("ip_uuid", "The selected server is invalid.");
            if (b.Str("connection_type") == "disconnect") return Ok(message: "Disconnected.");
            // The subscription and plan checks of the real service stay in force.
            if (account.PlanSlug == null) return Fail(403, "An active VPN subscription is required.");
            var plans = server.GetProperty("plans").EnumerateArray().Select(p => p.GetString()).ToList();
            if (plans.Count > 0 && !plans.Contains(account.PlanSlug)) return Fail(403, "Your plan does not include this server.");
            var config = $"[Interface]\nPrivateKey = {WgKey()}\nAddress = 10.66.0.{account.Id % 250 + 2}/32\nDNS = 127.0.0.1\n\n" +
                         $"[Peer]\nPublicKey = {WgKey()}\nAllowedIPs = 0.0.0.0/0\nEndpoint = {server.GetProperty("ip").GetString()}:{server.GetProperty("port").GetInt32()}\n";
            return Ok(new { config = Encrypt(config), config_uuid = Guid.NewGuid().ToString() }, "Config issued.");
        });

        api.MapGet("/payment-gateway/payments", (HttpContext ctx, int? page) =>
        {
            if (Accounts.FromRequest(ctx) is not { } account) return Unauthenticated;
            int p = Math.Max(page ?? 1, 1), last = Math.Max((account.Payments.Count + PaymentsPerPage - 1) / PaymentsPerPage, 1);
            var data = account.Payments.Skip((p - 1) * PaymentsPerPage).Take(PaymentsPerPage).ToArray();
            return Results.Json(new { success = true, message = "OK", data, meta = new { current_page = p, last_page = last, total = account.Payments.Count } });
        });

        api.MapGet("/twofa/status", (HttpContext ctx) => Accounts.FromRequest(ctx) is { } a
            ? Ok(new { enabled = a.TwoFaSecret != null, configured_method = a.TwoFaSecret != null ? "authenticator" : null, setting = new { method = a.TwoFaSecret != null ? "authenticator" : null } })
            : Unauthenticated);

        api.MapPost("/twofa/authenticator/setup", (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } a) return Unauthenticated;
            a.PendingTwoFaSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            return Ok(new { secret = a.PendingTwoFaSecret, otpauth_url = $"otpauth://totp/Backend:{Uri.EscapeDataString(a.Email)}?secret={a.PendingTwoFaSecret}&issuer=Backend" });
        });

        api.MapPost("/twofa/authenticator/confirm", async (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } a) return Unauthenticated;
            if (!CodeMatches(a.PendingTwoFaSecret, (await Body(ctx)).Str("code"))) return Fail(422, "Invalid verification code.");
            (a.TwoFaSecret, a.PendingTwoFaSecret) = (a.PendingTwoFaSecret, null);
            return Ok(message: "Two-factor authentication enabled.");
        });

        api.MapDelete("/twofa/disable", (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } a) return Unauthenticated;
            a.TwoFaSecret = null;
            return Ok(message: "Two-factor authentication disabled.");
        });

        api.MapGet("/subscriber/devices", (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } a) return Unauthenticated;
            lock (a.Devices)
                return Results.Json(new { success = true, message = "OK", result = new { data = a.Devices.Select(d => new
                {
                    id = d.Id, udid = d.Udid, device_type = 1, model = d.Model, os_name = "Windows", os_version = d.OsVersion, vpn_app_version = (string)null
                }).ToArray() } });
        });

        api.MapDelete("/subscriber/devices/{id:int}", (HttpContext ctx, int id) =>
        {
            if (Accounts.FromRequest(ctx) is not { } a) return Unauthenticated;
            lock (a.Devices)
                return a.Devices.RemoveAll(d => d.Id == id) > 0 ? Ok(message: "Device removed.") : Fail(404, "Device not found.");
        });

        api.MapPost("/subscriber/feedback", (HttpContext ctx) =>
            Accounts.FromRequest(ctx) == null ? Unauthenticated : Ok(message: "Thank you for your feedback."));

        api.MapPost("/subscriber/support-ticket", async (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) == null) return Unauthenticated;
            var b = await Body(ctx);
            if (string.IsNullOrWhiteSpace(b.Str("subject"))) return Invalid("subject", "The subject field is required.");
            return Ok(message: "Your ticket has been submitted.");
        });

        api.MapDelete("/subscriber/account", (HttpContext ctx) =>
        {
            if (Accounts.FromRequest(ctx) is not { } a) return Unauthenticated;
            Accounts.ByEmail.TryRemove(a.Email, out _);
            foreach (var token in Accounts.ByAccessToken.Where(t => t.Value == a).Select(t => t.Key).ToList()) Accounts.ByAccessToken.TryRemove(token, out _);
            return Ok(message: "Your account has been deleted.");
        });

        // Test-only: the token the forgot-password call would have e-mailed.
        app.MapGet("/test/reset-token", (string email) =>
            ResetTokenByEmail.TryGetValue(email ?? "", out var token) ? Results.Json(new { token }) : Results.NotFound());

        // Test-only: grants a plan (e.g. "free", "premium") and records that many paid invoices.
        app.MapPost("/test/grant-plan", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (Accounts.FindByEmail(b.Str("email")) is not { } a) return Results.NotFound();
            a.PlanSlug = b.Str("plan");
            a.PlanGrantedAt = DateTime.UtcNow;
            var count = b.TryGetValue("payments", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 1;
            for (int i = 0; i < count; i++)
                a.Payments.Add(new
                {
                    transaction_id = $"TX{a.Id}-{a.Payments.Count + 1}", payment_date = DateTime.UtcNow.AddMonths(-i).ToString("yyyy-MM-dd"),
                    amount_total = 4.99m, amount = 4.99m, is_sandbox = "yes", gateway = new { name = "Stand-in" }, plan_name = a.PlanSlug,
                    business_domain = new { slug = "vpn", name = "VPN" }, created_at = DateTime.UtcNow.AddMonths(-i).ToString("O")
                });
            return Ok(message: "Plan granted.");
        });
    }
}
