/*
 * Two Windows components that send local content out over a session or meeting. PresentForm is a
 * single-instance window: it lists monitors and windows from ScreenCapturer, passes the chosen
 * target and presenter key to HostManager, and redraws its status each time HostManager raises
 * MeetingChanged. RemotePrinter keeps one printer shared by every session that switches it on. The
 * first session to turn it on installs the printer through PowerShell and starts one background
 * watcher thread. The watcher sends each finished PDF to every listening session, and the last
 * session to turn it off removes the printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Brivaza
{
    // Lets the person at this computer show the screen in someone else's Brivaza meeting. Pick what to share, paste
    // the presenter key the meeting creator typed, and the picture is shown to everyone in the meeting.
    internal sealed class PresentForm : ThemedForm
    {
        /// <summary>
        /// The one open instance. ShowFor reuses it until it is disposed, so a closed window is
        /// replaced by a fresh one.
        /// </summary>
        static PresentForm _open;
        readonly HostManager _host;
        readonly TextBox _key;
        readonly ComboBox _share;
        readonly Label _state;
        readonly Label _viewers;
        readonly Button _go;
        /// <summary>
        /// Set while Fill rebuilds the list, so the SelectedIndexChanged handler does not read the
        /// rebuilt selection as a request to switch the shared target mid-presentation.
        /// </summary>
        bool _filling;

        public static void ShowFor(HostManager host, Icon icon)
        {
            if (_open != null && !_open.IsDisposed)
            {
                _open.Activate();
                return;
            }
            _open = new PresentForm(host, icon);
            _open.Show();
            _open.Activate();
        }

        /// <summary>
        /// Matches _share.Items index for index. Key is a monitor index, or -1 for all monitors, or
        /// 0 with a nonzero window handle in Value; monitor 0 is told apart from a window by its
        /// zero handle.
        /// </summary>
        readonly List<KeyValuePair<int, IntPtr>> _choices = new List<KeyValuePair<int, IntPtr>>();   // screen, or 0 plus a window handle

        PresentForm(HostManager host, Icon icon)
        {
            _host = host;
            Text = "Brivaza - present in a meeting";
            Icon = icon;
            // Dpi scaling from a 96 DPI base scales the fixed pixel layout below on high-DPI
            // screens.
            BackColor = Theme.Surface; Font = Theme.Ui(9.5f); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(460, 344);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(new Label { Text = "Present in a meeting", Font = Theme.Display(16, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(20, 18), AutoSize = true });
            Controls.Add(new Label { Text = "People with the meeting link see what you choose below. They can only watch.", ForeColor = Theme.Muted,
                Location = new Point(22, 52), Size = new Size(416, 40) });

            Controls.Add(new Label { Text = "Presenter key (from the person who made the meeting)", ForeColor = Theme.Muted, Location = new Point(22, 102), AutoSize = true });
            _key = new TextBox { Location = new Point(22, 122), Size = new Size(416, 26), BorderStyle = BorderStyle.FixedSingle, MaxLength = 60, Font = Theme.Mono(10.5f) };

            Controls.Add(new Label { Text = "Show", ForeColor = Theme.Muted, Location = new Point(22, 158), AutoSize = true });
            _share = new ComboBox { Location = new Point(22, 178), Size = new Size(416, 26), DropDownStyle = ComboBoxStyle.DropDownList };
            // The list is rebuilt each time it drops down, so monitors and windows that appeared
            // or closed since the form opened are shown as they are now.
            _share.DropDown += (s, e) => Fill();
            _share.SelectedIndexChanged += (s, e) =>
            {
                // Switches what is being shown while you are presenting; doing it before you start just sets the default.
                if (!_filling && _host.Presenting && _share.SelectedIndex >= 0)
                {
                    var c = _choices[_share.SelectedIndex];
                    _host.ChangeShare(c.Key, c.Value);
                }
            };

            _state = new Label { Location = new Point(22, 218), Size = new Size(416, 22), ForeColor = Theme.Muted };
            _viewers = new Label { Location = new Point(22, 242), Size = new Size(416, 40), ForeColor = Theme.Muted, AutoEllipsis = true };
            _go = Theme.PrimaryButton("Start presenting"); _go.SetBounds(22, 290, 190, 38);
            _go.Click += (s, e) =>
            {
                // One button toggles: while presenting it stops, otherwise it checks the input and
                // starts. ShowState relabels it when HostManager reports the change.
                if (_host.Presenting) { _host.StopPresenting(); return; }
                // Only the length is checked here, after trimming; the text is passed to Present
                // as typed.
                if (_key.Text.Trim().Length < 8 || _share.SelectedIndex < 0) { _state.ForeColor = Theme.Bad; _state.Text = "Enter the presenter key first."; return; }
                var c = _choices[_share.SelectedIndex];
                // This stays until MeetingChanged triggers ShowState, which replaces it with the
                // meeting title or the error.
                _state.ForeColor = Theme.Muted; _state.Text = "Starting...";
                _host.Present(_key.Text, c.Key, c.Value);
            };
            Controls.AddRange(new Control[] { _key, _share, _state, _viewers, _go });

            // Filled before ShowState so the default selection, the main monitor, exists from the
            // start.
            Fill();
            // ShowState is handed to the UI thread with BeginInvoke, so this works whichever
            // thread raises MeetingChanged. Exceptions, such as one from a window handle already
            // destroyed while closing, are ignored.
            Action changed = () =>
            {
                if (IsDisposed) return;
                try { BeginInvoke((Action)ShowState); } catch { }
            };
            _host.MeetingChanged += changed;
            // Unsubscribing on close keeps HostManager from holding on to a closed form and
            // calling into it.
            FormClosed += (s, e) => _host.MeetingChanged -= changed;
            ShowState();
        }

        void Fill()
        {
            _filling = true;
            // Remembers the current choice before clearing so a refresh keeps it; int.MinValue
            // matches no real entry.
            int keepScreen = _share.SelectedIndex >= 0 ? _choices[_share.SelectedIndex].Key : int.MinValue;
            IntPtr keepWin = _share.SelectedIndex >= 0 ? _choices[_share.SelectedIndex].Value : IntPtr.Zero;

            _choices.Clear(); _share.Items.Clear();
            var list = ScreenCapturer.Screens();
            for (int i = 0; i < list.Count; i++)
            {
                _choices.Add(new KeyValuePair<int, IntPtr>(i, IntPtr.Zero));
                _share.Items.Add("Monitor " + (i + 1) + (list[i].Primary ? " (main)" : "") + "  ·  " + list[i].W + " x " + list[i].H);
            }
            // The all-monitors entry is offered only when there are at least two monitors.
            if (list.Count > 1) { _choices.Add(new KeyValuePair<int, IntPtr>(-1, IntPtr.Zero)); _share.Items.Add("All monitors"); }
            var windows = ScreenCapturer.ShareableWindows();
            foreach (var w in windows)
            {
                _choices.Add(new KeyValuePair<int, IntPtr>(0, w.Key));
                // Titles over 60 characters show their first 60 followed by an ellipsis; for
                // example, a 75-character title loses its last 15.
                _share.Items.Add("Window: " + (w.Value.Length > 60 ? w.Value.Substring(0, 60) + "..." : w.Value));
            }

            // A remembered window is found by its handle alone. A remembered screen entry (zero
            // handle) must also match the screen index. Example: if the second monitor (Key 1) was
            // chosen, entry (1, Zero) is selected again after a refresh, provided that monitor
            // still exists.
            int sel = _choices.FindIndex(c => c.Value == keepWin && (keepWin != IntPtr.Zero || c.Key == keepScreen));
            // Otherwise the primary monitor is used, or index 0 if none is marked primary. Screens
            // are listed first, so a screen's index is also its position in the list.
            if (sel < 0) sel = Math.Max(0, list.FindIndex(x => x.Primary));
            // Clamped in case the fallback index is past the end; when the list is empty, nothing
            // is selected.
            if (_share.Items.Count > 0) _share.SelectedIndex = Math.Min(sel, _share.Items.Count - 1);
            _filling = false;
        }

        void ShowState()
        {
            bool on = _host.Presenting;
            // The key cannot be edited while presenting.
            _key.Enabled = !on;
            _go.Text = on ? "Stop presenting" : "Start presenting";
            if (on)
            {
                _state.ForeColor = Theme.Good;
                _state.Text = "You are presenting in: " + _host.MeetingTitle;
                int n = _host.MeetingViewers.Length;
                // For example, two viewers give "2 watching: " followed by both names joined by
                // commas.
                _viewers.Text = n == 0 ? "Nobody is watching yet." : n + " watching: " + string.Join(", ", _host.MeetingViewers);
            }
            else
            {
                // When not presenting, a nonempty MeetingError is shown in the error colour;
                // otherwise the status line is cleared.
                _state.ForeColor = string.IsNullOrEmpty(_host.MeetingError) ? Theme.Muted : Theme.Bad;
                _state.Text = _host.MeetingError ?? "";
                _viewers.Text = "";
            }
        }
    }

    // A printer the remote computer sees as its own. While a session has the printer switched on, a printer called
    // "Brivaza Printer" exists on the remote computer; what is printed to it is written to a PDF file, and each
    // finished file is sent over the session channel in chunks.
    internal sealed class RemotePrinter : IDisposable
    {
        /// <summary>
        /// The first byte of every binary chunk frame that Deliver sends on the channel.
        /// </summary>
        public const byte PacketType = 6;
        public const string PrinterName = "Brivaza Printer";
        /// <summary>
        /// The PDF printer's port is this file path, so every job printed lands in this one file
        /// under the machine-wide data folder.
        /// </summary>
        static readonly string Dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brivaza", "print");
        static readonly string JobFile = System.IO.Path.Combine(Dir, "job.pdf");
        /// <summary>
        /// Guards Listeners and _watcher, which all instances share.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Sessions that currently have the printer on; the printer is installed while this list is
        /// nonempty.
        /// </summary>
        static readonly List<RemotePrinter> Listeners = new List<RemotePrinter>();
        static System.Threading.Thread _watcher;
        /// <summary>
        /// Incremented before use, so the first job id is 2.
        /// </summary>
        static int _nextId = 1;
        readonly SecureChannel _ch;
        readonly Func<string, bool> _can;
        readonly Action<string, Dictionary<string, object>> _audit;
        /// <summary>
        /// Whether this instance is in Listeners; Handle compares against it so a repeated request
        /// does not add or remove the session twice.
        /// </summary>
        bool _on;

        public RemotePrinter(SecureChannel ch, Func<string, bool> can, Action<string, Dictionary<string, object>> audit)
        {
            _ch = ch; _can = can; _audit = audit;
        }

        public void Handle(Dictionary<string, object> d)
        {
            // A missing "on" value counts as off. A request that matches the current state changes
            // nothing but still gets a reply.
            bool want = Json.Bool(d, "on", false); string err = null;
            try
            {
                if (!_can("session.print")) err = "Printing is not allowed in this session";
                else if (want != _on) err = want ? TurnOn() : TurnOff();
            }
            catch (Exception ex) { Log.Error("remote printer", ex); err = ex.Message; }
            // Always replies with the resulting state; err is null on success, or otherwise holds
            // the reason for the refusal or failure.
            _ch.SendJson(Json.Obj("k", "print-state", "on", _on, "error", err));
        }

        static bool IsAdmin()
        {
            try
            {
                // LocalSystem or an elevated administrator passes. Any exception during the check
                // counts as not administrator.
                using (var wi = System.Security.Principal.WindowsIdentity.GetCurrent())
                    return wi.IsSystem || new System.Security.Principal.WindowsPrincipal(wi).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        string TurnOn()
        {
            lock (Gate)
            {
                // Only the first listener installs the printer and starts the watcher; later
                // sessions just join the list.
                if (Listeners.Count == 0)
                {
                    if (!IsAdmin())
                        return "The remote printer needs unattended access (administrator rights) on the remote computer.";
                    // Clears any printer, port or job file left from an earlier run before adding
                    // again.
                    RemovePrinter();
                    System.IO.Directory.CreateDirectory(Dir);
                    // A job left over from an earlier run (or one that was mid-write at a crash) should not appear now.
                    try { if (System.IO.File.Exists(JobFile)) System.IO.File.Delete(JobFile); } catch { }
                    // Adds a local port named by the job file path, then a printer on that port
                    // using the built-in PDF driver; each is added only if missing. Stop turns any
                    // failure into a nonzero exit, which PowerShell() returns as a message.
                    string add = PowerShell("$ErrorActionPreference='Stop'; $p='" + JobFile + "'; " +
                        "if (-not (Get-PrinterPort -Name $p -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $p }; " +
                        "if (-not (Get-Printer -Name 'Brivaza Printer' -ErrorAction SilentlyContinue)) { Add-Printer -Name 'Brivaza Printer' -DriverName 'Microsoft Print To PDF' -PortName $p }");
                    // A missing-driver error gets its own message explaining how to enable the
                    // driver; other errors are passed on as they are.
                    if (add != null)
                        return add.IndexOf("driver does not exist", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "This computer has no \"Microsoft Print to PDF\" printer driver, which remote printing uses. Switch on \"Microsoft Print to PDF\" under Windows features there and try again."
                            : "Windows could not add the printer: " + add;
                    // Replacing _watcher makes any older watcher still sleeping see that it is no
                    // longer current, so it exits.
                    _watcher = new System.Threading.Thread(Watch) { IsBackground = true, Name = "print" };
                    _watcher.Start();
                }
                // _on is set only here, so after any early error return above it stays false and
                // the session is not counted.
                Listeners.Add(this); _on = true;
            }
            _audit("printer_on", null);
            return null;
        }

        string TurnOff()
        {
            lock (Gate)
            {
                Listeners.Remove(this); _on = false;
                // The shared printer and its file are removed only when the last session lets go.
                // The watcher then exits on its next poll, or when a newer one has replaced it.
                if (Listeners.Count == 0) RemovePrinter();
            }
            _audit("printer_off", null);
            return null;
        }

        static void RemovePrinter()
        {
            // Both commands ignore a missing printer or port, so this is harmless when nothing was
            // installed.
            PowerShell("Remove-Printer -Name 'Brivaza Printer' -ErrorAction SilentlyContinue; Remove-PrinterPort -Name '" + JobFile + "' -ErrorAction SilentlyContinue");
            try { if (System.IO.File.Exists(JobFile)) System.IO.File.Delete(JobFile); } catch { }
        }

        static string PowerShell(string script)
        {
            // Double quotes in the script are escaped with backslashes because the whole script is
            // one quoted command-line argument.
            var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"");
            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Both streams are read to the end before waiting, so a full output pipe cannot
                // block the child process.
                string stderr = p.StandardError.ReadToEnd(); p.StandardOutput.ReadToEnd();
                // Returns null on success. Otherwise it returns a short message: the first line of
                // stderr, or "error N" when stderr is empty.
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return "it did not answer"; }
                if (p.ExitCode == 0) return null;
                stderr = (stderr ?? "").Trim(); int nl = stderr.IndexOf('\n');
                return stderr.Length == 0 ? "error " + p.ExitCode : (nl > 0 ? stderr.Substring(0, nl).Trim() : stderr);
            }
        }

        // The printer keeps writing to the job file while the job is rendered, so the file has to keep the same size
        // between two polls before it is read.
        static void Watch()
        {
            // -1 means no size has been seen yet. A file is read only when two polls 700 ms apart
            // see the same nonzero length.
            long lastSize = -1;
            while (true)
            {
                System.Threading.Thread.Sleep(700);
                // Exits once no listener remains or a newer watcher has replaced this thread.
                lock (Gate) { if (Listeners.Count == 0 || _watcher != System.Threading.Thread.CurrentThread) return; }
                try
                {
                    var fi = new System.IO.FileInfo(JobFile);
                    if (!fi.Exists || fi.Length == 0) { lastSize = -1; continue; }
                    // Example: polls that see 0, 40000, 90000 and 90000 bytes read the file on the
                    // fourth poll.
                    if (fi.Length != lastSize) { lastSize = fi.Length; continue; }
                    byte[] pdf;
                    try
                    {
                        // FileShare.None throws IOException while any other handle is still open
                        // on the file.
                        using (var fs = new System.IO.FileStream(JobFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                        {
                            if (fs.Length > 200 * 1024 * 1024) { fs.Close(); System.IO.File.Delete(JobFile); continue; }   // runaway job
                            pdf = new byte[fs.Length];
                            int o = 0, r;
                            while (o < pdf.Length && (r = fs.Read(pdf, o, pdf.Length - o)) > 0) o += r;
                        }
                    }
                    catch (System.IO.IOException) { continue; }   // still being written / locked; look again next poll
                    // Deleted so the next job starts from a fresh file and this job is not sent
                    // again.
                    try { System.IO.File.Delete(JobFile); } catch { }
                    lastSize = -1;
                    // Copies the list under the lock and delivers outside it, so slow sends do not
                    // hold Gate.
                    RemotePrinter[] targets; lock (Gate) targets = Listeners.ToArray();
                    foreach (var t in targets) t.Deliver(pdf);
                }
                catch (Exception ex) { Log.Info("print watch: " + ex.Message); }
            }
        }

        void Deliver(byte[] pdf)
        {
            try
            {
                // Every session draws ids from one shared counter, so two jobs never get the same
                // id.
                int id = System.Threading.Interlocked.Increment(ref _nextId);
                string name = "Print " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".pdf";
                // Announces the job and its total size before the chunks; print-end follows the
                // last chunk.
                _ch.SendJson(Json.Obj("k", "print-job", "id", id, "name", name, "size", pdf.Length));
                // One buffer is reused for every chunk: a type byte, the job id as 4 big-endian
                // bytes, then up to 60000 data bytes. For example, a 150000-byte PDF goes out as
                // chunks of 60000, 60000 and 30000.
                var frame = new byte[5 + 60000];
                for (int off = 0; off < pdf.Length; off += 60000)
                {
                    int n = Math.Min(60000, pdf.Length - off);
                    frame[0] = PacketType;
                    frame[1] = (byte)(id >> 24); frame[2] = (byte)(id >> 16); frame[3] = (byte)(id >> 8); frame[4] = (byte)id;
                    Buffer.BlockCopy(pdf, off, frame, 5, n);
                    // Only 5 + n bytes are sent, so leftover bytes from a longer earlier chunk are
                    // never included.
                    _ch.Send(frame, 5 + n);
                }
                _ch.SendJson(Json.Obj("k", "print-end", "id", id));
                _audit("print_job", Json.Obj("name", name, "bytes", pdf.Length));
            }
            catch (Exception ex) { Log.Info("print deliver: " + ex.Message); }
        }

        /// <summary>
        /// If this session had the printer on, leaving ensures the session is no longer counted as
        /// a listener, and the printer is removed when it was the last one.
        /// </summary>
        public void Dispose() { try { if (_on) TurnOff(); } catch { } }
    }
}
