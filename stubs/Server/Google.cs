// Stand-in for Google's ClientLogin and Documents List API, version 3 (see the README). ClientLogin
// signs in the one account of the settings Google:Email and Google:Password (by default
// user@example.com, secret) and answers 403 BadAuthentication to any other; the folder,
// folder-contents and everything feeds, an entry by its id, folder creation, deletion and the
// resumable upload keep documents and folders in memory and answer with Atom entries that carry
// gd:resourceId and an edit link; 401 without a token it gave, 404 for an entry it doesn't hold.
using System.Xml.Linq;

static class Google
{
    private class Item
    {
        public string ResourceId, Title, Parent, Kind;
        public byte[] Content;
    }

    private class Session
    {
        public string Title, Parent, Kind;
        public long Length;
        public MemoryStream Content = new();
    }

    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace GData = "http://schemas.google.com/g/2005";
    private const string KindScheme = "http://schemas.google.com/g/2005#kind";
    private const string Docs = "http://schemas.google.com/docs/2007#";
    private const string Full = "/feeds/default/private/full";

    private static readonly object Lock = new();
    private static readonly Dictionary<string, Item> Items = new();
    private static readonly HashSet<string> Tokens = new();
    private static readonly Dictionary<string, Session> Sessions = new();

    public static void Map(WebApplication app)
    {
        var email = app.Configuration["Google:Email"] ?? "user@example.com";
        var password = app.Configuration["Google:Password"] ?? "secret";
        app.MapPost("/accounts/ClientLogin", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            if (!string.Equals(form["Email"], email, StringComparison.OrdinalIgnoreCase) || form["Passwd"] != password)
                return Results.Text("Error=BadAuthentication\n", statusCode: 403);
            var token = NewId();
            lock (Lock)
                Tokens.Add(token);
            return Results.Text($"SID={NewId()}\nLSID={NewId()}\nAuth={token}\n");
        });
        var feeds = app.MapGroup("/feeds").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            lock (Lock)
                if (!header.StartsWith("GoogleLogin auth=") || !Tokens.Contains(header.Substring(17)))
                    return Results.Text("Token invalid", statusCode: 401);
            return await next(context);
        });
        feeds.MapGet("/default/private/full/-/folder", () => Feed(i => i.Kind == "folder"));
        feeds.MapGet("/default/private/full", (HttpRequest r) => Feed(i => i.Kind != "folder" || r.Query["showfolders"] == "true"));
        feeds.MapGet("/default/private/full/{id}/contents", (string id) => IsFolder(id) ? Feed(i => i.Parent == id) : NotFound());
        feeds.MapGet("/default/private/full/{id}", (string id) => { lock (Lock) return Items.TryGetValue(id, out var item) ? Atomic(Entry(item)) : NotFound(); });
        feeds.MapDelete("/default/private/full/{id}", (string id) => { lock (Lock) return Items.Remove(id) ? Results.Ok() : NotFound(); });
        feeds.MapPost("/default/private/full", (HttpRequest r) => CreateFolder(r, null));
        feeds.MapPost("/default/private/full/{id}/contents", (HttpRequest r, string id) => CreateFolder(r, id));
        feeds.MapPost("/upload/create-session/default/private/full", (HttpRequest r) => CreateSession(r, null));
        feeds.MapPost("/upload/create-session/default/private/full/{id}/contents", (HttpRequest r, string id) => CreateSession(r, id));
        feeds.MapPut("/upload/session/{id}", Upload);
    }

    private static IResult Feed(Func<Item, bool> which)
    {
        lock (Lock)
            return Atomic(new XElement(Atom + "feed", new XElement(Atom + "title", "Available Documents"),
                Items.Values.Where(which).Select(Entry).ToList()));
    }

    // A POST of an entry of the folder kind makes a folder, at the top or in the folder named.
    private static async Task<IResult> CreateFolder(HttpRequest r, string parent)
    {
        var entry = await XElement.LoadAsync(r.Body, LoadOptions.None, default);
        var kind = (string)entry.Elements(Atom + "category").FirstOrDefault(c => (string)c.Attribute("scheme") == KindScheme)?.Attribute("term");
        if (kind != Docs + "folder")
            return Results.Text("Only folders are made without content", statusCode: 400);
        lock (Lock)
        {
            if (parent != null && !IsFolder(parent))
                return NotFound();
            var item = new Item { ResourceId = "folder:" + NewId(), Title = (string)entry.Element(Atom + "title"), Parent = parent, Kind = "folder" };
            Items[item.ResourceId] = item;
            return Atomic(Entry(item), 201);
        }
    }

    // Opens an upload of the entry posted into the folder named; its address is the Location.
    private static async Task<IResult> CreateSession(HttpRequest r, string parent)
    {
        var entry = await XElement.LoadAsync(r.Body, LoadOptions.None, default);
        if (!long.TryParse(r.Headers["X-Upload-Content-Length"], out var length))
            return Results.Text("X-Upload-Content-Length missing", statusCode: 400);
        var id = NewId();
        lock (Lock)
        {
            if (parent != null && !IsFolder(parent))
                return NotFound();
            Sessions[id] = new Session { Title = (string)entry.Element(Atom + "title"), Parent = parent, Length = length, Kind = r.Headers["X-Upload-Content-Type"] == "application/pdf" ? "pdf" : "file" };
        }
        r.HttpContext.Response.Headers.Location = $"{r.Scheme}://{r.Host}/feeds/upload/session/{id}";
        return Results.Ok();
    }

    // Takes the chunk that starts where the upload stands ("bytes first-last/length", or
    // "bytes */0" for no content; 400 for another start); 308 with the range held until the last,
    // which makes the document and answers with its entry.
    private static async Task<IResult> Upload(HttpRequest r, string id)
    {
        var chunk = new MemoryStream();
        await r.Body.CopyToAsync(chunk);
        var range = r.Headers.ContentRange.ToString();
        lock (Lock)
        {
            if (!Sessions.TryGetValue(id, out var session))
                return NotFound();
            var first = long.TryParse(range.Split(' ', '-').ElementAtOrDefault(1), out var given) ? given : 0;
            if (first != session.Content.Length)
                return Results.Text("Invalid Content-Range", statusCode: 400);
            session.Content.Write(chunk.ToArray());
            if (session.Content.Length < session.Length)
            {
                r.HttpContext.Response.Headers["Range"] = $"bytes=0-{session.Content.Length - 1}";
                return Results.StatusCode(308);
            }
            Sessions.Remove(id);
            var item = new Item { ResourceId = session.Kind + ":" + NewId(), Title = session.Title, Parent = session.Parent, Kind = session.Kind, Content = session.Content.ToArray() };
            Items[item.ResourceId] = item;
            return Atomic(Entry(item), 201);
        }
    }

    private static XElement Entry(Item item)
    {
        return new XElement(Atom + "entry",
            new XElement(Atom + "id", "https://docs.google.com/feeds/id/" + item.ResourceId),
            new XElement(Atom + "title", item.Title),
            new XElement(Atom + "category", new XAttribute("scheme", KindScheme), new XAttribute("term", Docs + item.Kind), new XAttribute("label", item.Kind)),
            new XElement(GData + "resourceId", item.ResourceId),
            new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", "https://docs.google.com" + Full + "/" + Uri.EscapeDataString(item.ResourceId))),
            item.Parent == null ? null : new XElement(Atom + "link", new XAttribute("rel", Docs + "parent"), new XAttribute("href", "https://docs.google.com" + Full + "/" + Uri.EscapeDataString(item.Parent))));
    }

    private static bool IsFolder(string id) => Items.TryGetValue(id, out var item) && item.Kind == "folder";

    private static IResult NotFound() => Results.Text("Not Found", statusCode: 404);

    private static IResult Atomic(XElement atom, int status = 200)
    {
        atom.SetAttributeValue(XNamespace.Xmlns + "gd", GData);
        return Results.Text(atom.ToString(), "application/atom+xml", statusCode: status);
    }

    private static string NewId() => Guid.NewGuid().ToString("N");
}
