/*
 * The tray-resident side of the helper. HelperContext connects a hidden control, a
 * notification-area icon, a chat window and a connected-sessions banner to the server link and
 * host manager. Events from those objects are posted onto the UI thread through Ui. Clipboard
 * changes arrive as window messages, are read up to three times at 250 ms intervals, and are
 * forwarded to sessions as text, files or an image. Permission and voice prompts return tasks that
 * complete when their dialog closes, or at once when a desktop other than "Default" is active.
 * ServiceInfoForm separately describes the installed unattended service and offers to remove it.
 */
namespace Brivaza;

using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The helper shows nothing while nobody is asking it to. Everything it is
/// doing is in the notification area, where anyone at the device can open
/// the menu and disconnect. Someone connecting also gets a visible banner.
/// </summary>
sealed class HelperContext : ApplicationContext
{
    readonly Settings _settings;
    readonly ServerLink _link;
    readonly HostManager _host;
    readonly NotifyIcon _tray;
    /// <summary>
    /// Holds the text last written to the clipboard on a viewer's behalf. ClipboardChanged skips
    /// broadcasting text equal to it and clears it on the first different text.
    /// </summary>
    string _clipboardFromViewer;       // so our own write doesn't bounce back
    /// <summary>
    /// A 0/1 flag swapped with Interlocked so that only one ClipAgent request runs at a time; the
    /// background task resets it in its finally block.
    /// </summary>
    int _clipAsking;

    // WM_CLIPBOARDUPDATE is delivered to the window registered here.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool AddClipboardFormatListener(IntPtr hwnd);

    /// Returns false when the clipboard could not be read yet, so the caller
    /// knows to look again.
    bool ClipboardChanged()
    {
        // Formats are tried in order (text, then files, then picture) and the first one present
        // wins, so a clipboard offering both text and files is sent as text.
        if (WinClip.HasText)
        {
            var text = WinClip.Text();
            // A null read means the clipboard was not readable yet; returning false makes the
            // timer try again.
            if (text is null) return false;
            // Matching viewer text is neither broadcast nor cleared, so repeated notifications for
            // the same content stay quiet.
            if (text != _clipboardFromViewer) { _clipboardFromViewer = null; _host.BroadcastClipboard(text); }
            return true;
        }
        if (WinClip.HasFiles)
        {
            var files = WinClip.Files();
            if (files is null) return false;
            _host.BroadcastClipboardFiles(files);
            return true;
        }
        if (WinClip.HasPicture) { _host.BroadcastClipboardImage(); return true; }
        // With no authenticated session there is nobody to send to. Exchange returning 1 means an
        // agent request is already running. Both cases return true so the timer stops retrying.
        if (!_host.Sessions.Any(x => x.Authenticated) || Interlocked.Exchange(ref _clipAsking, 1) == 1)
            return true;

        // Nothing readable here — ask the clipboard agent, on its own thread
        // and one request at a time.
        Task.Run(() =>
        {
            try
            {
                // A null answer broadcasts nothing. A non-empty "files" list takes precedence over
                // "png", which is base64-decoded and sent together with the "fp" value.
                var d = ClipAgent.Ask();
                if (d is null) return;
                var files = Json.Strings(d, "files");
                if (files is not null && files.Count > 0) _host.BroadcastClipboardFiles(files.ToArray());
                else if (Json.Str(d, "png") != null)
                    _host.BroadcastClipboardImage(Convert.FromBase64String(Json.Str(d, "png")), Json.Str(d, "fp"));
            }
            catch (Exception ex) { Log.Info("clipboard: " + ex.Message); }
            finally { Interlocked.Exchange(ref _clipAsking, 0); }
        });
        // Returns true before the agent answers, so the outcome of that request never triggers a
        // timer retry.
        return true;
    }

    // A hidden window that receives clipboard notifications and carries
    // work over to the UI thread.
    readonly ClipControl _ui = new();
    sealed class ClipControl : Control
    {
        public Action Changed;
        protected override void WndProc(ref Message m)
        {
            // 0x031D is WM_CLIPBOARDUPDATE. Handler exceptions are logged so they do not escape
            // the window procedure, and base.WndProc still runs for every message.
            if (m.Msg == 0x031D && Changed != null)
            {
                try { Changed(); } catch (Exception ex) { Log.Info("clipboard: " + ex.Message); }
            }
            base.WndProc(ref m);
        }
    }

