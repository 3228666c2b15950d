/*
 * Connects to a remote computer through the server and relay, runs the key exchange and
 * authentication, and then shows the remote screen while passing local keyboard, mouse and
 * clipboard on to it. Shown starts a background loop that calls Run once per attempt, and Run
 * reconnects after an unexpected drop until a deadline. Run reads decrypted packets, sends each
 * one by its first byte to the video, file, tunnel, print or audio handler, and sends JSON
 * messages to OnMessage, which drives everything else. The receive thread and the UI thread share
 * _frame under _frameLock, and UI work always goes through Ui. _authenticated gates every outgoing
 * message, and Teardown clears the per-session state before each new attempt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>Shows a remote computer and passes this computer's keyboard and mouse on to it.</summary>
    internal sealed class ViewerForm : Form
    {
        // Mono's Control has no DeviceDpi; the window's Graphics knows the same number.
        private new int DeviceDpi { get { using (var g = CreateGraphics()) return (int)g.DpiX; } }
        /// <summary>
        /// The settings are read for the server address, the account token, the saved toolbar mode
        /// and the saved port forwards, and written back when the toolbar pin or the saved forwards
        /// change.
        /// </summary>
        private readonly Settings _settings;
        private readonly string _deviceId;
        private string _password;                       // the first password that was asked for, for a quick connect
        private readonly object _frameLock = new object();
        /// <summary>
        /// The encrypted channel of the current attempt; Run creates a new one each time and
        /// Teardown disposes it, so code that runs later copies the field into a local first.
        /// </summary>
        private SecureChannel _ch;
        /// <summary>The remote computer's port for a direct connection, 0 when it offers none.</summary>
        private int _p2pPort;
        /// <summary>
        /// Set from a background task after auth-ok, used when a "p2p" answer arrives, and disposed
        /// at once when the window closes.
        /// </summary>
        private DirectLink _directLink;
        /// <summary>
        /// The device's hello decides the auth mode, the salt, the iteration count and whether the
        /// code box is shown.
        /// </summary>
        private Dictionary<string, object> _hello;
        /// <summary>
        /// The handshake transcript from the session keys; SendAuth signs it with the
        /// password-derived key, so a proof is tied to this one handshake.
        /// </summary>
        private byte[] _transcript;
        /// <summary>
        /// Set by auth-ok and cleared by Teardown; while it is false Send drops everything, so only
        /// the auth message can go out before the remote accepts.
        /// </summary>
        private bool _authenticated;
        /// <summary>
        /// Set first thing in FormClosing, so the reconnect loop and Ui stop touching the window
        /// from then on.
        /// </summary>
        private bool _closing;
        private bool _viewOnly;
        /// <summary>
        /// Null when auth-ok carried no permission list, and Can then allows every permission.
        /// </summary>
        private HashSet<string> _perms;

        // The picture.
        private readonly Canvas _canvas;
        /// <summary>
        /// Written on the receive thread by OnVideo and read on the UI thread by PaintFrame,
        /// RemoteSize and SaveScreenshot, always under _frameLock.
        /// </summary>
        private Bitmap _frame;

        // The window.
        private readonly Panel _bar;
        private readonly Panel _gate;
        private readonly Label _gateTitle, _gateText, _gateError;
        private readonly Label _stats;
        private readonly TextBox _gatePassword;
        private readonly TextBox _gateCode;
        private readonly Button _gateButton;
        private readonly ComboBox _screens;
        private readonly ComboBox _quality;
        /// <summary>
        /// One of "busy", "password" or "ended"; GateSubmit acts only in the last two.
        /// </summary>
        private string _gateMode = "busy";
        private ChatForm _chat;
        private FilesForm _filesForm;
        private TunnelClient _tunnelClient;
        private TunnelHost _revHost;
        private TunnelsForm _tunnelsForm;
        private readonly Button _portsButton, _toolsButton, _moreButton;
        private ToolsForm _toolsForm;
        /// <summary>
        /// Holds "host:port" targets this viewer asked to reverse-tunnel, compared without case;
        /// the remote can open only these. It is locked because the UI thread adds to it and the
        /// receive thread reads it.
        /// </summary>
        private readonly HashSet<string> _revAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool OpenToolsOnConnect;
        public bool SoundOnConnect;
        private readonly Button _soundButton;
        private AudioPlayer _player;
        private bool _soundOn;
        /// <summary>
        /// These mirror the flags of the remote's last "state" reply, so the More menu can show
        /// check marks and send the opposite value.
        /// </summary>
        private bool _awake, _blockInput, _privacy;
        private Size _modeNow = Size.Empty;           // what the remote screen is running at right now
        private bool _modesChanged;                  // true when the remote changed it, so it can be put back
        private bool _modesAsked;                    // so no message is shown when only the list was asked for
        private bool _canResolution;
        private List<Size> _modes = new List<Size>();
        private bool _canSwitch;
        /// <summary>
        /// The screen the last "modes" reply was for; resolution requests go to it.
        /// </summary>
        private int _modesScreen;
        private readonly Button _filesButton;
        public bool OpenFilesOnConnect;
        private DateTime _lastStat = DateTime.UtcNow;
        /// <summary>
        /// Counted on the receive thread with Interlocked and taken and zeroed once a second by
        /// UpdateStats.
        /// </summary>
        private int _frames;
        private long _lastBytes;
        private readonly ToolTip _tips = new ToolTip { InitialDelay = 250, ReshowDelay = 80, AutoPopDelay = 8000 };
        /// <summary>
        /// These stop text from bouncing back and forth: what was just sent or just received is not
        /// pushed again unless forced.
        /// </summary>
        private string _lastClipSent, _lastClipReceived;
        private string _lastFilesSent;
        private string _lastImageSent;
        private bool _canClipImage;
        private ClipFiles _clipFiles;
        private FormWindowState _restoreState;
        private bool _fullscreen;
        /// <summary>
        /// Zero when no keyboard hook is installed; InstallHook and RemoveHook test it.
        /// </summary>
        private IntPtr _hook;
        /// <summary>
        /// The hook delegate is kept in a field so it stays reachable for as long as native code
        /// holds a pointer to it.
        /// </summary>
        private LowLevelKeyboardProc _hookProc;
        /// <summary>
        /// Key codes sent as pressed and not yet released; ReleaseKeys sends a release for each, so
        /// the remote is never left with a stuck key.
        /// </summary>
        private readonly HashSet<string> _held = new HashSet<string>();
        private Cursor _remoteCursor;
        /// <summary>
        /// True while FillScreens rebuilds the list, so selecting an item there does not send a
        /// screen switch.
        /// </summary>
        private bool _fillingScreens;
        // Remote printer.
        private bool _printing, _canPrint;
        private int _printId;
        private string _printName;
        /// <summary>
        /// Not null only between a "print-job" and its "print-end"; chunks arriving at other times
        /// are dropped.
        /// </summary>
        private MemoryStream _printData;
        private FlowLayoutPanel _flow;
        /// <summary>
        /// Stops FitBar from being entered again while its own width and visibility changes raise
        /// layout events.
        /// </summary>
        private bool _fitting;
        private Label _barHandle;
        private Button _barPin;
        private Timer _barTimer;
        private bool _barOn;                    // a connection is up
        private bool _barAuto;                  // slides away on its own
        private bool _barPeek;                  // it is showing right now
        private bool _barAutoBefore;
        private int _barAway;                   // how long the pointer has stayed off it
        /// <summary>
        /// Counts open More menus; the toolbar timer does not hide the bar while it is above zero.
        /// </summary>
        private int _menuOpen;
        private Socket _relay;                  // so its close reason can be read when the socket ends
        private DateTime _retryUntil = DateTime.MinValue;  // a restart needs the viewer to wait and connect again
        /// <summary>
        /// The password that produced an auth-ok, so the reconnect loop can sign in again without
        /// asking.
        /// </summary>
        private string _goodPassword;
        private string _sentPassword;
        private string _lastAdminRun;
        private bool _canRunAdmin;
        /// <summary>
        /// The remote's Windows sign-ins from the last "sessions" reply; the More menu lists them.
        /// </summary>
        private List<Dictionary<string, object>> _winSessions = new List<Dictionary<string, object>>();
        private bool _winSessionsSwitch;
        /// <summary>
        /// These Win32 calls turn a remote cursor picture into a real cursor with its own hotspot.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr CreateIconIndirect(ref ICONINFO info);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);
        /// <summary>
        /// These calls install and remove the low-level keyboard hook that sends keys to the
        /// remote.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, LowLevelKeyboardProc proc, IntPtr module, uint thread);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);

        /// <summary>
        /// Builds the toolbar, the picture canvas and the centred connecting panel and wires their
        /// events; connecting does not start until the window is shown.
        /// </summary>
        public ViewerForm(Settings settings, string deviceId, string password = null)
        {
            _settings = settings;
            _deviceId = deviceId;
            _password = password;
            // Other code strips the " - Brivaza" ending from Text to get the remote's name, so the
            // title has to keep that ending.
            Text = FormatId(deviceId) + " - Brivaza";
            Icon = Theme.AppIcon();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(1100, 700);
            MinimumSize = new Size(720, 420);
            BackColor = Color.FromArgb(5, 7, 11);
            Font = Theme.Ui(9f);
            StartPosition = FormStartPosition.CenterScreen;
            // Keys do not go through the form's key events; they reach the remote through the
            // keyboard hook.
            KeyPreview = false;

            // The toolbar.
            _bar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.FromArgb(16, 17, 15), Visible = false };
            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                Padding = new Padding(6, 5, 6, 0),
                BackColor = _bar.BackColor
            };
            _flow = row;
            _screens = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190, FlatStyle = FlatStyle.Flat };
            _quality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, FlatStyle = FlatStyle.Flat };
            // The remote gets the index plus one, so Low, Medium and High are sent as 1, 2 and 3;
            // Medium is the start value.
            _quality.Items.AddRange(new object[] { "Low", "Medium", "High" });
            _quality.SelectedIndex = 1;
            _stats = new Label { ForeColor = Color.FromArgb(139, 148, 158), AutoSize = false, Size = new Size(200, 20), Margin = new Padding(10, 7, 0, 0), Font = Theme.Mono(8.5f) };
            _tips.SetToolTip(_screens, "Monitor");
            _tips.SetToolTip(_quality, "Picture quality");
            row.Controls.Add(_screens);
            row.Controls.Add(_quality);
            row.Controls.Add(BarButton("cad", "Ctrl+Alt+Del", () => Send(Json.Obj("k", "cad"))));
            row.Controls.Add(BarButton("clip", "Send clipboard", () => PushClipboard(true)));
            row.Controls.Add(BarButton("type", "Type clipboard", () =>
            {
                // "text" asks the remote to type the clipboard's characters, while "clip" only
                // sets the remote clipboard; a failure to read the local clipboard is ignored.
                try { if (Clipboard.ContainsText()) Send(Json.Obj("k", "text", "s", Clipboard.GetText())); } catch { }
            }));
            _filesButton = BarButton("files", "Files", ShowFiles);
            row.Controls.Add(_filesButton);
            _portsButton = BarButton("ports", "Ports", ShowPorts);
            row.Controls.Add(_portsButton);
            _toolsButton = BarButton("tools", "Tools", ShowTools);
            row.Controls.Add(_toolsButton);
            // With no action the button skips the canvas focus step that BarButton adds, and its
            // click is wired straight to the menu.
            _moreButton = BarButton("more", "More", null);
            _moreButton.Click += delegate { ShowMoreMenu(); };
            row.Controls.Add(_moreButton);
            _soundButton = BarButton("sound", "Sound", ToggleSound);
            // Shown only when auth-ok reports audio and the permission for it.
            _soundButton.Visible = false;
            row.Controls.Add(_soundButton);
            row.Controls.Add(BarButton("chat", "Chat", () => EnsureChat()));
            row.Controls.Add(BarButton("shot", "Screenshot", SaveScreenshot));
            var viewOnly = BarButton("view", "View only", null);
            // Keys held at the moment view-only turns on are released on the remote first; after
            // that the hook stops sending keys.
            viewOnly.Click += delegate { _viewOnly = !_viewOnly; ((BarIcon)viewOnly).On = _viewOnly; ReleaseKeys(); _canvas.Focus(); };
            row.Controls.Add(viewOnly);
            row.Controls.Add(BarButton("full", "Fullscreen (F11)", ToggleFullscreen));
            // The pin switches between a fixed bar and one that slides away, and saves the choice;
            // a failed save only loses the setting for the next window.
            _barPin = BarButton("pin", "Hide toolbar", delegate
            {
                _barAuto = !_barAuto; _barPeek = false;
                _settings.ViewerBarAuto = _barAuto;
                try { _settings.Save(false); } catch { }
                ApplyBar();
            });
            row.Controls.Add(_barPin);
            var end = BarButton("end", "Disconnect", delegate { Close(); });
            end.ForeColor = Color.FromArgb(255, 123, 114);
            row.Controls.Add(end);
            row.Controls.Add(_stats);
            _bar.Controls.Add(row);

            _canvas = new Canvas(this) { Dock = DockStyle.Fill };

            // The connecting / password panel, centred.
            _gate = new Panel { Size = new Size(380, 258), BackColor = Color.FromArgb(16, 17, 15) };
            _gateTitle = new Label { ForeColor = Color.White, Font = Theme.Ui(13f, FontStyle.Bold), Location = new Point(20, 18), Size = new Size(340, 28) };
            _gateText = new Label { ForeColor = Color.FromArgb(139, 148, 158), Location = new Point(22, 52), Size = new Size(338, 40) };
            _gatePassword = new TextBox { Location = new Point(22, 98), Size = new Size(336, 30), Font = Theme.Mono(14f), UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle, Visible = false };
            // The code box takes at most seven characters, and GateSubmit trims them before
            // sending.
            _gateCode = new TextBox { Location = new Point(22, 134), Size = new Size(336, 26), Font = Theme.Mono(12f), BorderStyle = BorderStyle.FixedSingle, Visible = false, MaxLength = 7 };
            _gateError = new Label { ForeColor = Color.FromArgb(255, 123, 114), Location = new Point(22, 166), Size = new Size(338, 36) };
            _gateButton = Theme.PrimaryButton("Connect");
            _gateButton.SetBounds(22, 206, 336, 36);
            _gateButton.Visible = false;
            _gate.Controls.AddRange(new Control[] { _gateTitle, _gateText, _gatePassword, _gateCode, _gateError, _gateButton });
            // Enter in either box submits the prompt the same way the button does, and the key
            // press does not reach the text box.
            _gateCode.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; GateSubmit(); } };
            _gateButton.Click += delegate { GateSubmit(); };
            _gatePassword.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; GateSubmit(); } };

            _barAuto = settings.ViewerBarAuto;
            // A six-pixel strip at the top centre stands in for a hidden bar; the pointer touching
            // it brings the bar out.
            _barHandle = new Label { Size = new Size(72, 6), BackColor = Color.FromArgb(120, 124, 116), Cursor = Cursors.Hand, Visible = false };
            _barHandle.MouseEnter += delegate { _barPeek = true; _barAway = 0; ApplyBar(); };
            _barTimer = new Timer { Interval = 200 };
            // Every 200 ms: a pointer within the bar or up to 16 pixels below it, a pressed button
            // or an open menu resets the count, and three ticks in a row without any of them
            // (about 600 ms) hide the bar again.
            _barTimer.Tick += delegate
            {
                // Hide again when the pointer has actually left, and not while one of its menus is open.
                if (!_barPeek || !_barAuto || !_bar.Visible) { _barTimer.Stop(); return; }
                if (_bar.RectangleToScreen(new Rectangle(0, 0, _bar.Width, _bar.Height + 16)).Contains(Cursor.Position)
                    || MouseButtons != 0 || _menuOpen > 0) { _barAway = 0; return; }
                if (++_barAway >= 3) { _barPeek = false; ApplyBar(); if (!IsDisposed) _canvas.Focus(); }
            };
            // The fill canvas is added before the top bar, so the bar sits lower in z-order, docks
            // first and takes its strip, and the canvas fills what is left; the panel is then
            // brought to the front over both.
            Controls.Add(_gate);
            Controls.Add(_canvas);
            Controls.Add(_bar);
            Controls.Add(_barHandle);
            _gate.BringToFront();

            Resize += delegate { CenterGate(); ApplyBar(); };
            _bar.VisibleChanged += delegate { FitBar(); };
            // Start waits for Shown because Ui posts work with BeginInvoke, and that needs the
            // window's handle.
            Shown += delegate { CenterGate(); Start(); };
            // The hook is installed only while this window is active; the clipboard push is not
            // forced, so text that was already sent or received is skipped.
            Activated += delegate { if (_authenticated) { InstallHook(); PushClipboard(false); } };
            // Leaving the window removes the hook and releases held keys, so switching away does
            // not leave a key held down on the remote.
            Deactivate += delegate { RemoveHook(); ReleaseKeys(); };
            // Sets _closing before anything else so the reconnect loop and Ui stop. "bye" is sent
            // only after auth, and the graceful close runs on a task so the window is not held up.
            FormClosing += delegate
            {
                _closing = true;
                RemoveHook();
                var player = _player; _player = null; if (player != null) player.Dispose();
                var ch = _ch;
                if (ch != null)
                {
                    if (_authenticated) ch.SendJson(Json.Obj("k", "bye"));
                    Task.Run(async () => await ch.Raw.CloseGracefully());
                    var link = _directLink; if (link != null) link.Dispose();      // at once: its thread would keep the process waiting in ReceiveFrom
                }
            };

            _screens.SelectedIndexChanged += delegate
            {
                // Choosing a monitor switches the remote's picture and asks for that monitor's
                // resolutions; the flag skips this while FillScreens rebuilds the list.
                var item = _screens.SelectedItem as ScreenItem;
                if (item != null && !_fillingScreens) { Send(Json.Obj("k", "screen", "id", item.Id)); if (_canResolution && Can("session.control")) Send(Json.Obj("k", "modes", "screen", item.Id)); _canvas.Focus(); }
            };
            _quality.SelectedIndexChanged += delegate
            {
                // The frame rate is always sent as 30; only the quality level changes.
                if (_authenticated) { Send(Json.Obj("k", "quality", "q", _quality.SelectedIndex + 1, "fps", 30)); _canvas.Focus(); }
            };

            // Refreshes the statistics label once a second and is disposed with the window.
            var statsTimer = new Timer { Interval = 1000 };
            statsTimer.Tick += delegate { UpdateStats(); };
            statsTimer.Start();
            FormClosed += delegate { statsTimer.Dispose(); };
        }

        private static string FormatId(string id)
        {
            // A nine-character id is split into groups of three, so "123456789" becomes "123 456
            // 789"; null or any other length is returned unchanged.
            return id != null && id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6) : id;
        }

        private void SetSound(bool on)
        {
            // Turning sound on only sets the flag; the player is made when the remote's
            // "audio-info" arrives, while turning it off disposes the player at once.
            _soundOn = on;
            ((BarIcon)_soundButton).On = on;
            _soundButton.Text = on ? "Sound on" : "Sound";
            if (!on) { var p = _player; _player = null; if (p != null) p.Dispose(); }
        }
        private void ToggleSound()
        {
            SetSound(!_soundOn);
            // The remote answers with "audio-info", which sets up playback or reports an error.
            Send(Json.Obj("k", "audio", "on", _soundOn));
            _canvas.Focus();
        }

        private void OnPrintData(byte[] msg)
        {
            // A chunk is byte 0 for its type, bytes 1 to 4 for the big-endian job id and then
            // data, so at least five bytes are needed.
            var data = _printData; if (data == null || msg.Length < 5) return;
            int id = (msg[1] << 24) | (msg[2] << 16) | (msg[3] << 8) | msg[4];
            // Chunks for another job are dropped, and so is any chunk that would bring the total
            // to 220 MiB (230,686,720 bytes) or more.
            if (id != _printId || data.Length + msg.Length >= 220L * 1024 * 1024) return;
            data.Write(msg, 5, msg.Length - 5);
        }
        private void FinishPrint()
        {
            // The stream is taken and cleared first, so chunks arriving after this point are
            // dropped.
            var data = _printData; _printData = null;
            if (data == null) return;
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "Brivaza prints");
                Directory.CreateDirectory(dir);
                // The name is split at every character not allowed in file names and joined with
                // "_": "a:b.pdf" becomes "a_b.pdf" where ":" is not allowed; with no name
                // "Print.pdf" is used.
                string safe = string.Join("_", (_printName ?? "Print.pdf").Split(Path.GetInvalidFileNameChars()));
                if (!string.Equals(Path.GetExtension(safe), ".pdf", StringComparison.OrdinalIgnoreCase))
                    safe += ".pdf";                         // a print job is a PDF and is opened as one
                string file = Path.Combine(dir, safe);
                // Written on the receive thread; a file of the same name in the folder is
                // replaced. Only the notice and opening it go to the UI thread.
                File.WriteAllBytes(file, data.ToArray());
                Ui(delegate
                {
                    Flash("A print job arrived and is opening: " + safe);
                    // Starting the file opens it with whatever program is registered for PDF; a
                    // failure is ignored.
                    try { System.Diagnostics.Process.Start(file); } catch { }
                });
            }
            catch (Exception e) { Log.Info("print save: " + e.Message); }
        }

        /// <summary>Shrinks the toolbar when the window is narrower than it, so nothing is cut off.</summary>
        private void FitBar()
        {
            // The bar is tried in three steps, full, then compact icons, then tight with the
            // statistics hidden and narrower lists, stopping at the first that fits the window
            // width.
            if (_flow == null || _fitting || ClientSize.Width < 50) return;
            _fitting = true;
            try
            {
                // The flow panel's preferred width is the width its buttons need on one row,
                // because it does not wrap.
                Func<bool> overflow = delegate { return _flow.GetPreferredSize(Size.Empty).Width > ClientSize.Width; };
                BarMode(false, false);                  // full from the start, so a normal window is unchanged
                if (overflow()) { BarMode(true, false); if (overflow()) BarMode(true, true); }
                // The bar height scales with the screen's dpi: 38 pixels at 96 dpi, 57 at 144 dpi.
                int height = (int)Math.Round(38 * DeviceDpi / 96.0);
                if (_bar.Height != height) _bar.Height = height;
            }
            finally { _fitting = false; }
        }
        private void BarMode(bool compact, bool tight)
        {
            // The list widths scale the same way as the bar height: at 120 dpi the full monitor
            // list is 190 times 1.25, or 237 pixels. The dpi comes from a Graphics made for each
            // read, so every read costs one.
            float dpi = DeviceDpi / 96.0f;
            _flow.SuspendLayout();
            foreach (Control c in _flow.Controls) { var b = c as BarIcon; if (b != null) b.Compact = compact; }
            _stats.Visible = !tight;
            _screens.Width = (int)((tight ? 120 : 190) * dpi);
            _quality.Width = (int)((tight ? 74 : 90) * dpi);
            // Layout is held while all the buttons change, then done once.
            _flow.ResumeLayout(true);
        }

        /// <summary>Shows the toolbar, hides it, or has it slide away on its own. One slim bar is left behind when it hides, so it never disappears for good.</summary>
        private void ApplyBar()
        {
            // Returns until the handle exists, then hides everything while there is no connection.
            if (_barHandle == null) return;
            if (!_barOn) { _bar.Visible = false; _barHandle.Visible = false; return; }
            _barPin.Text = _barAuto ? "Keep toolbar" : "Hide toolbar";
            // Fixed mode: the bar is docked at the top again and sent to the back, so it docks
            // before the canvas and pushes the picture down.
            if (!_barAuto)
            {
                _barHandle.Visible = false;
                if (_bar.Dock != DockStyle.Top) { _bar.Dock = DockStyle.Top; _bar.SendToBack(); }
                _bar.Visible = true;
                FitBar();
                return;
            }
            // Auto mode: the bar is undocked so it floats over the picture without moving it; it
            // is hidden while its docking changes.
            if (_bar.Dock != DockStyle.None) { _bar.Visible = false; _bar.Dock = DockStyle.None; }
            if (_barPeek)
            {
                // Peeking: the bar spans the window's top edge at the dpi-scaled height, goes in
                // front of the canvas, and the timer starts watching for the pointer to leave.
                _bar.SetBounds(0, 0, ClientSize.Width, (int)Math.Round(38 * DeviceDpi / 96.0));
                _bar.Visible = true; _bar.BringToFront(); FitBar();
                _barHandle.Visible = false; _barAway = 0;
                _barTimer.Start();
            }
            else
            {
                // Not peeking: only the handle is shown, centred on the top edge.
                _bar.Visible = false;
                _barHandle.Location = new Point((ClientSize.Width - _barHandle.Width) / 2, 0);
                _barHandle.Visible = true; _barHandle.BringToFront();
            }
        }

        private Button BarButton(string icon, string text, Action onClick)
        {
            var b = new BarIcon(icon, _tips)
            {
                Text = text,
                ForeColor = Color.FromArgb(230, 237, 243),
                BackColor = Color.FromArgb(34, 36, 31),
                Margin = new Padding(2, 0, 2, 0),
                TabStop = false
            };
            // After the click the canvas gets focus back so keys keep going to the remote, but
            // only if this window is still there and active, since the action may have opened
            // another window or closed this one.
            if (onClick != null)
                b.Click += delegate
                {
                    onClick();
                    if (!IsDisposed && ActiveForm == this) _canvas.Focus();
                };
            return b;
        }

        private void CenterGate()
        {
            // The panel is kept centred whenever the window is resized or shown.
            _gate.Location = new Point((ClientSize.Width - _gate.Width) / 2, (ClientSize.Height - _gate.Height) / 2);
        }

        private void Ui(Action a)
        {
            // Work is dropped after closing starts or once the window is disposed; another thread
            // posts it with BeginInvoke and never waits for the UI, and any exception, for example
            // from a handle that is gone, is swallowed.
            if (IsDisposed || _closing) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        private void Gate(string title, string text, string mode, string error = null)
        {
            _gateMode = mode;
            _gateTitle.Text = title;
            _gateText.Text = text ?? "";
            _gateError.Text = error ?? "";
            // The password box shows only in "password" mode, the button in every mode but "busy",
            // and it reads "Close" once the session has ended.
            _gatePassword.Visible = mode == "password";
            _gateButton.Visible = mode != "busy";
            // The code box shows only when the device's hello asks for a one-time code.
            _gateCode.Visible = mode == "password" && _hello != null && Json.Bool(_hello, "totp", false);
            _gateButton.Text = mode == "ended" ? "Close" : "Connect";
            _gate.Visible = true;
            _gate.BringToFront();
            if (mode == "password") { _gatePassword.Clear(); _gatePassword.Focus(); }
        }

        private void GateSubmit()
        {
            // After the end the button closes the window; in "busy" mode a press does nothing.
            if (_gateMode == "ended") { Close(); return; }
            if (_gateMode != "password") return;
            string password = _gatePassword.Text;
            string code = _gateCode.Text.Trim();
            // The typed values are read before the panel switches to "busy", which shows a wait
            // message while the proof is checked.
            Gate(Text, "Checking password...", "busy");
            SendAuth(password, code);
        }

        private void Send(Dictionary<string, object> msg)
        {
            // Until auth-ok, and after Teardown, messages are silently dropped.
            var ch = _ch;
            if (ch != null && _authenticated) ch.SendJson(msg);
        }

        /// <summary>
        /// A permission is allowed when no list was given or when the list names it.
        /// </summary>
        private bool Can(string perm) { return _perms == null || _perms.Contains(perm); }

        // ---------- Connecting ----------

        private void Start()
        {
            // The loop ends the session at once if the first attempt fails. After a drop it
            // retries every 3 seconds until 60 seconds have passed since the first failed retry,
            // or longer after a restart, so about twenty tries; a successful session resets the
            // count.
            Gate("Connecting", FormatId(_deviceId), "busy");
            Task.Run(async delegate
            {
                DateTime deadline = DateTime.MinValue;
                int attempt = 0;
                string lastError = null;
                for (;;)
                {
                    bool dropped = false;
                    try
                    {
                        dropped = await Run();
                        // Run returns false when the session ended for good and true when the line
                        // broke after sign-in.
                        if (!dropped) break;
                        attempt = 0;                              // it worked, so a later drop gets a full minute again
                    }
                    catch (Exception e)
                    {
                        Log.Error("viewer", e);
                        lastError = e is ViewerException ? e.Message : "The connection failed: " + e.Message;
                        // attempt is 0 in the catch only on the very first Run, because after a
                        // drop it rises to 1 before Run is called again.
                        if (attempt == 0) { Ended(lastError); break; }          // never connected at all: say so
                    }
                    if (_closing) return;
                    if (attempt == 0)
                    {
                        deadline = DateTime.UtcNow.AddSeconds(60);
                        // A restart sets _retryUntil five minutes ahead, which replaces the
                        // 60-second window when it is later.
                        if (_retryUntil > deadline) deadline = _retryUntil;     // a restart needs longer to come back
                        _retryUntil = DateTime.MinValue;
                    }
                    if (DateTime.UtcNow > deadline)
                    {
                        // The last exception is added only when the final failure was an exception
                        // and not a plain drop.
                        Ended("The connection was lost and the remote computer did not come back." + (lastError != null && !dropped ? " (" + lastError + ")" : ""));
                        return;
                    }
                    attempt++;
                    int n = attempt;
                    // Teardown runs before the wait, so stale forms, tunnels and the old channel
                    // are gone before the next attempt.
                    Teardown();
                    Ui(delegate { Gate("Connection lost", "Trying to reconnect (attempt " + n + "). Close this window to stop.", "busy"); });
                    await Task.Delay(3000);
                    if (_closing) return;
                    // Null when the session had no password, and Run then asks again if the remote
                    // wants one.
                    _password = _goodPassword;              // reconnect with the password that was accepted before
                }
            });
        }

        private void Ended(string text)
        {
            // Teardown first, then the panel in "ended" mode, whose button closes the window.
            Teardown();
            Ui(delegate { Gate("Session ended", text, "ended"); });
        }

        private void Teardown()
        {
            // Runs off the UI thread: the flags and the clipboard transfer are cleared here, and
            // the windows and tunnels are disposed through Ui.
            _authenticated = false;
            _awake = _blockInput = _privacy = _printing = false;     // the next session starts with none of them
            var clip = _clipFiles; _clipFiles = null; if (clip != null) clip.Dispose();
            Ui(delegate
            {
                RemoveHook();
                SetSound(false);
                _barOn = false;
                ApplyBar();
                if (_filesForm != null && !_filesForm.IsDisposed) _filesForm.Dispose();
                if (_tunnelsForm != null && !_tunnelsForm.IsDisposed) _tunnelsForm.Dispose();
                if (_toolsForm != null && !_toolsForm.IsDisposed) _toolsForm.Dispose();
                if (_tunnelClient != null) { _tunnelClient.Dispose(); _tunnelClient = null; }
                // The reverse host writes to this connection's channel, so it is dropped with the
                // channel.
                if (_revHost != null) { _revHost.Dispose(); _revHost = null; }     // it writes to this connection's channel
            });
            try { var c = _ch; if (c != null) c.Dispose(); } catch { }
        }

        private Dictionary<string, object> PostJson(string url, Dictionary<string, object> body)
        {
            // Synchronous and called from the connect task, never from the UI thread; the whole
            // call may wait up to 15 seconds.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 15000;
            // A signed-in account adds its token as a bearer token; without one the request goes
            // without it.
            if (!string.IsNullOrEmpty(_settings.AccountToken)) request.Headers["Authorization"] = "Bearer " + _settings.AccountToken;
            byte[] payload = Encoding.UTF8.GetBytes(Json.Write(body));
            using (var s = request.GetRequestStream()) s.Write(payload, 0, payload.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return Json.Parse(reader.ReadToEnd());
            }
            catch (WebException e)
            {
                // No response means the server was not reached; an error response is read as JSON
                // and its "error" text becomes the message shown.
                if (e.Response == null) throw new ViewerException("The server could not be reached.");
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    throw new ViewerException(Json.Str(Json.Parse(reader.ReadToEnd()), "error", "The connection was refused."));
            }
        }

        private async Task<bool> Run()
        {
            // A fresh 16-byte random nonce and a fresh key pair are made for every attempt, so no
            // two sessions share keys.
            byte[] nonce = Crypto.RandomBytes(16);
            byte[] pub;
            using (var dh = new Ecdh())
            {
                pub = dh.PublicKey;
                Dictionary<string, object> info = PostJson(_settings.Server.TrimEnd('/') + "/api/connect",
                    Json.Obj("deviceId", _deviceId, "client", "desktop", "name", Environment.UserName,
                        "viewerPub", Convert.ToBase64String(pub), "hw", Account.Hardware));

                // 0 when the server offers no direct port, and auth-ok then skips the direct link.
                _p2pPort = Json.Int(info, "p2p", 0);
                var sock = new Socket();
                // The socket is kept so its close reason can be checked once the receive loop
                // ends.
                _relay = sock;
                _ch = new SecureChannel(sock);
                // The relay address carries the session id, the viewer role and the token from the
                // connect reply, each escaped for the query string.
                await sock.Connect(_settings.WsBase + "/ws/relay?sid=" + Uri.EscapeDataString(Json.Str(info, "sid")) +
                    "&role=viewer&token=" + Uri.EscapeDataString(Json.Str(info, "token")));
                // The first relay message is only waited for; null means the socket closed before
                // the remote was there.
                if (await sock.Receive() == null) throw new ViewerException("The remote computer did not answer.");

                await sock.SendJson(Json.Obj("t", "hello", "v", 1, "pub", Convert.ToBase64String(pub),
                    "nonce", Convert.ToBase64String(nonce), "name", Environment.UserName));
                var incoming = await sock.Receive();
                // Only a text frame is parsed; anything else, or a reply whose type is not
                // "hello", ends the attempt with an error.
                _hello = incoming != null && incoming.Text ? Json.Parse(incoming.AsText()) : null;
                if (_hello == null || Json.Str(_hello, "t") != "hello") throw new ViewerException("The remote computer did not answer.");

                byte[] devicePub = Convert.FromBase64String(Json.Str(_hello, "pub"));
                byte[] deviceNonce = Convert.FromBase64String(Json.Str(_hello, "nonce"));
                // Both sides' public keys and nonces go into the key derivation along with the
                // shared secret, giving one key for each direction and the transcript.
                var keys = SessionKeys.Derive(dh.DeriveSecret(devicePub), pub, devicePub, nonce, deviceNonce);
                _transcript = keys.Transcript;
                // The keys are set before any encrypted packet is read or sent.
                _ch.SetKeys(keys.ViewerToDevice, keys.DeviceToViewer);
            }

            string name = Json.Str(_hello, "name", FormatId(_deviceId));
            Ui(delegate { Text = name + " - Brivaza"; });

            if (Json.Str(_hello, "auth") == "password")
            {
                // A password passed in at construction, or the one accepted before a reconnect, is
                // sent at once and then cleared, so a wrong one leads to the prompt next time.
                if (_password != null) { SendAuth(_password); _password = null; }
                else Ui(delegate { Gate(name, Json.Bool(_hello, "totp", false)
                    ? "Enter the password, and below it the 6-digit code from the authenticator app."
                    : "Enter the password shown on the remote computer.", "password"); });
            }
            else
            {
                Ui(delegate { Gate(name, "Waiting for the remote user to allow the connection...", "busy"); });
                // Without a password mode the auth message is sent empty, and the remote user has
                // to accept it.
                SendAuth(null);
            }

            // Each packet's first byte names its kind; kinds not listed here are ignored.
            for (;;)
            {
                var b = await _ch.Receive();
                if (b == null) break;
                if (b[0] == SecureChannel.TypeVideo) OnVideo(b);
                else if (b[0] == SecureChannel.TypeFile)
                {
                    // A file chunk needs at least 13 bytes; its id in bytes 1 to 4 says whether it
                    // belongs to a clipboard transfer or the file window.
                    if (b.Length >= 13 && ClipFiles.Mine((b[1] << 24) | (b[2] << 16) | (b[3] << 8) | b[4]))
                    { var cf = _clipFiles; if (cf != null) cf.OnChunk(b); }     // the chunk's id tells which feature it is for
                    else { var f = _filesForm; if (f != null) f.OnChunk(b); }
                }
                else if (b[0] == TunnelWire.Type)
                {
                    // Ids marked as reverse go to the reverse host, all others to the forward
                    // tunnels.
                    if (b.Length >= 5 && TunnelWire.IsReverse(TunnelWire.Id(b))) { var r = _revHost; if (r != null) r.OnData(b); }
                    else { var t = _tunnelClient; if (t != null) t.OnData(b); }
                }
                else if (b[0] == RemotePrinter.PacketType) OnPrintData(b);
                else if (b[0] == SecureChannel.TypeAudio) { var p = _player; if (p != null && _soundOn) p.Play(b); }
                else if (b[0] == SecureChannel.TypeJson)
                {
                    var d = Json.Parse(Encoding.UTF8.GetString(b, 1, b.Length - 1));
                    // A message that ends the session makes Run return false, so the reconnect
                    // loop stops.
                    if (d != null && !OnMessage(d)) return false;
                }
            }
            if (_closing) return false;
            // A close reason marking a deliberate end is final and does not lead to a reconnect.
            if (_relay != null && Socket.EndedOnPurpose(_relay.CloseReason))
            {
                // An administrator ended it: a reconnect would only start another session.
                Ended("This session was ended by an administrator.");
                return false;
            }
            // A break after sign-in means reconnect; a close before sign-in ends the session.
            if (_authenticated) return true;          // the line broke: reconnect
            Ended("The connection was closed.");
            return false;
        }

        /// <summary>
        /// In password mode the password is stretched with PBKDF2 using the device's salt and
        /// iteration count, with HostManager.Iterations as the fallback, and the proof is an HMAC
        /// of the transcript under that key, so the password itself is never sent.
        /// </summary>
        private void SendAuth(string password, string code = null)
        {
            var auth = Json.Obj("k", "auth");
            if (Json.Str(_hello, "auth") == "password")
            {
                // Remembered so auth-ok can mark it as the good password for reconnects.
                _sentPassword = password;
                byte[] key = Crypto.Pbkdf2(password ?? "", Convert.FromBase64String(Json.Str(_hello, "salt")),
                    Json.Int(_hello, "iter", HostManager.Iterations));
                auth["proof"] = Convert.ToBase64String(Crypto.Hmac(key, _transcript));
                // The code is added only when one was typed.
                if (!string.IsNullOrEmpty(code)) auth["totp"] = code;
            }
            // Goes straight to the channel because Send would drop it before auth.
            _ch.SendJson(auth);
        }

        /// <summary>
        /// Runs on the receive thread, so window work goes through Ui; returning false ends the
        /// session with no reconnect.
        /// </summary>
        private bool OnMessage(Dictionary<string, object> d)
        {
            string k = Json.Str(d, "k", "");
            if (k.StartsWith("up-") || k.StartsWith("down-"))
            {
                // up- and down- answers for a clipboard transfer id stop here; all others fall
                // through to the file window check further down.
                if (ClipFiles.Mine(Json.Int(d, "id")))
                { var cf = _clipFiles; if (cf != null) cf.OnMessage(d); return true; }     // an answer for a clipboard transfer, not for the file browser
            }
            if (k == "clip-img")
            {
                if (Can("session.clipboard")) try
                {
                    string b64 = Json.Str(d, "png", "");
                    // Base64 turns every 3 bytes into 4 characters, so the cap is the image limit
                    // times 4/3 plus 8: a limit of 3,000 bytes allows 4,008 characters.
                    if (b64.Length > 0 && b64.Length <= ClipFiles.MaxImageBytes * 4L / 3 + 8)   // base64 of at most 5 MiB
                    {
                        string header = ClipFiles.SetImage(Convert.FromBase64String(b64));
                        // A picture the local clipboard did not take is not announced.
                        if (header != null)
                        {
                            _lastImageSent = header;        // so copying the same picture again is not bounced back to them
                            Ui(delegate { Flash("A picture from the remote clipboard is ready to paste."); });
                        }
                    }
                }
                catch { }
                return true;
            }
            if (k == "clip-files")
            {
                var cf = _clipFiles;
                if (cf != null && Can("session.clipboard") && Can("session.files"))
                    Task.Run(() => cf.Fetch(d));            // a copied folder can be many megabytes: never on the UI thread
                return true;
            }
            if (k.StartsWith("fs-") || k.StartsWith("up-") || k.StartsWith("down-"))
            {
                var f = _filesForm;
                if (f != null) f.OnMessage(d);
                return true;
            }
            if (k == "tun-open" || k == "tun-close")
            {
                // Only reverse tunnel ids are checked here; forward ones fall through to the
                // tunnel client below.
                if (TunnelWire.IsReverse(Json.Int(d, "id", 0)))
                {
                    // The key is "host:port", as built when the user set the reverse tunnel up.
                    bool allowed; lock (_revAllowed) allowed = _revAllowed.Contains(Json.Str(d, "host", "") + ":" + Json.Int(d, "port", 0));
                    if (k == "tun-open" && !allowed)
                    { Send(Json.Obj("k", "tun-ready", "id", Json.Int(d, "id", 0), "error", "Not a target that was set up")); return true; }
                    // The reverse host is created on the first allowed open, bound to the channel
                    // of that moment; Teardown disposes it.
                    if (_revHost == null) _revHost = new TunnelHost(_ch, delegate { });
                    _revHost.Handle(d);
                    return true;
                }
            }
            // The result goes to the ports window when it is open; otherwise only an error is
            // shown.
            if (k == "rtun-r")
            {
                int port = Json.Int(d, "port", 0);
                string target = Json.Str(d, "target"), err = Json.Str(d, "error");
                Ui(delegate
                {
                    var f = _tunnelsForm;
                    if (f != null && !f.IsDisposed) f.ReverseResult(port, target, err);
                    else if (err != null) Flash(err);
                });
                return true;
            }
            // A tun-close for a forward id reaches this point because the reverse check above
            // returns only for reverse ids.
            if (k == "tun-ready" || k == "tun-close")
            {
                var t = _tunnelClient;
                if (t != null) t.OnMessage(d);
                return true;
            }
            if (k.StartsWith("sh-") || k.StartsWith("ps-") || k.StartsWith("svc-"))
            {
                var t = _toolsForm;
                if (t != null) t.OnMessage(d);
                return true;
            }
            if (k == "sessions")
            {
                var list = new List<Dictionary<string, object>>();
                object raw;
                // Entries that are not JSON objects are skipped; a missing list gives an empty
                // one.
                if (d.TryGetValue("list", out raw) && raw is System.Collections.IEnumerable) foreach (object o in (System.Collections.IEnumerable)raw) { var e = o as Dictionary<string, object>; if (e != null) list.Add(e); }
                _winSessions = list;
                _winSessionsSwitch = Json.Bool(d, "canSwitch", false);
                string err = Json.Str(d, "error");
                if (!string.IsNullOrEmpty(err)) Ui(delegate { Flash(err); });
                return true;
            }
            if (k == "run-admin-r")
            {
                string err = Json.Str(d, "error"), f = Json.Str(d, "file", "");
                Ui(delegate { Flash(err ?? ("Started as administrator: " + f)); });
                return true;
            }
            if (k == "modes")
            {
                var list = new List<Size>();
                object raw, cur;
                // Each entry must be a list of exactly two numbers: [1920, 1080] becomes a 1920 x
                // 1080 size, and any other count is skipped.
                if (d.TryGetValue("list", out raw) && raw is System.Collections.IEnumerable)
                {
                    foreach (object o in (System.Collections.IEnumerable)raw)
                    {
                        var pair = o as System.Collections.IEnumerable;
                        if (pair == null) continue;
                        var nums = new List<int>();
                        foreach (object x in pair) nums.Add(Convert.ToInt32(x));
                        if (nums.Count == 2) list.Add(new Size(nums[0], nums[1]));
                    }
                }
                _modes = list;
                _modesChanged = Json.Bool(d, "changed", false);
                _modesScreen = Json.Int(d, "screen", 0);
                // The current size is cleared first, so a reply without one shows no size in the
                // menu.
                _modeNow = Size.Empty;
                if (d.TryGetValue("current", out cur) && cur is System.Collections.IEnumerable)
                {
                    var nums = new List<int>();
                    foreach (object x in (System.Collections.IEnumerable)cur) nums.Add(Convert.ToInt32(x));
                    if (nums.Count == 2) _modeNow = new Size(nums[0], nums[1]);
                }
                string err = Json.Str(d, "error");
                // An error is shown only when the user changed the resolution from the menu; the
                // flag is cleared after every reply, so a plain list request stays quiet.
                if (!string.IsNullOrEmpty(err) && _modesAsked) Ui(delegate { Flash(err); });
                _modesAsked = false;
                return true;
            }
            if (k == "state")
            {
                _awake = Json.Bool(d, "awake", false);
                _blockInput = Json.Bool(d, "blockInput", false);
                _privacy = Json.Bool(d, "privacy", false);
                string err = Json.Str(d, "error");
                // The notice joins every flag that is on, such as "Kept awake · Privacy screen
                // on"; with none on the text is empty and "Back to normal" is shown.
                string text = err ?? string.Join(" · ", new[]
                {
                    _awake ? "Kept awake" : null,
                    _blockInput ? "Remote keyboard and mouse blocked" : null,
                    _privacy ? "Privacy screen on" : null
                }.Where(x => x != null));
                Ui(delegate { Flash(text.Length == 0 ? "Back to normal" : text); });
                return true;
            }
            // The printer flag follows the remote's state, so the More menu item sends the
            // opposite value.
            if (k == "print-state") { _printing = Json.Bool(d, "on", false); string err = Json.Str(d, "error"); Ui(delegate { Flash(err ?? (_printing ? "Remote printer is on: print to \"Brivaza Printer\" on the remote computer." : "Remote printer is off.")); }); return true; }
            // A job starts a new buffer only while printing is on and allowed; its id must match
            // the chunks that follow.
            if (k == "print-job") { if (!_printing || !Can("session.print")) return true; _printId = Json.Int(d, "id", 0); _printName = Json.Str(d, "name", "Print.pdf"); _printData = new MemoryStream(); return true; }
            if (k == "print-end") { FinishPrint(); return true; }
            if (k == "audio-info")
            {
                string err = Json.Str(d, "error");
                if (err == null && _soundOn)
                {
                    // The player is made on the first info while sound is on; when the format
                    // cannot be used, the remote is told to stop and sound is turned off here too.
                    var p = _player ?? (_player = new AudioPlayer());
                    if (!p.Configure(Json.Int(d, "rate", 0), Json.Int(d, "channels", 0)))
                    { err = p.Error; Send(Json.Obj("k", "audio", "on", false)); }
                }
                if (err != null) Ui(delegate { SetSound(false); Flash(err); });
                return true;
            }
            if (k == "power-r")
            {
                string err = Json.Str(d, "error");
                // A successful restart stretches the reconnect window to five minutes from now.
                if (err == null && Json.Str(d, "action", null) == "restart")
                    _retryUntil = DateTime.UtcNow.AddMinutes(5);
                Ui(delegate { Flash(err ?? (Json.Str(d, "action", null) == "restart"
                    ? "The computer is restarting. This window reconnects by itself when it is back." : "Done.")); });
                return true;
            }
            if (k == "auth-ok")
            {
                _authenticated = true;
                // The password sent last is the one that worked; it is null without password auth.
                _goodPassword = _sentPassword;
                // A direct link is tried only when the server gave a port, the remote lists "p2p"
                // and an environment variable does not turn it off.
                if (_p2pPort > 0 && Json.Strings(d, "features").Contains("p2p") && Environment.GetEnvironmentVariable("BRIVAZA_NO_P2P") != "1")
                {
                    var ch = _ch;
                    int port = _p2pPort;
                    // Discovery can block, so it runs on a task; a failure leaves the session on
                    // the relay.
                    Task.Run(delegate
                    {
                        try
                        {
                            var link = ch.NewDirect();
                            ch.AttachDirect(link);            // attached before the candidates are sent, so an early answer from the other side is not lost
                            link.Discover(new Uri(_settings.Server).Host, port, 1000);
                            _directLink = link;
                            ch.SendJson(Json.Obj("k", "p2p", "c", link.Candidates()));
                        }
                        catch (Exception e) { Log.Info("direct: " + e.Message); }
                    });
                }
                var features = Json.Strings(d, "features");
                // A missing or null "perms" makes _perms null and allows everything; a list, even
                // an empty one, limits the session to what it names.
                _perms = d.ContainsKey("perms") && d["perms"] != null ? new HashSet<string>(Json.Strings(d, "perms")) : null;
                bool files = Can("session.files") && features.Contains("files");
                // Switching sides and listing sign-ins are turned off in a meeting; resolution
                // changes are also off backstage.
                _canSwitch = features.Contains("switch") && !Json.Bool(d, "meeting", false);
                _canRunAdmin = features.Contains("runadmin");
                _canClipImage = features.Contains("clipimg");
                // Saved forwards are restored at once only when this device has some.
                if (Can("session.tunnel") && features.Contains("tunnels") && _settings.SavedForwards.ContainsKey(_deviceId))
                    EnsureTunnels();
                if (features.Contains("sessions") && !Json.Bool(d, "meeting", false)) Send(Json.Obj("k", "sessions"));
                _canResolution = features.Contains("resolution") && !Json.Bool(d, "meeting", false) && !Json.Bool(d, "backstage", false);
                if (_canResolution && Can("session.control")) Send(Json.Obj("k", "modes", "screen", Json.Int(d, "screen", 0)));
                // An environment variable set to "1" makes the viewer offer a switch right after
                // connecting.
                if (Environment.GetEnvironmentVariable("BRIVAZA_TEST_SWITCH_OFFER") == "1" && _canSwitch && HostManager.Current != null)
                    Send(Json.Obj("k", "switch", "id", _settings.DeviceId, "pass", HostManager.Current.NewSwitchPassword()));
                if (features.Contains("clipfiles"))
                    _clipFiles = new ClipFiles(_ch, text => Ui(delegate { Flash(text); }), paths => ClipFiles.SetClipboard(paths));
                Ui(delegate
                {
                    _gate.Visible = false;
                    _barOn = true;
                    ApplyBar();
                    // The hook goes in only when this window is active or holds focus; InstallHook
                    // does nothing when one is already installed.
                    if (ActiveForm == this || ContainsFocus) { InstallHook(); _canvas.Focus(); }
                    _filesButton.Visible = files;
                    _portsButton.Visible = Can("session.tunnel") && features.Contains("tunnels");
                    _toolsButton.Visible = features.Contains("tools") && (Can("session.shell") || Can("session.sysinfo"));
                    _moreButton.Visible = features.Contains("controls") && (Can("session.control") || Can("session.privacy") || Can("session.power"));
                    _soundButton.Visible = !Json.Bool(d, "backstage", false) && Can("session.audio") && features.Contains("audio");
                    _canPrint = Can("session.print") && features.Contains("print");
                    // Sound is turned on here when the window was asked to connect with sound and
                    // the remote allows it.
                    if (SoundOnConnect && _soundButton.Visible && !_soundOn) ToggleSound();
                    FillScreens(d);
                    _canvas.Focus();
                    if (ContainsFocus) InstallHook();
                    if (files && OpenFilesOnConnect) ShowFiles();
                    if (OpenToolsOnConnect) ShowTools();
                });
                return true;
            }
            if (k == "auth-fail")
            {
                string reason = Json.Str(d, "reason", "");
                string text = reason == "password" ? "That password is not correct."
                    : reason == "totp" ? "The 6-digit code is missing or not correct."
                    : reason == "locked" ? "Too many wrong passwords. The remote computer is locked for a few minutes."
                    : reason == "denied" ? "The remote user did not allow the connection."
                    : "Access was refused.";
                // With retry the session stays open and the password prompt returns with the
                // reason; without it the session ends.
                if (Json.Bool(d, "retry", false))
                {
                    Ui(delegate { Gate(Text.Replace(" - Brivaza", ""), "Enter the password shown on the remote computer.", "password", text); });
                    return true;
                }
                Ended(text);
                return false;
            }
            if (k == "bye")
            {
                string reason = Json.Str(d, "reason");
                // An empty reason gives the general message.
                Ended(string.IsNullOrEmpty(reason) ? "The remote computer ended the session." : "Session ended: " + reason);
                return false;
            }
            // The remote's candidates start the direct link when one was set up.
            if (k == "p2p") { var link = _directLink; if (link != null) link.Start(Json.Strings(d, "c")); }
            if (k == "screens" && _canResolution) Send(Json.Obj("k", "modes", "screen", Json.Int(d, "screen", 0)));
            if (k == "screens") Ui(delegate { FillScreens(d); });
            if (k == "cursor") Ui(delegate { SetRemoteCursor(d); });
            if (k == "notice") { string t = Json.Str(d, "text", ""); Ui(delegate { _canvas.Notice = t; _canvas.Invalidate(); }); }
            // The text is stored as received, so the next push does not send it back, and the
            // clipboard is set on the UI thread.
            if (k == "clip") { string text = Json.Str(d, "text"); if (text != null && Can("session.clipboard")) { _lastClipReceived = text; _lastClipSent = null; Ui(delegate { try { Clipboard.SetText(text); } catch { } }); } }
            // A chat line opens the chat window if it is closed.
            if (k == "chat") { string from = Json.Str(d, "from", "Remote user"), t = Json.Str(d, "text", ""); Ui(delegate { EnsureChat(); _chat.AddLine(from, t); }); }
            // Kinds not handled keep the session open.
            return true;
        }

        private void FillScreens(Dictionary<string, object> d)
        {
            // Two monitors give three items, the second marked " (main)" if primary and an "All
            // monitors" item with id -1; one monitor leaves the list hidden.
            _fillingScreens = true;
            _screens.Items.Clear();
            object raw;
            int current = Json.Int(d, "screen");
            if (d.TryGetValue("screens", out raw) && raw is System.Collections.IEnumerable)
            {
                foreach (object o in (System.Collections.IEnumerable)raw)
                {
                    var e = o as Dictionary<string, object>;
                    if (e != null) _screens.Items.Add(new ScreenItem { Id = Json.Int(e, "id"), Text = Json.Str(e, "name") + (Json.Bool(e, "primary", false) ? " (main)" : "") + "  " + Json.Int(e, "w") + "x" + Json.Int(e, "h") });
                }
            }
            if (_screens.Items.Count > 1) _screens.Items.Add(new ScreenItem { Id = -1, Text = "All monitors" });
            // The item whose id matches the remote's "screen" field is selected while the flag
            // still blocks the change handler.
            foreach (ScreenItem item in _screens.Items) if (item.Id == current) _screens.SelectedItem = item;
            _screens.Visible = _screens.Items.Count > 1;
            _fillingScreens = false;
        }

        private sealed class ScreenItem
        {
            /// <summary>
            /// The remote's monitor id; -1 stands for all monitors.
            /// </summary>
            public int Id;
            public string Text;
            public override string ToString() { return Text; }
        }

        private void OnVideo(byte[] m)
        {
            // The header holds a 32-bit big-endian sequence number, two skipped bytes, then 16-bit
            // width, height and rectangle count: bytes 0x07 0x80 give 1920.
            int i = 1;
            int seq = (m[i] << 24) | (m[i + 1] << 16) | (m[i + 2] << 8) | m[i + 3];
            i += 6;
            int width = (m[i] << 8) | m[i + 1], height = (m[i + 2] << 8) | m[i + 3], count = (m[i + 4] << 8) | m[i + 5];
            i += 6;

            Rectangle dirty = Rectangle.Empty;
            lock (_frameLock)
            {
                // A size change gives a new bitmap and marks the whole frame as changed.
                if (_frame == null || _frame.Width != width || _frame.Height != height)
                {
                    if (_frame != null) _frame.Dispose();
                    _frame = new Bitmap(width, height, PixelFormat.Format32bppRgb);
                    dirty = new Rectangle(0, 0, width, height);
                }
                using (var g = Graphics.FromImage(_frame))
                {
                    // SourceCopy makes each piece replace the pixels under it instead of blending
                    // with them.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    for (int n = 0; n < count; n++)
                    {
                        // Each piece has 16-bit x, y, width and height, one skipped byte and a
                        // 32-bit length, then that many bytes of encoded image.
                        int x = (m[i] << 8) | m[i + 1], y = (m[i + 2] << 8) | m[i + 3], rw = (m[i + 4] << 8) | m[i + 5], rh = (m[i + 6] << 8) | m[i + 7];
                        i += 9;
                        int len = (m[i] << 24) | (m[i + 1] << 16) | (m[i + 2] << 8) | m[i + 3];
                        i += 4;
                        using (var ms = new MemoryStream(m, i, len, false))
                        using (var img = Image.FromStream(ms, false, false))
                        {
                            g.SetClip(new Rectangle(x, y, rw, rh));      // Mono's SourceCopy clears everything outside an unclipped draw
                            g.DrawImage(img, new Rectangle(x, y, rw, rh));
                        }
                        i += len;
                        var rectSeen = new Rectangle(x, y, rw, rh);
                        // The changed area grows to the union of every piece, so one repaint
                        // covers them all.
                        dirty = dirty.IsEmpty ? rectSeen : Rectangle.Union(dirty, rectSeen);
                    }
                }
            }
            // The sequence number is acknowledged after the frame has been applied.
            _ch.SendJson(Json.Obj("k", "ack", "seq", seq));
            System.Threading.Interlocked.Increment(ref _frames);
            // Only the changed area is repainted, on the UI thread.
            Ui(delegate { _canvas.InvalidateRemote(dirty); });
        }

        internal Size RemoteSize
        {
            // Empty before the first frame; Canvas then draws nothing and maps the mouse to no
            // point.
            get { lock (_frameLock) return _frame == null ? Size.Empty : _frame.Size; }
        }

        internal void PaintFrame(Graphics g, Rectangle dest, Rectangle clip)
        {
            // Called from Canvas.OnPaint; the lock stops OnVideo from replacing or drawing into
            // the bitmap in the middle of a paint.
            lock (_frameLock)
            {
                if (_frame == null) return;
                // When the window shows the frame one-to-one, take every pixel as it is so text stays sharp.
                g.InterpolationMode = dest.Width == _frame.Width ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                // Half pixel offset keeps scaled pixels lined up with their source.
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.SetClip(clip);                // nothing is drawn outside whatever just changed
                g.DrawImage(_frame, dest);
                g.ResetClip();
            }
        }

        private void SaveScreenshot()
        {
            // The suggested name carries the local time to the second.
            using (var dialogue = new SaveFileDialog { Filter = "PNG image|*.png", FileName = "screen-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png" })
            {
                if (dialogue.ShowDialog(this) != DialogResult.OK) return;
                // Nothing is saved before the first frame arrives.
                lock (_frameLock) if (_frame != null) _frame.Save(dialogue.FileName, ImageFormat.Png);
            }
        }

        private void UpdateStats()
        {
            // The rate uses the real time since the last update: 250,000 bytes in 1.0 second is
            // 2,000 kbit/s, shown as "2.0 Mbit/s"; 45 frames in 1.5 seconds show as 30 fps.
            if (!_authenticated || _ch == null) return;
            double seconds = (DateTime.UtcNow - _lastStat).TotalSeconds;
            if (seconds <= 0) return;
            long bytes = _ch.BytesReceived;
            double kbit = (bytes - _lastBytes) * 8.0 / 1000 / seconds;
            // The frame count is read and zeroed in one step, so frames counted meanwhile are not
            // lost.
            int fps = System.Threading.Interlocked.Exchange(ref _frames, 0);
            // "direct" is added while the channel uses a direct link instead of the relay.
            _stats.Text = Math.Round(fps / seconds) + " fps  " + (kbit >= 1000 ? ((kbit / 1000).ToString("0.0") + " Mbit/s") : Math.Round(kbit) + " kbit/s") + (_ch != null && _ch.Direct ? "  direct" : "");
            _lastBytes = bytes;
            _lastStat = DateTime.UtcNow;
        }

        // ---------- Cursor ----------

        private void SetRemoteCursor(Dictionary<string, object> d)
        {
            // The picture becomes an icon, whose ICONINFO gets the cursor flag and the remote's
            // hotspot before a cursor is made from it; GetIconInfo gives out copies of the mask
            // and color bitmaps, which have to be deleted here.
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(Json.Str(d, "png", ""))))
                using (var bm = new Bitmap(ms))
                {
                    IntPtr icon = bm.GetHicon();
                    ICONINFO info;
                    GetIconInfo(icon, out info);
                    info.fIcon = false;
                    info.xHotspot = Json.Int(d, "hx");
                    info.yHotspot = Json.Int(d, "hy");
                    IntPtr cursor = CreateIconIndirect(ref info);
                    Native.DeleteObject(info.hbmMask);
                    Native.DeleteObject(info.hbmColor);
                    DestroyIcon(icon);
                    // The old cursor is disposed and its handle destroyed only after the new one
                    // is on the canvas.
                    Cursor previous = _remoteCursor;
                    _remoteCursor = new Cursor(cursor);
                    _canvas.Cursor = _remoteCursor;
                    if (previous != null) { IntPtr h = previous.Handle; previous.Dispose(); DestroyIcon(h); }
                }
            }
            catch { _canvas.Cursor = Cursors.Default; }   // a shape this machine does not have simply means the default
        }

        // ---------- Clipboard ----------

        /// <summary>Copies this computer's clipboard over: copied files, a picture or text.</summary>
        private void PushClipboard(bool force)
        {
            // Copied files come first, then a picture only when no text is on the clipboard, then
            // text; a forced push skips the duplicate checks.
            if (!_authenticated || !Can("session.clipboard")) return;
            try
            {
                // Mono says a file list is there for plain text too, then gives null for it.
                if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() != null && _clipFiles != null && Can("session.files"))
                {
                    var paths = Clipboard.GetFileDropList().Cast<string>().ToArray();
                    string key = string.Join("|", paths);
                    if (paths.Length == 0 || paths[0].StartsWith(ClipFiles.Root, StringComparison.OrdinalIgnoreCase)) return;   // what the other side wrote in this same folder is not copied back
                    if (!force && key == _lastFilesSent || _clipFiles.Busy) return;           // the same one again is not sent again
                    var cf = _clipFiles;
                    // Expanding folders walks the disk, so it runs on a task.
                    Task.Run(async delegate
                    {
                        long total;
                        var all = ClipFiles.Expand(paths, out total);
                        // An automatic push stops at more than 50 files or a total over the auto
                        // limit and only tells the user; a forced push sends any size.
                        if (!force && (total > ClipFiles.AutoSendLimit || all.Count > 50))
                        {
                            Ui(delegate { Flash(all.Count + " copied files are not sent by themselves (too large). Press \"Send clipboard\" to send them."); });
                            return;
                        }
                        // The list is remembered before sending, so the same copy is not sent
                        // twice.
                        _lastFilesSent = key;
                        await cf.Send(paths);
                    });
                    return;
                }
                else if (_canClipImage && !Clipboard.ContainsText() && Clipboard.ContainsImage())
                {
                    string header;
                    byte[] png = ClipFiles.ReadImage(out header);
                    // When no picture data comes back, a forced push says the picture is too
                    // large; an automatic one stays quiet.
                    if (png == null) { if (force) Flash("The picture on the clipboard is too large to send."); return; }
                    if (!force && header == _lastImageSent) return;
                    _lastImageSent = header;
                    Send(Json.Obj("k", "clip-img", "png", Convert.ToBase64String(png)));
                    if (force) Flash("The picture was sent to the remote clipboard.");
                    return;
                }
                if (!Clipboard.ContainsText()) return;
                string text = Clipboard.GetText();
                // Text over two million characters is never sent, not even when forced.
                if (text.Length > 2_000_000) return;
                if (!force && (text == _lastClipSent || text == _lastClipReceived)) return;
                _lastClipSent = text; _lastClipReceived = null;     // set before sending, so the clipboard change it causes is not sent again
                Send(Json.Obj("k", "clip", "text", text));
            }
            catch { }
        }

        private void ShowFiles()
        {
            // One file window is reused and made again only after it was closed; it gets the
            // channel and the remote's name.
            if (!_authenticated || !Can("session.files")) return;
            if (_filesForm == null || _filesForm.IsDisposed)
                _filesForm = new FilesForm(_ch, Icon, Text.Replace(" - Brivaza", ""));
            _filesForm.Show();
            _filesForm.Activate();
        }

        private void ShowTools()
        {
            // The tools window opens when either shell or system info is allowed, and learns
            // whether the shell is.
            if (!_authenticated || (!Can("session.shell") && !Can("session.sysinfo"))) return;
            if (_toolsForm == null || _toolsForm.IsDisposed)
                _toolsForm = new ToolsForm(_ch, Icon, Text.Replace(" - Brivaza", ""), Can("session.shell"));
            _toolsForm.Show();
            _toolsForm.Activate();
        }

        private void ShowMoreMenu()
        {
            // The menu is built fresh each time, so check marks and items follow the latest
            // replies and permissions.
            var menu = new ContextMenuStrip();
            // A menu steals the window's active state, and the hiding toolbar hides again the moment it does: the pointer has moved into a menu that belongs to the toolbar.
            menu.Opened += delegate { _menuOpen++; };
            // The count never drops below zero even if Closed comes without Opened.
            menu.Closed += delegate { if (_menuOpen > 0) _menuOpen--; };
            // Each item shows a check mark from the given state and runs its action on click.
            Action<string, bool, Action> addItem = delegate (string text, bool check, Action act)
            {
                var item = new ToolStripMenuItem(text) { Checked = check };
                item.Click += delegate { act(); };
                menu.Items.Add(item);
            };
            // The item asks for the opposite of the current state; the flag itself changes when
            // "print-state" comes back.
            if (_canPrint) addItem("Remote printer (print to me)", _printing, delegate
            { Send(Json.Obj("k", "print", "on", !_printing)); });
            addItem("Keep this window on top", TopMost, delegate { TopMost = !TopMost; });
            // Switching sides needs the local host to be online and to have a device id, because
            // it sends this computer's id and a new switch password.
            if (_canSwitch && HostManager.Current != null && HostManager.Current.Link.Online
                && !string.IsNullOrEmpty(_settings.DeviceId))
                addItem("Switch sides (show them this computer)", false, delegate
                {
                    if (MessageBox.Show(this, "The person at the remote computer will be able to see and control THIS computer, " +
                        "if they accept. You can end it at any time from the Brivaza window.\n\nOffer it?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    Send(Json.Obj("k", "switch", "id", _settings.DeviceId,
                        "pass", HostManager.Current.NewSwitchPassword()));
                    Flash("Waiting for the other side to accept...");
                });

            if (Can("session.control")) addItem("Keep the computer awake", _awake, delegate
            { Send(Json.Obj("k", "awake", "on", !_awake)); });
            // The submenu lists the last "modes" reply; the screen is captured now, so a later
            // reply for another screen does not change what a click sends.
            if (_canResolution && Can("session.control") && _modes.Count > 0)
            {
                var sub = new ToolStripMenuItem("Screen resolution" + (_modeNow.IsEmpty ? "" : " (" + _modeNow.Width + " x " + _modeNow.Height + ")"));
                int screen = _modesScreen;
                foreach (Size m in _modes)
                {
                    var size = m;
                    // Each item keeps its own size for its click, and the current size is checked.
                    var item = new ToolStripMenuItem(m.Width + " x " + m.Height) { Checked = m == _modeNow };
                    item.Click += delegate { _modesAsked = true; Send(Json.Obj("k", "resolution", "screen", screen, "w", size.Width, "h", size.Height)); };
                    sub.DropDownItems.Add(item);
                }
                if (_modesChanged)
                {
                    sub.DropDownItems.Add(new ToolStripSeparator());
                    var back = new ToolStripMenuItem("Back to the original");
                    // Width and height 0 ask the remote to return to its original resolution.
                    back.Click += delegate { _modesAsked = true; Send(Json.Obj("k", "resolution", "screen", screen, "w", 0, "h", 0)); };
                    sub.DropDownItems.Add(back);
                }
                menu.Items.Add(sub);
            }
            if (Can("session.privacy"))
            {
                addItem("Block its keyboard and mouse", _blockInput, delegate
                { Send(Json.Obj("k", "block-input", "on", !_blockInput)); });
                addItem("Privacy screen (hide my work)", _privacy, delegate
                { Send(Json.Obj("k", "privacy", "on", !_privacy)); });
                // Up to eight saved privacy pictures are offered, and only while the privacy
                // screen is off.
                if (!_privacy)
                {
                    foreach (var pic in PrivacyPicker.Saved(_settings).Take(8))
                    {
                        string url = pic.Value;
                        addItem("Privacy screen: " + pic.Key, false, delegate
                        { Send(Json.Obj("k", "privacy", "on", true, "media", url)); });
                    }
                    addItem("Privacy screen with a picture or video...", false, delegate
                    {
                        using (var picker = new PrivacyPicker(_settings, Icon))
                            if (picker.ShowDialog(this) == DialogResult.OK)
                                Send(Json.Obj("k", "privacy", "on", true, "media", picker.ChosenUrl));
                    });
                }
            }
            // Every Windows sign-in on the machine.
            if (_winSessions.Count > 1 && Can("session.control"))
            {
                var sub = new ToolStripMenuItem("Windows sessions");
                foreach (Dictionary<string, object> s in _winSessions)
                {
                    int sid = Json.Int(s, "id", 0);
                    string who = string.IsNullOrEmpty(Json.Str(s, "user", null)) ? "sign-in screen" : Json.Str(s, "user", null);
                    var item = new ToolStripMenuItem(who + "  (" + (Json.Str(s, "station", "").Length > 0 ? Json.Str(s, "station", null) + ", " : "") + Json.Str(s, "state", null) + ")")
                    { Checked = Json.Bool(s, "current", false), Enabled = _winSessionsSwitch && !Json.Bool(s, "current", false) };
                    item.Click += delegate { Send(Json.Obj("k", "session-switch", "id", sid)); };
                    sub.DropDownItems.Add(item);
                }
                if (!_winSessionsSwitch) sub.DropDownItems.Add(new ToolStripMenuItem("Switching needs unattended access") { Enabled = false });
                menu.Items.Add(sub);
            }
            // The prompt starts with the last command run, or "cmd" the first time; a blank answer
            // sends nothing.
            if (_canRunAdmin && Can("session.shell") && Can("session.control"))
                addItem("Run a program as administrator...", false, delegate
                {
                    string line = Prompt.Ask(this, Text, "Program to start on the remote computer with administrator rights "
                        + "(for example cmd, appwiz.cpl or the full path of an installer). Windows asks the person there to allow it; "
                        + "if an administrator's password is needed they type it themselves and you do not see it.", _lastAdminRun ?? "cmd");
                    if (string.IsNullOrWhiteSpace(line)) return;
                    _lastAdminRun = line.Trim();
                    string[] split = SplitCommand(_lastAdminRun);
                    Send(Json.Obj("k", "run-admin", "file", split[0], "args", split[1]));
                });
            if (Can("session.power"))
            {
                menu.Items.Add(new ToolStripSeparator());
                addItem("Lock the computer", false, delegate { Send(Json.Obj("k", "power", "action", "lock")); });
                addItem("Sign the user out", false, delegate
                {
                    if (MessageBox.Show(this, "Sign the user out of the remote computer? Their unsaved work is lost.",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        Send(Json.Obj("k", "power", "action", "logoff"));
                });
                addItem("Restart the computer", false, delegate
                {
                    if (MessageBox.Show(this, "Restart the remote computer now? Unsaved work on it is lost.",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        Send(Json.Obj("k", "power", "action", "restart"));
                });
            }
            // The menu opens under the More button only when at least one item was added.
            if (menu.Items.Count > 0) menu.Show(_moreButton, new Point(0, _moreButton.Height));
        }

        private Action Shortcut(int vk)
        {
            // Virtual key codes for letters equal their uppercase character codes, so 0x46 is F;
            // the hook calls this only while Ctrl, Alt and Shift are held, and null lets the key
            // go to the remote.
            if (vk == 0x46) return ToggleFullscreen;                                    // F
            if (vk == 0x43) return () => EnsureChat();                                  // C
            if (vk == 0x53) return SaveScreenshot;                                      // S
            if (vk == 0x44) return () => Send(Json.Obj("k", "cad"));                    // D
            if (vk == 0x4B) return delegate
            {
                try { if (Clipboard.ContainsText()) Send(Json.Obj("k", "text", "s", Clipboard.GetText())); } catch { }
            };                                                                            // K
            if (vk == 0x4C) return ShowFiles;                                             // L
            // Unlike the pin button, this does not save the choice.
            if (vk == 0x54) return delegate { _barAuto = !_barAuto; _barPeek = false; ApplyBar(); };  // T
            if (vk == 0x56) return delegate { PushClipboard(true); };                   // V
            return null;
        }

        /// <summary>Splits a typed line into a program and its parameters, so a path with spaces can be written in quotes.</summary>
        private static string[] SplitCommand(string line)
        {
            // "\"C:\\Program Files\\x\\setup.exe\" /quiet" gives the path and "/quiet"; "cmd /k
            // dir" gives "cmd" and "/k dir"; "cmd" gives "cmd" and "". An opening quote with no
            // closing one falls back to the space split and keeps the quote.
            line = line.Trim();
            if (line.StartsWith("\""))
            {
                int close = line.IndexOf('"', 1);
                if (close > 0) return new[] { line.Substring(1, close - 1), line.Substring(close + 1).Trim() };
            }
            int space = line.IndexOf(' ');
            return space >= 0 ? new[] { line.Substring(0, space), line.Substring(space + 1).Trim() } : new[] { line, "" };
        }

        private async void Flash(string text)
        {
            // Must run on the UI thread, which is why other threads call it through Ui.
            _canvas.Notice = text;
            _canvas.Invalidate();
            await Task.Delay(3000);
            // After three seconds the notice is cleared only if no newer one has replaced it.
            if (!IsDisposed && _canvas.Notice == text) { _canvas.Notice = null; _canvas.Invalidate(); }
        }

        private void EnsureTunnels()
        {
            // One tunnel client per session; Teardown disposes it, so the next session restores
            // the saved rules again.
            if (_tunnelClient != null) return;
            _tunnelClient = new TunnelClient(_ch, 0);
            // Rules this PC used for this device come back instead of being set up from zero every time.
            string saved;
            if (_settings.SavedForwards.TryGetValue(_deviceId, out saved))
                foreach (string line in saved.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] rule = line.Split('|');
                    int port, target;
                    if (rule.Length == 3 && int.TryParse(rule[0], out port) && int.TryParse(rule[2], out target))
                        try { _tunnelClient.Add(port, rule[1], target); } catch { }
                }
            // Each change rebuilds the same string from the current forwards; the settings are
            // saved only when it differs, and an empty list removes the device's entry.
            _tunnelClient.Changed += delegate
            {
                try
                {
                    string now;
                    // The forward list is locked while it is read.
                    lock (_tunnelClient.Forwards)
                        now = string.Join(";", _tunnelClient.Forwards.Select(
                            f => f.LocalPort + "|" + f.Host + "|" + f.Port));
                    string old;
                    _settings.SavedForwards.TryGetValue(_deviceId, out old);
                    if ((old ?? "") == now) return;
                    if (now.Length == 0) _settings.SavedForwards.Remove(_deviceId);
                    else _settings.SavedForwards[_deviceId] = now;
                    _settings.Save(false);
                }
                catch { }
            };
        }

        private void ShowPorts()
        {
            if (!_authenticated || !Can("session.tunnel")) return;
            EnsureTunnels();
            if (_tunnelsForm == null || _tunnelsForm.IsDisposed)
            {
                _tunnelsForm = new TunnelsForm(_tunnelClient, Icon, Text.Replace(" - Brivaza", ""));
                // A negative port asks to remove that reverse port, so -9000 removes 9000;
                // otherwise the target is allowed first and then requested, so the remote's open
                // for it is accepted.
                _tunnelsForm.ReverseAsked = (port, host, hport) =>
                {
                    if (port < 0) Send(Json.Obj("k", "rtun-remove", "port", -port));
                    else { lock (_revAllowed) _revAllowed.Add(host + ":" + hport); Send(Json.Obj("k", "rtun-add", "port", port, "host", host, "hport", hport)); }
                };
            }
            _tunnelsForm.Show();
            _tunnelsForm.Activate();
        }

        private void EnsureChat()
        {
            // One chat window is reused, made again only after it was closed; each line typed is
            // sent as a "chat" message.
            if (_chat == null || _chat.IsDisposed)
                _chat = new ChatForm(Icon, text => Send(Json.Obj("k", "chat", "text", text)));
            _chat.Show();
            _chat.Activate();
        }

        // ---------- Fullscreen and input ----------

        private void ToggleFullscreen()
        {
            // Going fullscreen removes the border and passes through Normal before Maximized, so a
            // window that was already maximized maximizes again with no border. The toolbar is put
            // into auto mode for as long as fullscreen lasts and restored to the earlier mode
            // after.
            if (!_fullscreen)
            {
                _restoreState = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
                _barAutoBefore = _barAuto;
                _barAuto = true; _barPeek = false;        // the toolbar comes out when its handle is touched
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = _restoreState;
                _barAuto = _barAutoBefore; _barPeek = false;
            }
            _fullscreen = !_fullscreen;
            ApplyBar();
        }

        /// <summary>
        /// Input goes out only after sign-in, outside view-only and with the control permission.
        /// </summary>
        internal bool InputActive { get { return _authenticated && !_viewOnly && Can("session.control"); } }

        internal void SendMouse(string kind, Point remote, int button = 0, bool down = false, int dx = 0, int dy = 0)
        {
            // "m" sends a move, "mb" a button press or release, and anything else a wheel turn;
            // all carry the remote position.
            if (!InputActive) return;
            if (kind == "m") Send(Json.Obj("k", "m", "x", remote.X, "y", remote.Y));
            else if (kind == "mb") Send(Json.Obj("k", "mb", "b", button, "d", down, "x", remote.X, "y", remote.Y));
            else Send(Json.Obj("k", "mw", "dx", dx, "dy", dy, "x", remote.X, "y", remote.Y));
        }

        private void InstallHook()
        {
            // Installs one hook at most, and only after sign-in; id 13 is the low-level keyboard
            // hook and thread 0 covers the whole desktop.
            if (_hook != IntPtr.Zero || !_authenticated) return;
            _hookProc = HookProc;
            _hook = SetWindowsHookEx(13, _hookProc, GetModuleHandle(null), 0);
        }

        private void RemoveHook()
        {
            if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
        }

        private void ReleaseKeys()
        {
            // The set is copied before the loop, and a release is sent for each held key.
            foreach (string code in new List<string>(_held))
                Send(Json.Obj("k", "key", "code", code, "d", false));
            _held.Clear();
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Keys are taken only when input is allowed, the canvas has focus and the connecting
            // panel is hidden; all others go on to the next hook.
            if (nCode >= 0 && InputActive && _canvas.Focused && !_gate.Visible)
            {
                var info = (KBDLLHOOKSTRUCT)System.Runtime.InteropServices.Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                // Key events carrying the injector's signature pass through untouched.
                if (info.dwExtraInfo != InputInjector.Signature)    // those are our own injected ones, not the user
                {
                    int message = wParam.ToInt32();
                    // 0x0100 and 0x0104 are the key-down and system-key-down messages; every other
                    // message counts as a release.
                    bool down = message == 0x0100 || message == 0x0104;
                    // F11 toggles fullscreen.
                    if (down && info.vkCode == 0x7A) { BeginInvoke((Action)ToggleFullscreen); return (IntPtr)1; }
                    // Ctrl+Alt+Shift plus a shortcut letter runs it here after the hook returns;
                    // held keys are released first and the letter does not reach the remote.
                    if (down && _held.Any(h => h.StartsWith("Control")) && _held.Any(h => h.StartsWith("Alt")) && _held.Any(h => h.StartsWith("Shift")))
                    {
                        var act = Shortcut(info.vkCode);
                        if (act != null) { BeginInvoke((Action)delegate { ReleaseKeys(); act(); }); return (IntPtr)1; }
                    }
                    // Bit 1 of the flags marks an extended key, which tells apart keys that share
                    // a code, such as the two Ctrl keys.
                    string code = InputInjector.CodeFor(info.vkCode, (info.flags & 1) != 0);
                    if (code != null)
                    {
                        if (down) _held.Add(code); else _held.Remove(code);
                        Send(Json.Obj("k", "key", "code", code, "d", down));
                        // Returning 1 keeps the key from this computer, so a combination like
                        // Alt+Tab acts on the remote only.
                        return (IntPtr)1;
                    }
                }
            }
            // Keys with no remote code, or outside the conditions above, are handled by this
            // computer as usual.
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        /// <summary>The part of the window the picture is drawn in, with its mouse.</summary>
        private sealed class Canvas : Control
        {
            /// <summary>
            /// The owner supplies the frame size, the painting and the mouse sending.
            /// </summary>
            private readonly ViewerForm _owner;
            /// <summary>
            /// A short message drawn near the bottom of the picture; null or empty draws nothing.
            /// </summary>
            public string Notice;
            private DateTime _lastMove;

            public Canvas(ViewerForm owner)
            {
                _owner = owner;
                // Double buffering and painting only in WM_PAINT keep the picture from flickering;
                // Selectable lets the canvas take focus, which the hook checks.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = true;
                AllowDrop = false;
            }

            private Rectangle Dest()
            {
                // The frame is shrunk to fit and never enlarged: 1920x1080 in a 1280x720 canvas
                // gives scale 0.667 and fills it, while 800x600 in 1100x662 stays 800x600 at (150,
                // 31).
                Size remote = _owner.RemoteSize;
                if (remote.IsEmpty || Width == 0 || Height == 0) return Rectangle.Empty;
                double scale = Math.Min((double)Width / remote.Width, (double)Height / remote.Height);
                if (scale > 1) scale = 1;                       // never blow it up; center it
                int w = (int)Math.Round(remote.Width * scale), h = (int)Math.Round(remote.Height * scale);
                return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
            }

            public void InvalidateRemote(Rectangle r)
            {
                // A remote area is mapped to canvas pixels and widened by two pixels on each side
                // to cover rounding and scaling spill: at scale 0.5, remote (100, 100, 40, 20)
                // repaints canvas from 48 to 72 across and 48 to 62 down, plus the picture's
                // offset.
                Rectangle dest = Dest();
                Size remote = _owner.RemoteSize;
                // Before there is a picture the whole canvas is repainted.
                if (dest.IsEmpty || remote.IsEmpty) { Invalidate(); return; }
                double sx = (double)dest.Width / remote.Width, sy = (double)dest.Height / remote.Height;
                Invalidate(Rectangle.FromLTRB(dest.X + (int)Math.Floor(r.Left * sx) - 2, dest.Y + (int)Math.Floor(r.Top * sy) - 2,
                    dest.X + (int)Math.Ceiling(r.Right * sx) + 2, dest.Y + (int)Math.Ceiling(r.Bottom * sy) + 2));
            }

            private Point ToRemote(Point p)
            {
                // The reverse of Dest: at scale 0.5 a canvas point 100 pixels into the picture
                // maps to remote pixel 200; points outside it are clamped to the nearest edge
                // pixel.
                Rectangle dest = Dest();
                Size remote = _owner.RemoteSize;
                if (dest.IsEmpty) return Point.Empty;
                int x = (int)Math.Round((p.X - dest.X) * (double)remote.Width / dest.Width);
                int y = (int)Math.Round((p.Y - dest.Y) * (double)remote.Height / dest.Height);
                return new Point(Math.Max(0, Math.Min(remote.Width - 1, x)), Math.Max(0, Math.Min(remote.Height - 1, y)));
            }

            private static int Button(MouseButtons b)
            {
                // Left, middle and right give 0, 1 and 2, the first extra button 3, and anything
                // else 4.
                return b == MouseButtons.Left ? 0 : b == MouseButtons.Middle ? 1 : b == MouseButtons.Right ? 2 : b == MouseButtons.XButton1 ? 3 : 4;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(BackColor);
                Rectangle dest = Dest();
                // Only the part inside the paint's clip is redrawn.
                if (!dest.IsEmpty) _owner.PaintFrame(e.Graphics, dest, e.ClipRectangle);
                if (!string.IsNullOrEmpty(Notice))
                {
                    using (var f = Theme.Ui(10f))
                    using (var back = new SolidBrush(Color.FromArgb(230, 22, 27, 34)))
                    {
                        // PaintFrame leaves SourceCopy on, so it is reset here; otherwise the
                        // notice's translucent box would replace pixels instead of blending over
                        // them.
                        e.Graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                        // The text wraps 80 pixels narrower than the canvas and sits in a padded
                        // box 44 pixels above the bottom edge.
                        SizeF size = e.Graphics.MeasureString(Notice, f, Width - 80);
                        RectangleF box = new RectangleF((Width - size.Width) / 2 - 14, Height - size.Height - 44, size.Width + 28, size.Height + 16);
                        e.Graphics.FillRectangle(back, box);
                        e.Graphics.DrawString(Notice, f, Brushes.White, new RectangleF(box.X + 14, box.Y + 8, size.Width + 2, size.Height + 2));
                    }
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                if ((DateTime.UtcNow - _lastMove).TotalMilliseconds < 15) return;       // at most about 66 moves a second
                _lastMove = DateTime.UtcNow;
                _owner.SendMouse("m", ToRemote(e.Location));
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Pressing a button focuses the canvas so the hook starts sending keys, and
                // captures the mouse so a release outside the canvas still arrives.
                Focus();
                Capture = true;
                _owner.SendMouse("mb", ToRemote(e.Location), Button(e.Button), true);
            }

            protected override void OnMouseUp(MouseEventArgs e) { _owner.SendMouse("mb", ToRemote(e.Location), Button(e.Button), false); }

            /// <summary>
            /// The wheel's delta is sent as it is, 120 for each notch.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { _owner.SendMouse("mw", ToRemote(e.Location), dy: e.Delta); }

            // The arrow keys and Tab reach the control instead of being steered away by dialog navigation.
            protected override bool IsInputKey(Keys keyData) { return true; }
        }

        /// <summary>
        /// The field order and types follow the Win32 ICONINFO layout that GetIconInfo and
        /// CreateIconIndirect fill and read.
        /// </summary>
        private struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        /// <summary>
        /// The signature native code calls for every keyboard event.
        /// </summary>
        private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The field order follows the Win32 KBDLLHOOKSTRUCT layout that the hook's lParam points
        /// to.
        /// </summary>
        private struct KBDLLHOOKSTRUCT
        {
            public int vkCode, scanCode, flags, time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// Its message is shown to the user as it is, while other exceptions get "The connection
        /// failed: " in front.
        /// </summary>
        private sealed class ViewerException : Exception { public ViewerException(string m) : base(m) { } }
    }
}
