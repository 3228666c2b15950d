/*
 * P/Invoke declarations for GDI, user32 and the C runtime; each returns what the native function
 * returns.
 */
using System;
using System.Runtime.InteropServices;

namespace Brivaza
{
    /// <summary>Windows calls that several files share.</summary>
    static unsafe class Native
    {
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr handle);

        [DllImport("user32.dll")]
        public static extern bool LockWorkStation();

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// msvcrt exports C functions, hence Cdecl; the count is UIntPtr to match the native size
        /// type.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte* memcpy(byte* dest, byte* src, UIntPtr count);
    }
}
