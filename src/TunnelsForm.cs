using System;
using System.Drawing;
using System.Windows.Forms;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    sealed class TunnelsForm : Form
    {
        public Action<int, string, int> ReverseAsked;
        public TunnelsForm(TunnelClient client, Icon icon, string name) { throw new NotImplementedException("issue 8: port forwarding"); }
        public void ReverseResult(int port, string target, string error) { throw new NotImplementedException("issue 8: port forwarding"); }
    }
}
