using System;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    static class Wallpaper
    {
        public static void Restore() { throw new NotImplementedException("issue 5: wallpaper"); }
    }
}
