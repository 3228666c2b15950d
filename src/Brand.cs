using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Brivaza
{
    /// <summary>
    /// The team's logo and details as this machine shows them: a shortcut
    /// on the public desktop with the logo as its icon, and the team's
    /// details kept in the install folder for later. All best-effort:
    /// whatever goes wrong leaves the desktop as it was.
    /// </summary>
    internal static class Brand
    {
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr a, IntPtr b);

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id,
            uint flags, IntPtr token, out IntPtr path);

        /// <summary>The logo from a data URL with the picture bytes inside,
        /// or null if there is none or it cannot be read.</summary>
        public static Image Picture(string data)
        {
            try
            {
                if (String.IsNullOrEmpty(data) || !data.StartsWith("data:image/")) return null;
                // Everything after the first comma is taken as base64; with no comma IndexOf gives
                // -1 and the whole string is decoded, which fails and returns null.
                byte[] bytes = Convert.FromBase64String(data.Substring(data.IndexOf(',') + 1));
                using (var ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch (Exception ex) { Log.Info("logo: " + ex.Message); return null; }
        }

        /// <summary>
        /// The picture on a transparent square canvas, scaled to fit and
        /// centred without distorting it.
        /// </summary>
        static Bitmap Square(Image img, int size)
        {
            var dst = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dst))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // The smaller factor makes the longer side fill the square; a 200 by 100 logo at
                // 32 becomes 32 by 16, drawn 8 pixels down.
                float s = Math.Min((float)size / img.Width, (float)size / img.Height);
                float w = img.Width * s, h = img.Height * s;
                g.DrawImage(img, (size - w) / 2, (size - h) / 2, w, h);
            }
            return dst;
        }

        /// <summary>The logo as a 32 by 32 icon, or null.</summary>
        public static Icon IconOf(Image img)
        {
            if (img == null) return null;
            try
            {
                using (var sq = Square(img, 32))
                {
                    // The icon is a copy of the one made from a handle to the bitmap, so it owns
                    // its handle, stays usable after the square is disposed, and the made one is
                    // destroyed at once.
                    IntPtr h = sq.GetHicon();
                    try { using (var made = Icon.FromHandle(h)) return (Icon)made.Clone(); }
                    finally { Native.DestroyIcon(h); }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The logo as a Windows icon file: 16, 24, 32, 48, 64 and 256
        /// pixels, each its own PNG inside the one file. This is what the
        /// shortcut points at.
        /// </summary>
        public static byte[] IconFile(Image img)
        {
            int[] sizes = new int[] { 16, 24, 32, 48, 64, 256 };
            var pngs = new byte[sizes.Length][];
            for (int i = 0; i < sizes.Length; i++)
            {
                using (var sq = Square(img, sizes[i]))
                using (var ms = new MemoryStream())
                {
                    sq.Save(ms, ImageFormat.Png);
                    pngs[i] = ms.ToArray();
                }
            }
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                /* ICONDIR: reserved, type 1 = icons, an entry count. */
                w.Write((short)0);
                w.Write((short)1);
                w.Write((short)sizes.Length);
                // Header is 6 bytes and each directory entry 16, so the first PNG starts after 6 +
                // 16 * 6 = 102 bytes; each later image starts where the one before ended.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    /* ICONDIRENTRY: width and height (0 for 256), colours,
                     * reserved, planes, bits per pixel, byte count, offset. */
                    w.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
                    w.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
                    w.Write((byte)0);
                    w.Write((byte)0);
                    w.Write((short)1);
                    w.Write((short)32);
                    w.Write(pngs[i].Length);
                    w.Write(offset);
                    offset += pngs[i].Length;
                }
                foreach (var p in pngs) w.Write(p);
                return ms.ToArray();
            }
        }

        static string PublicDesktop()
        {
            IntPtr p;
            /* FOLDERID_PublicDesktop. */
            if (SHGetKnownFolderPath(new Guid("C4AA340D-F20F-4863-AFEF-F87EF2E6BA25"), 0, IntPtr.Zero, out p) != 0) return null;
            try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(p); }
            finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p); }
        }

        static string IconPath { get { return Path.Combine(ServiceControl.InstallDir, "brand.ico"); } }
        static string MarkPath { get { return Path.Combine(ServiceControl.InstallDir, "brand.txt"); } }

        /// <summary>The file name with anything Windows will not have in a
        /// shortcut name taken out.</summary>
        static string Clean(string name)
        {
            var sb = new StringBuilder();
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char ch in name ?? "")
                if (Array.IndexOf(bad, ch) < 0 && ch >= 32) sb.Append(ch);
            // Trailing dots are removed because Windows strips them from file names, which would
            // make the name on disk differ from the one recorded in the mark.
            string s = sb.ToString().Trim().TrimEnd('.');
            // Capped at 60 characters and trimmed again, so a cut cannot leave a trailing space.
            return s.Length <= 60 ? s : s.Substring(0, 60).Trim();
        }

        /// <summary>
        /// Put a shortcut to the installed program on this machine's public
        /// desktop, with the team's logo as its icon. Without a logo the
        /// shortcut stays in the plain Brivaza form, and nothing at all is
        /// done if the program is not installed here.
        /// </summary>
        /// <param name="team">The team name, for the shortcut's own name.</param>
        /// <param name="logo">The team's logo as a data URL, or nothing at
        /// all for no logo.</param>
        public static void Shortcut(string team, string logo)
        {
            try
            {
                if (!ServiceControl.IsInstalled() || !File.Exists(ServiceControl.InstalledExe)) return;
                string dir = PublicDesktop();
                if (dir == null || !Directory.Exists(dir)) return;
                using (var img = Picture(logo))
                {
                    // A team name that cleans down to nothing falls back to the plain form even
                    // with a logo, so the shortcut never gets a bare " Support" name.
                    bool branded = img != null && Clean(team) != "";
                    string name = branded ? Clean(team) + " Support" : "Brivaza";
                    /* A logo can be taken down again: the shortcut has to
                     * be rebuilt then too, with the logo gone, and its old
                     * file removed with it if its name changed. */
                    string mark = name + "|" + (branded ? logo.GetHashCode().ToString("x") + "." + logo.Length : "");
                    string lnk = Path.Combine(dir, name + ".lnk");
                    string prev = File.Exists(MarkPath) ? File.ReadAllText(MarkPath) : "";
                    // Nothing to do only when both the mark matches and the shortcut is still
                    // there; a shortcut deleted by hand is recreated.
                    if (prev == mark && File.Exists(lnk)) return;
                    string prevLnk = prev.Contains("|")
                        ? Path.Combine(dir, prev.Substring(0, prev.IndexOf('|')) + ".lnk") : null;
                    // Ordinal ignore-case because desktop file names are not case-sensitive;
                    // deleting the file just about to be rewritten would gain nothing.
                    if (prevLnk != null && !String.Equals(prevLnk, lnk, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(prevLnk); } catch { }
                    // The icon file must exist before the shortcut refers to it; without a logo
                    // the shortcut takes its icon from the program itself.
                    if (branded) File.WriteAllBytes(IconPath, IconFile(img));
                    else try { File.Delete(IconPath); } catch { }
                    dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    dynamic sc = wsh.CreateShortcut(lnk);
                    sc.TargetPath = ServiceControl.InstalledExe;
                    sc.WorkingDirectory = ServiceControl.InstallDir;
                    sc.Description = branded ? "Remote support by " + Clean(team) : "Remote support";
                    sc.IconLocation = (branded ? IconPath : ServiceControl.InstalledExe) + ",0";
                    sc.Save();
                    // The mark is written only after the shortcut is saved, so a failure on the
                    // way leaves the old mark and the next call tries again.
                    File.WriteAllText(MarkPath, mark);
                    // Asks the shell to refresh, so the desktop shows the new icon rather than a
                    // cached one.
                    SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); /* SHCNE_ASSOCCHANGED */
                    Log.Info("desktop shortcut: " + name + (branded ? " with the team's logo" : ""));
                }
            }
            catch (Exception ex) { Log.Info("desktop shortcut: " + ex.Message); }
        }

        static string InfoPath { get { return Path.Combine(ServiceControl.InstallDir, "brand.dat"); } }
        static string PicturePath { get { return Path.Combine(ServiceControl.InstallDir, "brand.png"); } }

        /// <summary>The team as it was last remembered.</summary>
        public sealed class Team
        {
            public string Name = "", Text = "", Phone = "", Email = "", Url = "";
            public Image Picture;
        }

        /// <summary>
        /// Update the shortcut and keep the team's details and logo in the
        /// install folder for next time. Without a team name, or with
        /// neither a logo nor any contact details, the kept details are
        /// removed instead.
        /// </summary>
        public static void Remember(string team, string logo, string text, string phone, string email, string url)
        {
            // The shortcut is updated first and apart from this method's own try block, so a
            // failure here leaves it untouched.
            Shortcut(team, logo);
            try
            {
                if (!ServiceControl.IsInstalled() || !File.Exists(ServiceControl.InstalledExe)) return;
                // Line breaks become spaces because the details are stored one field per line; a
                // stray break would shift every later field.
                Func<string, string> line = v => (v ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                // && binds tighter than ||: the details are cleared when there is no team name, or
                // when there is neither a logo nor any phone, email or url.
                if (String.IsNullOrEmpty(logo) && line(phone).Length + line(email).Length + line(url).Length == 0
                    || String.IsNullOrEmpty(team))
                {
                    try { File.Delete(InfoPath); } catch { }
                    try { File.Delete(PicturePath); } catch { }
                    return;
                }
                string info = String.Join("\n", new[] { line(team), line(text), line(phone), line(email), line(url) });
                // Written only when the text differs, so an unchanged team does not rewrite the
                // file.
                if (!File.Exists(InfoPath) || File.ReadAllText(InfoPath) != info) File.WriteAllText(InfoPath, info);
                using (var img = Picture(logo))
                {
                    if (img != null) img.Save(PicturePath, ImageFormat.Png);
                    else try { File.Delete(PicturePath); } catch { }
                }
            }
            catch (Exception ex) { Log.Info("team details: " + ex.Message); }
        }

        /// <summary>The team this machine last remembered, if any, or
        /// null — its logo included, if there is one.</summary>
        public static Team Known()
        {
            try
            {
                if (!File.Exists(InfoPath)) return null;
                string[] lines = File.ReadAllText(InfoPath).Split('\n');
                // Fewer than five lines or an empty name counts as no team at all, rather than a
                // team with missing fields.
                if (lines.Length < 5 || lines[0].Length == 0) return null;
                var t = new Team { Name = lines[0], Text = lines[1], Phone = lines[2], Email = lines[3], Url = lines[4] };
                if (File.Exists(PicturePath))
                    using (var ms = new MemoryStream(File.ReadAllBytes(PicturePath)))
                    using (var img = Image.FromStream(ms))
                        t.Picture = new Bitmap(img);
                return t;
            }
            catch { return null; }
        }

        /// <summary>Take the shortcut and the remembered team away.</summary>
        public static void RemoveShortcut()
        {
            try
            {
                string dir = PublicDesktop();
                if (dir == null) return;
                string prev = File.Exists(MarkPath) ? File.ReadAllText(MarkPath) : "";
                // Removes both the plain shortcut and the one named in the mark, because the plain
                // one may still be there from before a logo was set.
                foreach (string n in new[] { "Brivaza", prev.Contains("|") ? prev.Substring(0, prev.IndexOf('|')) : null })
                    if (!String.IsNullOrEmpty(n)) try { File.Delete(Path.Combine(dir, n + ".lnk")); } catch { }
                try { File.Delete(IconPath); } catch { }
                try { File.Delete(MarkPath); } catch { }
                try { File.Delete(InfoPath); } catch { }
                try { File.Delete(PicturePath); } catch { }
            }
            catch { }
        }
    }
}
