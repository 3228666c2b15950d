// Stand-in for the Brivaza server, used for running and testing here. It is not the real server:
// plain, in memory, loopback only, and every answer is computed from what the clients sent and
// what the admin endpoints below set up.
//
// Start:  dotnet stubs/server/bin/Release/net10.0/BrivazaServer.dll --port N
//   HTTP and websockets on 127.0.0.1:N, the UDP reflector on UDP 127.0.0.1:N (--port 0 picks a free
//   port; the first line printed is "Brivaza server stand-in listening on http://127.0.0.1:N").
//
// What the client calls (errors are {"error": "sentence"} with a 4xx status; "Bearer" is the
// account token from login):
//   ws  /ws/agent                 hello {info, id, key, hw, enroll, code, team} -> welcome {id, key
//                                 (new identities only), org {id, name, policy}, policy, team}, or
//                                 error {code: bad_identity|replaced|bad_enroll, message}. Later from
//                                 the server: session, support-result, present-ok/-fail/-state/-end,
//                                 config {policy}, team {team}, detached, and what /stand-in/.../send
//                                 passes on. From the agent: support-request, message, status, present,
//                                 present-stop, session-refused; anything else is kept as a result.
//   ws  /ws/relay?sid=&role=viewer|device&token=   {"t":"peer"} to both once both are in, then every
//                                 frame forwarded untouched; when one leaves the other is closed.
//   UDP FLK1...                   -> "FLK2 ip:port" (the sender's address, from byte 5)
//   POST /api/connect             {deviceId | meeting, name, client, viewerPub, hw} (+Bearer) ->
//                                 {sid, token, p2p}; the device gets session {sid, token, kind, viewer,
//                                 org, perms, trusted, meeting, p2p}
//   GET  /api/trial?hw=&device=   (+Bearer) -> {covered, used, limit, account {email, name, team, plan,
//                                 status} | null}; 401 for a token the server does not know
//   GET  /api/devices             Bearer -> {devices: [{id, name, hostname, os, osUser, online}]}
//   GET  /api/addressbook         Bearer -> {entries: [{deviceId, alias, folder, online}]}
//   POST /api/auth/login          {email, password} -> {token, mfaRequired}
//   POST /api/auth/mfa            {code} + Bearer (the login token) -> {ok}
//   POST /api/auth/register       {name, company, email, password} -> {ok, verificationPending}
//   POST /api/auth/logout         Bearer -> {ok}
//   GET  /api/update?channel=     -> {latest: {version, sha256, size} | null}
//   GET  /api/download/agent?channel=   the update file
//
// Admin (what a web console would set up; JSON in, JSON out):
//   POST /stand-in/account        {email, password, name, company, org, plan, status, covered, verified,
//                                 mfaCode, mfaSecret (base32, TOTP), perms [..], devices [ids]}
//   POST /stand-in/org            {id (to change one), name, policy {..}, team {name, text, color, logo,
//                                 phone, email, url, requests}, covered, enroll, code, teamKey} -> the
//                                 org; enroll, code and teamKey are made up when not given. Online
//                                 members get config {policy} and team {team}.
//   POST /stand-in/addressbook    {email, deviceId, alias, folder}
//   POST /stand-in/meeting        {title, key, code} -> {code, key, title} (key and code made up)
//   POST /stand-in/meeting/end    {code, reason}: present-end to the presenter, its sessions closed
//   GET  /stand-in/meetings       [{code, key, title, presenter, viewers}]
//   POST /stand-in/agents/{id}/send     any message object, passed to the agent as it is
//                                 (message {from, body}, install-access {token, team, by}, update-now,
//                                 updates {op, ids}, ...)
//   POST /stand-in/agents/{id}/detach   out of its org: detached, then team {team: null}
//   GET  /stand-in/agents         [{id, name, hostname, os, osUser, version, mode, hw, online, org,
//                                 customer}]
//   GET  /stand-in/agents/{id}    the same plus what it sent: status, requests, chat, results
//   GET  /stand-in/sessions       [{sid, deviceId, kind, viewer, meeting, viewerIn, deviceIn}]
//   POST /stand-in/end            {sid, reason}: closes both ends with reason "ended_by_..."
//                                 (default ended_by_admin)
//   POST /stand-in/update?version=&channel=stable&sha256=   body: the file; sha256 only to override
//   GET|POST /stand-in/config     {p2p (UDP port offered, 0 = none; default the reflector's),
//                                 trialLimit (0 = no limit, default), trialUsed with hw (or every hw
//                                 seen), verifyEmail} -> the config and trial use per hw

using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

int port = 5080;
for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--port") port = int.Parse(args[++i]);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);   // update files may be large
var app = builder.Build();
app.Urls.Add("http://127.0.0.1:" + port);
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
var S = new State();

