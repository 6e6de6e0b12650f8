// Stand-in for Dropbox (see the README). Its sign-in page approves at once, for one account;
// the API v2 calls the connector makes keep folders and files in memory and answer as Dropbox
// does: JSON results, 409 with an error summary for missing paths and conflicts, 401 for a bad
// token, 400 for a malformed path.
using System.Text.Json.Nodes;

static class Dropbox
{
    private class Item
    {
        public string Tag, Id, Name, Path, Rev;
        public DateTime Modified;
        public byte[] Content;
    }

    private const string AccountId = "dbid:AAStandInAccount";
    private const int ExpiresIn = 14400;
    private const int PageSize = 100;

    private static readonly object Lock = new();
    private static readonly Dictionary<string, Item> Items = new();
    private static readonly Dictionary<string, (string RedirectUri, bool Offline)> Codes = new();
    private static readonly Dictionary<string, DateTime> AccessTokens = new();
    private static readonly HashSet<string> RefreshTokens = new();
    private static readonly Dictionary<string, MemoryStream> Sessions = new();
    private static readonly Dictionary<string, (List<Item> Entries, int Limit)> Cursors = new();
    private static int _revision;

    public static void Map(WebApplication app)
    {
        app.MapGet("/oauth2/authorize", Authorize);
        app.MapPost("/oauth2/token", Token);
        var api = app.MapGroup("/2").AddEndpointFilter(async (context, next) =>
            IsAuthorized(context.HttpContext.Request) ? await next(context) : Error(401, "invalid_access_token/"));
        api.MapPost("/users/get_current_account", () => Json(new JsonObject
        {
            ["account_id"] = AccountId,
            ["name"] = new JsonObject { ["given_name"] = "Stand-in", ["surname"] = "User", ["familiar_name"] = "Stand-in", ["display_name"] = "Stand-in User", ["abbreviated_name"] = "SU" },
            ["email"] = "user@example.com",
            ["email_verified"] = true,
            ["disabled"] = false,
            ["locale"] = "en",
            ["country"] = "US",
            ["account_type"] = new JsonObject { [".tag"] = "basic" }
        }));
        api.MapPost("/files/list_folder", async (HttpRequest r) => ListFolder(await Body(r)));
        api.MapPost("/files/list_folder/continue", async (HttpRequest r) => Page((string)(await Body(r))?["cursor"]));
        api.MapPost("/files/get_metadata", async (HttpRequest r) => GetMetadata(await Body(r)));
        api.MapPost("/files/create_folder", async (HttpRequest r) => CreateFolder(await Body(r)));
        api.MapPost("/files/delete", async (HttpRequest r) => Delete(await Body(r)));
        api.MapPost("/sharing/get_file_metadata", async (HttpRequest r) => GetFileMetadata(await Body(r)));
        api.MapPost("/files/upload", async (HttpRequest r) => Commit(Arg(r), await Bytes(r)));
        api.MapPost("/files/upload_session/start", async (HttpRequest r) => StartSession(await Bytes(r)));
        api.MapPost("/files/upload_session/append_v2", async (HttpRequest r) => Append(Arg(r)?["cursor"], await Bytes(r), null));
        api.MapPost("/files/upload_session/finish", async (HttpRequest r) =>
        {
            var arg = Arg(r);
            return Append(arg?["cursor"], await Bytes(r), arg?["commit"]);
        });
        api.MapPost("/files/download", (HttpRequest r, HttpResponse response) => Download(Arg(r), response));
    }

