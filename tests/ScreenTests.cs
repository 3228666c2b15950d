/*
 * Checks screen sharing end to end: a host process is started against the test server, a scripted
 * viewer connects and reads video messages, and the tests assert on frame geometry, pixel colour
 * and the input calls the host reports on stderr. Parse decodes the binary video message, and
 * WaitFrame reads messages until one passes a test, acking each as it goes. Other tests drive the
 * real viewer process with an external key-typing tool, join a meeting as a watcher, run the
 * benchmark mode, and call InputInjector and ScreenCapturer directly in this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Brivaza.Tests
{
    [Collection("server")]
    public class ScreenTests
    {
        readonly ServerFixture _server;
        public ScreenTests(ServerFixture server) { _server = server; }

        // A video message as the viewer reads it: the picture's size and each rectangle decoded.
        sealed class Frame
        {
            /// <summary>
            /// Seq is the number echoed back in the ack, and W and H are the size of the whole
            /// picture, not of any one rectangle.
            /// </summary>
            public int Seq, W, H;
            public List<KeyValuePair<Rectangle, Bitmap>> Rects = new List<KeyValuePair<Rectangle, Bitmap>>();
        }

        /// <summary>
        /// All fields are big-endian. Byte 0 is the message type, bytes 1-4 the sequence number,
        /// bytes 7-8 and 9-10 the width and height, and bytes 11-12 the rectangle count; bytes 5-6
        /// are not read. Each rectangle then takes 13 header bytes (x, y, width and height at two
        /// bytes each, a codec byte and a four-byte length), followed by that many image bytes.
        /// </summary>
        static Frame Parse(byte[] m)
        {
            var f = new Frame { Seq = (m[1] << 24) | (m[2] << 16) | (m[3] << 8) | m[4], W = (m[7] << 8) | m[8], H = (m[9] << 8) | m[10] };
            int count = (m[11] << 8) | m[12], i = 13;
            for (int n = 0; n < count; n++)
            {
                var r = new Rectangle((m[i] << 8) | m[i + 1], (m[i + 2] << 8) | m[i + 3], (m[i + 4] << 8) | m[i + 5], (m[i + 6] << 8) | m[i + 7]);
                // Only the two codecs the capturer defines are accepted.
                Assert.Contains(m[i + 8], new byte[] { ScreenCapturer.Jpeg, ScreenCapturer.Png });
                int len = (m[i + 9] << 24) | (m[i + 10] << 16) | (m[i + 11] << 8) | m[i + 12];
                using (var ms = new MemoryStream(m, i + 13, len, false))
                    f.Rects.Add(new KeyValuePair<Rectangle, Bitmap>(r, new Bitmap(Image.FromStream(ms))));
                // For example, a single rectangle with 500 image bytes ends at 13 + 13 + 500 =
                // 526.
                i += 13 + len;
            }
            // The message must end exactly after the last rectangle, so a wrong length or count
            // fails here.
            Assert.Equal(m.Length, i);
            return f;
        }

        /// <summary>Frames until one passes the test, each acked as the viewer does; null when none came in time.</summary>
        static Frame WaitFrame(Viewer v, Func<Frame, bool> ok, int seconds = 40)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                // Each receive gets the full timeout to itself, and a closed channel yields null,
                // which ends the wait.
                var t = v.Channel.Receive();
                if (!t.Wait(TimeSpan.FromSeconds(seconds)) || t.Result == null) return null;
                // Non-video messages are skipped without an ack.
                if (t.Result[0] != SecureChannel.TypeVideo) continue;
                var f = Parse(t.Result);
                // Every video frame is acked before it is tested, including frames that fail the
                // test.
                v.Channel.SendJson(Json.Obj("k", "ack", "seq", f.Seq));
                if (ok(f)) return f;
            }
            return null;
        }

        /// <summary>
        /// Starts a host on the folder, connects a viewer by the id in its status and authenticates
        /// with the random password the status reports; the caller must dispose the viewer and kill
        /// the host.
        /// </summary>
        static Dictionary<string, object> StartAndAuth(ServerFixture server, string dir, out Process host, out Viewer v)
        {
            var status = App.StartHost(server, dir, out host);
            v = Viewer.Connect(server, Json.Str(status, "id"));
            Assert.Equal("auth-ok", Json.Str(v.Auth(Json.Str(status, "password")), "k"));
            return status;
        }

        [Fact]
        public void TheViewerGetsTheWholeScreenThenWhatChanges()
        {
            Process host = null; Viewer v = null;
            var screen = Screen.PrimaryScreen.Bounds;
            try
            {
                StartAndAuth(_server, App.NewDir(), out host, out v);
                var first = WaitFrame(v, f => true);
                Assert.NotNull(first);
                Assert.Equal(screen.Size, new Size(first.W, first.H));
                // The rectangles of the first frame must together cover the whole screen from the
                // origin, so positions are relative to the primary screen.
                Assert.Equal(new Rectangle(Point.Empty, screen.Size), first.Rects.Select(r => r.Key).Aggregate(Rectangle.Union));

                // A red window opens on the host's screen: the next pictures carry it, and not the whole screen again.
                var place = new Rectangle(screen.X + 200, screen.Y + 150, 120, 90);
                var shown = new ManualResetEvent(false);
                Form form = null;
                // The red window gets its own STA thread and message loop so that this thread can
                // keep reading frames, and Shown signals once it is on screen.
                var ui = new Thread(() =>
                {
                    form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = place, BackColor = Color.Red, ShowInTaskbar = false };
                    form.Shown += delegate { shown.Set(); };
                    Application.Run(form);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Assert.True(shown.WaitOne(20000));
                // This is the centre of the 120 by 90 window (60 and 45 in), in picture
                // coordinates, which are the window's place minus the screen origin.
                Point mid = new Point(place.X - screen.X + 60, place.Y - screen.Y + 45);
                // Red is checked with margins, R above 200 and G below 60, because lossy encoding
                // shifts colours slightly.
                var red = WaitFrame(v, f => f.Rects.Any(r => r.Key.Contains(mid) && r.Value.GetPixel(mid.X - r.Key.X, mid.Y - r.Key.Y).R > 200 && r.Value.GetPixel(mid.X - r.Key.X, mid.Y - r.Key.Y).G < 60));
                // The form belongs to the other thread, so it is closed through BeginInvoke, which
                // also ends that thread's Application.Run.
                form.BeginInvoke((Action)form.Close);
                Assert.NotNull(red);
                // Less than half the screen in this frame shows that only changed areas were sent,
                // not a fresh full picture.
                Assert.True(red.Rects.Sum(r => r.Key.Width * r.Key.Height) < screen.Width * screen.Height / 2);
            }
            finally { if (v != null) v.Dispose(); if (host != null) host.Kill(); }
        }

        [Fact]
        public void InputMessagesReachSendInputAndHeldKeysAreLetGoAtTheEnd()
        {
            Process host = null; Viewer v = null;
            var screen = Screen.PrimaryScreen.Bounds;
            try
            {
                StartAndAuth(_server, App.NewDir(), out host, out v);
                Assert.NotNull(WaitFrame(v, f => true));      // the mouse is placed on the picture the viewer has
                int x = screen.Width / 2, y = screen.Height / 2;
                // x and y are the screen centre in picture pixels, and they appear below as 32768,
                // the middle of SendInput's absolute range of 0 to 65535.
                v.Send(Json.Obj("k", "m", "x", x, "y", y));
                // Button 2 is the right button, and it is left down so that the disconnect below
                // must release it.
                v.Send(Json.Obj("k", "mb", "b", 2, "d", true, "x", 0, "y", 0));
                v.Send(Json.Obj("k", "mw", "dx", 0, "dy", -120, "x", x, "y", y));
                v.Send(Json.Obj("k", "key", "code", "KeyA", "d", true));
                v.Send(Json.Obj("k", "key", "code", "ArrowLeft", "d", false));
                // The é is sent as a Unicode down and up pair with its code point 0xe9 as the scan
                // code, and the line break gives an Enter down and up.
                v.Send(Json.Obj("k", "text", "s", "é\r\n"));
                v.Send(Json.Obj("k", "cad"));
                var p = host;
                // The test waits for the SendSAS call that comes from the Ctrl+Alt+Del request,
                // the last message sent, before reading stderr, and the failure message is the
                // whole stderr.
                Assert.True(App.WaitFor(() => App.Stderr(p).Contains("SendSAS(")), App.Stderr(p));
                string err = App.Stderr(host);
                Assert.Contains("mouse dx=32768 dy=32768 mouseData=0 flags=0xc001", err);    // the middle of the desk, absolute on the virtual desk
                Assert.Contains("mouse dx=0 dy=0 mouseData=0 flags=0xc009", err);             // right button down at the top left
                // 0xc801 is the absolute virtual-desk move plus the wheel flag, and mouseData
                // carries the -120 from dy.
                Assert.Contains("mouse dx=32768 dy=32768 mouseData=-120 flags=0xc801", err);
                // Key flags are 0x1 for extended, 0x2 for key up and 0x4 for Unicode, and the
                // trailing 40 is the INPUT structure size passed to SendInput.
                Assert.Contains("keyboard wVk=0x41 wScan=0x0 flags=0x0]", err);
                Assert.Contains("keyboard wVk=0x25 wScan=0x0 flags=0x3]", err);               // extended, up
                Assert.Contains("SendInput(2, [keyboard wVk=0x0 wScan=0xe9 flags=0x4, keyboard wVk=0x0 wScan=0xe9 flags=0x6], 40)", err);
                Assert.Contains("SendInput(2, [keyboard wVk=0xd wScan=0x0 flags=0x0, keyboard wVk=0xd wScan=0x0 flags=0x2], 40)", err);

                // The viewer leaves with A and the right button still down: the host lets go of both.
                v.Send(Json.Obj("k", "bye"));
                // On bye the host releases what is still held: A goes up with flags 0x2, and the
                // right button goes up with 0xc011.
                Assert.True(App.WaitFor(() => App.Stderr(p).Contains("keyboard wVk=0x41 wScan=0x0 flags=0x2]") && App.Stderr(p).Contains("flags=0xc011]")), App.Stderr(p));
            }
            finally { if (v != null) v.Dispose(); if (host != null) host.Kill(); }
        }

        [Fact]
        public void KeysTypedInTheViewerWindowReachTheHostThroughItsKeyboardHook()
        {
            Process host;
            var status = App.StartHost(_server, App.NewDir(), out host);
            var viewer = App.Start("--server", _server.Url, "--data-dir", App.NewDir(), Json.Str(status, "id"), Json.Str(status, "password"));
            try
            {
                // Hook type 13 is the low-level keyboard hook, and typing before it is installed
                // would not reach the host.
                Assert.True(App.WaitFor(() => App.Stderr(viewer).Contains("SetWindowsHookExA(13, ")), App.Stderr(viewer));
                // The external tool types into the focused window, and the test relies on that
                // window being the viewer.
                Process.Start("xdotool", "type --delay 50 'Hi 5!'").WaitForExit();
                Process.Start("xdotool", "key ctrl+a Return").WaitForExit();
                // Enter up is the last key typed, so the test waits for it before checking the
                // other keys.
                Assert.True(App.WaitFor(() => App.Stderr(host).Contains("keyboard wVk=0xd wScan=0x0 flags=0x2]"), 20), App.Stderr(host));
                // H, I, space, 5, the left Shift and 1 for "!", the left Ctrl and A, Enter: each down and up.
                foreach (var vk in new[] { "0x48", "0x49", "0x20", "0x35", "0xa0", "0x31", "0xa2", "0x41", "0xd" })
                    foreach (var flags in new[] { "0x0", "0x2" })
                        Assert.Contains("keyboard wVk=" + vk + " wScan=0x0 flags=" + flags + "]", App.Stderr(host));
            }
            finally { viewer.Kill(); host.Kill(); }
        }

        [Fact]
        public void AMeetingViewerWatchesThePresenterButCannotControlIt()
        {
            Process host = null; Viewer v = null;
            var dir = App.NewDir();
            try
            {
                // The server creates a meeting tied to the presenter key and answers with its join
                // code.
                var meeting = _server.Call("POST", "/stand-in/meeting", Json.Obj("title", "Weekly", "key", "presenter-key-1"));
                App.StartHost(_server, dir, out host, "--present", "presenter-key-1", "--share", "0");
                string code = Json.Str(meeting, "code");
                Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("presenting in " + code)), App.ReadLog(dir));

                // The viewer joins by meeting code, with no device id.
                v = Viewer.Connect(_server, null, "Watcher", code);
                Assert.Equal("none", Json.Str(v.Hello, "auth"));
                // Meeting viewers get no password question: Auth with no password succeeds,
                // flagged as a meeting and with an empty permission list.
                var ok = v.Auth(null);
                Assert.True(Json.Bool(ok, "meeting"));
                Assert.Empty(Json.Strings(ok, "perms"));
                Assert.NotNull(WaitFrame(v, f => true));
                Assert.Contains("Watcher connected (meeting)", App.ReadLog(dir));
                Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("viewers: 1")));

                v.Send(Json.Obj("k", "mb", "b", 0, "d", true, "x", 10, "y", 10));
                v.Send(Json.Obj("k", "key", "code", "KeyA", "d", true));
                // A fixed pause gives the host time to act on the input, and the absence of
                // SendInput from stderr means the input was dropped.
                Thread.Sleep(1500);
                Assert.DoesNotContain("SendInput", App.Stderr(host));

                // The meeting ends: the presenter stops and its viewers are sent away.
                _server.Call("POST", "/stand-in/meeting/end", Json.Obj("code", code));
                // The bye can be missed if the connection closes first, so a null result is also
                // accepted.
                var bye = v.Next(k => k == "bye", 20);
                Assert.True(bye == null || Json.Str(bye, "reason") == "the presenter stopped");
                Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("not presenting")));
            }
            finally { if (v != null) v.Dispose(); if (host != null) host.Kill(); }
        }

        [Fact]
        public void BenchWritesItsFigures()
        {
            var dir = App.NewDir();
            string file = Path.Combine(dir, "bench.txt"), h264 = Path.Combine(dir, "h264.txt");
            using (var p = App.Start("--data-dir", dir, "--bench", file))
                Assert.True(p.WaitForExit(240000) && p.ExitCode == 0);
            var text = File.ReadAllText(file);
            Assert.Contains("full frames: ", text);
            Assert.Contains("live screen: ", text);
            Assert.Contains("capture method: GDI (CopyFromScreen)", text);    // no DXGI here
            Assert.Contains("live screen, old method: ", text);
            // The environment variable makes a second bench run write H.264 figures, in which
            // software encoding is expected to be unavailable.
            using (var p = App.Start(new Dictionary<string, string> { { "BRIVAZA_BENCH_H264", "1" } }, "--data-dir", dir, "--bench", h264))
                Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
            Assert.Contains("1920x1080 software: not available", File.ReadAllText(h264));
        }

        [Fact]
        public void KeyCodesTellLeftFromRightAndKeypadFromMainKeys()
        {
            // CodeFor's second argument is the extended-key bit, which separates NumpadEnter from
            // Enter and the right-hand Ctrl and Alt from the left, while left and right Shift
            // differ by their own virtual-key codes.
            Assert.Equal("Enter", InputInjector.CodeFor(0x0D, false));
            Assert.Equal("NumpadEnter", InputInjector.CodeFor(0x0D, true));
            Assert.Equal("ArrowLeft", InputInjector.CodeFor(0x25, false));      // a keypad arrow without Num Lock is still the arrow
            Assert.Equal("ControlLeft", InputInjector.CodeFor(0xA2, false));
            Assert.Equal("ControlRight", InputInjector.CodeFor(0xA3, true));
            Assert.Equal("AltRight", InputInjector.CodeFor(0xA5, true));
            Assert.Equal("ShiftRight", InputInjector.CodeFor(0xA1, false));
            Assert.Equal("KeyZ", InputInjector.CodeFor(0x5A, false));
            Assert.Null(InputInjector.CodeFor(0xAD, false));                    // volume keys stay on the viewer's computer
        }

        [Fact]
        public void TheCapturerSendsTheWholeAreaFirstThenOnlyChangesUntilForcedFull()
        {
            var area = Screen.PrimaryScreen.Bounds;
            using (var cap = new ScreenCapturer())
            {
                // After SetArea, the first capture comes back as rectangles whose union is the
                // whole area, with positions relative to that area.
                cap.SetArea(area);
                bool gone;
                var first = cap.Capture(out gone);
                Assert.False(gone);
                Assert.Equal(new Rectangle(0, 0, area.Width, area.Height), first.Select(r => new Rectangle(r.X, r.Y, r.W, r.H)).Aggregate(Rectangle.Union));
                var again = cap.Capture(out gone);
                // Without forcing, an immediate second capture carries less than the whole area.
                Assert.True(again.Sum(r => r.W * r.H) < area.Width * area.Height);
                // ForceFull makes the next capture a single JPEG rectangle of the full size.
                cap.ForceFull();
                var full = cap.Capture(out gone);
                Assert.Single(full);
                Assert.Equal(area.Size, new Size(full[0].W, full[0].H));
                Assert.Equal(ScreenCapturer.Jpeg, full[0].Codec);
            }
        }
    }
}
