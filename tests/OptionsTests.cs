/*
 * Drives the options dialog and the settings-password prompt through real WinForms windows, then
 * checks what reached disk, the loaded settings and a running host. Each test gets a fresh data
 * folder: Open points Settings at it and builds the link and host the dialog needs, and Drive
 * shows a modal window while a timer feeds it scripted steps. Page and Find locate controls by
 * type and predicate. The first test also makes a --config run and starts a host on the same
 * folder, so what the dialog wrote must survive another writer and be what the host reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Brivaza.Tests
{
    /// <summary>
    /// Shares the one test server with the other classes in this collection, which also keeps these
    /// tests from running in parallel with them.
    /// </summary>
    [Collection("server")]
    public class OptionsTests
    {
        readonly ServerFixture _server;
        public OptionsTests(ServerFixture server) { _server = server; }

        [Fact]
        public void ChangesMadeInTheDialogAreSavedKeptByConfigAndUsedByTheHost()
        {
            var dir = App.NewDir();
            var s = Open(dir, out var host, out var link);
            // One timer step fills in fields on four tabs and presses OK, and ShowDialog then
            // returns the OK result.
            var result = Drive(() => new OptionsForm(s, host, link, Theme.AppIcon(), 0).ShowDialog(), f =>
            {
                Find<TextBox>(Page(f, 0)).Text = "Desk 9";
                Find<ComboBox>(Page(f, 0)).SelectedIndex = 1;                      // look: dark
                Find<ComboBox>(Page(f, 1)).SelectedIndex = 3;                      // random password: 10
                // The fixed password box is told apart from the other text boxes on the tab by its
                // masking.
                Find<TextBox>(Page(f, 1), b => b.UseSystemPasswordChar).Text = "Fixed#Pass1";
                Find<CheckBox>(Page(f, 2), c => c.Text.StartsWith("Lock")).Checked = true;
                // Unchecking the third permission is expected to become a denied entry, checked
                // below as session.files.
                Find<CheckedListBox>(Page(f, 3)).SetItemChecked(2, false);          // files
                Find<Button>(f, b => b.Text == "OK").PerformClick();
            });
            Assert.Equal(DialogResult.OK, result);
            // The host object given to the dialog takes the new length at once, before any
            // restart.
            Assert.Equal(10, host.RandomPassword.Length);

            // A --config run keeps what the dialog wrote.
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--allow-user", "tester"));
            var d = Json.Parse(File.ReadAllText(Path.Combine(dir, "settings.json")));
            Assert.Equal("Desk 9", Json.Str(d, "displayName"));
            Assert.Equal("dark", Json.Str(d, "look"));
            Assert.True(Json.Bool(d, "lockOnDisconnect"));
            Assert.Equal(new List<string> { "session.files" }, Json.Strings(d, "denied"));
            // The fixed password is stored only as a Base64 PBKDF2 hash with 100000 rounds, salted
            // with the file's own salt, so recomputing it proves that both the text and the salt
            // survived the --config run.
            Assert.Equal(Convert.ToBase64String(Crypto.Pbkdf2("Fixed#Pass1", Convert.FromBase64String(Json.Str(d, "salt")), 100000)), Json.Str(d, "fixedPassword"));

            // The host started on that folder: ten characters, and the fixed password lets a viewer in.
            var status = App.StartHost(_server, dir, out var p);
            // The host process is killed even when an assertion fails, so it does not outlive the
            // test.
            try
            {
                // A fresh random password is made at start-up, so only its length can be checked.
                Assert.Equal(10, Json.Str(status, "password").Length);
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                    Assert.Equal("auth-ok", Json.Str(v.Auth("Fixed#Pass1"), "k"));
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void WeakPasswordsAreRefusedAndCancelWritesNothing()
        {
            var dir = App.NewDir();
            var s = Open(dir, out var host, out var link);
            var file = Path.Combine(dir, "settings.json");
            var before = File.ReadAllText(file);
            string note = null;
            // There are two steps: the first submits a refused password with OK, and the second
            // runs on whatever form is topmost by then, reads the warning, fills the
            // settings-password box on the fifth tab and cancels.
            var result = Drive(() => new OptionsForm(s, host, link, Theme.AppIcon(), 1).ShowDialog(), f =>
            {
                Find<TextBox>(Page(f, 0)).Text = "Other name";
                Find<TextBox>(Page(f, 1), b => b.UseSystemPasswordChar).Text = "mypassword2024";
                Find<Button>(f, b => b.Text == "OK").PerformClick();
            }, f =>
            {
                // The warning label is found by its text, so the dialog must still be open after
                // OK with a refused password.
                note = Find<Label>(f, l => l.Text.Contains("weak")).Text;
                Find<TextBox>(Page(f, 4), b => b.UseSystemPasswordChar).Text = "Guard#Pw9";
                Find<Button>(f, b => b.Text == "Cancel").PerformClick();
            });
            Assert.Equal(DialogResult.Cancel, result);
            Assert.StartsWith("Fixed password", note);
            // Cancel must leave both the file, byte for byte, and the loaded Settings object
            // untouched, even though fields were edited before the refusal.
            Assert.Equal(before, File.ReadAllText(file));
            Assert.Null(s.DisplayName);
            Assert.Null(s.FixedPassword);
            Assert.Null(s.SettingsPassword);
        }

        [Fact]
        public void UnlockWantsTheSettingsPasswordSetByConfig()
        {
            var dir = App.NewDir();
            // With no settings password stored, Unlock returns true without showing anything, so
            // Drive is not needed here, and the owner argument may be null.
            Assert.True(OptionsForm.Unlock(null, Open(dir, out _, out _)));   // none set: no question
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--settings-password", "Guard#Pw9"));
            // Reloaded because the --config run wrote the settings password after the earlier
            // Settings object was loaded.
            var s = Settings.Load(false);

            string note = null;
            bool wrong = true;
            // Unlock shows its own modal prompt, and the lambda records its answer and returns
            // None only to fit Drive. A wrong entry keeps the prompt open with an error label in
            // Theme.Bad, after which Cancel makes Unlock return false.
            Drive(() => { wrong = OptionsForm.Unlock(null, s); return DialogResult.None; }, f =>
            {
                Find<TextBox>(f).Text = "Guard#Pw8";
                Find<Button>(f, b => b.Text == "OK").PerformClick();
            }, f =>
            {
                note = Find<Label>(f, l => l.ForeColor == Theme.Bad).Text;
                Find<Button>(f, b => b.Text == "Cancel").PerformClick();
            });
            Assert.False(wrong);
            Assert.Equal("That is not the settings password.", note);

            bool right = false;
            Drive(() => { right = OptionsForm.Unlock(null, s); return DialogResult.None; }, f =>
            {
                Find<TextBox>(f).Text = "Guard#Pw9";
                Find<Button>(f, b => b.Text == "OK").PerformClick();
            });
            Assert.True(right);
        }

        // Settings in their own folder, with the host and link the main window passes on.
        static Settings Open(string dir, out HostManager host, out ServerLink link)
        {
            // Dir is a static property set by reflection, so every later Settings.Load and save in
            // this process uses this folder until another test sets it again.
            typeof(Settings).GetProperty("Dir").SetValue(null, dir);
            var s = Settings.Load(false);
            // The link is built first because the host takes it.
            link = new ServerLink(s, false);
            host = new HostManager(s, link, false);
            return s;
        }

        // Shows a dialog and runs each step on the dialog open at that moment, one step a timer tick; a dialog still open after the last step is closed.
        static DialogResult Drive(Func<DialogResult> show, params Action<Form>[] steps)
        {
            // This is the WinForms timer, so its ticks run on the UI thread inside the modal loop
            // that ShowDialog pumps, and each step acts on the live window.
            int i = 0;
            using (var t = new Timer { Interval = 400 })
            {
                t.Tick += delegate
                {
                    // The last open form is the topmost one, for example the password prompt
                    // rather than the dialog that owns it. A tick that finds no form yet just
                    // waits for the next.
                    var f = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (f == null) return;
                    // Once the steps are used up, each further tick closes the top form, so a
                    // dialog the steps left open still ends; with two steps, the third tick is the
                    // first to close.
                    if (i < steps.Length) steps[i++](f); else f.Close();
                };
                t.Start();
                return show();
            }
        }

        /// <summary>
        /// Takes the first TabControl found depth-first as the one holding the pages.
        /// </summary>
        static Control Page(Form f, int i) => Find<TabControl>(f).TabPages[i];

        /// <summary>
        /// Depth-first search in child order: a control is tested before its children and the first
        /// match wins, and the result is null when nothing matches.
        /// </summary>
        static T Find<T>(Control root, Func<T, bool> ok = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T x && (ok == null || ok(x))) return x;
                var inner = Find(c, ok);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
