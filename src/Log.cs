/*
 * Appends timestamped lines to one log file; writes before Init has given a directory are dropped,
 * and a lock keeps lines from different threads whole.
 */
using System;
using System.IO;

namespace Brivaza
{
    /// <summary>One line a call in Settings.Dir/brivaza.log, from any thread.</summary>
    static class Log
    {
        static readonly object _lock = new object();
        static string _path;

        public static void Init(string dir) { _path = Path.Combine(dir, "brivaza.log"); }

        public static void Info(string text) { Write("INFO", text); }

        /// <summary>
        /// The exception is appended through its ToString, so message and stack trace both land on
        /// the line.
        /// </summary>
        public static void Error(string text, Exception e = null) { Write("ERROR", e == null ? text : text + ": " + e); }

        static void Write(string level, string text)
        {
            if (_path == null) return;
            lock (_lock)
            {
                // Local time to the millisecond; any file error is swallowed so logging never
                // throws into the caller.
                try { File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text + Environment.NewLine); }
                catch { }
            }
        }
    }
}
