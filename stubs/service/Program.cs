// Stand-in for the account service that HmAccount signs in to and saves computers with. It is not
// that service: a small local server, in memory, with only the calls the program makes. Start it as
//   dotnet run --project stubs/service -- <port> [access token seconds]
// and it listens on 127.0.0.1:<port>.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 5099;
var tokenLife = TimeSpan.FromSeconds(args.Length > 1 ? int.Parse(args[1]) : 300);
var codeLife = TimeSpan.FromMinutes(10);

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var gate = new object();
var requests = new Dictionary<string, SignIn>();
var byAccess = new Dictionary<string, Session>();
var byRefresh = new Dictionary<string, Session>();
var users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // email -> user id
var objects = new ConcurrentDictionary<string, string>();

static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

// Letters a person types: no 0, O, 1, I or L.
static string Letters()
{
    const string abc = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    return new string(Enumerable.Range(0, 8).Select(_ => abc[RandomNumberGenerator.GetInt32(abc.Length)]).ToArray());
}

JsonObject Issue(Session s)
{
    if (s.Refresh.Length > 0) byRefresh.Remove(s.Refresh);
    s.Access = Token(24); s.Refresh = Token(24);
    s.AccessUntil = DateTimeOffset.UtcNow + tokenLife;
    byAccess[s.Access] = s; byRefresh[s.Refresh] = s;
    return new JsonObject
    {
        ["access_token"] = s.Access, ["refresh_token"] = s.Refresh, ["token_type"] = "bearer",
        ["expires_in"] = (long)tokenLife.TotalSeconds, ["expires_at"] = s.AccessUntil.ToUnixTimeSeconds(),
        ["user"] = new JsonObject { ["id"] = s.UserId, ["email"] = s.Email },
    };
}

// The session of a live bearer token, or null.
Session? Bearer(HttpRequest r)
{
    var h = r.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ")) return null;
    lock (gate)
        return byAccess.TryGetValue(h[7..], out var s) && s.AccessUntil > DateTimeOffset.UtcNow ? s : null;
}

// --- the device code -----------------------------------------------------------------------------

app.MapPost("/api/session", async (HttpRequest r) =>
{
    var body = await JsonNode.ParseAsync(r.Body) ?? new JsonObject();
    lock (gate)
    {
        if (r.Query["qr"] == "start")
        {
            var q = new SignIn(Token(8), Letters(), Token(16), DateTimeOffset.UtcNow + codeLife);
            requests[q.Id] = q;
            return Results.Json(new { ok = true, id = q.Id, code = q.Letters, secret = q.Secret });
        }
        if (r.Query["qr"] != "poll") return Results.Json(new { ok = false, error = "unknown call" }, statusCode: 400);
        if (!requests.TryGetValue((string?)body["id"] ?? "", out var p)) return Results.Json(new { ok = false, rule = "no_request" }, statusCode: 404);
        if ((string?)body["secret"] != p.Secret) return Results.Json(new { ok = false, error = "wrong secret" }, statusCode: 403);
        if (p.State == "waiting" && p.Until < DateTimeOffset.UtcNow) p.State = "expired";
        if (p.State != "approved") return Results.Json(new { ok = true, status = p.State == "used" ? "expired" : p.State });
        p.State = "used";
        return Results.Json(new JsonObject { ["ok"] = true, ["status"] = "done", ["session"] = Issue(new Session(p.UserId!, p.Email!)) });
    }
});

// The page a person opens anywhere: the letters and an email, then approve or deny.
app.MapGet("/", (string? qr) => Page(qr ?? "", ""));
app.MapPost("/", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string id = f["qr"].ToString(), letters = f["letters"].ToString().Trim().ToUpperInvariant(), email = f["email"].ToString().Trim();
    lock (gate)
    {
        if (!requests.TryGetValue(id, out var p) || p.State != "waiting" || p.Until < DateTimeOffset.UtcNow)
            return Page(id, "This sign-in is over.");
        if (letters != p.Letters) return Page(id, "Those letters do not match.");
        if (f["decision"] == "deny") { p.State = "denied"; return Page(id, "Denied."); }
        if (!email.Contains('@')) return Page(id, "Type an email.");
        if (!users.TryGetValue(email, out var user)) users[email] = user = Guid.NewGuid().ToString();
        p.State = "approved"; p.UserId = user; p.Email = email;
        return Page(id, "Signed in as " + email + ". You can close this page.");
    }
});

