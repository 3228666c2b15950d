using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brivaza
{
    // The remote computer's files, through FileService on the other end: browse, make, rename and delete,
    // and upload and download one transfer at a time. Downloads go to this computer's Downloads folder,
    // folders as a zip. A transfer cut off by the session ending is kept, and the next Files window for
    // the same computer offers to continue it where it stopped.
    internal sealed class FilesForm : ThemedForm
    {
        const int Chunk = 256 * 1024;
        const int Window = 8;                     // chunks on their way unconfirmed
        const string Part = ".brivaza-part";      // a download being written, beside its final name

        sealed class Xfer
        {
            public bool Up, Folder, Kept;
            public string Computer;
            public string Local;                  // up: the file here; down: its final name here, once down-info says
            public string Remote;                 // up: the folder there ("" is its Downloads); down: the file or folder there
            public string Rel = "";               // up: the folder inside Remote, for files of an uploaded folder
            public string Final;                  // up: the file's name there, from up-ready; continuing names it
            public long Size, Done, Acked;
            public int Id;
            public FileStream Stream;
            public volatile bool Cancelled;
            public TaskCompletionSource<Dictionary<string, object>> Ready;
            public TaskCompletionSource<string> End;
            public readonly AutoResetEvent Signal = new AutoResetEvent(false);
            public string Name => Path.GetFileName(Up ? Local : Local ?? Remote.TrimEnd('\\', '/'));
        }

        // Transfers cut off by a session's end, by computer name, for the next window to continue.
        static readonly List<Xfer> Cut = new List<Xfer>();
        static int _nextId;

        readonly SecureChannel _ch;
        readonly string _name;
        readonly ListView _list;
        readonly Label _where, _status;
        readonly Button _up, _newFolder, _cancel, _continue;
        readonly System.Windows.Forms.Timer _timer;
        readonly Dictionary<int, Xfer> _x = new Dictionary<int, Xfer>();
        readonly Queue<Xfer> _queue = new Queue<Xfer>();
        Xfer _current;
        bool _working, _closed;
        string _path = "", _parent;               // "" is the home view
        int _rid, _listRid;

        static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public FilesForm(SecureChannel ch, Icon icon, string name)
        {
            _ch = ch; _name = name;
            Text = "Files - " + name; Icon = icon;
            BackColor = Theme.Surface;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(820, 500);
            StartPosition = FormStartPosition.CenterScreen;

            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Ink, AllowDrop = true
            };
            _list.Columns.Add("Name", 420);
            _list.Columns.Add("Size", 110, HorizontalAlignment.Right);
            _list.Columns.Add("Modified", 160);
            _where = new Label { Dock = DockStyle.Top, Height = 28, ForeColor = Theme.Muted, Padding = new Padding(10, 6, 10, 0), AutoEllipsis = true };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 6, 6, 0), BackColor = Theme.Page };
            Button Tool(string text, Action click)
            {
                var b = Theme.QuietButton(text);
                b.AutoSize = true; b.Height = 30; b.Margin = new Padding(2, 0, 2, 6);
                b.Click += delegate { click(); };
                bar.Controls.Add(b);
                return b;
            }
            Tool("Home", () => Go(""));
            _up = Tool("Up", () => { if (_path != "") Go(_parent ?? ""); });
            Tool("Refresh", () => Go(_path));
            _newFolder = Tool("New folder", NewFolder);
            Tool("Rename", Rename);
            Tool("Delete", Delete);
            Tool("Upload files", () =>
            {
                using (var dlg = new OpenFileDialog { Multiselect = true, Title = "Upload files to " + name })
                    if (dlg.ShowDialog(this) == DialogResult.OK) Upload(dlg.FileNames);
            });
            Tool("Upload folder", () =>
            {
                using (var dlg = new FolderBrowserDialog { Description = "Upload a folder to " + name })
                    if (dlg.ShowDialog(this) == DialogResult.OK) Upload(new[] { dlg.SelectedPath });
            });
            Tool("Download", Download);

            var foot = new Panel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(10, 6, 8, 6), BackColor = Theme.Page };
            _status = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            _cancel = Theme.QuietButton("Cancel"); _cancel.Dock = DockStyle.Right; _cancel.Width = 90; _cancel.Visible = false;
            _continue = Theme.PrimaryButton("Continue"); _continue.Dock = DockStyle.Right; _continue.Width = 100; _continue.Visible = false;
            _cancel.Click += delegate { Cancel(); };
            _continue.Click += delegate { ContinueCut(); };
            foot.Controls.AddRange(new Control[] { _status, _continue, _cancel });

            // Docking goes from the last control added: the bar on top, the path under it, the list in what is left.
            Controls.AddRange(new Control[] { _list, _where, bar, foot });

            _list.DoubleClick += delegate { Open(); };
            _list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) Open();
                else if (e.KeyCode == Keys.Back && _path != "") Go(_parent ?? "");
                else if (e.KeyCode == Keys.F5) Go(_path);
                else if (e.KeyCode == Keys.F2) Rename();
                else if (e.KeyCode == Keys.Delete) Delete();
            };
            // Files dropped from this computer go to the folder shown.
            _list.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            _list.DragDrop += (s, e) => { var paths = e.Data.GetData(DataFormats.FileDrop) as string[]; if (paths != null) Upload(paths); };

            _timer = new System.Windows.Forms.Timer { Interval = 250 };
            _timer.Tick += delegate { ShowProgress(); };
            _timer.Start();
            // The first listing is asked for once the window has a handle to show it with.
            Load += delegate { Go(""); ShowCut(); };
            FormClosing += (s, e) => Cancel();
        }

        // ---------- browsing ----------

        void Go(string path)
        {
            _listRid = ++_rid;
            _ch.SendJson(Json.Obj("k", "fs-list", "rid", _listRid, "path", path));
        }

        void Ask(string k, params object[] more)
        {
            var msg = Json.Obj(more);
            msg["k"] = k; msg["rid"] = ++_rid;
            _ch.SendJson(msg);
        }

        Dictionary<string, object> Selected => _list.SelectedItems.Count == 0 ? null : (Dictionary<string, object>)_list.SelectedItems[0].Tag;

        void Open()
        {
            var e = Selected;
            if (e == null) return;
            if (Json.Bool(e, "d")) Go(Json.Str(e, "p"));
            else Download();
        }

        void NewFolder()
        {
            if (_path == "") return;
            string n = Prompt.Ask(this, "New folder", "Name of the new folder in " + _path, "New folder");
            if (!string.IsNullOrWhiteSpace(n)) Ask("fs-mkdir", "path", Path.Combine(_path, n.Trim()));
        }

        void Rename()
        {
            var e = Selected;
            if (e == null || _path == "") return;
            string n = Prompt.Ask(this, "Rename", "New name for " + Json.Str(e, "n"), Json.Str(e, "n"));
            if (!string.IsNullOrWhiteSpace(n) && n != Json.Str(e, "n")) Ask("fs-rename", "path", Json.Str(e, "p"), "name", n.Trim());
        }

        void Delete()
        {
            var items = _list.SelectedItems.Cast<ListViewItem>().Select(i => (Dictionary<string, object>)i.Tag).ToList();
            if (items.Count == 0 || _path == "") return;
            string what = items.Count == 1 ? "\"" + Json.Str(items[0], "n") + "\"" : items.Count + " items";
            if (MessageBox.Show(this, "Delete " + what + " on " + _name + "? This cannot be undone.", "Delete",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            foreach (var e in items) Ask("fs-delete", "path", Json.Str(e, "p"));
        }

        void Listed(Dictionary<string, object> d)
        {
            if (Json.Int(d, "rid", 0) != _listRid) return;
            _path = Json.Str(d, "path", "");
            _parent = Json.Str(d, "parent");
            _where.Text = _path == "" ? "Home: the usual folders and the drives of " + _name : _path;
            _up.Enabled = _newFolder.Enabled = _path != "";
            var entries = new List<Dictionary<string, object>>();
            object raw;
            if (d.TryGetValue("entries", out raw) && raw is System.Collections.IEnumerable)
                foreach (var o in (System.Collections.IEnumerable)raw) { var e = o as Dictionary<string, object>; if (e != null) entries.Add(e); }
            // Folders first, then files, each by name; the home view keeps its own order.
            if (_path != "") entries = entries.OrderBy(e => !Json.Bool(e, "d")).ThenBy(e => Json.Str(e, "n", ""), StringComparer.OrdinalIgnoreCase).ToList();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var e in entries)
            {
                bool dir = Json.Bool(e, "d");
                long m = Json.Long(e, "m", 0);
                var item = new ListViewItem(new[]
                {
                    Json.Str(e, "n", ""),
                    dir ? "Folder" : Bytes(Json.Long(e, "s", 0)),
                    m == 0 ? "" : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(m).ToLocalTime().ToString("g")
                }) { Tag = e };
                if (Json.Bool(e, "h")) item.ForeColor = Theme.Muted;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            _where.Text += "   (" + entries.Count + (entries.Count == 1 ? " item)" : " items)");
            if (Json.Str(d, "error") != null) Say(Json.Str(d, "error"), true);
        }

        // ---------- transfers ----------

        void Upload(string[] paths)
        {
            var list = new List<Xfer>();
            foreach (var p in paths)
            {
                if (File.Exists(p)) { list.Add(new Xfer { Up = true, Local = p, Remote = _path }); continue; }
                if (!Directory.Exists(p)) continue;
                // A folder's files keep their places under a folder of its name.
                string top = p.TrimEnd('\\', '/'), name = Path.GetFileName(top);
                foreach (var f in Directory.EnumerateFiles(top, "*", SearchOption.AllDirectories))
                    list.Add(new Xfer { Up = true, Local = f, Remote = _path, Rel = Path.Combine(name, Path.GetDirectoryName(f.Substring(top.Length + 1))) });
            }
            Enqueue(list);
        }

        void Download()
        {
            Enqueue(_list.SelectedItems.Cast<ListViewItem>().Select(i => (Dictionary<string, object>)i.Tag)
                .Select(e => new Xfer { Remote = Json.Str(e, "p"), Folder = Json.Bool(e, "d") }).ToList());
        }

        void Enqueue(List<Xfer> list)
        {
            if (list.Count == 0) return;
            foreach (var x in list) x.Computer = _name;
            lock (_queue)
            {
                foreach (var x in list) _queue.Enqueue(x);
                if (_working) return;
                _working = true;
            }
            _cancel.Visible = true;
            Task.Run(Work);
        }

        async Task Work()
        {
            int done = 0, failed = 0, uploaded = 0;
            string last = null;
            for (;;)
            {
                Xfer x;
                lock (_queue)
                {
                    if (_queue.Count == 0 || _closed) { _working = false; _current = null; break; }
                    x = _current = _queue.Dequeue();
                }
                string error = x.Up ? await Send(x).ConfigureAwait(false) : await Fetch(x).ConfigureAwait(false);
                if (x.Cancelled || _closed) continue;
                if (error != null) { failed++; last = x.Name + ": " + error; }
                else { done++; if (x.Up) uploaded++; last = x.Up ? "Uploaded " + x.Name + " to " + Path.GetDirectoryName(x.Final) : "Saved to " + x.Local; }
            }
            Ui(delegate
            {
                _cancel.Visible = false;
                if (done + failed > 1) last = done + " done" + (failed > 0 ? ", " + failed + " failed; the last: " + last : "; the last: " + last);
                if (last != null) Say(last, failed > 0);
                if (uploaded > 0) Go(_path);
            });
        }

        Xfer Start(Xfer x)
        {
            x.Id = Interlocked.Increment(ref _nextId);
            x.Ready = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            x.End = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_x) _x[x.Id] = x;
            return x;
        }

        async Task<string> Send(Xfer x)
        {
            Start(x);
            try
            {
                using (var fs = new FileStream(x.Local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                {
                    x.Size = fs.Length;
                    // Continuing names the file it left there; the other end says how much of it it kept.
                    await _ch.SendJson(x.Final != null
                        ? Json.Obj("k", "up-start", "id", x.Id, "resume", x.Final, "size", x.Size)
                        : Json.Obj("k", "up-start", "id", x.Id, "path", x.Remote, "rel", x.Rel, "name", Path.GetFileName(x.Local), "size", x.Size)).ConfigureAwait(false);
                    var ready = await x.Ready.Task.ConfigureAwait(false);
                    if (Json.Str(ready, "error") != null) return Json.Str(ready, "error");
                    x.Final = Json.Str(ready, "path");
                    long sent = Json.Long(ready, "offset", 0);
                    Interlocked.Exchange(ref x.Acked, sent);
                    fs.Seek(sent, SeekOrigin.Begin);
                    var buf = new byte[13 + Chunk];
                    buf[0] = SecureChannel.TypeFile;
                    buf[1] = (byte)(x.Id >> 24); buf[2] = (byte)(x.Id >> 16); buf[3] = (byte)(x.Id >> 8); buf[4] = (byte)x.Id;
                    while (sent < x.Size)
                    {
                        while (sent - Interlocked.Read(ref x.Acked) >= (long)Window * Chunk && !x.End.Task.IsCompleted)
                            if (!x.Signal.WaitOne(30000)) return "The remote computer stopped responding";
                        if (x.End.Task.IsCompleted) return x.End.Task.Result ?? "Stopped";
                        int n = fs.Read(buf, 13, Chunk);
                        if (n <= 0) break;
                        long o = sent;
                        for (int i = 12; i >= 5; i--) { buf[i] = (byte)o; o >>= 8; }
                        if (!await _ch.Send(buf, 13 + n).ConfigureAwait(false)) return "Connection lost";
                        sent += n;
                    }
                }
                await _ch.SendJson(Json.Obj("k", "up-end", "id", x.Id)).ConfigureAwait(false);
                return await x.End.Task.ConfigureAwait(false);
            }
            catch (Exception e) { return e.Message; }
            finally { lock (_x) _x.Remove(x.Id); }
        }

        async Task<string> Fetch(Xfer x)
        {
            Start(x);
            string error;
            try
            {
                long offset = 0;
                // Continuing appends to what was written here; the other end sends the rest.
                if (x.Local != null) { x.Stream = new FileStream(x.Local + Part, FileMode.Append, FileAccess.Write, FileShare.None, 65536); offset = x.Stream.Length; }
                x.Done = offset;
                await _ch.SendJson(Json.Obj("k", "down-start", "id", x.Id, "path", x.Remote, "offset", offset)).ConfigureAwait(false);
                error = await x.End.Task.ConfigureAwait(false);
            }
            catch (Exception e) { error = e.Message; }
            lock (_x) _x.Remove(x.Id);
            lock (x) { if (x.Stream != null) x.Stream.Dispose(); x.Stream = null; }
            if (x.Local == null || x.Kept) return error;
            try
            {
                if (error == null)
                {
                    // Its own part no longer counts; something else given the name meanwhile does.
                    string to = File.Exists(x.Local) || Directory.Exists(x.Local) ? Free(x.Local) : x.Local;
                    File.Move(x.Local + Part, to);
                    x.Local = to;
                }
                else File.Delete(x.Local + Part);
            }
            catch (Exception e) { error = error ?? e.Message; }
            return error;
        }

        // A name here that neither a file, a folder nor a download on its way has: "report (1).txt" after "report.txt".
        static string Free(string path)
        {
            Func<string, bool> taken = p => File.Exists(p) || Directory.Exists(p) || File.Exists(p + Part);
            if (!taken(path)) return path;
            string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string p = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!taken(p)) return p;
            }
        }

        void Cancel()
        {
            Xfer x;
            lock (_queue) { _queue.Clear(); x = _current; }
            if (x == null || x.Cancelled) return;
            x.Cancelled = true;
            _ch.SendJson(Json.Obj("k", "xfer-cancel", "id", x.Id));
            Stop(x, "Cancelled");
            Say("Cancelled " + x.Name, false);
        }

        static void Stop(Xfer x, string why)
        {
            if (x.Ready != null) x.Ready.TrySetResult(Json.Obj("error", why));
            if (x.End != null) x.End.TrySetResult(why);
            x.Signal.Set();
        }

        void ShowCut()
        {
            int n;
            lock (Cut) n = Cut.Count(x => x.Computer == _name);
            _continue.Visible = n > 0;
            if (n > 0) Say((n == 1 ? "A transfer was" : n + " transfers were") + " cut off when the session ended. Continue where it stopped?", false);
        }

        void ContinueCut()
        {
            List<Xfer> list;
            lock (Cut) { list = Cut.Where(x => x.Computer == _name).ToList(); Cut.RemoveAll(list.Contains); }
            foreach (var x in list) { x.Kept = false; x.Cancelled = false; }
            _continue.Visible = false;
            Enqueue(list);
        }

        void ShowProgress()
        {
            var x = _current;
            if (x == null || x.Cancelled || x.Size <= 0) return;
            long have = x.Up ? Interlocked.Read(ref x.Acked) : x.Done;
            int more;
            lock (_queue) more = _queue.Count;
            Say((x.Up ? "Uploading " : "Downloading ") + x.Name + ": " + (int)(have * 100 / x.Size) + "% (" + Bytes(have) + " of " + Bytes(x.Size) + ")"
                + (more > 0 ? ", " + more + " more waiting" : ""), false);
        }

        void Say(string text, bool bad)
        {
            _status.ForeColor = bad ? Theme.Bad : Theme.Muted;
            _status.Text = text;
        }

        static string Bytes(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1024 * 1024) return (n / 1024.0).ToString("0.#") + " KB";
            if (n < 1024L * 1024 * 1024) return (n / 1048576.0).ToString("0.#") + " MB";
            return (n / 1073741824.0).ToString("0.##") + " GB";
        }

        void Ui(Action a)
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { }
        }

        // ---------- from the session (its receiving thread) ----------

        public void OnMessage(Dictionary<string, object> d)
        {
            string k = Json.Str(d, "k", "");
            if (k.StartsWith("fs-"))
            {
                Ui(delegate
                {
                    if (k == "fs-list-r") { Listed(d); return; }
                    if (Json.Str(d, "error") != null) Say(Json.Str(d, "error"), true);
                    else Go(_path);
                });
                return;
            }
            Xfer x;
            lock (_x) _x.TryGetValue(Json.Int(d, "id", 0), out x);
            if (x == null) return;
            switch (k)
            {
                case "up-ready": x.Ready.TrySetResult(d); break;
                case "up-ack": Interlocked.Exchange(ref x.Acked, Json.Long(d, "received", 0)); x.Signal.Set(); break;
                case "up-done": x.Ready.TrySetResult(d); x.End.TrySetResult(Json.Str(d, "error")); x.Signal.Set(); break;
                case "down-info":
                    if (Json.Str(d, "error") != null) { x.End.TrySetResult(Json.Str(d, "error")); break; }
                    x.Size = Json.Long(d, "size", 0);
                    // The file is made here, before its first chunk arrives on this same thread.
                    try
                    {
                        lock (x) if (x.Stream == null)
                        {
                            Directory.CreateDirectory(Downloads);
                            x.Local = Free(Path.Combine(Downloads, Path.GetFileName(Json.Str(d, "name", "download"))));
                            x.Stream = new FileStream(x.Local + Part, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                        }
                    }
                    catch (Exception e) { _ch.SendJson(Json.Obj("k", "xfer-cancel", "id", x.Id)); x.End.TrySetResult(e.Message); }
                    break;
                case "down-end": x.End.TrySetResult(Json.Str(d, "error")); break;
            }
        }

        public void OnChunk(byte[] frame)
        {
            if (frame.Length < 13) return;
            int id = (frame[1] << 24) | (frame[2] << 16) | (frame[3] << 8) | frame[4];
            Xfer x;
            lock (_x) _x.TryGetValue(id, out x);
            if (x == null || x.Up) return;
            try
            {
                long done;
                lock (x)
                {
                    if (x.Stream == null) return;
                    x.Stream.Write(frame, 13, frame.Length - 13);
                    done = x.Done += frame.Length - 13;
                }
                _ch.SendJson(Json.Obj("k", "down-ack", "id", id, "received", done));
            }
            catch (Exception e) { _ch.SendJson(Json.Obj("k", "xfer-cancel", "id", id)); x.End.TrySetResult(e.Message); }
        }

        // The session ending disposes this window: what was on its way is kept to be continued, except a
        // folder's zip, which is made anew each time.
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _timer.Dispose();
                var left = new List<Xfer>();
                lock (_queue)
                {
                    _closed = true;
                    if (_current != null && !_current.Cancelled) left.Add(_current);
                    left.AddRange(_queue);
                    _queue.Clear();
                }
                foreach (var x in left) { x.Kept = !x.Folder; Stop(x, "The session ended"); }
                lock (Cut) Cut.AddRange(left.Where(x => !x.Folder));
            }
            base.Dispose(disposing);
        }
    }
}