app.Map("/ws/agent", S.Agent);
app.Map("/ws/relay", S.Relay);
app.MapPost("/api/connect", S.Connect);
app.MapGet("/api/trial", S.Trial);
app.MapGet("/api/devices", S.Devices);
app.MapGet("/api/addressbook", S.AddressBook);
app.MapPost("/api/auth/login", S.Login);
app.MapPost("/api/auth/mfa", S.Mfa);
app.MapPost("/api/auth/register", S.Register);
app.MapPost("/api/auth/logout", S.Logout);
app.MapGet("/api/update", S.Update);
app.MapGet("/api/download/agent", S.Download);
app.MapPost("/stand-in/account", S.SetAccount);
app.MapPost("/stand-in/org", S.SetOrg);
app.MapPost("/stand-in/addressbook", S.SetAddressBook);
app.MapPost("/stand-in/meeting", S.SetMeeting);
app.MapPost("/stand-in/meeting/end", S.EndMeeting);
app.MapGet("/stand-in/meetings", S.Meetings);
app.MapPost("/stand-in/agents/{id}/send", S.SendToAgent);
app.MapPost("/stand-in/agents/{id}/detach", S.Detach);
app.MapGet("/stand-in/agents", S.Agents);
app.MapGet("/stand-in/agents/{id}", S.AgentInfo);
app.MapGet("/stand-in/sessions", S.Sessions);
app.MapPost("/stand-in/end", S.EndSession);
app.MapPost("/stand-in/update", S.SetUpdate);
app.MapGet("/stand-in/config", S.Config);
app.MapPost("/stand-in/config", S.Config);

await app.StartAsync();
port = new Uri(app.Urls.First()).Port;
S.P2p = port;
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
_ = Task.Run(async () =>
{
    // The reflector: tells a DirectLink the address its packet came from.
    while (true)
    {
        try
        {
            var r = await udp.ReceiveAsync();
            if (r.Buffer.Length < 4 || Encoding.ASCII.GetString(r.Buffer, 0, 4) != "FLK1") continue;
            var reply = Encoding.ASCII.GetBytes("FLK2 " + r.RemoteEndPoint);
            await udp.SendAsync(reply, reply.Length, r.RemoteEndPoint);
        }
        catch (SocketException) { }
    }
});
Console.WriteLine("Brivaza server stand-in listening on http://127.0.0.1:" + port + " (UDP reflector on the same port)");
await app.WaitForShutdownAsync();

sealed class Device
{
    public string Id, Key, Hw;
    public JsonObject Info = new JsonObject();
    public Org Org;
    public bool Customer;
    public Conn Link;
    public List<JsonNode> Status = new(), Requests = new(), Chat = new(), Results = new();
}

sealed class Org
{
    public string Id, Name, Enroll, Code, TeamKey;
    public JsonObject Policy = new JsonObject(), Team = new JsonObject();
    public bool Covered;
}

sealed class Account
{
    public string Email, Password, Name, Company, Org, Plan, Status, MfaCode, MfaSecret;
    public bool Covered, Verified = true;
    public JsonArray Perms;
    public HashSet<string> Devices = new();
    public List<JsonObject> Book = new();
}

sealed class Session
{
    public string Sid, DeviceId, ViewerToken, DeviceToken, Kind, ViewerName, Meeting;
    public Conn Viewer, Device;
    public bool Watching;   // counted among the meeting's viewers
    public readonly TaskCompletionSource<bool> Paired = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

sealed class Meeting
{
    public string Code, Key, Title;
    public Device Presenter;
    public List<string> Viewers = new();
}

// One websocket; sends are one at a time.
sealed class Conn
{
    public readonly WebSocket Ws;
    readonly SemaphoreSlim _lock = new(1, 1);
    public Conn(WebSocket ws) { Ws = ws; }

    public async Task<bool> Send(ArraySegment<byte> data, WebSocketMessageType type, bool end)
    {
        await _lock.WaitAsync();
        try
        {
            if (Ws.State != WebSocketState.Open && Ws.State != WebSocketState.CloseReceived) return false;
            await Ws.SendAsync(data, type, end, CancellationToken.None);
            return true;
        }
        catch { return false; }
        finally { _lock.Release(); }
    }

    public Task<bool> Send(JsonNode o) => Send(Encoding.UTF8.GetBytes(o.ToJsonString()), WebSocketMessageType.Text, true);

    public async Task Close(string reason)
    {
        // A send stuck on a peer that reads nothing is not waited for long.
        if (await _lock.WaitAsync(2000))
        {
            try
            {
                if (Ws.State == WebSocketState.Open || Ws.State == WebSocketState.CloseReceived)
                    using (var t = new CancellationTokenSource(2000))
                        await Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, t.Token);
            }
            catch { }
            finally { _lock.Release(); }
        }
        _ = Task.Delay(3000).ContinueWith(_ => { try { Ws.Abort(); } catch { } });
    }
}

sealed class State
{
    readonly object G = new();
    readonly Dictionary<string, Device> _devices = new();
    readonly Dictionary<string, Org> _orgs = new();
    readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _tokens = new(), _pending = new();   // token -> email
    readonly Dictionary<string, Session> _sessions = new();
    readonly Dictionary<string, Meeting> _meetings = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, int> _trialUsed = new();
    readonly Dictionary<string, (string Version, string Sha256, byte[] File)> _updates = new();
    int _requestNumber, _orgNumber;
    int _trialLimit;
    bool _verifyEmail;
    public int P2p;

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Token(int n) => RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", n);
    static IResult J(JsonNode o, int status = 200) => Results.Text(o.ToJsonString(), "application/json", Encoding.UTF8, status);
    static IResult Error(int status, string text) => J(new JsonObject { ["error"] = text }, status);

