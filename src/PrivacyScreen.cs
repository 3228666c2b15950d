using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>
    /// A window over every monitor of this computer that hides what a viewer does from the people in the room:
    /// a picture, GIF or video from a web address, or what the organisation's policy names. It is left out of
    /// screen capture, so the viewer still sees the desktop, and clicks and keys pass through it.
    /// </summary>
    static class PrivacyScreen
    {
        // The organisation's choice (HostManager sets them from the policy): kind "text" shows PolicyText;
        // any other kind shows PolicyUrl, which may be relative to Server, with PolicyText under it.
        public static string PolicyKind, PolicyUrl, PolicyText, Server;

        [DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
        [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
        const uint WDA_MONITOR = 1, WDA_EXCLUDEFROMCAPTURE = 0x11, LWA_ALPHA = 2;

        const string Waiting = "This computer is being worked on remotely. Please wait.";
        static readonly object Gate = new object();
        static List<Form> _forms;               // the windows showing now, on their own thread; null when it is off

        public static bool Showing { get { lock (Gate) return _forms != null; } }

        /// <summary>Shows it, in place of one already showing; null when all went well, else what the viewer is told (it shows all the same).</summary>
        public static string Show(string media)
        {
            lock (Gate)
            {
                Close();
                string url = media, text = null, error = null;
                if (string.IsNullOrEmpty(url))
                {
                    text = PolicyText;
                    if (PolicyKind != "text" && !string.IsNullOrEmpty(PolicyUrl))
                        url = Server == null ? PolicyUrl : new Uri(new Uri(Server), PolicyUrl).ToString();
                }
                if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(text)) text = Waiting;

                // A video file or a YouTube video plays in a browser; anything else is a picture (a GIF moves by itself).
                string page = null;
                Image picture = null;
                if (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                        var youTube = Regex.Match(url, @"(?:youtube\.com/(?:watch\?(?:.*&)?v=|embed/|shorts/)|youtu\.be/)([\w-]{11})");
                        if (youTube.Success)
                            page = "<iframe src=\"https://www.youtube.com/embed/" + youTube.Groups[1].Value + "?autoplay=1&mute=1&loop=1&controls=0&playlist=" + youTube.Groups[1].Value
                                + "\" style=\"border:0;width:100%;height:100%\" allow=\"autoplay\"></iframe>";
                        else if (Regex.IsMatch(new Uri(url).AbsolutePath, @"\.(mp4|webm|ogv|ogg|mov|m4v)$", RegexOptions.IgnoreCase))
                            page = "<video src=\"" + WebUtility.HtmlEncode(url) + "\" autoplay loop muted style=\"width:100%;height:100%;object-fit:contain\"></video>";
                        else picture = Download(url);
                    }
                    catch (Exception e) { error = "The picture could not be shown (" + e.Message + "); the privacy screen shows a plain message instead."; }
                    if (page != null)
                        page = "<!DOCTYPE html><html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"></head>"
                            + "<body style=\"margin:0;background:#000;overflow:hidden;height:100vh\">" + page + "</body></html>";
                    if (picture == null && page == null && string.IsNullOrEmpty(text)) text = Waiting;
                }

                var forms = new List<Form>();
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    try { error = Open(forms, picture, page, text) ?? error; }
                    catch (Exception e) { error = "The privacy screen could not be shown: " + e.Message; }
                    finally { ready.Set(); }
                    // The first cover is the loop's main form: closing it ends this thread's loop alone
                    // (Application.ExitThread ends the main window's loop too under Mono).
                    if (forms.Count > 0) Application.Run(new ApplicationContext(forms[0]));
                    if (picture != null) picture.Dispose();
                }) { IsBackground = true, Name = "privacy screen" };
                thread.SetApartmentState(ApartmentState.STA);      // the browser needs it
                thread.Start();
                ready.Wait();
                _forms = forms.Count > 0 ? forms : null;
                Log.Info("privacy screen on" + (error == null ? "" : ": " + error));
                return error;
            }
        }

        // One window a monitor, on the calling thread; the error the viewer is told, else null.
        static string Open(List<Form> forms, Image picture, string page, string text)
        {
            string error = null;
            foreach (var screen in Screen.AllScreens)
            {
                var f = new Cover { Bounds = screen.Bounds };
                forms.Add(f);
                if (picture != null) f.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = picture, SizeMode = PictureBoxSizeMode.Zoom });
                else if (page != null)
                    try { f.Controls.Add(new WebBrowser { Dock = DockStyle.Fill, ScrollBarsEnabled = false, ScriptErrorsSuppressed = true, DocumentText = page }); }
                    catch (Exception e) { error = "The video could not be played (" + e.Message + ")."; if (string.IsNullOrEmpty(text)) text = Waiting; }
                if (!string.IsNullOrEmpty(text))
                    f.Controls.Add(new Label
                    {
                        Text = text, ForeColor = Color.White, Font = Theme.Ui(22f), TextAlign = ContentAlignment.MiddleCenter,
                        Dock = f.Controls.Count == 0 ? DockStyle.Fill : DockStyle.Bottom, Height = 120
                    });
                f.Show();
                // Left out of the picture (Windows 10 2004 and later); older ones can only black it out.
                if (!SetWindowDisplayAffinity(f.Handle, WDA_EXCLUDEFROMCAPTURE))
                    error = SetWindowDisplayAffinity(f.Handle, WDA_MONITOR)
                        ? "This Windows cannot leave the privacy screen out of the picture: you see black where it is."
                        : "This Windows cannot hide the privacy screen from the picture: you see it too.";
            }
            return error;
        }

        public static void Hide()
        {
            lock (Gate) { if (_forms != null) { Close(); Log.Info("privacy screen off"); } }
        }

        static void Close()
        {
            var forms = _forms;
            _forms = null;
            if (forms == null || forms.Count == 0) return;
            try
            {
                forms[0].Invoke((Action)delegate
                {
                    foreach (var f in forms) f.Close();
                });
            }
            catch (Exception e) { Log.Info("privacy screen: " + e.Message); }
        }

        // The stream stays open with the picture: a GIF reads its frames from it while it moves.
        static Image Download(string url)
        {
            var request = WebRequest.Create(url);
            request.Timeout = 15000;
            var ms = new MemoryStream();
            using (var response = request.GetResponse())
            using (var s = response.GetResponseStream())
                s.CopyTo(ms);
            ms.Position = 0;
            return Image.FromStream(ms);
        }

        /// <summary>One monitor's window: on top, never activated, and layered and transparent to the mouse so everything goes to the desktop under it.</summary>
        sealed class Cover : Form
        {
            public Cover()
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                BackColor = Color.Black;
            }

            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    var p = base.CreateParams;
                    p.ExStyle |= 0x20 | 0x80 | 0x80000 | 0x08000000;   // WS_EX_TRANSPARENT, TOOLWINDOW, LAYERED, NOACTIVATE
                    return p;
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);    // a layered window shows nothing until it is given its opacity
            }
        }
    }
}
