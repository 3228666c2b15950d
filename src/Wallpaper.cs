using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Brivaza
{
    /// <summary>
    /// Takes the desktop picture away while sessions run (when the organisation's policy says so): a plain colour is
    /// quicker to send. Only this logon's desktop changes, not the saved setting, so a crash leaves the picture in place.
    /// </summary>
    static class Wallpaper
    {
        const int GetWallpaper = 0x73, SetWallpaper = 0x14, SendChange = 0x02;
        static readonly object Gate = new object();
        static string _saved;       // the picture that was there; null while nothing is hidden

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SystemParametersInfoW")]
        static extern bool Get(int action, int size, StringBuilder path, int flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SystemParametersInfoW")]
        static extern bool Set(int action, int unused, string path, int flags);

        public static void Hide()
        {
            lock (Gate)
            {
                if (_saved != null) return;
                var path = new StringBuilder(260);
                if (!Get(GetWallpaper, path.Capacity, path, 0)) return;
                _saved = path.ToString();
                Set(SetWallpaper, 0, "", SendChange);
            }
        }

        public static void Restore()
        {
            lock (Gate)
            {
                if (_saved == null) return;
                Set(SetWallpaper, 0, _saved, SendChange);
                _saved = null;
            }
        }
    }
}
