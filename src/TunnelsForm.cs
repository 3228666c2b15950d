/*
 * Lets the user add and remove port forwards while a remote session is open. Forwards from this
 * computer go straight to the TunnelClient, and the list is rebuilt from the client's Forwards
 * each time it raises Changed. Reverse forwards are never opened here: requests leave through
 * ReverseAsked, and _reverse and its list change only when the owner passes the host's answer back
 * through ReverseResult. The Note label shows every validation message, progress message and
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Brivaza
{
    // The viewer's port forwarding: forwards from a port on this computer to an address the remote
    // computer reaches, and reverse ones from a port on the remote computer to an address here.
    // Closing only hides it, so the reverse list stays while the session lasts.
    internal sealed class TunnelsForm : ThemedForm
    {
        /// <summary>(remote port, host here, port here) to add a reverse forward; (-remote port, null, 0) to remove one.</summary>
        public Action<int, string, int> ReverseAsked;

        readonly TunnelClient _client;
        readonly ListBox _fwd, _rev;
        readonly TextBox _local, _host, _port, _revPort, _revHost, _revHport;
        readonly Label _note;
        /// <summary>
        /// Sorted by remote port, so _rev lists the ports in key order, and the remove handler maps
        /// a selected index back to a port by that same order.
        /// </summary>
        readonly SortedDictionary<int, string> _reverse = new SortedDictionary<int, string>();   // remote port to "host:port" here
        /// <summary>
        /// Runs parallel to the _fwd items: FillForwards adds to both in the same order, so a
        /// selected index gives the local port to remove.
        /// </summary>
        readonly List<int> _fwdPorts = new List<int>();

        public TunnelsForm(TunnelClient client, Icon icon, string name)
        {
            _client = client;
            Text = "Port forwarding - " + name; Icon = icon;
            BackColor = Theme.Surface;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(526, 506);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(new Label { Text = "Port forwarding", Font = Theme.Display(15, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(24, 16), AutoSize = true });
            Controls.Add(new Label { Text = "Forwards: a port on this computer reaches an address as " + name + " sees it.", ForeColor = Theme.Muted, Location = new Point(26, 54), Size = new Size(476, 20), AutoEllipsis = true });
            _fwd = new ListBox { Location = new Point(26, 76), Size = new Size(380, 92), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            var remove = Theme.QuietButton("Remove"); remove.SetBounds(416, 76, 86, 30);
            Controls.Add(new Label { Text = "Port here", ForeColor = Theme.Muted, Location = new Point(26, 176), AutoSize = true });
            Controls.Add(new Label { Text = "Remote address", ForeColor = Theme.Muted, Location = new Point(114, 176), AutoSize = true });
            Controls.Add(new Label { Text = "Port", ForeColor = Theme.Muted, Location = new Point(336, 176), AutoSize = true });
            _local = new TextBox { Location = new Point(26, 196), Size = new Size(78, 26), BorderStyle = BorderStyle.FixedSingle };
            _host = new TextBox { Location = new Point(114, 196), Size = new Size(212, 26), BorderStyle = BorderStyle.FixedSingle, Text = "localhost" };
            _port = new TextBox { Location = new Point(336, 196), Size = new Size(70, 26), BorderStyle = BorderStyle.FixedSingle };
            var add = Theme.PrimaryButton("Add"); add.SetBounds(416, 194, 86, 30);

            Controls.Add(new Label { Text = "Reverse: a port on " + name + " reaches an address as this computer sees it.", ForeColor = Theme.Muted, Location = new Point(26, 242), Size = new Size(476, 20), AutoEllipsis = true });
            _rev = new ListBox { Location = new Point(26, 264), Size = new Size(380, 92), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            var revRemove = Theme.QuietButton("Remove"); revRemove.SetBounds(416, 264, 86, 30);
            Controls.Add(new Label { Text = "Port there", ForeColor = Theme.Muted, Location = new Point(26, 364), AutoSize = true });
            Controls.Add(new Label { Text = "Address here", ForeColor = Theme.Muted, Location = new Point(114, 364), AutoSize = true });
            Controls.Add(new Label { Text = "Port", ForeColor = Theme.Muted, Location = new Point(336, 364), AutoSize = true });
            _revPort = new TextBox { Location = new Point(26, 384), Size = new Size(78, 26), BorderStyle = BorderStyle.FixedSingle };
            _revHost = new TextBox { Location = new Point(114, 384), Size = new Size(212, 26), BorderStyle = BorderStyle.FixedSingle, Text = "localhost" };
            _revHport = new TextBox { Location = new Point(336, 384), Size = new Size(70, 26), BorderStyle = BorderStyle.FixedSingle };
            var revAdd = Theme.PrimaryButton("Add"); revAdd.SetBounds(416, 382, 86, 30);

            _note = new Label { ForeColor = Theme.Bad, Location = new Point(26, 426), Size = new Size(380, 60) };
            var close = Theme.QuietButton("Close"); close.SetBounds(416, 458, 86, 30);
            Controls.AddRange(new Control[] { _fwd, remove, _local, _host, _port, add, _rev, revRemove, _revPort, _revHost, _revHport, revAdd, _note, close });

            add.Click += (a, b) => AddForward();
            // The index is checked against _fwdPorts as well, because the list can be rebuilt
            // between selecting and clicking. The entry leaves the list only once the client
            // raises Changed.
            remove.Click += (a, b) => { int i = _fwd.SelectedIndex; if (i >= 0 && i < _fwdPorts.Count) _client.Remove(_fwdPorts[i]); };
            revAdd.Click += (a, b) =>
            {
                int port, hport;
                // Both ports must pass Port (1 to 65535) and the address must not be blank;
                // otherwise the request is not sent.
                if (!Port(_revPort, out port) || !Port(_revHport, out hport) || _revHost.Text.Trim().Length == 0)
                { Note("Enter the remote port, an address here and its port (1 to 65535).", false); return; }
                Note("Asking " + name + " to listen on port " + port + "...", true);
                // Nothing is stored yet. The entry appears only when ReverseResult reports
                // success.
                ReverseAsked?.Invoke(port, _revHost.Text.Trim(), hport);
            };
            revRemove.Click += (a, b) =>
            {
                int i = _rev.SelectedIndex; if (i < 0) return;
                // The keys are copied in sorted order, which matches the rows ReverseResult wrote.
                // For example, with ports 22 and 8080, selecting the second row sends -8080, and
                // the negative value asks for removal.
                ReverseAsked?.Invoke(-new List<int>(_reverse.Keys)[i], null, 0);
            };
            close.Click += (a, b) => Hide();
            // Only a close by the user is turned into Hide. Other reasons, such as the application
            // exiting, let the form really close, and FormClosed then unsubscribes from Changed.
            FormClosing += (a, b) => { if (b.CloseReason == CloseReason.UserClosing) { b.Cancel = true; Hide(); } };
            _client.Changed += OnChanged;
            FormClosed += (a, b) => _client.Changed -= OnChanged;
            // Shows the forwards the client already has when the form is created.
            FillForwards();
        }

        static bool Port(TextBox box, out int port)
        {
            // Surrounding spaces are trimmed. "0", "65536" and non-numbers all fail, and port is
            // left 0 in that case.
            return int.TryParse(box.Text.Trim(), out port) && port > 0 && port < 65536;
        }

        void Note(string text, bool quiet)
        {
            // quiet gives muted text for progress and success; otherwise the text is shown in the
            // error colour.
            _note.ForeColor = quiet ? Theme.Muted : Theme.Bad;
            _note.Text = text;
        }

        void AddForward()
        {
            int local, port;
            if (!Port(_local, out local) || !Port(_port, out port) || _host.Text.Trim().Length == 0)
            { Note("Enter a port here, the remote address and its port (1 to 65535).", false); return; }
            // An exception from Add is shown with the local port, and the fields keep their text
            // so the entry can be corrected.
            try { _client.Add(local, _host.Text.Trim(), port); }
            catch (Exception e) { Note("Port " + local + " here: " + e.Message, false); return; }
            Note("Connect to localhost:" + local + " on this computer.", true);
            // The host is kept, so several forwards to the same address need only new ports.
            _local.Text = ""; _port.Text = "";
        }

        void OnChanged()
        {
            // Changed may be raised off the UI thread, so the refresh is posted with BeginInvoke.
            // The catch covers the handle going away between the check and the call, since
            // BeginInvoke throws when there is no handle.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(FillForwards)); } catch { }
        }

        void FillForwards()
        {
            // The selection is restored by position after the rebuild. If the list has shrunk
            // below it, nothing is selected; -1 (no selection) stays -1.
            int keep = _fwd.SelectedIndex;
            _fwd.Items.Clear(); _fwdPorts.Clear();
            // The enumeration is done under a lock taken on the Forwards collection itself.
            lock (_client.Forwards)
                foreach (var f in _client.Forwards)
                {
                    _fwdPorts.Add(f.LocalPort);
                    // An error takes precedence over the open count, and the count appears only
                    // when it is above zero, for example "localhost:8080  →  db:5432  (2 open)".
                    _fwd.Items.Add("localhost:" + f.LocalPort + "  →  " + f.Host + ":" + f.Port +
                        (f.Error != null ? "  - " + f.Error : f.Open > 0 ? "  (" + f.Open + " open)" : ""));
                }
            if (keep < _fwd.Items.Count) _fwd.SelectedIndex = keep;
        }

        /// <summary>The host's answer to ReverseAsked: target null means the port was removed.</summary>
        public void ReverseResult(int port, string target, string error)
        {
            // On an error, _reverse and the list stay as they were.
            if (error != null) { Note("Port " + port + " there: " + error, false); return; }
            if (target == null) { _reverse.Remove(port); Note("Port " + port + " there is closed.", true); }
            else { _reverse[port] = target; Note("Port " + port + " there now reaches " + target + " here.", true); _revPort.Text = ""; _revHport.Text = ""; }
            // Rebuilding the list from the sorted dictionary keeps row order equal to key order,
            // which the reverse Remove handler depends on.
            _rev.Items.Clear();
            foreach (var kv in _reverse) _rev.Items.Add("port " + kv.Key + " there  →  " + kv.Value);
        }
    }
}
