/*
 * Entry point of the remote-access program: it reads the command line and the executable's own
 * file name, then runs exactly one mode. Clipboard-helper, service, config, install/uninstall and
 * bench runs do their work and exit, while viewer, helper, headless and normal window runs build
 * the connection objects and keep running. Most setting changes are queued as actions in a list
 * and applied in argument order once the right settings store is loaded, so the same flags work
 * for the per-user store and the service store. The static TeamKey and Updater fields are shared
 * with the rest of the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brivaza
{
    static class Program
    {
        /// <summary>
        /// Set by --team or by an "-o-" part of the executable name, and only when the value is
        /// exactly 20 lowercase hex characters.
        /// </summary>
        public static string TeamKey = null;
        public const string Version = "0.40.2";
        /// <summary>
        /// Assigned once in Main before any UI or headless loop starts, so code reached afterwards
        /// can read it.
        /// </summary>
        public static Updater Updater;
        public const string Brand = "Brivaza";

        /// <summary>
        /// Registers a per-user link scheme under HKCU\Software\Classes whose open command passes
        /// the clicked link to this executable as "%1"; the argument loop in Main then strips the
        /// prefix and reads the ID. If the stored command already names this exact executable path,
        /// it returns early without rewriting the description or icon. Any registry error is only
        /// logged, so startup continues.
        /// </summary>
        static void RegisterLinkHandler()
        {
            try
            {
                string vendor = Brand.ToLowerInvariant();
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + vendor))
                {
                    string cmd = "\"" + Process.GetCurrentProcess().MainModule.FileName + "\" \"%1\"";
                    using (var c = k.CreateSubKey("shell\\open\\command"))
                    {
                        if (c.GetValue("") as string == cmd) { return; }
                        c.SetValue("", cmd);
                    }
                    k.SetValue("", "URL:" + Brand + " remote session");
                    k.SetValue("URL Protocol", "");
                    using (var icon = k.CreateSubKey("DefaultIcon"))
                    {
                        icon.SetValue("", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\",0");
                    }
                }
            }
            catch (Exception e) { Log.Info("link handler: " + e.Message); }
        }

        /// <summary>
        /// Only the exact lowercase words on, 1, true and yes count as true; "ON" or "enabled" give
        /// false.
        /// </summary>
        static bool On(string v) { return v == "on" || v == "1" || v == "true" || v == "yes"; }

        /// <summary>
        /// Single-threaded apartment is required for Windows Forms and the clipboard. The return
        /// value is the process exit code.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Servers refuse connections without TLS 1.2; old .NET 4.x defaults don't offer it.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            // Clipboard helpers run inside another user's session. Keep this before
            // JSON/settings initialization so their startup cost stays minimal.
            if (args.Length == 2 && (args[0] == "--clip-read" || args[0] == "--clip-write")
                && Regex.IsMatch(args[1], @"^Brivaza\.clip\.[0-9a-f]{32}$"))
            {
                // Runs only for exactly two arguments whose name matches the pattern, and returns
                // before settings or logging are touched.
                return args[0] == "--clip-read" ? ClipAgent.Report(args[1]) : ClipAgent.Take(args[1]);
            }
            string server = null;
            string dataDir = null;
            string passwordArg = null;
            string enrollArg = null;
            string importDir = null;
            // Later mode flags overwrite earlier ones; with no mode flag the program runs as a
            // normal window.
            string mode = "window";
            // Deferred edits to the loaded settings, run in the order given, so with
            // "--remove-password x --add-password x pw" the password ends up set.
            var pending = new List<Action<Settings>>();
            string code = null;
            string connectId = null;
            string getIdFile = null;
            string presentIndex = null;
            string shareArg = null;
            string benchOut = null;
            string banner = null;
            string supportRequest = null;
            bool autoUpdate = false;
            bool openFiles = false, openTools = false, openSound = false;
            // Options that take a value check that one follows; when it does not, the flag falls
            // through to the final branch, which ignores it because it is neither a nine-digit ID
            // nor a banner.
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                // On official builds the value is still consumed but discarded.
                if (a == "--server" && i + 1 < args.Length) { var v = args[++i]; if (!BuildInfo.Official) server = v; }
                else if (a == "--data-dir" && i + 1 < args.Length) dataDir = args[++i];
                else if (a == "--set-password" && i + 1 < args.Length) passwordArg = args[++i];
                else if (a == "--add-password" && i + 2 < args.Length)
                {
                    var n = args[++i]; var pw = args[++i];
                    // The salt is read when the action runs, not while parsing, so each caller
                    // creates a salt first if settings have none.
                    pending.Add(s => { var salt = Convert.FromBase64String(s.Salt); s.Passwords[n] = Convert.ToBase64String(Crypto.Pbkdf2(pw, salt, HostManager.Iterations)); });
                }
                else if (a == "--remove-password" && i + 1 < args.Length)
                {
                    var n = args[++i];
                    // The name "main" refers to the fixed password rather than an entry in the
                    // named list.
                    pending.Add(s => { if (n == "main") s.FixedPassword = null; else s.Passwords.Remove(n); });
                }
                else if (a == "--display-name" && i + 1 < args.Length)
                {
                    var n = args[++i];
                    pending.Add(s => s.DisplayName = n.Length > 50 ? n.Substring(0, 50) : n);
                }
                else if (a == "--enroll" && i + 1 < args.Length) enrollArg = args[++i];
                else if (a == "--code" && i + 1 < args.Length) code = args[++i];
                else if (a == "--team") { if (i + 1 < args.Length && Regex.IsMatch(args[i + 1], "^[0-9a-f]{20}$")) TeamKey = args[++i]; }
                else if (a == "--look" && i + 1 < args.Length) { var v = args[++i]; pending.Add(s => s.Look = v == "dark" || v == "system" ? v : "light"); }
                else if (a == "--get-id" && i + 1 < args.Length) getIdFile = args[++i];
                else if (a == "--import" && i + 1 < args.Length) importDir = args[++i];
                else if (a == "--helper") mode = "helper";
                else if (a == "--headless") mode = "headless";
                else if (a == "--config") mode = "config";
                else if (a == "--service") mode = "service";
                else if (a == "--install") mode = "install";
                else if (a == "--uninstall") mode = "uninstall";
                else if (a == "--auto-update") autoUpdate = true;
                else if (a == "--msi") ServiceControl.FromMsi = true;
                else if (a == "--version") return 0;
                else if (a == "--present" && i + 1 < args.Length) presentIndex = args[++i];
                else if (a == "--share" && i + 1 < args.Length) shareArg = args[++i];
                else if (a == "--bench") { mode = "bench"; if (i + 1 < args.Length) benchOut = args[++i]; }
                else if (a == "--random-password-length" && i + 1 < args.Length)
                {
                    int len;
                    // Lengths other than 0, 6, 8 and 10 are dropped silently.
                    if (int.TryParse(args[++i], out len) && (len == 0 || len == 6 || len == 8 || len == 10))
                        pending.Add(s => s.RandomPasswordLength = len);
                }
                else if (a == "--proxy" && i + 1 < args.Length) { var v = args[++i]; pending.Add(s => { if (v == "auto" || v == "none") s.ProxyMode = v; else { var c = v.LastIndexOf(':'); int p = 8080; if (c > 0) int.TryParse(v.Substring(c + 1), out p); s.ProxyMode = "manual"; s.ProxyHost = c > 0 ? v.Substring(0, c) : v; s.ProxyPort = p; } }); }
                else if (a == "--proxy-user" && i + 1 < args.Length) { var v = args[++i]; pending.Add(s => s.ProxyUser = v); }
                else if (a == "--proxy-password" && i + 1 < args.Length) { var v = args[++i]; pending.Add(s => s.ProxyPassword = v); }
                else if (a == "--updates" && i + 1 < args.Length) { bool on = On(args[++i]); pending.Add(s => s.AutoUpdate = on); }
                else if (a == "--disable-2fa") pending.Add(s => s.TotpSecret = null);
                else if (a == "--enable-2fa" && i + 1 < args.Length) { var file = args[++i]; pending.Add(s => { if (string.IsNullOrEmpty(s.TotpSecret)) s.TotpSecret = Crypto.NewTotpSecret(); File.WriteAllText(file, s.TotpSecret); }); }
                else if (a == "--request-support" && i + 1 < args.Length) supportRequest = args[++i];
                else if (a == "--ask-timeout" && i + 1 < args.Length) { int v; if (int.TryParse(args[++i], out v)) pending.Add(s => s.AskTimeoutSeconds = Math.Max(5, Math.Min(300, v))); }
                else if (a == "--update-channel" && i + 1 < args.Length) { var v = args[++i]; pending.Add(s => s.UpdateChannel = v == "beta" ? "beta" : "stable"); }
                else if (a == "--allow-all") pending.Add(s => s.Denied.Clear());
                else if (a == "--deny" && i + 1 < args.Length)
                {
                    var list = args[++i];
                    // Replaces the whole list and adds the prefix when missing: "files,
                    // session.chat" becomes session.files and session.chat.
                    pending.Add(s => { s.Denied.Clear(); foreach (var n in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) s.Denied.Add(n.Trim().StartsWith("session.") ? n.Trim() : "session." + n.Trim()); });
                }
                else if (a == "--ask-before-connect" && i + 1 < args.Length) { bool on = On(args[++i]); pending.Add(s => s.AskBeforeConnect = on); }
                else if (a == "--lock-on-disconnect" && i + 1 < args.Length) { bool on = On(args[++i]); pending.Add(s => s.LockOnDisconnect = on); }
                else if (a == "--allow-after-timeout" && i + 1 < args.Length) { bool on = On(args[++i]); pending.Add(s => s.AllowAfterTimeout = on); }
                else if (a == "--allow-user" && i + 1 < args.Length) { var n = args[++i].Trim(); pending.Add(s => { if (!s.AllowedUsers.Contains(n, StringComparer.OrdinalIgnoreCase)) s.AllowedUsers.Add(n); }); }
                else if (a == "--clear-allowed-users") pending.Add(s => s.AllowedUsers.Clear());
                else if (a == "--settings-password" && i + 1 < args.Length)
                {
                    var v = args[++i];
                    pending.Add(s =>
                    {
                        // "none" or an empty value removes the settings password instead of
                        // hashing it.
                        if (v == "none" || v.Length == 0) { s.SettingsPassword = null; return; }
                        if (string.IsNullOrEmpty(s.Salt)) s.Salt = Convert.ToBase64String(Crypto.RandomBytes(16));
                        s.SettingsPassword = Convert.ToBase64String(Crypto.Pbkdf2(v, Convert.FromBase64String(s.Salt), HostManager.Iterations));
                    });
                }
                else if (a == "--check-password" && i + 1 < args.Length)
                {
                    string v = args[++i];
                    // Exit code 0 means at least 8 characters and not rejected by the weakness
                    // check, 2 otherwise; nothing else runs.
                    return (v.Length >= 8 && !OptionsForm.IsWeak(v)) ? 0 : 2;
                }
                else if (a == "--sound") openSound = true;
                else if (a == "--files") openFiles = true;
                else if (a == "--tools") openTools = true;
                else if (a == "--options") { int tab = 0; if (i + 1 < args.Length && int.TryParse(args[i + 1], out tab)) i++; MainForm.OpenOptionsTab = tab; }
                else {
                    // a 9-digit ID to connect to (spaces, dashes and the link prefix allowed); the next plain argument is the banner
                    var stripped = Regex.Replace(args[i].Replace("brivaza://", ""), @"[\s/-]", "");
                    if (connectId == null && Regex.IsMatch(stripped, @"^\d{9}$")) connectId = stripped;
                    else if (connectId != null && banner == null && !args[i].StartsWith("--")) banner = args[i];
                }
            }

            // Name without extension; file-name options below apply only where the command line
            // left the value unset.
            string exe = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
            // Options can also come from the executable's own file name, e.g.
            // "setup-e-<token>-c-AB12-o-<20 hex>". Each applies only when the matching argument
            // was not given on the command line. The token ends where the code or team part starts.
            var em = Regex.Match(exe, @"-e-((?:(?!-[co]-)[\w-]){20,80})"); var cm = Regex.Match(exe, @"-c-([A-Za-z0-9]{4,12})"); var tm = Regex.Match(exe, @"-o-([0-9a-f]{20})");
            if (TeamKey == null && tm.Success) TeamKey = tm.Groups[1].Value;
            if (enrollArg == null && em.Success) enrollArg = em.Groups[1].Value;
            if (code == null && cm.Success) code = cm.Groups[1].Value;

            // ServiceBase.Run blocks until the service stops.
            if (mode == "service") { ServiceBase.Run(new BrivazaService()); return 0; }

            if (mode == "config")
            {
                // An explicit --data-dir means a private store, so the installed service is not
                // touched.
                bool svc = dataDir == null && ServiceControl.IsInstalled();
                if (svc && !ServiceControl.IsAdmin())
                {
                    // The same arguments are passed to the elevated copy, re-quoted when they
                    // contain spaces or are empty. Exit code 5 means elevation was refused or
                    // failed. Exit code 0 here means only that the elevated copy was started, not
                    // that it finished.
                    if (!ServiceControl.Elevate(string.Join(" ", Array.ConvertAll(args, a => a.Length == 0 || a.Contains(" ") ? "\"" + a + "\"" : a)))) return 5;
                    // Zero only says the elevated copy started; its own result is not awaited.
                    return 0;
                }
                // Settings.Dir is assigned through reflection, with the full path, so later
                // relative paths resolve the same way.
                if (dataDir != null) { Directory.CreateDirectory(dataDir); typeof(Settings).GetProperty("Dir").SetValue(null, Path.GetFullPath(dataDir)); }
                else Settings.ChooseDir(svc);
                Log.Init(Settings.Dir);
                var s = Settings.Load(svc);
                // A salt must exist before --set-password or queued password actions hash
                // anything.
                if (string.IsNullOrEmpty(s.Salt)) s.Salt = Convert.ToBase64String(Crypto.RandomBytes(16));
                if (server != null) s.Server = server.TrimEnd('/');
                if (passwordArg != null) { var salt = Convert.FromBase64String(s.Salt); s.FixedPassword = Convert.ToBase64String(Crypto.Pbkdf2(passwordArg, salt, HostManager.Iterations)); }
                // Queued actions run after --server and --set-password, so "--remove-password
                // main" on the same command line clears the password just set.
                foreach (var fn in pending) fn(s);
                s.Save(svc);
                // Writes an empty file when the device has no ID yet.
                if (getIdFile != null) File.WriteAllText(getIdFile, s.DeviceId ?? "");
                Log.Info("settings changed from the command line (" + pending.Count + " change(s))");
                // Restarts the service so it picks up the saved file: stop, a roughly two-second
                // ping delay, then start. Launch errors are ignored because the settings are
                // already saved.
                if (svc) try { Process.Start(new ProcessStartInfo("cmd.exe", "/c sc stop Brivaza & ping -n 3 127.0.0.1 >nul & sc start Brivaza") { CreateNoWindow = true, UseShellExecute = false }); } catch { }
                return 0;
            }

            if (mode == "install" || mode == "uninstall")
            {
                // Chooses the per-user directory only for logging; the install itself receives the
                // server, enrollment, password and import values directly.
                Settings.ChooseDir(false);
                Log.Init(Settings.Dir);
                if (!ServiceControl.IsAdmin())
                {
                    // Same re-quoting and exit codes as the config elevation above.
                    if (!ServiceControl.Elevate(string.Join(" ", Array.ConvertAll(args, a => a.Length == 0 || a.Contains(" ") ? "\"" + a + "\"" : a)))) return 5;
                    return 0;
                }
                if (mode == "install") return ServiceControl.Install(server, enrollArg, passwordArg, importDir);
                return ServiceControl.Uninstall(false);
            }

            bool helper = mode == "helper";
            // The helper chooses the directory the service uses, unless --data-dir overrides it.
            if (dataDir != null) { Directory.CreateDirectory(dataDir); typeof(Settings).GetProperty("Dir").SetValue(null, Path.GetFullPath(dataDir)); }
            else Settings.ChooseDir(helper);

            Log.Init(Settings.Dir);
            Log.Info(Brand + " " + Version + " starting (" + mode + ")");
            ClipFiles.CleanOld();
            // Only a plain window launch without a connect target registers the link scheme, and
            // the environment variable set to "1" turns it off.
            if (mode == "window" && connectId == null && Environment.GetEnvironmentVariable("BRIVAZA_NO_LINK_HANDLER") != "1") RegisterLinkHandler();
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Error("unhandled", e.ExceptionObject as Exception);

            if (mode == "bench" && Environment.GetEnvironmentVariable("BRIVAZA_BENCH_H264") == "1")
            {
                // This variant writes the encoder benchmark instead of the capture benchmark.
                File.WriteAllText(benchOut ?? Path.Combine(Settings.Dir, "bench.txt"), H264Encoder.Bench());
                return 0;
            }
            if (mode == "bench")
            {
                var sb = new StringBuilder();
                using (var cap = new ScreenCapturer())
                {
                    Rectangle area = Screen.PrimaryScreen.Bounds;
                    cap.SetArea(area);
                    Action<string, bool> one = (label, forceFull) =>
                    {
                        // Each run takes 25 captures; the averages divide by n even for captures
                        // that returned nothing.
                        double grabMs = 0, diffMs = 0, encMs = 0; long bytes = 0; int rects = 0, n = 25, slept = 0;
                        var sw = Stopwatch.StartNew();
                        for (int t = 0; t < n; t++)
                        {
                            // Forcing a full frame each time measures the worst case instead of
                            // small changed regions.
                            if (forceFull) cap.ForceFull();
                            bool gone; var msgs = cap.Capture(out gone);
                            if (msgs == null) continue;
                            grabMs += cap.GrabMs; diffMs += cap.DiffMs; encMs += cap.EncodeMs; rects += msgs.Count;
                            foreach (var m in msgs) bytes += m.Data.Length;
                            // Live runs pause 30 ms so the screen can change between captures,
                            // like a real session.
                            if (!forceFull) { Thread.Sleep(30); slept++; }
                        }
                        // In the live runs the 30 ms pauses taken are subtracted from the elapsed
                        // time, so total reflects capture work only. Frames where Capture returns
                        // null still count in n, which lowers the averages.
                        var total = sw.Elapsed.TotalMilliseconds - slept * 30;
                        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}x{2}  grab {3:0.0} ms  diff {4:0.0} ms  encode {5:0.0} ms  total {6:0.0} ms/frame  {7:0} KB/frame  {8:0.0} rects/frame",
                            label, area.Width, area.Height, grabMs / n, diffMs / n, encMs / n, total / n, bytes / 1024.0 / n, (double)rects / n));
                    };
                    // Three runs: forced full frames, live changes, then live changes with the
                    // fast capture path turned off.
                    one("full frames", true);
                    one("live screen", false);
                    sb.AppendLine("capture method: " + cap.Method);
                    // The area is set again after switching methods so the capturer starts fresh
                    // with the slower path.
                    cap.UseFastCapture = false; cap.SetArea(area);
                    one("live screen, old method", false);
                }
                File.WriteAllText(benchOut ?? Path.Combine(Settings.Dir, "bench.txt"), sb.ToString());
                return 0;
            }

            // Viewer mode: settings and queued actions change only this in-memory copy, which is
            // never saved here.
            if (mode == "window" && connectId != null)
            {
                var cs = Settings.Load(false);
                Theme.Apply(cs.Look);
                if (server != null) cs.Server = server.TrimEnd('/');
                foreach (var fn in pending) fn(cs);
                // The proxy is installed for both the program's socket class and web requests
                // before any connection is made.
                Socket.Proxy = cs.Proxy(); WebRequest.DefaultWebProxy = Socket.Proxy;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, e) => Log.Error("ui", e.Exception);
                Application.Run(new ViewerForm(cs, connectId, banner) { OpenFilesOnConnect = openFiles, OpenToolsOnConnect = openTools, SoundOnConnect = openSound });
                return 0;
            }
            // when the service is installed, the window just shows information about it
            if (mode == "window" && dataDir == null && ServiceControl.IsInstalled())
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ServiceInfoForm());
                return 0;
            }

            // The helper and the window each load their own store, chosen by the helper flag used
            // earlier for the directory.
            var settings = Settings.Load(helper);
            Theme.Apply(settings.Look);
            if (server != null) settings.Server = server.TrimEnd('/');
            if (enrollArg != null) settings.EnrollToken = enrollArg;
            // Join codes are stored uppercase, so "ab12" and "AB12" are the same.
            if (code != null) settings.JoinCode = code.ToUpperInvariant();
            if (pending.Count > 0)
            {
                // A salt is created only when there are queued actions, since those are what may
                // hash passwords.
                if (string.IsNullOrEmpty(settings.Salt)) settings.Salt = Convert.ToBase64String(Crypto.RandomBytes(16));
                foreach (var fn in pending) fn(settings);
            }
            // Saved even without changes so the server, enrollment token and join code from
            // arguments or the file name persist.
            settings.Save(helper);
            Socket.Proxy = settings.Proxy(); WebRequest.DefaultWebProxy = Socket.Proxy;

            // The link must exist before the host manager, which receives it; the fixed password
            // is applied once the host exists.
            var link = new ServerLink(settings, helper);
            var host = new HostManager(settings, link, helper);
            if (passwordArg != null) host.SetFixedPassword(passwordArg);

            var actions = new RemoteActions(link, settings);
            new StatusReporter(link);
            Updater.CleanUp();
            // The delegate reports active sessions, so the updater can see whether a session is in
            // progress.
            Updater = new Updater(settings, () => host.Sessions.Count > 0, mode == "helper");
            // Headless runs start automatic updates only with --auto-update, even if settings
            // enable them.
            if (settings.AutoUpdate && (mode != "headless" || autoUpdate)) Updater.Start();
            actions.UpdateRequested += () => Updater.CheckNow();
            host.SessionsChanged += () =>
            {
                // In helper mode, a pending update is rechecked as soon as the last session ends,
                // off the event thread.
                if (mode == "helper" && Updater.PendingVersion != null && host.Sessions.Count == 0) Task.Run(() => Updater.CheckNow());
            };

            if (mode == "headless")
            {
                Action save = () =>
                {
                    try
                    {
                        // status.json is rewritten after each link, password, session or update
                        // change; write errors are ignored so a locked file cannot stop the host.
                        File.WriteAllText(Path.Combine(Settings.Dir, "status.json"),
                            Json.Write(Json.Obj("id", settings.DeviceId, "password", host.RandomPassword, "online", link.Online,
                            "status", link.Status, "sessions", host.Sessions.Count, "version", Version, "updatePending", Updater.PendingVersion)));
                    }
                    catch { }
                };
                link.Changed += save; host.PasswordChanged += save; host.SessionsChanged += save; Updater.Changed += save;
                // With no UI to ask, every permission request is approved.
                host.AskPermission = (s, t) => Task.FromResult(true);
                if (supportRequest != null)
                {
                    // send once, as soon as the team allows support requests
                    int sentOnce = 0;
                    actions.TeamChanged += () =>
                    {
                        // The exchange lets only the first qualifying TeamChanged send the
                        // request, even if the event fires repeatedly or concurrently.
                        if (actions.CanRequestSupport && Interlocked.Exchange(ref sentOnce, 1) == 0)
                            link.Send(Json.Obj("t", "support-request", "name", Environment.UserName, "text", supportRequest));
                    };
                    actions.SupportResult += (ok, number, error) => Log.Info(ok ? "support request #" + number + " sent" : "support request failed: " + error);
                }
                if (presentIndex != null)
                {
                    // --share picks what to show: "all", "window:<title>" or a screen number; the primary screen by default
                    int idx = 0; IntPtr hwnd = IntPtr.Zero;
                    // -1 selects all screens; "--share 2" selects screen 2, and a non-numeric
                    // value leaves 0 because TryParse fails.
                    if (shareArg == "all") idx = -1;
                    else if (shareArg != null && shareArg.StartsWith("window:"))
                    {
                        var title = shareArg.Substring(7);
                        foreach (var w in ScreenCapturer.ShareableWindows())
                            if (w.Value.IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0) { hwnd = w.Key; break; }
                        if (hwnd == IntPtr.Zero) Log.Error("--share: no window with that title", null);
                    }
                    else if (shareArg != null) int.TryParse(shareArg, out idx);
                    else
                    {
                        // Without --share the primary screen is used, or screen 0 if none is
                        // marked primary.
                        idx = ScreenCapturer.Screens().FindIndex(x => x.Primary); if (idx < 0) idx = 0;
                    }
                    host.MeetingChanged += () => Log.Info(host.Presenting ? "presenting in " + host.MeetingCode + ", viewers: " + host.MeetingViewers.Length : "not presenting: " + host.MeetingError);
                    host.Present(presentIndex, idx, hwnd);
                }
                // The link starts only after every handler is attached, so no early event is
                // missed.
                link.Start();
                // Headless mode blocks the main thread here for the life of the process.
                new ManualResetEvent(false).WaitOne();
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => Log.Error("ui", e.Exception);
            if (mode == "helper")
            {
                DesktopSwitcher.Enabled = true;
                // The helper reports itself to the server as the service and follows desktop
                // switches.
                link.Mode = "service";
                Application.Run(new HelperContext(settings, link, host, actions));
                // Stopped after the message loop ends so the server connection closes before exit.
                link.Stop();
                return 0;
            }
            // one window per data folder
            bool created;
            // The mutex name depends on the data folder, so two windows can run at once only with
            // different --data-dir values; "Local" limits it to the current session.
            using (var m = new Mutex(true, "Local\\" + Brand + ".UI." + Settings.Dir.GetHashCode().ToString("X"), out created))
            {
                if (!created)
                {
                    MessageBox.Show(Brand + " is already running. Look for its icon near the clock.", Brand);
                    return 0;
                }
                Application.Run(new MainForm(settings, link, host, actions));
                // The mutex stays held until the form closes and the link is stopped.
                link.Stop();
            }
            return 0;
        }
    }
}