    static string Str(JsonObject o, string k) => o?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static bool? Bool(JsonObject o, string k) => o?[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    static int? Int(JsonObject o, string k) => o?[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;

    static async Task<JsonObject> Body(HttpRequest q)
    {
        try { return await JsonNode.ParseAsync(q.Body) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    static string Bearer(HttpRequest q)
    {
        string h = q.Headers.Authorization;
        return h != null && h.StartsWith("Bearer ") ? h.Substring(7).Trim() : null;
    }

    // The signed-in account; bad is true when a token was sent that the server does not know.
    Account Auth(HttpRequest q, out bool bad)
    {
        var t = Bearer(q); bad = false;
        if (string.IsNullOrEmpty(t)) return null;
        lock (G)
            if (_tokens.TryGetValue(t, out var email) && _accounts.TryGetValue(email, out var a)) return a;
        bad = true;
        return null;
    }

    // ---- the agent link

    public async Task Agent(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var c = new Conn(await ctx.WebSockets.AcceptWebSocketAsync());
        Device dev = null;
        var buf = new byte[65536];
        try
        {
            while (true)
            {
                var text = await ReadText(c.Ws, buf);
                if (text == null) break;
                JsonObject m;
                try { m = JsonNode.Parse(text) as JsonObject; } catch { continue; }
                if (m == null) continue;
                if (dev == null)
                {
                    if (Str(m, "t") != "hello") continue;
                    dev = await Hello(c, m);
                    if (dev == null) break;
                }
                else await FromAgent(dev, c, m);
            }
        }
        catch { }
        lock (G) if (dev != null && dev.Link == c) dev.Link = null;
        await c.Close("");
    }

    static async Task<string> ReadText(WebSocket ws, byte[] buf)
    {
        var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length) : "";
        }
    }

    async Task<Device> Hello(Conn c, JsonObject m)
    {
        string id = Str(m, "id"), key = Str(m, "key"), enroll = Str(m, "enroll"), code = Str(m, "code"), teamKey = Str(m, "team");
        Device dev;
        Conn old = null;
        bool fresh = false, badEnroll = false;
        JsonObject welcome;
        lock (G)
        {
            if (id != null && key != null && _devices.TryGetValue(id, out dev))
            {
                if (dev.Key != key) dev = null;
            }
            else if (id != null && key != null && id.Length == 9 && id.All(char.IsDigit))
                // An identity from before this stand-in started is taken as it is.
                _devices[id] = dev = new Device { Id = id, Key = key };
            else
            {
                do id = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString(); while (_devices.ContainsKey(id));
                _devices[id] = dev = new Device { Id = id, Key = Token(32) };
                fresh = true;
            }
            if (dev != null)
            {
                old = dev.Link; dev.Link = c;
                dev.Info = m["info"] as JsonObject ?? new JsonObject(); m.Remove("info");
                dev.Hw = Str(m, "hw") ?? dev.Hw;
                if (enroll != null || code != null)
                {
                    var org = _orgs.Values.FirstOrDefault(o => (enroll != null && o.Enroll == enroll) || (code != null && string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase)));
                    if (org != null) { dev.Org = org; dev.Customer = false; }
                    else badEnroll = true;
                }
                if (teamKey != null)
                {
                    var org = _orgs.Values.FirstOrDefault(o => o.TeamKey == teamKey);
                    if (org != null) { dev.Org = org; dev.Customer = true; }
                }
            }
            welcome = dev == null ? null : Welcome(dev, fresh);
        }
        if (dev == null)
        {
            await c.Send(new JsonObject { ["t"] = "error", ["code"] = "bad_identity", ["message"] = "This ID is known with another key." });
            return null;
        }
        if (old != null && old != c)
        {
            await old.Send(new JsonObject { ["t"] = "error", ["code"] = "replaced", ["message"] = "This ID connected from another place." });
            await old.Close("replaced");
        }
        if (badEnroll) await c.Send(new JsonObject { ["t"] = "error", ["code"] = "bad_enroll", ["message"] = "That enrolment token or code is not valid." });
        await c.Send(welcome);
        return dev;
    }

    JsonObject Welcome(Device d, bool fresh)
    {
        var w = new JsonObject { ["t"] = "welcome", ["id"] = d.Id };
        if (fresh) w["key"] = d.Key;
        if (d.Org != null)
        {
            w["org"] = new JsonObject { ["id"] = d.Org.Id, ["name"] = d.Org.Name, ["policy"] = d.Org.Policy.DeepClone() };
            w["policy"] = d.Org.Policy.DeepClone();
            w["team"] = TeamOf(d);
        }
        return w;
    }

    static JsonObject TeamOf(Device d)
    {
        if (d.Org == null) return null;
        var t = (JsonObject)d.Org.Team.DeepClone();
        t["name"] ??= d.Org.Name;
        t["requests"] ??= false;
        t["customer"] = d.Customer;
        return t;
    }

    async Task FromAgent(Device dev, Conn c, JsonObject m)
    {
        var t = Str(m, "t");
        m["at"] = Now;
        if (t == "support-request")
        {
            JsonObject answer;
            lock (G)
            {
                if (dev.Org == null || Bool(dev.Org.Team, "requests") != true)
                    answer = new JsonObject { ["ok"] = false, ["number"] = 0, ["error"] = "Support requests are not switched on for this computer." };
                else if ((Str(m, "text") ?? "").Trim().Length == 0)
                    answer = new JsonObject { ["ok"] = false, ["number"] = 0, ["error"] = "Please describe the problem." };
                else
                {
                    m["number"] = ++_requestNumber;
                    dev.Requests.Add(m);
                    answer = new JsonObject { ["ok"] = true, ["number"] = _requestNumber, ["error"] = null };
                }
            }
            answer["t"] = "support-result";
            await c.Send(answer);
        }
        else if (t == "message") lock (G) dev.Chat.Add(m);
        else if (t == "status") lock (G) dev.Status.Add(m);
        else if (t == "present") await Present(dev, c, (Str(m, "key") ?? "").Trim());
        else if (t == "present-stop")
        {
            lock (G) foreach (var mt in _meetings.Values) if (mt.Presenter == dev) mt.Presenter = null;
        }
        else if (t == "session-refused")
        {
            Session s;
            lock (G) { _sessions.TryGetValue(Str(m, "sid") ?? "", out s); dev.Results.Add(m); }
            if (s != null && s.DeviceId == dev.Id) await End(s, "session_refused");
        }
        else lock (G) dev.Results.Add(m);
    }

    async Task Present(Device dev, Conn c, string key)
    {
        JsonObject answer;
        Meeting mt;
        lock (G)
        {
            mt = _meetings.Values.FirstOrDefault(x => x.Key == key);
            if (mt == null) answer = new JsonObject { ["t"] = "present-fail", ["error"] = "That presenter key is not valid." };
            else if (mt.Presenter != null && mt.Presenter != dev && mt.Presenter.Link != null)
                answer = new JsonObject { ["t"] = "present-fail", ["error"] = "Someone else is presenting in this meeting." };
            else
            {
                foreach (var x in _meetings.Values) if (x.Presenter == dev) x.Presenter = null;
                mt.Presenter = dev;
                answer = new JsonObject { ["t"] = "present-ok", ["code"] = mt.Code, ["title"] = mt.Title };
            }
        }
        await c.Send(answer);
        if (Str(answer, "t") == "present-ok") await PresentState(mt);
    }

    async Task PresentState(Meeting mt)
    {
        Conn c; JsonObject o;
        lock (G)
        {
            c = mt.Presenter?.Link;
            o = new JsonObject { ["t"] = "present-state", ["viewers"] = new JsonArray(mt.Viewers.Select(v => (JsonNode)v).ToArray()) };
        }
        if (c != null) await c.Send(o);
    }

    // ---- sessions and the relay

    public async Task<IResult> Connect(HttpRequest q)
    {
        var b = await Body(q);
        var acct = Auth(q, out _);
        string deviceId = Str(b, "deviceId"), code = Str(b, "meeting"), hw = Str(b, "hw") ?? "", name = Str(b, "name") ?? "Someone";
        Device dev;
        Session s;
        JsonObject msg;
        Conn link;
        lock (G)
        {
            Meeting mt = null;
            if (code != null)
            {
                if (!_meetings.TryGetValue(code.Trim(), out mt)) return Error(404, "No meeting has this code.");
                dev = mt.Presenter;
                if (dev?.Link == null) return Error(404, "The presenter has not started yet.");
            }
            else
            {
                if (deviceId == null || !_devices.TryGetValue(deviceId, out dev)) return Error(404, "No computer has this ID.");
                if (dev.Link == null) return Error(404, "This computer is not online right now.");
                if (!Covered(acct, hw, null))
                {
                    _trialUsed.TryGetValue(hw, out var used);
                    if (_trialLimit > 0 && used >= _trialLimit) return Error(402, "Your free trial is used up. A subscription is needed to connect.");
                    _trialUsed[hw] = used + 1;
                }
            }
            string sid;
            do sid = Token(16); while (_sessions.ContainsKey(sid));
            s = new Session { Sid = sid, DeviceId = dev.Id, ViewerToken = Token(32), DeviceToken = Token(32),
                Kind = mt != null ? "meeting" : "remote", ViewerName = name, Meeting = mt?.Code };
            _sessions[sid] = s;
            // trusted: the viewer's account belongs to the organisation this computer is enrolled in.
            var viewerOrg = acct?.Org == null ? null : _orgs.GetValueOrDefault(acct.Org);
            msg = new JsonObject
            {
                ["t"] = "session", ["sid"] = s.Sid, ["token"] = s.DeviceToken, ["kind"] = s.Kind, ["viewer"] = name,
                ["org"] = viewerOrg?.Name, ["perms"] = acct?.Perms?.DeepClone(), ["trusted"] = viewerOrg != null && viewerOrg == dev.Org,
                ["meeting"] = s.Meeting, ["p2p"] = P2p,
            };
            link = dev.Link;
        }
        if (link == null || !await link.Send(msg))
        {
            lock (G) _sessions.Remove(s.Sid);
            return Error(404, "This computer is not online right now.");
        }
        return J(new JsonObject { ["sid"] = s.Sid, ["token"] = s.ViewerToken, ["p2p"] = P2p });
    }

    public async Task Relay(HttpContext ctx)
    {
        string sid = ctx.Request.Query["sid"], role = ctx.Request.Query["role"], token = ctx.Request.Query["token"];
        Session s;
        lock (G)
        {
            _sessions.TryGetValue(sid ?? "", out s);
            bool ok = s != null && ctx.WebSockets.IsWebSocketRequest &&
                (role == "viewer" ? s.Viewer == null && token == s.ViewerToken : role == "device" && s.Device == null && token == s.DeviceToken);
            if (!ok) s = null;
        }
        if (s == null) { ctx.Response.StatusCode = 403; return; }
        var c = new Conn(await ctx.WebSockets.AcceptWebSocketAsync());
        bool both;
        Meeting mt = null;
        lock (G)
        {
            if (role == "viewer") s.Viewer = c; else s.Device = c;
            both = s.Viewer != null && s.Device != null && _sessions.ContainsKey(s.Sid);
            if (role == "viewer" && s.Meeting != null && _meetings.TryGetValue(s.Meeting, out mt)) { mt.Viewers.Add(s.ViewerName); s.Watching = true; }
        }
        if (mt != null) await PresentState(mt);
        if (both)
        {
            // Both get "peer" before either side's frames are forwarded.
            var peer = new JsonObject { ["t"] = "peer" };
            await s.Viewer.Send(peer);
            await s.Device.Send(peer);
            s.Paired.TrySetResult(true);
        }
        else if (await Task.WhenAny(s.Paired.Task, Task.Delay(60000)) != s.Paired.Task) await End(s, "peer_timeout");
        if (!await s.Paired.Task) { await WaitClosed(c); return; }

        var other = role == "viewer" ? s.Device : s.Viewer;
        var buf = new byte[65536];
        string reason = "peer_left";
        while (true)
        {
            WebSocketReceiveResult r;
            try { r = await c.Ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None); }
            catch { break; }
            if (r.MessageType == WebSocketMessageType.Close) { if (!string.IsNullOrEmpty(r.CloseStatusDescription)) reason = r.CloseStatusDescription; break; }
            await other.Send(new ArraySegment<byte>(buf, 0, r.Count), r.MessageType, r.EndOfMessage);
        }
        await End(s, reason);
    }