    public HelperContext(Settings settings, ServerLink link, HostManager host, RemoteActions actions)
    {
        _settings = settings; _link = link; _host = host;
        // The clipboard may not be readable right after a change, so look
        // again a few times until there's something we carry.
        _ui.CreateControl();       // the handle is needed right away
        // Reading Handle after CreateControl gives the window that receives clipboard messages and
        // that Ui posts work to.
        var hwnd = _ui.Handle;
        var clipTimer = new System.Windows.Forms.Timer { Interval = 250 };
        int clipTries = 0;
        // Each tick stops the timer and makes one attempt. On a false result it restarts only
        // while fewer than three attempts have run: after ticks one and two clipTries is 1 and 2,
        // then after tick three it reaches 3 and the timer stays stopped.
        clipTimer.Tick += (_, _) =>
        {
            clipTimer.Stop();
            bool found = false;
            try { found = ClipboardChanged(); } catch (Exception ex) { Log.Info("clipboard: " + ex.Message); }
            if (!found && ++clipTries < 3) clipTimer.Start();
        };
        // Each notification resets the count and restarts the 250 ms wait, so a burst of changes
        // leads to reads starting 250 ms after the last one.
        _ui.Changed = () => { clipTries = 0; clipTimer.Stop(); clipTimer.Start(); };
        // Registered after Changed is assigned; WndProc ignores notifications while Changed is
        // null.
        AddClipboardFormatListener(hwnd);

        var icon = Theme.AppIcon();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Request support", null, (_, _) => SupportRequestForm.ShowFor(link, actions, icon, actions.TeamName, actions.SupportText));
        menu.Items.Add("Chat with support", null, (_, _) => EnsureChat());
        menu.Items.Add("Disconnect everyone", null, (_, _) =>
        {
            foreach (var s in host.Sessions) s.Disconnect("ended by remote user");
        });
        _tray = new NotifyIcon { Icon = icon, Text = "Brivaza", Visible = true, ContextMenuStrip = menu };

        // These events may be raised off the UI thread, so every handler goes through Ui.
        _link.Changed += () => Ui(Refresh);
        _host.SessionsChanged += () => Ui(Refresh);
        // Chat lines from sessions and from the console both open or reuse the same chat window
        // before the line is added.
        _host.ChatReceived += (_, from, text) => Ui(() => { EnsureChat(); _chat.AddLine(from, text); });
        actions.MessageFromConsole += (from, text) => Ui(() => { EnsureChat(); _chat.AddLine(from, text); });
        _host.ClipboardFromViewer += text => Ui(() =>
        {
            // Set before SetText so that the resulting clipboard notification sees matching text
            // and is not broadcast back. A failed SetText is ignored.
            _clipboardFromViewer = text;    // must not bounce back as if this side had copied it
            try { Clipboard.SetText(text); } catch { }
        });
        _host.AskPermission = Ask;
        // Uses the same PermissionForm arguments as Ask, with 30 seconds and false as the timeout
        // answer. On any desktop other than "Default" the result is false straight away.
        _host.AskVoice = s =>
        {
            var tcs = new TaskCompletionSource<bool>();
            // On a switched desktop nobody can answer the prompt here, so
            // the microphone stays off.
            if (DesktopSwitcher.CurrentName is { } dn && dn != "Default") { tcs.SetResult(false); return tcs.Task; }
            Ui(() =>
            {
                var dlg = new PermissionForm(_tray.Icon, s.Description, 30, false,
                    "TALK WITH THE TECHNICIAN?",
                    s.ViewerName + " would like to talk with you. Your microphone is switched on until one of you ends it or the session ends.");
                // TrySetResult lets the first close decide the answer and ignores any later
                // attempt.
                dlg.FormClosed += (_, _) => tcs.TrySetResult(dlg.Allowed);
                dlg.Show(); dlg.Activate();
            });
            return tcs.Task;
        };
        // Runs before the link starts so the tray text and published status reflect the initial
        // state.
        Refresh();
        _link.Start();
    }

    /// <summary>
    /// Posts work asynchronously with BeginInvoke. Work is dropped silently if the handle does not
    /// exist yet or the invoke throws.
    /// </summary>
    void Ui(Action a) { try { if (_ui.IsHandleCreated) _ui.BeginInvoke(a); } catch { } }

    void Refresh()
    {
        // Publishes the device ID and link status on every refresh, not only when sessions change.
        ServiceControl.PublishStatus(_settings.DeviceId, _link.Status);

        var live = _host.Sessions.Where(s => s.Authenticated).ToList();
        var id = _settings.DeviceId ?? "";
        // A nine-character ID is grouped three by three, for example "123456789" with two live
        // sessions gives "Brivaza  ID 123 456 789  (2 connected)". IDs of any other length are
        // left out.
        var tip = $"Brivaza{(id.Length == 9 ? $"  ID {id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6)}" : "")}{(live.Count > 0 ? $"  ({live.Count} connected)" : "")}";
        _tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;     // Windows caps tooltips

