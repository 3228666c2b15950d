using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Brivaza.Tests
{
    /// <summary>Starts Brivaza.exe under Mono as a user starts it, each run with its own data folder.</summary>
    static class App
    {
        public static readonly string Top = Environment.GetEnvironmentVariable("BRIVAZA_TOP") ?? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "..", "..", "..", ".."));
        public static readonly string Exe = Environment.GetEnvironmentVariable("BRIVAZA_EXE") ?? Path.Combine(Top, "src", "bin", "Debug", "net48", "Brivaza.exe");

        public static string NewDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "brivaza-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Process Start(params string[] args) { return Start(null, args); }

        /// <summary>Starts with these environment variables added; what it prints on stderr is kept for Stderr.</summary>
        public static Process Start(IDictionary<string, string> env, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["BRIVAZA_NO_LINK_HANDLER"] = "1";
            // A viewer window would offer this machine's own interface addresses for the direct path: tests stay on loopback.
            psi.EnvironmentVariables["BRIVAZA_NO_P2P"] = "1";
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = new Process { StartInfo = psi };
            var err = new StringBuilder();
            p.ErrorDataReceived += (s, e) => { lock (err) err.AppendLine(e.Data); };
            p.OutputDataReceived += (s, e) => { };
            p.Start();
            p.BeginErrorReadLine(); p.BeginOutputReadLine();
            lock (_stderr) _stderr[p] = err;
            return p;
        }
        static readonly Dictionary<Process, StringBuilder> _stderr = new Dictionary<Process, StringBuilder>();

        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>Runs this thread's windows until the condition holds or the seconds are over.</summary>
        public static void Pump(Func<bool> until, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static string Stderr(Process p) { StringBuilder sb; lock (_stderr) sb = _stderr[p]; lock (sb) return sb.ToString(); }

        /// <summary>A host without a window (--headless) on the server; gives its status.json once it is online (id, password).</summary>
        public static Dictionary<string, object> StartHost(ServerFixture server, string dir, out Process process, params string[] more)
        {
            process = Start(new[] { "--server", server.Url, "--data-dir", dir, "--headless" }.Concat(more).ToArray());
            Dictionary<string, object> status = null;
            var file = Path.Combine(dir, "status.json");
            if (!WaitFor(() => (status = Json.Parse(File.ReadAllText(file))) != null && Json.Bool(status, "online"))) throw new TimeoutException("the host did not go online");
            return status;
        }

        /// <summary>A headless host (configured with those arguments first) and a viewer that got in; auth-ok, the host and its folder go to the body.</summary>
        public static void Session(ServerFixture server, Action<Viewer, Dictionary<string, object>, Process, string> body, params string[] config)
        {
            var dir = NewDir();
            if (config.Length > 0) Xunit.Assert.Equal(0, Run(new[] { "--config", "--data-dir", dir }.Concat(config).ToArray()));
            Process host;
            var status = StartHost(server, dir, out host);
            try
            {
                using (var v = Viewer.Connect(server, Json.Str(status, "id")))
                {
                    var ok = v.Auth(Json.Str(status, "password"));
                    Xunit.Assert.Equal("auth-ok", Json.Str(ok, "k"));
                    body(v, ok, host, dir);
                }
            }
            finally { host.Kill(); }
        }

        /// <summary>Waits up to the given seconds for a condition, checking every quarter second.</summary>
        public static bool WaitFor(Func<bool> ok, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) { try { if (ok()) return true; } catch { } System.Threading.Thread.Sleep(250); }
            return false;
        }

        public static string ReadLog(string dir) { try { using (var f = new FileStream(Path.Combine(dir, "brivaza.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var r = new StreamReader(f)) return r.ReadToEnd(); } catch (IOException) { return ""; } }

        /// <summary>Runs to the end and gives the exit code.</summary>
        public static int Run(params string[] args)
        {
            using (var p = Start(args))
            {
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("Brivaza did not end"); }
                return p.ExitCode;
            }
        }
    }
}
