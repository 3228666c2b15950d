/*
 * Tests of the host's tie to the server: a stable device id, enrolment into an organisation (from
 * a flag or from the installer's file name), support requests, remote commands and self-update.
 * Most tests start a real host with App.StartHost and then watch three things: the status.json it
 * writes, its log, and what the shared ServerFixture recorded for the agent. Server endpoints are
 * used both to set up organisations and to send commands to an agent by id. One test instead runs
 * ServerLink, RemoteActions and the support request window inside the test process, and the update
 * test runs a copy of the binaries against a server of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Brivaza.Tests
{
    [Collection("server")]
    public class LinkTests
    {
        readonly ServerFixture _server;
        public LinkTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// Reads the id the host last wrote to status.json in its data directory; the file must
        /// exist, or the read throws.
        /// </summary>
        static string Id(string dir) => Json.Str(Json.Parse(File.ReadAllText(Path.Combine(dir, "status.json"))), "id");

        [Fact]
        public void TheIdStaysAcrossRestartsAndARefusedKeyGetsANewOne()
        {
            var dir = App.NewDir();
            Process host;
            var first = Json.Str(App.StartHost(_server, dir, out host), "id");
            host.Kill(); host.WaitForExit();
            // Device ids are exactly nine digits.
            Assert.Matches("^[0-9]{9}$", first);
            // A second start on the same data directory must keep the same id.
            App.StartHost(_server, dir, out host);
            host.Kill(); host.WaitForExit();
            Assert.Equal(first, Id(dir));

            var file = Path.Combine(dir, "settings.json");
            // Replaces the deviceKey value wherever it appears in the raw settings text, so the
            // host starts with a key the server does not accept.
            File.WriteAllText(file, File.ReadAllText(file).Replace(Json.Str(Json.Parse(File.ReadAllText(file)), "deviceKey"), "not-the-key"));
            // Deleting status.json makes Id fail until the restarted host writes it again, which
            // the wait below relies on.
            File.Delete(Path.Combine(dir, "status.json"));
            App.StartHost(_server, dir, out host);
            // Passes only once the host has written a new status with an id other than the first
            // one.
            try { Assert.True(App.WaitFor(() => Id(dir) != null && Id(dir) != first)); }
            finally { host.Kill(); }
        }

        [Fact]
        public void AnEnrolledHostReportsAndAnswersTheConsole()
        {
            // The organisation has a team that takes requests ("requests" true); the reply carries
            // the enrolment token passed to the host.
            var org = _server.Call("POST", "/stand-in/org", Json.Obj("name", "Acme IT", "policy", Json.Obj(), "team", Json.Obj("name", "Acme IT", "text", "Call us", "requests", true)));
            var dir = App.NewDir();
            Process host;
            // --request-support makes the host send that text as a support request once it has
            // enrolled.
            var id = Json.Str(App.StartHost(_server, dir, out host, "--enroll", Json.Str(org, "enroll"), "--request-support", "My printer is broken"), "id");
            try
            {
                // Returns the array the server holds for this agent under the given key, or an
                // empty array when the key is missing or is not an array.
                Func<string, object[]> sent = what => (_server.Call("GET", "/stand-in/agents/" + id)[what] as object[]) ?? new object[0];
                Assert.True(App.WaitFor(() => sent("requests").Length > 0));
                var request = sent("requests").Cast<System.Collections.Generic.Dictionary<string, object>>().Single();
                Assert.Equal("My printer is broken", Json.Str(request, "text"));
                // The host logs the number the server gave the request, so the log must name the
                // same number the server recorded.
                Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("support request #" + Json.Int(request, "number") + " sent")));

                // Sends the agent an "updates" command with op "list"; the host replies with an
                // "updates-result" entry in its results.
                _server.Call("POST", "/stand-in/agents/" + id + "/send", Json.Obj("t", "updates", "op", "list"));
                Assert.True(App.WaitFor(() => sent("results").Any(r => Json.Str(r as System.Collections.Generic.Dictionary<string, object>, "t") == "updates-result")));
                var result = sent("results").Cast<System.Collections.Generic.Dictionary<string, object>>().First(r => Json.Str(r, "t") == "updates-result");
                // Windows Update is not there on the test machine, so the result must be an error
                // that starts with this text.
                Assert.StartsWith("Windows Update is not available", Json.Str(result, "error"));

                // The first status report goes out a few seconds after the welcome names the org.
                Assert.True(App.WaitFor(() => sent("status").Length > 0, 40));
            }
            finally { host.Kill(); }
        }

        [Fact]
        public void AHostStartedAsItsInstallerJoinsTheOrganisationThatTheFileNameCarries()
        {
            var org = _server.Call("POST", "/stand-in/org", Json.Obj("name", "Named IT", "team", Json.Obj("name", "Named IT")));
            // The program as one file named as the console names its installer: mkbundle, so the process's own file has that name.
            var work = App.NewDir();
            // The file name carries the enrolment token after "setup-e-" and the team key after
            // "-o-", as the host reads them from its own executable's name.
            var exe = Path.Combine(work, "setup-e-" + Json.Str(org, "enroll") + "-o-" + Json.Str(org, "teamKey"));
            var bin = Path.GetDirectoryName(App.Exe);
            // Bundles Brivaza.exe and the BouncyCastle library into one executable, run from the
            // build output folder; output is read to the end before the exit code is checked, and
            // the bundling may take up to two minutes.
            var mk = new ProcessStartInfo("mkbundle", "--simple --deps Brivaza.exe BouncyCastle.Cryptography.dll -o \"" + exe + "\" --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config") { UseShellExecute = false, WorkingDirectory = bin, RedirectStandardOutput = true };
            using (var p = Process.Start(mk)) { p.StandardOutput.ReadToEnd(); Assert.True(p.WaitForExit(120000)); Assert.Equal(0, p.ExitCode); }
            // The bundled program runs from the work folder, so its config is copied there with
            // the libwin32.so mapping changed to the absolute path in the build folder.
            File.WriteAllText(Path.Combine(work, "Brivaza.exe.config"), File.ReadAllText(Path.Combine(bin, "Brivaza.exe.config")).Replace("\"libwin32.so\"", "\"" + Path.Combine(bin, "libwin32.so") + "\""));
            var dir = App.NewDir();
            // No enrolment flag is passed; whatever organisation the host joins can only come from
            // its file name.
            var run = new ProcessStartInfo(exe, "--server " + _server.Url + " --data-dir \"" + dir + "\" --headless") { UseShellExecute = false, WorkingDirectory = work, RedirectStandardError = true };
            // Set only in the child process's environment.
            run.EnvironmentVariables["BRIVAZA_NO_LINK_HANDLER"] = "1";
            using (var host = Process.Start(run))
            {
                // Stderr is redirected and then read asynchronously into a handler that drops it,
                // so the host never stops on a full pipe.
                host.ErrorDataReceived += delegate { };
                host.BeginErrorReadLine();
                try
                {
                    // Waits until status.json names an id and the server lists that agent as
                    // online.
                    Assert.True(App.WaitFor(() => Id(dir) != null && Json.Bool(_server.Call("GET", "/stand-in/agents/" + Id(dir)), "online")));
                    var agent = _server.Call("GET", "/stand-in/agents/" + Id(dir));
                    // The agent must be in the organisation whose token and team key are in the
                    // file name, and must be marked as a customer.
                    Assert.Equal(Json.Str(org, "id"), Json.Str(agent, "org"));
                    Assert.True(Json.Bool(agent, "customer"));
                    Assert.DoesNotContain("bad_enroll", App.ReadLog(dir));      // the token went as the console made it
                }
                finally { host.Kill(); File.Delete(exe); }
            }
        }

        [Fact]
        public void ASupportRequestFromItsWindowComesBackWithItsNumber()
        {
            var org = _server.Call("POST", "/stand-in/org", Json.Obj("name", "Helpdesk", "team", Json.Obj("name", "Helpdesk", "requests", true)));
            // Settings.Dir is a static property set by reflection, so Settings.Load reads and
            // writes a fresh directory instead of the one other tests use.
            typeof(Settings).GetProperty("Dir").SetValue(null, App.NewDir());
            var s = Settings.Load(false);
            s.Server = _server.Url; s.EnrollToken = Json.Str(org, "enroll");
            // The link and the actions run inside the test process, so the window below talks to
            // the server through them.
            var link = new ServerLink(s, false);
            var actions = new RemoteActions(link, s);
            link.Start();
            try
            {
                // CanRequestSupport becomes true only after the server has told the link about a
                // team that takes requests.
                Assert.True(App.WaitFor(() => actions.CanRequestSupport));
                SupportRequestForm.ShowFor(link, actions, Theme.AppIcon(), actions.TeamName, actions.SupportText);
                var form = System.Windows.Forms.Application.OpenForms.OfType<SupportRequestForm>().Single();
                // Gets the window's private fields by name, so the test can type into it and press
                // its buttons the way a user would.
                T Field<T>(string name) => (T)typeof(SupportRequestForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                Field<System.Windows.Forms.TextBox>("_text").Text = "The printer jams";
                Field<System.Windows.Forms.Button>("_send").PerformClick();
                var note = Field<System.Windows.Forms.Label>("_note");
                var until = DateTime.UtcNow.AddSeconds(20);
                // The note is changed on the UI thread, so messages are pumped here for up to 20
                // seconds while waiting for the confirmation.
                while (!note.Text.StartsWith("Request #") && DateTime.UtcNow < until) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                var sent = (System.Collections.Generic.Dictionary<string, object>)((object[])_server.Call("GET", "/stand-in/agents/" + s.DeviceId)["requests"]).Single();
                Assert.Equal("The printer jams", Json.Str(sent, "text"));
                // The window must show the same number the server gave the request.
                Assert.StartsWith("Request #" + Json.Int(sent, "number") + " sent", note.Text);
                form.Close();
            }
            finally { link.Stop(); }
        }

        [Fact]
        public void AnUpdateIsSwappedInOnlyWhenItsHashMatches()
        {
            // Uses its own ServerFixture so the updates uploaded here do not reach hosts started
            // by the other tests.
            using (var server = new ServerFixture())
            {
                var bin = App.NewDir();
                // Copies every file of the build into a new folder, so the update can replace
                // Brivaza.exe without touching the copy other tests run.
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(App.Exe))) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
                var exe = Path.Combine(bin, "Brivaza.exe");
                // The current executable with three extra bytes, so the replaced file can be told
                // apart from the one it replaces.
                var update = File.ReadAllBytes(exe).Concat(new byte[] { 1, 2, 3 }).ToArray();
                // A hash the update's bytes must fail to match, which the host has to refuse.
                var wrong = new string('0', 64);
                Upload(server, "0.41.0", update, wrong);
                var dir = App.NewDir();
                // --auto-update makes the host look for the published update on its own, which
                // logs the checksum refusal.
                var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --server " + server.Url + " --data-dir \"" + dir + "\" --headless --auto-update") { UseShellExecute = false });
                try
                {
                    Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("update rejected: checksum does not match")));
                    // Publishes the same bytes again, this time without a sha256 parameter.
                    Upload(server, "0.41.0", update, null);
                    var id = Id(dir);
                    // update-now asks the host to install at once instead of waiting for its next
                    // check.
                    server.Call("POST", "/stand-in/agents/" + id + "/send", Json.Obj("t", "update-now"));
                    Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("update 0.41.0 installed")));
                    // The executable on disk must now be exactly the uploaded bytes.
                    Assert.Equal(update, File.ReadAllBytes(exe));
                    // status.json must show the installed version as waiting for a restart.
                    Assert.True(App.WaitFor(() => Json.Str(Json.Parse(File.ReadAllText(Path.Combine(dir, "status.json"))), "updatePending") == "0.41.0"));
                }
                finally { p.Kill(); }
            }
        }

        /// <summary>
        /// Uploads the bytes as a new version on the stable channel. With a null sha256 the query
        /// carries no hash at all.
        /// </summary>
        static void Upload(ServerFixture server, string version, byte[] file, string sha256)
        {
            // UploadData with no method given sends an HTTP POST.
            using (var wc = new System.Net.WebClient())
                wc.UploadData(server.Url + "/stand-in/update?version=" + version + "&channel=stable" + (sha256 == null ? "" : "&sha256=" + sha256), file);
        }
    }
}
