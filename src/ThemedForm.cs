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
    }
}
