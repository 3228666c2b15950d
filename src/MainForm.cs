/*
 * Builds the main window of a remote-control app. It shows this computer's ID and password so
 * others can connect in, takes a partner ID for connecting out, and lists saved computers and
 * active sessions. A tray icon stays alive while the window is hidden. The constructor subscribes
 * to events from ServerLink, HostManager, RemoteActions, Account and the updater, and each handler
 * goes through Ui so that controls are only touched on the form's thread. Load registers a
 * clipboard listener, fills the labels and starts the link, after which WndProc forwards local
 * clipboard changes to connected sessions. With a team key set, a reduced support-team layout is
 * used and TeamChanged fills it in.
 */
namespace Brivaza
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Drawing;
    sealed class MainForm : ThemedForm
    {
        /// <summary>
        /// Services passed in by the caller; the form reads from them and subscribes to their
        /// events but does not create them.
        /// </summary>
        readonly Settings _settings;
        readonly ServerLink _link;
        readonly HostManager _host;
        /// <summary>
        /// Registers the window to receive WM_CLIPBOARDUPDATE; called in Load once the handle
        /// exists and undone by RemoveClipboardFormatListener in OnClosing.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll")]
        static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
        const int WM_CLIPBOARDUPDATE = 0x031D;
        readonly Label _id;
        readonly Label _pw;
        readonly Label _status;
        readonly Label _sessionsLabel;
        readonly Panel _dot;
        readonly TextBox _target;
        readonly FlowLayoutPanel _sessionList;
        readonly NotifyIcon _tray;
        readonly CheckBox _ask;
        readonly LinkLabel _teamLink;
        readonly LinkLabel _contact;
        /// <summary>
        /// Team logo drawn in the header in place of the brand mark. TeamChanged replaces it and
        /// disposes the previous image.
        /// </summary>
        Image _teamPicture;
        /// <summary>
        /// Created on demand by EnsureChat and reused until the chat window is disposed.
        /// </summary>
        ChatForm _chat;
        /// <summary>
        /// OnClosing only lets a user close go through when this is true. It is set by the tray
        /// Exit item and after a successful unattended or permanent-access install.
        /// </summary>
        bool _reallyClose;
        /// <summary>
        /// Last text a viewer put on this clipboard. WndProc compares against it so that text is
        /// not broadcast back to the sessions.
        /// </summary>
        string _clipboardFromViewer;
        Label _accountLabel;
        Label _savedHint;
        LinkLabel _accountLink;
        FlowLayoutPanel _savedList;
        /// <summary>
        /// Set while InstallAccess is prompting, so a second request that arrives during the prompt
        /// is ignored instead of opening another dialog.
        /// </summary>
        bool _installAsking;

        /// <summary>
        /// Static request to open the options dialog on a given tab. It is read once at Shown,
        /// reset to -1, and any negative value means no request.
        /// </summary>
        public static int OpenOptionsTab = -1;

        /// <summary>
        /// Lays out every control at fixed 96-DPI coordinates and lets AutoScaleMode.Dpi scale
        /// them. It then wires all events, so nothing is refreshed until Load runs.
        /// </summary>
        public MainForm(Settings settings, ServerLink link, HostManager host, RemoteActions actions)
        {
            _settings = settings;
            _link = link;
            _host = host;
            Text = "Brivaza";
            Icon = Theme.AppIcon();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(760, 678);
            // Copies the size that results from the client size as the minimum, so the
            // fixed-border window cannot shrink below this layout.
            MinimumSize = Size;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            BackColor = Theme.Page;
            Font = Theme.Ui(9.5f);
            StartPosition = FormStartPosition.CenterScreen;

            var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Surface };
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Converts logical pixels to device pixels. At 144 DPI the scale is 1.5, so the
                // 20-pixel left margin is drawn at 30.
                float scale = DeviceDpi / 96f;
                if (_teamPicture != null)
                {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // Chooses one factor that fits the logo inside a 190 by 40 logical box while
                    // keeping its aspect ratio. A 400 by 100 logo at 96 DPI gets min(0.475, 0.4) =
                    // 0.4 and is drawn at 160 by 40.
                    float fit = Math.Min(190f * scale / _teamPicture.Width, 40f * scale / _teamPicture.Height);
                    float w = _teamPicture.Width * fit, h = _teamPicture.Height * fit;
                    // Centres the scaled logo vertically in the header and places it at the same
                    // left margin as the brand mark.
                    e.Graphics.DrawImage(_teamPicture, 20f * scale, (header.Height - h) / 2f, w, h);
                }
                else
                {
                // Without a team logo, draws the app mark and the brand name at fixed scaled
                // positions.
                Theme.DrawMark(e.Graphics, new RectangleF(20f * scale, 16f * scale, 32f * scale, 32f * scale), false);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var f = Theme.Ui(15f, FontStyle.Bold)) using (var brush = new SolidBrush(Theme.Ink))
                    e.Graphics.DrawString(Program.Brand, f, brush, 58f * scale, 17f * scale);
                }
            };

            _teamLink = new LinkLabel
            {
                Text = "",
                AutoSize = false,
                Size = new Size(420, 22),
                Location = new Point(320, 22),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Theme.Surface,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDark,
                Visible = false
            };
            // Opens the support request dialog with the team name and text that RemoteActions
            // currently holds.
            _teamLink.LinkClicked += delegate { SupportRequestForm.ShowFor(_link, actions, Icon, actions.TeamName, actions.SupportText); };
            header.Controls.Add(_teamLink);

            _contact = new LinkLabel
            {
                Text = "",
                AutoSize = false,
                Size = new Size(500, 20),
                Location = new Point(240, 36),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Theme.Surface,
                ForeColor = Theme.Muted,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDark,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Visible = false,
                AutoEllipsis = true
            };
            // LinkData is set in TeamChanged to either a mailto: address or the team URL. Shell
            // execution opens the default handler, and any failure is only logged.
            _contact.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e)
            {
                try
                {
                    var target = e.Link.LinkData as string;
                    if (!string.IsNullOrEmpty(target)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Info("open contact: " + ex.Message);
                }
            };
            header.Controls.Add(_contact);
            Controls.Add(header);

            var left = new Card { Title = "Allow remote control", Location = new Point(20, 84), Size = new Size(350, 262) };
            left.Controls.Add(new Label { Text = "Your ID", Font = Theme.Ui(8.5f), ForeColor = Theme.Muted, Location = new Point(20, 52), AutoSize = true });
            _id = new Label
            {
                Text = "··· ··· ···",
                Font = Theme.Mono(24, FontStyle.Bold),
                ForeColor = Theme.Ink,
                Location = new Point(16, 72),
                Size = new Size(320, 46),
                Cursor = Cursors.Hand
            };
            left.Controls.Add(_id);

            left.Controls.Add(new Label { Text = "Password", Font = Theme.Ui(8.5f), ForeColor = Theme.Muted, Location = new Point(20, 126), AutoSize = true });
            _pw = new Label
            {
                Text = "········",
                Font = Theme.Mono(20, FontStyle.Bold),
                ForeColor = Theme.Ink,
                Location = new Point(16, 146),
                Size = new Size(204, 40),
                Cursor = Cursors.Hand
            };
            left.Controls.Add(_pw);
            var newPw = Theme.QuietButton("New");
            newPw.SetBounds(222, 150, 52, 30);
            left.Controls.Add(newPw);
            var copy = Theme.QuietButton("Copy");
            copy.SetBounds(278, 150, 56, 30);
            left.Controls.Add(copy);

            // Starts from the saved setting. Changing it later goes through the unlock check in
            // the CheckedChanged handler.
            _ask = new CheckBox { Text = "Ask me before anyone connects", Location = new Point(20, 204), AutoSize = true, Checked = settings.AskBeforeConnect, ForeColor = Theme.Ink };
            left.Controls.Add(_ask);

            var setup = new LinkLabel { Text = "Set up unattended access...", Location = new Point(18, 230), AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark };
            setup.LinkClicked += delegate { SetupUnattended(); };
            left.Controls.Add(setup);

            var options = new LinkLabel { Text = "Options...", Location = new Point(262, 230), AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark };
            options.LinkClicked += delegate { ShowOptions(0); };
            left.Controls.Add(options);

            var tips = new ToolTip();
            tips.SetToolTip(_id, "Click to copy");
            tips.SetToolTip(_pw, "Click to copy");
            tips.SetToolTip(newPw, "Create a new password");
            tips.SetToolTip(copy, "Copy ID and password");
            Controls.Add(left);

            var right = new Card { Title = "Control a remote computer", Location = new Point(390, 84), Size = new Size(350, 262) };
            right.Controls.Add(new Label { Text = "Partner ID", Font = Theme.Ui(8.5f), ForeColor = Theme.Muted, Location = new Point(20, 52), AutoSize = true });

            var box = new Card { Plain = true, Location = new Point(20, 74), Size = new Size(310, 46) };
            // MaxLength 11 allows nine digits plus the two spaces that FormatTarget inserts.
            _target = new TextBox
            {
                Font = Theme.Mono(17, FontStyle.Regular),
                Location = new Point(12, 8),
                Size = new Size(286, 30),
                BorderStyle = BorderStyle.None,
                MaxLength = 11,
                TextAlign = HorizontalAlignment.Center,
                ForeColor = Theme.Ink
            };
            box.Controls.Add(_target);
            // The rounded card around the borderless text box passes clicks on to the box so the
            // whole area acts as the input.
            box.Click += delegate { _target.Focus(); };
            right.Controls.Add(box);

            var connect = Theme.PrimaryButton("Connect");
            connect.SetBounds(20, 130, 310, 46);
            right.Controls.Add(connect);

            right.Controls.Add(new Label { Text = "Enter the 9-digit ID shown on the other computer. You will be asked for its password.", ForeColor = Theme.Muted, Location = new Point(20, 186), Size = new Size(310, 44) });
            Controls.Add(right);

            Label teamName = null, teamText = null, teamHint = null;
            PictureBox teamMark = null;
            Panel teamRule = null;
            // Team mode hides every control already on the right card and adds its own labels,
            // logo box and colour rule. These locals stay null otherwise, which is how TeamChanged
            // tells the two layouts apart.
            if (Program.TeamKey != null)
            {
                foreach (Control c in right.Controls) c.Visible = false;
                right.Title = "Your support team";
                teamName = new Label { Text = "Connecting...", Font = Theme.Display(15, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(20, 56), Size = new Size(310, 34), AutoEllipsis = true };
                teamText = new Label { Text = "", ForeColor = Theme.Ink, Location = new Point(20, 96), Size = new Size(310, 70) };
                teamMark = new PictureBox { Location = new Point(20, 52), Size = new Size(200, 52), SizeMode = PictureBoxSizeMode.Zoom, Visible = false, BackColor = Theme.Surface };
                teamRule = new Panel { Location = new Point(0, 44), Size = new Size(350, 4), Visible = false };
                right.Controls.Add(teamMark);
                right.Controls.Add(teamRule);
                right.Controls.Add(teamName);
                right.Controls.Add(teamText);
                teamHint = new Label { Text = "Read the ID and the password on the left to your technician. Close this window when you are done; nothing stays on your computer.", ForeColor = Theme.Muted, Location = new Point(20, 176), Size = new Size(310, 60) };
                right.Controls.Add(teamHint);
            }

            var savedCard = new Card { Title = "Saved computers", Location = new Point(20, 362), Size = new Size(720, 150) };
            _savedHint = new Label { Text = "Sign in to see the computers saved in your account.", ForeColor = Theme.Muted, Location = new Point(20, 52), Size = new Size(680, 22) };
            _savedList = new FlowLayoutPanel
            {
                Location = new Point(14, 46),
                Size = new Size(692, 96),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Theme.Surface,
                Visible = false
            };
            savedCard.Controls.Add(_savedHint);
            savedCard.Controls.Add(_savedList);
            Controls.Add(savedCard);

            var status = new Card { Location = new Point(20, 524), Size = new Size(720, 104) };
            _dot = new Panel { Location = new Point(18, 17), Size = new Size(12, 12), BackColor = Theme.Surface };
            _dot.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Green when the link reports online, warning colour otherwise. RefreshStatus
                // invalidates the dot to repaint it after each link change.
                using (var brush = new SolidBrush(_link.Online ? Theme.Good : Theme.Warn)) e.Graphics.FillEllipse(brush, 1, 1, _dot.Width - 3, _dot.Height - 3);
            };
            _status = new Label { Text = "Connecting...", Location = new Point(38, 13), Size = new Size(430, 22), ForeColor = Theme.Ink };
            _sessionsLabel = new Label { Text = "", Location = new Point(470, 13), Size = new Size(236, 22), ForeColor = Theme.Muted, TextAlign = ContentAlignment.TopRight };
            _sessionList = new FlowLayoutPanel
            {
                Location = new Point(14, 40),
                Size = new Size(692, 58),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Theme.Surface
            };
            status.Controls.AddRange(new Control[] { _dot, _status, _sessionsLabel, _sessionList });
            Controls.Add(status);

            _accountLabel = new Label { Text = "", Location = new Point(22, 642), Size = new Size(590, 22), ForeColor = Theme.Muted, AutoEllipsis = true };
            _accountLink = new LinkLabel
            {
                Text = "Sign in",
                Location = new Point(620, 642),
                Size = new Size(120, 22),
                TextAlign = ContentAlignment.TopRight,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDark
            };
            _accountLink.LinkClicked += delegate
            {
                // Shows the sign-in dialog when no account email is known, and the account info
                // dialog otherwise.
                Form dialog = Account.Email == null ? (Form)new AccountForm(_settings, Icon) : new AccountInfoForm(_settings, Icon);
                using (dialog) dialog.ShowDialog(this);
            };
            // Narrows the account label so it ends before the meeting link placed at x 430.
            _accountLabel.Size = new Size(400, 22);
            var presentLink = new LinkLabel
            {
                Text = "Present in a meeting",
                Location = new Point(430, 642),
                Size = new Size(180, 22),
                TextAlign = ContentAlignment.TopRight,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDark
            };
            presentLink.LinkClicked += delegate { PresentForm.ShowFor(_host, Icon); };
            // Shows the number of watchers while presenting and resets the text when the meeting
            // ends.
            _host.MeetingChanged += delegate { Ui(delegate { presentLink.Text = _host.Presenting ? "Presenting (" + _host.MeetingViewers.Length + " watching)" : "Present in a meeting"; }); };
            Controls.Add(presentLink);
            Controls.Add(_accountLabel);
            Controls.Add(_accountLink);

            // Team mode hides the account, saved-computer, meeting and unattended controls and
            // moves the status card up. The minimum size is cleared first because the old minimum
            // would otherwise block the smaller client size.
            if (Program.TeamKey != null)
            {
                savedCard.Visible = false;
                presentLink.Visible = false;
                setup.Visible = false;
                _accountLabel.Visible = false;
                _accountLink.Visible = false;
                status.Location = new Point(20, 362);
                MinimumSize = Size.Empty;
                ClientSize = new Size(760, 486);
                MinimumSize = Size;
            }

            Account.Changed += delegate { Ui(RefreshAccount); };
            // A Windows Forms timer, so the one-minute refresh of account data fires on the UI
            // thread.
            var accountHeartbeat = new Timer { Interval = 60000 };
            accountHeartbeat.Tick += delegate { Account.Refresh(_settings); };
            accountHeartbeat.Start();

            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open Brivaza", null, delegate { ShowWindow(); });
            trayMenu.Items.Add("Copy my ID", null, delegate { CopyText(_settings.DeviceId); });
            trayMenu.Items.Add(new ToolStripSeparator());
            // Sets the flag before Close so OnClosing performs a real shutdown instead of hiding
            // to the tray.
            trayMenu.Items.Add("Exit", null, delegate { _reallyClose = true; Close(); });
            _tray = new NotifyIcon { Icon = Icon, Text = "Brivaza", Visible = true, ContextMenuStrip = trayMenu };
            _tray.DoubleClick += delegate { ShowWindow(); };

            _id.Click += delegate { CopyText(_settings.DeviceId); Flash(_id); };
            _pw.Click += delegate { CopyText(_host.RandomPassword); Flash(_pw); };
            // Copies both values as two lines, for example "ID: 123 456 789" followed by the
            // password, using the spaced ID format.
            copy.Click += delegate { CopyText("ID: " + FormatId(_settings.DeviceId) + "\r\nPassword: " + _host.RandomPassword); };
            newPw.Click += delegate { _host.NewRandomPassword(); };

            // Reverting the box after a failed unlock raises this handler again. The equality
            // check returns at once, so no second prompt appears, and the same happens when
            // ShowOptions syncs the box.
            _ask.CheckedChanged += delegate
            {
                if (_ask.Checked == _settings.AskBeforeConnect) return;
                if (!OptionsForm.Unlock(this, _settings)) { _ask.Checked = _settings.AskBeforeConnect; return; }
                _settings.AskBeforeConnect = _ask.Checked;
                _settings.Save(false);
            };

            connect.Click += delegate { ConnectOut(); };
            _target.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter starts the connection. SuppressKeyPress keeps the single-line box from
                // handling the key itself.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ConnectOut(); }
            };
            // FormatTarget writes Text back, which raises this event again. On that second pass
            // the text is already formatted, so it stops.
            _target.TextChanged += delegate { FormatTarget(); };

            _link.Changed += delegate { Ui(RefreshStatus); };
            _host.PasswordChanged += delegate { Ui(RefreshStatus); };
            if (Program.Updater != null) Program.Updater.Changed += delegate { Ui(RefreshStatus); };
            _host.SessionsChanged += delegate { Ui(RefreshSessions); };
            _host.ChatReceived += delegate(HostSession sess, string from, string text) { Ui(delegate { EnsureChat(); _chat.AddLine(from, text); }); };
            // Records the text before setting it, because setting it raises WM_CLIPBOARDUPDATE and
            // WndProc must recognise it as coming from the viewer. Clipboard errors, such as
            // another process holding it, are ignored.
            _host.ClipboardFromViewer += delegate(string text)
            {
                Ui(delegate
                {
                    _clipboardFromViewer = text;
                    try { Clipboard.SetText(text); }
                    catch { }
                });
            };
            // HostManager calls these to get the local user's answer. Each one returns a task that
            // completes when its dialog closes.
            _host.AskPermission = AskPermission;
            _host.AskVoice = AskVoice;
            // Brings the window forward so the question is seen, even when the form was hidden in
            // the tray or minimised.
            _host.SwitchOffered = delegate(HostSession sess, string id, string pw)
            {
                Ui(delegate
                {
                    Show();
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Activate();
                    // Setting the BRIVAZA_TEST_SWITCH variable to "allow" skips the question. The
                    // viewer is told the outcome before anything opens.
                    bool ok = Environment.GetEnvironmentVariable("BRIVAZA_TEST_SWITCH") == "allow"
                        || MessageBox.Show(this, sess.ViewerName + " offers to show you their computer, so that you can see and control it.\n\nOpen it now?", "Brivaza - switch sides", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    // The viewer is informed of the answer in both cases, and this happens before
                    // the local viewer window is created.
                    sess.Notify(ok ? "The other side is opening your screen." : "The other side did not want to switch.");
                    if (!ok) return;
                    // Opens a viewer to the offered ID with the offered password, so no password
                    // prompt is needed.
                    var viewer = new ViewerForm(_settings, id, pw);
                    viewer.Show();
                });
            };
            actions.MessageFromConsole += delegate(string from, string text) { Ui(delegate { EnsureChat(); _chat.AddLine(from, text); }); };
            actions.InstallAccessAsked += delegate(string token, string team, string by) { Ui(delegate { InstallAccess(actions, token, team, by); }); };
            actions.TeamChanged += delegate
            {
                Ui(delegate
                {
                    if (teamName != null)
                    {
                        // A non-null CustomerOf means this copy is still tied to a team. Null
                        // switches the card to the no-team message.
                        bool set = actions.CustomerOf != null;
                        teamName.Text = set ? actions.CustomerOf : "Brivaza";
                        teamText.Text = set ? (actions.SupportText ?? "") : "This copy is no longer tied to a support team. Ask for a new download link.";
                        if (set) Text = actions.CustomerOf + " - remote support";
                        try
                        {
                            // Accepts only the #RRGGBB form, and the colour rule stays hidden for
                            // any other value. Errors from the colour conversion are only logged.
                            if (teamRule != null && System.Text.RegularExpressions.Regex.IsMatch(actions.TeamColor ?? "", "^#[0-9a-fA-F]{6}$"))
                            {
                                teamRule.BackColor = ColorTranslator.FromHtml(actions.TeamColor);
                                teamRule.Visible = true;
                            }
                        }
                        catch (Exception ex) { Log.Info("team look: " + ex.Message); }
                    }
                    try
                    {
                        // Stores the new picture before disposing the old one, so the header paint
                        // handler never draws an image that has already been disposed.
                        var picture = Brand.Picture(actions.TeamLogo);
                        var old = _teamPicture;
                        _teamPicture = picture;
                        if (old != null) old.Dispose();
                        // Uses an icon derived from the logo when one is available and the app
                        // icon otherwise, for both the window and the tray.
                        var icon = Brand.IconOf(picture) ?? Theme.AppIcon();
                        Icon = icon;
                        _tray.Icon = icon;
                        header.Invalidate();
                        string phone = actions.TeamPhone ?? "";
                        string mail = actions.TeamEmail ?? "";
                        string url = actions.TeamUrl ?? "";
                        if (!System.Text.RegularExpressions.Regex.IsMatch(url, @"^https?://[^\s""'<>]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) url = "";
                        if (!System.Text.RegularExpressions.Regex.IsMatch(mail, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) mail = "";
                        // The contact line shows only the host name, while the link itself opens
                        // the full URL.
                        string host = url.Length > 0 ? new Uri(url).Host : "";
                        var parts = new System.Collections.Generic.List<string>();
                        if (phone.Length > 0) parts.Add(phone);
                        if (mail.Length > 0) parts.Add(mail);
                        if (host.Length > 0) parts.Add(host);
                        _contact.Links.Clear();
                        _contact.Text = string.Join("   ·   ", parts);
                        _contact.Visible = parts.Count > 0;
                        if (mail.Length > 0) _contact.Links.Add(_contact.Text.IndexOf(mail, StringComparison.Ordinal), mail.Length, "mailto:" + mail);
                        // LastIndexOf finds the host at the end of the line, even when the same
                        // host also appears inside the email address earlier in the text.
                        if (host.Length > 0) _contact.Links.Add(_contact.Text.LastIndexOf(host, StringComparison.Ordinal), host.Length, url);
                        // Moves the request link up to make room when the contact line is shown
                        // below it.
                        _teamLink.Location = new Point(320, parts.Count > 0 ? 12 : 22);
                    }
                    catch (Exception ex) { Log.Info("team look: " + ex.Message); }
                    _teamLink.Visible = actions.CanRequestSupport;
                    // Only "Request support" is clickable, and the team prefix stays plain text.
                    // With CustomerOf set and TeamName "T", the prefix "Support by T  ·  " is 17
                    // characters long, so the link area starts at 17 with length 15.
                    string prefix = string.IsNullOrEmpty(actions.TeamName) ? "" : (actions.CustomerOf != null ? "Support by " : "Managed by ") + actions.TeamName + "  ·  ";
                    _teamLink.Text = prefix + "Request support";
                    _teamLink.LinkArea = new LinkArea(prefix.Length, "Request support".Length);
                });
            };

            // Load is the first point where Handle exists, which the clipboard listener needs. The
            // labels are filled before the link starts so its first events find them populated.
            Load += delegate
            {
                AddClipboardFormatListener(Handle);
                RefreshStatus();
                RefreshSessions();
                _link.Start();
                Account.Refresh(_settings);
            };

            string auto = Environment.GetEnvironmentVariable("BRIVAZA_TEST_CONNECT");
            // BRIVAZA_TEST_CONNECT holds "id:password". The password is everything after the first
            // colon, so it may contain more colons. The viewer opens four seconds after the window
            // first shows, unless the form is gone by then.
            if (!string.IsNullOrEmpty(auto) && auto.Contains(":")) Shown += async delegate
            {
                await Task.Delay(4000);
                // The part before the first colon is the partner ID. Substring keeps any later
                // colons in the password.
                if (!IsDisposed) new ViewerForm(_settings, auto.Split(':')[0], auto.Substring(auto.IndexOf(':') + 1)).Show();
            };
            // BeginInvoke opens the modal options dialog after the Shown handler returns. The
            // static is cleared first so it is acted on only once.
            Shown += delegate { if (OpenOptionsTab >= 0) { int tab = OpenOptionsTab; OpenOptionsTab = -1; BeginInvoke(new Action(delegate { ShowOptions(tab); })); } };

            // OnClosing decides between hiding to the tray and shutting down.
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Runs an action on the form's thread. Off that thread it is queued with BeginInvoke and
        /// the caller does not wait. Calls after disposal are dropped, and exceptions from the
        /// marshal or from an inline action are swallowed.
        /// </summary>
        void Ui(Action a)
        {
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        static string FormatId(string id)
        {
            // Groups a nine-character ID as "123 456 789". Any other length is returned unchanged,
            // and null becomes an empty string.
            return !string.IsNullOrEmpty(id) && id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6, 3) : id ?? "";
        }

        /// <summary>
        /// Ignores null or empty text. Clipboard failures are swallowed, so copying is best-effort.
        /// </summary>
        static void CopyText(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            try { Clipboard.SetText(s); }
            catch { }
        }

        /// <summary>
        /// Briefly turns the label to the accent colour for 250 ms as copy feedback. The old colour
        /// is only restored if the label still exists.
        /// </summary>
        async void Flash(Label l)
        {
            var c = l.ForeColor;
            l.ForeColor = Theme.Accent;
            await Task.Delay(250);
            if (!l.IsDisposed) l.ForeColor = c;
        }

        /// <summary>
        /// Passes a null password so the viewer asks for one. Account data is refreshed when the
        /// viewer closes.
        /// </summary>
        void Connect(string id)
        {
            var viewer = new ViewerForm(_settings, id, null);
            viewer.FormClosed += delegate { Account.Refresh(_settings); };
            viewer.Show();
        }

        /// <summary>
        /// Rebuilds the saved-computers card from Account.Saved. It shows a sign-in or empty hint
        /// when there is nothing to list. Old rows are disposed, not just removed, and new rows
        /// list online computers first, then by name ignoring case.
        /// </summary>
        void RefreshSaved()
        {
            var list = Account.Saved;
            bool signed = Account.Email != null;
            _savedHint.Text = !signed ? "Sign in to see the computers saved in your account." : "No computer is saved in this account yet. Add computers in your console.";
            _savedHint.Visible = !signed || list.Count == 0;
            _savedList.Visible = signed && list.Count > 0;

            _savedList.SuspendLayout();
            foreach (Control c in _savedList.Controls.Cast<Control>().ToList()) c.Dispose();
            _savedList.Controls.Clear();
            foreach (var item in list.OrderByDescending(x => x.Online).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Copied into a local per item so each row's Connect handler keeps its own ID.
                string id = item.Id;
                bool online = item.Online;
                var row = new Panel { Size = new Size(668, 30), Margin = new Padding(0, 0, 0, 2), BackColor = Theme.Surface };
                var dot = new Panel { Location = new Point(4, 10), Size = new Size(10, 10), BackColor = online ? Theme.Good : Theme.Line };
                row.Controls.Add(dot);
                row.Controls.Add(new Label { Text = item.Name, Font = Theme.Ui(9.75f, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(24, 5), Size = new Size(250, 20), AutoEllipsis = true });
                row.Controls.Add(new Label { Text = FormatId(id), Font = Theme.Mono(9.5f), ForeColor = Theme.Muted, Location = new Point(280, 6), Size = new Size(110, 20) });
                row.Controls.Add(new Label { Text = online ? (string.IsNullOrEmpty(item.Note) ? "Online" : "Online  ·  " + item.Note) : "Offline", ForeColor = online ? Theme.Good : Theme.Muted, Location = new Point(396, 5), Size = new Size(170, 20), AutoEllipsis = true });
                var go = Theme.QuietButton("Connect");
                go.SetBounds(576, 2, 88, 26);
                // Offline computers are listed but their Connect button is disabled.
                go.Enabled = online;
                go.Click += delegate { Connect(id); };
                row.Controls.Add(go);
                _savedList.Controls.Add(row);
            }
            _savedList.ResumeLayout();
        }

        /// <summary>
        /// Updates saved computers, the account summary and the link text. The summary turns red
        /// only when the account is known, not covered, has a positive limit, and usage has reached
        /// it, for example limit 5 and used 5.
        /// </summary>
        void RefreshAccount()
        {
            RefreshSaved();
            _accountLabel.Text = Account.Summary(_settings);
            _accountLabel.ForeColor = Account.Known && !Account.Covered && Account.Limit > 0 && Account.Used >= Account.Limit ? Theme.Bad : Theme.Muted;
            _accountLink.Text = Account.Email != null ? "Account" : "Sign in";
        }
        /// <summary>
        /// Fills the ID, password, status line and tray text from settings, the host and the link.
        /// A null password is shown as "(disabled)", and a pending update is appended to the
        /// status.
        /// </summary>
        void RefreshStatus()
        {
            _id.Text = string.IsNullOrEmpty(_settings.DeviceId) ? "··· ··· ···" : FormatId(_settings.DeviceId);
            _pw.Text = _host.RandomPassword ?? "(disabled)";
            string update = Program.Updater != null ? Program.Updater.PendingVersion : null;
            _status.Text = _link.Status + (update != null ? "   ·   Update " + update + " is ready and starts next time you open the app" : "");
            _dot.Invalidate();
            _tray.Text = "Brivaza" + (string.IsNullOrEmpty(_settings.DeviceId) ? "" : "  ID " + FormatId(_settings.DeviceId));
        }

        /// <summary>
        /// Rebuilds the connected-sessions list from authenticated sessions only. Each row disposes
        /// cleanly and keeps its own session for Disconnect.
        /// </summary>
        void RefreshSessions()
        {
            var sessions = _host.Sessions.Where(s => s.Authenticated).ToList();
            _sessionList.SuspendLayout();
            foreach (Control c in _sessionList.Controls.Cast<Control>().ToList()) c.Dispose();
            _sessionList.Controls.Clear();
            foreach (var session in sessions)
            {
                var row = new Panel { Size = new Size(670, 28), Margin = new Padding(0, 0, 0, 2) };
                row.Controls.Add(new Label { Text = "●  " + session.Description + "  ·  since " + session.Started.ToString("HH:mm"), ForeColor = Theme.Ink, Location = new Point(0, 5), Size = new Size(500, 20), AutoEllipsis = true });
                var chat = Theme.QuietButton("Chat");
                chat.SetBounds(508, 0, 60, 26);
                var kick = Theme.QuietButton("Disconnect");
                kick.SetBounds(574, 0, 92, 26);
                kick.ForeColor = Theme.Bad;
                chat.Click += delegate { EnsureChat(); _chat.Show(); _chat.Activate(); };
                kick.Click += delegate { session.Disconnect("ended by remote user"); };
                row.Controls.Add(chat);
                row.Controls.Add(kick);
                _sessionList.Controls.Add(row);
            }
            _sessionList.ResumeLayout();
            // Any connected session turns the counter to the warning colour, for example "2
            // connected".
            _sessionsLabel.Text = sessions.Count == 0 ? "Nobody is connected" : sessions.Count + " connected";
            _sessionsLabel.ForeColor = sessions.Count == 0 ? Theme.Muted : Theme.Bad;
            // Both this method and RefreshStatus write the tray text, so whichever runs last decides
            // what is shown.
            _tray.Text = sessions.Count == 0 ? "Brivaza" : "Brivaza: " + sessions.Count + " connected";
        }

        /// <summary>
        /// Reuses the existing chat window and shows it again if it was hidden. Otherwise it
        /// creates a new one whose send callback goes both to the host sessions and to the server
        /// link.
        /// </summary>
        void EnsureChat()
        {
            if (_chat != null && !_chat.IsDisposed)
            {
                if (!_chat.Visible) _chat.Show();
                return;
            }
            _chat = new ChatForm(Icon, delegate(string text)
            {
                _host.BroadcastChat(text);
                _link.Send(Json.Obj("t", "message", "body", text));
            });
            _chat.Show();
        }

        void FormatTarget()
        {
            // Keeps at most nine digits and spaces them in groups of three as they are typed.
            // "1234567" becomes "123 456 7".
            string digits = new string(_target.Text.Where(char.IsDigit).Take(9).ToArray());
            string shown = digits.Length > 6 ? digits.Substring(0, 3) + " " + digits.Substring(3, 3) + " " + digits.Substring(6)
                         : digits.Length > 3 ? digits.Substring(0, 3) + " " + digits.Substring(3)
                         : digits;
            if (shown != _target.Text)
            {
                _target.Text = shown;
                // Moves the caret to the end, since replacing Text would otherwise reset the
                // cursor position.
                _target.SelectionStart = shown.Length;
            }
        }

        /// <summary>
        /// Strips everything but digits, requires exactly nine, and refuses this computer's own ID
        /// before opening a viewer.
        /// </summary>
        void ConnectOut()
        {
            string id = new string(_target.Text.Where(char.IsDigit).ToArray());
            if (id.Length != 9) { MessageBox.Show(this, "A partner ID has 9 digits.", "Brivaza", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (id == _settings.DeviceId) { MessageBox.Show(this, "That is this computer's own ID.", "Brivaza", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Connect(id);
        }

        /// <summary>
        /// Requires the options unlock first. On OK it syncs the ask checkbox and status from the
        /// possibly changed settings, and the equality check in the checkbox handler stops a second
        /// unlock prompt.
        /// </summary>
        void ShowOptions(int tab)
        {
            if (!OptionsForm.Unlock(this, _settings)) return;
            using (var form = new OptionsForm(_settings, _host, _link, Icon, tab))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    _ask.Checked = _settings.AskBeforeConnect;
                    RefreshStatus();
                }
            }
        }

        /// <summary>
        /// After the dialog is confirmed, it writes the device ID, key, server, salt and chosen
        /// password, one per line, to a uniquely named temp file. It passes that file to an
        /// elevated install, deletes the file whatever the outcome, and exits the app for real on
        /// success.
        /// </summary>
        void SetupUnattended()
        {
            using (var form = new UnattendedSetupForm(Icon))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brivaza-" + Guid.NewGuid().ToString("N") + ".tmp");
                System.IO.File.WriteAllLines(file, new[] { _settings.DeviceId ?? "", _settings.DeviceKey ?? "", _settings.Server, _settings.Salt ?? "", form.Password });
                bool installed = ServiceControl.Elevate("--install --import \"" + file + "\"");
                try { System.IO.File.Delete(file); }
                catch { }
                if (!installed) { MessageBox.Show(this, "Unattended access was not installed. Administrator rights are needed.", "Brivaza", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                MessageBox.Show(this, "Unattended access is installed. This computer keeps the same ID and can now be reached after a restart and on the login screen.", "Brivaza", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _reallyClose = true;
                Close();
            }
        }

        /// <summary>
        /// Handles a team's request for permanent access. The token must be 20 to 80 word
        /// characters or hyphens, otherwise it is answered "not_possible" without prompting;
        /// because the token goes unquoted into the elevated command line, this also keeps spaces
        /// and quotes out of it.
        /// </summary>
        void InstallAccess(RemoteActions actions, string token, string team, string by)
        {
            if (_installAsking) return;
            if (!System.Text.RegularExpressions.Regex.IsMatch(token ?? "", @"^[\w-]{20,80}$"))
            {
                actions.InstallAccessAnswer(false, "not_possible");
                return;
            }
            _installAsking = true;
            try
            {
                Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                // Builds the requester text, for example "A technician from T", falling back when
                // either name is missing.
                string who = (string.IsNullOrEmpty(by) ? "A technician" : by) + (string.IsNullOrEmpty(team) ? "" : " from " + team);
                // The prompt defaults to No (Button2), so pressing Enter does not grant permanent
                // access. Setting the BRIVAZA_TEST_INSTALL_ACCESS variable to "allow" skips the
                // dialog.
                bool agreed = Environment.GetEnvironmentVariable("BRIVAZA_TEST_INSTALL_ACCESS") == "allow"
                    || MessageBox.Show(this,
                        who + " asks to keep permanent access to this computer.\n\n" +
                        "If you agree, Brivaza is installed on this computer. " + (string.IsNullOrEmpty(team) ? "They" : team) + " can then connect at any time, also after a restart and without asking you first. You can remove it again under Apps in Windows Settings.\n\n" +
                        "Allow permanent access?",
                        "Brivaza - permanent access", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                if (!agreed)
                {
                    actions.InstallAccessAnswer(false, "declined");
                    return;
                }
                string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brivaza-" + Guid.NewGuid().ToString("N") + ".tmp");
                // Uses the same temp-file layout as SetupUnattended with an empty password line,
                // and adds the enrolment token to the elevated install.
                System.IO.File.WriteAllLines(file, new[] { _settings.DeviceId ?? "", _settings.DeviceKey ?? "", _settings.Server, _settings.Salt ?? "", "" });
                bool ok = ServiceControl.Elevate("--install --enroll " + token + " --import \"" + file + "\"");
                try { System.IO.File.Delete(file); }
                catch { }
                // The team is told the result, with "no_admin" on failure, before the local
                // warning is shown.
                actions.InstallAccessAnswer(ok, ok ? null : "no_admin");
                if (!ok)
                {
                    MessageBox.Show(this, "Permanent access was not installed. Administrator rights are needed.", "Brivaza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _reallyClose = true;
                Close();
            }
            finally
            {
                // Cleared on every exit path, including the early returns, so later requests can
                // prompt again.
                _installAsking = false;
            }
        }

        /// <summary>
        /// Shows a non-modal permission dialog on the UI thread with the given timeout and the
        /// configured allow-after-timeout choice. The returned task completes with the dialog's
        /// Allowed value when it closes.
        /// </summary>
        Task<bool> AskPermission(HostSession s, int seconds)
        {
            var tcs = new TaskCompletionSource<bool>();
            Ui(delegate
            {
                var dlg = new PermissionForm(Icon, s.Description, seconds, _settings.AllowAfterTimeout, null, null);
                dlg.FormClosed += delegate { tcs.TrySetResult(dlg.Allowed); };
                dlg.Show();
                dlg.Activate();
            });
            return tcs.Task;
        }

        /// <summary>
        /// Same pattern as AskPermission for microphone use, with a fixed 30-second timeout and no
        /// allow after timeout.
        /// </summary>
        Task<bool> AskVoice(HostSession s)
        {
            var tcs = new TaskCompletionSource<bool>();
            Ui(delegate
            {
                var dlg = new PermissionForm(Icon, s.Description, 30, false, "TALK WITH THE TECHNICIAN?", s.ViewerName + " would like to talk with you. Your microphone is switched on until one of you ends it or the session ends.");
                dlg.FormClosed += delegate { tcs.TrySetResult(dlg.Allowed); };
                dlg.Show();
                dlg.Activate();
            });
            return tcs.Task;
        }

        /// <summary>
        /// On a clipboard change, text is sent to sessions unless it equals the text a viewer just
        /// set, and any other text clears that marker. File lists and images are forwarded too.
        /// Errors are swallowed and the base handler always runs.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE)
            {
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        string text = Clipboard.GetText();
                        if (text != _clipboardFromViewer) { _clipboardFromViewer = null; _host.BroadcastClipboard(text); }
                    }
                    else if (Clipboard.ContainsFileDropList())
                    {
                        _host.BroadcastClipboardFiles(Clipboard.GetFileDropList().Cast<string>().ToArray());
                    }
                    else if (Clipboard.ContainsImage())
                    {
                        _host.BroadcastClipboardImage();
                    }
                }
                catch { }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Restores the window from the tray or from minimised and brings it to the front.
        /// </summary>
        void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// A user close without the flag is cancelled, the window is hidden to the tray and a
        /// 3-second balloon explains how to exit. Any other close disconnects each session, removes
        /// the clipboard listener, and hides and disposes the tray icon so it does not linger.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!_reallyClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _tray.ShowBalloonTip(3000, "Brivaza", "Brivaza is still running here. Right-click the icon and choose Exit to stop it.", ToolTipIcon.Info);
                return;
            }
            foreach (var s in _host.Sessions) s.Disconnect("remote application closed");
            RemoveClipboardFormatListener(Handle);
            _tray.Visible = false;
            _tray.Dispose();
        }
    }
}
