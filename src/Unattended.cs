/*
 * Three Windows Forms dialogs styled through Theme and laid out in 96-DPI coordinates that
 * AutoScaleMode.Dpi scales. UnattendedSetupForm asks for an optional access password twice and
 * returns OK only when both entries match and are either empty or at least 8 characters; the
 * caller then reads Password. PermissionForm is a topmost consent prompt with a one-second
 * countdown. Its Allowed stays false unless Allow is clicked or the countdown ends with
 * allowOnTimeout set, so closing it any other way denies. ChatForm shows a conversation log and
 * hands each trimmed, non-empty entry to the send callback. When the user closes it, it only
 * hides, so the log survives between showings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Brivaza {
  // Unattended access: Brivaza starts with Windows so this computer can be
  // reached when nobody is there, including at the sign-in screen.

  internal sealed class UnattendedSetupForm : ThemedForm {
    readonly TextBox _pw, _repeat;
    /// <summary>
    /// Read by the caller after OK. An empty string means the user left both fields empty.
    /// </summary>
    public string Password { get { return _pw.Text; } }
    public UnattendedSetupForm(Icon icon) {
      Text = "Brivaza - unattended access";
      Icon = icon; BackColor = Theme.Surface; Font = Theme.Ui(9.5f);
      // Every Location and Size below assumes 96 DPI. Dpi mode scales them up on denser screens.
      AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
      ClientSize = new Size(440, 290);
      FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      Controls.Add(new Label { Text = "Set up unattended access", Font = Theme.Display(16, FontStyle.Bold),
        ForeColor = Theme.Ink, Location = new Point(20, 18), AutoSize = true });
      Controls.Add(new Label {
        Text = "Brivaza will start with Windows so this computer can be reached when nobody is here, including the login screen. Windows will ask for administrator approval.",
        ForeColor = Theme.Muted, Location = new Point(22, 52), Size = new Size(400, 56) });
      Controls.Add(new Label { Text = "Access password (at least 8 characters)", ForeColor = Theme.Muted,
        Location = new Point(22, 114), AutoSize = true });
      _pw = new TextBox { Location = new Point(22, 134), Size = new Size(396, 26),
        UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle };
      Controls.Add(new Label { Text = "Repeat password", ForeColor = Theme.Muted,
        Location = new Point(22, 166), AutoSize = true });
      _repeat = new TextBox { Location = new Point(22, 186), Size = new Size(396, 26),
        UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle };
      // The note also serves as the error line: failed validation overwrites its text and turns it
      // red.
      var note = new Label { Text = "Leave both empty if this computer is managed from a team console only.",
        ForeColor = Theme.Muted, Location = new Point(22, 216), Size = new Size(400, 20) };
      var ok = Theme.PrimaryButton("Install"); ok.SetBounds(212, 244, 100, 34);
      var cancel = Theme.QuietButton("Cancel"); cancel.SetBounds(320, 244, 100, 34);
      Controls.AddRange(new Control[] { _pw, _repeat, note, ok, cancel });
      // Enter runs the Install validation and Escape cancels.
      AcceptButton = ok; CancelButton = cancel;
      // On a modal dialog, setting DialogResult also closes it.
      cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
      ok.Click += (s, e) => {
        // The mismatch check comes first, so "abc" against "abd" reports different passwords even
        // though both are short. "abc" twice fails the length rule instead.
        if (_pw.Text != _repeat.Text) { note.Text = "The two passwords are different."; note.ForeColor = Theme.Bad; return; }
        if (_pw.Text.Length > 0 && _pw.Text.Length < 8) { note.Text = "Use at least 8 characters."; note.ForeColor = Theme.Bad; return; }
        // This is reached only when both entries are equal and their length is 0 or at least 8.
        DialogResult = DialogResult.OK;
      };
    }
  }

  // Topmost consent prompt with a countdown; when it runs out the request is
  // allowed or denied as the caller chose.

  internal sealed class PermissionForm : ThemedForm {
    /// <summary>
    /// False until set, so closing through the title bar or Alt+F4 counts as a denial.
    /// </summary>
    public bool Allowed;
    public PermissionForm(Icon icon, string who, int seconds, bool allowOnTimeout,
        string heading = null, string question = null) {
      // Passing any heading switches the title suffix to " - voice chat".
      Text = "Brivaza" + (heading == null ? " - connection request" : " - voice chat");
      Icon = icon; TopMost = true; ShowInTaskbar = true;
      AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
      ClientSize = new Size(440, 190);
      FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Theme.Surface; Font = Theme.Ui(9.5f);
      Controls.Add(new Label { Text = heading ?? "Allow remote control?",
        Font = Theme.Display(16, FontStyle.Bold), ForeColor = Theme.Ink,
        Location = new Point(20, 18), AutoSize = true });
      // who is used only in the default question. A custom question replaces it entirely.
      Controls.Add(new Label { Text = question
          ?? (who + " wants to see and control this computer."),
        ForeColor = Theme.Ink,
        Location = new Point(22, 54), Size = new Size(400, 40) });
      var count = new Label { ForeColor = Theme.Muted, Location = new Point(22, 98),
        Size = new Size(400, 20) };
      Controls.Add(count);
      // The ampersands give Alt+A and Alt+D shortcuts.
      var allow = Theme.PrimaryButton("&Allow"); allow.SetBounds(212, 136, 100, 36);
      var deny = Theme.QuietButton("&Deny"); deny.SetBounds(320, 136, 100, 36);
      Controls.Add(allow); Controls.Add(deny);
      allow.Click += (s, e) => { Allowed = true; Close(); };
      deny.Click += (s, e) => Close();
      // Worked example with seconds = 3: the label shows 3 s, ticks show 2 s and then 1 s, and the
      // third tick reaches 0 and decides. With seconds of 0 or less, the first tick decides after
      // 1 s.
      int left = seconds;
      // This is the Windows Forms timer, so Tick runs on the UI thread and may close the form
      // directly.
      var timer = new Timer { Interval = 1000 };
      Action show = () => count.Text = (allowOnTimeout
          ? "Allowed automatically in " : "Denied automatically in ") + left + " s";
      show();
      timer.Tick += (s, e) => { if (--left <= 0) { Allowed = allowOnTimeout; Close(); } else show(); };
      timer.Start();
      // Disposing the timer on close stops ticks from reaching a closed form.
      FormClosed += (s, e) => timer.Dispose();
    }
  }

  // In-session chat: small panel in the corner of the screen.
  internal sealed class ChatForm : ThemedForm {
    /// <summary>
    /// Holds the whole conversation. It survives hiding because the form is not destroyed.
    /// </summary>
    RichTextBox _log;
    public ChatForm(Icon icon, Action<string> send) {
      Text = "Brivaza chat"; Icon = icon; TopMost = true;
      AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
      ClientSize = new Size(360, 420);
      StartPosition = FormStartPosition.Manual;
      Font = Theme.Ui(9.5f);
      BackColor = Theme.Surface;
      // The working area excludes the taskbar. Width and Height include the window frame, so the
      // whole window sits 20 px from the bottom-right corner.
      var wa = Screen.PrimaryScreen.WorkingArea;
      Location = new Point(wa.Right - Width - 20, wa.Bottom - Height - 20);
      MinimumSize = new Size(300, 300);

      var logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 14, 8, 8), BackColor = Theme.Surface };
      _log = new RichTextBox {
        Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
        BackColor = Theme.Surface, DetectUrls = true, ScrollBars = RichTextBoxScrollBars.Vertical };
      // Only web links from the partner are opened.
      _log.LinkClicked += (s, e) => {
        // Only http or https links, in any letter case, are opened. Any other scheme is ignored.
        if (System.Text.RegularExpressions.Regex.IsMatch(e.LinkText, @"^https?://",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
          // When ClipAgent.Needed is true the link goes to ClipAgent.OpenAsPerson instead of
          // Process.Start. Any failure is ignored.
          try { if (ClipAgent.Needed) ClipAgent.OpenAsPerson(e.LinkText);
                else Process.Start(e.LinkText); } catch { }
        }
      };
      logPanel.Controls.Add(_log);
      // A fixed 58 px strip docked to the bottom holds the input and the Send button.
      var bar = new Panel { Size = new Size(360, 58), Dock = DockStyle.Bottom, BackColor = Theme.Page };
      // Draws a one-pixel top border so the bar separates from the log.
      bar.Paint += (s, e) => { using (var p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, 0, bar.Width, 0); };
      // Left and right anchors let the card stretch with the window while the Send button stays
      // pinned to the right.
      var card = new Card { Plain = true, Location = new Point(12, 11), Size = new Size(252, 36),
        Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
      var input = new TextBox {
        Location = new Point(10, 8), Size = new Size(232, 22),
        BorderStyle = BorderStyle.None, Font = Theme.Ui(10.5f),
        Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
      card.Controls.Add(input);
      // Clicking the card's padding still puts the caret in the text box.
      card.Click += (s, e) => input.Focus();
      var sendButton = Theme.PrimaryButton("Send");
      sendButton.SetBounds(272, 11, 76, 36);
      sendButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
      bar.Controls.Add(card); bar.Controls.Add(sendButton);

      // The Fill panel is added before the bottom bar, so the bar claims its strip first and the
      // log takes what remains.
      Controls.Add(logPanel); Controls.Add(bar);

      Action submit = () => {
        // Input is trimmed, so whitespace-only text is never sent.
        string t = input.Text.Trim();
        if (t.Length == 0) return;
        input.Clear();
        // The entry is echoed locally as "You" before it goes to the send callback.
        AddLine("You", t);
        send(t);
        input.Focus();
      };
      sendButton.Click += (s, e) => submit();
      // SuppressKeyPress keeps the Enter key itself from reaching the single-line text box.
      input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; submit(); } };
      // The user's X hides the window instead of destroying it.
      FormClosing += (s, e) => {
        // Only a user close is turned into Hide. Closes from code or from Windows shutting down go
        // ahead.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
      };
      Shown += (s, e) => input.Focus();
    }

    /// <summary>
    /// Works on the RichTextBox, so it must run on the form's UI thread.
    /// </summary>
    public void AddLine(string from, string text) {
      // Putting the caret at the end and then setting SelectionColor and SelectionFont styles the
      // text appended next.
      _log.SelectionStart = _log.TextLength;
      _log.SelectionColor = from == "You" ? Theme.Accent : Theme.Muted;
      _log.SelectionFont = Theme.Mono(8f);
      // Writes a header such as "You  14:05": accent colour for the local user, muted for anyone
      // else.
      _log.AppendText(from + "  " + DateTime.Now.ToString("HH:mm") + Environment.NewLine);
      _log.SelectionColor = Theme.Ink;
      _log.SelectionFont = Theme.Ui(10f);
      // Two newlines leave a blank line between entries.
      _log.AppendText(text + Environment.NewLine + Environment.NewLine);
      _log.ScrollToCaret();
    }
  }
}
