/*
 * Runs one relayed remote session on the host side, from the encrypted handshake until teardown.
 * Run connects the relay socket and waits for the server's peer notice and the viewer's hello. It
 * answers with its own key, nonce and auth mode, derives the session keys, then loops over
 * encrypted frames. Before authentication only auth messages count; afterwards JSON goes to
 * OnMessage and binary frames to OnData. Authenticate fixes the permission set once, every handler
 * checks it through Can, and the video thread starts. The tunnel, file, tool and More-menu
 * handlers make their helpers on first use, and Cleanup releases them when the session ends.
 */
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

        /// <summary>
        /// The owning manager supplies passwords, lockout, policies, the permission prompt and the
        /// server link. _settings is its Settings object, taken once at construction.
        /// </summary>
        readonly HostManager _host;
        readonly Settings _settings;
        /// <summary>
        /// _token goes into the relay URL together with the sid. _trusted makes Run choose mode
        /// none, so no password is asked; the ask prompt can still apply in Authenticate.
        /// </summary>
        readonly string _token;
        readonly bool _trusted;
        /// <summary>
        /// Null when the server's message had no perms entry or a null one, which Authenticate
        /// reads as all of AllPerms. An empty list instead grants nothing.
        /// </summary>
        readonly List<string> _serverPerms;
        /// <summary>
        /// Stays empty until Authenticate replaces it, so Can answers false for everything before
        /// the viewer is in.
        /// </summary>
        HashSet<string> _perms = new HashSet<string>();
        /// <summary>
        /// The raw relay connection. _ch wraps it with the derived keys once the handshake is done
        /// and is null until then, which Send, Disconnect and Cleanup check.
        /// </summary>
        Socket _sock;
        SecureChannel _ch;

        /// <summary>
        /// Taken from the server's new-session message. Kind defaults to control and decides
        /// Meeting and the backstage flag sent in auth-ok.
        /// </summary>
        public readonly string Sid, Kind, ViewerOrg;
        /// <summary>
        /// Set from the server's message, and replaced by the hello's name only when the server
        /// gave none.
        /// </summary>
        public string ViewerName { get; private set; }
        /// <summary>How the viewer got in: "password", "ask", "trusted" or "meeting"; null until then.</summary>
        public string Auth { get; private set; }
        /// <summary>
        /// Written once by Authenticate on the receive loop. Send reads it from the video, shell
        /// and worker threads, hence volatile.
        /// </summary>
        public volatile bool Authenticated;
        /// <summary>
        /// Started is local time while LastViewerInput is UTC. LastViewerInput is reset at
        /// authentication and on every input message from the viewer.
        /// </summary>
        public readonly DateTime Started = DateTime.Now;
        public DateTime LastViewerInput = DateTime.UtcNow;

        public bool Meeting => Kind == "meeting";
        /// <summary>
        /// The organisation is appended in parentheses only when it is non-empty; the log lines use
        /// this text.
        /// </summary>
        public string Description => ViewerName + (string.IsNullOrEmpty(ViewerOrg) ? "" : " (" + ViewerOrg + ")");
        /// <summary>
        /// Before Authenticate the set is empty, and in a meeting it is cleared, so every check
        /// fails in both cases.
        /// </summary>
        public bool Can(string perm) => _perms.Contains(perm);

        /// <summary>
        /// Only reads the server's session message; nothing connects until Run. A p2p value of 0
        /// means the server offers no direct path.
        /// </summary>
        public HostSession(HostManager host, Dictionary<string, object> m)
        {
            _host = host; _settings = host.Settings;
            Sid = Json.Str(m, "sid", ""); _token = Json.Str(m, "token", "");
            Kind = Json.Str(m, "kind", "control");
            ViewerName = Json.Str(m, "viewer");
            ViewerOrg = Json.Str(m, "org");
            _trusted = Json.Bool(m, "trusted");
            _serverPerms = m.ContainsKey("perms") && m["perms"] != null ? Json.Strings(m, "perms") : null;
            _p2pPort = Json.Int(m, "p2p", 0);
        }

        public async Task Run()
        {
            _sock = new Socket();
            // The sid and token are URL-escaped so that any characters in them survive the query
            // string.
            await _sock.Connect(_settings.WsBase + "/ws/relay?sid=" + Uri.EscapeDataString(Sid) + "&role=device&token=" + Uri.EscapeDataString(_token)).ConfigureAwait(false);
            // The server says "peer" once the viewer is in; then the viewer's hello follows.
            if (await _sock.Receive().ConfigureAwait(false) == null) return;
            // The content of the first message is ignored; only its arrival counts. The second
            // must be a text frame whose JSON has t = hello, otherwise the session ends without a
            // reply.
            var m = await _sock.Receive().ConfigureAwait(false);
            var hello = m != null && m.Text ? Json.Parse(m.AsText()) : null;
            if (Json.Str(hello, "t") != "hello") return;
            // The fallback name applies only when neither the server nor the hello supplied one.
            if (string.IsNullOrEmpty(ViewerName)) ViewerName = Json.Str(hello, "name", "Someone");

            // Meetings and trusted viewers get none. Otherwise the mode is password when the host
            // has any password and ask when it has none. The same mode goes to the viewer in the
            // hello and to Authenticate.
            string mode = Meeting || _trusted ? "none" : _host.HasAnyPassword ? "password" : "ask";
            // A missing pub or nonce decodes to an empty array. Malformed base64 throws
            // FormatException out of Run.
            byte[] viewerPub = Convert.FromBase64String(Json.Str(hello, "pub", ""));
            byte[] viewerNonce = Convert.FromBase64String(Json.Str(hello, "nonce", ""));
            // These 16 random bytes go both into the host's hello and, with the viewer's nonce,
            // into SessionKeys.Derive.
            byte[] nonce = Crypto.RandomBytes(16);
            SessionKeys keys;
            // The ECDH object is disposed when the block ends; only the derived keys outlive it.
            using (var dh = new Ecdh())
            {
                // The hello carries the host's public key and nonce and a display name, the
                // machine name when none is set. It also carries the auth mode, the password salt,
                // the iteration count and whether a one-time code is required.
                await _sock.SendJson(Json.Obj("t", "hello", "pub", Convert.ToBase64String(dh.PublicKey), "nonce", Convert.ToBase64String(nonce),
                    "name", string.IsNullOrEmpty(_settings.DisplayName) ? Environment.MachineName : _settings.DisplayName,
                    "auth", mode, "salt", _settings.Salt, "iter", HostManager.Iterations, "totp", !string.IsNullOrEmpty(_settings.TotpSecret))).ConfigureAwait(false);
                // The secret comes from the viewer's public key; both public keys and both nonces
                // go into the derivation.
                keys = SessionKeys.Derive(dh.DeriveSecret(viewerPub), viewerPub, dh.PublicKey, viewerNonce, nonce);
            }
            // From here on every frame goes through _ch. The raw socket is touched again only by
            // Disconnect and Cleanup.
            _ch = new SecureChannel(_sock);
            _ch.SetKeys(keys.DeviceToViewer, keys.ViewerToDevice);

            for (;;)
            {
                // A null frame means the channel closed. The first byte of each frame is its type.
                var b = await _ch.Receive().ConfigureAwait(false);
                if (b == null) return;
                // Binary frames that arrive before authentication are dropped without a reply.
                if (b[0] != SecureChannel.TypeJson) { if (Authenticated) OnData(b); continue; }
                var d = Json.Parse(Encoding.UTF8.GetString(b, 1, b.Length - 1));
                // JSON that does not parse is skipped rather than ending the session.
                if (d == null) continue;
                string k = Json.Str(d, "k", "");
                // bye ends the loop at any stage, before or after authentication.
                if (k == "bye") return;
                if (!Authenticated)
                {
                    // Before authentication anything other than auth is ignored. A refusal that
                    // allows a retry returns true, and the loop then waits for another auth
                    // message. VerifyProof gets the handshake transcript together with the proof.
                    if (k == "auth" && !await Authenticate(d, mode, keys.Transcript).ConfigureAwait(false)) return;
                    continue;
                }
                OnMessage(k, d);
            }
        }

        // false ends the session; true either lets the viewer in or lets it try again.
        async Task<bool> Authenticate(Dictionary<string, object> d, string mode, byte[] transcript)
        {
            // The allowed-user list applies in every mode, meetings and trusted viewers included.
            // The match ignores case, a null name compares as empty, and this refusal never allows
            // a retry.
            if (_settings.AllowedUsers.Count > 0 && !_settings.AllowedUsers.Contains(ViewerName ?? "", StringComparer.OrdinalIgnoreCase))
                return await Refuse("user", false);
            if (mode == "password")
            {
                // A locked host refuses before any proof is looked at, so no further guess is
                // verified or counted.
                if (_host.Locked) return await Refuse("locked", false);
                byte[] proof;
                // Malformed base64 becomes an empty proof instead of an exception, and it then
                // goes through VerifyProof like any other proof.
                try { proof = Convert.FromBase64String(Json.Str(d, "proof", "")); } catch { proof = new byte[0]; }
                // Every wrong password is recorded. Locked is read after RecordFailure, so the
                // failure that triggers a lock already reports no retry.
                if (_host.VerifyProof(proof, transcript) == null)
                {
                    _host.RecordFailure();
                    return await Refuse("password", !_host.Locked);
                }
                // The one-time code is checked only once the password has passed and only when a
                // secret is set. A wrong code is recorded as a failure just like a wrong password.
                if (!string.IsNullOrEmpty(_settings.TotpSecret) && !Crypto.CheckTotp(_settings.TotpSecret, Json.Str(d, "totp"), DateTime.UtcNow))
                {
                    _host.RecordFailure();
                    return await Refuse("totp", !_host.Locked);
                }
            }
            // && binds tighter than ||, so Meeting guards only the settings and policy half. Mode
            // ask never occurs in a meeting because meetings choose none. A trusted viewer or one
            // with the right password is still asked when AskBeforeConnect or PolicyAsk is set.
            if (mode == "ask" || !Meeting && (_settings.AskBeforeConnect || _host.PolicyAsk))
            {
                var ask = _host.AskPermission;
                // With no prompt handler, AllowAfterTimeout decides alone. Otherwise the handler
                // gets this session and the timeout in seconds, and its answer decides.
                bool allowed = ask == null ? _settings.AllowAfterTimeout : await ask(this, _settings.AskTimeoutSeconds).ConfigureAwait(false);
                if (!allowed) return await Refuse("denied", false);
            }
            // The order decides the label: meeting first, then password, then trusted. A trusted
            // viewer who was also asked is still recorded as trusted, and only mode ask yields
            // ask.
            Auth = Meeting ? "meeting" : mode == "password" ? "password" : _trusted ? "trusted" : "ask";
            // The server's list, or AllPerms when it sent none, minus Settings.Denied. For
            // example, a server list of control and files with files denied leaves only
            // session.control.
            _perms = new HashSet<string>((_serverPerms ?? (IEnumerable<string>)AllPerms).Where(p => !_settings.Denied.Contains(p)));
            // A meeting ends up with no permissions at all, whatever the server sent.
            if (Meeting) _perms.Clear();
            LastViewerInput = DateTime.UtcNow;
            // Set before Features runs, because ClipboardOn requires it, and therefore so do the
            // clipboard features announced in auth-ok.
            Authenticated = true;
            // Only the first eight characters of the sid go to the log, fewer when it is shorter.
            // Every log line of the session uses the same prefix.
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": " + Description + " connected (" + Auth + ")");
            var screens = ScreenCapturer.Screens();
            // screen is the primary monitor's index, or 0 when no monitor is marked primary and
            // FindIndex returns -1.
            await _ch.SendJson(Json.Obj("k", "auth-ok", "features", Features(), "perms", _perms.ToList(), "meeting", Meeting,
                "backstage", Kind == "backstage", "screens", ScreenList(screens), "screen", Math.Max(0, screens.FindIndex(s => s.Primary)))).ConfigureAwait(false);
            // The picture stream starts only after auth-ok has gone out.
            StartVideo();
            _host.RaiseChanged();
            return true;
        }

        async Task<bool> Refuse(string reason, bool retry)
        {
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": refused (" + reason + ")");
            await _ch.SendJson(Json.Obj("k", "auth-fail", "reason", reason, "retry", retry)).ConfigureAwait(false);
            return retry;
        }

        static List<object> ScreenList(List<ScreenInfo> screens)
        {
            // Each screen becomes an object with its id, name, primary flag, and position and size
            // on the desktop. The same shape appears in auth-ok, in screens updates and after a
            // resolution change.
            return screens.Select(s => (object)Json.Obj("id", s.Id, "name", s.Name, "primary", s.Primary, "x", s.X, "y", s.Y, "w", s.W, "h", s.H)).ToList();
        }

        // What this host offers the viewer beyond the picture; each feature's buttons also need their permission.
        List<string> Features()
        {
            var f = new List<string>();
            // Tunnels and tools are always announced; their requests are checked against
            // session.tunnel, session.shell or session.sysinfo when they arrive.
            f.Add("tunnels");
            if (Can("session.files")) f.Add("files");
            // clipfiles needs both the clipboard and the files permission, while clipimg needs
            // only the clipboard.
            if (ClipboardOn && Can("session.files")) f.Add("clipfiles");
            if (ClipboardOn) f.Add("clipimg");
            f.Add("tools");
            // One entry stands for the controls menu whenever any of control, privacy or power is
            // granted; each action inside checks its own permission.
            if (Can("session.control") || Can("session.privacy") || Can("session.power")) f.Add("controls");
            if (Can("session.audio")) f.Add("audio");
            if (Can("session.print")) f.Add("print");
            // This mirrors the switch case in OnMore, which also requires a handler and no
            // meeting.
            if (_host.SwitchOffered != null && !Meeting) f.Add("switch");
            // This matches the two permissions that run-admin checks in OnMore.
            if (Can("session.shell") && Can("session.control")) f.Add("runadmin");
            if (Can("session.control")) { f.Add("sessions"); f.Add("resolution"); }
            // The direct path depends only on the server offering a UDP port, not on any
            // permission.
            if (_p2pPort > 0) f.Add("p2p");
            return f;
        }

        void OnMessage(string k, Dictionary<string, object> d)
        {
            // Every message after authentication arrives here, and kinds the switch does not list
            // are ignored. Some cases check permissions here and drop the message silently. Others
            // leave the check to their handler, which answers with an error.
            switch (k)
            {
                case "tun-open": case "tun-close": case "tun-ready": case "rtun-add": case "rtun-remove":
                    // Without session.tunnel these messages are dropped without a reply.
                    if (Can("session.tunnel")) OnTunnel(k, d);
                    break;
                case "ack":
                    // This records the last picture the viewer has drawn and wakes the video loop
                    // if it is waiting for room in its two-picture window.
                    _acked = Json.Int(d, "seq"); _wake.Set();
                    break;
                case "screen":
                    // In a meeting the viewer's choice is ignored, because the presenter's
                    // MeetingScreen decides.
                    if (!Meeting) _screen = Json.Int(d, "id");
                    break;
                case "quality":
                    // q defaults to 2. fps is kept at 1 or more, which keeps 1000 / _fps in the
                    // video loop from dividing by zero.
                    _level = Json.Int(d, "q", 2); _fps = Math.Max(1, Json.Int(d, "fps", 30));
                    break;
                case "m": case "mb": case "mw": case "key": case "text": case "cad":
                    // Input without session.control is dropped without a reply.
                    if (Can("session.control")) OnInput(k, d);
                    break;
                case "print": case "awake": case "block-input": case "privacy": case "modes": case "resolution": case "sessions": case "session-switch":
                case "run-admin": case "power": case "switch": case "audio": case "p2p":
                    // OnMore checks the permission of each case itself and reports refusals.
                    OnMore(k, d);
                    break;
                case "chat":
                    // Chat needs no permission and also works in meetings.
                    _host.RaiseChat(this, ViewerName, Json.Str(d, "text", ""));
                    break;
                case "clip":
                    var text = Json.Str(d, "text");
                    // Text without a text field, or with the clipboard off, is dropped.
                    if (text != null && ClipboardOn) _host.RaiseClipboard(text);
                    break;
                case "fs-list": case "fs-mkdir": case "fs-delete": case "fs-rename":
                case "up-start": case "up-end": case "down-start": case "down-ack": case "xfer-cancel":
                    // File requests reach OnFiles even without permission, so that each refusal
                    // can be answered.
                    OnFiles(k, d);
                    break;
                case "clip-begin":
                    if (ClipboardOn && Can("session.files")) ClipBegin();
                    break;
                case "clip-set":
                    // clip-set needs a drop folder made by an earlier clip-begin; without one the
                    // message is ignored.
                    if (ClipboardOn && _files != null && _files.ClipDir != null) ClipSet(Json.Strings(d, "names"));
                    break;
                case "clip-img":
                    if (ClipboardOn) ClipImage(Json.Str(d, "png", ""));
                    break;
                case "sh-start": case "sh-in": case "sh-stop": case "ps-list": case "ps-kill": case "ps-info":
                case "svc-list": case "svc-start": case "svc-stop":
                    // OnTools checks the permission and answers a refusal.
                    OnTools(k, d);
                    break;
            }
        }

        void OnData(byte[] b)
        {
            // A tunnel frame needs at least 5 bytes before its id is read. Tunnel frames need no
            // permission check here, because a tunnel exists only after a permitted tunnel message
            // made one.
            if (b[0] == TunnelWire.Type && b.Length >= 5) TunnelData(b);
            // File chunks are dropped without session.files. Files creates the FileService on
            // first use.
            if (b[0] == SecureChannel.TypeFile && Can("session.files")) Files.OnChunk(b);
        }

        /// <summary>
        /// Requires authentication, the clipboard permission and no policy against it. It is
        /// evaluated at every use instead of being stored.
        /// </summary>
        bool ClipboardOn => Authenticated && Can("session.clipboard") && !_host.PolicyNoClipboard;

        void Send(Dictionary<string, object> msg)
        {
            // _ch is read once into a local because Send is called from the receive loop and from
            // the video, shell and worker threads.
            var ch = _ch;
            // The message is dropped when there is no channel or the viewer is not in yet. The
            // send task is not awaited, so its failures are not seen here.
            if (ch != null && Authenticated) ch.SendJson(msg);
        }

        /// <summary>Ends the session; the viewer is told why.</summary>
        public void Disconnect(string reason)
        {
            // The channel and the direct link are read before the task runs, so the task uses what
            // existed when Disconnect was called.
            var ch = _ch;
            var link = _direct;
            // Runs in the background so the caller does not wait for the bye to be sent.
            Task.Run(async () =>
            {
                if (link != null) link.Stop();      // what the direct path holds, then the bye, go over the relay before it closes
                // The bye goes only to an authenticated viewer. A send error is ignored because
                // the socket is closed next in any case.
                try { if (ch != null && Authenticated) await ch.SendJson(Json.Obj("k", "bye", "reason", reason)).ConfigureAwait(false); }
                catch { }
                // Closing the socket comes last, after the direct link has stopped and the bye has
                // gone out.
                var s = _sock; if (s != null) s.Close();
            });
        }

        public void Cleanup()
        {
            // Each helper is read into a local and checked for null, so Cleanup works whatever
            // stage the session reached.
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": ended");
            var th = _tunnels; if (th != null) th.Dispose(); var rt = _revTunnels; if (rt != null) rt.Dispose();
            var fs = _files; if (fs != null) fs.Dispose();
            StopShell();
            // Clearing _videoOn and setting _wake lets the video thread leave its loop even while
            // it waits for an ack.
            _videoOn = false; _wake.Set();
            CleanupMore();
            // The socket is disposed directly only when the handshake never made a channel.
            var ch = _ch; if (ch != null) ch.Dispose();
            else { var s = _sock; if (s != null) s.Dispose(); }
        }

        /// <summary>
        /// Notice, chat, clipboard and participant messages all go through Send, so nothing reaches
        /// a viewer who is not yet in.
        /// </summary>
        public void Notify(string text) { Send(Json.Obj("k", "notice", "text", text)); }

        /// <summary>
        /// The sender's name comes from SystemInfo.PersonName on this computer.
        /// </summary>
        public void SendChat(string text) { Send(Json.Obj("k", "chat", "from", SystemInfo.PersonName(), "text", text)); }

        public void SendClipboard(string text) { if (ClipboardOn) Send(Json.Obj("k", "clip", "text", text)); }

        public void SendParticipants(List<Dictionary<string, object>> list) { Send(Json.Obj("k", "participants", "list", list)); }

        /// <summary>Offers the files copied here for the viewer to fetch; what a viewer put in the drop folder is not offered back.</summary>
        public void SendClipboardFiles(string[] paths)
        {
            // Only the first path is compared with the drop-folder root, so a copy that begins
            // with files a viewer dropped here is not offered back.
            if (!ClipboardOn || !Can("session.files") || paths.Length == 0 || paths[0].StartsWith(ClipFiles.Root, StringComparison.OrdinalIgnoreCase)) return;
            // Expanding folders can take a while, so it runs on the thread pool instead of the
            // caller's thread.
            Task.Run(() =>
            {
                long total;
                // Expand returns pairs of full and relative paths plus the total byte count.
                var files = ClipFiles.Expand(paths, out total);
                if (files.Count == 0) return;
                // At most MaxFiles entries are listed, and tooMany tells the viewer the list was
                // cut short.
                Send(Json.Obj("k", "clip-files", "files", files.Take(ClipFiles.MaxFiles).Select(f => (object)Json.Obj("p", f.Key, "rel", f.Value)).ToList(),
                    "total", total, "tooMany", files.Count > ClipFiles.MaxFiles));
            });
        }

        /// <summary>
        /// Only the PNG bytes are sent, base64 encoded.
        /// </summary>
        public void SendClipboardImage(byte[] png, string fp) { if (ClipboardOn) Send(Json.Obj("k", "clip-img", "png", Convert.ToBase64String(png))); }

        // Port forwarding: the viewer's forwards connect from here; reverse ones listen here and connect on the viewer's side.
        TunnelHost _tunnels;
        /// <summary>
        /// Made on the first reverse request, including a remove, using TunnelWire.ReverseFirst.
        /// </summary>
        TunnelClient _revTunnels;

        void OnTunnel(string k, Dictionary<string, object> d)
        {
            // Reverse forwards listen here; every add or remove is answered with rtun-r carrying
            // the port.
            if (k == "rtun-add" || k == "rtun-remove")
            {
                int port = Json.Int(d, "port", 0);
                string host = Json.Str(d, "host", ""), error = null;
                int hport = Json.Int(d, "hport", 0);
                if (_revTunnels == null) _revTunnels = new TunnelClient(_ch, TunnelWire.ReverseFirst);
                if (k == "rtun-remove")
                {
                    bool had;
                    // Whether a forward existed on the port is read under a lock on Forwards
                    // before Remove runs, so the reply can say that nothing was listening.
                    lock (_revTunnels.Forwards) had = _revTunnels.Forwards.Exists(f => f.LocalPort == port);
                    _revTunnels.Remove(port);
                    // A removal always replies with a null target; the error is set only when no
                    // forward had that port.
                    Send(Json.Obj("k", "rtun-r", "port", port, "target", null, "error", had ? null : "Nothing listens on that port"));
                    return;
                }
                // Any exception from Add becomes the reply's error text instead of ending the
                // session.
                try { _revTunnels.Add(port, host, hport); }
                catch (Exception e) { error = e.Message; }
                Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": reverse port " + port + " to " + host + ":" + hport + (error == null ? "" : ": " + error));
                // On success the target is host:port; on failure it is null and the error is set.
                Send(Json.Obj("k", "rtun-r", "port", port, "target", error == null ? host + ":" + hport : null, "error", error));
            }
            else if (TunnelWire.IsReverse(Json.Int(d, "id", 0))) { var r = _revTunnels; if (r != null) r.OnMessage(d); }
            else if (k != "tun-ready")
            {
                // Messages whose id falls in the reverse range go to _revTunnels. tun-ready
                // outside that range is ignored. Everything else goes to a TunnelHost made on
                // first use with an empty callback.
                if (_tunnels == null) _tunnels = new TunnelHost(_ch, delegate { });
                _tunnels.Handle(d);
            }
        }

        void TunnelData(byte[] b)
        {
            // Frames are routed by the id they carry: the reverse range goes to the client and the
            // rest to the host. Frames for a side not made yet are dropped.
            if (TunnelWire.IsReverse(TunnelWire.Id(b))) { var r = _revTunnels; if (r != null) r.OnData(b); }
            else { var t = _tunnels; if (t != null) t.OnData(b); }
        }

        // Files and clipboard transfers: one FileService for the session, made on the first request; its audit goes to the server.
        FileService _files;
        /// <summary>
        /// Made from _ch on first use. Every audit event it reports goes to the server link with
        /// this sid and viewer name.
        /// </summary>
        FileService Files => _files ?? (_files = new FileService(_ch, (what, data) =>
            _host.Link.Send(Json.Obj("t", "audit", "event", what, "sid", Sid, "viewer", ViewerName, "data", data))));

        void OnFiles(string k, Dictionary<string, object> d)
        {
            // With the permission, FileService handles every file message.
            if (Can("session.files")) { Files.Handle(d); return; }
            // Refused through the answer each request's sender waits for.
            const string no = "Not allowed in this session";
            // Each refusal uses the reply its request waits for: id for transfers, and rid with -r
            // added to k for fs- requests. The other kinds, down-ack and xfer-cancel, get no
            // answer.
            int id = Json.Int(d, "id", 0);
            if (k == "up-start") Send(Json.Obj("k", "up-ready", "id", id, "error", no));
            else if (k == "up-end") Send(Json.Obj("k", "up-done", "id", id, "error", no));
            else if (k == "down-start") Send(Json.Obj("k", "down-info", "id", id, "error", no));
            else if (k.StartsWith("fs-")) Send(Json.Obj("k", k + "-r", "rid", Json.Int(d, "rid", 0), "error", no));
        }

        // A fresh drop folder for the files the viewer is about to put on this clipboard.
        void ClipBegin()
        {
            // Old drop folders are cleared before a new one is made.
            ClipFiles.CleanOld();
            // The name is in- plus the current UTC ticks in hex, so every clip-begin gets a new
            // folder.
            string dir = System.IO.Path.Combine(ClipFiles.Root, "in-" + DateTime.UtcNow.Ticks.ToString("x"));
            System.IO.Directory.CreateDirectory(dir);
            // ClipAgent protects the folder only where it reports that this is needed.
            if (ClipAgent.Needed) ClipAgent.Protect(dir);
            // ClipSet reads this folder back, and a later clip-begin replaces it.
            Files.ClipDir = dir;
        }

        void ClipSet(List<string> names)
        {
            string dir = _files.ClipDir;
            // GetFileName strips any folder part, so every path stays directly inside the drop
            // folder; sub\a.txt becomes drop\a.txt. Names with no file or folder of that name
            // there are left out.
            var paths = names.Select(n => System.IO.Path.Combine(dir, System.IO.Path.GetFileName(n)))
                .Where(p => System.IO.File.Exists(p) || System.IO.Directory.Exists(p)).ToArray();
            // The clipboard is left unchanged when none of the names exists.
            if (paths.Length > 0) ClipFiles.SetClipboard(paths);
        }

        // The fingerprint is noted before the picture goes on the clipboard, so the change it causes is not sent back.
        void ClipImage(string b64)
        {
            try
            {
                // Invalid base64 throws into the catch and is only logged.
                byte[] png = Convert.FromBase64String(b64);
                // Empty pictures and pictures over MaxImageBytes are ignored.
                if (png.Length == 0 || png.Length > ClipFiles.MaxImageBytes) return;
                // Decoding into a bitmap yields the fingerprint, and it throws for data that is
                // not a picture, before the clipboard is touched.
                using (var ms = new System.IO.MemoryStream(png))
                using (var img = System.Drawing.Image.FromStream(ms))
                using (var bmp = new System.Drawing.Bitmap(img))
                    _host.LastImageFromViewer = ClipFiles.Fingerprint(bmp);
                // The clipboard gets the PNG bytes as they arrived, not the decoded bitmap.
                ClipFiles.SetImage(png);
            }
            catch (Exception e) { Log.Info("clipboard picture: " + e.Message); }
        }
    

        // ---------- Screen and input (issue 5) ----------
        System.Threading.Thread _video;
        /// <summary>
        /// The video loop checks this flag on every pass; Cleanup clears it.
        /// </summary>
        volatile bool _videoOn;
        volatile int _screen;                   // the monitor the viewer picked, -1 for all of them
        volatile int _level = 2, _fps = 30;     // the viewer's picture level (1 to 3) and frames a second
        /// <summary>
        /// Written only by SendFrame on the video thread; _seq minus _acked is the number of
        /// pictures still waiting.
        /// </summary>
        int _seq;                               // the last picture sent
        volatile int _acked;                    // the last picture the viewer has drawn
        /// <summary>
        /// Set by every ack and by Cleanup, so a loop waiting for room reacts at once instead of
        /// after its 250 ms.
        /// </summary>
        readonly System.Threading.AutoResetEvent _wake = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Written by the video thread and read by OnInput, always under _sharedLock, because a
        /// Rectangle is not read in one step.
        /// </summary>
        System.Drawing.Rectangle _shared;       // where the picture is on the desk, for the mouse
        readonly object _sharedLock = new object();

        void StartVideo()
        {
            // The wallpaper is hidden only when the host's policy asks for it.
            if (_host.PolicyHideWallpaper) Wallpaper.Hide();
            // The stream starts on the primary monitor, or on index 0 when none is marked primary.
            _screen = Math.Max(0, ScreenCapturer.Screens().FindIndex(s => s.Primary));
            _videoOn = true;
            // A background thread, so it does not keep the process alive.
            _video = new System.Threading.Thread(VideoLoop) { IsBackground = true, Name = "video" };
            _video.Start();
        }

        // Its own thread, so it can follow the input desktop. At most two pictures wait for the viewer's ack, so a
        // slow line gets fewer pictures instead of a growing queue.
        void VideoLoop()
        {
            try
            {
                // The capturer lives for the whole loop and is disposed when the loop ends or
                // throws. Any exception ends video for this session and is logged.
                using (var cap = new ScreenCapturer())
                {
                    var screens = ScreenCapturer.Screens();
                    string layout = Layout(screens);
                    // shown = int.MinValue never equals a screen index, so the next pass sets the
                    // capture area again. It is reset whenever the desktop, the layout or the
                    // shared window changes.
                    int shown = int.MinValue, version = -1;
                    IntPtr window = IntPtr.Zero, cursor = IntPtr.Zero;
                    DateTime looked = DateTime.UtcNow;
                    while (_videoOn)
                    {
                        DateTime started = DateTime.UtcNow;
                        // When Follow returns true, the capture area is set again on this pass.
                        if (DesktopSwitcher.Follow()) shown = int.MinValue;
                        // The monitor layout is compared at most once a second; a change is sent
                        // to the viewer together with the screen in use.
                        if ((started - looked).TotalSeconds >= 1)
                        {
                            looked = started;
                            var now = ScreenCapturer.Screens();
                            if (Layout(now) != layout)
                            {
                                screens = now; layout = Layout(now); shown = int.MinValue;
                                // A screen index beyond the new count falls back to the primary
                                // monitor, while -1 for all monitors stays as it is.
                                if (_screen >= screens.Count) _screen = Math.Max(0, screens.FindIndex(s => s.Primary));
                                Send(Json.Obj("k", "screens", "screens", ScreenList(screens), "screen", _screen));
                            }
                        }
                        // Read once per pass, so a screen message in the middle of a pass takes
                        // effect on the next one.
                        int want = _screen;
                        if (Meeting)
                        {
                            // What the presenter shares, changed live from the Present window.
                            if (version != _host.MeetingShareVersion) { version = _host.MeetingShareVersion; window = _host.MeetingWindow; shown = int.MinValue; }
                            // In a meeting the presenter's screen replaces the viewer's choice on
                            // every pass.
                            want = _host.MeetingScreen;
                        }
                        // A shared window takes precedence over any screen; otherwise AreaOf gives
                        // the area of the wanted screen.
                        if (want != shown)
                        {
                            if (window != IntPtr.Zero) cap.SetWindow(window); else cap.SetArea(ScreenCapturer.AreaOf(screens, want));
                            shown = want;
                        }
                        // Flow control: with _seq 10 and _acked 8 the loop waits up to 250 ms for
                        // an ack and starts the pass again; with _acked 9 it captures. The
                        // continue also repeats the desktop and layout checks.
                        if (_seq - _acked >= 2) { _wake.WaitOne(250); continue; }
                        // The picture level is read on every pass, so a quality message applies to
                        // the next capture.
                        cap.Level = _level;
                        bool gone;
                        var rects = cap.Capture(out gone);
                        // Once the shared window has gone, the next pass goes back to capturing
                        // the chosen screen.
                        if (gone) { Log.Info("video: the shared window closed, the screen is shown instead"); window = IntPtr.Zero; shown = int.MinValue; continue; }
                        // The area is stored after every capture so that mouse positions map to
                        // the area this picture came from.
                        lock (_sharedLock) _shared = cap.Area;
                        // Nothing is sent when Capture returns no rectangles, so _seq advances
                        // only for pictures actually sent.
                        if (rects != null && rects.Count > 0) SendFrame(cap.Size, rects);
                        var shape = ScreenCapturer.CursorNow();
                        // The cursor image is sent only when its handle changes. A zero handle
                        // keeps the last image the viewer has.
                        if (shape != cursor && shape != IntPtr.Zero)
                        {
                            cursor = shape;
                            int hx, hy;
                            byte[] png = ScreenCapturer.CursorPng(shape, out hx, out hy);
                            if (png != null) Send(Json.Obj("k", "cursor", "png", Convert.ToBase64String(png), "hx", hx, "hy", hy));
                        }
                        // Pacing: at 30 fps the budget is 1000 / 30 = 33 ms. A pass that took 20
                        // ms sleeps 13 ms, and a pass that took longer does not sleep.
                        int wait = 1000 / _fps - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                        if (wait > 0) System.Threading.Thread.Sleep(wait);
                    }
                }
            }
            catch (Exception e) { Log.Error("video", e); }
        }

        static string Layout(List<ScreenInfo> screens)
        {
            // Each screen's x, y, w and h, with p added for the primary, joined by semicolons, for
            // example 0,0,1920,1080p;1920,0,1280,1024. Comparing the strings catches moves,
            // resizes, added or removed monitors and a change of primary.
            return string.Join(";", screens.Select(s => s.X + "," + s.Y + "," + s.W + "," + s.H + (s.Primary ? "p" : "")));
        }

        // [2][seq:4][2 bytes, zero][width:2][height:2][count:2], then each rectangle [x:2][y:2][w:2][h:2][codec:1][length:4][bytes]
        void SendFrame(System.Drawing.Size size, List<EncodedRect> rects)
        {
            // 13 header bytes, plus 13 fixed bytes for each rectangle, plus its data.
            var b = new byte[13 + rects.Sum(r => 13 + r.Data.Length)];
            // Pre-increment, so the first picture is numbered 1; the video loop compares this
            // number with _acked.
            int seq = ++_seq;
            b[0] = SecureChannel.TypeVideo;
            // Put writes only the low 16 bits, so the 4-byte sequence goes in two halves: seq
            // 70000 (0x11170) writes 00 01 at offset 1 and 11 70 at offset 3. Offsets 5 and 6 stay
            // zero from the new array.
            Put(b, 1, seq >> 16); Put(b, 3, seq);
            // Width, height and rectangle count are each written as 16-bit big-endian values.
            Put(b, 7, size.Width); Put(b, 9, size.Height); Put(b, 11, rects.Count);
            int i = 13;
            foreach (var r in rects)
            {
                Put(b, i, r.X); Put(b, i + 2, r.Y); Put(b, i + 4, r.W); Put(b, i + 6, r.H);
                b[i + 8] = r.Codec;
                // The data length is split like the sequence number: high half at i+9, low half at
                // i+11, and the bytes follow at i+13.
                Put(b, i + 9, r.Data.Length >> 16); Put(b, i + 11, r.Data.Length);
                Buffer.BlockCopy(r.Data, 0, b, i + 13, r.Data.Length);
                i += 13 + r.Data.Length;
            }
            // Sent on the channel directly, not through Send; the video thread only starts after
            // authentication.
            _ch.Send(b, b.Length);
        }

        /// <summary>
        /// Writes the low 16 bits of v, high byte first; 1080 (0x438) gives 04 38.
        /// </summary>
        static void Put(byte[] b, int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }

        // Mouse positions are the picture's pixels; they are taken to the desk where the picture was when the viewer pointed.
        void OnInput(string k, Dictionary<string, object> d)
        {
            LastViewerInput = DateTime.UtcNow;
            System.Drawing.Point p;
            // Positions are offset by the last captured area. x 100 on a picture of a monitor
            // whose left edge is at 1920 on the desk becomes 2020.
            lock (_sharedLock) p = new System.Drawing.Point(_shared.X + Json.Int(d, "x"), _shared.Y + Json.Int(d, "y"));
            // Every event is captured in a closure and run on InputQueue, the thread that
            // SetBlockInput also uses.
            if (k == "m") InputQueue.Post(() => InputInjector.Move(p));
            else if (k == "mb") { int b = Json.Int(d, "b"); bool down = Json.Bool(d, "d"); InputQueue.Post(() => InputInjector.Button(p, b, down)); }
            else if (k == "mw") { int dx = Json.Int(d, "dx"), dy = Json.Int(d, "dy"); InputQueue.Post(() => InputInjector.Turn(p, dx, dy)); }
            else if (k == "key") { string code = Json.Str(d, "code"); bool down = Json.Bool(d, "d"); InputQueue.Post(() => InputInjector.Key(code, down)); }
            else if (k == "text") { string text = Json.Str(d, "s", ""); InputQueue.Post(() => InputInjector.Type(text)); }
            else if (k == "cad") InputQueue.Post(InputInjector.SecureAttention);
        }

        // ---------- Tools (issue 7): the remote shell (sh-), processes and system information (ps-), services (svc-) ----------
        // sh-start and sh-in start %ComSpec% when it is not running, sh-in writes a line to it, sh-stop ends it; its output
        // comes back as sh-out {text}, its end as sh-exit {code}, or sh-exit {error} when it could not start or take the line.
        // Every other request k is answered with k + "-r", with "error" when it failed.
        System.Diagnostics.Process _shell;

        void OnTools(string k, Dictionary<string, object> d)
        {
            // ps-info needs session.sysinfo, and every other tool request needs session.shell.
            if (!Can(k == "ps-info" ? "session.sysinfo" : "session.shell"))
            {
                // A refused shell request is answered as sh-exit, and any other request with k
                // plus -r.
                Send(Json.Obj("k", k.StartsWith("sh-") ? "sh-exit" : k + "-r", "error", "Not allowed in this session"));
                return;
            }
            if (k.StartsWith("sh-"))
            {
                // sh-stop has no reply of its own; the shell's output thread sends sh-exit once
                // the process ends.
                if (k == "sh-stop") { StopShell(); return; }
                try
                {
                    // Shell returns the running shell or starts one. A start or write failure is
                    // reported as sh-exit with the error, and the session goes on.
                    var sh = Shell();
                    if (k == "sh-in") sh.StandardInput.WriteLine(Json.Str(d, "text", ""));
                }
                catch (Exception e) { Send(Json.Obj("k", "sh-exit", "error", e.Message)); }
                return;
            }
            // The other tools run on the thread pool. Any exception becomes the reply's error, and
            // the reply is sent in every case.
            Task.Run(() =>
            {
                var r = Json.Obj("k", k + "-r");
                try { Tool(k, d, r); }
                catch (Exception e) { r["error"] = e.Message; }
                Send(r);
            });
        }

        void Tool(string k, Dictionary<string, object> d, Dictionary<string, object> r)
        {
            switch (k)
            {
                case "ps-list":
                    var list = new List<Dictionary<string, object>>();
                    // Each Process object is disposed after it is read.
                    foreach (var p in System.Diagnostics.Process.GetProcesses())
                        using (p)
                            try { list.Add(Json.Obj("name", p.ProcessName, "id", p.Id, "mem", p.WorkingSet64, "user", ProcessUser(p.Id))); }
                            catch { }       // it ended while being read
                    // Sorted by name, ignoring case.
                    r["list"] = list.OrderBy(p => (string)p["name"], StringComparer.OrdinalIgnoreCase).ToList();
                    break;
                case "ps-kill":
                    // The id is echoed in the reply. GetProcessById throws for an id with no
                    // process, and that becomes the error.
                    int id = Json.Int(d, "id");
                    r["id"] = id;
                    using (var p = System.Diagnostics.Process.GetProcessById(id))
                    {
                        Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": ending process " + p.ProcessName + " (" + id + ")");
                        p.Kill();
                        // Waits up to five seconds for the process to end, and the reply goes out
                        // either way.
                        p.WaitForExit(5000);
                    }
                    break;
                case "ps-info":
                    SysInfo(r);
                    break;
                case "svc-list":
                    var services = System.ServiceProcess.ServiceController.GetServices();
                    // Sorted by display name, ignoring case; the state is the
                    // ServiceControllerStatus name.
                    r["list"] = services.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .Select(s => (object)Json.Obj("name", s.ServiceName, "display", s.DisplayName, "state", s.Status.ToString())).ToList();
                    // The controllers are disposed only after the list has been built from them.
                    foreach (var s in services) s.Dispose();
                    break;
                case "svc-start": case "svc-stop":
                    string name = Json.Str(d, "name", "");
                    r["name"] = name;
                    // The log records the request before it is tried.
                    Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": " + (k == "svc-start" ? "starting" : "stopping") + " service " + name);
                    using (var s = new System.ServiceProcess.ServiceController(name))
                    {
                        if (k == "svc-start") s.Start(); else s.Stop();
                        // Waits up to 20 seconds for the target state. WaitForStatus throws when
                        // the state is not reached, and that becomes the error.
                        s.WaitForStatus(k == "svc-start" ? System.ServiceProcess.ServiceControllerStatus.Running : System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    }
                    break;
            }
        }

        System.Diagnostics.Process Shell()
        {
            var sh = _shell;
            // A running shell is reused, and one that has exited is replaced on the next request.
            if (sh != null && !sh.HasExited) return sh;
            // Falls back to cmd.exe when ComSpec is not set.
            string comspec = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            var psi = new System.Diagnostics.ProcessStartInfo(comspec)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // cmd.exe with echo off: no prompt and no copy of each line, which the window shows itself.
            if (System.IO.Path.GetFileName(comspec).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase)) psi.Arguments = "/Q";
            // Console programs write the OEM code page into a pipe.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            // The same process goes into _shell and into the local that the threads below capture.
            sh = _shell = System.Diagnostics.Process.Start(psi);
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": shell " + comspec + " started (" + sh.Id + ")");
            // stderr and stdout each get their own background thread, so neither pipe fills up and
            // blocks the other.
            new System.Threading.Thread(() => Pump(sh.StandardError)) { IsBackground = true }.Start();
            new System.Threading.Thread(() =>
            {
                // sh-exit is sent only after stdout has run dry and the process has exited, so
                // stdout output goes out before the exit code.
                Pump(sh.StandardOutput);
                try { sh.WaitForExit(); Send(Json.Obj("k", "sh-exit", "code", sh.ExitCode)); }
                catch { }
            }) { IsBackground = true }.Start();
            return sh;
        }

        // Output goes out as it comes, not by lines, so a prompt without a line end shows too.
        void Pump(System.IO.StreamReader from)
        {
            // Reads up to 4096 characters at a time. Read returns 0 at end of stream, which ends
            // the thread, and errors also end it without a message.
            var buf = new char[4096];
            int n;
            try { while ((n = from.Read(buf, 0, buf.Length)) > 0) Send(Json.Obj("k", "sh-out", "text", new string(buf, 0, n))); }
            catch { }
        }

        void StopShell()
        {
            var sh = _shell;
            // Kills the shell only while it is running; its output thread then reports sh-exit.
            try { if (sh != null && !sh.HasExited) sh.Kill(); }
            catch { }
        }

        /// <summary>
        /// Also used by AllowShutdown for this process's own token.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        // "DOMAIN\user" from the process's token; null where it can't be read.
        static string ProcessUser(int id)
        {
            IntPtr p = OpenProcess(0x1000, false, id), token;          // PROCESS_QUERY_LIMITED_INFORMATION
            if (p == IntPtr.Zero) return null;
            // Both handles are closed in finally blocks, the token in the inner one and the
            // process in the outer one, whichever way the method leaves.
            try
            {
                if (!OpenProcessToken(p, 8, out token)) return null;   // TOKEN_QUERY
                // Any failure to build the identity returns null.
                try { using (var w = new System.Security.Principal.WindowsIdentity(token)) return w.Name; }
                catch { return null; }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(p); }
        }

        /// <summary>
        /// Has the layout GlobalMemoryStatusEx fills in; Length must hold the struct's size before
        /// the call.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct MemoryStatus { public uint Length, Load; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus m);
        /// <summary>
        /// Milliseconds since the system started; SysInfo turns them into seconds.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern ulong GetTickCount64();

        // Sizes in bytes, uptime in seconds.
        static void SysInfo(Dictionary<string, object> r)
        {
            r["os"] = SystemInfo.OsName();
            r["machine"] = Environment.MachineName;
            // The user is whoever SystemInfo.LoggedOnUser reports, not necessarily the account
            // this process runs as.
            r["user"] = SystemInfo.LoggedOnUser();
            r["cpu"] = Processor();
            r["cores"] = Environment.ProcessorCount;
            var m = new MemoryStatus { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MemoryStatus)) };
            // The memory entries are present only when the call succeeds.
            if (GlobalMemoryStatusEx(ref m)) { r["memTotal"] = (long)m.TotalPhys; r["memFree"] = (long)m.AvailPhys; }
            // Only fixed drives that are ready are listed, each with its total and free bytes.
            r["disks"] = System.IO.DriveInfo.GetDrives().Where(v => v.DriveType == System.IO.DriveType.Fixed && v.IsReady)
                .Select(v => (object)Json.Obj("name", v.Name, "total", v.TotalSize, "free", v.AvailableFreeSpace)).ToList();
            // 90061000 ms since start gives 90061 seconds, about one day and one hour.
            r["uptime"] = (long)(GetTickCount64() / 1000);
        }

        // WMI on Windows; elsewhere the first "model name" of /proc/cpuinfo.
        static string Processor()
        {
            try
            {
                // Returns the name of the first processor WMI lists, trimmed.
                using (var q = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                    foreach (System.Management.ManagementObject o in q.Get()) return ((string)o["Name"]).Trim();
            }
            catch { }
            // A line such as model name : X gives the text after the first colon, trimmed. The
            // result is null when no such line exists or the file cannot be read.
            try { return System.IO.File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("model name")).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault(); }
            catch { return null; }
        }

        // The More menu and sound: the remote printer, awake, block-input, the privacy screen, the resolution, the
        // Windows sessions, run as administrator, power, switching sides, the direct path and the sound.
        RemotePrinter _printer;
        /// <summary>
        /// A non-null timer means keep-awake is on; SendState reports exactly that.
        /// </summary>
        System.Threading.Timer _awake;
        /// <summary>
        /// _blockInput records a block that succeeded. _privacyMine records whether this session's
        /// last privacy request showed the screen, so Cleanup hides only a screen it showed.
        /// </summary>
        volatile bool _blockInput, _privacyMine;
        SoundCapture _sound;
        readonly int _p2pPort;          // the server's UDP port for finding the direct path, 0 when it offers none
        /// <summary>
        /// Set once; later p2p requests are ignored while it exists.
        /// </summary>
        DirectLink _direct;
        /// <summary>
        /// The same text the other handlers use for a refusal.
        /// </summary>
        const string NotAllowed = "Not allowed in this session";

        void OnMore(string k, Dictionary<string, object> d)
        {
            // Read for every case. screen defaults to 0, the first monitor, when absent.
            bool on = Json.Bool(d, "on");
            int screen = Json.Int(d, "screen", 0);
            switch (k)
            {
                case "print":
                    // Made on first use. It is given Can and the same audit forwarding to the
                    // server as the file service.
                    if (_printer == null) _printer = new RemotePrinter(_ch, Can, (what, data) =>
                        _host.Link.Send(Json.Obj("t", "audit", "event", what, "sid", Sid, "viewer", ViewerName, "data", data)));
                    _printer.Handle(d);
                    break;
                case "awake":
                    // Needs session.control. Switching on starts a timer that fires at once and
                    // then every 30 seconds. Switching on twice or off twice changes nothing, and
                    // SendState reports the resulting state.
                    if (!Can("session.control")) { SendState(NotAllowed); break; }
                    // Without ES_CONTINUOUS each call only restarts the idle clocks, so no thread has to keep a state.
                    if (on && _awake == null) _awake = new System.Threading.Timer(_ => SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED), null, 0, 30000);
                    else if (!on && _awake != null) { _awake.Dispose(); _awake = null; }
                    SendState(null);
                    break;
                case "block-input":
                    if (!Can("session.privacy")) { SendState(NotAllowed); break; }
                    // SendState carries the result: no error when BlockInput succeeded on the
                    // input thread, a message otherwise.
                    SendState(SetBlockInput(on) ? null : "Windows did not " + (on ? "block" : "unblock") + " the keyboard and mouse there (it needs administrator rights).");
                    break;
                case "privacy":
                    if (!Can("session.privacy")) { SendState(NotAllowed); break; }
                    string media = Json.Str(d, "media");
                    // Showing and hiding run on the thread pool; the state reply goes out once it
                    // is done.
                    Task.Run(() =>
                    {
                        string error = null;
                        if (on) { error = PrivacyScreen.Show(media); _privacyMine = true; }
                        else { PrivacyScreen.Hide(); _privacyMine = false; }
                        SendState(error);
                    });
                    break;
                case "modes":
                    // The modes are listed even without permission, with the refusal as the error.
                    SendModes(screen, Can("session.control") ? null : NotAllowed);
                    break;
                case "resolution":
                    // A refused change skips SetResolution. The modes are resent in any case, and
                    // the screen list only after a change, because monitor sizes have moved.
                    string changeError = Can("session.control") ? SetResolution(DeviceOf(screen), Json.Int(d, "w", 0), Json.Int(d, "h", 0)) : NotAllowed;
                    SendModes(screen, changeError);
                    if (changeError == null) Send(Json.Obj("k", "screens", "screens", ScreenList(ScreenCapturer.Screens()), "screen", screen));
                    break;
                case "sessions":
                    // Without permission the viewer gets an empty list and the refusal.
                    if (Can("session.control")) SendSessions(null);
                    else Send(Json.Obj("k", "sessions", "list", new List<object>(), "error", NotAllowed));
                    break;
                // The error is decided in order: no permission, no service installed, then the
                // switch itself. WTSConnectSession brings the chosen session to the console with
                // an empty password and waits, and a failure is described by the last Win32 error.
                // The session list is sent again in every case.
                case "session-switch":
                    // Only SYSTEM (the service's helper) may bring another sign-in to the screen without its password.
                    SendSessions(!Can("session.control") ? NotAllowed : !ServiceControl.IsInstalled() ? "Switching needs unattended access on this computer."
                        : WTSConnectSession(Json.Int(d, "id", 0), WTSGetActiveConsoleSessionId(), "", true) ? null
                        : "Windows did not switch: " + new System.ComponentModel.Win32Exception().Message);
                    break;
                case "run-admin":
                    string file = Json.Str(d, "file", ""), args = Json.Str(d, "args", "");
                    // Needs both session.shell and session.control, matching the runadmin feature.
                    if (!Can("session.shell") || !Can("session.control")) { Send(Json.Obj("k", "run-admin-r", "file", file, "error", NotAllowed)); break; }
                    // Windows asks the person there first; the answer can take a while.
                    Task.Run(() =>
                    {
                        string error = null;
                        // ShellExecute with runas asks for elevation. A declined prompt or a
                        // missing file throws, and that becomes the error. The returned process is
                        // disposed at once and not waited for.
                        try { using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas" })) { } }
                        catch (Exception e) { error = "It did not start: " + e.Message; }
                        Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": run as administrator " + file + (error == null ? "" : ": " + error));
                        Send(Json.Obj("k", "run-admin-r", "file", file, "error", error));
                    });
                    break;
                case "power":
                    string action = Json.Str(d, "action", "");
                    // Power runs only with session.power; its result is the reply's error, null on
                    // success.
                    Send(Json.Obj("k", "power-r", "action", action, "error", Can("session.power") ? Power(action) : NotAllowed));
                    break;
                case "switch":
                    var offered = _host.SwitchOffered;
                    // The switch handler receives this session with the viewer's id and pass;
                    // without a handler or in a meeting the viewer gets a notice.
                    if (offered != null && !Meeting) offered(this, Json.Str(d, "id"), Json.Str(d, "pass"));
                    else Notify("This computer cannot switch sides.");
                    break;
                case "audio":
                    // Any running capture is stopped first, so audio on restarts capture and audio
                    // off only stops it.
                    var old = _sound; _sound = null; if (old != null) old.Dispose();
                    if (!on) break;
                    // Without permission the refusal comes back as audio-info, after the old
                    // capture has been stopped.
                    if (!Can("session.audio")) { Send(Json.Obj("k", "audio-info", "error", NotAllowed)); break; }
                    var ch = _ch;
                    _sound = new SoundCapture((rate, channels) => Send(Json.Obj("k", "audio-info", "rate", rate, "channels", channels)),
                        error => Send(Json.Obj("k", "audio-info", "error", error)), frame => ch.Send(frame, frame.Length));
                    break;
                case "p2p":
                    // As the viewer does at auth-ok: attached before the candidates go out, so an early probe is not lost.
                    if (_p2pPort <= 0 || _direct != null) break;
                    var channel = _ch;
                    var theirs = Json.Strings(d, "c");
                    // _direct is set before the task runs, so a repeated p2p message during
                    // discovery is ignored.
                    var link = _direct = channel.NewDirect();
                    Task.Run(() =>
                    {
                        try
                        {
                            channel.AttachDirect(link);
                            // Discovery goes to the host name of the configured server on the port
                            // the server offered.
                            link.Discover(new Uri(_settings.Server).Host, _p2pPort, 1000);
                            // The candidates go straight over the channel, after the link is
                            // attached, then the viewer's candidates start the link. Any error is
                            // only logged.
                            channel.SendJson(Json.Obj("k", "p2p", "c", link.Candidates()));
                            link.Start(theirs);
                        }
                        catch (Exception e) { Log.Info("direct: " + e.Message); }
                    });
                    break;
            }
        }

        void SendState(string error)
        {
            // Reports the awake timer, the input block this session made and whether a privacy
            // screen is showing, plus the error or null.
            Send(Json.Obj("k", "state", "awake", _awake != null, "blockInput", _blockInput, "privacy", PrivacyScreen.Showing, "error", error));
        }

        void CleanupMore()
        {
            var printer = _printer; if (printer != null) printer.Dispose();
            var awake = _awake; if (awake != null) awake.Dispose();
            // Unblocking is queued on the input thread, the same thread that made the block.
            if (_blockInput) InputQueue.Post(() => BlockInput(false));
            // Hides the privacy screen only when this session's last request showed it.
            if (_privacyMine) PrivacyScreen.Hide();
            var sound = _sound; if (sound != null) sound.Dispose();
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
        /// <summary>
        /// Without ES_CONTINUOUS, as the awake timer's note explains.
        /// </summary>
        const uint ES_SYSTEM_REQUIRED = 1, ES_DISPLAY_REQUIRED = 2;
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern bool BlockInput(bool block);

        // On the thread that injects the viewer's input: while input is blocked only the blocking thread may still inject.
        bool SetBlockInput(bool on)
        {
            // The result comes back from the input thread through the completion source.
            var done = new TaskCompletionSource<bool>();
            InputQueue.Post(() => done.TrySetResult(BlockInput(on)));
            // Waits at most three seconds; a timeout counts as failure and leaves _blockInput
            // unchanged.
            bool ok = done.Task.Wait(3000) && done.Task.Result;
            if (ok) _blockInput = on;
            return ok;
        }

        // Screen modes: what the monitor can run at, what it runs at, and whether that differs from what Windows has saved.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        struct DEVMODE
        {
            /// <summary>
            /// Field order and sizes follow the display DEVMODE layout that EnumDisplaySettingsW
            /// and ChangeDisplaySettingsExW read and fill.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency, ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
        }
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
        static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);
        /// <summary>
        /// This overload passes a null mode, which SetResolution uses to return to the saved
        /// settings.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        static extern int ChangeDisplaySettingsEx(string device, IntPtr dm, IntPtr hwnd, int flags, IntPtr param);
        const int ENUM_CURRENT_SETTINGS = -1, ENUM_REGISTRY_SETTINGS = -2, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000;

        /// <summary>
        /// Size is set to the struct's marshalled size before every call that fills it.
        /// </summary>
        static DEVMODE NewMode() { return new DEVMODE { Size = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DEVMODE)) }; }

        // The viewer's screen ids are ScreenCapturer's, the order of Screen.AllScreens; "all monitors" (-1) means the main one.
        static string DeviceOf(int screen)
        {
            var all = System.Windows.Forms.Screen.AllScreens;
            // An index outside Screen.AllScreens, including -1, falls back to the primary screen's
            // device.
            return (screen >= 0 && screen < all.Length ? all[screen] : System.Windows.Forms.Screen.PrimaryScreen).DeviceName;
        }

        void SendModes(int screen, string error)
        {
            string device = DeviceOf(screen);
            var modes = new List<int[]>();
            var dm = NewMode();
            // Mode indexes are enumerated from 0 until the call fails. Each width and height is
            // kept once, so 1920 x 1080 at 60 and at 144 Hz is one entry.
            for (int i = 0; EnumDisplaySettings(device, i, ref dm); i++)
            {
                int w = dm.PelsWidth, h = dm.PelsHeight;
                if (!modes.Any(m => m[0] == w && m[1] == h)) modes.Add(new[] { w, h });
            }
            var now = NewMode();
            // current is null when the current mode cannot be read.
            int[] current = EnumDisplaySettings(device, ENUM_CURRENT_SETTINGS, ref now) ? new[] { now.PelsWidth, now.PelsHeight } : null;
            var saved = NewMode();
            // True when the running size differs from the saved one, for example after a temporary
            // SetResolution.
            bool changed = current != null && EnumDisplaySettings(device, ENUM_REGISTRY_SETTINGS, ref saved) && (saved.PelsWidth != current[0] || saved.PelsHeight != current[1]);
            if (error == null && modes.Count == 0) error = "This computer did not list the modes of its screen.";
            // Sorted by width, then height, largest first; each entry is a [width, height] pair.
            Send(Json.Obj("k", "modes", "list", modes.OrderByDescending(m => m[0]).ThenByDescending(m => m[1]).Cast<object>().ToList(),
                "current", current, "changed", changed, "screen", screen, "error", error));
        }

        // Changed for now only: "back to the original" (0 x 0) and a restart return to the mode Windows has saved.
        string SetResolution(string device, int w, int h)
        {
            int r;
            // A width or height of 0 or less passes no mode, which returns the display to its
            // saved settings.
            if (w <= 0 || h <= 0) r = ChangeDisplaySettingsEx(device, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
            else
            {
                var dm = NewMode();
                // Only width and height are marked, so the other display settings are left as they
                // are.
                dm.Fields = DM_PELSWIDTH | DM_PELSHEIGHT;
                dm.PelsWidth = w; dm.PelsHeight = h;
                r = ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, 0, IntPtr.Zero);
            }
            Log.Info("session " + Sid.Substring(0, Math.Min(8, Sid.Length)) + ": resolution " + (w <= 0 ? "back to the original" : w + " x " + h) + (r == 0 ? "" : ", refused (" + r + ")"));
            // 0 is success, -2 gets the text about this monitor, and any other code is quoted in
            // the message.
            return r == 0 ? null : r == -2 ? "This monitor cannot run at " + w + " x " + h + "." : "Windows did not change the resolution (" + r + ").";
        }

        // The Windows sign-ins on this machine.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        struct WTS_SESSION_INFO { public int SessionId; public string WinStationName; public int State; }
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW")]
        static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")]
        static extern bool WTSQuerySessionInformation(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "WTSConnectSessionW")]
        static extern bool WTSConnectSession(int session, int target, string password, bool wait);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern int WTSGetActiveConsoleSessionId();
        /// <summary>
        /// Indexed by the State number that WTSEnumerateSessions returns; a number beyond the table
        /// gives an empty string.
        /// </summary>
        static readonly string[] SessionStates = { "active", "connected", "connecting", "shadowing", "disconnected", "idle", "listening", "reset", "down", "starting" };

        void SendSessions(string error)
        {
            var list = new List<object>();
            IntPtr all; int count;
            // Enumerates the sessions of the local machine.
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out all, out count))
            {
                // mine is the session this process runs in, which is marked current in the list.
                int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WTS_SESSION_INFO)), mine = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                for (int i = 0; i < count; i++)
                {
                    // The entries are read one at a time from the unmanaged array, at offset i
                    // times the struct size.
                    var s = (WTS_SESSION_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(all + i * size, typeof(WTS_SESSION_INFO));
                    if (s.SessionId == 0 || s.State == 6) continue;           // the services' session, and the ones listening for remote desktop
                    IntPtr name; int bytes; string user = null;
                    // The name buffer is freed after it is copied; a failed query leaves user
                    // null.
                    if (WTSQuerySessionInformation(IntPtr.Zero, s.SessionId, 5, out name, out bytes)) { user = System.Runtime.InteropServices.Marshal.PtrToStringUni(name); WTSFreeMemory(name); }
                    list.Add(Json.Obj("id", s.SessionId, "user", user, "station", s.WinStationName, "state", s.State < SessionStates.Length ? SessionStates[s.State] : "", "current", s.SessionId == mine));
                }
                // The array is freed only when the enumeration succeeded and allocated it.
                WTSFreeMemory(all);
            }
            else if (error == null) error = "The Windows sessions of this computer could not be read.";
            // canSwitch uses the same installed-service check that session-switch requires.
            Send(Json.Obj("k", "sessions", "list", list, "canSwitch", ServiceControl.IsInstalled(), "error", error));
        }

        // Power: locking, signing out, restarting.
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern bool ExitWindowsEx(uint flags, uint reason);
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSLogoffSession(IntPtr server, int session, bool wait);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
        static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")] static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int length, IntPtr previous, IntPtr needed);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
        struct TOKEN_PRIVILEGES { public int Count; public long Luid; public int Attributes; }
        /// <summary>
        /// The flags and the planned-shutdown reason passed to ExitWindowsEx below.
        /// </summary>
        const uint EWX_LOGOFF = 0, EWX_REBOOT = 2, EWX_FORCEIFHUNG = 0x10, SHTDN_REASON_FLAG_PLANNED = 0x80000000;

        static string Power(string action)
        {
            bool ok;
            // Locking needs no privilege; the result is whatever Native.LockWorkStation returns.
            if (action == "lock") ok = Native.LockWorkStation();
            // The service's helper is SYSTEM: ExitWindowsEx would end SYSTEM's logon, not the person's, so their session is ended by number.
            else if (action == "logoff") ok = RunsAsSystem() ? WTSLogoffSession(IntPtr.Zero, -1, false) : ExitWindowsEx(EWX_LOGOFF | EWX_FORCEIFHUNG, 0);
            else if (action == "restart") { AllowShutdown(); ok = ExitWindowsEx(EWX_REBOOT | EWX_FORCEIFHUNG, SHTDN_REASON_FLAG_PLANNED); }
            else return "Unknown action: " + action;
            Log.Info("power " + action + (ok ? "" : " failed"));
            // A failure is described by the last Win32 error, which the viewer sees in power-r.
            return ok ? null : "Windows did not do it: " + new System.ComponentModel.Win32Exception().Message;
        }

        static bool RunsAsSystem()
        {
            // Any failure to read the identity counts as not SYSTEM, and logoff then uses
            // ExitWindowsEx.
            try { using (var w = System.Security.Principal.WindowsIdentity.GetCurrent()) return w.IsSystem; }
            catch { return false; }
        }

        // A restart needs the shutdown privilege switched on in this process's token (OpenProcessToken and CloseHandle are the tools' above).
        static void AllowShutdown()
        {
            IntPtr token;
            if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, 0x28, out token)) return;    // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
            var p = new TOKEN_PRIVILEGES { Count = 1, Attributes = 2 };                                                 // SE_PRIVILEGE_ENABLED
            // The privilege is enabled only when its LUID is found. Failures here are not
            // reported; a refused restart then shows up in ExitWindowsEx's own error.
            if (LookupPrivilegeValue(null, "SeShutdownPrivilege", out p.Luid)) AdjustTokenPrivileges(token, false, ref p, 0, IntPtr.Zero, IntPtr.Zero);
            // The token handle is closed on every path that opened it.
            CloseHandle(token);
        }
    }
}