        if (live.Count > 0)
        {
            // The banner is created when the first authenticated session appears and is recreated
            // if it was disposed. Its Disconnect button ends every session, as the tray menu item
            // does.
            if (_banner is null || _banner.IsDisposed)
            {
                _banner = new ConnectedBanner(() =>
                {
                    foreach (var s in _host.Sessions) s.Disconnect("ended by remote user");
                });
                _banner.Show();
            }
            // Updated on every refresh so the wording follows the session count.
            _banner.SetText(live.Count == 1 ? $"{live[0].Description} is connected" : $"{live.Count} technicians are connected");
        }
        else if (_banner is not null && !_banner.IsDisposed)
        {
            // Closed and forgotten once no authenticated session remains.
            _banner.Close();
            _banner = null;
        }
    }

    ChatForm _chat;
    ConnectedBanner _banner;
    void EnsureChat()
    {
        // The send callback delivers typed text both to the sessions and to the server link as a
        // "message" object.
        if (_chat is null || _chat.IsDisposed)
            _chat = new ChatForm(_tray.Icon, text =>
            {
                _host.BroadcastChat(text);
                _link.Send(Json.Obj("t", "message", "body", text));
            });
        _chat.Show(); _chat.Activate();
    }

    /// <summary>
    /// Same pattern as AskVoice, but when the prompt cannot be shown the configured
    /// AllowAfterTimeout value is the answer, and it is also the dialog's default.
    /// </summary>
    Task<bool> Ask(HostSession s, int seconds)
    {
        var tcs = new TaskCompletionSource<bool>();
        // A prompt cannot be shown on another desktop (such as the secure
        // desktop); the configured timeout answer applies instead.
        if (DesktopSwitcher.CurrentName is { } dn && dn != "Default") { tcs.SetResult(_settings.AllowAfterTimeout); return tcs.Task; }
        Ui(() =>
        {
            var dlg = new PermissionForm(_tray.Icon, s.Description, seconds, _settings.AllowAfterTimeout);
            dlg.FormClosed += (_, _) => tcs.TrySetResult(dlg.Allowed);
            dlg.Show(); dlg.Activate();
        });
        return tcs.Task;
    }
}

/// <summary>Shown while someone else is connected — the only way anyone sitting
/// at the keyboard learns that, short of watching the mouse move. Carries the
/// disconnect button, because the notice is the obvious place to look for one.</summary>
sealed class ConnectedBanner : Form
{
    readonly Label _label;
    /// <summary>
    /// A borderless, topmost strip placed at the top centre of the primary screen's working area.
    /// For example, a 1920-pixel-wide area and a 460-pixel width give a left edge of 730.
    /// </summary>
    public ConnectedBanner(Action disconnect)
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        // The pixel coordinates below are laid out at 96 DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        BackColor = Theme.Black;
        ClientSize = new Size(460, 32);
        Font = Theme.Ui(9f);
        var wa = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top);

        _label = new Label { ForeColor = Color.White, Location = new Point(12, 7), Size = new Size(340, 20), AutoEllipsis = true };
        var cut = new Button
        {
            Text = "Disconnect", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Theme.Bad,
            Location = new Point(360, 3), Size = new Size(94, 26), Cursor = Cursors.Hand,
        };
        cut.FlatAppearance.BorderSize = 0;
        cut.Click += (_, _) => disconnect();
        Controls.Add(_label);
        Controls.Add(cut);
    }
    /// <summary>
    /// Showing without activation keeps the banner from taking focus from whatever the user is
    /// typing in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    public void SetText(string text) => _label.Text = $"●  {text}";
}

