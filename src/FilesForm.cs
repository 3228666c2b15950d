using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    sealed class FilesForm : Form
    {
        public FilesForm(SecureChannel ch, Icon icon, string name) { throw new NotImplementedException("issue 6: files"); }
        public void OnMessage(Dictionary<string, object> d) { throw new NotImplementedException("issue 6: files"); }
        public void OnChunk(byte[] frame) { throw new NotImplementedException("issue 6: files"); }
    }
}