    // The sign-in page: approves at once and sends the browser back to the callback.
    private static IResult Authorize(HttpRequest r)
    {
        var redirect = r.Query["redirect_uri"].ToString();
        if (r.Query["response_type"] != "code" || string.IsNullOrEmpty(r.Query["client_id"]) || redirect == "")
            return Results.Text("Invalid authorization request", statusCode: 400);
        var code = NewId();
        lock (Lock)
            Codes[code] = (redirect, r.Query["token_access_type"] == "offline");
        var state = r.Query["state"].ToString();
        return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code + (state == "" ? "" : "&state=" + Uri.EscapeDataString(state)));
    }

    // A code is good once, with the redirect address it was given for; a refresh token always.
    private static async Task<IResult> Token(HttpRequest r)
    {
        var p = r.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        if (r.HasFormContentType)
            foreach (var field in await r.ReadFormAsync())
                p[field.Key] = field.Value.ToString();
        lock (Lock)
        {
            switch (p.GetValueOrDefault("grant_type"))
            {
                case "authorization_code":
                    if (!Codes.Remove(p.GetValueOrDefault("code") ?? "", out var granted) || granted.RedirectUri != p.GetValueOrDefault("redirect_uri"))
                        return Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
                    var answer = NewToken();
                    if (granted.Offline)
                    {
                        var refresh = NewId();
                        RefreshTokens.Add(refresh);
                        answer["refresh_token"] = refresh;
                    }
                    answer["account_id"] = AccountId;
                    return Json(answer);
                case "refresh_token":
                    return RefreshTokens.Contains(p.GetValueOrDefault("refresh_token") ?? "") ? Json(NewToken()) : Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
                default:
                    return Json(new JsonObject { ["error"] = "unsupported_grant_type" }, 400);
            }
        }
    }

    private static JsonObject NewToken()
    {
        var token = NewId();
        AccessTokens[token] = DateTime.UtcNow.AddSeconds(ExpiresIn);
        return new JsonObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = ExpiresIn };
    }

    private static bool IsAuthorized(HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        lock (Lock)
            return header.StartsWith("Bearer ") && AccessTokens.TryGetValue(header.Substring(7), out var expires) && expires > DateTime.UtcNow;
    }

    private static IResult ListFolder(JsonNode arg)
    {
        var path = (string)arg?["path"];
        if (!IsValid(path))
            return BadPath(path);
        lock (Lock)
        {
            var folder = "";
            if (path != "")
            {
                var item = Find(path);
                if (item == null)
                    return Error(409, "path/not_found/");
                if (item.Tag != "folder")
                    return Error(409, "path/not_folder/");
                folder = Key(item.Path);
            }
            var recursive = (bool?)arg["recursive"] ?? false;
            var entries = Items.Values.Where(i => recursive ? Key(i.Path).StartsWith(folder + "/") : Key(Parent(i.Path)) == folder).ToList();
            var cursor = NewId();
            Cursors[cursor] = (entries, (int?)arg["limit"] ?? PageSize);
            return Page(cursor);
        }
    }

    // One page of a listing; has_more tells whether list_folder/continue gives more.
    private static IResult Page(string cursor)
    {
        lock (Lock)
        {
            if (cursor == null || !Cursors.TryGetValue(cursor, out var listing))
                return Error(409, "reset/");
            var page = listing.Entries.Take(listing.Limit).ToList();
            Cursors[cursor] = (listing.Entries.Skip(page.Count).ToList(), listing.Limit);
            return Json(new JsonObject
            {
                ["entries"] = new JsonArray(page.Select(i => (JsonNode)Metadata(i)).ToArray()),
                ["cursor"] = cursor,
                ["has_more"] = listing.Entries.Count > page.Count
            });
        }
    }

    private static IResult GetMetadata(JsonNode arg)
    {
        var path = (string)arg?["path"];
        if (!IsValid(path) || path == "")
            return BadPath(path);
        lock (Lock)
        {
            var item = Find(path);
            return item == null ? Error(409, "path/not_found/") : Json(Metadata(item));
        }
    }

    private static IResult CreateFolder(JsonNode arg)
    {
        var path = (string)arg?["path"];
        if (!IsValid(path) || path == "" || path.StartsWith("id:"))
            return BadPath(path);
        lock (Lock)
        {
            var existing = Find(path);
            if (existing != null)
                return Error(409, "path/conflict/" + existing.Tag + "/");
            if (!MakeFolders(Parent(path)))
                return Error(409, "path/conflict/file/");
            var item = new Item { Tag = "folder", Id = "id:" + NewId(), Name = path.Substring(path.LastIndexOf('/') + 1), Path = path };
            Items[Key(path)] = item;
            return Json(Metadata(item));
        }
    }

    // Deletes a file, or a folder with all it holds, and answers with what was deleted.
    private static IResult Delete(JsonNode arg)
    {
        var path = (string)arg?["path"];
        if (!IsValid(path) || path == "")
            return BadPath(path);
        lock (Lock)
        {
            var item = Find(path);
            if (item == null)
                return Error(409, "path_lookup/not_found/");
            var key = Key(item.Path);
            foreach (var k in Items.Keys.Where(k => k == key || k.StartsWith(key + "/")).ToList())
                Items.Remove(k);
            return Json(Metadata(item));
        }
    }

    private static IResult GetFileMetadata(JsonNode arg)
    {
        lock (Lock)
        {
            var item = Find((string)arg?["file"] ?? "");
            if (item == null)
                return Error(409, "access_error/invalid_file/");
            if (item.Tag != "file")
                return Error(409, "access_error/is_folder/");
            return Json(new JsonObject
            {
                ["name"] = item.Name,
                ["id"] = item.Id,
                ["path_lower"] = Key(item.Path),
                ["path_display"] = item.Path,
                ["preview_url"] = "https://www.dropbox.com/scl/fi/" + item.Id.Substring(3) + "/" + Uri.EscapeDataString(item.Name) + "?dl=0"
            });
        }
    }

    private static IResult StartSession(byte[] content)
    {
        var id = NewId();
        lock (Lock)
            {
            Sessions[id] = new MemoryStream();
            Sessions[id].Write(content);
        }
        return Json(new JsonObject { ["session_id"] = id });
    }

    // Appends to an upload session at the offset it has reached; with a commit it also finishes
    // the session as an upload of everything sent.
    private static IResult Append(JsonNode cursor, byte[] content, JsonNode commit)
    {
        lock (Lock)
        {
            if (!Sessions.TryGetValue((string)cursor?["session_id"] ?? "", out var session))
                return Error(409, "lookup_failed/not_found/");
            if (((long?)cursor["offset"] ?? 0) != session.Length)
                return Json(new JsonObject { ["error_summary"] = "lookup_failed/incorrect_offset/", ["error"] = new JsonObject { [".tag"] = "lookup_failed", ["lookup_failed"] = new JsonObject { [".tag"] = "incorrect_offset", ["correct_offset"] = session.Length } } }, 409);
            session.Write(content);
            if (commit == null)
                return Results.Text("null", "application/json");
            Sessions.Remove((string)cursor["session_id"]);
            return Commit(commit, session.ToArray());
        }
    }

    // Writes a file the way its mode says: add refuses an existing name, overwrite replaces,
    // update replaces only the revision it names. Missing parent folders are made.
    private static IResult Commit(JsonNode commit, byte[] content)
    {
        var path = (string)commit?["path"];
        if (!IsValid(path) || path == "" || path.StartsWith("id:"))
            return BadPath(path);
        var mode = commit["mode"];
        var tag = mode is JsonValue ? (string)mode : (string)mode?[".tag"] ?? "add";
        lock (Lock)
        {
            var existing = Find(path);
            if (existing != null && (existing.Tag == "folder" || tag == "add" || tag == "update" && existing.Rev != (string)mode["update"]))
                return Error(409, "path/conflict/" + existing.Tag + "/");
            if (!MakeFolders(Parent(path)))
                return Error(409, "path/conflict/file/");
            var item = existing ?? new Item { Tag = "file", Id = "id:" + NewId() };
            item.Name = path.Substring(path.LastIndexOf('/') + 1);
            item.Path = path;
            item.Content = content;
            item.Rev = (++_revision).ToString("x9");
            item.Modified = DateTime.UtcNow;
            Items[Key(path)] = item;
            return Json(Metadata(item));
        }
    }

    private static IResult Download(JsonNode arg, HttpResponse response)
    {
        lock (Lock)
        {
            var item = Find((string)arg?["path"] ?? "");
            if (item == null)
                return Error(409, "path/not_found/");
            if (item.Tag != "file")
                return Error(409, "path/not_file/");
            response.Headers["Dropbox-API-Result"] = Metadata(item).ToJsonString();
            return Results.Bytes(item.Content, "application/octet-stream");
        }
    }

    private static JsonObject Metadata(Item item)
    {
        var metadata = new JsonObject { [".tag"] = item.Tag, ["name"] = item.Name, ["path_lower"] = Key(item.Path), ["path_display"] = item.Path, ["id"] = item.Id };
        if (item.Tag == "file")
        {
            metadata["client_modified"] = item.Modified.ToString("yyyy-MM-ddTHH:mm:ssZ");
            metadata["server_modified"] = item.Modified.ToString("yyyy-MM-ddTHH:mm:ssZ");
            metadata["rev"] = item.Rev;
            metadata["size"] = item.Content.Length;
            metadata["is_downloadable"] = true;
        }
        return metadata;
    }

    // Makes each missing folder of a path; false when a file stands in the way.
    private static bool MakeFolders(string path)
    {
        if (path == "")
            return true;
        if (Items.TryGetValue(Key(path), out var item))
            return item.Tag == "folder";
        if (!MakeFolders(Parent(path)))
            return false;
        Items[Key(path)] = new Item { Tag = "folder", Id = "id:" + NewId(), Name = path.Substring(path.LastIndexOf('/') + 1), Path = path };
        return true;
    }

    // Paths are "" (the root), "/a/b" (without a final slash) or "id:...".
    private static bool IsValid(string path)
    {
        return path == "" || path != null && (path.StartsWith("id:") || path.StartsWith('/') && !path.EndsWith('/'));
    }

    private static IResult BadPath(string path)
    {
        return Results.Text($"Error in call to API function: request body: path: '{path}' did not match pattern '(/(.|[\\r\\n])*)?|id:.*'", statusCode: 400);
    }

    private static Item Find(string path)
    {
        return path.StartsWith("id:") ? Items.Values.FirstOrDefault(i => i.Id == path) : Items.GetValueOrDefault(Key(path));
    }

    private static string Key(string path) => path.ToLowerInvariant();

    private static string Parent(string path) => path.Substring(0, Math.Max(path.LastIndexOf('/'), 0));

    private static string NewId() => Guid.NewGuid().ToString("N");

    // E.g. "path/not_found/" gives {"error_summary": "path/not_found/..", "error": {".tag": "path", "path": {".tag": "not_found"}}}.
    private static IResult Error(int status, string summary)
    {
        var tags = summary.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var error = new JsonObject { [".tag"] = tags[^1] };
        for (var i = tags.Length - 2; i >= 0; i--)
            error = new JsonObject { [".tag"] = tags[i], [tags[i]] = error };
        return Json(new JsonObject { ["error_summary"] = summary + "..", ["error"] = error }, status);
    }

    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);

    private static JsonNode Arg(HttpRequest r)
    {
        // Dropbox takes this header in ASCII only, other characters escaped as \uXXXX.
        var text = r.Headers["Dropbox-API-Arg"].ToString();
        if (text.Any(c => c > 127))
            throw new BadHttpRequestException("HTTP header \"Dropbox-API-Arg\": could not decode input as JSON");
        return text == "" ? null : JsonNode.Parse(text);
    }

    private static async Task<JsonNode> Body(HttpRequest r)
    {
        var text = await new StreamReader(r.Body).ReadToEndAsync();
        return text.Trim() == "" ? null : JsonNode.Parse(text);
    }

    private static async Task<byte[]> Bytes(HttpRequest r)
    {
        var buffer = new MemoryStream();
        await r.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
