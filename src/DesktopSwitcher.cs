using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Brivaza
{
    /// <summary>
    /// The desktop that gets the keyboard and mouse changes for the sign-in screen, UAC prompts and the lock screen.
    /// Run as SYSTEM (the helper), the capture and input threads move onto it, so the viewer sees and works those too.
    /// </summary>
    static class DesktopSwitcher
    {
        public static bool Enabled;

        const uint GenericAll = 0x10000000, ReadObjects = 0x0001;

        [ThreadStatic] static string _mine;     // the desktop this thread moved onto; null: the one it started on
        [ThreadStatic] static IntPtr _desk;

        [DllImport("user32.dll")] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetUserObjectInformationW(IntPtr obj, int index, StringBuilder info, int length, out int needed);
        [DllImport("user32.dll")] static extern bool SetThreadDesktop(IntPtr desk);
        [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr desk);

        /// <summary>The input desktop's name ("Default", "Winlogon", "Screen-saver"); null when it cannot be read.</summary>
        public static string CurrentName
        {
            get
            {
                IntPtr d = OpenInputDesktop(0, false, ReadObjects);
                if (d == IntPtr.Zero) return null;
                try { return NameOf(d); }
                finally { CloseDesktop(d); }
            }
        }

        static string NameOf(IntPtr desk)
        {
            var name = new StringBuilder(256);
            int needed;
            return GetUserObjectInformationW(desk, 2 /*UOI_NAME*/, name, name.Capacity * 2, out needed) ? name.ToString() : null;
        }

        /// <summary>Moves the calling thread onto the input desktop when it has changed; true when it moved.</summary>
        public static bool Follow()
        {
            if (!Enabled) return false;
            IntPtr d = OpenInputDesktop(0, false, GenericAll);
            if (d == IntPtr.Zero) return false;
            string name = NameOf(d);
            if (name == null || name == (_mine ?? "Default") || !SetThreadDesktop(d)) { CloseDesktop(d); return false; }
            if (_desk != IntPtr.Zero) CloseDesktop(_desk);
            _desk = d; _mine = name;
            return true;
        }
    }
}
