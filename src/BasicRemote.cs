using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;

namespace BasicRemote
{
    // The little status-strip menu, black, end to end. WinForms draws a white
    // margin and a grey hover by itself, so this paints the whole strip dark
    // instead of asking every one of those constants one at a time.
    internal sealed class BlackMenuColors : Forms.ProfessionalColorTable
    {
        static readonly Drawing.Color Black = Drawing.Color.Black;
        static readonly Drawing.Color Hover = Drawing.Color.FromArgb(38, 38, 38);
        static readonly Drawing.Color Line = Drawing.Color.FromArgb(51, 51, 51);

        public override Drawing.Color ToolStripDropDownBackground => Black;
        public override Drawing.Color ImageMarginGradientBegin => Black;
        public override Drawing.Color ImageMarginGradientMiddle => Black;
        public override Drawing.Color ImageMarginGradientEnd => Black;
        public override Drawing.Color MenuBorder => Line;
        public override Drawing.Color MenuItemBorder => Hover;
        public override Drawing.Color MenuItemSelected => Hover;
        public override Drawing.Color MenuItemSelectedGradientBegin => Hover;
        public override Drawing.Color MenuItemSelectedGradientEnd => Hover;
        public override Drawing.Color MenuItemPressedGradientBegin => Hover;
        public override Drawing.Color MenuItemPressedGradientEnd => Hover;
        public override Drawing.Color SeparatorDark => Line;
        public override Drawing.Color SeparatorLight => Black;
        public override Drawing.Color CheckBackground => Black;
        public override Drawing.Color CheckSelectedBackground => Hover;
        public override Drawing.Color CheckPressedBackground => Hover;
    }

    // Settings live in a folder of their own under AppData. Set
    // BASICREMOTE_PROFILE and a second copy lives apart from the first: its own
    // folder, its own ini. It is read once, not per call.
    internal sealed class ConfigManager
    {
        public static readonly string Profile = Environment.GetEnvironmentVariable("BASICREMOTE_PROFILE") ?? "";
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BasicRemote" + (Profile.Length > 0 ? "-" + Profile : ""));
        static readonly string FilePath = Path.Combine(Dir, "config.ini");

        // A code is 16 characters with no 0, no 1, no O, no I and no L, so
        // reading it back to somebody over the phone cannot mistake one for
        // the other.
        const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        public string Code { get; set; } = "";
        public double Speed { get; set; } = 1.0;
        public bool Halo { get; set; } = true;
        public string PhoneUrl { get; set; } = "https://remote.example/remote";
        public string ComputerId { get; set; } = "";   // names this PC in the account's computer list
        internal PongSettings Pong { get; } = new PongSettings();
        public bool IsNew { get; private set; }

        public static ConfigManager Load()
        {
            // IsNew is decided before anything is read or written, so it stays true on a first
            // start even though the ini is written at the end of this method.
            var cfg = new ConfigManager { IsNew = !File.Exists(FilePath) };
            try
            {
                if (File.Exists(FilePath))
                {
                    var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // A key is everything before the first '=', trimmed; the value may itself hold
                    // '='. A line whose first character is '=' or that has none is skipped, and a
                    // repeated key keeps its last value.
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        int eq = raw.IndexOf('=');
                        if (eq > 0)
                            kv[raw.Substring(0, eq).Trim()] = raw.Substring(eq + 1).Trim();
                    }
                    // A stored code that is not exactly 16 characters from the alphabet is ignored
                    // here and replaced with a new one further down.
                    if (kv.TryGetValue("Code", out var c) && IsCode(c)) cfg.Code = c;
                    // Parsed with the invariant culture so "1.5" reads the same on a machine whose
                    // decimal mark is a comma. Zero or a negative value keeps the default of 1.0.
                    if (kv.TryGetValue("Speed", out var s) &&
                        double.TryParse(s, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var sp) && sp > 0)
                        cfg.Speed = sp;
                    // Any value other than "0", even an empty one, turns the halo on.
                    if (kv.TryGetValue("Halo", out var h)) cfg.Halo = h != "0";
                    // Only a well-formed absolute address is taken, and never one
                    // on .vercel.app; anything else keeps the default.
                    if (kv.TryGetValue("PhoneUrl", out var url) &&
                        Uri.IsWellFormedUriString(url, UriKind.Absolute) && !url.Contains(".vercel.app"))
                        cfg.PhoneUrl = url;
                    // The pong knobs.
                    if (kv.TryGetValue("PongPaddle", out var pp) &&
                        double.TryParse(pp, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var ppx))
                        cfg.Pong.PaddleSize = ppx;
                    if (kv.TryGetValue("PongVolume", out var vv) &&
                        double.TryParse(vv, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var vvx))
                        cfg.Pong.Volume = vvx;
                    if (kv.TryGetValue("PongSpeed", out var bs) &&
                        double.TryParse(bs, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var bsx))
                        cfg.Pong.BallSpeed = bsx;
                    if (kv.TryGetValue("PongWin", out var wn) &&
                        int.TryParse(wn, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var wnx))
                        cfg.Pong.WinScore = wnx;
                    if (kv.TryGetValue("PongMouse", out var pm)) cfg.Pong.PlayWithMouse = pm != "0";
                    // A name, not a code, so only its length is checked. Kept
                    // across starts so the account's list of computers does not
                    // grow one entry a launch.
                    if (kv.TryGetValue("ComputerId", out var cid) &&
                        cid.Length >= 8 && cid.Length <= 40) cfg.ComputerId = cid;
                }
            }
            catch { }

