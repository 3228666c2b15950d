/*
 * Runs the host side of remote sessions over the server link. It turns server "session" messages
 * into HostSession objects, runs each one on a background task, and cleans up when a session ends.
 * It checks password proofs against PBKDF2 keys derived with one salt and one iteration count, and
 * counts failed attempts toward a lockout. It also applies org policy from the server and runs the
 * presenter end of a meeting. The constructor must finish before messages arrive, because it sets
 * up the salt and the random password before it subscribes to the link. Sessions report back
 * through the internal Raise methods, and the broadcasts send to a snapshot of the session list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Brivaza
{
    /// <summary>Serves the control link to the server, accepts relayed sessions and owns the random password.</summary>
    sealed class HostManager
    {
        /// <summary>
        /// Holds the salt, the derived fixed password and the named passwords; every change is
        /// saved with the same machine flag the constructor got.
        /// </summary>
        public readonly Settings Settings;
        public readonly ServerLink Link;
        public string RandomPassword { get; private set; }
        readonly bool _machine;
        public bool Machine => _machine;   // the service's settings, not a person's: Settings.Save takes it
        /// <summary>
        /// Derived key of RandomPassword; only this key, not the plaintext, is checked in
        /// VerifyProof.
        /// </summary>
        byte[] _randomPw;
        /// <summary>
        /// Lock this list itself before touching it; everything else reads it through the Sessions
        /// copy.
        /// </summary>
        readonly List<HostSession> _sessions = new List<HostSession>();
        public Func<HostSession, int, Task<bool>> AskPermission;   // asks the person at the host to approve a connection
        public Func<HostSession, Task<bool>> AskVoice;
        public event Action SessionsChanged, PasswordChanged;
        public event Action<HostSession, string, string> ChatReceived;   // session, author, text
        public event Action<string> ClipboardFromViewer;
        /// <summary>
        /// Timestamps of recent failures; locking this list also guards _lockedUntil.
        /// </summary>
        readonly List<DateTime> _failures = new List<DateTime>();
        DateTime _lockedUntil = DateTime.MinValue;
        /// <summary>
        /// Every derivation uses this count, and saved keys are stored already derived, so changing
        /// it stops saved passwords from matching.
        /// </summary>
        public const int Iterations = 100000;

        /// <summary>
        /// Key of the one-use switch password; it is null once used, and it is only valid while
        /// UtcNow is before _switchUntil.
        /// </summary>
        byte[] _switchPw;
        DateTime _switchUntil;
        readonly object _switchLock = new object();

        // One-use password, valid for two minutes.
        public string NewSwitchPassword()
        {
            // Only the derived key is kept, and the plaintext goes to the caller; a second call
            // replaces any earlier switch password.
            var pw = Crypto.RandomPassword(20);
            lock (_switchLock) { _switchPw = Crypto.Pbkdf2(pw, Salt, Iterations); _switchUntil = DateTime.UtcNow.AddMinutes(2); }
            return pw;
        }

        // One-use handover token, valid for five minutes.
        byte[] _handPw;
        /// <summary>
        /// The plaintext token is kept as well because TakeHandover compares the raw token, while
        /// VerifyProof checks the derived _handPw.
        /// </summary>
        string _handToken;
        DateTime _handUntil;
        HostSession _handFrom;
        public string NewHandover(HostSession from)
        {
            var token = Crypto.RandomPassword(24);
            lock (_switchLock)
            {
                _handPw = Crypto.Pbkdf2(token, Salt, Iterations);
                _handToken = token;
                _handUntil = DateTime.UtcNow.AddMinutes(5);
                _handFrom = from;
            }
            return token;
        }
        /// <summary>
        /// Returns the session that made the handover when the token matches before expiry, then
        /// clears the token so a repeat call returns null.
        /// </summary>
        public HostSession TakeHandover(string token)
        {
            lock (_switchLock)
            {
                if (_handToken == null || token == null || DateTime.UtcNow >= _handUntil) return null;
                if (!Crypto.FixedEquals(Encoding.UTF8.GetBytes(_handToken), Encoding.UTF8.GetBytes(token))) return null;
                var from = _handFrom;
                _handToken = null; _handPw = null; _handFrom = null;   // one use
                return from;
            }
        }
        /// <summary>
        /// Counts the random, fixed and named passwords and a switch password that has not expired;
        /// the handover key is not counted.
        /// </summary>
        public bool HasAnyPassword => (_switchPw != null && DateTime.UtcNow < _switchUntil) || _randomPw != null || !string.IsNullOrEmpty(Settings.FixedPassword) || Settings.Passwords.Count > 0;
        /// <summary>
        /// Holds the most recently constructed instance.
        /// </summary>
        public static HostManager Current;
        public Action<HostSession, string, string> SwitchOffered;

        public HostManager(Settings settings, ServerLink link, bool machine)
        {
            Settings = settings; Link = link; _machine = machine; Current = this;
            // The salt is made once and saved right away, so keys stored later can still be
            // checked after a restart; a new salt would make every stored key unmatchable.
            if (string.IsNullOrEmpty(Settings.Salt))
            {
                Settings.Salt = Convert.ToBase64String(Crypto.RandomBytes(16));
                Settings.Save(machine);
            }
            // This needs Salt, which is why it runs after the salt setup.
            NewRandomPassword();
            Link.MessageReceived += OnServerMessage;
        }

        /// <summary>
        /// Decodes Settings.Salt again on every read.
        /// </summary>
        public byte[] Salt => Convert.FromBase64String(Settings.Salt);

        public void NewRandomPassword()
        {
            // A length of zero or less turns the random password off, which drops it from
            // VerifyProof and HasAnyPassword.
            if (Settings.RandomPasswordLength <= 0) { RandomPassword = null; _randomPw = null; }
            else
            {
                RandomPassword = Crypto.RandomPassword(Settings.RandomPasswordLength);
                _randomPw = Crypto.Pbkdf2(RandomPassword, Salt, Iterations);
            }
            PasswordChanged?.Invoke();
        }

        public void SetFixedPassword(string password)
        {
            // Stores the base64 of the derived key; an empty or null password clears the fixed
            // password.
            Settings.FixedPassword = string.IsNullOrEmpty(password) ? null : Convert.ToBase64String(Crypto.Pbkdf2(password, Salt, Iterations));
            Settings.Save(_machine);
        }

        public byte[] KeyFor(string password) => Crypto.Pbkdf2(password, Salt, Iterations);

        public void SetNamedPassword(string name, string password)
        {
            // An empty password removes the name; otherwise the entry is added or overwritten.
            if (string.IsNullOrEmpty(password)) Settings.Passwords.Remove(name);
            else Settings.Passwords[name] = Convert.ToBase64String(KeyFor(password));
            Settings.Save(_machine);
        }

        // Constant-time check against every saved password. Returns the matching name: "random", "main", a saved
        // password's name, "switch" or "handover"; null when none matches.
        public string VerifyProof(byte[] proof, byte[] transcript)
        {
            // Candidate order decides which name wins when several keys match: random, main, named
            // passwords in dictionary order, switch, then handover.
            var candidates = new List<KeyValuePair<string, byte[]>>();
            if (_randomPw != null) candidates.Add(new KeyValuePair<string, byte[]>("random", _randomPw));
            // A stored value that is not valid base64 is skipped silently.
            if (!string.IsNullOrEmpty(Settings.FixedPassword))
                try { candidates.Add(new KeyValuePair<string, byte[]>("main", Convert.FromBase64String(Settings.FixedPassword))); } catch { }
            // Every candidate is tested and none gets early-returned on, so the total work done
            // does not reveal which one matched.
            foreach (var kv in Settings.Passwords)
                try { candidates.Add(new KeyValuePair<string, byte[]>(kv.Key, Convert.FromBase64String(kv.Value))); } catch { }
            // The keys are copied under the lock, so another thread clearing them later does not
            // affect this check.
            byte[] sw = null, hp = null;
            lock (_switchLock)
            {
                if (_switchPw != null && DateTime.UtcNow < _switchUntil) sw = _switchPw;
            }
            if (sw != null) candidates.Add(new KeyValuePair<string, byte[]>("switch", sw));
            lock (_switchLock) { if (_handPw != null && DateTime.UtcNow < _handUntil) hp = _handPw; }
            if (hp != null) candidates.Add(new KeyValuePair<string, byte[]>("handover", hp));
            string hit = null;
            // The proof is an HMAC of the transcript keyed by a derived key, so only someone who
            // knows that password can produce a matching proof.
            foreach (var c in candidates)
                if (Crypto.FixedEquals(Crypto.Hmac(c.Value, transcript), proof) && hit == null) hit = c.Key;  // all tested, first hit wins
            if (hit == "switch") lock (_switchLock) _switchPw = null;   // one use
            // A handover match clears only _handPw; the token and _handFrom stay in place for
            // TakeHandover.
            if (hit == "handover") lock (_switchLock) _handPw = null;   // one use
            return hit;
        }

        public bool Locked { get { lock (_failures) return DateTime.UtcNow < _lockedUntil; } }

        /// <summary>
        /// Failures older than ten minutes are dropped first. For example, failures at minutes 0,
        /// 2, 4, 6 and 8 lock until minute 13 and clear the list. A failure at 0 followed by one at
        /// 11 counts as one, because the first is more than ten minutes old. The lock state is not
        /// checked here.
        /// </summary>
        public void RecordFailure()
        {
            lock (_failures)
            {
                var now = DateTime.UtcNow;
                _failures.RemoveAll(t => (now - t).TotalMinutes > 10);
                _failures.Add(now);
                if (_failures.Count >= 5) { _lockedUntil = now.AddMinutes(5); _failures.Clear(); Log.Info("password lockout started"); }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can loop over it while sessions are added or removed.
        /// </summary>
        public List<HostSession> Sessions { get { lock (_sessions) return _sessions.ToList(); } }

        // Admin policy of the org the server assigned to this machine. Cleared when detached.
        public bool PolicyAsk, PolicyLock, PolicyNoClipboard, PolicyHideWallpaper; public int PolicyIdleMinutes;
        /// <summary>
        /// Created on the first ApplyPolicy and never replaced; it ticks every 20 seconds.
        /// </summary>
        System.Threading.Timer _idleTimer;

        // The presenter end of a meeting. null when not presenting.
        public string MeetingCode, MeetingTitle, MeetingError; public int MeetingScreen;
        public nint MeetingWindow;
        public volatile int MeetingShareVersion;   // bumped when the shared screen or window changes
        public volatile string LastImageFromViewer;
        public string[] MeetingViewers = new string[0];
        /// <summary>
        /// While this is non-null, the welcome handler sends the present request again, so
        /// presenting carries on after a reconnect.
        /// </summary>
        string _presentKey;
        public event Action MeetingChanged;

        void RaiseMeeting() => MeetingChanged?.Invoke();

        /// <summary>
        /// Only true after present-ok sets MeetingCode, not as soon as Present is called.
        /// </summary>
        public bool Presenting => MeetingCode != null;

        /// <summary>
        /// Sends the request and waits: MeetingCode is set by present-ok, or MeetingError by
        /// present-fail. A null key becomes an empty string.
        /// </summary>
        public void Present(string key, int screen, nint window)
        {
            MeetingScreen = screen; MeetingWindow = window; MeetingShareVersion++;
            MeetingError = null;
            _presentKey = (key ?? "").Trim();
            Link.Send(Json.Obj("t", "present", "key", _presentKey, "name", SystemInfo.PersonName()));
        }

        /// <summary>
        /// Changes only local state; nothing is sent to the server.
        /// </summary>
        public void ChangeShare(int screen, nint window)
        {
            MeetingScreen = screen; MeetingWindow = window;
            MeetingShareVersion++;
        }

        /// <summary>
        /// Sends present-stop only while a request is outstanding, clears all meeting state, ends
        /// meeting sessions and keeps the reason in MeetingError.
        /// </summary>
        public void StopPresenting(string why = null)
        {
            if (_presentKey != null) Link.Send(Json.Obj("t", "present-stop"));
            _presentKey = null; MeetingCode = null; MeetingTitle = null; MeetingViewers = new string[0]; MeetingError = why;
            foreach (var s in Sessions) if (s.Meeting) s.Disconnect("the presenter stopped");
            RaiseMeeting();
        }

        /// <summary>
        /// A null policy resets everything: flags false, idle time 0, watch lists empty, privacy
        /// fields null.
        /// </summary>
        void ApplyPolicy(Dictionary<string, object> p)
        {
            PolicyAsk = p != null && Json.Bool(p, "askBeforeConnect");
            PolicyLock = p != null && Json.Bool(p, "lockOnDisconnect");
            PolicyNoClipboard = p != null && Json.Bool(p, "clipboardOff");
            PolicyHideWallpaper = p != null && Json.Bool(p, "hideWallpaper");
            // Clamped to 0–1440 minutes; for example, 2000 becomes 1440 and -5 becomes 0.
            PolicyIdleMinutes = p == null ? 0 : Math.Max(0, Math.Min(1440, Json.Int(p, "idleMinutes")));
            var w = p == null ? null : Json.Map(p, "watch");
            // Each watch list keeps at most its first 20 entries.
            StatusReporter.WatchServices = w == null ? new string[0] : Json.Strings(w, "services").Take(20).ToArray();
            StatusReporter.WatchProcesses = w == null ? new string[0] : Json.Strings(w, "processes").Take(20).ToArray();
            StatusReporter.WatchEventSources = w == null ? new string[0] : Json.Strings(w, "eventSources").Take(20).ToArray();
            // The callback reads PolicyIdleMinutes on each tick, so later policy changes apply
            // without a new timer. For example, with idle at 15 and the last input 16 minutes ago,
            // the session ends within about 20 seconds. Sessions that are unauthenticated or part
            // of a meeting are skipped.
            if (_idleTimer == null) _idleTimer = new System.Threading.Timer(_ =>
            {
                var idle = PolicyIdleMinutes; if (idle <= 0) return;
                foreach (var x in Sessions)
                    if (x.Authenticated && !x.Meeting && (DateTime.UtcNow - x.LastViewerInput).TotalMinutes >= idle)
                    { Log.Info("session idle for " + idle + " min, ended"); x.Disconnect("idle"); }
            }, null, 20000, 20000);
            PrivacyScreen.PolicyKind = p == null ? null : Json.Str(p, "privacyKind");
            PrivacyScreen.PolicyUrl = p == null ? null : Json.Str(p, "privacyUrl");
            PrivacyScreen.PolicyText = p == null ? null : Json.Str(p, "privacyText");
            PrivacyScreen.Server = Settings.Server;
        }

        void OnServerMessage(Dictionary<string, object> m)
        {
            var t = Json.Str(m, "t");
            // Policy is applied only when the welcome names an org; otherwise it is cleared.
            if (t == "welcome") { ApplyPolicy(Json.Map(m, "org") != null ? Json.Map(m, "policy") : null); if (_presentKey != null) Link.Send(Json.Obj("t", "present", "key", _presentKey, "name", SystemInfo.PersonName())); return; }
            if (t == "present-ok") { MeetingCode = Json.Str(m, "code"); MeetingTitle = Json.Str(m, "title"); MeetingError = null; RaiseMeeting(); return; }
            // Clearing the key stops the request from being sent again on reconnect.
            if (t == "present-fail") { _presentKey = null; MeetingCode = null; MeetingError = Json.Str(m, "error", "Could not start presenting."); RaiseMeeting(); return; }
            if (t == "present-state") { MeetingViewers = Json.Strings(m, "viewers").ToArray(); RaiseMeeting(); return; }
            // The key is cleared first, so StopPresenting does not send present-stop for a meeting
            // the server has already ended.
            if (t == "present-end") { _presentKey = null; StopPresenting(Json.Str(m, "reason", "The meeting has ended.")); return; }
            // A meeting session is refused unless this host is presenting that same meeting code.
            if (t == "session" && Json.Str(m, "kind") == "meeting" && (MeetingCode == null || Json.Str(m, "meeting") != MeetingCode))
            { Link.Send(Json.Obj("t", "session-refused", "sid", Json.Str(m, "sid"), "reason", "not presenting")); return; }
            if (t == "config" && m.ContainsKey("policy")) { ApplyPolicy(Json.Map(m, "policy")); return; }
            if (t == "detached") { ApplyPolicy(null); return; }
            // Any other message type is ignored.
            if (t != "session") return;
            var s = new HostSession(this, m);
            // The session is listed and announced before Run starts.
            lock (_sessions) _sessions.Add(s);
            Raise();
            // Runs on the thread pool; errors are logged, and the finally block always cleans up
            // and removes the session.
            Task.Run(async () =>
            {
                try { await s.Run().ConfigureAwait(false); }
                catch (Exception ex) { Log.Error("session", ex); }
                finally
                {
                    s.Cleanup();
                    bool last;
                    // The removal and the "last" check share one lock, so two sessions ending
                    // together cannot both see themselves as the last. A session still waiting
                    // for its password does not count: it never had the screen.
                    lock (_sessions) { _sessions.Remove(s); last = !_sessions.Any(x => x.Authenticated); }
                    if (s.Authenticated)
                    {
                        // ReleaseAll is posted to the input queue for every authenticated session
                        // that ends.
                        InputQueue.Post(InputInjector.ReleaseAll);
                        // The random password is replaced only when this session authenticated
                        // with "password" and no authenticated session remains.
                        if (last && s.Auth == "password") NewRandomPassword();
                        if (last) Wallpaper.Restore();
                        if (last && (Settings.LockOnDisconnect || PolicyLock)) Native.LockWorkStation();
                    }
                    Raise();
                }
            });
        }

        /// <summary>
        /// Fires SessionsChanged, then sends each authenticated session the list of all
        /// authenticated sessions.
        /// </summary>
        void Raise()
        {
            SessionsChanged?.Invoke();
            var all = Sessions.Where(x => x.Authenticated).ToList();
            // Each authenticated session gets the participant list; "you" marks the recipient.
            foreach (var s in all) s.SendParticipants(all.Select(o => Json.Obj("name", o.ViewerName, "org", o.ViewerOrg,
                "since", (long)(o.Started.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                "you", o == s, "backstage", o.Kind == "backstage", "id", o.Sid.Substring(0, 8),
                "canEnd", o != s && s.Can("session.power"))).ToList());
        }

        /// <summary>
        /// Entry points the sessions use to report list changes, chat and clipboard text.
        /// </summary>
        internal void RaiseChanged() => Raise();
        internal void RaiseChat(HostSession s, string from, string text) => ChatReceived?.Invoke(s, from, text);
        internal void RaiseClipboard(string text) => ClipboardFromViewer?.Invoke(text);
        /// <summary>
        /// Sends to every listed session; any further filtering is left to HostSession.
        /// </summary>
        public void BroadcastClipboardFiles(string[] paths)
        { foreach (var s in Sessions) s.SendClipboardFiles(paths); }

        public void BroadcastClipboardImage()
        {
            // The clipboard is not read at all when no authenticated session exists.
            if (!Sessions.Any(s => s.Authenticated)) return;
            var png = ClipFiles.ReadImage(out var fp);
            // A fingerprint equal to LastImageFromViewer is not sent again.
            if (png == null || fp == LastImageFromViewer) return;
            foreach (var s in Sessions) s.SendClipboardImage(png, fp);
        }

        public void BroadcastClipboardImage(byte[] png, string fp)
        {
            // Images above 5 MiB (5,242,880 bytes) or without a fingerprint are dropped.
            if (png == null || png.Length > 5 * 1024 * 1024 || fp == null || fp == LastImageFromViewer) return;
            foreach (var s in Sessions) s.SendClipboardImage(png, fp);
        }

        public void BroadcastClipboard(string text)
        { foreach (var s in Sessions) s.SendClipboard(text); }

        /// <summary>
        /// Sends the text to every listed session.
        /// </summary>
        public void BroadcastChat(string text)
        {
            foreach (var s in Sessions) s.SendChat(text);
        }
    }
}