    // A closed side's handler lingers until its close echo, so its socket is not cut short.
    static async Task WaitClosed(Conn c)
    {
        var buf = new byte[4096];
        try { while (c.Ws.State == WebSocketState.CloseSent || c.Ws.State == WebSocketState.Open) if ((await c.Ws.ReceiveAsync(buf, CancellationToken.None)).MessageType == WebSocketMessageType.Close) break; }
        catch { }
    }

    async Task End(Session s, string reason)
    {
        Meeting mt = null;
        lock (G)
        {
            if (!_sessions.Remove(s.Sid)) return;
            if (s.Watching && _meetings.TryGetValue(s.Meeting, out mt)) mt.Viewers.Remove(s.ViewerName);
        }
        s.Paired.TrySetResult(false);
        if (s.Viewer != null) await s.Viewer.Close(reason);
        if (s.Device != null) await s.Device.Close(reason);
        if (mt != null) await PresentState(mt);
    }

    // ---- account, trial, saved computers

    bool Covered(Account a, string hw, string deviceId)
    {
        // Your plan, or your organisation's plan (the org of this computer or of your account).
        if (a != null && (a.Covered || (a.Org != null && _orgs.TryGetValue(a.Org, out var o) && o.Covered))) return true;
        return _devices.Values.Any(d => d.Org != null && d.Org.Covered && ((hw != "" && d.Hw == hw) || d.Id == deviceId));
    }

