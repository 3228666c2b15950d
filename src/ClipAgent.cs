using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Brivaza {
    // A service running as SYSTEM cannot use the person's clipboard, so it starts this
    // program again as the signed-in person and exchanges the clipboard over a local pipe.
    internal static class ClipAgent {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO { public int cb; public string lpReserved, lpDesktop, lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError; }
        private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
        [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(int session, out IntPtr token);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateProcessAsUser(IntPtr token, string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr env);

        // Runs as the person: reads their clipboard and hands it over the pipe.
        public static int Report(string pipe) {
            // The exit code is 0 on success and 1 on any failure. The helper reports nothing else.
            try {
                var r = new Dictionary<string, object>();
                // A file list wins over an image. At most 5000 paths are sent. An empty dictionary
                // is sent when neither kind is present.
                // Mono reports a file list for any content and then gives null, so the list itself is checked too.
                if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() != null)
                    r["files"] = Clipboard.GetFileDropList().Cast<string>().Take(5000).ToArray();
                else if (Clipboard.ContainsImage()) {
                    string fp; var png = ClipFiles.ReadImage(out fp);
                    // png is only sent when ReadImage returns bytes, and fp is always sent
                    // together with it.
                    if (png != null) { r["png"] = Convert.ToBase64String(png); r["fp"] = fp; }
                }
                var data = Encoding.UTF8.GetBytes(Json.Write(r));
                using (var cl = new NamedPipeClientStream(".", pipe, PipeDirection.Out)) {
                    cl.Connect(5000);
                    // The helper waits for the drain before closing, so the service's read loop
                    // sees the full body and then end-of-stream. A Unix socket (Mono) has no drain
                    // to wait for: what was written is delivered before the close.
                    cl.Write(data, 0, data.Length); cl.Flush();
                    try { cl.WaitForPipeDrain(); } catch (PlatformNotSupportedException) { }
                }
                return 0;
            } catch { return 1; }
        }

        // Runs as the person: puts what the service sent onto their clipboard. Another
        // process can be holding the clipboard for an instant, so a failed write is retried.
        public static int Take(string pipe) {
            try {
                Dictionary<string, object> r;
                using (var cl = new NamedPipeClientStream(".", pipe, PipeDirection.In)) {
                    using (var ms = new MemoryStream()) {
                        cl.Connect(5000); byte[] tmp = new byte[64 * 1024]; int k;
                        // This uses the same 12 MiB cap as the service side, so a larger body ends
                        // the helper with 1 before any clipboard change.
                        while ((k = cl.Read(tmp, 0, tmp.Length)) > 0) { ms.Write(tmp, 0, k); if (ms.Length > 12L << 20) return 1; }
                        r = Json.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                    }
                }
                var files = Json.Strings(r, "files");
                for (int attempt = 0; ; attempt++) {
                    try {
                        // Precedence is files, then png, then text. If none is present, nothing is
                        // set and the result is still 0.
                        if (files != null && files.Count > 0) {
                            var col = new StringCollection(); col.AddRange(files.ToArray());
                            Clipboard.SetFileDropList(col);
                        } else if (Json.Str(r, "png") != null) {
                            using (var ms = new MemoryStream(Convert.FromBase64String(Json.Str(r, "png")))) {
                                // The image is copied into a separate Bitmap. That copy no longer
                                // depends on the MemoryStream that is disposed right after.
                                using (var img = Image.FromStream(ms)) { using (var own = new Bitmap(img)) Clipboard.SetImage(own); }
                            }
                        } else if (Json.Str(r, "text") != null)
                            Clipboard.SetText(Json.Str(r, "text"));
                        return 0;
                    } catch (ExternalException) {
                        // This allows 9 attempts in all, with 8 pauses of 250 ms between them, so
                        // about 2 seconds before giving up with 1.
                        if (attempt >= 8) return 1; else Thread.Sleep(250);
                    }
                }
            } catch { return 1; }
        }

        public static bool Needed {
            // This is true only while running as SYSTEM with DesktopSwitcher.Enabled. It is what
            // makes PersonProfile return a path.
            get { return DesktopSwitcher.Enabled && string.Equals(Environment.UserName, "SYSTEM", StringComparison.OrdinalIgnoreCase); }
        }

        // A folder under ProgramData shared by the service and the person's helper.
        public static string SharedRoot {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brivaza-clip"); }
        }

        // Limits the folder to the signed-in person, SYSTEM and administrators, without
        // inherited rules.
        public static void Protect(string dir) {
            IntPtr user;
            // If no one is signed in to this session, the folder is left unchanged.
            if (!WTSQueryUserToken(Process.GetCurrentProcess().SessionId, out user)) return;
            try {
                using (var who = new System.Security.Principal.WindowsIdentity(user)) {
                    var acl = new System.Security.AccessControl.DirectorySecurity();
                    // The first true blocks inheritance from the parent. The false discards the
                    // copied inherited rules, so only the three rules below apply.
                    acl.SetAccessRuleProtection(true, false);
                    // These flags make the rules apply to every file and subfolder created later
                    // in the folder.
                    var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit
                                | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
                    foreach (var sid in new[] { who.User,
                        new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                        new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null) })
                        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,
                            System.Security.AccessControl.FileSystemRights.FullControl, inherit,
                            System.Security.AccessControl.PropagationFlags.None,
                            System.Security.AccessControl.AccessControlType.Allow));
                    Directory.SetAccessControl(dir, acl);
                }
            } catch (Exception e) { Log.Info("clipboard folder: " + e.Message); }
            finally { CloseHandle(user); }
        }

        // The person's own profile folder, or null.
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool GetUserProfileDirectory(IntPtr token, StringBuilder dir, ref int size);
        public static string PersonProfile() {
            if (!Needed) return null;
            IntPtr user;
            if (!WTSQueryUserToken(Process.GetCurrentProcess().SessionId, out user)) return null;
            try {
                // The capacity of 520 characters is passed as the size in and out. Empty or
                // non-existent results become null.
                var sb = new StringBuilder(520); int n = sb.Capacity;
                return GetUserProfileDirectory(user, sb, ref n) && sb.Length > 0 && Directory.Exists(sb.ToString()) ? sb.ToString() : null;
            } catch { return null; } finally { CloseHandle(user); }
        }

        // Start a web address as the person, in THEIR profile and on THEIR desktop.
        public static bool OpenAsPerson(string url) {
            Uri u;
            // The URL is placed inside double quotes on the command line, so one containing a
            // quote is refused. Only absolute http and https addresses get through.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https") || url.IndexOf('"') >= 0) return false;
            IntPtr user;
            if (!WTSQueryUserToken(Process.GetCurrentProcess().SessionId, out user)) return false;
            IntPtr env = IntPtr.Zero;
            try {
                // The return value is not checked. If the call fails, env stays Zero and the
                // finally block skips DestroyEnvironmentBlock.
                CreateEnvironmentBlock(out env, user, false);
                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // Naming the interactive desktop makes the started process appear where the person
                // is working, not in the service's session desktop.
                si.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION pi;
                string exe = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
                // AbsoluteUri is the normalized form of the parsed address, not the raw input.
                string cmd = "\"" + exe + "\" url.dll,FileProtocolHandler \"" + u.AbsoluteUri + "\"";
                // 0x0400 marks the environment block as Unicode, which matches what
                // CreateEnvironmentBlock produces.
                if (!CreateProcessAsUser(user, exe, new StringBuilder(cmd, 4096), IntPtr.Zero, IntPtr.Zero, false,
                        0x0400 /*CREATE_UNICODE_ENVIRONMENT*/, env, Environment.SystemDirectory, ref si, out pi)) {
                    Log.Info("link: could not be opened for the person (error " + Marshal.GetLastWin32Error() + ")");
                    return false;
                }
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
                return true;
            } catch (Exception e) {
                Log.Info("link: " + e.Message);
                return false;
            } finally {
                if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
                CloseHandle(user);
            }
        }

        public static Dictionary<string, object> Ask() { return Run("--clip-read", null); }

        // SYSTEM puts the final copy where the person can paste it. True if it was done.
        public static bool Tell(Dictionary<string, object> what) { return Run("--clip-write", what) != null; }

        // Starts this program as the signed-in person with the verb and a fresh pipe, then
        // sends the clipboard to it or receives the clipboard from it.
        static Dictionary<string, object> Run(string verb, Dictionary<string, object> send) {
            IntPtr user;
            if (!WTSQueryUserToken(Process.GetCurrentProcess().SessionId, out user)) {
                Log.Info("clipboard: no signed-in person to read it as (error " + Marshal.GetLastWin32Error() + ")");
                return null;
            }
            IntPtr env = IntPtr.Zero;
            try {
                // A new GUID per call keeps each exchange on its own pipe, so concurrent calls
                // never share one.
                string name = "Brivaza.clip." + Guid.NewGuid().ToString("N");
                var sec = new PipeSecurity();
                // SYSTEM keeps full control. Only the person the helper runs as gets read/write,
                // so it can connect; other accounts, signed in or not, are given no rule.
                sec.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                using (var person = new System.Security.Principal.WindowsIdentity(user))
                    sec.AddAccessRule(new PipeAccessRule(person.User, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                // The pipe is created before the helper starts, so its name already exists when
                // the helper connects. Direction follows the verb: In when reading the person's
                // clipboard, Out when sending to it. It allows one instance, so only one client
                // can connect.
                using (var pipe = new NamedPipeServerStream(name, send == null ? PipeDirection.In : PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 * 1024, 0, sec)) {
                    CreateEnvironmentBlock(out env, user, false);
                    var si = new STARTUPINFO();
                    si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                    si.lpDesktop = @"winsta0\default";
                    PROCESS_INFORMATION pi;
                    string exe = Assembly.GetExecutingAssembly().Location;
                    StringBuilder cmd = new StringBuilder("\"" + exe + "\" " + verb + " " + name, 1024);
                    if (!CreateProcessAsUser(user, exe, cmd, IntPtr.Zero, IntPtr.Zero, false, 0x0400,
                            env, Path.GetDirectoryName(exe), ref si, out pi)) {
                        Log.Info("clipboard: the reader could not be started (error " + Marshal.GetLastWin32Error() + ")"); return null;
                    }
                    // The handles are closed at once. The exchange is tracked through the pipe,
                    // not by waiting for the process to exit.
                    CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
                    var conn = pipe.BeginWaitForConnection(null, null);
                    // The helper's own Connect waits 5000 ms. The 8000 ms here also covers process
                    // start-up before that timer begins.
                    if (!conn.AsyncWaitHandle.WaitOne(8000)) { Log.Info("clipboard: the reader did not answer"); return null; }
                    pipe.EndWaitForConnection(conn);
                    if (send != null) {
                        var body = Encoding.UTF8.GetBytes(Json.Write(send));
                        // WaitForPipeDrain blocks until the helper has read everything. Disposing
                        // the pipe earlier could cut off the tail of the JSON.
                        pipe.Write(body, 0, body.Length); pipe.Flush(); pipe.WaitForPipeDrain();
                        // The caller only tests for non-null, so the sent dictionary serves as the
                        // success value.
                        return send;
                    } else {
                        using (var ms = new MemoryStream()) {
                            byte[] tmp = new byte[64 * 1024]; int k;
                            // Input is capped at 12L << 20 = 12,582,912 bytes. A larger body is
                            // dropped as a failure instead of being parsed.
                            while ((k = pipe.Read(tmp, 0, tmp.Length)) > 0) { ms.Write(tmp, 0, k); if (ms.Length > 12L << 20) return null; }
                            return Json.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                        }
                    }
                }
            } catch (Exception e) { Log.Info("clipboard: " + e.Message); return null; }
            finally {
                if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
                CloseHandle(user);
            }
        }
    }
}
