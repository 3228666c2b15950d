using System;
using System.Management;

namespace Brivaza
{
    /// <summary>What this computer and its person are called.</summary>
    static class SystemInfo
    {
        public static string OsName()
        {
            try
            {
                using (var q = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in q.Get()) return ((string)o["Caption"]).Trim();
            }
            catch { }
            return Environment.OSVersion.VersionString;
        }

        /// <summary>The user signed in at the console ("DOMAIN\user"), or this process's user where that can't be read.</summary>
        public static string LoggedOnUser()
        {
            try
            {
                using (var q = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in q.Get()) if (o["UserName"] is string u && u.Length > 0) return u;
            }
            catch { }
            return Environment.UserName;
        }

        /// <summary>The name to show for the person at this computer.</summary>
        public static string PersonName() { return Environment.UserName; }
    }
}
