using System.Drawing;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>A small modal dialog that asks for one line of text.</summary>
    internal static class Prompt
    {
        /// <summary>The text typed, or null when the dialog is cancelled.</summary>
        public static string Ask(IWin32Window owner, string title, string label, string initial)
        {
            using (var form = new ThemedForm())
            {
                form.Text = title;
                form.BackColor = Theme.Surface;
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.AutoScaleDimensions = new SizeF(96f, 96f);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false; form.MinimizeBox = false; form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;

                int high = TextRenderer.MeasureText(label ?? "", form.Font, new Size(400, 0), TextFormatFlags.WordBreak).Height;
                var text = new Label { Text = label, ForeColor = Theme.Ink, Location = new Point(20, 18), Size = new Size(400, high + 4) };
                int y = 18 + high + 14;
                var box = new TextBox { Text = initial ?? "", Location = new Point(20, y), Size = new Size(400, 26), BorderStyle = BorderStyle.FixedSingle };
                y += 40;
                var ok = Theme.PrimaryButton("OK"); ok.SetBounds(212, y, 100, 34);
                var cancel = Theme.QuietButton("Cancel"); cancel.SetBounds(320, y, 100, 34);
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                form.Controls.AddRange(new Control[] { text, box, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                form.ClientSize = new Size(440, y + 52);
                form.Shown += delegate { box.SelectAll(); box.Focus(); };
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
