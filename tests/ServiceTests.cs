/*
 * Tests unattended mode. A helper process run against the test server must enrol, show as online
 * in service mode, publish its device id where the service info screen reads it, and accept a
 * password login. Install must write the machine settings from an import file and its arguments,
 * and a run by a non-root user must end with 5 and log that. Run starts a process in a folder that
 * also serves as its HOME.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Brivaza.Tests
{
    /// <summary>Unattended access. No service control manager here: install goes as far as sc.exe, and the helper runs by itself.</summary>
    [Collection("server")]
    public class ServiceTests
    {
        readonly ServerFixture _server;
        public ServiceTests(ServerFixture server) { _server = server; }

        [Fact]
        public void HelperGoesOnlinePublishesItsStatusAndLetsAViewerIn()
        {
            var dir = App.NewDir();
            // The fixed password is set by a --config run before the helper starts, so the helper
            // reads it from the folder.
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--set-password", "Helper#Pass9"));
            var helper = App.Start("--server", _server.Url, "--data-dir", dir, "--helper");
            try
            {
                string id = null;
                // The device id appears in settings.json only after enrolment, and the wait also
                // needs the server to report that id online; the assignment inside the lambda
                // keeps the id for later use.
                Assert.True(App.WaitFor(() => (id = Json.Str(Json.Parse(File.ReadAllText(Path.Combine(dir, "settings.json"))), "deviceId")) != null
                    && Json.Bool(_server.Call("GET", "/stand-in/agents/" + id), "online")));
                Assert.Equal("service", Json.Str(_server.Call("GET", "/stand-in/agents/" + id), "mode"));
                // Where ServiceInfoForm reads it (HKLM; Mono keeps it under /etc/mono/registry).
                Assert.True(App.WaitFor(() => ServiceControl.ReadStatus("DeviceId") == id));
                using (var v = Viewer.Connect(_server, id))
                {
                    // The hello offers password auth because a fixed password is set.
                    Assert.Equal("password", Json.Str(v.Hello, "auth"));
                    Assert.Equal("auth-ok", Json.Str(v.Auth("Helper#Pass9"), "k"));
                    Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("connected (password)")));
                }
            }
            finally { helper.Kill(); }
        }

        // Runs as root, as CI does: Mono counts root as an administrator.
        [Fact]
        public void InstallWritesTheMachineSettingsAndWithoutAdminRightsReturns5()
        {
            var work = App.NewDir();
            var file = Path.Combine(work, "import.tmp");
            var salt = Convert.ToBase64String(Crypto.RandomBytes(16));
            // The import file lines are, in order: the device id, the device key, a server URL,
            // the salt and the fixed password.
            File.WriteAllLines(file, new[] { "123456789", "device-key", "http://127.0.0.1:1", salt, "Unattend#Pw7" });
            var machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brivaza", "settings.json");
            // The machine-wide settings are saved first and afterwards put back, or their folder
            // is deleted, because install writes outside the test folders.
            var before = File.Exists(machine) ? File.ReadAllText(machine) : null;
            try
            {
                // An administrator goes straight on: files copied, settings written from the import
                // file and the arguments, then sc.exe, which isn't here: 3.
                Assert.Equal(3, Run(work, "mono", "\"" + App.Exe + "\" --install --server http://127.0.0.1:2 --enroll enroll-token-0123456789 --import \"" + file + "\""));
                Assert.True(File.Exists(Path.Combine(work, ServiceControl.InstalledExe)));
                var s = Json.Parse(File.ReadAllText(machine));
                Assert.Equal("123456789", Json.Str(s, "deviceId"));
                Assert.Equal("device-key", Json.Str(s, "deviceKey"));
                // The --server argument takes precedence over the URL given in the import file.
                Assert.Equal("http://127.0.0.1:2", Json.Str(s, "server"));
                Assert.Equal("enroll-token-0123456789", Json.Str(s, "enrollToken"));
                Assert.Equal(salt, Json.Str(s, "salt"));
                // The fixed password is hashed with the imported salt, not with a new one.
                Assert.Equal(Convert.ToBase64String(Crypto.Pbkdf2("Unattend#Pw7", Convert.FromBase64String(salt), 100000)), Json.Str(s, "fixedPassword"));
            }
            finally
            {
                if (before != null) File.WriteAllText(machine, before);
                else Directory.Delete(Path.GetDirectoryName(machine), true);
            }

            // Someone else: the "runas" copy (under Mono the program as it is) is no administrator
            // either and gives up rather than asking again.
            var copy = App.NewDir();
            // A full copy of the program folder is what the non-root user runs.
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(App.Exe))) File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
            var home = App.NewDir();
            // The home folder is opened to everyone so that the non-root user can write its log
            // there.
            Run(home, "chmod", "777 \"" + home + "\"");
            // setpriv runs mono as a non-root user and group with no extra groups, so the program
            // does not count as an administrator.
            var psi = new ProcessStartInfo("setpriv", "--reuid=65534 --regid=65534 --clear-groups mono \"" + Path.Combine(copy, "Brivaza.exe") + "\" --install --import \"" + file + "\"") { UseShellExecute = false, WorkingDirectory = home };
            psi.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(5, p.ExitCode);
            }
            // The log is written under that HOME's .config folder and records the exit code of the
            // elevated attempt.
            Assert.Contains("elevated run (--install) ended with 5", File.ReadAllText(Path.Combine(home, ".config", "Brivaza", "brivaza.log")));
        }

        static int Run(string dir, string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = dir };
            psi.EnvironmentVariables["HOME"] = dir;
            using (var p = Process.Start(psi))
            {
                // A run that lasts longer than 60 seconds is killed and raised as a
                // TimeoutException instead of hanging the test.
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(exe + " did not end"); }
                return p.ExitCode;
            }
        }
    }
}
