using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Brivaza
{
    // A shell until the options issue lands, except the weak-password rule that --check-password rests on.
    sealed class OptionsForm : Form
    {
        static readonly string[] Common = { "password", "passwort", "qwerty", "azerty", "letmein", "welcome", "admin", "brivaza", "iloveyou", "monkey", "dragon", "abc123", "111111", "123456" };

        public OptionsForm(Settings settings, HostManager host, ServerLink link, Icon icon, int tab) { throw new NotImplementedException("issue 10: options"); }

        public static bool Unlock(IWin32Window owner, Settings settings) { throw new NotImplementedException("issue 10: options"); }

        /// <summary>Weak: a common password inside it, one character repeated, a run such as "12345678" or "abcdefgh", or fewer than four different characters.</summary>
        public static bool IsWeak(string password)
        {
            var p = password.ToLowerInvariant();
            if (Common.Any(c => p.Contains(c))) return true;
            if (p.Distinct().Count() < 4) return true;
            bool up = true, down = true;
            for (int i = 1; i < p.Length; i++)
            {
                up &= p[i] == p[i - 1] + 1;
                down &= p[i] == p[i - 1] - 1;
            }
            return up || down;
        }
    }
}
