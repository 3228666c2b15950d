using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>
    /// A surface panel with a thin rounded border and, unless Plain, a title painted at the top
    /// (content goes below about y = 46). A plain card is a bare box, used as a text field frame.
    /// </summary>
    internal sealed class Card : Panel
    {
        private string _title;
        private bool _plain;

        public Card()
        {
            BackColor = Theme.Surface;
            ForeColor = Theme.Ink;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; Invalidate(); }
        }

        public bool Plain
        {
            get { return _plain; }
            set { _plain = value; Invalidate(); }
        }

        // A text box in the card takes the card's colour, so it reads as one field in either look.
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (e.Control is TextBox) e.Control.BackColor = BackColor;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = g.DpiX / 96f;
            float radius = (_plain ? 6 : 10) * s;
            using (var edge = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), radius))
            using (var pen = new Pen(Theme.Line))
            {
                // The corners outside the border take the parent's colour.
                using (var outside = new Region(ClientRectangle))
                using (var parent = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Page))
                {
                    outside.Exclude(edge);
                    g.FillRegion(parent, outside);
                }
                g.DrawPath(pen, edge);
            }
            if (!_plain && !string.IsNullOrEmpty(_title))
            {
                using (var f = Theme.Display(11f))
                    TextRenderer.DrawText(g, _title, f, new Point((int)(20 * s), (int)(16 * s)), Theme.Ink, TextFormatFlags.NoPrefix);
            }
        }
    }
}
