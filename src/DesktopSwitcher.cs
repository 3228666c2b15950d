using System;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    static class DesktopSwitcher
    {
        public static bool Enabled;
        public static string CurrentName { get { throw new NotImplementedException("issue 5: input desktop"); } }
    }
}