    public IResult Trial(HttpRequest q)
    {
        var a = Auth(q, out var bad);
        if (bad) return Error(401, "Please sign in again.");
        string hw = q.Query["hw"].ToString(), device = q.Query["device"];
        lock (G)
        {
            // A signed-in check from a computer makes it one of the account's own computers.
            if (a != null && device != null && _devices.ContainsKey(device)) a.Devices.Add(device);
            bool covered = Covered(a, hw, device);
            _trialUsed.TryGetValue(hw, out var used);
            return J(new JsonObject
            {
                ["covered"] = covered, ["used"] = used, ["limit"] = _trialLimit,
                ["account"] = a == null ? null : new JsonObject
                {
                    ["email"] = a.Email, ["name"] = a.Name, ["team"] = (a.Org != null && _orgs.TryGetValue(a.Org, out var o) ? o.Name : null) ?? a.Company,
                    ["plan"] = a.Plan, ["status"] = a.Status ?? (covered ? "active" : "trial"),
                },
            });
        }
    }

    public IResult Devices(HttpRequest q)
    {
        var a = Auth(q, out _);
        if (a == null) return Error(401, "Please sign in.");
        lock (G)
            return J(new JsonObject { ["devices"] = new JsonArray(a.Devices.Where(_devices.ContainsKey).Select(id =>
            {
                var d = _devices[id];
                return (JsonNode)new JsonObject { ["id"] = d.Id, ["name"] = Str(d.Info, "name"), ["hostname"] = Str(d.Info, "hostname"),
                    ["os"] = Str(d.Info, "os"), ["osUser"] = Str(d.Info, "osUser"), ["online"] = d.Link != null };
            }).ToArray()) });
    }

