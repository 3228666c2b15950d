using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    sealed class ScreenCapturer : IDisposable
    {
        public double GrabMs, DiffMs, EncodeMs;
        public string Method;
        public bool UseFastCapture = true;
        public void SetArea(Rectangle area) { throw new NotImplementedException("issue 5: screen"); }
        public void ForceFull() { throw new NotImplementedException("issue 5: screen"); }
        public List<EncodedRect> Capture(out bool gone) { throw new NotImplementedException("issue 5: screen"); }
        /// <summary>The monitors, in the order the viewer numbers them.</summary>
        public static List<ScreenInfo> Screens()
        {
            var all = Screen.AllScreens;
            return all.Select((s, i) => new ScreenInfo { Id = i, X = s.Bounds.X, Y = s.Bounds.Y, W = s.Bounds.Width, H = s.Bounds.Height, Primary = s.Primary, Name = "Monitor " + (i + 1) }).ToList();
        }
        public static List<KeyValuePair<IntPtr, string>> ShareableWindows() { throw new NotImplementedException("issue 5: screen"); }
        public void Dispose() { }
    }
}