            // A code or computer id made up here is written out at once.
            bool minted = false;
            // A malformed or missing code and an empty computer id are both repaired here, and
            // only a change causes a write, so a normal start leaves the file alone.
            if (!IsCode(cfg.Code)) { cfg.Code = NewCode(); minted = true; }
            // Twelve lowercase characters taken from a fresh code, e.g. "WXXV32XFABCDHRKH" gives
            // "wxxv32xfabcd", which passes the 8 to 40 length check on the next load.
            if (cfg.ComputerId.Length == 0) { cfg.ComputerId = NewCode().ToLowerInvariant()[..12]; minted = true; }
            if (minted) cfg.Save();
            return cfg;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Every key is written each time, with numbers in the invariant culture so Load
                // can parse them back. "0.##" keeps at most two decimals, so 1.257 is stored as
                // "1.26".
                File.WriteAllLines(FilePath, new[] { "Code=" + Code,
                                                     "Speed=" + Speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                                                     "Halo=" + (Halo ? "1" : "0"),
                                                     "PhoneUrl=" + PhoneUrl,
                                                     "PongPaddle=" + Pong.PaddleSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                                                     "PongVolume=" + Pong.Volume.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                                                     "PongSpeed=" + Pong.BallSpeed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                                                     "PongWin=" + Pong.WinScore.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                     "PongMouse=" + (Pong.PlayWithMouse ? "1" : "0"),
                                                     "ComputerId=" + ComputerId });
            }
            catch { }
        }

        // Drawn from a cryptographic generator, one character at a time.
        public static string NewCode()
        {
            var chars = new char[16];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = Alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alphabet.Length)];
            return new string(chars);
        }

        /// <summary>
        /// A null string fails the pattern, so this returns false rather than throwing.
        /// </summary>
        public static bool IsCode(string s) =>
            s is { Length: 16 } && s.All(ch => Alphabet.IndexOf(ch) >= 0);

        // "WXXV32XFABCDHRKH" is not a thing to read down the phone. In groups of
        // four, which is how every authenticator app already does it.
        public static string Pretty(string code) =>
            string.Join("-", code[0..4], code[4..8], code[8..12], code[12..]);

        public string LinkFor() =>
            PhoneUrl + (PhoneUrl.Contains('?') ? "&" : "?") + "k=" + Code;

        // The same link for a guest code, marked with g=1 after the code.
        public string GuestLinkFor(string guestCode) =>
            PhoneUrl + (PhoneUrl.Contains('?') ? "&" : "?") + "k=" + guestCode + "&g=1";
    }


    // --- TorroLix account: optional, saving only ---------------------------
    //
    // A computer in an account can be saved there under a name, so a fresh install
    // can be handed the code instead of read one over the phone. Nothing here
    // changes how BasicRemote pairs: the local code stays the whole permission
    // model.
    //
    // The sign-in is a device code: this asks the server for a short letter code
    // and a page the user opens anywhere, then waits. They type the letters in,
    // sign in, and this gets back a session it can refresh on its own.
    //
    // Each computer is one JSON file in the account's storage, written with the
    // account's own token:
    //
    //   POST   /auth/v1/token?grant_type=refresh_token  {refresh_token}
    //   POST   /storage/v1/object/<bucket>/users/<user>/basicremote/computers/<id>.json
    //   GET    /storage/v1/object/authenticated/<same path>
    //   DELETE /storage/v1/object/<same path>
    //
    // Tokens live in account.json in the settings folder, beside config.ini.
    internal sealed class HmAccount
    {
        // This client has no page to inherit an origin from, so it is named once here.
        // BASICREMOTE_ACCOUNT_APP and BASICREMOTE_ACCOUNT_URL point them elsewhere.
        public static readonly string App = Environment.GetEnvironmentVariable("BASICREMOTE_ACCOUNT_APP") is { Length: > 0 } app ? app.TrimEnd('/') : "https://app.torrolix.example";
        public static readonly string Url = Environment.GetEnvironmentVariable("BASICREMOTE_ACCOUNT_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://YOUR_PROJECT.supabase.co";
        public const string Anon = "YOUR_SUPABASE_PUBLISHABLE_KEY";
        public const string Bucket = "calvitor-drive";

        static readonly string FilePath = Path.Combine(ConfigManager.Dir, "account.json");
        // One client for every call.
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        string _access = "";
        string _refreshToken = "";
        long _expiresAt;
        readonly SemaphoreSlim _refresh = new SemaphoreSlim(1, 1);

        public string UserId { get; private set; } = "";
        public string Email { get; private set; } = "";
        public bool SignedIn => _refreshToken.Length > 0 && UserId.Length > 0;
        public string LastError { get; private set; } = "";
        public event Action Changed;

        public static HmAccount Load()
        {
            var a = new HmAccount();
            try
            {
                if (File.Exists(FilePath))
                {
                    var n = JsonNode.Parse(File.ReadAllText(FilePath));
                    // Each field falls back to empty or zero on its own, so a file missing one key
                    // still loads the rest. A file that fails to parse leaves the account signed
                    // out.
                    a._access = (string)n["access_token"] ?? "";
                    a._refreshToken = (string)n["refresh_token"] ?? "";
                    a._expiresAt = (long?)n["expires_at"] ?? 0;
                    a.UserId = (string)n["user_id"] ?? "";
                    a.Email = (string)n["email"] ?? "";
                }
            }
            catch { }
            return a;
        }

        void Save()
        {
            try
            {
                Directory.CreateDirectory(ConfigManager.Dir);
                // Written to a side file and then moved over the real one, so a crash mid-write
                // cannot leave account.json half written.
                var tmp = FilePath + ".tmp";
                var n = new JsonObject
                {
                    ["access_token"] = _access, ["refresh_token"] = _refreshToken,
                    ["expires_at"] = _expiresAt, ["user_id"] = UserId, ["email"] = Email,
                };
                File.WriteAllText(tmp, n.ToJsonString());
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception e) { LastError = e.Message; }
        }

        void Apply(JsonNode s)
        {
            _access = (string)s["access_token"] ?? "";
            // A reply without a refresh token keeps the current one rather than blanking it, which
            // would sign the account out.
            var rt = (string)s["refresh_token"];
            if (!string.IsNullOrEmpty(rt)) _refreshToken = rt;
            // A session without an absolute expiry (some refresh replies) gets
            // one from expires_in, or this would think the token is good for ever.
            var exp = (long?)s["expires_at"] ?? 0;
            // Falls back to one hour when neither field is present, e.g. expires_in 3600 at time T
            // gives an expiry of T + 3600.
            if (exp == 0) exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ((long?)s["expires_in"] ?? 3600);
            _expiresAt = exp;
            if (s["user"] is JsonNode u)
            {
                // A missing id or email keeps the value already held.
                UserId = (string)u["id"] ?? UserId;
                Email = (string)u["email"] ?? Email;
            }
        }

        // --- device code ----------------------------------------------------

        static async Task<JsonNode> QrCall(string op, object body)
        {
            // The User-Agent says which machine asked; it authorises nothing,
            // and the site's own token check is the one that matters.
            using var req = new HttpRequestMessage(HttpMethod.Post, App + "/api/session?qr=" + op)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            req.Headers.TryAddWithoutValidation("User-Agent", "BasicRemote on Windows (" + Environment.MachineName + ")");
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            JsonNode n = null;
            try { n = JsonNode.Parse(text); } catch { }
            // A reply that is not JSON, such as an error page, is turned into an exception
            // carrying the status code. A JSON reply is returned whatever its status.
            if (n == null) throw new Exception("TorroLix answered " + (int)res.StatusCode);
            // The status is added to the reply so callers can see it alongside the server's own
            // fields.
            n["http"] = (int)res.StatusCode;
            return n;
        }

        // Starts a sign-in: the letters to type in and the page to type them on.
        public static async Task<QrRequest> StartAsync()
        {
            var j = await QrCall("start", new { });
            var id = (string)j["id"] ?? "";
            var letters = (string)j["code"] ?? "";
            var secret = (string)j["secret"] ?? "";
            // A start without an id or secret cannot be polled, so it is treated as a failure even
            // when ok is true.
            if (j["ok"]?.GetValue<bool>() != true || id.Length == 0 || secret.Length == 0)
                throw new Exception("TorroLix could not start a sign-in: " +
                    ((string)j["error"] ?? (string)j["rule"] ?? "no answer"));
            return new QrRequest(id, letters, App + "/?qr=" + id, secret);
        }

        // 'waiting' until a person signs in. Whether the code has expired is
        // the server's answer, not this machine's clock.
        public async Task<string> PollAsync(QrRequest request)
        {
            var j = await QrCall("poll", new { id = request.Id, secret = request.Secret });

            var status = (string)j["status"] ?? "";
            if (j["ok"]?.GetValue<bool>() == true && status == "waiting") return "waiting";
            if (j["ok"]?.GetValue<bool>() == true && status == "denied") return "denied";
            // Only a done reply carrying a non-empty access token is taken as a sign-in; a done
            // reply without one falls through to the exception at the end.
            if (j["ok"]?.GetValue<bool>() == true && status == "done" && j["session"] is JsonNode s && (string)s["access_token"] is { Length: > 0 })
            {
                Apply(s);
                // The session must carry both a refresh token and a user id, or the account would
                // not count as signed in.
                if (!SignedIn) throw new Exception("TorroLix said yes but sent no account");
                Save();
                Changed?.Invoke();
                return "done";
            }
            // A code that ran out, or one that already did its one job: the request ends.
            if (j["ok"]?.GetValue<bool>() == true && (status == "expired" || status == "used")) return "expired";
            // A request the server no longer knows is treated as expired, not as an error.
            if ((string)j["rule"] == "no_request") return "expired";

            throw new Exception("TorroLix: " + ((string)j["error"] ?? (string)j["rule"] ?? "no answer"));
        }

        // --- tokens ---------------------------------------------------------

        // A fresh access token, or null when there is none. A refresh token is
        // single-use, so two callers must not redeem the same one: whoever gets
        // the semaphore second uses the token it just got. force is for a 401,
        // when the token looked good by the clock but the server refused it.
        public async Task<string> TokenAsync(bool force = false)
        {
            if (!SignedIn) return null;
            // The token is reused only while more than 120 seconds remain, so it cannot run out
            // during a call made with it.
            if (!force && _access.Length > 0 && _expiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > 120) return _access;

            await _refresh.WaitAsync();
            try
            {
                // Checked again under the lock: a caller that waited may find the token already
                // renewed by the one before it.
                if (!force && _access.Length > 0 && _expiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > 120)
                    return _access;
                using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/auth/v1/token?grant_type=refresh_token")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { refresh_token = _refreshToken }), Encoding.UTF8, "application/json"),
                };
                req.Headers.Add("apikey", Anon);
                HttpResponseMessage res;
                try { res = await Http.SendAsync(req); }
                catch (Exception e) { LastError = "offline: " + e.Message; return null; }   // network down: keep the token and try again
                using (res)
                {
                    var text = await res.Content.ReadAsStringAsync();
                    if (res.IsSuccessStatusCode)
                    {
                        Apply(JsonNode.Parse(text));
                        Save();
                        return _access;
                    }
                    // The body is cut to 160 characters so LastError stays short.
                    LastError = "refresh " + (int)res.StatusCode + ": " + (text.Length > 160 ? text[..160] : text);
                    // Only these statuses forget the account; any other failure, such as a 5xx,
                    // keeps the tokens for another try.
                    if ((int)res.StatusCode is 400 or 401 or 403)
                    {
                        // Revoked, or the account was deleted. Forget it.
                        Forget();
                        Changed?.Invoke();
                    }
                    return null;
                }
            }
            finally { _refresh.Release(); }
        }

        void Forget()
        {
            _access = _refreshToken = "";
            _expiresAt = 0;
            UserId = Email = "";
            try { File.Delete(FilePath); } catch { }
        }

        // Removes this computer's file as well as the local token. It has to
        // use the token that is about to be thrown away -- there is nothing
        // left to call it with afterwards.
        public async Task SignOutAsync(string computerId)
        {
            // The computer's file is removed first, while the token still works; a failure there
            // does not stop the sign-out.
            try { await RemoveComputerAsync(computerId); } catch { }
            try
            {
                var token = await TokenAsync();
                if (token != null)
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/auth/v1/logout?scope=local");
                    req.Headers.Add("apikey", Anon);
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using var _ = await Http.SendAsync(req);
                }
            }
            catch { }
            // The local session is dropped whether or not the server-side logout succeeded.
            Forget();
            Changed?.Invoke();
        }

        // One file per computer under the account's own paths; writes are upserts.
        string ComputerPath(string computerId) => Bucket + "/users/" + UserId + "/basicremote/computers/" + computerId + ".json";

        /// <summary>
        /// Takes a factory because a request message cannot be sent twice; a fresh one is built for
        /// the retry.
        /// </summary>
        async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> make)
        {
            var token = await TokenAsync();
            // Null means no token could be had; callers treat that as failure.
            if (token == null) return null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var req = make();
                req.Headers.Add("apikey", Anon);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var res = await Http.SendAsync(req);
                // A 401 on the first try forces one refresh and one retry. The second answer is
                // returned whatever it is, so there are at most two sends.
                if (res.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt == 1) return res;
                res.Dispose();
                token = await TokenAsync(force: true);
                if (token == null) return null;
            }
            return null;
        }

        // Saves only the things that name and find this machine: its id, name,
        // code, version and when it was last seen.
        public async Task<bool> SaveComputerAsync(string computerId, string name, string code, string version)
        {
            if (!SignedIn) return false;
            var body = new JsonObject
            {
                ["id"] = computerId,
                ["name"] = name,
                ["code"] = code,
                ["os"] = "windows",
                ["version"] = version,
                ["seenAt"] = DateTimeOffset.UtcNow.ToString("o"),
            }.ToJsonString();

            using (var res = await Send(() => new HttpRequestMessage(HttpMethod.Post, Url + "/storage/v1/object/" + ComputerPath(computerId))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
                Headers = { { "x-upsert", "true" }, { "cache-control", "no-cache" } },
            }))
            {
                if (res == null) return false;
                if (!res.IsSuccessStatusCode)
                {
                    LastError = "save " + (int)res.StatusCode + ": " + await res.Content.ReadAsStringAsync();
                    return false;
                }
            }
            // Read it back rather than trust the 200, so the caller can say the
            // account really has this code and not merely that one was sent.
            // Through the authenticated route, with the same token.
            using (var back = await Send(() => new HttpRequestMessage(HttpMethod.Get, Url + "/storage/v1/object/authenticated/" + ComputerPath(computerId) + "?t=" + DateTime.UtcNow.Ticks)))
            {
                if (back == null || !back.IsSuccessStatusCode)
                {
                    LastError = "read back " + (back == null ? "failed" : ((int)back.StatusCode).ToString());
                    return false;
                }
                // True only when the stored code equals the one just sent; a body that is not JSON
                // counts as false.
                try { return (string)JsonNode.Parse(await back.Content.ReadAsStringAsync())?["code"] == code; }
                catch { return false; }
            }
        }

        public async Task RemoveComputerAsync(string computerId)
        {
            // Signed out there is no token to call with, so nothing is sent.
            if (!SignedIn) return;
            using var _ = await Send(() => new HttpRequestMessage(HttpMethod.Delete, Url + "/storage/v1/object/" + ComputerPath(computerId)));
        }

        public sealed record QrRequest(string Id, string Letters, string Link, string Secret);
    }
}
