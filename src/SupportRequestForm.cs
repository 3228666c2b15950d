/*
 * Shows a single-instance support-request window. ShowFor either brings the open window forward or
 * builds a new one. Submit checks the description and sends a "support-request" message through
 * ServerLink. The server's answer arrives later through the RemoteActions.SupportResult event,
 * which OnResult handles. The static _open field is the shared state, and it is cleared in
 * FormClosed when OnResult is unsubscribed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brivaza {
	// "Ask for help": the user writes what is wrong instead of waiting for a
	// technician to find them. The request goes to the server's support queue.
	// Only one request window is open at a time.
	sealed class SupportRequestForm : ThemedForm {
		/// <summary>
		/// The window currently open, so that ShowFor can reuse it. A disposed form is never
		/// reused, and a new one is built instead.
		/// </summary>
		static SupportRequestForm _open;

		readonly TextBox _name, _email, _text;
		readonly Label _note;
		readonly Button _send;
		readonly ServerLink _link;
		readonly RemoteActions _actions;

		public static void ShowFor(ServerLink link, RemoteActions actions, Icon icon, string team, string supportText) {
			if (_open != null && !_open.IsDisposed) { _open.Activate(); return; }
			_open = new SupportRequestForm(link, actions, icon, team, supportText);
			_open.Show(); _open.Activate();
		}

		SupportRequestForm(ServerLink link, RemoteActions actions, Icon icon, string team, string supportText) {
			_link = link; _actions = actions;
			Text = "Brivaza - request support";
			Icon = icon;
			BackColor = Theme.Surface;
			Font = Theme.Ui(9.5f, FontStyle.Regular);
			AutoScaleMode = AutoScaleMode.Dpi;
			AutoScaleDimensions = new SizeF(96f, 96f);
			ClientSize = new Size(460, 400);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;

			Controls.Add(new Label { Text = "Ask " + (string.IsNullOrEmpty(team) ? "your support team" : team) + " for help",
				Font = Theme.Ui(13, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(20, 18), Size = new Size(420, 28), AutoEllipsis = true });
			Controls.Add(new Label {
				Text = string.IsNullOrEmpty(supportText) ? "A technician will see your request and connect to this computer."
					: supportText,
				ForeColor = Theme.Muted, Location = new Point(22, 50), Size = new Size(416, 36) });

			Controls.Add(new Label { Text = "Your name", ForeColor = Theme.Muted, Location = new Point(22, 92), AutoSize = true });
			_name = new TextBox { Location = new Point(22, 112), Size = new Size(416, 26), BorderStyle = BorderStyle.FixedSingle,
				MaxLength = 80, Text = Environment.UserName };
			Controls.Add(new Label { Text = "Email (optional)", ForeColor = Theme.Muted, Location = new Point(22, 144), AutoSize = true });
			_email = new TextBox { Location = new Point(22, 164), Size = new Size(416, 26), BorderStyle = BorderStyle.FixedSingle,
				MaxLength = 254 };
			Controls.Add(new Label { Text = "What do you need help with?", ForeColor = Theme.Muted, Location = new Point(22, 196), AutoSize = true });
			_text = new TextBox { Location = new Point(22, 216), Size = new Size(416, 100), BorderStyle = BorderStyle.FixedSingle,
				Multiline = true, MaxLength = 2000, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };

			// _note is the only status line: red for errors, muted while sending, green on
			// success.
			_note = new Label { ForeColor = Theme.Bad, Location = new Point(22, 322), Size = new Size(416, 34) };
			_send = Theme.PrimaryButton("Send request"); _send.SetBounds(212, 356, 124, 34);
			var cancel = Theme.QuietButton("Close"); cancel.SetBounds(344, 356, 94, 34);
			Controls.AddRange(new Control[] { _name, _email, _text, _note, _send, cancel });
			cancel.Click += (s, e) => Close();
			_send.Click += (s, e) => Submit();

			// The event lives on the shared RemoteActions object. If the handler were not removed
			// in FormClosed, the event would keep the closed form reachable and keep calling
			// OnResult on it.
			_actions.SupportResult += OnResult;
			FormClosed += (s, e) => { _actions.SupportResult -= OnResult; _open = null; };
			Shown += (s, e) => _text.Focus();
		}

		async void Submit() {
			// A trimmed description shorter than three characters, such as "hi", is rejected
			// before anything is sent.
			if (_text.Text.Trim().Length < 3) { _note.ForeColor = Theme.Bad; _note.Text = "Please describe the problem."; return; }
			_send.Enabled = false;
			_note.ForeColor = Theme.Muted; _note.Text = "Sending...";
			var ok = await _link.Send(Json.Obj("t", "support-request",
				"name", _name.Text.Trim(), "email", _email.Text.Trim(), "text", _text.Text.Trim()));
			// The await can resume after the user has closed the window, hence the IsDisposed
			// check. When the send succeeds, the button stays disabled until OnResult reports the
			// server's answer.
			if (!ok && !IsDisposed) {
				_send.Enabled = true;
				_note.ForeColor = Theme.Bad; _note.Text = "Not connected to the server right now. Please try again in a moment.";
			}
		}

		void OnResult(bool ok, int number, string error) {
			if (IsDisposed) return;
			// BeginInvoke runs the update on the form's UI thread, so the handler works whichever
			// thread raises SupportResult.
			BeginInvoke(new Action(() => {
				if (ok) {
					_note.ForeColor = Theme.Good; _note.Text = "Request #" + number + " sent. Keep this computer on; a technician will connect.";
					// After success the text becomes read-only and Send is hidden, so the same
					// request cannot be submitted twice from this window.
					_text.ReadOnly = true; _send.Visible = false;
				} else {
					_send.Enabled = true;
					_note.ForeColor = Theme.Bad; _note.Text = error ?? "The request could not be sent.";
				}
			}));
		}
	}
}
