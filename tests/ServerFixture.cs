/*
 * Starts the test server process once for the whole server collection, takes its address from the
 * first line it prints, and gives tests HTTP helpers that send and parse JSON; Dispose kills the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Brivaza.Tests
{
    /// <summary>The server stand-in on a free loopback port, for the tests that need a server.</summary>
    public sealed class ServerFixture : IDisposable
    {
        readonly Process _p;
        public readonly string Url;

        public ServerFixture()
        {
            var dll = Path.Combine(App.Top, "stubs", "server", "bin", "Release", "net10.0", "BrivazaServer.dll");
            // Port 0 lets the system choose a free port, so the server's first stdout line must
            // then contain the loopback URL it got.
            _p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 0") { UseShellExecute = false, RedirectStandardOutput = true });
            var first = _p.StandardOutput.ReadLine() ?? "";
            Url = Regex.Match(first, @"http://127\.0\.0\.1:\d+").Value;
            if (Url.Length == 0) throw new InvalidOperationException("the server stand-in did not start: " + first);
            // The rest of the output is drained in the background so that a full pipe never blocks
            // the server.
            _p.StandardOutput.ReadToEndAsync();
        }

        /// <summary>An admin or API call: the JSON answer, or for an error status the error body.</summary>
        public Dictionary<string, object> Call(string method, string path, object body = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(Url + path);
            req.Method = method;
            if (body != null)
            {
                var data = Encoding.UTF8.GetBytes(Json.Write(body));
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            // Error statuses throw a WebException with the response attached, and that body is
            // parsed the same way, so callers get the server's error JSON instead of an exception;
            // a failure with no response still throws.
            try { using (var r = req.GetResponse()) using (var sr = new StreamReader(r.GetResponseStream())) return Json.Parse(sr.ReadToEnd()); }
            catch (WebException e) when (e.Response != null) { using (var sr = new StreamReader(e.Response.GetResponseStream())) return Json.Parse(sr.ReadToEnd()); }
        }

        public object[] List(string path)
        {
            // Returns null when the answer is not a JSON array.
            using (var wc = new WebClient()) return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(wc.DownloadString(Url + path)) as object[];
        }

        /// <summary>
        /// Errors from a process that has already exited are ignored.
        /// </summary>
        public void Dispose() { try { _p.Kill(); } catch { } }
    }

    /// <summary>
    /// Classes marked with the server collection share one ServerFixture and run one after another
    /// rather than in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
}
