/*
 * A dialog for choosing the web address of the media shown on the privacy screen. Saved entries
 * are kept in Settings.PrivacyMedia as strings made of a name, a tab and a URL, newest first, and
 * the list box matches that list index for index. Choose checks the address, saves it under a name
 * if one is given, and closes with DialogResult.OK and ChosenUrl set for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Brivaza
{
    // Picks what the privacy screen shows: a picture, a GIF or a YouTube video, by web address. You can keep a few
    // named ones and pick between them next time.
    internal sealed class PrivacyPicker : ThemedForm
    {
        readonly Settings _settings;
        readonly ListBox _list;
        readonly TextBox _url, _name;
        readonly Label _note;
        /// <summary>
        /// Set only when Choose succeeds; it stays null after Cancel or closing the window.
        /// </summary>
        public string ChosenUrl;

        /// <summary>
        /// Splits a stored entry at its first tab into name (Key) and URL (Value); an entry with no
        /// tab uses the whole string for both. For example, name, tab, url gives Key name and Value
        /// url.
        /// </summary>
        static KeyValuePair<string, string> Split(string entry)
        {
            int t = entry.IndexOf('\t');
            return t < 0 ? new KeyValuePair<string, string>(entry, entry) : new KeyValuePair<string, string>(entry.Substring(0, t), entry.Substring(t + 1));
        }

        public PrivacyPicker(Settings s, Icon icon)
        {
            _settings = s;
            Text = "Privacy screen"; Icon = icon;
            Font = Theme.Ui(9.75f); BackColor = Theme.Surface;
            ClientSize = new Size(480, 430);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;

            Controls.Add(new Label { Text = "Show on the remote screen", Font = Theme.Display(17, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(24, 20), AutoSize = true });
            Controls.Add(new Label { Text = "People at the remote computer see this instead of your work, on the whole screen. You keep seeing the real desktop.", ForeColor = Theme.Muted, Location = new Point(26, 54), Size = new Size(430, 38) });

            Controls.Add(new Label { Text = "Saved privacy screens", ForeColor = Theme.Muted, Location = new Point(26, 98), AutoSize = true });
            _list = new ListBox { Location = new Point(26, 120), Size = new Size(336, 112), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            var remove = Theme.QuietButton("Remove"); remove.SetBounds(372, 120, 84, 30);

            Controls.Add(new Label { Text = "Web address of a picture, GIF, video file or YouTube video", ForeColor = Theme.Muted, Location = new Point(26, 244), AutoSize = true });
            _url = new TextBox { Location = new Point(26, 266), Size = new Size(430, 26), BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(new Label { Text = "Save it as (leave empty to use it once)", ForeColor = Theme.Muted, Location = new Point(26, 302), AutoSize = true });
            _name = new TextBox { Location = new Point(26, 324), Size = new Size(430, 26), BorderStyle = BorderStyle.FixedSingle, MaxLength = 60 };
            _note = new Label { ForeColor = Theme.Bad, Location = new Point(26, 356), Size = new Size(430, 20) };

            var go = Theme.PrimaryButton("Show it"); go.SetBounds(26, 380, 300, 36);
            var cancel = Theme.QuietButton("Cancel"); cancel.SetBounds(336, 380, 120, 36);
            Controls.AddRange(new Control[] { _list, remove, _url, _name, _note, go, cancel });
            AcceptButton = go; CancelButton = cancel;

            Fill();
            _list.SelectedIndexChanged += (a, b) =>
            {
                if (_list.SelectedIndex < 0) return;
                // Indexing settings directly works because Fill adds the items in PrivacyMedia
                // order.
                var e = Split(_settings.PrivacyMedia[_list.SelectedIndex]);
                _url.Text = e.Value; _name.Text = e.Key;
            };
            _list.DoubleClick += (a, b) => Choose();
            remove.Click += (a, b) =>
            {
                int i = _list.SelectedIndex; if (i < 0) return;
                // Saved at once, and the list is rebuilt from settings so it stays aligned index
                // for index.
                _settings.PrivacyMedia.RemoveAt(i); _settings.Save();
                Fill(); _url.Text = ""; _name.Text = "";
            };
            go.Click += (a, b) => Choose();
            cancel.Click += (a, b) => Close();
        }

        void Fill()
        {
            _list.Items.Clear();
            foreach (string e in _settings.PrivacyMedia) _list.Items.Add(Split(e).Key);
        }

        void Choose()
        {
            // Tabs in the name become spaces so the name cannot break the name-tab-URL format.
            string url = _url.Text.Trim(), name = _name.Text.Trim().Replace('\t', ' ');
            Uri u;
            // Only absolute http or https addresses of at most 500 characters are accepted.
            if (url.Length > 500 || !Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https"))
            { _note.Text = "Enter a web address that starts with http:// or https://"; return; }

            if (name.Length > 0)
            {
                // Saving under an existing name, compared without regard to case, replaces that
                // entry and moves it to the top. An empty name skips saving entirely.
                _settings.PrivacyMedia.RemoveAll(e => string.Equals(Split(e).Key, name, StringComparison.OrdinalIgnoreCase));
                _settings.PrivacyMedia.Insert(0, name + "\t" + url);
                // Keeps at most 50 entries by dropping the oldest from the end; for example, 51
                // entries lose the last one.
                if (_settings.PrivacyMedia.Count > 50) _settings.PrivacyMedia.RemoveRange(50, _settings.PrivacyMedia.Count - 50);
                _settings.Save();
            }
            ChosenUrl = url;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Gives other code the saved entries as name and URL pairs without opening the dialog.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> Saved(Settings s) { return s.PrivacyMedia.Select(Split); }
    }
}
