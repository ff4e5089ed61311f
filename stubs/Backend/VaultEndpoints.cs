// Part of the API server stand-in: vault endpoints, from in-memory state per account. Keys, names and
// field values arrive already encrypted by the client; the server keeps them as sent and hands them back.
// Item types, templates and option models come from VaultData.json beside this file.
using System.Text.Json.Nodes;

namespace Backend;

public static partial class VaultEndpoints
{
    // One account's vault: wrapped key and KDF parameters, recovery payload, items, folders, activity log.
    class Vault
    {
        public Account Owner;
        public JsonObject Keys;
        public string Recovery;
        public readonly List<JsonObject> Items = new(), Folders = new(), Logs = new();
    }

    record Req(Account Me, HttpContext Http, JsonObject Body)
    {
        public Vault Vault => Vaults.GetValueOrDefault(Me.Id);
        public string Route(string name) => Http.Request.RouteValues[name]?.ToString();
        public string Query(string name) => Http.Request.Query[name].ToString() is { Length: > 0 } v ? v : null;
        public IFormCollection Form => Http.Request.HasFormContentType ? Http.Request.Form : null;
        // A value from the JSON body or the multipart form; empty form values count as absent.
        public string Field(string name) => Form != null ? (Form[name].ToString() is { Length: > 0 } v ? v : null) : Str(Body[name]);
        // A JSON value; multipart forms carry lists as JSON text.
        public JsonNode Json(string name) => Form != null ? (Field(name) is { } t ? JsonNode.Parse(t) : null) : Body[name];
    }