static IResult Page(string id, string said) => Results.Content($$"""
    <!doctype html><html><head><meta name="viewport" content="width=device-width"><title>Sign in</title></head>
    <body style="font-family:sans-serif;max-width:22em;margin:2em auto">
    <h2>Sign in a computer</h2><p>{{System.Net.WebUtility.HtmlEncode(said)}}</p>
    <form method="post"><input type="hidden" name="qr" value="{{System.Net.WebUtility.HtmlEncode(id)}}">
    <p><input name="letters" placeholder="Letters on the computer" autocomplete="off"></p>
    <p><input name="email" type="email" placeholder="Email"></p>
    <p><button name="decision" value="approve">Approve</button> <button name="decision" value="deny">Deny</button></p>
    </form></body></html>
    """, "text/html");

// --- tokens --------------------------------------------------------------------------------------

// A refresh token works once: it is swapped for a new pair.
app.MapPost("/auth/v1/token", async (HttpRequest r) =>
{
    var body = await JsonNode.ParseAsync(r.Body);
    lock (gate)
    {
        if (r.Query["grant_type"] != "refresh_token" || !byRefresh.TryGetValue((string?)body?["refresh_token"] ?? "", out var s))
            return Results.Json(new { error = "invalid_grant", error_description = "Invalid Refresh Token" }, statusCode: 400);
        return Results.Json(Issue(s));
    }
});

app.MapPost("/auth/v1/logout", (HttpRequest r) =>
{
    var s = Bearer(r);
    if (s == null) return Results.StatusCode(401);
    lock (gate) { byAccess.Remove(s.Access); byRefresh.Remove(s.Refresh); }
    return Results.NoContent();
});

// --- storage: <bucket>/users/<user>/..., for that user alone --------------------------------------

IResult? Deny(HttpRequest r, string path, out Session? s)
{
    s = Bearer(r);
    if (s == null) return Results.Json(new { error = "Unauthorized" }, statusCode: 401);
    var parts = path.Split('/');
    return parts.Length > 3 && parts[1] == "users" && parts[2] == s.UserId ? null : Results.Json(new { error = "Forbidden" }, statusCode: 403);
}

app.MapGet("/storage/v1/object/authenticated/{**path}", (HttpRequest r, string path) =>
    Deny(r, path, out _) ?? (objects.TryGetValue(path, out var json) ? Results.Content(json, "application/json") : Results.Json(new { error = "not_found" }, statusCode: 404)));

app.MapPost("/storage/v1/object/{**path}", async (HttpRequest r, string path) =>
{
    if (Deny(r, path, out _) is IResult no) return no;
    var body = await new StreamReader(r.Body).ReadToEndAsync();
    if (objects.ContainsKey(path) && r.Headers["x-upsert"] != "true") return Results.Json(new { error = "Duplicate" }, statusCode: 409);
    objects[path] = body;
    return Results.Json(new { Key = path });
});

app.MapDelete("/storage/v1/object/{**path}", (HttpRequest r, string path) =>
    Deny(r, path, out _) ?? (objects.TryRemove(path, out _) ? Results.Json(new { message = "deleted" }) : Results.Json(new { error = "not_found" }, statusCode: 404)));

app.Run();

sealed record SignIn(string Id, string Letters, string Secret, DateTimeOffset Until)
{
    public string State = "waiting";   // waiting, approved, used, denied, expired
    public string? UserId, Email;
}

sealed record Session(string UserId, string Email)
{
    public string Access = "", Refresh = "";
    public DateTimeOffset AccessUntil;
}
