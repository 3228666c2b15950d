using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Brivaza
{
    // The remote computer's shell, processes, services and system information, answered by HostSession's tools:
    // sh-start, sh-in {text} and sh-stop give sh-out {text} and sh-exit {code | error}; ps-list, ps-kill {id}, ps-info,
    // svc-list, svc-start {name} and svc-stop {name} each give k + "-r", with "error" when it failed.
    // Without the shell permission only the system information is offered.
    internal sealed class ToolsForm : ThemedForm
    {
        readonly SecureChannel _ch;
        readonly bool _shell;
        readonly TextBox _out, _in;
        readonly ListView _procs, _services, _info;
        readonly Label _procNote, _svcNote, _infoNote;

        public ToolsForm(SecureChannel ch, Icon icon, string name, bool shell)
        {
            _ch = ch; _shell = shell;
            Text = "Tools - " + name; Icon = icon;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(780, 500);
            StartPosition = FormStartPosition.CenterScreen;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            if (shell)
            {
                _out = new TextBox
                {
                    Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, MaxLength = int.MaxValue,
                    BorderStyle = BorderStyle.None, Font = Theme.Mono(10f), BackColor = Theme.Black, ForeColor = Color.Gainsboro
                };
                _in = new TextBox { Dock = DockStyle.Bottom, Font = Theme.Mono(10f), BorderStyle = BorderStyle.FixedSingle };
                _in.KeyDown += (s, e) =>
                {
                    if (e.KeyCode != Keys.Enter) return;
                    e.SuppressKeyPress = true;
                    Write("> " + _in.Text + "\n");
                    Send("k", "sh-in", "text", _in.Text);
                    _in.Clear();
                };
                tabs.TabPages.Add(Page("Shell", _out, _in));

                _procs = List(new[] { "Name", "ID", "Memory", "User" }, new[] { 240, 80, 110, 260 });
                _procNote = new Label();
                tabs.TabPages.Add(Page("Processes", _procs, Bar(_procNote, Tool("Refresh", () => Send("k", "ps-list")), Tool("End process", EndProcess))));

                _services = List(new[] { "Service", "Name", "State" }, new[] { 340, 200, 140 });
                _svcNote = new Label();
                tabs.TabPages.Add(Page("Services", _services, Bar(_svcNote, Tool("Refresh", () => Send("k", "svc-list")),
                    Tool("Start", () => Service("svc-start")), Tool("Stop", () => Service("svc-stop")))));
            }
            _info = List(new[] { "", "" }, new[] { 160, 560 });
            _info.HeaderStyle = ColumnHeaderStyle.None;
            _infoNote = new Label();
            tabs.TabPages.Add(Page("System", _info, Bar(_infoNote, Tool("Refresh", () => Send("k", "ps-info")))));
            Controls.Add(tabs);

            // Asked once the window has its handle, so the answers have somewhere to go.
            Load += (s, e) =>
            {
                if (_shell) { Send("k", "sh-start"); Send("k", "ps-list"); Send("k", "svc-list"); }
                Send("k", "ps-info");
            };
            Shown += (s, e) => { if (_in != null) _in.Focus(); };
            FormClosed += (s, e) => { if (_shell) try { Send("k", "sh-stop"); } catch { } };
        }

        // Called on the session's thread.
        public void OnMessage(Dictionary<string, object> d)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => Apply(d))); }
            catch (InvalidOperationException) { }
        }

        void Apply(Dictionary<string, object> d)
        {
            string error = Json.Str(d, "error");
            switch (Json.Str(d, "k", ""))
            {
                case "sh-out":
                    Write(Json.Str(d, "text", ""));
                    break;
                case "sh-exit":
                    Write(error != null ? "[" + error + "]\n" : "[The shell ended (" + Json.Int(d, "code") + "). The next line starts a new one.]\n");
                    break;
                case "ps-list-r":
                    Fill(_procs, _procNote, d, "processes", p => new[] { Json.Str(p, "name", ""), Json.Str(p, "id", ""), Bytes(Json.Long(p, "mem"), 1 << 20, "MB"), Json.Str(p, "user", "") }, "id");
                    break;
                case "ps-kill-r":
                    if (error != null) Note(_procNote, "Could not end process " + Json.Int(d, "id") + ": " + error, true);
                    else Send("k", "ps-list");
                    break;
                case "svc-list-r":
                    Fill(_services, _svcNote, d, "services", s => new[] { Json.Str(s, "display", ""), Json.Str(s, "name", ""), Json.Str(s, "state", "") }, "name");
                    break;
                case "svc-start-r": case "svc-stop-r":
                    if (error != null) Note(_svcNote, Json.Str(d, "name", "") + ": " + error, true);
                    else Send("k", "svc-list");
                    break;
                case "ps-info-r":
                    ShowInfo(d);
                    break;
            }
        }

        void Write(string text)
        {
            if (_out == null) return;
            _out.AppendText(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        void Fill(ListView list, Label note, Dictionary<string, object> d, string what, Func<Dictionary<string, object>, string[]> row, string key)
        {
            if (list == null) return;
            string error = Json.Str(d, "error");
            list.BeginUpdate();
            list.Items.Clear();
            var items = d.ContainsKey("list") ? d["list"] as object[] : null;
            if (items != null)
                foreach (var o in items)
                {
                    var x = o as Dictionary<string, object>;
                    if (x != null) list.Items.Add(new ListViewItem(row(x)) { Tag = Json.Str(x, key) });
                }
            list.EndUpdate();
            if (error != null) Note(note, "The " + what + " could not be listed: " + error, true);
            else Note(note, list.Items.Count + " " + what, false);
        }

        void ShowInfo(Dictionary<string, object> d)
        {
            _info.Items.Clear();
            string error = Json.Str(d, "error");
            if (error != null) { Note(_infoNote, "No system information: " + error, true); return; }
            Note(_infoNote, "", false);
            Action<string, string> add = (a, b) => _info.Items.Add(new ListViewItem(new[] { a, b ?? "" }));
            add("Operating system", Json.Str(d, "os"));
            add("Computer name", Json.Str(d, "machine"));
            add("User", Json.Str(d, "user"));
            add("Processor", Json.Str(d, "cpu", "") + " (" + Json.Int(d, "cores") + " logical processors)");
            add("Memory", Bytes(Json.Long(d, "memTotal"), 1 << 30, "GB") + " (" + Bytes(Json.Long(d, "memFree"), 1 << 30, "GB") + " free)");
            var disks = d.ContainsKey("disks") ? d["disks"] as object[] : null;
            if (disks != null)
                foreach (var o in disks)
                {
                    var x = o as Dictionary<string, object>;
                    add("Disk " + Json.Str(x, "name"), Bytes(Json.Long(x, "total"), 1 << 30, "GB") + " (" + Bytes(Json.Long(x, "free"), 1 << 30, "GB") + " free)");
                }
            var up = TimeSpan.FromSeconds(Json.Long(d, "uptime"));
            add("Up for", (up.Days > 0 ? up.Days + (up.Days == 1 ? " day, " : " days, ") : "") + up.Hours + " h " + up.Minutes + " min");
        }

        void EndProcess()
        {
            if (_procs.SelectedItems.Count == 0) { Note(_procNote, "Pick a process first.", false); return; }
            var item = _procs.SelectedItems[0];
            if (MessageBox.Show(this, "End " + item.Text + " (" + item.Tag + ") on the remote computer? Its unsaved work is lost.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Send("k", "ps-kill", "id", int.Parse((string)item.Tag));
        }

        void Service(string k)
        {
            if (_services.SelectedItems.Count == 0) { Note(_svcNote, "Pick a service first.", false); return; }
            Note(_svcNote, (k == "svc-start" ? "Starting " : "Stopping ") + _services.SelectedItems[0].Text + "...", false);
            Send("k", k, "name", (string)_services.SelectedItems[0].Tag);
        }

        void Send(params object[] kv) { _ch.SendJson(Json.Obj(kv)); }

        static void Note(Label note, string text, bool bad)
        {
            note.ForeColor = bad ? Theme.Bad : Theme.Muted;
            note.Text = text;
        }

        static string Bytes(long bytes, long unit, string name) { return (bytes / (double)unit).ToString("N1") + " " + name; }

        // The first control fills the page; the others dock to its bottom.
        static TabPage Page(string title, params Control[] controls)
        {
            var page = new TabPage(title) { BackColor = Theme.Page, ForeColor = Theme.Ink };
            page.Controls.AddRange(controls);
            return page;
        }

        static ListView List(string[] columns, int[] widths)
        {
            var list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Ink
            };
            for (int i = 0; i < columns.Length; i++) list.Columns.Add(columns[i], widths[i]);
            return list;
        }

        static Button Tool(string text, Action click)
        {
            var b = Theme.QuietButton(text);
            b.Size = new Size(110, 32);
            b.Click += (s, e) => click();
            return b;
        }

        // The buttons on the left, the note filling the rest.
        static Control Bar(Label note, params Button[] buttons)
        {
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Theme.Page };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(6, 7, 0, 0) };
            flow.Controls.AddRange(buttons);
            note.Dock = DockStyle.Fill;
            note.TextAlign = ContentAlignment.MiddleLeft;
            note.AutoEllipsis = true;
            note.Padding = new Padding(8, 0, 8, 0);
            note.ForeColor = Theme.Muted;
            bar.Controls.Add(note);
            bar.Controls.Add(flow);
            return bar;
        }
    }
}
