using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>
    /// The smallest failure worth naming: we got an answer, and it was a no.
    /// </summary>
    sealed class ApiException : Exception
    {
        public readonly int Status;
        public ApiException(int status, string message) : base(message) { Status = status; }
    }

    /// <summary>
    /// Your Brivaza account. Fetched once when the app starts and refreshed after
    /// anything that could change it, so every screen can always show where you
    /// stand without making its own call to the network.
    /// </summary>
    internal static class Account
    {
        public static bool Covered;         // your plan, or your organisation's plan, or the trial
        public static bool Known;
        public static int Used, Limit;      // trial sessions, if that is how you are using it
        public static string Email, Name, Team, Plan, Status;

        /// <summary>Raised whenever this changes.</summary>
        public static event Action Changed;

        /// <summary>Each entry of a JSON array, whatever its shape.</summary>
        static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> d, string key)
        {
            object raw;
            // A string value is skipped explicitly because a string is itself IEnumerable and
            // would otherwise be walked character by character.
            if (d == null || !d.TryGetValue(key, out raw) || raw is string) yield break;
            var arr = raw as IEnumerable; if (arr == null) yield break;
            // Entries that are not objects are dropped silently, so a malformed element cannot
            // stop the rest of the list.
            foreach (var o in arr) { var m = o as Dictionary<string, object>; if (m != null) yield return m; }
        }

        /// <summary>
        /// Other computers this Windows user can use without typing an ID:
        /// their own other machines, and any computer in their address book.
        /// Both reads need an account; a free session gets an empty list.
        /// </summary>
        public sealed class SavedComputer
        {
            public string Id;
            public string Name;      // whatever was given, else the id
            public string Note;      // the user it runs under, or the folder it is filed in
            public bool Online;      // right now
        }
        public static List<SavedComputer> Saved = new List<SavedComputer>();

        static List<SavedComputer> LoadSaved(Settings s)
        {
            var found = new List<SavedComputer>();
            var seen = new HashSet<string>();

            // Your own computers first: they are the likeliest remote board.
            try
            {
                foreach (var d in Items(Call(s, "GET", "/api/devices", null), "devices"))
                {
                    // The device list is read first so that, on a duplicate id, your own machine's
                    // name and user win over an address-book alias; this machine is left out of
                    // both lists.
                    var id = Json.Str(d, "id", null); if (id == null || id == s.DeviceId || !seen.Add(id)) continue;
                    found.Add(new SavedComputer {
                        Id = id,
                        Name = Json.Str(d, "name", null) ?? Json.Str(d, "hostname", null) ?? id,
                        Online = Json.Bool(d, "online", false),
                        Note = Json.Str(d, "osUser", null),
                    });
                }
            }
            catch (ApiException) { }

            try
            {
                foreach (var e in Items(Call(s, "GET", "/api/addressbook", null), "entries"))
                {
                    var id = Json.Str(e, "deviceId", null); if (id == null || id == s.DeviceId || !seen.Add(id)) continue;
                    found.Add(new SavedComputer {
                        Id = id,
                        Name = Json.Str(e, "alias", null) ?? id,
                        Online = Json.Bool(e, "online", false),
                        Note = Json.Str(e, "folder", null),
                    });
                }
            }
            catch (ApiException) { }

            return found;
        }

        /// <summary>
        /// This machine's mark, made safe to pass in a URL.
        /// </summary>
        public static string Hardware
        {
            get
            {
                var m = Settings.CurrentMachineMark();
                // Replacing '+' with '-' and '/' with '_' turns standard Base64 into the URL-safe
                // alphabet, e.g. "a+b/" becomes "a-b_"; null stays null.
                return m == null ? null : m.Replace('+', '-').Replace('/', '_');
            }
        }

        /// One round trip to the Brivaza site, with this machine's account attached.
        /// Returns the parsed reply. Throws with the server's own sentence for the
        /// user, never a stack trace.
        public static Dictionary<string, object> Call(Settings s, string method, string path,
                                                       Dictionary<string, object> body = null, string token = null)
        {
            var url = s.Server.TrimEnd('/') + path;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.Timeout = 15000;
            req.UserAgent = Program.Brand + "/" + Program.Version;
            // Passing "" instead of null sends the request with no Authorization header even when
            // a saved token exists; sign-in and registration rely on this.
            token = token ?? s.AccountToken;
            if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;

            try
            {
                if (body != null)
                {
                    req.ContentType = "application/json";
                    var data = Encoding.UTF8.GetBytes(Json.Write(body));
                    using (var st = req.GetRequestStream()) st.Write(data, 0, data.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream()))
                    return Json.Parse(r.ReadToEnd()) ?? new Dictionary<string, object>();
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // Status 0 means no HTTP reply at all, which sets it apart from any real server
                // status.
                if (resp == null) throw new ApiException(0, "The server could not be reached. Check your internet connection.");
                using (var r = new StreamReader(resp.GetResponseStream()))
                {
                    var d = Json.Parse(r.ReadToEnd());
                    throw new ApiException((int)resp.StatusCode,
                        d == null ? "The request failed." : Json.Str(d, "error", "The request failed."));
                }
            }
        }

        /// <summary>One status check, on a worker thread. Silent when there is no
        /// network: the last answer stays until the next refresh succeeds.</summary>
        public static void Refresh(Settings s)
        {
            Task.Run(delegate
            {
                try
                {
                    // The hardware mark is escaped again here even though it is already URL-safe;
                    // a missing mark becomes an empty hw value rather than the text "null".
                    var hw = "/api/trial?hw=" + Uri.EscapeDataString(Hardware ?? "")
                           + (s.DeviceId != null ? "&device=" + s.DeviceId : "");
                    Dictionary<string, object> r;
                    // The retry below runs once: after the token is cleared, Call sends no
                    // Authorization header, so a second 401 propagates to the outer catch and the
                    // previous status stays in place.
                    try { r = Call(s, "GET", hw, null); }
                    catch (ApiException ex)
                    {
                        // A login that has gone stale is just a login that needs doing again.
                        if (ex.Status != 401 || string.IsNullOrEmpty(s.AccountToken)) throw;
                        // Clearing the token before retrying lets the same request come back as an
                        // anonymous check, so a free trial still reports its count instead of
                        // failing.
                        s.AccountToken = null; s.AccountEmail = null; s.Save(false);
                        r = Call(s, "GET", hw, null);
                    }
                    Covered = Json.Bool(r, "covered", false);
                    Used = Json.Int(r, "used", 0);
                    Limit = Json.Int(r, "limit", 0);
                    object a;
                    var acct = r.TryGetValue("account", out a) ? a as Dictionary<string, object> : null;
                    Email  = acct == null ? null : Json.Str(acct, "email", null);
                    Name   = acct == null ? null : Json.Str(acct, "name", null);
                    Team   = acct == null ? null : Json.Str(acct, "team", null);
                    Plan   = acct == null ? null : Json.Str(acct, "plan", null);
                    Status = acct == null ? null : Json.Str(acct, "status", null);
                    // An empty "account" in the reply while a token is held means the login is no
                    // longer valid, so the token and email are dropped and later calls go out
                    // unauthenticated.
                    if (acct == null && !string.IsNullOrEmpty(s.AccountToken))
                    {
                        // The server no longer knows this login; do not keep offering it.
                        s.AccountToken = null; s.AccountEmail = null; s.Save(false);
                    }

                    // Only for a signed-in user: an address book only exists for an account.
                    Saved = acct == null ? new List<SavedComputer>() : LoadSaved(s);
                    // Known is set last, so Summary stays empty until one full reply has been
                    // read; a failure partway leaves Known unchanged.
                    Known = true;
                }
                catch (Exception e) { Log.Info("account: " + e.Message); }
                // Changed fires even when the check failed, so listeners must cope with fields
                // that still hold the previous answer, or Known still false on the first run.
                var handler = Changed;
                if (handler != null) handler();
            });
        }

        /// <summary>The one line of account state the tray can afford.</summary>
        public static string Summary(Settings s)
        {
            if (!Known) return "";
            var who = Email != null ? "Signed in as " + Email + "  ·  " : "";
            if (Covered)
                return who + (Plan ?? "Subscription") + (Email == null ? " active on this computer" : "");

            var trial = Limit > 0 ? "Free trial: " + Used + " of " + Limit + " sessions used" : "Free trial";
            // Once the trial is used up, this message replaces the count, e.g. Used 5, Limit 5
            // gives "Free trial used up (5 of 5 sessions)".
            if (Limit > 0 && Used >= Limit)
                trial = "Free trial used up (" + Limit + " of " + Limit + " sessions). A subscription is needed to connect.";
            else if (Status == "expired" || Status == "trial_ended") trial += "  ·  no active subscription";
            return who + trial;
        }

        public static void SignOut(Settings s)
        {
            // The token is copied before being cleared so logout can still present it to the
            // server after the local sign-out.
            var t = s.AccountToken;
            // Local sign-out happens first and does not wait on the network, so it takes effect
            // even when offline.
            s.AccountToken = null; s.AccountEmail = null; s.Save(false);
            Task.Run(delegate
            {
                try { if (t != null) Call(s, "POST", "/api/auth/logout", Json.Obj(), t); }
                catch { /* best effort */ }
                // Refresh runs after logout is attempted, so the status it fetches already
                // reflects the signed-out state.
                Refresh(s);
            });
        }
    }

    /// <summary>Sign in to your Brivaza account, with a second factor where the account has one.</summary>
    internal sealed class AccountForm : ThemedForm
    {
        private readonly Settings _settings;
        private readonly TextBox _name, _company, _email, _password, _code;
        private readonly Label _title, _lead, _note;
        private readonly Label _lName, _lCompany, _lCode, _lEmail, _lPassword;
        private readonly Button _go;
        private readonly LinkLabel _switch, _forgot;
        private bool _signup;
        private string _pendingToken;

        public AccountForm(Settings s, Icon icon)
        {
            _settings = s;
            Text = "Brivaza account"; Icon = icon;
            Font = Theme.Ui(9.75f); BackColor = Theme.Surface;
            ClientSize = new Size(420, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            _title = new Label { Font = Theme.Display(19, FontStyle.Bold), ForeColor = Theme.Ink,
                                 Location = new Point(28, 24), AutoSize = true };
            _lead = new Label { ForeColor = Theme.Muted, Location = new Point(30, 62), Size = new Size(362, 40) };

            Func<string, int, Label> mk = delegate(string t, int y)
            {
                var lb = new Label { Text = t, ForeColor = Theme.Muted, Location = new Point(30, y), AutoSize = true };
                Controls.Add(lb); return lb;
            };
            Func<int, bool, TextBox> tb = delegate(int y, bool pw)
            {
                var t = new TextBox { Location = new Point(30, y), Size = new Size(360, 28),
                                      BorderStyle = BorderStyle.FixedSingle, Font = Theme.Ui(11f), UseSystemPasswordChar = pw };
                Controls.Add(t); return t;
            };
            _lName = mk("Your name", 108);    _name = tb(128, false);
            _lCompany = mk("Company or team (optional)", 164); _company = tb(184, false);
            _lEmail = mk("Email", 220);       _email = tb(240, false);
            _lPassword = mk("Password", 276); _password = tb(296, true);
            _lCode = mk("6-digit code from your authenticator app", 332); _code = tb(352, false); _code.MaxLength = 8;

            _note = new Label { ForeColor = Theme.Bad, Location = new Point(30, 336), Size = new Size(360, 36) };
            _go = Theme.PrimaryButton("Sign in"); _go.SetBounds(30, 384, 360, 38);

            _switch = new LinkLabel { Location = new Point(28, 434), AutoSize = true,
                                      LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark };
            _forgot = new LinkLabel { Text = "Forgot password?", Location = new Point(280, 434), AutoSize = true,
                                      LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark };
            Controls.Add(_title); Controls.Add(_lead); Controls.Add(_note); Controls.Add(_go);
            Controls.Add(_switch); Controls.Add(_forgot);

            _go.Click += delegate { Submit(); };
            _switch.LinkClicked += delegate
            {
                // Switching mode drops any pending second-factor token, so the next submit starts
                // again from the password.
                _signup = !_signup; _pendingToken = null; ApplyMode();
            };
            _forgot.LinkClicked += delegate { Open("/forgot.html"); };
            AcceptButton = _go;

            _email.Text = s.AccountEmail ?? "";
            ApplyMode();
        }

        void Open(string path) { try { System.Diagnostics.Process.Start(_settings.Server.TrimEnd('/') + path); } catch { } }

        void ApplyMode()
        {
            // A pending token means the password step passed and only the second factor remains;
            // the whole layout follows from this flag.
            bool mfa = _pendingToken != null;
            _title.Text = mfa ? "Two-step sign-in" : (_signup ? "Create your account" : "Sign in");
            _lead.Text = mfa ? "Enter the code from your authenticator app to finish signing in."
                       : _signup ? "One account holds your subscription and your saved computers, on every PC you sign in to."
                       : "Sign in to use your subscription and your saved computers on this PC.";

            // Sign-up shows name and company above the email, so the email row moves down from 108
            // to 220.
            int y = _signup && !mfa ? 220 : 108;
            _lName.Visible = _name.Visible = _signup && !mfa;
            _lCompany.Visible = _company.Visible = _signup && !mfa;
            _lCode.Visible = _code.Visible = mfa;

            _lEmail.Top = y; _email.Top = y + 20;
            _lPassword.Top = y + 56; _password.Top = y + 76;
            y += 112;
            if (mfa) { _lCode.Top = y; _code.Top = y + 20; y += 56; }
            _note.Top = y + 2; _go.Top = y + 44; _switch.Top = _forgot.Top = y + 96;
            // The dialog height follows the last row: 132 leaves room for the note, button and
            // links below y.
            ClientSize = new Size(420, y + 132);

            _go.Text = mfa ? "Confirm" : (_signup ? "Create account" : "Sign in");
            _switch.Text = _signup ? "I already have an account" : "Create an account";
            _switch.Visible = !mfa;
            _forgot.Visible = !_signup && !mfa;
            // Email and password are locked during the code step because the pending token belongs
            // to the credentials already sent.
            _email.Enabled = _password.Enabled = !mfa;
            _note.Text = "";
            if (mfa) _code.Focus();
            else if (_signup) _name.Focus();
            else if (_email.Text.Length == 0) _email.Focus();
            else _password.Focus();
        }

        async void Submit()
        {
            var name = _name.Text.Trim();
            var company = _company.Text.Trim();
            var email = _email.Text.Trim();
            var pass = _password.Text;
            var code = _code.Text.Trim();

            // Field checks apply only before the code step; during it only the code is sent.
            if (_pendingToken == null)
            {
                if (_signup && name.Length < 2) { _note.Text = "Enter your name."; return; }
                if (!email.Contains("@")) { _note.Text = "Enter your email address."; return; }
                if (pass.Length == 0) { _note.Text = "Enter your password."; return; }
            }

            _go.Enabled = false; _note.ForeColor = Theme.Muted; _note.Text = "One moment...";
            string error = null, token = null, sent = null;
            bool needCode = false;

            await Task.Run(delegate
            {
                try
                {
                    if (_pendingToken != null)
                    {
                        Account.Call(_settings, "POST", "/api/auth/mfa",
                            Json.Obj("code", code), _pendingToken);
                        // The token from the password step becomes the real login only after the
                        // server accepts the code.
                        token = _pendingToken;
                        return;
                    }

                    if (_signup)
                    {
                        var made = Account.Call(_settings, "POST", "/api/auth/register",
                            Json.Obj("name", name, "company", company, "email", email, "password", pass), "");
                        // A registration waiting on email confirmation stops here, with no login
                        // attempted.
                        if (Json.Bool(made, "verificationPending", false)) { sent = email; return; }
                    }

                    var r = Account.Call(_settings, "POST", "/api/auth/login",
                        Json.Obj("email", email, "password", pass, "client", "desktop"), "");
                    token = Json.Str(r, "token", null);
                    needCode = Json.Bool(r, "mfaRequired", false);
                    if (token == null) error = "Sign-in did not complete. Try again.";
                }
                catch (ApiException ex) { error = ex.Message; }
                catch (Exception ex) { error = "Something went wrong: " + ex.Message; }
            });

            // The dialog may be closed while the request runs; touching its controls after that
            // would throw.
            if (IsDisposed) return;
            _go.Enabled = true; _note.ForeColor = Theme.Bad;
            if (error != null) { _note.Text = error; return; }

            if (sent != null)
            {
                // The account exists but is not confirmed: say so and stop here,
                // rather than signing in to an account that cannot yet be used.
                _signup = false; ApplyMode(); _email.Text = sent; _password.Text = "";
                _note.ForeColor = Theme.Good;
                _note.Text = "Almost done: we sent a link to " + sent + ". Open it to confirm your address, then sign in here.";
                return;
            }

            // The token is held back, not saved, until the code step completes.
            if (needCode) { _pendingToken = token; ApplyMode(); return; }

            // The token is saved before Refresh so the status check runs as the signed-in user.
            _settings.AccountToken = token; _settings.AccountEmail = email; _settings.Save(false);
            Account.Refresh(_settings);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>What you are signed in as, your plan, and the way to manage it.</summary>
    internal sealed class AccountInfoForm : ThemedForm
    {
        public AccountInfoForm(Settings s, Icon icon)
        {
            Text = "Brivaza account"; Icon = icon;
            Font = Theme.Ui(9.75f); BackColor = Theme.Surface;
            ClientSize = new Size(420, 280);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            Controls.Add(new Label
            {
                Text = Account.Name ?? "Your account", Font = Theme.Display(18, FontStyle.Bold),
                ForeColor = Theme.Ink, Location = new Point(28, 24), Size = new Size(364, 32), AutoEllipsis = true
            });
            Controls.Add(new Label
            {
                Text = Account.Email, ForeColor = Theme.Muted, Location = new Point(30, 60), Size = new Size(360, 22), AutoEllipsis = true
            });

            int y = 100;
            Action<string, string> row = delegate(string k, string v)
            {
                Controls.Add(new Label { Text = k, ForeColor = Theme.Muted, Location = new Point(30, y), Size = new Size(110, 22) });
                Controls.Add(new Label { Text = v, ForeColor = Theme.Ink, Location = new Point(140, y), Size = new Size(250, 22), AutoEllipsis = true });
                y += 28;
            };
            row("Team", Account.Team ?? "-");
            row("Plan", Account.Covered ? (Account.Plan ?? "Active") : "No active subscription");
            // The trial row is shown only when the trial has a limit and no plan covers the user.
            if (!Account.Covered && Account.Limit > 0)
                row("Free trial", Account.Used + " of " + Account.Limit + " sessions used");

            var go = Theme.PrimaryButton(Account.Covered ? "Open my account" : "See plans and subscribe");
            go.SetBounds(30, 196, 360, 38);
            go.Click += delegate
            {
                try { System.Diagnostics.Process.Start(s.Server.TrimEnd('/') +
                      (Account.Covered ? "/app/" : "/app/#billing")); } catch { }
            };

            var signout = new LinkLabel { Text = "Sign out of this computer", Location = new Point(28, 246), AutoSize = true,
                                          LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark };
            signout.LinkClicked += delegate { Account.SignOut(s); Close(); };

            Controls.Add(go); Controls.Add(signout);
        }
    }
}
