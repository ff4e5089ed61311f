// Part of the API server stand-in: vault sharing (item and folder shares, public links and their access
// logs), the family vault, the activity log, and the vault plan fields an account's subscription carries.
// Shared item keys arrive wrapped by the client for their recipient; the server only passes them on.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend;

public static partial class VaultEndpoints
{
    static readonly List<JsonObject> Shares = new(), FolderShares = new(), PublicShares = new(), FamilyMembers = new();
    const int MaxFamilyMembers = 5;

    // The vault fields of a subscription plan as the client reads them (name, value, status): free
    // limits for an unpaid account, unlimited and family sharing once a plan was granted.
    public static JsonArray PlanServiceFields(Account account) => new(
        new[] { ("max_passwords", account.PlanSlug == null ? "2" : "-1"), ("max_folders", account.PlanSlug == null ? "0" : "-1"), ("is_family_enabled", account.PlanSlug == null ? "no" : "yes") }
            .Select(f => (JsonNode)new JsonObject { ["name"] = f.Item1, ["value"] = f.Item2, ["status"] = "active" }).ToArray());

    static void MapSharing(WebApplication app)
    {
        // Direct item shares.
        On(app, "POST", "/vault-shares", r =>
        {
            var item = r.Vault.Items.FirstOrDefault(i => Str(i["uuid"]) == r.Field("vault_item_uuid"));
            if (item == null) return Fail(404, "Item not found.");
            if (Recipient(r) is not { } to) return Fail(404, "The recipient has no vault.");
            Shares.RemoveAll(s => Str(s["vault_item_uuid"]) == Str(item["uuid"]) && (int)s["recipient_id"] == to.Id);
            var share = NewShare(r, to);
            share["vault_item_uuid"] = Str(item["uuid"]);
            share["encrypted_item_key_for_recipient"] = r.Field("encrypted_item_key_for_recipient");
            share["expires_at"] = Expiry(r.Body["expires_in_days"], 1440) ?? Expiry(r.Body["expires_in_minutes"], 1);
            Shares.Add(share);
            return Ok(ShareView(share, r), "Item shared.");
        });
        On(app, "GET", "/vault-shares", r => Ok(new JsonArray(Mine(Shares, r).Select(s => (JsonNode)ShareView(s, r)).ToArray())), needsVault: false);
        On(app, "GET", "/vault-shares/item/{uuid}", r => Ok(new JsonArray(Shares.Where(s => Str(s["vault_item_uuid"]) == r.Route("uuid")
            && (int)s["owner_id"] == r.Me.Id && Str(s["status"]) != "revoked").Select(s => (JsonNode)ShareView(s, r)).ToArray())));
        On(app, "POST", "/vault-shares/{uuid}/revoke", r => Revoke(Shares, r), needsVault: false);

        // Folder shares: the owner sends every item key of the folder wrapped for the recipient.
        On(app, "POST", "/folder-shares", r =>
        {
            var folder = r.Vault.Folders.FirstOrDefault(f => Str(f["uuid"]) == r.Field("vault_folder_uuid"));
            if (folder == null) return Fail(404, "Folder not found.");
            if (Recipient(r) is not { } to) return Fail(404, "The recipient has no vault.");
            FolderShares.RemoveAll(s => Str(s["vault_folder_uuid"]) == Str(folder["uuid"]) && (int)s["recipient_id"] == to.Id);
            var share = NewShare(r, to);
            share["vault_folder_uuid"] = Str(folder["uuid"]);
            share["folder_uuid"] = Str(folder["uuid"]);
            share["item_keys"] = r.Body["item_keys"]?.DeepClone() ?? new JsonObject();
            share["expires_at"] = Expiry(r.Body["expires_in_days"], 1440);
            FolderShares.Add(share);
            return Ok(FolderShareView(share), "Folder shared.");
        });
        On(app, "GET", "/folder-shares", r => Ok(new JsonArray(Mine(FolderShares, r).Select(s => (JsonNode)FolderShareView(s)).ToArray())), needsVault: false);
        On(app, "GET", "/folder-shares/pending", r => Ok(new JsonArray(FolderShares.Where(s => (int)s["recipient_id"] == r.Me.Id && Str(s["status"]) == "pending")
            .Select(s => (JsonNode)FolderShareView(s)).ToArray())), needsVault: false);
        On(app, "GET", "/folder-shares/folder/{uuid}", r => Ok(new JsonArray(FolderShares.Where(s => Str(s["vault_folder_uuid"]) == r.Route("uuid")
            && (int)s["owner_id"] == r.Me.Id && Str(s["status"]) != "revoked").Select(s => (JsonNode)FolderShareView(s)).ToArray())));
        On(app, "POST", "/folder-shares/{uuid}/revoke", r => Revoke(FolderShares, r), needsVault: false);

        // Public links: the server keeps the owner's encrypted snapshot package and a hash of the
        // link password, counts views and logs every access.
        On(app, "POST", "/vault-public-shares", r =>
        {
            var item = r.Vault.Items.FirstOrDefault(i => Str(i["uuid"]) == r.Field("vault_item_uuid"));
            if (item == null) return Fail(404, "Item not found.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var password = r.Field("password");
            var share = new JsonObject
            {
                ["uuid"] = NewUuid(), ["vault_item_uuid"] = Str(item["uuid"]), ["owner_id"] = r.Me.Id,
                ["share_token"] = token, ["public_url"] = $"{r.Http.Request.Scheme}://{r.Http.Request.Host}/p/{token}",
                ["encrypted_shared_key"] = r.Field("encrypted_shared_key"), ["status"] = "active",
                ["requires_password"] = password == null ? "no" : "yes", ["password_hash"] = password == null ? null : Hash(password),
                ["expires_at"] = Expiry(r.Body["expires_in_minutes"], 1) ?? Expiry(r.Body["expires_in_hours"], 60),
                ["max_views"] = r.Body["max_views"]?.DeepClone(), ["view_count"] = 0,
                ["last_accessed_at"] = null, ["created_at"] = Now(), ["logs"] = new JsonArray()
            };
            PublicShares.Add(share);
            var view = PublicView(share);
            return Results.Json(new JsonObject { ["success"] = true, ["message"] = "Public link created.", ["public_url"] = Str(share["public_url"]), ["data"] = view });
        });
        On(app, "GET", "/vault-public-shares/item/{uuid}", r => Ok(new JsonArray(PublicShares.Where(s => Str(s["vault_item_uuid"]) == r.Route("uuid")
            && (int)s["owner_id"] == r.Me.Id && Str(s["status"]) != "revoked").Select(s => (JsonNode)PublicView(s)).ToArray())));
        On(app, "POST", "/vault-public-shares/{uuid}/revoke", r => Revoke(PublicShares, r));
        On(app, "GET", "/vault-public-shares/{uuid}/logs", r => PublicShares.FirstOrDefault(s => Str(s["uuid"]) == r.Route("uuid") && (int)s["owner_id"] == r.Me.Id) is { } s
            ? Ok(s["logs"]) : Fail(404, "Public link not found."));
        app.MapPost("/api/v1/public-share/{token}/access", async (HttpContext http, string token) =>
        {
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            var password = Str((text.Length > 0 ? JsonNode.Parse(text) : null)?["password"]);
            lock (Gate)
            {
                var share = PublicShares.FirstOrDefault(s => Str(s["share_token"]) == token);
                if (share == null) return Fail(404, "Link not found.");
                var denial = Str(share["status"]) != "active" ? "revoked" : IsExpired(share) ? "expired"
                    : share["max_views"] is JsonValue max && (int)share["view_count"] >= (int)max ? "max_views_reached"
                    : share["password_hash"] != null && (password == null || Hash(password) != Str(share["password_hash"])) ? "wrong password" : null;
                share["logs"].AsArray().Add(new JsonObject
                {
                    ["status"] = denial == null ? "viewed" : "denied", ["access_granted"] = denial == null ? "yes" : "no",
                    ["denial_reason"] = denial, ["ip_address"] = http.Connection.RemoteIpAddress?.ToString(), ["created_at"] = Now()
                });
                if (denial != null) return Fail(403, "Access denied: " + denial + ".");
                share["view_count"] = (int)share["view_count"] + 1;
                share["last_accessed_at"] = Now();
                return Ok(null, "Access granted.");
            }
        });

        // Family vault: an owner with a plan invites vault users by e-mail or username.
        On(app, "GET", "/family-vault", r => FamilyOwner(r.Me) is { } owner ? Ok(Family(owner)) : Fail(404, "No family vault."), needsVault: false);
        On(app, "GET", "/family-vault/members", r => FamilyOwner(r.Me) is { } owner ? Ok(Family(owner)["members"]) : Fail(404, "No family vault."), needsVault: false);
        On(app, "POST", "/family-vault/invite", r =>
        {
            if (r.Me.PlanSlug == null || FamilyOf(r.Me) != null) return Fail(403, "Family sharing needs a premium vault plan.");
            var who = r.Field("username_or_email");
            var invitee = Accounts.FindByEmail(who) ?? Accounts.ByEmail.Values.FirstOrDefault(a => string.Equals(a.Username, who, StringComparison.OrdinalIgnoreCase));
            if (invitee == null || !Vaults.ContainsKey(invitee.Id)) return Fail(404, "No vault user with this e-mail or username.");
            if (invitee.Id == r.Me.Id || FamilyMembers.Any(m => (int)m["vault_user_id"] == invitee.Id)) return Fail(422, "This user is already in a family vault.");
            if (FamilyMembers.Count(m => (int)m["owner_id"] == r.Me.Id) >= MaxFamilyMembers) return Fail(422, "The family vault is full.");
            FamilyMembers.Add(new JsonObject
            {
                ["uuid"] = NewUuid(), ["owner_id"] = r.Me.Id, ["vault_user_id"] = invitee.Id, ["status"] = "pending",
                ["email"] = invitee.Email, ["recipient_email"] = invitee.Email, ["username"] = invitee.Username,
                ["public_key"] = Str(Vaults[invitee.Id].Keys["public_key"]), ["invited_at"] = Now(), ["created_at"] = Now(), ["accepted_at"] = null,
                ["vault_user"] = new JsonObject { ["uuid"] = Str(Vaults[invitee.Id].Keys["vault_uuid"]), ["subscriber_id"] = invitee.Id, ["username"] = invitee.Username },
                ["subscriber"] = new JsonObject { ["username"] = invitee.Username, ["email"] = invitee.Email }
            });
            return Ok(null, "Invitation sent.");
        });
        On(app, "GET", "/family-vault/invitation/pending", r => Invitation(r.Me) is { } m
            ? Ok(new JsonObject { ["status"] = "pending", ["family_vault"] = new JsonObject { ["admin_username"] = Accounts.ByEmail.Values.First(a => a.Id == (int)m["owner_id"]).Username } })
            : Fail(404, "No pending invitation."), needsVault: false);
        On(app, "POST", "/family-vault/invitation/accept", r =>
        {
            if (Invitation(r.Me) is not { } m) return Fail(404, "No pending invitation.");
            m["status"] = "accepted";
            m["accepted_at"] = Now();
            return Ok(null, "Invitation accepted.");
        }, needsVault: false);
        On(app, "POST", "/family-vault/invitation/decline", r => Invitation(r.Me) is { } m && FamilyMembers.Remove(m) ? Ok(null, "Invitation declined.") : Fail(404, "No pending invitation."), needsVault: false);
        On(app, "POST", "/family-vault/leave", r => FamilyOf(r.Me) is { } m && FamilyMembers.Remove(m) ? Ok(null, "You left the family vault.") : Fail(404, "You are not in a family vault."), needsVault: false);
        On(app, "DELETE", "/family-vault/members/{uuid}", r => FamilyMembers.RemoveAll(m => Str(m["uuid"]) == r.Route("uuid") && (int)m["owner_id"] == r.Me.Id) > 0
            ? Ok(null, "Member removed.") : Fail(404, "Member not found."), needsVault: false);

        // Activity log, newest first.
        On(app, "POST", "/activity-logs", r =>
        {
            var log = (JsonObject)r.Body.DeepClone();
            log["created_at"] = Now();
            if (Str(log["loggable_id"]) is { } id && r.Vault.Items.FirstOrDefault(i => Str(i["uuid"]) == id || Str(i["id"]) == id) is { } item)
                log["loggable"] = new JsonObject
                {
                    ["id"] = Str(item["id"]), ["type"] = Str(log["loggable_type"]),
                    ["data"] = new JsonObject { ["name"] = Str(item["name"]), ["encrypted_item_key"] = Str(item["encrypted_item_key"]), ["image_url"] = Str(item["image_url"]),
                        ["type_name"] = Str(item["vault_item_type"]?["name"]), ["meta"] = new JsonObject { ["uuid"] = Str(item["uuid"]) } }
                };
            r.Vault.Logs.Insert(0, log);
            return Ok(null, "Activity logged.");
        });
        On(app, "GET", "/activity-logs", r => Page(new JsonArray(r.Vault.Logs.Select(l => l.DeepClone()).ToArray()), r));
    }

    static Account Recipient(Req r) =>
        Accounts.FindByEmail(r.Field("recipient_email")) is { } to && to.Id != r.Me.Id && Vaults.ContainsKey(to.Id) ? to : null;

    static JsonObject NewShare(Req r, Account to) => new()
    {
        ["uuid"] = NewUuid(), ["owner_id"] = r.Me.Id, ["recipient_id"] = to.Id, ["status"] = "active",
        ["recipient_email"] = to.Email, ["recipient_name"] = to.Username, ["shared_by_email"] = r.Me.Email, ["owner_email"] = r.Me.Email,
        ["can_edit"] = YesNo(r.Body["can_edit"]), ["can_reshare"] = YesNo(r.Body["can_reshare"]),
        ["can_delete"] = YesNo(r.Body["can_delete"]), ["created_at"] = Now()
    };

    static string YesNo(JsonNode value) =>
        value is JsonValue v && (v.TryGetValue(out bool b) ? b : Str(v) == "yes") ? "yes" : "no";

    static string Expiry(JsonNode amount, int minutesPerUnit) =>
        amount is JsonValue v && v.TryGetValue(out int n) && n > 0 ? DateTime.UtcNow.AddMinutes((double)n * minutesPerUnit).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") : null;

    static bool IsExpired(JsonObject share) =>
        Str(share["expires_at"]) is { } at && DateTime.Parse(at, null, System.Globalization.DateTimeStyles.RoundtripKind) < DateTime.UtcNow;

    static bool IsLive(JsonObject share) => Str(share["status"]) is "active" or "accepted" && !IsExpired(share);

    static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    // Shares the caller sent or received (?type=sent|received).
    static IEnumerable<JsonObject> Mine(List<JsonObject> shares, Req r) => shares.Where(s =>
        r.Query("type") == "received" ? (int)s["recipient_id"] == r.Me.Id : r.Query("type") == "sent" ? (int)s["owner_id"] == r.Me.Id
            : (int)s["recipient_id"] == r.Me.Id || (int)s["owner_id"] == r.Me.Id);

    static IResult Revoke(List<JsonObject> shares, Req r)
    {
        var share = shares.FirstOrDefault(s => Str(s["uuid"]) == r.Route("uuid") && ((int)s["owner_id"] == r.Me.Id || s["recipient_id"] is JsonValue to && (int)to == r.Me.Id));
        if (share == null) return Fail(404, "Share not found.");
        share["status"] = "revoked";
        return Ok(null, "Share revoked.");
    }

    static JsonObject ShareView(JsonObject share, Req r)
    {
        var view = (JsonObject)share.DeepClone();
        view["is_expired"] = IsExpired(share);
        var uuid = Str(share["vault_item_uuid"]);
        view["vault_item"] = (int)share["owner_id"] == r.Me.Id ? FindItem(uuid).Item is { } own ? View(own) : null : Visible(r, uuid);
        return view;
    }

    static JsonObject FolderShareView(JsonObject share)
    {
        var view = (JsonObject)share.DeepClone();
        var folder = Vaults.GetValueOrDefault((int)share["owner_id"])?.Folders.FirstOrDefault(f => Str(f["uuid"]) == Str(share["vault_folder_uuid"]));
        view["is_expired"] = IsExpired(share);
        view["vault_folder"] = folder?.DeepClone();
        foreach (var name in new[] { "name", "icon", "color", "sort_order" }) view[name] = folder?[name]?.DeepClone();
        view["folder_name"] = Str(folder?["name"]);
        return view;
    }

    static JsonObject PublicView(JsonObject share)
    {
        var view = (JsonObject)share.DeepClone();
        view.Remove("password_hash");
        view.Remove("logs");
        view["is_expired"] = IsExpired(share);
        return view;
    }

    static JsonObject FamilyOf(Account a) => FamilyMembers.FirstOrDefault(m => (int)m["vault_user_id"] == a.Id && Str(m["status"]) == "accepted");
    static JsonObject Invitation(Account a) => FamilyMembers.FirstOrDefault(m => (int)m["vault_user_id"] == a.Id && Str(m["status"]) == "pending");

    // The owner of the family the account sees: its own (with a plan) or the one it joined.
    static Account FamilyOwner(Account a) =>
        FamilyOf(a) is { } m ? Accounts.ByEmail.Values.First(o => o.Id == (int)m["owner_id"]) : a.PlanSlug != null && Vaults.ContainsKey(a.Id) ? a : null;

    static JsonObject Family(Account owner)
    {
        var members = FamilyMembers.Where(m => (int)m["owner_id"] == owner.Id).ToList();
        return new JsonObject
        {
            ["name"] = owner.Username + "'s family", ["max_members"] = MaxFamilyMembers, ["member_count"] = members.Count,
            ["status"] = "active", ["admin_vault_user_id"] = owner.Id,
            ["admin_vault_user"] = new JsonObject { ["uuid"] = Str(Vaults[owner.Id].Keys["vault_uuid"]), ["subscriber_id"] = owner.Id, ["username"] = owner.Username },
            ["members"] = new JsonArray(members.Select(m => m.DeepClone()).ToArray())
        };
    }
}
