/*
 * Builds the options dialog from six tab pages filled by small layout helpers, each control
 * starting from the current Settings. Edits stay in the controls and a few pending fields until OK
 * calls Save, which first refuses weak passwords, then writes every value into Settings, sends
 * password changes to HostManager, saves once, and only then refreshes the random password or
 * reconnects the ServerLink. Unlock and AskSecret are static, so a caller can demand the settings
 * password before opening the dialog; IsWeak and Weakness hold the password rule used both here
 * and by --check-password.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>
    /// The options dialog: one tab per group of settings. Nothing is written until OK; Cancel
    /// leaves the settings as they were.
    /// </summary>
    sealed class OptionsForm : ThemedForm
    {
        /// <summary>
        /// Matched as substrings of the lowercased password, so "MyPassword1" counts as weak.
        /// </summary>
        static readonly string[] Common = { "password", "passwort", "qwerty", "azerty", "letmein", "welcome", "admin", "brivaza", "iloveyou", "monkey", "dragon", "abc123", "111111", "123456" };
        /// <summary>
        /// Index i is item i of the random-password list, 0 standing for Off; a stored length not
        /// listed shows Off, and saving then writes 0.
        /// </summary>
        static readonly int[] Lengths = { 0, 6, 8, 10 };
        /// <summary>
        /// Index i is item i of the look list; an unknown stored look shows Light.
        /// </summary>
        static readonly string[] Looks = { "light", "dark", "system" };
        /// <summary>
        /// Each entry is an id and its label; the entry's position is its item index in _perms,
        /// which Save uses to map checked boxes back to ids.
        /// </summary>
        static readonly string[][] Perms =
        {
            new[] { "session.control", "Control the mouse and keyboard" },
            new[] { "session.clipboard", "Share the clipboard" },
            new[] { "session.files", "Transfer files" },
            new[] { "session.tunnel", "Forward network ports" },
            new[] { "session.shell", "Open a command shell" },
            new[] { "session.sysinfo", "See system information" },
            new[] { "session.privacy", "Turn on the privacy screen" },
            new[] { "session.power", "Restart, shut down and end other sessions" },
            new[] { "session.audio", "Hear this computer's sound" },
            new[] { "session.print", "Print to the viewer's printers" },
        };

        readonly Settings _settings;
        readonly HostManager _host;
        readonly ServerLink _link;
        readonly TabControl _tabs;
        readonly Label _note;
        readonly TextBox _name, _fixed, _users, _guard, _proxyHost, _proxyUser, _proxyPassword;
        readonly ComboBox _look, _channel, _length, _atTimeout;
        readonly CheckBox _updates, _ask, _lock, _totp;
        readonly NumericUpDown _timeout, _proxyPort;
        readonly ListBox _named;
        readonly CheckedListBox _perms;
        readonly RadioButton _proxyAuto, _proxyNone, _proxyManual;
        // Password changes wait for OK: a name with null is removed, with a password it is set.
        readonly Dictionary<string, string> _namedChanges = new Dictionary<string, string>();
        /// <summary>
        /// Set by the Clear and Remove buttons; a newly typed password wins over either in Save.
        /// </summary>
        bool _clearFixed, _clearGuard;
        /// <summary>
        /// The two-step secret to store on OK: the current one at first, null after unchecking, a
        /// fresh one after checking again, so toggling off and on replaces the old key.
        /// </summary>
        string _secret;

        public OptionsForm(Settings settings, HostManager host, ServerLink link, Icon icon, int tab)
        {
            _settings = settings; _host = host; _link = link;
            Text = "Brivaza - options";
            Icon = icon; BackColor = Theme.Surface;
            // Coordinates below are in 96-dpi pixels and scale with the screen's DPI.
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(540, 450);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            _tabs = new TabControl { Location = new Point(12, 12), Size = new Size(516, 370) };
            Controls.Add(_tabs);

            // General: the name, the look and updates.
            var page = Page("General");
            Caption(page, "Name shown to others", 16);
            _name = Box(page, 36, 470); _name.MaxLength = 50; _name.Text = settings.DisplayName ?? "";
            Hint(page, "Empty: the computer's name (" + Environment.MachineName + ").", 64);
            Caption(page, "Look", 100);
            _look = List(page, 120, 200, "Light", "Dark", "Same as Windows");
            _look.SelectedIndex = Math.Max(0, Array.IndexOf(Looks, settings.Look));
            Hint(page, "A new look shows the next time Brivaza starts.", 148);
            _updates = Check(page, "Install updates automatically", 190, settings.AutoUpdate);
            Caption(page, "Update channel", 224);
            _channel = List(page, 244, 200, "Stable", "Beta");
            // Any channel other than "beta" shows Stable and is written back as "stable".
            _channel.SelectedIndex = settings.UpdateChannel == "beta" ? 1 : 0;

            // Passwords: the random one, the fixed one and named ones.
            page = Page("Passwords");
            Caption(page, "Random password", 16);
            _length = List(page, 36, 200, "Off", "6 characters", "8 characters", "10 characters");
            _length.SelectedIndex = Math.Max(0, Array.IndexOf(Lengths, settings.RandomPasswordLength));
            var fixedState = Caption(page, "", 80);
            // Reflects the stored password and the Clear flag only; typing in the box does not
            // change it.
            Action showFixed = () => fixedState.Text = "Fixed password: " + (!_clearFixed && !string.IsNullOrEmpty(settings.FixedPassword) ? "set (type a new one to change it)" : "not set");
            showFixed();
            _fixed = Box(page, 100, 360); _fixed.UseSystemPasswordChar = true;
            var clearFixed = SmallButton(page, "Clear", 380, 98);
            clearFixed.Click += delegate { _clearFixed = true; _fixed.Text = ""; showFixed(); };
            Caption(page, "Named passwords", 146);
            _named = new ListBox { Location = new Point(16, 166), Size = new Size(360, 130), BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface, ForeColor = Theme.Ink, IntegralHeight = false };
            // Only the names are shown, sorted without regard to case; the stored passwords never
            // reach the dialog.
            _named.Items.AddRange(settings.Passwords.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray<object>());
            page.Controls.Add(_named);
            SmallButton(page, "Add...", 380, 166).Click += delegate { AddNamed(); };
            SmallButton(page, "Remove", 380, 204).Click += delegate
            {
                if (_named.SelectedItem == null) return;
                // Overwrites any password added for this name in this session, so Save passes null
                // and asks the host to remove it.
                _namedChanges[(string)_named.SelectedItem] = null;
                _named.Items.Remove(_named.SelectedItem);
            };

            // Access: asking first, locking after, who may connect.
            page = Page("Access");
            _ask = Check(page, "Ask me before anyone connects", 16, settings.AskBeforeConnect);
            Caption(page, "Wait", 52, 16, 40);
            _timeout = new NumericUpDown { Location = new Point(56, 48), Size = new Size(70, 26), Minimum = 5, Maximum = 300, BackColor = Theme.Surface, ForeColor = Theme.Ink };
            // NumericUpDown throws when Value is outside Minimum..Maximum, so the stored value is
            // clamped first: 2 becomes 5, 900 becomes 300.
            _timeout.Value = Math.Max(5, Math.Min(300, settings.AskTimeoutSeconds));
            page.Controls.Add(_timeout);
            Caption(page, "seconds for an answer, then", 52, 134, 190);
            _atTimeout = List(page, 48, 160, "deny the connection", "allow the connection");
            // List always places at x 16; this moves the box beside the caption.
            _atTimeout.Left = 326;
            _atTimeout.SelectedIndex = settings.AllowAfterTimeout ? 1 : 0;
            _lock = Check(page, "Lock this computer when the last session ends", 92, settings.LockOnDisconnect);
            Caption(page, "Only these users may connect (one name a line; empty: anyone)", 134);
            _users = Box(page, 154, 470); _users.Multiline = true; _users.Height = 140; _users.ScrollBars = ScrollBars.Vertical; _users.AcceptsReturn = true;
            _users.Text = string.Join(Environment.NewLine, settings.AllowedUsers);

            // Permissions: what a viewer may do; a cleared box is a denied permission.
            page = Page("Permissions");
            Caption(page, "A connected viewer may", 16);
            _perms = new CheckedListBox { Location = new Point(16, 40), Size = new Size(470, 250), BorderStyle = BorderStyle.None, CheckOnClick = true, BackColor = Theme.Surface, ForeColor = Theme.Ink, IntegralHeight = false };
            // Checked means allowed; ids in Denied that are not in Perms show nowhere and are
            // dropped when Save rebuilds Denied.
            foreach (var p in Perms) _perms.Items.Add(p[1], !settings.Denied.Contains(p[0]));
            page.Controls.Add(_perms);

            // Security: the two-step code and the settings password.
            page = Page("Security");
            // Checked is set inside Check, before the handler below is attached, so opening the
            // dialog never makes a new secret.
            _totp = Check(page, "Ask for a two-step code from an authenticator app", 16, !string.IsNullOrEmpty(settings.TotpSecret));
            _secret = settings.TotpSecret;
            var secretHint = Hint(page, "Add this key to your authenticator app (time-based). Viewers type its six-digit code after the password.", 44);
            secretHint.Height = 36;
            var secretBox = Box(page, 82, 470); secretBox.ReadOnly = true; secretBox.Font = Theme.Mono(11);
            // Hidden at first, so an existing secret is never shown again.
            secretHint.Visible = secretBox.Visible = false;
            _totp.CheckedChanged += delegate
            {
                // Turning it on makes a new secret; it is shown once, here.
                _secret = _totp.Checked ? Crypto.NewTotpSecret() : null;
                // Puts a space after each group of four characters except at the end: "ABCDEFGHIJ"
                // shows as "ABCD EFGH IJ"; _secret itself keeps no spaces.
                secretBox.Text = _secret == null ? "" : Regex.Replace(_secret, ".{4}(?!$)", "$0 ");
                secretHint.Visible = secretBox.Visible = _totp.Checked;
            };
            var guardState = Caption(page, "", 140);
            Action showGuard = () => guardState.Text = "Settings password: " + (!_clearGuard && !string.IsNullOrEmpty(settings.SettingsPassword) ? "set (type a new one to change it)" : "not set");
            showGuard();
            Hint(page, "Asked before these options or the \"ask me\" setting can be changed.", 160);
            _guard = Box(page, 184, 360); _guard.UseSystemPasswordChar = true;
            var clearGuard = SmallButton(page, "Remove", 380, 182);
            clearGuard.Click += delegate { _clearGuard = true; _guard.Text = ""; showGuard(); };

            // Network: the proxy.
            page = Page("Network");
            _proxyAuto = Radio(page, "Use the system's proxy settings", 16);
            _proxyNone = Radio(page, "Connect directly, without a proxy", 44);
            _proxyManual = Radio(page, "Use this proxy:", 72);
            Caption(page, "Host", 104, 16, 340);
            _proxyHost = Box(page, 124, 340); _proxyHost.Text = settings.ProxyHost ?? "";
            Caption(page, "Port", 104, 366, 120);
            _proxyPort = new NumericUpDown { Location = new Point(366, 124), Size = new Size(120, 26), Minimum = 1, Maximum = 65535, BackColor = Theme.Surface, ForeColor = Theme.Ink };
            // Clamped for the same NumericUpDown range rule; a stored port of 0 shows as 1.
            _proxyPort.Value = Math.Max(1, Math.Min(65535, settings.ProxyPort));
            page.Controls.Add(_proxyPort);
            Caption(page, "User (optional)", 160, 16, 230);
            _proxyUser = Box(page, 180, 230); _proxyUser.Text = settings.ProxyUser ?? "";
            Caption(page, "Password", 160, 256, 230);
            _proxyPassword = Box(page, 180, 230); _proxyPassword.Left = 256; _proxyPassword.UseSystemPasswordChar = true; _proxyPassword.Text = settings.ProxyPassword ?? "";
            EventHandler manual = delegate
            {
                foreach (Control c in new Control[] { _proxyHost, _proxyPort, _proxyUser, _proxyPassword }) c.Enabled = _proxyManual.Checked;
            };
            _proxyManual.CheckedChanged += manual;
            (settings.ProxyMode == "none" ? _proxyNone : settings.ProxyMode == "manual" ? _proxyManual : _proxyAuto).Checked = true;
            // When the mode is not manual, _proxyManual never changes and its handler never runs,
            // so this call disables the manual fields.
            manual(null, EventArgs.Empty);

            _note = new Label { ForeColor = Theme.Bad, Location = new Point(14, 390), Size = new Size(296, 50) };
            var ok = Theme.PrimaryButton("OK"); ok.SetBounds(320, 396, 100, 34);
            var cancel = Theme.QuietButton("Cancel"); cancel.SetBounds(428, 396, 100, 34);
            cancel.DialogResult = DialogResult.Cancel;
            // OK has no DialogResult of its own; Save sets it only on success, so a refused
            // password leaves the dialog open with a note.
            ok.Click += delegate { Save(); };
            Controls.AddRange(new Control[] { _note, ok, cancel });
            AcceptButton = ok; CancelButton = cancel;
            // Clamps the requested tab into range, so any int is accepted.
            _tabs.SelectedIndex = Math.Max(0, Math.Min(_tabs.TabCount - 1, tab));
        }

        /// <summary>True at once when no settings password is set; else asks for it until it is right or the question is cancelled.</summary>
        public static bool Unlock(IWin32Window owner, Settings settings)
        {
            if (string.IsNullOrEmpty(settings.SettingsPassword)) return true;
            // The stored value is the base64 PBKDF2 hash that Save writes, salted with
            // settings.Salt here.
            var stored = Convert.FromBase64String(settings.SettingsPassword);
            // A wrong password returns error text, which keeps the question open; only Cancel
            // makes AskSecret return null and Unlock false.
            return AskSecret(owner, "Brivaza - settings password", "Enter the settings password to change the settings.",
                p => Crypto.FixedEquals(Crypto.Pbkdf2(p, Convert.FromBase64String(settings.Salt), HostManager.Iterations), stored) ? null : "That is not the settings password.") != null;
        }

        /// <summary>Weak: a common password inside it, one character repeated, a run such as "12345678" or "abcdefgh", or fewer than four different characters.</summary>
        public static bool IsWeak(string password)
        {
            var p = password.ToLowerInvariant();
            if (Common.Any(c => p.Contains(c))) return true;
            // Fewer than four different characters: "aabbcc" has three and is weak; the empty
            // string has none.
            if (p.Distinct().Count() < 4) return true;
            bool up = true, down = true;
            for (int i = 1; i < p.Length; i++)
            {
                // A run must span the whole password: "abcdefgh" and "87654321" are runs,
                // "abcdefgx" is not.
                up &= p[i] == p[i - 1] + 1;
                down &= p[i] == p[i - 1] - 1;
            }
            return up || down;
        }

        // The rule --check-password applies.
        static string Weakness(string password)
        {
            // Null means accepted; used both as the check of AskSecret and for the typed passwords
            // in Save.
            return password.Length >= 8 && !IsWeak(password) ? null : "Too weak: use at least 8 characters, not a common word, a run or one repeated character.";
        }

        void AddNamed()
        {
            // A cancelled prompt gives null, treated like an empty name, which stops here.
            var name = (Prompt.Ask(this, "Brivaza - named password", "A name for the new password (who it is for):", "") ?? "").Trim();
            if (name.Length == 0) return;
            var pw = AskSecret(this, "Brivaza - named password", "The password for \"" + name + "\":", Weakness);
            if (pw == null) return;
            // A name already in the list gets its pending password replaced and, on Save, its
            // stored one overwritten; the list check matches names exactly, case included.
            _namedChanges[name] = pw;
            if (!_named.Items.Contains(name)) _named.Items.Add(name);
        }

        void Save()
        {
            // Weak passwords are refused before anything changes.
            var weak = _fixed.Text.Length > 0 ? Weakness(_fixed.Text) : null;
            // Tab 1 is Passwords and tab 4 is Security, following the order of the Page calls.
            if (weak != null) { _tabs.SelectedIndex = 1; _note.Text = "Fixed password: " + weak; return; }
            weak = _guard.Text.Length > 0 ? Weakness(_guard.Text) : null;
            if (weak != null) { _tabs.SelectedIndex = 4; _note.Text = "Settings password: " + weak; return; }

            var s = _settings;
            var name = _name.Text.Trim();
            string proxyMode = _proxyManual.Checked ? "manual" : _proxyNone.Checked ? "none" : "auto";
            // Worked out before any setting is written, since it compares the dialog with the old
            // values: changing only the proxy port with mode manual reconnects, with mode auto it
            // does not.
            bool relink = (name.Length == 0 ? null : name) != s.DisplayName || proxyMode != s.ProxyMode
                || proxyMode == "manual" && (_proxyHost.Text.Trim() != (s.ProxyHost ?? "") || (int)_proxyPort.Value != s.ProxyPort || _proxyUser.Text != (s.ProxyUser ?? "") || _proxyPassword.Text != (s.ProxyPassword ?? ""));
            int length = Lengths[_length.SelectedIndex];
            bool newRandom = length != s.RandomPasswordLength;

            s.DisplayName = name.Length == 0 ? null : name;
            s.Look = Looks[_look.SelectedIndex];
            s.AutoUpdate = _updates.Checked;
            s.UpdateChannel = _channel.SelectedIndex == 1 ? "beta" : "stable";
            s.RandomPasswordLength = length;
            s.AskBeforeConnect = _ask.Checked;
            s.AskTimeoutSeconds = (int)_timeout.Value;
            s.AllowAfterTimeout = _atTimeout.SelectedIndex == 1;
            s.LockOnDisconnect = _lock.Checked;
            var users = new List<string>();
            // Blank lines are dropped and duplicates removed without regard to case, keeping the
            // first spelling and the typed order.
            foreach (var u in _users.Lines.Select(l => l.Trim()).Where(l => l.Length > 0))
                if (!users.Contains(u, StringComparer.OrdinalIgnoreCase)) users.Add(u);
            s.AllowedUsers = users;
            // The index passed to Where is the item index of _perms, which matches the order of
            // Perms.
            s.Denied = Perms.Where((p, i) => !_perms.GetItemChecked(i)).Select(p => p[0]).ToList();
            s.TotpSecret = _secret;
            // Hashed with the host's salt and HostManager.Iterations and stored as base64, the
            // form Unlock reads back.
            if (_guard.Text.Length > 0) s.SettingsPassword = Convert.ToBase64String(Crypto.Pbkdf2(_guard.Text, _host.Salt, HostManager.Iterations));
            else if (_clearGuard) s.SettingsPassword = null;
            s.ProxyMode = proxyMode;
            // With mode auto or none, the old manual proxy values stay in the settings for later
            // use.
            if (proxyMode == "manual")
            {
                s.ProxyHost = _proxyHost.Text.Trim(); s.ProxyPort = (int)_proxyPort.Value;
                s.ProxyUser = _proxyUser.Text.Length == 0 ? null : _proxyUser.Text;
                s.ProxyPassword = _proxyPassword.Text.Length == 0 ? null : _proxyPassword.Text;
            }
            // A null value removes the named password, a text value sets it.
            foreach (var kv in _namedChanges) _host.SetNamedPassword(kv.Key, kv.Value);
            if (_fixed.Text.Length > 0) _host.SetFixedPassword(_fixed.Text);
            else if (_clearFixed) _host.SetFixedPassword(null);
            // Saved once after every field is set, and before the random password or the link is
            // refreshed.
            s.Save(_host.Machine);

            // What the running program reads only now and then is told at once.
            if (newRandom) _host.NewRandomPassword();
            if (relink)
            {
                // The new proxy is set for sockets and web requests before Reconnect, so the new
                // connection already uses it.
                Socket.Proxy = s.Proxy(); WebRequest.DefaultWebProxy = Socket.Proxy;
                _link.Reconnect();
            }
            Log.Info("settings changed in the options dialog");
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }

        // A masked question that stays open until check passes (null) or it is cancelled; gives the text or null.
        static string AskSecret(IWin32Window owner, string title, string label, Func<string, string> check)
        {
            using (var form = new ThemedForm())
            {
                form.Text = title;
                form.BackColor = Theme.Surface;
                form.AutoScaleMode = AutoScaleMode.Dpi; form.AutoScaleDimensions = new SizeF(96f, 96f);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false; form.MinimizeBox = false; form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                var text = new Label { Text = label, ForeColor = Theme.Ink, Location = new Point(20, 18), Size = new Size(400, 20) };
                var box = new TextBox { Location = new Point(20, 44), Size = new Size(400, 26), BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true, BackColor = Theme.Surface, ForeColor = Theme.Ink };
                var note = new Label { ForeColor = Theme.Bad, Location = new Point(20, 76), Size = new Size(400, 36) };
                var ok = Theme.PrimaryButton("OK"); ok.SetBounds(212, 116, 100, 34);
                var cancel = Theme.QuietButton("Cancel"); cancel.SetBounds(320, 116, 100, 34);
                cancel.DialogResult = DialogResult.Cancel;
                ok.Click += delegate
                {
                    var error = check(box.Text);
                    // Error text keeps the dialog open, shows the text and selects the entry so it
                    // can be retyped.
                    if (error == null) { form.DialogResult = DialogResult.OK; return; }
                    note.Text = error;
                    box.SelectAll(); box.Focus();
                };
                form.Controls.AddRange(new Control[] { text, box, note, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                form.ClientSize = new Size(440, 166);
                // Focus goes to the box once the form is visible, so typing can start at once.
                form.Shown += delegate { box.Focus(); };
                // The text is read after the dialog closes but before the using block disposes the
                // form.
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }

        TabPage Page(string title)
        {
            var p = new TabPage(title) { BackColor = Theme.Surface, ForeColor = Theme.Ink };
            _tabs.TabPages.Add(p);
            return p;
        }

        /// <summary>
        /// Labels are one line high, 20 pixels; longer text is cut unless the caller raises Height.
        /// </summary>
        static Label Caption(Control page, string text, int y, int x = 16, int width = 470)
        {
            var l = new Label { Text = text, ForeColor = Theme.Ink, Location = new Point(x, y), Size = new Size(width, 20) };
            page.Controls.Add(l);
            return l;
        }

        static Label Hint(Control page, string text, int y)
        {
            var l = Caption(page, text, y);
            l.ForeColor = Theme.Muted;
            return l;
        }

        static TextBox Box(Control page, int y, int width)
        {
            var b = new TextBox { Location = new Point(16, y), Size = new Size(width, 26), BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface, ForeColor = Theme.Ink };
            page.Controls.Add(b);
            return b;
        }

        static ComboBox List(Control page, int y, int width, params string[] items)
        {
            // DropDownList allows only the listed items, so SelectedIndex always maps to an entry
            // of the matching array.
            var c = new ComboBox { Location = new Point(16, y), Size = new Size(width, 26), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Surface, ForeColor = Theme.Ink };
            c.Items.AddRange(items);
            page.Controls.Add(c);
            return c;
        }

        static CheckBox Check(Control page, string text, int y, bool on)
        {
            var c = new CheckBox { Text = text, Checked = on, Location = new Point(16, y), AutoSize = true, ForeColor = Theme.Ink };
            page.Controls.Add(c);
            return c;
        }

        static RadioButton Radio(Control page, string text, int y)
        {
            var r = new RadioButton { Text = text, Location = new Point(16, y), AutoSize = true, ForeColor = Theme.Ink };
            page.Controls.Add(r);
            return r;
        }

        static Button SmallButton(Control page, string text, int x, int y)
        {
            var b = Theme.QuietButton(text);
            // Every small button is 106 by 30 pixels at the given place.
            b.SetBounds(x, y, 106, 30);
            page.Controls.Add(b);
            return b;
        }
    }
}