/// <summary>What unattended access is, where it lives, and how to get rid of it.</summary>
sealed class ServiceInfoForm : ThemedForm
{
    public ServiceInfoForm()
    {
        // When Brand.Known returns null the form uses the generic title and icon and skips the
        // whole team section.
        var team = Brand.Known();
        Text = team != null ? $"{team.Name} Support" : "Brivaza";
        Icon = (team != null ? Brand.IconOf(team.Picture) : null) ?? Theme.AppIcon();
        BackColor = Theme.Surface;
        Font = Theme.Ui(9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        var id = ServiceControl.ReadStatus("DeviceId") ?? "";
        bool running = ServiceControl.IsRunning();

        // Controls are laid out top to bottom with y as a running cursor, and the form's final
        // height is taken from it.
        var y = 20;
        // The team's own picture, when it has one.
        if (team?.Picture != null)
        {
            Controls.Add(new PictureBox { Image = team.Picture, SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(22, y), Size = new Size(200, 44), BackColor = Theme.Surface });
            y += 60;
        }
        Controls.Add(new Label { Text = "Unattended access is installed", Font = Theme.Ui(13f, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(22, y), AutoSize = true });
        y += 42;
        Controls.Add(new Label { Text = "This computer's ID", ForeColor = Theme.Muted, Location = new Point(24, y), AutoSize = true });
        y += 20;
        var idBig = new Label
        {
            Text = id.Length == 9 ? $"{id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6)}" : "not registered yet",
            Font = Theme.Mono(22f, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(20, y), Size = new Size(420, 42),
            Cursor = Cursors.Hand,
        };
        // Clicking the ID copies the ungrouped nine-character value; clipboard errors are ignored.
        idBig.Click += (_, _) => { try { if (id.Length == 9) Clipboard.SetText(id); } catch { } };
        Controls.Add(idBig);
        y += 52;
        Controls.Add(new Label { Text = running ? "● " + (ServiceControl.ReadStatus("Status") ?? "Running") : "● The service is stopped", ForeColor = running ? Theme.Good : Theme.Bad, Location = new Point(24, y), Size = new Size(420, 20) });
        y += 26;
        Controls.Add(new Label
        {
            Text = "Authorised technicians can reach this computer even when nobody is signed in. A notice appears on screen whenever someone is connected.",
            ForeColor = Theme.Muted, Location = new Point(24, y), Size = new Size(416, 54),
        });
        y += 60;

        if (team != null)
        {
            Controls.Add(new Panel { Location = new Point(24, y), Size = new Size(412, 1), BackColor = Theme.Line });
            y += 14;
            Controls.Add(new Label { Text = $"Support by {team.Name}", Font = Theme.Ui(10.5f, FontStyle.Bold),
                ForeColor = Theme.Ink, Location = new Point(22, y), Size = new Size(416, 22), AutoEllipsis = true });
            y += 24;
            if (team.Text.Length > 0)
                Controls.Add(new Label { Text = team.Text, ForeColor = Theme.Muted, Location = new Point(24, y), Size = new Size(416, 20), AutoEllipsis = true });
            if (team.Text.Length > 0) y += 22;

            // Email and website are kept only if they match these patterns, otherwise they become
            // empty and are not shown. A website that Uri cannot parse is cleared and its host
            // stays null.
            var email = System.Text.RegularExpressions.Regex.IsMatch(team.Email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$") ? team.Email : "";
            var url = System.Text.RegularExpressions.Regex.IsMatch(team.Url, @"^https?://[^\s""'<>]+$",
                  System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? team.Url : "";
            string host = null; try { host = url.Length > 0 ? new Uri(url).Host : null; } catch { url = ""; }

            var displayRow = new System.Collections.Generic.List<string>();
            if (team.Phone.Length > 0) displayRow.Add(team.Phone);
            if (email.Length > 0) displayRow.Add(email);
            if (host?.Length > 0) displayRow.Add(host);
            if (displayRow.Count > 0)
            {
                var linkRow = new LinkLabel
                {
                    Text = string.Join("   ·   ", displayRow),
                    Location = new Point(24, y), Size = new Size(416, 20),
                    ForeColor = Theme.Ink, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark,
                    LinkBehavior = LinkBehavior.HoverUnderline, AutoEllipsis = true,
                };
                // Only the validated email and website are clickable; the
                // phone number stays plain text.
                linkRow.Links.Clear();
                if (email.Length > 0) linkRow.Links.Add(linkRow.Text.IndexOf(email, StringComparison.Ordinal), email.Length, "mailto:" + email);
                if (host?.Length > 0) linkRow.Links.Add(linkRow.Text.LastIndexOf(host, StringComparison.Ordinal), host.Length, url);
                // Only a non-empty string target is opened, through the shell, and launch failures
                // are ignored.
                linkRow.LinkClicked += (_, e) => { try { if (e.Link.LinkData is string target && target.Length > 0) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { } };
                Controls.Add(linkRow);
                y += 24;
            }
            y += 8;
        }

        var remove = Theme.QuietButton("Remove unattended access");
        remove.ForeColor = Theme.Bad;
        remove.SetBounds(24, y, 200, 32);
        remove.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Remove unattended access from this computer?", "Brivaza",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Removal runs through ServiceControl.Elevate with "--uninstall", and the form closes
            // only when that reports success.
            var ok = ServiceControl.Elevate("--uninstall");
            MessageBox.Show(this, ok ? "Unattended access was removed." : "It could not be removed. Administrator rights are needed.", "Brivaza");
            if (ok) Close();
        };
        var close = Theme.PrimaryButton("Close");
        close.SetBounds(340, y, 100, 32);
        close.Click += (_, _) => Close();
        Controls.Add(remove); Controls.Add(close);
        // The client height follows the layout cursor plus room below the buttons.
        ClientSize = new Size(460, y + 50);
    }
}
