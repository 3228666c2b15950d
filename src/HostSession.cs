using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Brivaza
{
    /// <summary>One viewer connected to this computer through the relay: the handshake, the password check and everything the session carries.</summary>
    sealed class HostSession
    {
        // Every permission a session can have; the server's list and Settings.Denied narrow it.
        static readonly string[] AllPerms = { "session.control", "session.clipboard", "session.files", "session.tunnel", "session.shell",
            "session.sysinfo", "session.privacy", "session.power", "session.audio", "session.print" };

        readonly HostManager _host;
        readonly Settings _settings;
        readonly string _token;
        readonly bool _trusted;
        readonly List<string> _serverPerms;
        HashSet<string> _perms = new HashSet<string>();
        Socket _sock;
        SecureChannel _ch;

        public readonly string Sid, Kind, ViewerOrg;
        public string ViewerName { get; private set; }
        /// <summary>How the viewer got in: "password", "ask", "trusted" or "meeting"; null until then.</summary>
        public string Auth { get; private set; }
        public volatile bool Authenticated;
        public readonly DateTime Started = DateTime.Now;
        public DateTime LastViewerInput = DateTime.UtcNow;

        public bool Meeting => Kind == "meeting";
        public string Description => ViewerName + (string.IsNullOrEmpty(ViewerOrg) ? "" : " (" + ViewerOrg + ")");
        public bool Can(string perm) => _perms.Contains(perm);

        public HostSession(HostManager host, Dictionary<string, object> m)
        {
            _host = host; _settings = host.Settings;
            Sid = Json.Str(m, "sid", ""); _token = Json.Str(m, "token", "");
            Kind = Json.Str(m, "kind", "control");
            ViewerName = Json.Str(m, "viewer");
            ViewerOrg = Json.Str(m, "org");
            _trusted = Json.Bool(m, "trusted");
            _serverPerms = m.ContainsKey("perms") && m["perms"] != null ? Json.Strings(m, "perms") : null;
        }

        public async Task Run()
        {
            _sock = new Socket();
            await _sock.Connect(_settings.WsBase + "/ws/relay?sid=" + Uri.EscapeDataString(Sid) + "&role=device&token=" + Uri.EscapeDataString(_token)).ConfigureAwait(false);
            // The server says "peer" once the viewer is in; then the viewer's hello follows.
            if (await _sock.Receive().ConfigureAwait(false) == null) return;
            var m = await _sock.Receive().ConfigureAwait(false);
            var hello = m != null && m.Text ? Json.Parse(m.AsText()) : null;
            if (Json.Str(hello, "t") != "hello") return;
            if (string.IsNullOrEmpty(ViewerName)) ViewerName = Json.Str(hello, "name", "Someone");

            string mode = Meeting || _trusted ? "none" : _host.HasAnyPassword ? "password" : "ask";
            byte[] viewerPub = Convert.FromBase64String(Json.Str(hello, "pub", ""));
            byte[] viewerNonce = Convert.FromBase64String(Json.Str(hello, "nonce", ""));
            byte[] nonce = Crypto.RandomBytes(16);
            SessionKeys keys;
            using (var dh = new Ecdh())
            {
                await _sock.SendJson(Json.Obj("t", "hello", "pub", Convert.ToBase64String(dh.PublicKey), "nonce", Convert.ToBase64String(nonce),
                    "name", string.IsNullOrEmpty(_settings.DisplayName) ? Environment.MachineName : _settings.DisplayName,
                    "auth", mode, "salt", _settings.Salt, "iter", HostManager.Iterations, "totp", !string.IsNullOrEmpty(_settings.TotpSecret))).ConfigureAwait(false);
                keys = SessionKeys.Derive(dh.DeriveS(viewerPub), viewerPub, dh.PublicKey, viewerNonce, nonce);
            }
            _ch = new SecureChannel(_sock);
            _ch.SetKeys(keys.DeviceToViewer, keys.ViewerToDevice);

            for (;;)
            {
                var b = await _ch.Receive().ConfigureAwait(false);
                if (b == null) return;
                if (b[0] != SecureChannel.TypeJson) { if (Authenticated) OnData(b); continue; }
                var d = Json.Parse(Encoding.UTF8.GetString(b, 1, b.Length - 1));
                if (d == null) continue;
                string k = Json.Str(d, "k", "");
                if (k == "bye") return;
                if (!Authenticated)
                {
                    if (k == "auth" && !await Authenticate(d, mode, keys.Transcript).ConfigureAwait(false)) return;
                    continue;
                }
                OnMessage(k, d);
            }
        }

        // false ends the session; true either lets the viewer in or lets it try again.
        async Task<bool> Authenticate(Dictionary<string, object> d, string mode, byte[] transcript)
        {
            if (_settings.AllowedUsers.Count > 0 && !_settings.AllowedUsers.Contains(ViewerName ?? "", StringComparer.OrdinalIgnoreCase))
                return Refuse("user", false);
            if (mode == "password")
            {
                if (_host.Locked) return Refuse("locked", false);
                byte[] proof;
                try { proof = Convert.FromBase64String(Json.Str(d, "proof", "")); } catch { proof = new byte[0]; }
                if (_host.VerifyProof(proof, transcript) == null)
                {
                    _host.RecordFailure();
                    return Refuse("password", !_host.Locked);
                }
                if (!string.IsNullOrEmpty(_settings.TotpSecret) && !Crypto.CheckTotp(_settings.TotpSecret, Json.Str(d, "totp"), DateTime.UtcNow))
                {
                    _host.RecordFailure();
                    return Refuse("totp", !_host.Locked);
                }
            }
            if (mode == "ask" || !Meeting && (_settings.AskBeforeConnect || _host.PolicyAsk))
            {
                var ask = _host.AskPermission;
                bool allowed = ask == null ? _settings.AllowAfterTimeout : await ask(this, _settings.AskTimeoutSeconds).ConfigureAwait(false);
                if (!allowed) return Refuse("denied", false);
            }
            Auth = Meeting ? "meeting" : mode == "password" ? "password" : _trusted ? "trusted" : "ask";
            _perms = new HashSet<string>((_serverPerms ?? (IEnumerable<string>)AllPerms).Where(p => !_settings.Denied.Contains(p)));
            if (Meeting) _perms.Clear();
            LastViewerInput = DateTime.UtcNow;
            Authenticated = true;
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": " + Description + " connected (" + Auth + ")");
            var screens = ScreenCapturer.Screens();
            await _ch.SendJson(Json.Obj("k", "auth-ok", "features", Features(), "perms", _perms.ToList(), "meeting", Meeting,
                "backstage", Kind == "backstage", "screens", ScreenList(screens), "screen", Math.Max(0, screens.FindIndex(s => s.Primary)))).ConfigureAwait(false);
            _host.RaiseChanged();
            return true;
        }

        bool Refuse(string reason, bool retry)
        {
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": refused (" + reason + ")");
            _ch.SendJson(Json.Obj("k", "auth-fail", "reason", reason, "retry", retry));
            return retry;
        }

        static List<object> ScreenList(List<ScreenInfo> screens)
        {
            return screens.Select(s => (object)Json.Obj("id", s.Id, "name", s.Name, "primary", s.Primary, "x", s.X, "y", s.Y, "w", s.W, "h", s.H)).ToList();
        }

        // What this host offers the viewer beyond the picture; each feature's buttons also need their permission.
        List<string> Features()
        {
            var f = new List<string>();
            return f;
        }

        void OnMessage(string k, Dictionary<string, object> d)
        {
            switch (k)
            {
                case "chat":
                    _host.RaiseChat(this, ViewerName, Json.Str(d, "text", ""));
                    break;
                case "clip":
                    var text = Json.Str(d, "text");
                    if (text != null && ClipboardOn) _host.RaiseClipboard(text);
                    break;
            }
        }

        void OnData(byte[] b)
        {
        }

        bool ClipboardOn => Authenticated && Can("session.clipboard") && !_host.PolicyNoClipboard;

        void Send(Dictionary<string, object> msg)
        {
            var ch = _ch;
            if (ch != null && Authenticated) ch.SendJson(msg);
        }

        /// <summary>Ends the session; the viewer is told why.</summary>
        public void Disconnect(string reason)
        {
            var ch = _ch;
            Task.Run(async () =>
            {
                try { if (ch != null && Authenticated) await ch.SendJson(Json.Obj("k", "bye", "reason", reason)).ConfigureAwait(false); }
                catch { }
                var s = _sock; if (s != null) s.Close();
            });
        }

        public void Cleanup()
        {
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": ended");
            var ch = _ch; if (ch != null) ch.Dispose();
            else { var s = _sock; if (s != null) s.Dispose(); }
        }

        public void Notify(string text) { Send(Json.Obj("k", "notice", "text", text)); }

        public void SendChat(string text) { Send(Json.Obj("k", "chat", "from", SystemInfo.PersonName(), "text", text)); }

        public void SendClipboard(string text) { if (ClipboardOn) Send(Json.Obj("k", "clip", "text", text)); }

        public void SendParticipants(List<Dictionary<string, object>> list) { Send(Json.Obj("k", "participants", "list", list)); }

        public void SendClipboardFiles(string[] paths) { throw new NotImplementedException("issue 6: clipboard files"); }

        public void SendClipboardImage(byte[] png, string fp) { throw new NotImplementedException("issue 6: clipboard pictures"); }
    }
}
