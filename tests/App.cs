using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Brivaza.Tests
{
    /// <summary>Starts Brivaza.exe under Mono as a user starts it, each run with its own data folder.</summary>
    static class App
    {
        public static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string Exe = Path.Combine(Top, "src", "bin", "Debug", "net48", "Brivaza.exe");

        public static string NewDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "brivaza-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["BRIVAZA_NO_LINK_HANDLER"] = "1";
            return Process.Start(psi);
        }

        /// <summary>Runs to the end and gives the exit code.</summary>
        public static int Run(params string[] args)
        {
            using (var p = Start(args))
            {
                p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("Brivaza did not end"); }
                return p.ExitCode;
            }
        }
    }
}
