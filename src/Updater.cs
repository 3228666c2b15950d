/*
 * Polls an update endpoint on a background thread. When the server advertises a strictly newer
 * version with a 64-character SHA-256, it downloads the build beside the running program, verifies
 * the hash and exchanges the files by renaming. CheckNow is the single path for both the timer
 * loop from Start and any direct caller; it serializes on a private lock and records
 * PendingVersion, which later checks use to skip straight to the service restart. CleanUp deletes
 * the file a previous swap moved aside. The busy callback and service flag, fixed at construction,
 * decide whether and when a restart happens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace Brivaza
{
    // Keeps the program current.  Checks every six hours against the configured server and,
    // when a newer build is published, downloads it, checks its hash, and swaps it in.
    //
    // Windows will not overwrite a running program, but it will let it be renamed and
    // the new file moved into its place.  So the old file is moved aside in the same
    // moment the new one arrives; the next launch deletes what is left.  A lock makes
    // sure two checks in this program cannot race.
    //
    // A tray program picks the new file up with its next launch.  A service waits until
    // no session is running, and then restarts itself.
    internal sealed class Updater
    {
        readonly Settings settings;
        /// <summary>
        /// Asked just before a service restart; true puts the restart off until a later check.
        /// </summary>
        readonly Func<bool> busy;
        /// <summary>
        /// Only when true does a finished swap lead to the self-restart.
        /// </summary>
        readonly bool service;

        // Set when a new file is in place and the old one can be let go.
        public string PendingVersion { get; private set; }
        /// <summary>
        /// Raised on whatever thread ran CheckNow, once per successful swap, after PendingVersion
        /// is already set.
        /// </summary>
        public event Action Changed;

        public Updater(Settings settings, Func<bool> busy, bool service)
        {
            this.settings = settings;
            this.busy = busy;
            this.service = service;
        }

        public static string ExePath
        {
            // The program's own file: under Mono the process's main module is mono itself.
            get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
        }

        // Remove whatever an earlier swap left behind.
        public static void CleanUp()
        {
            try
            {
                // Must match the name CheckNow gives the moved-aside file; for agent.exe both
                // produce agent.old.exe.
                string old = Path.ChangeExtension(ExePath, ".old.exe");
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }

        public void Start()
        {
            var t = new Thread(() =>
            {
                // After a five-second wait, checks repeat every six hours; CheckNow catches its
                // own exceptions, so one failed check does not end the loop.
                Thread.Sleep(TimeSpan.FromSeconds(5));
                while (true)
                {
                    CheckNow();
                    Thread.Sleep(TimeSpan.FromHours(6));
                }
            }) { IsBackground = true, Name = "update" };
            t.Start();
        }

        // Only an exact newer version counts.  Anything else the server sends is ignored.
        static bool Newer(string candidate, string current)
        {
            Version c, cur;
            // Both strings must parse as System.Version, so 1.2.10 beats 1.2.9 numerically, while
            // "1.3-beta" fails to parse and counts as not newer.
            return Version.TryParse(candidate, out c) && Version.TryParse(current, out cur) && c > cur;
        }

        public void CheckNow()
        {
            // With TryEnter, a check that finds another in progress returns at once instead of
            // queueing; the finally releases only a lock taken here.
            if (!Monitor.TryEnter(gate)) return;
            try
            {
                // A swap is already done; just make sure the service is on it.
                if (PendingVersion != null)
                {
                    if (service) RestartServiceWhenIdle();
                    return;
                }

                string server = settings.Server.TrimEnd('/');
                var serverUri = new Uri(server);
                // Only https or loopback servers are contacted; any other scheme ends the check
                // silently.
                if (serverUri.Scheme != "https" && !serverUri.IsLoopback) return;

                // The chosen update channel from settings; anything but beta means stable.
                string channel = settings.UpdateChannel == "beta" ? "beta" : "stable";

                Dictionary<string, object> latest;
                using (var wc = new WebClient())
                {
                    var doc = Json.Parse(wc.DownloadString(server + "/api/update?channel=" + channel));
                    // A null parse result or a missing "latest" map ends the check without an
                    // error.
                    latest = doc == null ? null : Json.Map(doc, "latest");
                }
                if (latest == null) return;

                string version = Json.Str(latest, "version", "");
                string sha256 = Json.Str(latest, "sha256", "").ToLowerInvariant();
                // Rejects any sha256 whose length is not 64, the hex length of a SHA-256 digest,
                // before anything is downloaded.
                if (!Newer(version, Program.Version) || sha256.Length != 64) return;

                // --- a build is waiting
                string exe = ExePath;
                // For agent.exe the download lands as agent.new.exe in the program's own
                // directory, beside the file it will replace.
                string newFile = Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + ".new.exe");
                string oldFile = Path.ChangeExtension(exe, ".old.exe");

                Log.Info("update " + version + " found, downloading");
                using (var wc = new WebClient())
                    wc.DownloadFile(server + "/api/download/agent?channel=" + channel, newFile);

                string got;
                using (var sha = SHA256.Create())
                using (var f = File.OpenRead(newFile))
                    got = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();

                if (got != sha256)
                {
                    Log.Error("update rejected: checksum does not match", null);
                    File.Delete(newFile);
                    return;
                }

                // --- swap: move the program aside, then put the new one in place.
                //     The program that is currently running keeps going from its old file.
                if (File.Exists(oldFile)) File.Delete(oldFile);
                // File.Move throws when the target exists, hence the removal of any leftover old
                // file just before.
                File.Move(exe, oldFile);
                try { File.Move(newFile, exe); }
                catch
                {
                    File.Move(oldFile, exe); // put it back if the new file did not land
                    // Rethrowing reaches the handlers below with PendingVersion still null, so the
                    // next check downloads again.
                    throw;
                }

                // Set only after both moves succeed; from then on every check skips the download.
                PendingVersion = version;
                Log.Info("update " + version + " installed; it starts with the next launch");
                var ev = Changed;
                // Copying the delegate first keeps a handler removed on another thread from
                // nulling it between the test and the call.
                if (ev != null) ev();

                if (service) RestartServiceWhenIdle();
            }
            catch (UnauthorizedAccessException)
            {
                // No right to replace the program file.  Not an error.
            }
            catch (Exception ex)
            {
                // Network, parse and file failures are only logged; the loop retries six hours
                // later.
                Log.Info("update check: " + ex.Message);
            }
            finally { Monitor.Exit(gate); }
        }

        void RestartServiceWhenIdle()
        {
            // Nothing is scheduled while busy; the next CheckNow reaches this method again through
            // the PendingVersion branch.
            if (busy())
            {
                Log.Info("update waits for the running session to end");
                return;
            }
            Log.Info("restarting service to finish the update");
            // The stop and start run inside a separate cmd process, so they go on after this
            // service process ends.
            try
            {
                // Stop and start are two separate calls, so start / stop / start
                // races.  Wait a few seconds between the stop and the start.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c sc stop Brivaza & ping -n 4 127.0.0.1 >nul & sc start Brivaza")
                {
                    CreateNoWindow = true, UseShellExecute = false
                });
            }
            catch (Exception ex) { Log.Error("service restart", ex); }
        }

        /// <summary>
        /// Shared by every CheckNow call on this instance; separate Updater instances do not
        /// exclude each other.
        /// </summary>
        readonly object gate = new object();
    }
}
