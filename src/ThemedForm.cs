using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>The base of Brivaza's own windows: page colour, ink, the UI font and the app icon. Subclasses change what they need.</summary>
    internal class ThemedForm : Form
    {
        public ThemedForm()
        {
            BackColor = Theme.Page;
            ForeColor = Theme.Ink;
            Font = Theme.Ui(9.5f);
            Icon = Theme.AppIcon();
        }

        /// <summary>The window's dots per inch, read from its Graphics: Mono's Control has no DeviceDpi.</summary>
        protected new int DeviceDpi { get { using (var g = CreateGraphics()) return (int)g.DpiX; } }

        protected override void OnLoad(EventArgs e)
        {
            if (Type.GetType("Mono.Runtime") != null) AlignLinksLeft(Controls);
            base.OnLoad(e);
        }

        /// <summary>
        /// Mono's LinkLabel draws and takes clicks only with its text aligned left: each link aligned right or centred
        /// is aligned left and narrowed to its text against that side of the box it was given, again whenever its text
        /// changes or it is moved.
        /// </summary>
        static void AlignLinksLeft(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                AlignLinksLeft(c.Controls);
                var link = c as LinkLabel;
                int a = link == null ? 0 : (int)link.TextAlign;
                bool right = (a & 0x444) != 0;
                if ((a & 0x666) == 0) continue;             // none, or aligned left already
                link.TextAlign = (ContentAlignment)(right ? a >> 2 : a >> 1);
                var box = link.Bounds;
                bool fitting = false;
                Action fit = delegate
                {
                    fitting = true;
                    int w = Math.Min(box.Width, link.PreferredWidth);
                    link.SetBounds(right ? box.Right - w : box.X + (box.Width - w) / 2, box.Y, w, box.Height);
                    fitting = false;
                };
                link.LocationChanged += delegate { if (!fitting) { box.Location = link.Location; fit(); } };
                link.TextChanged += delegate { fit(); };
                fit();
            }
        }
    }
}