    public IResult AddressBook(HttpRequest q)
    {
        var a = Auth(q, out _);
        if (a == null) return Error(401, "Please sign in.");
        lock (G)
            return J(new JsonObject { ["entries"] = new JsonArray(a.Book.Select(e =>
            {
                var o = (JsonObject)e.DeepClone();
                o["online"] = _devices.TryGetValue(Str(e, "deviceId") ?? "", out var d) && d.Link != null;
                return (JsonNode)o;
            }).ToArray()) });
    }

    public async Task<IResult> Login(HttpRequest q)
    {
        var b = await Body(q);
        lock (G)
        {
            if (!_accounts.TryGetValue(Str(b, "email") ?? "", out var a) || a.Password != Str(b, "password"))
                return Error(401, "Wrong email or password.");
            if (!a.Verified) return Error(403, "Confirm your email address first: open the link we sent you.");
            var t = Token(40);
            bool mfa = a.MfaCode != null || a.MfaSecret != null;
            // With a second factor the token counts only after /api/auth/mfa.
            (mfa ? _pending : _tokens)[t] = a.Email;
            return J(new JsonObject { ["token"] = t, ["mfaRequired"] = mfa });
        }
    }

    public async Task<IResult> Mfa(HttpRequest q)
    {
        var b = await Body(q);
        var t = Bearer(q) ?? "";
        lock (G)
        {
            if (!_pending.TryGetValue(t, out var email) || !_accounts.TryGetValue(email, out var a)) return Error(401, "Sign in again.");
            var code = (Str(b, "code") ?? "").Replace(" ", "");
            if (!(a.MfaCode != null && code == a.MfaCode) && !(a.MfaSecret != null && TotpOk(a.MfaSecret, code)))
                return Error(401, "That code is not right. Try again.");
            _pending.Remove(t);
            _tokens[t] = email;
            return J(new JsonObject { ["ok"] = true });
        }
    }

    public async Task<IResult> Register(HttpRequest q)
    {
        var b = await Body(q);
        string email = (Str(b, "email") ?? "").Trim(), password = Str(b, "password") ?? "";
        if (!email.Contains('@')) return Error(400, "Enter your email address.");
        if (password.Length < 8) return Error(400, "Choose a password of at least 8 characters.");
        lock (G)
        {
            if (_accounts.ContainsKey(email)) return Error(409, "An account with this email already exists. Sign in instead.");
            _accounts[email] = new Account { Email = email, Password = password, Name = Str(b, "name"), Company = Str(b, "company"), Verified = !_verifyEmail };
            return J(new JsonObject { ["ok"] = true, ["verificationPending"] = _verifyEmail });
        }
    }

    public IResult Logout(HttpRequest q)
    {
        lock (G) _tokens.Remove(Bearer(q) ?? "");
        return J(new JsonObject { ["ok"] = true });
    }

