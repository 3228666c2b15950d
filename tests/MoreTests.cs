/*
 * Tests of the viewer's More menu and the controls next to it, run against a real host:
 * keep-awake, blocking input, the privacy screen, power actions, screen resolution, sound, the
 * direct network path and refused permissions. Most tests go through Session, which starts a host
 * and signs a viewer in, and use Ask to send one request and wait for the reply of a given kind.
 * Windows is not really present, so the tests check the host's stderr for the Windows call it
 * made, with its arguments, using Called. Two tests use the windowed host or a real ViewerForm,
 * pumping UI messages while they wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace Brivaza.Tests
{
    /// <summary>The More menu and the sound, answered by a real host: state, privacy screen, power, resolution, sound, the direct path.</summary>
    [Collection("server")]
    public class MoreTests
    {
        readonly ServerFixture _server;
        public MoreTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// Wraps App.Session and drops its data-directory argument; config holds extra host flags,
        /// such as the --deny list in the last test.
        /// </summary>
        void Session(Action<Viewer, Dictionary<string, object>, Process> body, params string[] config) => App.Session(_server, (v, ok, host, dir) => body(v, ok, host), config);

        /// <summary>
        /// message is a flat list of alternating keys and values handed to Json.Obj; the reply of
        /// kind answer must arrive, or the test fails.
        /// </summary>
        static Dictionary<string, object> Ask(Viewer v, string answer, params object[] message)
        {
            v.Send(Json.Obj(message));
            var d = v.Next(k => k == answer);
            Assert.NotNull(d);
            return d;
        }

        /// <summary>
        /// Waits up to ten seconds for the host's stderr to record a call whose text starts with
        /// line, for example "BlockInput(1)".
        /// </summary>
        static bool Called(Process host, string line) { return App.WaitFor(() => App.Stderr(host).Contains("win32 stand-in: " + line), 10); }

        [Fact]
        public void AwakeAndBlockInputAreAnsweredWithTheStateAndReachWindows()
        {
            Session((v, ok, host) =>
            {
                Assert.Contains("controls", Json.Strings(ok, "features"));
                // Every state change is answered with the whole state, not just the flag that
                // changed.
                var s = Ask(v, "state", "k", "awake", "on", true);
                Assert.True(Json.Bool(s, "awake"));
                Assert.Null(Json.Str(s, "error"));
                Assert.True(Called(host, "SetThreadExecutionState(0x3)"));
                s = Ask(v, "state", "k", "block-input", "on", true);
                // Blocking input leaves keep-awake as it was: both flags must be on in the same
                // reply.
                Assert.True(Json.Bool(s, "blockInput") && Json.Bool(s, "awake"));
                Assert.True(Called(host, "BlockInput(1)"));
                s = Ask(v, "state", "k", "block-input", "on", false);
                Assert.False(Json.Bool(s, "blockInput"));
                Assert.True(Called(host, "BlockInput(0)"));
                Assert.False(Json.Bool(Ask(v, "state", "k", "awake", "on", false), "awake"));
            });
        }

        [Fact]
        public void PrivacyScreenShowsAServedPictureHiddenFromCaptureAndGoesOff()
        {
            var http = new HttpListener();
            int port = 0;
            // Picks random ports from 20000 to 59999 until one can be listened on, starting over
            // with a fresh listener after each failure.
            for (var r = new Random(); !http.IsListening; )
                try { port = r.Next(20000, 60000); http.Prefixes.Clear(); http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start(); } catch (HttpListenerException) { http = new HttpListener(); }
            var png = new MemoryStream();
            // A 64x48 teal PNG to act as the privacy screen's picture.
            using (var bmp = new Bitmap(64, 48)) { using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Teal); bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
            // Only one BeginGetContext is ever issued, so the listener answers the first request
            // and no other.
            http.BeginGetContext(delegate (IAsyncResult a)
            {
                var c = http.EndGetContext(a);
                c.Response.ContentType = "image/png";
                c.Response.OutputStream.Write(png.ToArray(), 0, (int)png.Length);
                c.Response.Close();
            }, null);
            try
            {
                Session((v, ok, host) =>
                {
                    // The host fetches the picture from the media address when it turns the
                    // privacy screen on.
                    var s = Ask(v, "state", "k", "privacy", "on", true, "media", "http://127.0.0.1:" + port + "/cover.png");
                    Assert.True(Json.Bool(s, "privacy"));
                    // Nothing leaves a window out of the picture under X, and the viewer is told it sees the cover.
                    Assert.Equal("This Windows cannot hide the privacy screen from the picture: you see it too.", Json.Str(s, "error"));
                    // The host still asks for the cover window to be hidden from capture, with the
                    // flag value the test finds in stderr.
                    Assert.True(Called(host, "SetWindowDisplayAffinity("));
                    Assert.Contains(", 0x11)", App.Stderr(host));
                    Assert.False(Json.Bool(Ask(v, "state", "k", "privacy", "on", false), "privacy"));
                    // A picture that can't be had still hides the desktop.
                    Assert.True(Json.Bool(Ask(v, "state", "k", "privacy", "on", true, "media", "http://127.0.0.1:" + port + "/gone.png"), "privacy"));
                });
            }
            finally { http.Close(); }
        }

        [Fact]
        public void TheWindowedHostOutlivesThePrivacyScreenAndKeepsServing()
        {
            var dir = App.NewDir();
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--set-password", "Window#Pass4"));
            // Started without the headless flag, unlike the hosts from App.StartHost, so the
            // windowed host shows and removes the privacy screen itself.
            var host = App.Start("--server", _server.Url, "--data-dir", dir);
            try
            {
                string id = null;
                // The id is read from settings.json once the host writes it, and the wait also
                // needs the server to list that agent as online.
                Assert.True(App.WaitFor(() => (id = Json.Str(Json.Parse(File.ReadAllText(Path.Combine(dir, "settings.json"))), "deviceId")) != null
                    && Json.Bool(_server.Call("GET", "/stand-in/agents/" + id), "online")));
                using (var v = Viewer.Connect(_server, id))
                {
                    Assert.Equal("auth-ok", Json.Str(v.Auth("Window#Pass4"), "k"));
                    // Two rounds of on and off show that the privacy screen can be shown again
                    // after it has been closed.
                    for (int i = 0; i < 2; i++)
                    {
                        Assert.True(Json.Bool(Ask(v, "state", "k", "privacy", "on", true), "privacy"));
                        Assert.False(Json.Bool(Ask(v, "state", "k", "privacy", "on", false), "privacy"));
                    }
                    // The session must still answer requests after the screen has gone.
                    Assert.True(Json.Bool(Ask(v, "state", "k", "awake", "on", true), "awake"));
                }
                // The windowed host must not have exited because its privacy window was closed.
                Assert.False(host.HasExited);
            }
            finally { host.Kill(); }
        }

        // Catches the menu the viewer's More button opens, as it gets its first messages.
        sealed class MenuCatcher : IMessageFilter
        {
            public ContextMenuStrip Menu;
            /// <summary>
            /// Remembers the last visible ContextMenuStrip that a message went to. Returning false
            /// lets every message go on to its window as usual.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                var menu = Control.FromHandle(m.HWnd) as ContextMenuStrip;
                if (menu != null && menu.Visible) Menu = menu;
                return false;
            }
        }

        [Fact]
        public void AViewerBackFromARestartedHostFlashesNothingAndItsMenuStartsFromTheNewSession()
        {
            var dir = App.NewDir();
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--set-password", "Window#Pass4"));
            Process host;
            string id = Json.Str(App.StartHost(_server, dir, out host), "id");
            // The viewer side runs in the test process, so its settings get a fresh directory
            // through the static Settings.Dir property.
            typeof(Settings).GetProperty("Dir").SetValue(null, App.NewDir());
            var settings = Settings.Load(false);
            settings.Server = _server.Url;
            // Set for the test process, where the viewer runs.
            Environment.SetEnvironmentVariable("BRIVAZA_NO_P2P", "1");
            var catcher = new MenuCatcher();
            Application.AddMessageFilter(catcher);
            var form = new ViewerForm(settings, id, "Window#Pass4");
            try
            {
                var canvas = App.Field<Control>(form, "_canvas");
                // Notice is a public field on the canvas's own type and is read by reflection;
                // null means no notice is shown.
                Func<string> notice = () => (string)canvas.GetType().GetField("Notice").GetValue(canvas);
                Func<bool> authenticated = () => App.Field<bool>(form, "_authenticated");
                // Opens the More menu by clicking its button, pumps messages until the catcher has
                // seen the menu, and returns its items by their text.
                Func<Dictionary<string, ToolStripMenuItem>> more = () =>
                {
                    catcher.Menu = null;
                    App.Field<Button>(form, "_moreButton").PerformClick();
                    App.Pump(() => catcher.Menu != null);
                    return catcher.Menu.Items.OfType<ToolStripMenuItem>().ToDictionary(i => i.Text);
                };
                const string awake = "Keep the computer awake", block = "Block its keyboard and mouse";
                form.Show();
                App.Pump(authenticated);
                // Gives the viewer three seconds to show a notice after it signs in, and it must
                // show none.
                App.Pump(() => notice() != null, 3);
                Assert.Null(notice());

                more()[awake].PerformClick();
                // The menu is opened again only after the viewer's own flag has changed, so the
                // next menu shows the new state.
                App.Pump(() => App.Field<bool>(form, "_awake"));
                more()[block].PerformClick();
                App.Pump(() => App.Field<bool>(form, "_blockInput"));
                var items = more();
                // Both items are ticked while the first host is running.
                Assert.True(items[awake].Checked && items[block].Checked);
                catcher.Menu.Close();

                host.Kill();
                host.WaitForExit();
                // Waits until the viewer has seen the host go and marked itself as not signed in.
                App.Pump(() => !authenticated());
                App.StartHost(_server, dir, out host);
                // The viewer signs in again to the restarted host on the same data directory, and
                // is given up to 60 seconds.
                App.Pump(authenticated, 60);
                Assert.True(authenticated());
                App.Pump(() => notice() != null, 3);
                // The new sign-in must not flash a notice either.
                Assert.Null(notice());
                items = more();
                // The new host started with both off, and the menu must show that rather than what
                // the viewer last set.
                Assert.False(items[awake].Checked || items[block].Checked);
                items[awake].PerformClick();
                // A click after the reconnect must reach the new host's process.
                Assert.True(Called(host, "SetThreadExecutionState(0x3)"));
            }
            // Closed as its user closes it, so its keyboard hook ends with it.
            finally { form.Close(); Application.RemoveMessageFilter(catcher); host.Kill(); }
        }

        [Fact]
        public void PowerActionsReachWindowsAndAreAnswered()
        {
            Session((v, ok, host) =>
            {
                var r = Ask(v, "power-r", "k", "power", "action", "lock");
                Assert.Equal("lock", Json.Str(r, "action"));
                Assert.Null(Json.Str(r, "error"));
                Assert.True(Called(host, "LockWorkStation()"));
                Assert.Null(Json.Str(Ask(v, "power-r", "k", "power", "action", "logoff"), "error"));
                // Run by SYSTEM (Mono says so for root) the person's session is ended instead of SYSTEM's logon.
                Assert.True(App.WaitFor(() => App.Stderr(host).Contains("win32 stand-in: ExitWindowsEx(0x10, 0x0)") || App.Stderr(host).Contains("win32 stand-in: WTSLogoffSession(0x0, -1, 0)"), 10));
                Assert.Null(Json.Str(Ask(v, "power-r", "k", "power", "action", "restart"), "error"));
                // Restart asks for the call with these flags and reason code.
                Assert.True(Called(host, "ExitWindowsEx(0x12, 0x80000000)"));
            });
        }

        [Fact]
        public void ResolutionChangesAndGoesBackThenTheScreensFollow()
        {
            Session((v, ok, host) =>
            {
                Assert.Contains("resolution", Json.Strings(ok, "features"));
                // Nothing lists modes here, which the answer says.
                Assert.NotNull(Json.Str(Ask(v, "modes", "k", "modes", "screen", 0), "error"));
                v.Send(Json.Obj("k", "resolution", "screen", 0, "w", 1024, "h", 768));
                // A resolution change is followed by a fresh "screens" message, so the viewer can
                // follow the new size.
                Assert.NotNull(v.Next(k => k == "screens"));
                Assert.True(Called(host, "ChangeDisplaySettingsExW("));
                Assert.Contains("width=1024 height=768}", App.Stderr(host));
                // A width and height of 0 ask for the original mode back, which is done by the
                // call with the NULL arguments checked below.
                v.Send(Json.Obj("k", "resolution", "screen", 0, "w", 0, "h", 0));
                Assert.NotNull(v.Next(k => k == "screens"));
                Assert.True(Called(host, "ChangeDisplaySettingsExW(") && App.Stderr(host).Contains(", NULL, 0x0, 0x0, 0x0)"));
            });
        }

        [Fact]
        public void SoundOnGivesAudioInfoWithTheReasonItCantBeCapturedHere()
        {
            Session((v, ok, host) =>
            {
                Assert.Contains("audio", Json.Strings(ok, "features"));
                // Turning sound on still gets audio-info, with an error saying why there is no
                // capture.
                var info = Ask(v, "audio-info", "k", "audio", "on", true);
                Assert.Contains("can't be captured", Json.Str(info, "error"));
                using (var player = new AudioPlayer())
                {
                    // Configure returns false here and leaves the reason in Error instead of
                    // throwing.
                    Assert.False(player.Configure(48000, 2));
                    Assert.NotNull(player.Error);
                }
            });
        }

        [Fact]
        public void DirectPathCandidatesAreAnsweredAndTheSessionGoesOnOverIt()
        {
            // The direct link discovers its addresses through the server's own port on the
            // loopback address.
            int port = new Uri(_server.Url).Port;             // the stand-in's reflector, which it offers by default
            Session((v, ok, host) =>
            {
                Assert.Contains("p2p", Json.Strings(ok, "features"));
                // The direct link is attached to the viewer's channel before discovery, so the
                // session can move onto it once it connects.
                var link = v.Channel.NewDirect();
                v.Channel.AttachDirect(link);
                link.Discover("127.0.0.1", port, 1000);
                // Only the loopback candidates (the reflected ones): tests send nothing to the machine's other addresses.
                var answer = Ask(v, "p2p", "k", "p2p", "c", link.Candidates().Where(c => c.StartsWith("127.")).ToList());
                Assert.NotEmpty(Json.Strings(answer, "c"));
                link.Start(Json.Strings(answer, "c").Where(c => c.StartsWith("127.")));
                // Direct turns true once the channel is carrying traffic over the direct link, and
                // the awake request below then goes over it.
                Assert.True(App.WaitFor(() => v.Channel.Direct, 10));
                Assert.True(Json.Bool(Ask(v, "state", "k", "awake", "on", true), "awake"));
            });
        }

        [Fact]
        public void DeniedPermissionsAreRefusedWithoutTouchingWindows()
        {
            Session((v, ok, host) =>
            {
                // The host is started with privacy, power, audio and shell denied, so audio and
                // runadmin must be missing from the features while controls stays.
                var features = Json.Strings(ok, "features");
                Assert.DoesNotContain("audio", features);
                Assert.DoesNotContain("runadmin", features);
                Assert.Contains("controls", features);          // control is still allowed
                // Each denied request is answered with the same refusal in the usual reply kind,
                // so the viewer can show it.
                Assert.Equal("Not allowed in this session", Json.Str(Ask(v, "state", "k", "block-input", "on", true), "error"));
                Assert.Equal("Not allowed in this session", Json.Str(Ask(v, "state", "k", "privacy", "on", true), "error"));
                Assert.Equal("Not allowed in this session", Json.Str(Ask(v, "power-r", "k", "power", "action", "restart"), "error"));
                Assert.Equal("Not allowed in this session", Json.Str(Ask(v, "audio-info", "k", "audio", "on", true), "error"));
                Assert.Equal("Not allowed in this session", Json.Str(Ask(v, "run-admin-r", "k", "run-admin", "file", "sh"), "error"));
                // Switching sessions needs unattended access, which nothing here has.
                Assert.Equal("Switching needs unattended access on this computer.", Json.Str(Ask(v, "sessions", "k", "session-switch", "id", 2), "error"));
                // The refusals must come before any Windows call, so none of these calls may
                // appear in the host's stderr.
                var err = App.Stderr(host);
                Assert.DoesNotContain("BlockInput(", err);
                Assert.DoesNotContain("ExitWindowsEx(", err);
                Assert.DoesNotContain("SetWindowDisplayAffinity(", err);
            }, "--deny", "privacy,power,audio,shell");
        }
    }
}
