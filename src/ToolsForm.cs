using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    sealed class ToolsForm : Form
    {
        public ToolsForm(SecureChannel ch, Icon icon, string name, bool shell) { throw new NotImplementedException("issue 7: tools"); }
        public void OnMessage(Dictionary<string, object> d) { throw new NotImplementedException("issue 7: tools"); }
    }
}
