using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brivaza
{
    /// <summary>
    /// Keys and mouse from a viewer, put into this computer with SendInput. A key travels as a code: the name
    /// KeyboardEvent.code gives the same key ("KeyA", "Digit1", "Enter", "ControlLeft", ...), so the viewer's
    /// CodeFor and this side's table agree, and so would a viewer that only has those names.
    /// </summary>
    static class InputInjector
    {
        /// <summary>In dwExtraInfo of everything injected here, so a keyboard hook on this computer can tell it from a person's keys.</summary>
        public static readonly IntPtr Signature = (IntPtr)0x42525A41;

        // code, virtual key, extended key
        static readonly List<Tuple<string, int, bool>> Keys = Table();

        static List<Tuple<string, int, bool>> Table()
        {
            var t = new List<Tuple<string, int, bool>>();
            Action<string, int, bool> add = (code, vk, ext) => t.Add(Tuple.Create(code, vk, ext));
            for (int i = 0; i < 26; i++) add("Key" + (char)('A' + i), 0x41 + i, false);
            for (int i = 0; i < 10; i++) add("Digit" + i, 0x30 + i, false);
            for (int i = 0; i < 10; i++) add("Numpad" + i, 0x60 + i, false);
            for (int i = 1; i <= 24; i++) add("F" + i, 0x6F + i, false);
            add("Backspace", 0x08, false); add("Tab", 0x09, false); add("Enter", 0x0D, false); add("NumpadEnter", 0x0D, true);
            add("Pause", 0x13, false); add("CapsLock", 0x14, false); add("Escape", 0x1B, false); add("Space", 0x20, false);
            add("PageUp", 0x21, true); add("PageDown", 0x22, true); add("End", 0x23, true); add("Home", 0x24, true);
            add("ArrowLeft", 0x25, true); add("ArrowUp", 0x26, true); add("ArrowRight", 0x27, true); add("ArrowDown", 0x28, true);
            add("PrintScreen", 0x2C, true); add("Insert", 0x2D, true); add("Delete", 0x2E, true);
            add("MetaLeft", 0x5B, true); add("MetaRight", 0x5C, true); add("ContextMenu", 0x5D, true);
            add("NumpadMultiply", 0x6A, false); add("NumpadAdd", 0x6B, false); add("NumpadSubtract", 0x6D, false);
            add("NumpadDecimal", 0x6E, false); add("NumpadDivide", 0x6F, true); add("NumLock", 0x90, true); add("ScrollLock", 0x91, false);
            add("ShiftLeft", 0xA0, false); add("ShiftRight", 0xA1, false); add("ControlLeft", 0xA2, false); add("ControlRight", 0xA3, true);
            add("AltLeft", 0xA4, false); add("AltRight", 0xA5, true);
            add("Semicolon", 0xBA, false); add("Equal", 0xBB, false); add("Comma", 0xBC, false); add("Minus", 0xBD, false);
            add("Period", 0xBE, false); add("Slash", 0xBF, false); add("Backquote", 0xC0, false); add("BracketLeft", 0xDB, false);
            add("Backslash", 0xDC, false); add("BracketRight", 0xDD, false); add("Quote", 0xDE, false); add("IntlBackslash", 0xE2, false);
            return t;
        }

        /// <summary>The code for a key as a keyboard hook reports it; null for a key that is not passed on.</summary>
        public static string CodeFor(int vk, bool extended)
        {
            // The same key with the other flag: the arrow keys of a keypad without Num Lock, say.
            var k = Keys.FirstOrDefault(e => e.Item2 == vk && e.Item3 == extended) ?? Keys.FirstOrDefault(e => e.Item2 == vk);
            return k == null ? null : k.Item1;
        }

        // What the injected input holds down; only the input thread (InputQueue) touches these.
        static readonly HashSet<string> HeldKeys = new HashSet<string>();
        static readonly HashSet<int> HeldButtons = new HashSet<int>();

        const int MoveFlag = 0x0001, Absolute = 0x8000, VirtualDesk = 0x4000, Wheel = 0x0800, HWheel = 0x1000;
        const int KeyUp = 0x0002, Extended = 0x0001, Unicode = 0x0004;
        // down and up flags of the left, middle, right, back and forward buttons
        static readonly int[] Down = { 0x0002, 0x0020, 0x0008, 0x0080, 0x0080 }, Up = { 0x0004, 0x0040, 0x0010, 0x0100, 0x0100 };

        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEINPUT { public int dx, dy, mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        struct KEYBDINPUT { public ushort wVk, wScan; public int dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Explicit)]
        struct Union { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

        // Sequential, so the union lands where Windows puts it on 32 and 64 bits alike.
        [StructLayout(LayoutKind.Sequential)]
        struct INPUT { public int type; public Union u; }

        [DllImport("user32.dll", SetLastError = true)] static extern int SendInput(int count, INPUT[] inputs, int size);
        [DllImport("user32.dll")] static extern int MapVirtualKeyW(int code, int type);
        [DllImport("sas.dll")] static extern void SendSAS(bool asUser);

        static void Send(params INPUT[] inputs) { SendInput(inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT))); }

        static INPUT MouseInput(Point p, int flags, int data)
        {
            // 0..65535 across the whole virtual desk; this rounding lands on pixel p exactly.
            Rectangle desk = ScreenCapturer.AreaOf(ScreenCapturer.Screens(), -1);
            int dx = (int)(((long)(p.X - desk.X) * 65536 + desk.Width - 1) / desk.Width);
            int dy = (int)(((long)(p.Y - desk.Y) * 65536 + desk.Height - 1) / desk.Height);
            return new INPUT { type = 0, u = new Union { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags | MoveFlag | Absolute | VirtualDesk, dwExtraInfo = Signature } } };
        }

        static INPUT KeyInput(int vk, int scan, int flags)
        {
            return new INPUT { type = 1, u = new Union { ki = new KEYBDINPUT { wVk = (ushort)vk, wScan = (ushort)scan, dwFlags = flags, dwExtraInfo = Signature } } };
        }

        /// <summary>Moves the pointer to a point of the desk.</summary>
        public static void Move(Point p) { Send(MouseInput(p, 0, 0)); }

        /// <summary>Presses or lets go of a button (0 left, 1 middle, 2 right, 3 back, 4 forward) at a point of the desk.</summary>
        public static void Button(Point p, int button, bool down)
        {
            if (button < 0 || button > 4) return;
            Send(MouseInput(p, down ? Down[button] : Up[button], button >= 3 ? button - 2 : 0));
            if (down) HeldButtons.Add(button); else HeldButtons.Remove(button);
        }

        /// <summary>Turns the wheel at a point of the desk, in the units of WHEEL_DELTA (120 a notch).</summary>
        public static void Turn(Point p, int dx, int dy)
        {
            if (dy != 0) Send(MouseInput(p, Wheel, dy));
            if (dx != 0) Send(MouseInput(p, HWheel, dx));
        }

        /// <summary>Presses or lets go of the key a code names; an unknown code does nothing.</summary>
        public static void Key(string code, bool down)
        {
            var k = Keys.FirstOrDefault(e => e.Item1 == code);
            if (k == null) return;
            Send(KeyInput(k.Item2, MapVirtualKeyW(k.Item2, 0), (k.Item3 ? Extended : 0) | (down ? 0 : KeyUp)));
            if (down) HeldKeys.Add(code); else HeldKeys.Remove(code);
        }

        /// <summary>Types text as characters, whatever the keyboard layout here; a line break is Enter.</summary>
        public static void Type(string text)
        {
            foreach (char c in text)
            {
                if (c == '\r') continue;
                if (c == '\n') Send(KeyInput(0x0D, MapVirtualKeyW(0x0D, 0), 0), KeyInput(0x0D, MapVirtualKeyW(0x0D, 0), KeyUp));
                else Send(KeyInput(0, c, Unicode), KeyInput(0, c, Unicode | KeyUp));
            }
        }

        /// <summary>Ctrl+Alt+Del, which only Windows itself can give (SendSAS; as SYSTEM, or with the policy that allows it).</summary>
        public static void SecureAttention()
        {
            SendSAS(!string.Equals(Environment.UserName, "SYSTEM", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Lets go of every key and button the injected input still holds down.</summary>
        public static void ReleaseAll()
        {
            foreach (string code in HeldKeys.ToList()) Key(code, false);
            foreach (int b in HeldButtons.ToList()) Button(System.Windows.Forms.Cursor.Position, b, false);
        }
    }
}