    static readonly object Gate = new();
    static readonly Dictionary<int, Vault> Vaults = new();
    static readonly Dictionary<string, (byte[] Bytes, string Name, string Type)> Files = new();
    static readonly JsonObject Data = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "VaultData.json")));
    static int _nextId;
    const int PerPage = 20;

    public static void MapVaultEndpoints(this WebApplication app)
    {
        // Vault keys, KDF parameters and recovery.
        On(app, "GET", "/vault/check", r => Ok(new JsonObject { ["has_vault"] = r.Vault != null, ["exists"] = r.Vault != null }), needsVault: false);
        On(app, "POST", "/vault/create", r =>
        {
            if (r.Vault != null) return Fail(422, "A vault already exists for this account.");
            var keys = (JsonObject)r.Body.DeepClone();
            keys["vault_uuid"] = NewUuid();
            Vaults[r.Me.Id] = new Vault { Owner = r.Me, Keys = keys };
            return Ok(new JsonObject { ["uuid"] = Str(keys["vault_uuid"]), ["public_key"] = keys["public_key"]?.DeepClone() }, "Vault created.");
        }, needsVault: false);
        On(app, "GET", "/vault/unlock", r => Ok(r.Vault.Keys));
        On(app, "GET", "/vault/kdf-params", r => Ok(Pick(r.Vault.Keys, "vault_uuid", "kdf_salt", "kdf_memory", "kdf_iterations", "kdf_parallelism", "password_hint")));
        On(app, "POST", "/vault/change-master-password", r =>
        {
            var keys = r.Vault.Keys;
            keys["encrypted_vault_key"] = Str(r.Body["new_encrypted_vault_key"]);
            keys["kdf_salt"] = Str(r.Body["new_kdf_salt"]);
            foreach (var name in new[] { "kdf_memory", "kdf_iterations", "kdf_parallelism" }) keys[name] = r.Body[name]?.DeepClone();
            return Ok(null, "Master password changed.");
        });
        On(app, "DELETE", "/vault/delete-completely", r =>
        {
            foreach (var item in r.Vault.Items.ToList()) RemoveItem(r.Vault, item);
            Vaults.Remove(r.Me.Id);
            FolderShares.RemoveAll(s => (int)s["owner_id"] == r.Me.Id || (int)s["recipient_id"] == r.Me.Id);
            Shares.RemoveAll(s => (int)s["recipient_id"] == r.Me.Id);
            return Ok(null, "Vault deleted.");
        });
        On(app, "GET", "/vault/user/by-email", r =>
        {
            var account = Accounts.FindByEmail(r.Query("email"));
            var vault = account == null ? null : Vaults.GetValueOrDefault(account.Id);
            return vault == null ? Fail(404, "No vault user with this e-mail.")
                : Ok(new JsonObject { ["public_key"] = Str(vault.Keys["public_key"]) });
        }, needsVault: false);
        On(app, "POST", "/vault/recovery-code", r => { r.Vault.Recovery = r.Field("encrypted_vault_key_with_recovery"); return Ok(null, "Recovery code saved."); });
        On(app, "GET", "/vault/recovery-code/check", r => Ok(new JsonObject { ["exists"] = r.Vault.Recovery != null }));
        On(app, "GET", "/vault/recovery-code/vault-key", r => r.Vault.Recovery == null ? Fail(404, "No recovery code saved.")
            : Ok(new JsonObject { ["encrypted_vault_key_with_recovery"] = r.Vault.Recovery, ["public_key"] = Str(r.Vault.Keys["public_key"]) }));

        // Item types, option models and templates (static data).
        On(app, "GET", "/vault-item-types", r => Page((JsonArray)Data["item_types"], r), needsVault: false);
        On(app, "GET", "/vault-item-types/model-data", r => Ok(Data["models"]?[r.Query("model") ?? ""] ?? new JsonArray()), needsVault: false);
        On(app, "GET", "/vault-item-types/{uuid}", r => Type(r.Route("uuid")) is { } t ? Ok(t) : Fail(404, "Item type not found."), needsVault: false);
        On(app, "GET", "/vault-item-template-categories/with-templates", r =>
            Ok(new JsonArray(((JsonArray)Data["template_categories"]).Select(c => (JsonNode)new JsonObject
            {
                ["name"] = Str(c["name"]),
                ["templates"] = new JsonArray(((JsonArray)c["templates"]).Select(t => (JsonNode)Template(t)).ToArray())
            }).ToArray())), needsVault: false);
        On(app, "GET", "/vault-item-templates/{uuid}", r =>
            Data["template_categories"].AsArray().SelectMany(c => c["templates"].AsArray()).FirstOrDefault(t => Str(t["uuid"]) == r.Route("uuid")) is { } t
                ? Ok(Template(t)) : Fail(404, "Template not found."), needsVault: false);

        // Items.
        On(app, "POST", "/vault-items", r =>
        {
            return Ok(View(NewItem(r)), "Item created.");
        });
        On(app, "GET", "/vault-items", r =>
        {
            var type = r.Query("vault_item_type_id");
            return Page(new JsonArray(r.Vault.Items.Where(i => Str(i["status"]) == "active"
                && (type == null || Str(i["vault_item_type"]?["uuid"]) == type || Str(i["vault_item_type"]?["code"]) == type)
                && (r.Query("folder_id") is not { } folder || Str(i["folder_id"]) == folder))
                .Select(i => (JsonNode)View(i)).ToArray()), r);
        });
        On(app, "GET", "/vault-items/trash", r => Ok(new JsonArray(r.Vault.Items.Where(i => Str(i["status"]) == "trashed").Select(i => (JsonNode)View(i)).ToArray())));
        On(app, "GET", "/vault-items/{uuid}", r => Visible(r, r.Route("uuid")) is { } item ? Ok(item) : Fail(404, "Item not found."), needsVault: false);
        On(app, "POST", "/vault-items/{uuid}", r =>
        {
            var (item, _) = FindItem(r.Route("uuid"));
            if (item == null || !(OwnItem(r, item) || Visible(r, Str(item["uuid"]))?["share_data"]?["can_edit"]?.ToString() == "yes"))
                return Fail(404, "Item not found.");
            ApplyItem(r, item);
            return Ok(View(item), "Item updated.");
        }, needsVault: false);
        On(app, "DELETE", "/vault-items/{uuid}", r => SetStatus(r, "trashed", Now(), "Item moved to trash."));
        On(app, "POST", "/vault-items/{uuid}/restore", r => SetStatus(r, "active", null, "Item restored."));
        On(app, "DELETE", "/vault-items/{uuid}/permanent", r =>
        {
            var item = r.Vault.Items.FirstOrDefault(i => Str(i["uuid"]) == r.Route("uuid"));
            if (item == null) return Fail(404, "Item not found.");
            RemoveItem(r.Vault, item);
            return Ok(null, "Item deleted permanently.");
        });
        On(app, "POST", "/vault-items/bulk-move", r =>
        {
            var uuids = r.Body["uuids"]?.AsArray().Select(Str).ToHashSet() ?? new();
            var folder = Str(r.Body["folder_id"]) is { Length: > 0 } f ? f : null;
            foreach (var item in r.Vault.Items.Where(i => uuids.Contains(Str(i["uuid"])))) { item["folder_id"] = folder; item["updated_at"] = Now(); }
            return Ok(null, "Items moved.");
        });
        On(app, "POST", "/vault-items/import", r =>
        {
            var sent = r.Body["items"]?.AsArray().OfType<JsonObject>().ToList() ?? new();
            foreach (var item in sent) NewItem(r with { Body = item });
            return Ok(new JsonObject { ["imported"] = sent.Count, ["failed"] = 0, ["skipped"] = 0, ["errors"] = new JsonArray() }, "Items imported.");
        });
        On(app, "GET", "/vault-files/{id}", r => Files.TryGetValue(r.Route("id"), out var file)
            ? Results.File(file.Bytes, file.Type ?? "application/octet-stream", file.Name) : Fail(404, "File not found."), needsVault: false);
        // Item images are fetched by the item list with no bearer, as from a public file store.
        app.MapGet("/vault-images/{id}", (string id) =>
        {
            lock (Gate) return Files.TryGetValue(id, out var file) ? Results.File(file.Bytes, file.Type ?? "application/octet-stream") : Fail(404, "File not found.");
        });

        // Folders.
        On(app, "GET", "/vault-folders", r => Ok(new JsonArray(r.Vault.Folders.Select(f => f.DeepClone()).ToArray())));
        On(app, "GET", "/vault-folders/{uuid}/items", r =>
        {
            var uuid = r.Route("uuid");
            if (r.Vault?.Folders.Any(f => Str(f["uuid"]) == uuid) == true)
                return Page(new JsonArray(r.Vault.Items.Where(i => Str(i["folder_id"]) == uuid && Str(i["status"]) == "active").Select(i => (JsonNode)View(i)).ToArray()), r);
            var share = FolderShares.FirstOrDefault(s => Str(s["vault_folder_uuid"]) == uuid && (int)s["recipient_id"] == r.Me.Id && IsLive(s));
            if (share == null) return Fail(404, "Folder not found.");
            return Page(new JsonArray(Vaults[(int)share["owner_id"]].Items.Where(i => Str(i["folder_id"]) == uuid && Str(i["status"]) == "active")
                .Select(i => Visible(r, Str(i["uuid"]))).Where(i => i != null).ToArray()), r);
        }, needsVault: false);
        On(app, "POST", "/vault-folders", r =>
        {
            var folder = (JsonObject)r.Body.DeepClone();
            folder["uuid"] = NewUuid();
            folder["status"] ??= "active";
            r.Vault.Folders.Add(folder);
            return Ok(folder, "Folder created.");
        });
        On(app, "PUT", "/vault-folders/{uuid}", r =>
        {
            var folder = r.Vault.Folders.FirstOrDefault(f => Str(f["uuid"]) == r.Route("uuid"));
            if (folder == null) return Fail(404, "Folder not found.");
            foreach (var (name, value) in r.Body) if (value != null) folder[name] = value.DeepClone();
            return Ok(folder, "Folder updated.");
        });
        On(app, "DELETE", "/vault-folders/{uuid}", r =>
        {
            var uuid = r.Route("uuid");
            if (r.Vault.Folders.RemoveAll(f => Str(f["uuid"]) == uuid) == 0) return Fail(404, "Folder not found.");
            foreach (var item in r.Vault.Items.Where(i => Str(i["folder_id"]) == uuid)) item["folder_id"] = null;
            foreach (var folder in r.Vault.Folders.Where(f => Str(f["parent_folder_id"]) == uuid)) folder["parent_folder_id"] = null;
            FolderShares.RemoveAll(s => Str(s["vault_folder_uuid"]) == uuid);
            return Ok(null, "Folder deleted.");
        });

        MapSharing(app);
    }

    // Maps one route under /api/v1/subscriber: a bearer is required, the body is read (JSON or
    // multipart form), and the handler runs under one lock so the in-memory state stays consistent.
    static void On(WebApplication app, string method, string path, Func<Req, IResult> handler, bool needsVault = true) =>
        app.MapMethods("/api/v1/subscriber" + path, new[] { method }, async (HttpContext http) =>
        {
            var me = Accounts.FromRequest(http);
            if (me == null) return Fail(401, "Unauthenticated.");
            JsonObject body = null;
            if (http.Request.HasFormContentType) await http.Request.ReadFormAsync();
            else if (await new StreamReader(http.Request.Body).ReadToEndAsync() is { Length: > 0 } text) body = JsonNode.Parse(text) as JsonObject;
            lock (Gate)
            {
                var req = new Req(me, http, body ?? new JsonObject());
                return needsVault && req.Vault == null ? Fail(404, "Vault not found.") : handler(req);
            }
        });

    static IResult Ok(JsonNode data, string message = "OK", JsonNode meta = null) =>
        Results.Json(new JsonObject { ["success"] = true, ["message"] = message, ["data"] = data?.DeepClone(), ["meta"] = meta });

    static IResult Fail(int status, string message) =>
        Results.Json(new JsonObject { ["success"] = false, ["message"] = message }, statusCode: status);

    static IResult Page(JsonArray all, Req r)
    {
        int page = Math.Max(1, int.TryParse(r.Query("page"), out var p) ? p : 1), total = all.Count;
        var slice = new JsonArray(all.Skip((page - 1) * PerPage).Take(PerPage).Select(n => n.DeepClone()).ToArray());
        return Ok(slice, meta: new JsonObject { ["current_page"] = page, ["last_page"] = Math.Max(1, (total + PerPage - 1) / PerPage), ["total"] = total });
    }

    static string Str(JsonNode node) => node is JsonValue v && v.TryGetValue(out string s) ? s : node?.ToJsonString();
    static string NewUuid() => Guid.NewGuid().ToString();
    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
    static JsonObject Pick(JsonObject source, params string[] names) => new(names.Select(n => KeyValuePair.Create(n, source[n]?.DeepClone())));

    static JsonObject Type(string uuidOrCode) =>
        Data["item_types"].AsArray().OfType<JsonObject>().FirstOrDefault(t => Str(t["uuid"]) == uuidOrCode || Str(t["code"]) == uuidOrCode);

    static JsonObject Template(JsonNode t)
    {
        var type = Type(Str(t["type"]));
        return new JsonObject
        {
            ["uuid"] = Str(t["uuid"]), ["name"] = Str(t["name"]), ["icon"] = Str(t["icon"]), ["icon_path"] = null,
            ["vault_item_type_uuid"] = Str(type["uuid"]), ["vault_item_type_code"] = Str(type["code"]), ["vault_item_type_name"] = Str(type["name"]),
            ["vault_item_type"] = type.DeepClone(), ["fields"] = type["fields"].DeepClone()
        };
    }

    static JsonObject NewItem(Req r)
    {
        var item = new JsonObject { ["id"] = ++_nextId, ["uuid"] = NewUuid(), ["status"] = "active", ["created_at"] = Now(), ["deleted_at"] = null };
        item["vault_item_type"] = Type(r.Field("vault_item_type_id"))?.DeepClone();
        item["encrypted_item_key"] = r.Field("encrypted_item_key");
        item["template_id"] = r.Field("template_id");
        ApplyItem(r, item);
        r.Vault.Items.Add(item);
        return item;
    }

    // Writes what the client sent onto a stored item: encrypted name and fields, custom fields,
    // folder, favourite flag, the image and per-field files of a multipart request.
    static void ApplyItem(Req r, JsonObject item)
    {
        if (r.Field("encrypted_name") is { } name) item["name"] = name;
        item["folder_id"] = r.Field("folder_id");
        item["is_favorite"] = r.Field("is_favorite") ?? "no";
        if (r.Json("custom_fields_metadata") is JsonArray custom) item["custom_fields_metadata"] = custom.DeepClone();
        if (r.Json("encrypted_fields") is JsonArray sent)
        {
            var typeFields = item["vault_item_type"]?["fields"]?.AsArray().OfType<JsonObject>().ToList() ?? new();
            var old = item["encrypted_fields"]?.AsArray().OfType<JsonObject>().ToList() ?? new();
            item["encrypted_fields"] = new JsonArray(sent.OfType<JsonObject>().Select(f =>
            {
                var uuid = Str(f["service_field_uuid"]) ?? Str(f["uuid"]) ?? NewUuid();
                var def = typeFields.FirstOrDefault(t => Str(t["uuid"]) == uuid);
                var kept = old.FirstOrDefault(o => Str(o["uuid"]) == uuid);
                return (JsonNode)new JsonObject
                {
                    ["uuid"] = uuid,
                    ["field_name"] = Str(f["field_name"]) is { Length: > 0 } n ? n : Str(def?["name"]),
                    ["field_label"] = Str(f["field_label"]) is { Length: > 0 } l ? l : Str(def?["label"]),
                    ["field_type"] = Str(f["field_type"]) is { Length: > 0 } t ? t : Str(def?["type"]),
                    ["encrypted_value"] = Str(f["encrypted_value"]),
                    ["file_urls"] = kept?["file_urls"]?.DeepClone(), ["file_names"] = kept?["file_names"]?.DeepClone()
                };
            }).ToArray());
        }
        if (r.Form is { } form)
        {
            if (form["remove_image"] == "1") item["image_url"] = null;
            if (form.Files["image"] is { } image) item["image_url"] = $"{r.Http.Request.Scheme}://{r.Http.Request.Host}/vault-images/" + Store(image);
            foreach (var field in item["encrypted_fields"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                if (form["remove_field_file_" + Str(field["uuid"])] == "1") field["file_urls"] = field["file_names"] = null;
                if (form.Files["field_file_" + Str(field["uuid"])] is { } file)
                {
                    field["file_urls"] = new JsonArray("/api/v1/subscriber/vault-files/" + Store(file));
                    field["file_names"] = new JsonArray(file.FileName);
                }
            }
        }
        item["updated_at"] = Now();
    }

    static string Store(IFormFile file)
    {
        using var buffer = new MemoryStream();
        file.CopyTo(buffer);
        var id = NewUuid();
        Files[id] = (buffer.ToArray(), file.FileName, file.ContentType);
        return id;
    }

    static bool OwnItem(Req r, JsonObject item) => r.Vault?.Items.Contains(item) == true;

    static (JsonObject Item, Vault Owner) FindItem(string uuid)
    {
        foreach (var vault in Vaults.Values)
            if (vault.Items.FirstOrDefault(i => Str(i["uuid"]) == uuid) is { } item) return (item, vault);
        return (null, null);
    }

    static IResult SetStatus(Req r, string status, string deletedAt, string message)
    {
        var item = r.Vault.Items.FirstOrDefault(i => Str(i["uuid"]) == r.Route("uuid"));
        if (item == null) return Fail(404, "Item not found.");
        item["status"] = status;
        item["deleted_at"] = deletedAt;
        item["updated_at"] = Now();
        return Ok(null, message);
    }

    static void RemoveItem(Vault vault, JsonObject item)
    {
        vault.Items.Remove(item);
        Shares.RemoveAll(s => Str(s["vault_item_uuid"]) == Str(item["uuid"]));
        PublicShares.RemoveAll(s => Str(s["vault_item_uuid"]) == Str(item["uuid"]));
    }

    // The owner's copy of an item, marked shared when a live share of it exists.
    static JsonObject View(JsonObject item)
    {
        var view = (JsonObject)item.DeepClone();
        view["is_shared"] = Shares.Any(s => Str(s["vault_item_uuid"]) == Str(item["uuid"]) && IsLive(s));
        return view;
    }

    // The item as the caller may see it: their own, or one shared with them directly or through a
    // folder, carrying the item key wrapped for them in share_data instead of the owner's key.
    static JsonObject Visible(Req r, string uuid)
    {
        var (item, owner) = FindItem(uuid);
        if (item == null) return null;
        if (owner.Owner.Id == r.Me.Id) return View(item);
        if (Str(item["status"]) != "active") return null;
        var share = Shares.FirstOrDefault(s => Str(s["vault_item_uuid"]) == uuid && (int)s["recipient_id"] == r.Me.Id && IsLive(s));
        var folderShare = FolderShares.FirstOrDefault(s => Str(s["vault_folder_uuid"]) == Str(item["folder_id"]) && (int)s["recipient_id"] == r.Me.Id
            && IsLive(s) && s["item_keys"]?[uuid] != null);
        var source = share ?? folderShare;
        if (source == null) return null;
        var view = (JsonObject)item.DeepClone();
        view["encrypted_item_key"] = null;
        view["is_shared"] = true;
        view["share_data"] = new JsonObject
        {
            ["encrypted_item_key_for_recipient"] = share != null ? Str(share["encrypted_item_key_for_recipient"]) : Str(folderShare["item_keys"][uuid]),
            ["can_edit"] = Str(source["can_edit"])
        };
        return view;
    }
}
