// Stand-in for Google's OAuth 2 sign-in and the Drive API v3 calls of the Google Drive connector
// (see the README). Its sign-in page approves at once, for one account; its drive holds the top
// folder and the folders Inbox and Inbox/Invoices, whose ids the files call names, and answers
// as Drive does: JSON, 404 for an unknown id, 401 for a bad token.
using System.Text.Json.Nodes;

static class GoogleDrive
{
    private record Item(string Id, string Name, string Parent);

    private const string PermissionId = "00000000000000000001";
    private const int ExpiresIn = 3600;

    private static readonly object Lock = new();
    private static readonly Dictionary<string, Item> Items = new[]
    {
        new Item("0AStandInRootFolder", "My Drive", null),
        new Item("1StandInInbox", "Inbox", "0AStandInRootFolder"),
        new Item("1StandInInvoices", "Invoices", "1StandInInbox")
    }.ToDictionary(i => i.Id);
    private static readonly Dictionary<string, (string ClientId, string RedirectUri, bool Offline)> Codes = new();
    private static readonly Dictionary<string, DateTime> AccessTokens = new();
    private static readonly HashSet<string> RefreshTokens = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/o/oauth2/v2/auth", Authorize);
        app.MapPost("/token", Token);
        var api = app.MapGroup("/drive/v3").AddEndpointFilter(async (context, next) =>
            IsAuthorized(context.HttpContext.Request) ? await next(context) : Error(401, "Invalid Credentials"));
        api.MapGet("/about", () => Json(new JsonObject
        {
            ["user"] = new JsonObject { ["kind"] = "drive#user", ["displayName"] = "Stand-in User", ["emailAddress"] = "user@example.com", ["permissionId"] = PermissionId, ["me"] = true }
        }));
        api.MapGet("/files/{id}", GetFile);
    }

    // The sign-in page: approves at once and sends the browser back to the callback.
    private static IResult Authorize(HttpRequest r)
    {
        var redirect = r.Query["redirect_uri"].ToString();
        var client = r.Query["client_id"].ToString();
        if (r.Query["response_type"] != "code" || client == "" || redirect == "" || r.Query["scope"] == "")
            return Results.Text("Invalid authorization request", statusCode: 400);
        var code = "4/" + Guid.NewGuid().ToString("N");
        lock (Lock)
            Codes[code] = (client, redirect, r.Query["access_type"] == "offline");
        var state = r.Query["state"].ToString();
        return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code) + (state == "" ? "" : "&state=" + Uri.EscapeDataString(state)));
    }

    // A code is good once, for the client and redirect address it was given to; a refresh token always.
    private static async Task<IResult> Token(HttpRequest r)
    {
        if (!r.HasFormContentType)
            return Json(new JsonObject { ["error"] = "invalid_request" }, 400);
        var p = (await r.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
        lock (Lock)
        {
            switch (p.GetValueOrDefault("grant_type"))
            {
                case "authorization_code":
                    if (!Codes.Remove(p.GetValueOrDefault("code") ?? "", out var granted) || granted.ClientId != p.GetValueOrDefault("client_id") || granted.RedirectUri != p.GetValueOrDefault("redirect_uri"))
                        return Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
                    var answer = NewToken();
                    if (granted.Offline)
                    {
                        var refresh = "1//" + Guid.NewGuid().ToString("N");
                        RefreshTokens.Add(refresh);
                        answer["refresh_token"] = refresh;
                    }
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
        var token = "ya29." + Guid.NewGuid().ToString("N");
        AccessTokens[token] = DateTime.UtcNow.AddSeconds(ExpiresIn);
        return new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = ExpiresIn, ["scope"] = "https://www.googleapis.com/auth/drive" };
    }

    private static bool IsAuthorized(HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        lock (Lock)
            return header.StartsWith("Bearer ") && AccessTokens.TryGetValue(header.Substring(7), out var expires) && expires > DateTime.UtcNow;
    }

    // "root" names the top folder; the top folder has no parents.
    private static IResult GetFile(string id)
    {
        var item = id == "root" ? Items.Values.First(i => i.Parent == null) : Items.GetValueOrDefault(id);
        if (item == null)
            return Error(404, "File not found: " + id + ".");
        var file = new JsonObject { ["kind"] = "drive#file", ["id"] = item.Id, ["name"] = item.Name, ["mimeType"] = "application/vnd.google-apps.folder" };
        if (item.Parent != null)
            file["parents"] = new JsonArray(item.Parent);
        return Json(file);
    }

    private static IResult Error(int status, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message } }, status);

    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
}
