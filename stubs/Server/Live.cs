// Stand-in for Live Connect (SkyDrive; see the README). Its sign-in page approves at once, for one
// account; the REST API v5.0 calls the connector makes keep folders, albums and files in memory
// and answer as Live does: indented JSON, items listed under "data", 401 for a missing or bad
// access token, 404 for an unknown id, 400 with an error code for a bad request or a name taken.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Live
{
    private class Item
    {
        public string Id, Name, Type, ParentId;
        public DateTime Created, Updated;
        public byte[] Content;
    }

    private const string Cid = "5a0e0c3b7f1d2e94";
    private const string UserName = "Stand-in User";
    private const int ExpiresIn = 3600;
    private const string Root = "folder." + Cid;

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly object Lock = new();
    private static readonly Dictionary<string, Item> Items = new() { [Root] = new Item { Id = Root, Name = "SkyDrive", Type = "folder", Created = DateTime.UtcNow, Updated = DateTime.UtcNow } };
    private static readonly Dictionary<string, string> Codes = new();
    private static readonly Dictionary<string, DateTime> AccessTokens = new();
    private static int _resource = 100;

    public static void Map(WebApplication app)
    {
        app.MapGet("/oauth20_authorize.srf", Authorize);
        app.MapPost("/oauth20_token.srf", Token);
        app.MapMethods("/v5.0/{**path}", new[] { "GET", "POST", "PUT" }, Api);
    }

    // The sign-in page: approves at once and sends the browser back to the callback with a code.
    private static IResult Authorize(HttpRequest r)
    {
        var redirect = r.Query["redirect_uri"].ToString();
        if (r.Query["response_type"] != "code" || string.IsNullOrEmpty(r.Query["client_id"]) || redirect == "")
            return Results.Text("The provided request must include a 'response_type', 'client_id' and 'redirect_uri' input parameter.", statusCode: 400);
        var code = Guid.NewGuid().ToString();
        lock (Lock)
            Codes[code] = redirect;
        return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code);
    }

    // A code is good once, with the redirect address it was given for.
    private static async Task<IResult> Token(HttpRequest r)
    {
        var form = r.HasFormContentType ? await r.ReadFormAsync() : null;
        string Field(string name) => form?[name].ToString() ?? "";
        if (Field("grant_type") != "authorization_code")
            return Json(new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = "The provided value for the input parameter 'grant_type' is not valid." }, 400);
        if (Field("client_id") == "" || Field("client_secret") == "")
            return Json(new JsonObject { ["error"] = "invalid_client", ["error_description"] = "The client does not exist." }, 400);
        lock (Lock)
        {
            if (!Codes.Remove(Field("code"), out var redirect) || redirect != Field("redirect_uri"))
                return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The provided value for the 'code' parameter is not valid." }, 400);
            var token = Guid.NewGuid().ToString("N");
            AccessTokens[token] = DateTime.UtcNow.AddSeconds(ExpiresIn);
            return Json(new JsonObject { ["token_type"] = "bearer", ["expires_in"] = ExpiresIn, ["scope"] = "wl.skydrive_update", ["access_token"] = token, ["user_id"] = Cid });
        }
    }

    // Everything under /v5.0/: "me", an item ("me/skydrive" is the root folder), "<item>/files"
    // to list a folder, POST to a folder to make a folder or album in it, PUT
    // "<folder>/files/<name>" to upload a file (a file of that name is overwritten).
    private static async Task<IResult> Api(HttpRequest r, string path)
    {
        var token = r.Query["access_token"].ToString();
        var header = r.Headers.Authorization.ToString();
        if (token == "" && header.StartsWith("Bearer "))
            token = header.Substring(7);
        if (token == "")
            return Error(401, "request_token_missing", "The request doesn't include an access token.");
        lock (Lock)
            if (!AccessTokens.TryGetValue(token, out var expires) || expires <= DateTime.UtcNow)
                return Error(401, "request_token_invalid", "The access token isn't valid.");

        if (r.Method == "PUT")
        {
            var at = path.LastIndexOf("/files/", StringComparison.Ordinal);
            return at < 0 ? Error(400, "request_url_invalid", "The URL contains the path '" + path + "', which isn't supported.")
                : Upload(path.Substring(0, at), path.Substring(at + 7), await Bytes(r));
        }
        if (r.Method == "POST")
            return Create(path, await Body(r));
        if (path == "me")
            return Json(new JsonObject { ["id"] = Cid, ["name"] = UserName, ["first_name"] = "Stand-in", ["last_name"] = "User", ["gender"] = null, ["locale"] = "en_US" });
        lock (Lock)
        {
            var list = path.EndsWith("/files");
            var item = Find(list ? path.Substring(0, path.Length - 6) : path);
            if (item == null || list && item.Type != "folder" && item.Type != "album")
                return NotFound(path);
            if (!list)
                return Json(Metadata(item, r));
            var data = Items.Values.Where(i => i.ParentId == item.Id).OrderBy(i => i.Created).Select(i => (JsonNode)Metadata(i, r));
            return Json(new JsonObject { ["data"] = new JsonArray(data.ToArray()) });
        }
    }

    private static IResult Create(string path, JsonNode body)
    {
        var name = (string)body?["name"];
        var type = (string)body?["type"] ?? "folder";
        if (string.IsNullOrWhiteSpace(name) || type != "folder" && type != "album")
            return Error(400, "request_body_invalid", "The input parameter 'name' or 'type' is missing or isn't valid.");
        lock (Lock)
        {
            var parent = Find(path);
            if (parent == null || parent.Type != "folder" && parent.Type != "album")
                return NotFound(path);
            if (Child(parent, name) != null)
                return Error(400, "resource_already_exists", $"The resource couldn't be created because a resource named '{name}' already exists.");
            var item = Add(parent, "folder", name, type, null);
            return Json(new JsonObject { ["id"] = item.Id, ["name"] = item.Name, ["parent_id"] = item.ParentId, ["type"] = item.Type, ["created_time"] = Time(item.Created) }, 201);
        }
    }

    private static IResult Upload(string path, string name, byte[] content)
    {
        lock (Lock)
        {
            var parent = Find(path);
            if (parent == null || parent.Type != "folder" && parent.Type != "album")
                return NotFound(path);
            var item = Child(parent, name);
            if (item != null && item.Type != "file")
                return Error(400, "resource_already_exists", $"The resource couldn't be created because a resource named '{name}' already exists.");
            var status = item == null ? 201 : 200;
            item ??= Add(parent, "file", name, "file", content);
            item.Content = content;
            item.Updated = DateTime.UtcNow;
            return Json(new JsonObject { ["id"] = item.Id, ["name"] = item.Name }, status);
        }
    }

    private static Item Add(Item parent, string kind, string name, string type, byte[] content)
    {
        var now = DateTime.UtcNow;
        var item = new Item { Id = $"{kind}.{Cid}.{Cid.ToUpperInvariant()}!{++_resource}", Name = name, Type = type, ParentId = parent.Id, Created = now, Updated = now, Content = content };
        Items[item.Id] = item;
        parent.Updated = now;
        return item;
    }

    private static Item Find(string id) => Items.GetValueOrDefault(id == "me/skydrive" ? Root : id);

    private static Item Child(Item parent, string name) =>
        Items.Values.FirstOrDefault(i => i.ParentId == parent.Id && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

    private static JsonObject Metadata(Item item, HttpRequest r)
    {
        var metadata = new JsonObject
        {
            ["id"] = item.Id,
            ["from"] = new JsonObject { ["name"] = UserName, ["id"] = Cid },
            ["name"] = item.Name,
            ["description"] = "",
            ["parent_id"] = item.ParentId,
            ["type"] = item.Type,
            ["created_time"] = Time(item.Created),
            ["updated_time"] = Time(item.Updated)
        };
        if (item.Content == null)
        {
            metadata["count"] = Items.Values.Count(i => i.ParentId == item.Id);
            metadata["upload_location"] = $"{r.Scheme}://{r.Host}/v5.0/{item.Id}/files/";
        }
        else
            metadata["size"] = item.Content.Length;
        return metadata;
    }

    private static string Time(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss") + "+0000";

    private static IResult NotFound(string path) => Error(404, "resource_not_found", $"The resource '{path}' doesn't exist.");

    private static IResult Error(int status, string code, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(Indented), "application/json; charset=UTF-8", statusCode: status);

    private static async Task<JsonNode> Body(HttpRequest r)
    {
        var text = await new StreamReader(r.Body).ReadToEndAsync();
        try
        {
            return text.Trim() == "" ? null : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<byte[]> Bytes(HttpRequest r)
    {
        var buffer = new MemoryStream();
        await r.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
