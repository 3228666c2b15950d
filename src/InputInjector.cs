using System;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    static class InputInjector
    {
        public static readonly IntPtr Signature = (IntPtr)0x42525A41;
        public static string CodeFor(int vk, bool extended) { throw new NotImplementedException("issue 5: input"); }
        public static void ReleaseAll() { throw new NotImplementedException("issue 5: input"); }
    }
}
