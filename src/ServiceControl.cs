using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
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

        public static bool Elevate(string args) { throw new NotImplementedException("issue 11: unattended access"); }
        public static int Install(string server, string enroll, string password, string importDir) { throw new NotImplementedException("issue 11: unattended access"); }
        public static int Uninstall(bool quiet) { throw new NotImplementedException("issue 11: unattended access"); }
    }
}
