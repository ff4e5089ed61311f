global using VaultImportResult = Obdavex.ApiManager.VaultBulkImportData;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>One login as an import file holds it or an export file writes it, in plain text.</summary>
    public sealed class VaultImportItem
    {
        /// <summary>
        /// ReadJson reads these same lower-case names back, so renaming one stops files this class
        /// already wrote from importing.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; }
        [JsonProperty("totp")] public string Totp { get; set; }
    }

    /// <summary>
    /// Reads the files the import panel offers into plain items and creates them encrypted in the
    /// vault; writes the decrypted vault items as CSV, JSON, TXT or a ZIP holding the JSON. The
    /// file dialogs are in VaultImportExportService.Dialogs.cs.
    /// </summary>
    public static partial class VaultImportExportService
    {
        // CSV header names, lower-cased; the first non-empty column wins. Browsers (Chrome, Edge,
        // Brave): name,url,username,password,note. Firefox has no name column, so the host names
        // the item. Safari and 1Password: Title,URL,Username,Password,Notes,OTPAuth. Bitwarden:
        // name,notes,login_uri,login_username,login_password,login_totp. LastPass:
        // url,username,password,totp,extra,name. NordPass: name,url,username,password,note,email.
        // ProtonPass: name,url,email,username,password,note,totp. This app's CSV and a generic
        // CSV use the same names.
        private static readonly string[] NameColumns = { "name", "title" };
        /// <summary>
        /// In every list the array order decides, not the header's column order: the first listed
        /// column with a non-blank value wins.
        /// </summary>
        private static readonly string[] UrlColumns = { "url", "login_uri", "website" };
        /// <summary>
        /// "email" comes last, so a ProtonPass row with both columns keeps its username and uses
        /// the email only when the username is blank.
        /// </summary>
        private static readonly string[] UsernameColumns = { "username", "login_username", "email" };
        private static readonly string[] PasswordColumns = { "password", "login_password" };
        private static readonly string[] NotesColumns = { "notes", "note", "extra" };
        /// <summary>
        /// Bitwarden's CSV has no plain "totp" column, so login_totp is reached only when neither
        /// of the first two names is present or filled.
        /// </summary>
        private static readonly string[] TotpColumns = { "otpauth", "totp", "login_totp" };

        /// <summary>
        /// Parses the file, drops name-only rows, then creates every remaining item in one bulk
        /// request of a single login type.
        /// </summary>
        public static async Task<VaultImportResult> ImportAsync(string path)
        {
            var result = new VaultImportResult { Errors = new List<string>() };
            var items = ReadItems(path);
            // A row with nothing but a name (a Bitwarden folder row, an empty line) is skipped.
            var kept = items.Where(i => !string.IsNullOrWhiteSpace(i.Url) || !string.IsNullOrWhiteSpace(i.Username)
                                        || !string.IsNullOrWhiteSpace(i.Password) || !string.IsNullOrWhiteSpace(i.Notes)).ToList();
            // Counts rows dropped here. The server's own skips are added later: 10 rows with 2
            // name-only and 1 skipped by the server gives Skipped 3.
            result.Skipped = items.Count - kept.Count;
            // A row holding only a TOTP counts as empty too, since the filter above ignores Totp.
            if (kept.Count == 0)
            {
                result.Errors.Add("No items were found in the file.");
                return result;
            }
            // Checked only after reading, so a file with no items gives an error result even while
            // the vault is locked.
            if (!VaultSession.IsUnlocked)
                throw new InvalidOperationException("Unlock the vault before importing.");

            var type = await GetLoginTypeAsync();
            var requests = kept.Select(item => BuildRequest(item, type)).ToList();
            var bulk = await VaultApiCalls.VaultImportItemsAsync(requests);
            // A failed bulk call throws, and nothing of the partial counts is returned.
            if (!bulk.Success)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(bulk.FullErrorMessage) ? bulk.Message ?? "Import failed." : bulk.FullErrorMessage);
            result.Imported = bulk.Imported;
            result.Failed = bulk.Failed;
            result.Skipped += bulk.Skipped;
            // Per-item messages from the server are added after any local ones.
            result.Errors.AddRange(bulk.Data?.Errors ?? new List<string>());
            return result;
        }

        /// <summary>Writes every vault item the current key opens, decrypted, to path; returns how many.</summary>
        public static async Task<int> ExportAsync(string path)
        {
            if (!VaultSession.IsUnlocked)
                throw new InvalidOperationException("Unlock the vault before exporting.");
            var items = new List<VaultImportItem>();
            // Pages are 1-based.
            for (int page = 1; ; page++)
            {
                var response = await VaultApiCalls.VaultGetItemsAsync(page);
                if (response == null || !response.Success)
                    throw new InvalidOperationException(response?.Message ?? "Failed to load vault items.");
                foreach (var item in response.Data ?? new List<VaultItem>())
                {
                    var key = VaultCrypto.GetItemKey(item);
                    // Items whose key the session can't open are left out and not counted in the
                    // returned number.
                    if (key == null) continue;
                    var plain = new VaultImportItem { Name = VaultCrypto.DecryptItemField(item.Name, key) };
                    foreach (var field in item.EncryptedFields ?? new List<VaultItemEncryptedField>())
                        Assign(plain, Kind(field.FieldName, field.FieldLabel), VaultCrypto.DecryptItemField(field.EncryptedValue, key));
                    items.Add(plain);
                }
                // Without Meta only the first page is read.
                if (response.Meta == null || page >= response.Meta.LastPage) break;
            }
            // The file is written only after every page loaded, so a failing page leaves no file
            // behind.
            WriteItems(path, items);
            return items.Count;
        }

        private static async Task<VaultItemType> GetLoginTypeAsync()
        {
            var types = (await VaultApiCalls.VaultGetItemTypesAsync())?.Data ?? new List<VaultItemType>();
            // Prefers a type coded "password" or "login". Otherwise it takes the first type having
            // a field that Kind classes as a password. A null response gives an empty list and so
            // throws.
            return types.FirstOrDefault(t => t.Code == "password" || t.Code == "login")
                   ?? types.FirstOrDefault(t => t.Fields?.Any(f => Kind(f.Name, f.Label) == "password") == true)
                   ?? throw new InvalidOperationException("The vault has no item type to import logins into.");
        }

        /// <summary>Encrypts one item under a new item key, wrapped with the owner's key pair.</summary>
        private static VaultItemCreateRequest BuildRequest(VaultImportItem item, VaultItemType type)
        {
            // A fresh key for each item. Only the wrapped copy is sent, and it is never stored
            // here.
            byte[] itemKey = VaultCrypto.GenerateItemKey();
            return new VaultItemCreateRequest
            {
                VaultItemTypeId = type.Uuid,
                EncryptedName = VaultCrypto.EncryptItemField(item.Name ?? string.Empty, itemKey),
                EncryptedItemKey = VaultCrypto.WrapItemKey(itemKey, VaultCrypto.ParsePublicKey(VaultSession.PublicKey), VaultSession.PrivateKeyRaw),
                EncryptedFields = (type.Fields ?? new List<VaultItemTypeField>())
                    .Select(f => (Field: f, Value: ValueOf(item, Kind(f.Name, f.Label))))
                    .Where(x => !string.IsNullOrEmpty(x.Value))
                    .Select(x => new VaultEncryptedField
                    {
                        ServiceFieldUuid = x.Field.Uuid,
                        Uuid = x.Field.Uuid,
                        FieldLabel = x.Field.Label ?? string.Empty,
                        FieldType = x.Field.Type ?? string.Empty,
                        FieldName = x.Field.Name ?? string.Empty,
                        EncryptedValue = VaultCrypto.EncryptItemField(x.Value, itemKey)
                    }).ToList()
            };
        }

        /// <summary>Which item member a template field holds, judged by its name and label.</summary>
        private static string Kind(string name, string label)
        {
            // Name and label are joined with "|" and lower-cased, and the checks run in order, so
            // the first match wins. "Login password" gives password, not username. "Website login"
            // gives username, not url. Null means no item member.
            var key = ((name ?? string.Empty) + "|" + (label ?? string.Empty)).ToLowerInvariant();
            if (key.Contains("totp") || key.Contains("otp") || key.Contains("authenticator")) return "totp";
            if (key.Contains("password") || key.Contains("passcode")) return "password";
            if (key.Contains("username") || key.Contains("email") || key.Contains("login")) return "username";
            if (key.Contains("website") || key.Contains("url") || key.Contains("domain")) return "url";
            if (key.Contains("note")) return "notes";
            return null;
        }

        private static string ValueOf(VaultImportItem item, string kind) => kind switch
        {
            "totp" => item.Totp,
            "password" => item.Password,
            "username" => item.Username,
            "url" => item.Url,
            "notes" => item.Notes,
            _ => null
        };

        private static void Assign(VaultImportItem item, string kind, string value)
        {
            // Empty values never clear what is already set.
            if (string.IsNullOrEmpty(value)) return;
            switch (kind)
            {
                case "totp": item.Totp = value; break;
                case "password": item.Password = value; break;
                case "username": item.Username = value; break;
                case "url": item.Url = value; break;
                case "notes": item.Notes = value; break;
            }
        }

        /// <summary>Reads a CSV, JSON, TXT or 1PIF file, a 1PUX (its export.data), or the first CSV, JSON or TXT file inside a ZIP.</summary>
        public static List<VaultImportItem> ReadItems(string path)
        {
            // Only .zip and .1pux are opened as archives. Every other path, including .1pif, is
            // read as text and dispatched by its extension.
            if (!new[] { ".zip", ".1pux" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
                return ReadText(path, File.ReadAllText(path));
            using var archive = ZipFile.OpenRead(path);
            // export.data is looked for first, which makes any ZIP holding it import as 1PUX.
            // Otherwise the first matching entry in archive order is used.
            var entry = archive.GetEntry("export.data") ?? archive.Entries.FirstOrDefault(e => new[] { ".csv", ".json", ".txt" }.Contains(Path.GetExtension(e.Name).ToLowerInvariant()))
                        ?? throw new NotSupportedException("The ZIP file holds no CSV, JSON or TXT export.");
            using var reader = new StreamReader(entry.Open());
            // The entry's name, not the archive's, picks the reader, so "export.data" goes to
            // Read1Pux through its ".data" extension.
            return ReadText(entry.Name, reader.ReadToEnd());
        }

        private static List<VaultImportItem> ReadText(string fileName, string text)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".csv": return ReadCsv(text);
                case ".json": return ReadJson(text);
                case ".txt": return ReadTxt(text);
                case ".data": return Read1Pux(text);
                case ".1pif": return Read1Pif(text);
                default: throw new NotSupportedException("This file type can't be imported; export it from its app as CSV.");
            }
        }

        private static List<VaultImportItem> ReadCsv(string text)
        {
            var rows = ParseCsv(text);
            var items = new List<VaultImportItem>();
            if (rows.Count == 0) return items;
            // Header names are trimmed and lower-cased to match the column lists.
            var header = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
            foreach (var row in rows.Skip(1))
            {
                // IndexOf finds the first column of a duplicated name. The bound check lets a
                // short row yield null for missing trailing columns, and a blank cell yields null.
                string Get(string[] names) => names.Select(n => header.IndexOf(n)).Where(i => i >= 0 && i < row.Count)
                                                   .Select(i => row[i]).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                items.Add(Named(new VaultImportItem
                {
                    Name = Get(NameColumns),
                    Url = Get(UrlColumns),
                    Username = Get(UsernameColumns),
                    Password = Get(PasswordColumns),
                    Notes = Get(NotesColumns),
                    Totp = Get(TotpColumns)
                }));
            }
            return items;
        }

        /// <summary>This app's JSON export, Bitwarden's, whose logins sit under "login", or Proton Pass's.</summary>
        private static List<VaultImportItem> ReadJson(string text)
        {
            var root = JToken.Parse(text);
            // An object with a "vaults" object is taken for Proton Pass; anything else is read as
            // a list of items.
            if ((root as JObject)?["vaults"] is JObject vaults) return ReadProtonPass(vaults);
            // A bare array, or the "items" array of this app's export or of Bitwarden's. An object
            // without "items" yields no items.
            var list = root as JArray ?? root["items"] as JArray ?? new JArray();
            return list.Select(t => Named(new VaultImportItem
            {
                Name = (string)t["name"],
                Url = (string)t["url"] ?? (string)(t["login"] as JObject)?["uris"]?.FirstOrDefault()?["uri"],
                Username = (string)t["username"] ?? (string)(t["login"] as JObject)?["username"],
                Password = (string)t["password"] ?? (string)(t["login"] as JObject)?["password"],
                Notes = (string)t["notes"],
                Totp = (string)t["totp"] ?? (string)(t["login"] as JObject)?["totp"]
            })).ToList();
        }

        /// <summary>Proton Pass: vaults by id, each item's "data" holding its metadata and content.</summary>
        private static List<VaultImportItem> ReadProtonPass(JObject vaults) =>
            vaults.SelectTokens("*.items[*].data").Select(d => Named(new VaultImportItem
            {
                Name = (string)d["metadata"]?["name"],
                Url = (string)d["content"]?["urls"]?.FirstOrDefault(),
                Username = new[] { (string)d["content"]?["itemUsername"], (string)d["content"]?["itemEmail"] }.FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                Password = (string)d["content"]?["password"],
                Notes = (string)d["metadata"]?["note"],
                Totp = (string)d["content"]?["totpUri"]
            })).ToList();

        /// <summary>1Password's 1PUX export.data: accounts, their vaults, their items.</summary>
        private static List<VaultImportItem> Read1Pux(string text) =>
            JObject.Parse(text).SelectTokens("accounts[*].vaults[*].items[*]").Select(t => Named(new VaultImportItem
            {
                Name = (string)t["overview"]?["title"],
                Url = (string)t["overview"]?["url"],
                Username = Designated(t["details"]?["loginFields"], "username"),
                Password = Designated(t["details"]?["loginFields"], "password"),
                Notes = (string)t["details"]?["notesPlain"],
                Totp = (string)t["details"]?.SelectTokens("..totp").FirstOrDefault()
            })).ToList();

        /// <summary>1Password's 1PIF: JSON records between "***...***" lines.</summary>
        private static List<VaultImportItem> Read1Pif(string text) =>
            Regex.Split(text, @"^\*{3}.*\*{3}\r?$", RegexOptions.Multiline).Where(r => !string.IsNullOrWhiteSpace(r)).Select(JObject.Parse).Select(t => Named(new VaultImportItem
            {
                Name = (string)t["title"],
                Url = (string)t["location"],
                Username = Designated(t["secureContents"]?["fields"], "username"),
                Password = Designated(t["secureContents"]?["fields"], "password"),
                Notes = (string)t["secureContents"]?["notesPlain"],
                Totp = (string)t["secureContents"]?.SelectTokens("sections[*].fields[*]").FirstOrDefault(f => ((string)f["n"])?.StartsWith("TOTP_") == true)?["v"]
            })).ToList();

        /// <summary>A 1Password login field's value, found by its designation.</summary>
        private static string Designated(JToken fields, string designation) =>
            (string)fields?.FirstOrDefault(f => (string)f["designation"] == designation)?["value"];

        /// <summary>This app's TXT export: "Label: value" lines, one blank line between items.</summary>
        private static List<VaultImportItem> ReadTxt(string text)
        {
            var items = new List<VaultImportItem>();
            // CRLF is turned into LF first so the "\n\n" split also works on Windows files. Extra
            // blank lines produce no empty blocks.
            foreach (var block in text.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
            {
                var item = new VaultImportItem();
                foreach (var line in block.Split('\n'))
                {
                    // Split at the first ": " only, so values may themselves hold ": ". Lines
                    // without it are ignored.
                    int colon = line.IndexOf(": ", StringComparison.Ordinal);
                    if (colon < 0) continue;
                    // Undoes WriteItems, which writes line breaks as the two characters \n so an
                    // item stays one block.
                    string value = line.Substring(colon + 2).Replace("\\n", "\n");
                    switch (line.Substring(0, colon))
                    {
                        // "Name" needs its own case, because Kind classes "name" as nothing.
                        case "Name": item.Name = value; break;
                        default: Assign(item, Kind(line.Substring(0, colon), null), value); break;
                    }
                }
                // A block with no recognised line still becomes an item; ImportAsync later drops
                // it as empty.
                items.Add(Named(item));
            }
            return items;
        }

        /// <summary>An item without a name is named after its site's host, else its username.</summary>
        private static VaultImportItem Named(VaultImportItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
                item.Name = Uri.TryCreate(item.Url ?? string.Empty, UriKind.Absolute, out var uri) ? uri.Host : item.Username ?? string.Empty;
            return item;
        }

        /// <summary>RFC 4180 fields: quoted fields may hold commas, line breaks and doubled quotes.</summary>
        private static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes, "" yields one quote and a lone quote ends quoting. Line
                    // breaks inside quotes stay in the field.
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    // CRLF counts as one break; a lone CR or LF is a break too.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Clear();
                    // Rows whose fields are all empty, such as blank lines, are dropped.
                    if (row.Any(f => f.Length > 0)) rows.Add(row);
                    row = new List<string>();
                }
                else if (c != '\uFEFF') field.Append(c);
            }
            // Keeps a last row that has no trailing line break.
            row.Add(field.ToString());
            if (row.Any(f => f.Length > 0)) rows.Add(row);
            return rows;
        }

        /// <summary>Writes the items in the format the path's extension names.</summary>
        public static void WriteItems(string path, IList<VaultImportItem> items)
        {
            // The { format, items } wrapper puts the list under "items", which is where ReadJson
            // looks.
            string json = JsonConvert.SerializeObject(new { format = "obdavex", items }, Formatting.Indented);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                // Every field is quoted with inner quotes doubled, and null becomes "". The header
                // names are ones ReadCsv's column lists know.
                case ".csv":
                    string Quote(string v) => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\"";
                    File.WriteAllLines(path, new[] { "name,url,username,password,notes,totp" }.Concat(items.Select(i =>
                        string.Join(",", new[] { i.Name, i.Url, i.Username, i.Password, i.Notes, i.Totp }.Select(Quote)))));
                    break;
                case ".txt":
                    // Empty values leave their line out. The labels read back through the "Name"
                    // case and Kind.
                    string Line(string label, string v) => string.IsNullOrEmpty(v) ? null : label + ": " + v.Replace("\r\n", "\n").Replace("\n", "\\n");
                    File.WriteAllText(path, string.Join("\n\n", items.Select(i => string.Join("\n", new[]
                    {
                        Line("Name", i.Name), Line("URL", i.Url), Line("Username", i.Username),
                        Line("Password", i.Password), Line("Notes", i.Notes), Line("TOTP", i.Totp)
                    }.Where(l => l != null)))) + "\n");
                    break;
                case ".zip":
                    // ZipFile.Open in Create mode throws when the file exists, and File.Delete
                    // does nothing when it doesn't.
                    File.Delete(path);
                    // The entry ends in .json, so ReadItems finds it when the ZIP is imported
                    // again.
                    using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                    using (var writer = new StreamWriter(archive.CreateEntry("obdavex-export.json").Open()))
                        writer.Write(json);
                    break;
                // Any other extension, ".json" included, gets the JSON.
                default:
                    File.WriteAllText(path, json);
                    break;
            }
        }
    }
}
