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
    }
}
