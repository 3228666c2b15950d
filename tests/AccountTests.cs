/*
 * Drives the account dialog and the main window's sign-in link against a test server fixture,
 * reaching the dialog's controls by field name and pumping the UI until a waited-for condition
 * holds. Each test points the static settings directory at a fresh folder before loading settings,
 * so no state carries over between tests. The sign-in test runs one server session through a
 * failed password, a plain sign-in, a sign-out, a second-factor sign-in and a sign-up in that
 * order, checking the stored email and token after each.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Brivaza.Tests.App;

namespace Brivaza.Tests
{
    /// <summary>The account dialog as the main window opens it, against the server stand-in.</summary>
    [Collection("server")]
    public class AccountTests
    {
        /// <summary>
        /// One fixture instance is shared by every test in the "server" collection, and xUnit does
        /// not run tests in the same collection in parallel.
        /// </summary>
        readonly ServerFixture _server;
        public AccountTests(ServerFixture server) { _server = server; }

        // Fills the dialog, presses its button and waits for an answer: a note, a code box, or the dialog closing.
        static void Submit(AccountForm f, string email, string password, string code = null)
        {
            Field<TextBox>(f, "_email").Text = email;
            Field<TextBox>(f, "_password").Text = password;
            if (code != null) Field<TextBox>(f, "_code").Text = code;
            var note = Field<Label>(f, "_note");
            // Clearing the note first stops a message left by an earlier attempt from ending the
            // wait at once.
            note.Text = "";
            Field<Button>(f, "_go").PerformClick();
            // The interim "One moment..." text does not count as an answer. A visible code box
            // ends the wait only when no code was given, so a second submit with a code waits for
            // the real result.
            Pump(() => f.DialogResult == DialogResult.OK || note.Text.Length > 0 && note.Text != "One moment..." || Field<TextBox>(f, "_code").Visible && code == null);
        }

        static void WaitForRefresh(Settings s)
        {
            bool done = false;
            // The handler is attached before the refresh starts, so a quick Changed event is not
            // missed. It is removed afterwards so handlers do not pile up across calls.
            Action h = () => done = true;
            Account.Changed += h;
            Account.Refresh(s);
            Pump(() => done);
            Account.Changed -= h;
        }

        [Fact]
        public void TheMainWindowsSignInLinkShowsAgainstItsRightEdgeAndOpensTheDialog()
        {
            // The setter is reached through reflection, pointing settings at a new empty folder.
            typeof(Settings).GetProperty("Dir").SetValue(null, App.NewDir());
            var s = Settings.Load(false);
            s.Server = _server.Url;
            var link = new ServerLink(s, false);
            using (var form = new MainForm(s, link, new HostManager(s, link, false), new RemoteActions(link, s)))
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                form.Show();
                Pump(() => form.Visible);
                var signIn = Field<LinkLabel>(form, "_accountLink");
                Assert.Equal(740, signIn.Right);
                bool opened = false;
                // The timer polls the open forms every 200 ms, notes when the dialog appears and
                // closes it so the test can move on.
                timer.Tick += delegate { var d = Application.OpenForms.OfType<AccountForm>().FirstOrDefault(); if (d != null) { opened = true; d.Close(); } };
                timer.Start();
                var p = signIn.PointToScreen(new System.Drawing.Point(signIn.Width / 2, signIn.Height / 2));
                // A real pointer click is sent at the link's centre in screen coordinates.
                // WaitForExit makes sure it was sent before pumping starts.
                System.Diagnostics.Process.Start("xdotool", "mousemove " + p.X + " " + p.Y + " click 1").WaitForExit();
                Pump(() => opened);
                Assert.True(opened);
            }
            link.Stop();
        }

        [Fact]
        public void SignInWithAndWithoutTheCodeRegisterAndSignOut()
        {
            var dir = App.NewDir();
            System.Diagnostics.Process host;
            // The started host's id is read from its JSON reply. The process is kept so the
            // finally block can kill it.
            var hostId = Json.Str(App.StartHost(_server, App.NewDir(), out host), "id");
            try
            {
                // The first account owns the host's device. The second needs a one-time code.
                _server.Call("POST", "/stand-in/account", Json.Obj("email", "ann@acme.test", "password", "Ann#Pass123", "name", "Ann", "verified", true, "devices", new[] { hostId }));
                _server.Call("POST", "/stand-in/account", Json.Obj("email", "bob@acme.test", "password", "Bob#Pass123", "name", "Bob", "verified", true, "mfaCode", "424242"));
                typeof(Settings).GetProperty("Dir").SetValue(null, dir);
                var s = Settings.Load(false);
                s.Server = _server.Url;

                WaitForRefresh(s);
                // With no account signed in yet, the summary reads as a trial.
                Assert.Equal("Free trial", Account.Summary(s));

                using (var f = new AccountForm(s, Theme.AppIcon()))
                {
                    f.Show();
                    Submit(f, "ann@acme.test", "wrong");
                    Assert.NotEqual(DialogResult.OK, f.DialogResult);
                    Assert.NotEqual("", Field<Label>(f, "_note").Text);
                    Submit(f, "ann@acme.test", "Ann#Pass123");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
                Assert.Equal("ann@acme.test", s.AccountEmail);
                WaitForRefresh(s);
                Assert.StartsWith("Signed in as ann@acme.test", Account.Summary(s));
                // After the refresh, the saved device list must hold the host and show it as
                // online.
                var saved = Account.Saved.Single(c => c.Id == hostId);
                Assert.True(saved.Online);

                Account.SignOut(s);
                Assert.Null(s.AccountToken);

                using (var f = new AccountForm(s, Theme.AppIcon()))
                {
                    f.Show();
                    Submit(f, "bob@acme.test", "Bob#Pass123");
                    // No token is stored until the code is accepted.
                    Assert.True(Field<TextBox>(f, "_code").Visible);
                    Assert.Null(s.AccountToken);
                    Submit(f, "bob@acme.test", "Bob#Pass123", "424242");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
                Assert.Equal("bob@acme.test", s.AccountEmail);
                Account.SignOut(s);

                using (var f = new AccountForm(s, Theme.AppIcon()))
                {
                    f.Show();
                    // Setting the private _signup flag switches the dialog to registration, which
                    // also uses the name box.
                    typeof(AccountForm).GetField("_signup", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, true);
                    Field<TextBox>(f, "_name").Text = "Cleo";
                    Submit(f, "cleo@acme.test", "Cleo#Pass123");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
                Assert.Equal("cleo@acme.test", s.AccountEmail);
            }
            finally { host.Kill(); }
        }
    }
}
