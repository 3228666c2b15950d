using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Brivaza
{
    /// <summary>The Windows service "Brivaza" that gives unattended access: where it lives and what it reports.</summary>
    static class ServiceControl
    {
        public const string Name = "Brivaza";
        const string StatusKey = "SOFTWARE\\Brivaza\\Status";
        /// <summary>Set by --msi: the installer package owns the files and the uninstall entry.</summary>
        public static bool FromMsi;

        public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Brivaza"); } }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "Brivaza.exe"); } }

        /// <summary>False where there is no service control manager.</summary>
        public static bool IsInstalled()
        {
            try { return ServiceController.GetServices().Any(s => s.ServiceName == Name); }
            catch { return false; }
        }

        public static bool IsRunning()
        {
            try { using (var s = new ServiceController(Name)) return s.Status == ServiceControllerStatus.Running; }
            catch { return false; }
        }

        public static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>The helper's ID and link status, for the window that shows the installed service.</summary>
        public static void PublishStatus(string deviceId, string status)
        {
            try
            {
                using (var k = Registry.LocalMachine.CreateSubKey(StatusKey))
                {
                    k.SetValue("DeviceId", deviceId ?? "");
                    k.SetValue("Status", status ?? "");
                }
            }
            catch (Exception e) { Log.Info("status not published: " + e.Message); }
        }

        public static string ReadStatus(string name)
        {
            try { using (var k = Registry.LocalMachine.OpenSubKey(StatusKey)) return k == null ? null : k.GetValue(name) as string; }
            catch { return null; }
        }

        // Exit codes of --install and --uninstall (Program gives 5 when elevation is refused):
        // 0 done, 1 the program files could not be copied (or their removal not started), 2 the
        // machine settings could not be written, 3 the service could not be created or removed,
        // 4 it could not be started.
        const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Brivaza";

        /// <summary>This program's file (under Mono the process is mono itself, so not MainModule).</summary>
        static string SelfExe { get { return typeof(ServiceControl).Assembly.Location; } }

        /// <summary>Runs this program elevated with those arguments and waits; false when the prompt was refused or the run failed.</summary>
        public static bool Elevate(string args)
        {
            // Where the verb doesn't elevate (UAC off; Mono, which runs the exe as it is), the copy
            // is no admin either and would ask again, and its copy again: it gives up instead.
            if (Environment.GetCommandLineArgs().Contains("--elevated")) return false;
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(SelfExe, args + " --elevated") { Verb = "runas", UseShellExecute = true }))
                {
                    p.WaitForExit();
                    Log.Info("elevated run (" + args.Split(' ')[0] + ") ended with " + p.ExitCode);
                    return p.ExitCode == 0;
                }
            }
            catch (Exception e) { Log.Info("elevation failed: " + e.Message); return false; }
        }

        /// <summary>Copies the program to InstallDir, writes the machine settings from the import file (ID, key, server, salt, password) and the arguments, creates and starts the service.</summary>
        public static int Install(string server, string enroll, string password, string importFile)
        {
            try
            {
                string from = Path.GetDirectoryName(SelfExe);
                // Nothing to copy when the installer package has put the files there, or when
                // this copy runs from there.
                if (!FromMsi && !string.Equals(Path.GetFullPath(from), Path.GetFullPath(InstallDir), StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(InstallDir);
                    File.Copy(SelfExe, InstalledExe, true);
                    foreach (var dll in Directory.GetFiles(from, "*.dll")) File.Copy(dll, Path.Combine(InstallDir, Path.GetFileName(dll)), true);
                }
            }
            catch (Exception e) { Log.Error("install: files not copied", e); return 1; }
            try
            {
                Settings.ChooseDir(true);
                var s = Settings.Load(true);
                if (importFile != null)
                {
                    var lines = File.ReadAllLines(importFile);
                    Func<int, string> line = i => i < lines.Length && lines[i].Length > 0 ? lines[i] : null;
                    s.DeviceId = line(0) ?? s.DeviceId; s.DeviceKey = line(1) ?? s.DeviceKey;
                    s.Server = line(2) ?? s.Server; s.Salt = line(3) ?? s.Salt;
                    password = password ?? line(4);
                }
                if (server != null) s.Server = server.TrimEnd('/');
                if (enroll != null) s.EnrollToken = enroll;
                if (string.IsNullOrEmpty(s.Salt)) s.Salt = Convert.ToBase64String(Crypto.RandomBytes(16));
                // Hashed as --set-password does, against the settings' salt.
                if (password != null) s.FixedPassword = Convert.ToBase64String(Crypto.Pbkdf2(password, Convert.FromBase64String(s.Salt), HostManager.Iterations));
                s.Save(true);
            }
            catch (Exception e) { Log.Error("install: settings not written", e); return 2; }
            if (Sc("create " + Name + " binPath= \"\\\"" + InstalledExe + "\\\" --service\" start= auto DisplayName= " + Name) != 0) return 3;
            if (Sc("start " + Name) != 0) return 4;
            if (!FromMsi)
            {
                try
                {
                    using (var k = Registry.LocalMachine.CreateSubKey(UninstallKey))
                    {
                        k.SetValue("DisplayName", Name);
                        k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
                        k.SetValue("DisplayIcon", InstalledExe + ",0");
                        k.SetValue("Publisher", Name);
                        k.SetValue("DisplayVersion", Program.Version);
                    }
                }
                catch (Exception e) { Log.Info("install: no uninstall entry: " + e.Message); }
            }
            Log.Info("unattended access installed in " + InstallDir);
            return 0;
        }

        /// <summary>Stops and removes the service, Brand's shortcut, the uninstall entry and the program files; unless quiet, says so when something stayed.</summary>
        public static int Uninstall(bool quiet)
        {
            int code = 0;
            if (IsInstalled())
            {
                try
                {
                    // OnStop ends the helper before the service reports stopped.
                    using (var s = new ServiceController(Name))
                        if (s.Status != ServiceControllerStatus.Stopped) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                }
                catch (Exception e) { Log.Info("uninstall: service not stopped: " + e.Message); }
                if (Sc("delete " + Name) != 0) code = 3;
            }
            // Before the files go: it reads its mark in InstallDir.
            Brand.RemoveShortcut();
            if (!FromMsi)
            {
                try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch (Exception e) { Log.Info("uninstall: entry stays: " + e.Message); }
                // This copy may be running from InstallDir, and a running exe can't be deleted:
                // cmd waits about three seconds (ping) after this process has ended, then
                // removes the folder.
                try
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + InstallDir + "\"")
                    { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                }
                catch (Exception e) { Log.Info("uninstall: files stay: " + e.Message); if (code == 0) code = 1; }
            }
            Log.Info("unattended access removed (" + code + ")");
            if (code != 0 && !quiet) MessageBox.Show("Unattended access could not be removed completely. See " + Path.Combine(Settings.Dir ?? "", "brivaza.log") + ".", Name);
            return code;
        }

        /// <summary>Runs sc.exe with these arguments; its exit code, -1 when it could not run.</summary>
        static int Sc(string args)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("sc.exe", args) { CreateNoWindow = true, UseShellExecute = false }))
                {
                    p.WaitForExit();
                    Log.Info("sc " + args + ": " + p.ExitCode);
                    return p.ExitCode;
                }
            }
            catch (Exception e) { Log.Info("sc " + args + ": " + e.Message); return -1; }
        }
    }
}