    static bool TotpOk(string secret, string code)
    {
        // RFC 6238: SHA-1, 30 s steps, 6 digits, one step either side.
        var key = new List<byte>();
        int bits = 0, acc = 0;
        foreach (var ch in secret.ToUpperInvariant().TrimEnd('='))
        {
            int v = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch);
            if (v < 0) continue;
            acc = (acc << 5) | v; bits += 5;
            if (bits >= 8) { key.Add((byte)(acc >> (bits - 8))); bits -= 8; }
        }
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        using var h = new HMACSHA1(key.ToArray());
        for (long s = step - 1; s <= step + 1; s++)
        {
            var msg = BitConverter.GetBytes(s);
            if (BitConverter.IsLittleEndian) Array.Reverse(msg);
            var d = h.ComputeHash(msg);
            int o = d[19] & 15;
            int n = ((d[o] & 0x7f) << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]) % 1000000;
            if (n.ToString("D6") == code) return true;
        }
        return false;
    }

    // ---- updates

    public IResult Update(HttpRequest q)
    {
        lock (G)
            return J(new JsonObject { ["latest"] = _updates.TryGetValue(q.Query["channel"].ToString() is { Length: > 0 } c ? c : "stable", out var u)
                ? new JsonObject { ["version"] = u.Version, ["sha256"] = u.Sha256, ["size"] = u.File.Length } : null });
    }

    public IResult Download(HttpRequest q)
    {
        lock (G)
            return _updates.TryGetValue(q.Query["channel"].ToString() is { Length: > 0 } c ? c : "stable", out var u)
                ? Results.File(u.File, "application/octet-stream", "Brivaza.exe") : Error(404, "No update is published.");
    }

    // ---- admin

    public async Task<IResult> SetAccount(HttpRequest q)
    {
        var b = await Body(q);
        var email = Str(b, "email");
        if (email == null) return Error(400, "email is needed");
        lock (G)
        {
            if (!_accounts.TryGetValue(email, out var a)) _accounts[email] = a = new Account { Email = email };
            a.Password = Str(b, "password") ?? a.Password;
            a.Name = Str(b, "name") ?? a.Name;
            a.Company = Str(b, "company") ?? a.Company;
            a.Org = Str(b, "org") ?? a.Org;
            a.Plan = Str(b, "plan") ?? a.Plan;
            a.Status = Str(b, "status") ?? a.Status;
            a.Covered = Bool(b, "covered") ?? a.Covered;
            a.Verified = Bool(b, "verified") ?? a.Verified;
            a.MfaCode = Str(b, "mfaCode") ?? a.MfaCode;
            a.MfaSecret = Str(b, "mfaSecret") ?? a.MfaSecret;
            if (b["perms"] != null) a.Perms = b["perms"].DeepClone() as JsonArray;
            if (b["devices"] is JsonArray ids) foreach (var id in ids) a.Devices.Add(id.ToString());
            return J(new JsonObject
            {
                ["email"] = a.Email, ["name"] = a.Name, ["company"] = a.Company, ["org"] = a.Org, ["plan"] = a.Plan, ["status"] = a.Status,
                ["covered"] = a.Covered, ["verified"] = a.Verified, ["mfa"] = a.MfaCode != null || a.MfaSecret != null,
                ["perms"] = a.Perms?.DeepClone(), ["devices"] = new JsonArray(a.Devices.Select(x => (JsonNode)x).ToArray()),
            });
        }
    }

    public async Task<IResult> SetOrg(HttpRequest q)
    {
        var b = await Body(q);
        var push = new List<(Conn, JsonObject, JsonObject)>();
        JsonObject result;
        lock (G)
        {
            var id = Str(b, "id");
            if (id == null || !_orgs.TryGetValue(id, out var o))
            {
                id ??= "org" + ++_orgNumber;
                _orgs[id] = o = new Org { Id = id, Name = "Organisation " + _orgNumber, Enroll = Token(32), Code = Token(6).ToUpperInvariant(),
                    TeamKey = RandomNumberGenerator.GetHexString(20, true) };
            }
            o.Name = Str(b, "name") ?? o.Name;
            if (b["policy"] is JsonObject p) o.Policy = (JsonObject)p.DeepClone();
            if (b["team"] is JsonObject t) o.Team = (JsonObject)t.DeepClone();
            o.Covered = Bool(b, "covered") ?? o.Covered;
            o.Enroll = Str(b, "enroll") ?? o.Enroll;
            o.Code = Str(b, "code") ?? o.Code;
            o.TeamKey = Str(b, "teamKey") ?? o.TeamKey;
            foreach (var d in _devices.Values)
                if (d.Org == o && d.Link != null)
                    push.Add((d.Link, new JsonObject { ["t"] = "config", ["policy"] = o.Policy.DeepClone() }, new JsonObject { ["t"] = "team", ["team"] = TeamOf(d) }));
            result = new JsonObject
            {
                ["id"] = o.Id, ["name"] = o.Name, ["policy"] = o.Policy.DeepClone(), ["team"] = o.Team.DeepClone(), ["covered"] = o.Covered,
                ["enroll"] = o.Enroll, ["code"] = o.Code, ["teamKey"] = o.TeamKey,
            };
        }
        foreach (var (c, config, team) in push) { await c.Send(config); await c.Send(team); }
        return J(result);
    }

    public async Task<IResult> SetAddressBook(HttpRequest q)
    {
        var b = await Body(q);
        lock (G)
        {
            if (!_accounts.TryGetValue(Str(b, "email") ?? "", out var a)) return Error(404, "No such account.");
            var id = Str(b, "deviceId");
            if (id == null) return Error(400, "deviceId is needed");
            a.Book.RemoveAll(e => Str(e, "deviceId") == id);
            a.Book.Add(new JsonObject { ["deviceId"] = id, ["alias"] = Str(b, "alias"), ["folder"] = Str(b, "folder") });
            return J(new JsonObject { ["entries"] = a.Book.Count });
        }
    }

    public async Task<IResult> SetMeeting(HttpRequest q)
    {
        var b = await Body(q);
        lock (G)
        {
            var mt = new Meeting { Code = Str(b, "code") ?? Token(8).ToUpperInvariant(), Key = Str(b, "key") ?? Token(12), Title = Str(b, "title") ?? "Meeting" };
            _meetings[mt.Code] = mt;
            return J(new JsonObject { ["code"] = mt.Code, ["key"] = mt.Key, ["title"] = mt.Title });
        }
    }

    public async Task<IResult> EndMeeting(HttpRequest q)
    {
        var b = await Body(q);
        Meeting mt;
        List<Session> ends;
        lock (G)
        {
            if (!_meetings.Remove(Str(b, "code") ?? "", out mt)) return Error(404, "No such meeting.");
            ends = _sessions.Values.Where(s => s.Meeting == mt.Code).ToList();
        }
        var c = mt.Presenter?.Link;
        if (c != null) await c.Send(new JsonObject { ["t"] = "present-end", ["reason"] = Str(b, "reason") ?? "The meeting has ended." });
        foreach (var s in ends) await End(s, "ended_by_organiser");
        return J(new JsonObject { ["ok"] = true });
    }

    public IResult Meetings()
    {
        lock (G)
            return J(new JsonArray(_meetings.Values.Select(m => (JsonNode)new JsonObject
            {
                ["code"] = m.Code, ["key"] = m.Key, ["title"] = m.Title, ["presenter"] = m.Presenter?.Id,
                ["viewers"] = new JsonArray(m.Viewers.Select(v => (JsonNode)v).ToArray()),
            }).ToArray()));
    }

    public async Task<IResult> SendToAgent(string id, HttpRequest q)
    {
        var b = await Body(q);
        Conn c;
        lock (G) c = _devices.GetValueOrDefault(id)?.Link;
        if (c == null || !await c.Send(b)) return Error(404, "That agent is not online.");
        return J(new JsonObject { ["ok"] = true });
    }

    public async Task<IResult> Detach(string id)
    {
        Conn c;
        lock (G)
        {
            if (!_devices.TryGetValue(id, out var d)) return Error(404, "No such agent.");
            d.Org = null; d.Customer = false;
            c = d.Link;
        }
        if (c != null)
        {
            await c.Send(new JsonObject { ["t"] = "detached" });
            await c.Send(new JsonObject { ["t"] = "team", ["team"] = null });
        }
        return J(new JsonObject { ["ok"] = true });
    }

    JsonObject AgentJson(Device d) => new JsonObject
    {
        ["id"] = d.Id, ["name"] = Str(d.Info, "name"), ["hostname"] = Str(d.Info, "hostname"), ["os"] = Str(d.Info, "os"),
        ["osUser"] = Str(d.Info, "osUser"), ["version"] = Str(d.Info, "version"), ["mode"] = Str(d.Info, "mode"), ["hw"] = d.Hw,
        ["online"] = d.Link != null, ["org"] = d.Org?.Id, ["customer"] = d.Customer,
    };

    public IResult Agents()
    {
        lock (G) return J(new JsonArray(_devices.Values.Select(d => (JsonNode)AgentJson(d)).ToArray()));
    }

    public IResult AgentInfo(string id)
    {
        lock (G)
        {
            if (!_devices.TryGetValue(id, out var d)) return Error(404, "No such agent.");
            var o = AgentJson(d);
            JsonArray A(List<JsonNode> l) => new JsonArray(l.Select(x => x.DeepClone()).ToArray());
            o["status"] = A(d.Status); o["requests"] = A(d.Requests); o["chat"] = A(d.Chat); o["results"] = A(d.Results);
            return J(o);
        }
    }

    public IResult Sessions()
    {
        lock (G)
            return J(new JsonArray(_sessions.Values.Select(s => (JsonNode)new JsonObject
            {
                ["sid"] = s.Sid, ["deviceId"] = s.DeviceId, ["kind"] = s.Kind, ["viewer"] = s.ViewerName, ["meeting"] = s.Meeting,
                ["viewerIn"] = s.Viewer != null, ["deviceIn"] = s.Device != null,
            }).ToArray()));
    }

    public async Task<IResult> EndSession(HttpRequest q)
    {
        var b = await Body(q);
        Session s;
        lock (G) _sessions.TryGetValue(Str(b, "sid") ?? "", out s);
        if (s == null) return Error(404, "No such session.");
        var reason = Str(b, "reason") ?? "ended_by_admin";
        await End(s, reason.StartsWith("ended_by_") ? reason : "ended_by_" + reason);
        return J(new JsonObject { ["ok"] = true });
    }

    public async Task<IResult> SetUpdate(HttpRequest q)
    {
        var ms = new MemoryStream();
        await q.Body.CopyToAsync(ms);
        var file = ms.ToArray();
        string version = q.Query["version"], channel = q.Query["channel"].ToString() is { Length: > 0 } c ? c : "stable";
        if (version == null) return Error(400, "version is needed");
        string sha = q.Query["sha256"].ToString() is { Length: > 0 } x ? x : Convert.ToHexStringLower(SHA256.HashData(file));
        lock (G) _updates[channel] = (version, sha, file);
        return J(new JsonObject { ["channel"] = channel, ["version"] = version, ["sha256"] = sha, ["size"] = file.Length });
    }

    public async Task<IResult> Config(HttpRequest q)
    {
        var b = HttpMethods.IsPost(q.Method) ? await Body(q) : new JsonObject();
        lock (G)
        {
            P2p = Int(b, "p2p") ?? P2p;
            _trialLimit = Int(b, "trialLimit") ?? _trialLimit;
            _verifyEmail = Bool(b, "verifyEmail") ?? _verifyEmail;
            if (Int(b, "trialUsed") is int used)
            {
                if (Str(b, "hw") is string hw) _trialUsed[hw] = used;
                else foreach (var k in _trialUsed.Keys.Concat(_devices.Values.Select(d => d.Hw ?? "")).Distinct().ToList()) _trialUsed[k] = used;
            }
            var per = new JsonObject();
            foreach (var kv in _trialUsed) per[kv.Key] = kv.Value;
            return J(new JsonObject { ["p2p"] = P2p, ["trialLimit"] = _trialLimit, ["verifyEmail"] = _verifyEmail, ["trialUsed"] = per });
        }
    }
}
