// Stand-in for the account service that HmAccount signs in to and saves computers with, and for the
// relay and phone page through which phones join this PC's pong court. It is not those services: a
// small local server, in memory, with only the calls the program makes. Start it as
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

// --- the relay: a PC (pc=1) holds its code and its guest codes; a phone joins with one of them ------

var keys = new ConcurrentDictionary<string, (Peer Pc, bool Guest)>();
app.UseWebSockets();

app.Map("/relay", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    string key = ctx.Request.Query["k"].ToString();
    var me = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
    if (ctx.Request.Query["pc"] == "1")
    {
        keys[key] = (me, false);
        await foreach (var m in me.Messages())
        {
            if ((string?)m["type"] == "guest" && (string?)m["code"] is { Length: > 0 } guest) keys[guest] = (me, true);
            else if ((string?)m["type"] == "state")
                foreach (var phone in me.Phones.Values) await phone.Send(m);
        }
        foreach (var k in keys.Where(k => k.Value.Pc == me).Select(k => k.Key).ToList()) keys.TryRemove(k, out _);
        return;
    }

    if (!keys.TryGetValue(key, out var to) || to.Guest != (ctx.Request.Query["g"] == "1"))
    {
        await me.Send(new JsonObject { ["type"] = "error", ["error"] = "no computer with this code" });
        return;
    }
    string id = Token(6);
    to.Pc.Phones[id] = me;
    await me.Send(new JsonObject { ["type"] = "hello", ["id"] = id });
    await foreach (var m in me.Messages())
    {
        var type = (string?)m["type"];
        if (type is not ("join" or "pad" or "leave")) continue;
        var forward = new JsonObject { ["type"] = type, ["id"] = id };
        if (type == "join") forward["name"] = ((string?)m["name"] ?? "").Trim() is { Length: > 0 } name ? name[..Math.Min(name.Length, 20)] : "Phone";
        if (type == "pad") forward["y"] = m["y"]?.DeepClone();
        await to.Pc.Send(forward);
    }
    to.Pc.Phones.TryRemove(id, out _);
    await to.Pc.Send(new JsonObject { ["type"] = "leave", ["id"] = id });
});

// The phone page of PhoneUrl: a name and Join, then a strip whose touch or pointer is the paddle.
app.MapGet("/remote", () => Results.Content(PhonePage(), "text/html"));

app.Run();

static string PhonePage() => """
    <!doctype html><html><head><meta name="viewport" content="width=device-width,user-scalable=no"><title>Pong</title>
    <style>body{font-family:sans-serif;background:#000;color:#fff;margin:0;text-align:center}
    #strip{display:none;height:70vh;margin:1em;background:#222;border-radius:1em;touch-action:none}
    #pad{position:relative;height:18%;background:#fff;border-radius:1em;top:41%}</style></head>
    <body><h3 id="score">Connecting…</h3>
    <p id="ask"><input id="name" placeholder="Your name" maxlength="20"> <button id="join">Join</button></p>
    <div id="strip"><div id="pad"></div></div>
    <script>
    const q = new URLSearchParams(location.search), $ = id => document.getElementById(id);
    const ws = new WebSocket((location.protocol == 'https:' ? 'wss://' : 'ws://') + location.host + '/relay?k=' +
      encodeURIComponent(q.get('k') || '') + (q.get('g') == '1' ? '&g=1' : ''));
    const send = m => ws.readyState == 1 && ws.send(JSON.stringify(m));
    ws.onmessage = e => {
      const m = JSON.parse(e.data), s = m.state;
      if (m.type == 'error') $('score').textContent = m.error;
      if (m.type == 'hello') $('score').textContent = 'Type a name and join';
      if (m.type != 'state') return;
      $('score').textContent = !s.running ? 'The court is closed' :
        (s.names[0] || '…') + '  ' + s.score[0] + ' : ' + s.score[1] + '  ' + (s.names[1] || '…') + (s.phase == 'waiting' ? ' (waiting)' : '');
    };
    ws.onclose = () => $('score').textContent = 'Disconnected';
    $('join').onclick = () => { send({ type: 'join', name: $('name').value }); $('ask').style.display = 'none'; $('strip').style.display = 'block'; };
    const move = e => {
      const r = $('strip').getBoundingClientRect(), y = Math.min(1, Math.max(0, (e.clientY - r.top) / r.height));
      $('pad').style.top = (y * 82) + '%';
      send({ type: 'pad', y });
    };
    $('strip').onpointermove = move; $('strip').onpointerdown = move;
    </script></body></html>
    """;

sealed record SignIn(string Id, string Letters, string Secret, DateTimeOffset Until)
{
    public string State = "waiting";   // waiting, approved, used, denied, expired
    public string? UserId, Email;
}

// One WebSocket: JSON text in, and JSON text out one message at a time.
sealed class Peer(System.Net.WebSockets.WebSocket ws)
{
    readonly SemaphoreSlim _sending = new(1, 1);
    public readonly ConcurrentDictionary<string, Peer> Phones = new();

    public async Task Send(JsonNode m)
    {
        await _sending.WaitAsync();
        try { await ws.SendAsync(System.Text.Encoding.UTF8.GetBytes(m.ToJsonString()), System.Net.WebSockets.WebSocketMessageType.Text, true, default); }
        catch { }
        finally { _sending.Release(); }
    }

    public async IAsyncEnumerable<JsonObject> Messages()
    {
        var buffer = new byte[8192];
        var text = new MemoryStream();
        while (true)
        {
            System.Net.WebSockets.WebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(buffer, default); } catch { yield break; }
            if (r.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) yield break;
            text.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            JsonObject? m = null;
            try { m = JsonNode.Parse(text.ToArray()) as JsonObject; } catch { }
            text.SetLength(0);
            if (m != null) yield return m;
        }
    }
}

sealed record Session(string UserId, string Email)
{
    public string Access = "", Refresh = "";
    public DateTimeOffset AccessUntil;
}
