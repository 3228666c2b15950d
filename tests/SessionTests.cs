/*
 * Drives a real host through a test viewer to check access rules: the random password that changes
 * and locks the workstation when the last signed-in viewer leaves, the five-try lockout, the
 * second-step code, denied permissions and allowed users, and the ask-before-connect timeout. Each
 * test writes settings with App.Run into a fresh data directory, starts the host against the
 * shared server fixture, and takes the device id and password from status.json. Every test kills
 * the host in finally, so a failed assertion does not leave it running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Brivaza.Tests
{
    [Collection("server")]
    public class SessionTests
    {
        readonly ServerFixture _server;
        public SessionTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// Builds the code the host should accept right now from the Base32 secret that
        /// --enable-2fa wrote.
        /// </summary>
        static string Code(string secret)
        {
            // The Base32 secret back to bytes, then the code for now.
            const string b32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var key = new List<byte>(); int bits = 0, acc = 0;
            // Each character adds 5 bits to acc, and once 8 or more are held the top 8 become a
            // byte. For "AB", A leaves bits=5, then B makes acc=1 and bits=10, so acc>>2 = 0 is
            // added and 2 bits carry over. The (byte) cast drops older bits still left above them
            // in acc.
            foreach (char c in secret) { acc = (acc << 5) | b32.IndexOf(c); bits += 5; if (bits >= 8) { key.Add((byte)(acc >> (bits - 8))); bits -= 8; } }
            // Whole seconds since the Unix epoch are divided by 30, so the step changes every 30
            // seconds; at 95 seconds it is 3.
            long step = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30;
            return Crypto.TotpCode(key.ToArray(), step);
        }

        [Fact]
        public void RandomPasswordLetsTheViewerInAndChangesWhenTheLastSessionEnds()
        {
            var dir = App.NewDir();
            // With lock-on-disconnect on, the host locks the workstation when a session ends;
            // without it the lock checks below would time out.
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--lock-on-disconnect", "on"));
            Process host;
            var status = App.StartHost(_server, dir, out host);
            try
            {
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                {
                    Assert.Equal("password", Json.Str(v.Hello, "auth"));
                    var ok = v.Auth(Json.Str(status, "password"));
                    Assert.Equal("auth-ok", Json.Str(ok, "k"));
                    Assert.Contains("session.files", Json.Strings(ok, "perms"));
                    Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("connected (password)")));
                    v.Send(Json.Obj("k", "bye"));
                }
                // Polls until status.json holds a password other than the one used, which shows
                // the random password was replaced after the viewer said bye.
                Assert.True(App.WaitFor(() => Json.Str(Json.Parse(File.ReadAllText(Path.Combine(dir, "status.json"))), "password") != Json.Str(status, "password")));
                Assert.True(App.WaitFor(() => App.Stderr(host).Contains("win32 stand-in: LockWorkStation()")));

                // A viewer still waiting to give its password does not keep the last one in from ending the session.
                status = Json.Parse(File.ReadAllText(Path.Combine(dir, "status.json")));
                // This first viewer connects but never authenticates. It stays open while the
                // second signs in and leaves, and the session must still count as ended.
                using (Viewer.Connect(_server, Json.Str(status, "id")))
                {
                    using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                    {
                        Assert.Equal("auth-ok", Json.Str(v.Auth(Json.Str(status, "password")), "k"));
                        v.Send(Json.Obj("k", "bye"));
                    }
                    Assert.True(App.WaitFor(() => Json.Str(Json.Parse(File.ReadAllText(Path.Combine(dir, "status.json"))), "password") != Json.Str(status, "password")));
                    // Splitting on the lock call gives three pieces only when the call appears
                    // twice in stderr, one for each ended session.
                    Assert.True(App.WaitFor(() => App.Stderr(host).Split(new[] { "LockWorkStation()" }, StringSplitOptions.None).Length == 3));
                }
            }
            finally { host.Kill(); }
        }

        [Fact]
        public void WrongPasswordsMayBeRetriedUntilFiveLockTheHost()
        {
            var dir = App.NewDir();
            Process host;
            var status = App.StartHost(_server, dir, out host);
            try
            {
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                {
                    // All five wrong tries go over one connection. Retry is true for tries 1 to 4
                    // and false on the fifth, which locks the host.
                    for (int i = 1; i <= 5; i++)
                    {
                        var fail = v.Auth("wrong" + i);
                        Assert.Equal("auth-fail", Json.Str(fail, "k"));
                        Assert.Equal("password", Json.Str(fail, "reason"));
                        Assert.Equal(i < 5, Json.Bool(fail, "retry"));
                    }
                }
                // After the lockout, even the right password on a fresh connection is turned away
                // with reason locked.
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                {
                    var locked = v.Auth(Json.Str(status, "password"));
                    Assert.Equal("locked", Json.Str(locked, "reason"));
                }
            }
            finally { host.Kill(); }
        }

        [Fact]
        public void FixedAndNamedPasswordsNeedTheTwoStepCodeWhenItIsOn()
        {
            var dir = App.NewDir();
            var secretFile = Path.Combine(dir, "totp.txt");
            // A single run sets a fixed password, adds one named helpdesk and turns on the second
            // step, which writes the Base32 secret to totp.txt for Code.
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--set-password", "Fixed#Pass1", "--add-password", "helpdesk", "Named#Pass2", "--enable-2fa", secretFile));
            var secret = File.ReadAllText(secretFile);
            Process host;
            var status = App.StartHost(_server, dir, out host);
            try
            {
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                {
                    Assert.True(Json.Bool(v.Hello, "totp"));
                    // The right password with no code fails with reason totp but leaves retry on,
                    // so the same connection can send it again with the code.
                    var noCode = v.Auth("Fixed#Pass1");
                    Assert.Equal("totp", Json.Str(noCode, "reason"));
                    Assert.True(Json.Bool(noCode, "retry"));
                    Assert.Equal("auth-ok", Json.Str(v.Auth("Fixed#Pass1", Code(secret)), "k"));
                }
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                    Assert.Equal("auth-ok", Json.Str(v.Auth("Named#Pass2", Code(secret)), "k"));
            }
            finally { host.Kill(); }
        }

        [Fact]
        public void DeniedPermissionsAreLeftOutAndOnlyAllowedUsersGetIn()
        {
            var dir = App.NewDir();
            // Denies the files and shell permissions and allows only alice; the third argument to
            // Viewer.Connect is the name checked against that list.
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--deny", "files,shell", "--allow-user", "alice"));
            Process host;
            var status = App.StartHost(_server, dir, out host);
            try
            {
                using (var v = Viewer.Connect(_server, Json.Str(status, "id"), "alice"))
                {
                    var ok = v.Auth(Json.Str(status, "password"));
                    Assert.Equal("auth-ok", Json.Str(ok, "k"));
                    Assert.DoesNotContain("session.files", Json.Strings(ok, "perms"));
                    Assert.DoesNotContain("session.shell", Json.Strings(ok, "perms"));
                    Assert.Contains("session.control", Json.Strings(ok, "perms"));
                }
                using (var v = Viewer.Connect(_server, Json.Str(status, "id"), "mallory"))
                {
                    var fail = v.Auth(Json.Str(status, "password"));
                    Assert.Equal("auth-fail", Json.Str(fail, "k"));
                    // A name that is not on the allowed list is refused even with the right
                    // password, and retry is false.
                    Assert.False(Json.Bool(fail, "retry"));
                }
            }
            finally { host.Kill(); }
        }

        [Fact]
        public void AskBeforeConnectingEndsAsTheTimeoutSays()
        {
            // Runs once for each allow-after-timeout answer, each time with a new directory and
            // host. Nobody answers the prompt, so after the 5-second timeout the setting alone
            // decides.
            foreach (var allow in new[] { "yes", "no" })
            {
                var dir = App.NewDir();
                var host = App.Start("--server", _server.Url, "--data-dir", dir, "--updates", "off", "--set-password", "Fixed#Pass1",
                    "--ask-before-connect", "on", "--ask-timeout", "5", "--allow-after-timeout", allow);
                try
                {
                    string id = null;
                    // This host is started directly rather than through StartHost, so the test
                    // polls settings.json until it holds the device id.
                    Assert.True(App.WaitFor(() => (id = Json.Str(Json.Parse(File.ReadAllText(Path.Combine(dir, "settings.json"))), "deviceId")) != null));
                    using (var v = Viewer.Connect(_server, id))
                    {
                        var answer = v.Auth("Fixed#Pass1");
                        if (allow == "yes") Assert.Equal("auth-ok", Json.Str(answer, "k"));
                        else Assert.Equal("denied", Json.Str(answer, "reason"));
                    }
                }
                finally { host.Kill(); }
            }
        }
    }
}
