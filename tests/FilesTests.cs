/*
 * xUnit tests that drive a running host through a connected viewer to exercise file browsing,
 * uploads, downloads and the clipboard helper. Each host test starts a host on a fresh data
 * directory with a known password, signs in through In, then sends JSON requests and reads the
 * replies with Viewer.Next. SendChunks and Download build and take apart the binary data frames: a
 * type byte of 3, a four-byte transfer id, an eight-byte offset, then the bytes. ServeHelper plays
 * the service's side of the clipboard helper's named pipe so ClipAgent and the --clip-read mode
 * can be checked without the service. Every host is killed in a finally block so a failed
 * assertion leaves no process behind.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Brivaza.Tests
{
    /// <summary>
    /// Joining the "server" collection makes xUnit give every class in it the same ServerFixture
    /// and keeps them from running in parallel, so the hosts of these tests all register with one
    /// server.
    /// </summary>
    [Collection("server")]
    public class FilesTests
    {
        readonly ServerFixture _server;
        /// <summary>
        /// xUnit passes the collection's shared ServerFixture in here.
        /// </summary>
        public FilesTests(ServerFixture server) { _server = server; }

        const string Password = "Files-test-2024";
        /// <summary>
        /// Data frames carry at most 256 KiB (262144 bytes) of file data, so sizes in the tests are
        /// written as multiples of Chunk.
        /// </summary>
        const int Chunk = 256 * 1024;

        /// <summary>
        /// Connects a viewer to the host whose id is in the status StartHost returned, signs in
        /// with Password and fails the test unless the reply kind is "auth-ok"; the whole reply
        /// goes out through ok so callers can check its feature list. The caller owns the returned
        /// viewer and disposes it.
        /// </summary>
        Viewer In(Dictionary<string, object> status, out Dictionary<string, object> ok)
        {
            var v = Viewer.Connect(_server, Json.Str(status, "id"));
            ok = v.Auth(Password);
            Assert.Equal("auth-ok", Json.Str(ok, "k"));
            return v;
        }

        // The file's bytes from an offset as FileService takes them: [3][id:4][offset:8][data], in order.
        static void SendChunks(Viewer v, int id, byte[] data, long from, long to)
        {
            // Sends only the range [from, to), so a resumed upload can start in the middle of the
            // data. With to - from of 3*Chunk+1000 the loop sends three full frames and one of
            // 1000 bytes.
            for (long o = from; o < to; o += Chunk)
            {
                // The last frame is shorter when the range is not a whole number of chunks; the
                // cast is safe because the value is never above Chunk.
                int n = (int)Math.Min(Chunk, to - o);
                // The 13 header bytes are 1 type byte, 4 id bytes and 8 offset bytes.
                var buf = new byte[13 + n];
                // The id is written big-endian into bytes 1 to 4.
                buf[0] = 3; buf[1] = (byte)(id >> 24); buf[2] = (byte)(id >> 16); buf[3] = (byte)(id >> 8); buf[4] = (byte)id;
                // Writes the offset big-endian into bytes 5 to 12, starting at the lowest byte in
                // buf[12]. For an offset of 2*Chunk (0x80000) this gives buf[10] = 0x08 and zeros
                // everywhere else.
                for (int i = 12, s = 0; i >= 5; i--, s += 8) buf[i] = (byte)(o >> s);
                Buffer.BlockCopy(data, (int)o, buf, 13, n);
                // Each send must report success before the next frame is built, so the frames
                // reach the host in order.
                Assert.True(v.Channel.Send(buf, buf.Length).Result);
            }
        }

        // A download as FilesForm takes it: down-info, the chunks each acknowledged, down-end.
        static byte[] Download(Viewer v, int id, string path, long offset, out Dictionary<string, object> info)
        {
            // Collects the payloads of the data frames as they arrive, in order.
            var got = new MemoryStream();
            // Data frames are those whose first byte is 3; any other frame is ignored. After each
            // frame the handler acknowledges the total received so far, counted from the requested
            // offset: starting at 700000, the first full frame is acknowledged as 700000 + 262144
            // = 962144.
            Action<byte[]> frame = f => { if (f[0] != 3) return; got.Write(f, 13, f.Length - 13); v.Send(Json.Obj("k", "down-ack", "id", id, "received", offset + got.Length)); };
            v.Send(Json.Obj("k", "down-start", "id", id, "path", path, "offset", offset));
            // The same frame handler is passed to both waits, because data frames can arrive while
            // either reply is still outstanding.
            info = v.Next(k => k == "down-info", 30, frame);
            Assert.Null(Json.Str(info, "error"));
            // down-end comes only after the last chunk has been acknowledged, so by then got holds
            // the whole file, or the whole zip when path is a folder.
            var end = v.Next(k => k == "down-end", 30, frame);
            Assert.NotNull(end);
            Assert.Null(Json.Str(end, "error"));
            return got.ToArray();
        }

        /// <summary>
        /// Seeding with the length makes the bytes the same on every run for a given size. Inside
        /// this method Random names the System.Random type, not this method.
        /// </summary>
        static byte[] Random(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }

        // The service's end of the clipboard helper's pipe: gives what the helper sent, or sends it what is given.
        static string ServeHelper(string send, Func<string, int> helper)
        {
            // A fresh GUID in the pipe name keeps separate calls, and separate test runs, from
            // connecting to each other's pipe.
            string name = "Brivaza.clip." + Guid.NewGuid().ToString("N");
            // When there is nothing to send the pipe only reads, and the helper is the writer;
            // otherwise the pipe only writes.
            var pipe = new NamedPipeServerStream(name, send == null ? PipeDirection.In : PipeDirection.Out);
            // The server side runs on another task because WaitForConnection blocks until the
            // helper has connected, and the helper runs on this thread.
            var service = Task.Run(() =>
            {
                using (pipe)
                {
                    pipe.WaitForConnection();
                    // ReadToEnd returns once the helper closes its end, so the helper must finish
                    // writing and disconnect for this to return.
                    if (send == null) return new StreamReader(pipe).ReadToEnd();
                    // Writes the UTF-8 bytes of send and nothing else, with no length prefix or
                    // terminator. Leaving the using block then closes the pipe, which tells the
                    // helper the message is complete.
                    pipe.Write(Encoding.UTF8.GetBytes(send), 0, Encoding.UTF8.GetByteCount(send));
                    return null;
                }
            });
            // The helper is handed the pipe's name and must report exit code 0.
            Assert.Equal(0, helper(name));
            // Waits at most ten seconds for the pipe side to finish, so a helper that never
            // connects fails the test instead of hanging it.
            Assert.True(service.Wait(10000));
            return service.Result;
        }

        [Fact]
        public void TheClipboardHelperHandsOverTheFilesOrNothingAndSetsWhatItIsSent()
        {
            // Plain text put there by another program: --clip-read, as the service starts it, sends nothing.
            using (var xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }))
            { xclip.StandardInput.Write("plain words"); xclip.StandardInput.Close(); xclip.WaitForExit(); }
            // Starts the helper as a separate process in its --clip-read mode. When the clipboard
            // holds text and no files, it must send exactly an empty JSON object.
            Assert.Equal("{}", ServeHelper(null, name => { using (var p = App.Start("--clip-read", name)) { p.WaitForExit(30000); return p.ExitCode; } }));

            var file = Path.Combine(App.NewDir(), "a.txt");
            File.WriteAllText(file, "a");
            // With a file drop list on the clipboard, ClipAgent.Report is expected to send the
            // file paths under "files".
            Clipboard.SetFileDropList(new StringCollection { file });
            Assert.Equal(new[] { file }, Json.Strings(Json.Parse(ServeHelper(null, ClipAgent.Report)), "files"));

            // The reverse direction: Take reads what the pipe sends and puts it on the clipboard,
            // first as text and then as a list of files.
            ServeHelper(Json.Write(Json.Obj("text", "sent words")), ClipAgent.Take);
            Assert.Equal("sent words", Clipboard.GetText());
            ServeHelper(Json.Write(Json.Obj("files", new[] { file })), ClipAgent.Take);
            Assert.Equal(new[] { file }, Clipboard.GetFileDropList().Cast<string>());
        }

        [Fact]
        public void TheHomeViewListsAndAFileGoesThereAndBack()
        {
            var dir = App.NewDir();
            Process host;
            var status = App.StartHost(_server, dir, out host, "--set-password", Password);
            try
            {
                Dictionary<string, object> ok;
                using (var v = In(status, out ok))
                {
                    // Both features are announced only when the host allows files; the refusal
                    // test checks that they are missing.
                    Assert.Contains("files", Json.Strings(ok, "features"));
                    Assert.Contains("clipfiles", Json.Strings(ok, "features"));

                    // An empty path asks for the home view. Its reply keeps the empty path, has no
                    // parent and lists "/" as a folder entry.
                    v.Send(Json.Obj("k", "fs-list", "rid", 1, "path", ""));
                    var home = v.Next(k => k == "fs-list-r");
                    Assert.Equal("", Json.Str(home, "path"));
                    Assert.Null(Json.Str(home, "parent"));
                    var entries = ((object[])home["entries"]).Cast<Dictionary<string, object>>().ToList();
                    Assert.Contains(entries, e => Json.Str(e, "p") == "/" && Json.Bool(e, "d"));

                    var target = App.NewDir();
                    var data = Random(3 * Chunk + 1000);
                    // rel names a subfolder under the target, and the reply's path shows the file
                    // is placed at target/sub/a.bin, with the subfolder made for it.
                    v.Send(Json.Obj("k", "up-start", "id", 7, "path", target, "rel", "sub", "name", "a.bin", "size", data.Length));
                    var ready = v.Next(k => k == "up-ready");
                    Assert.Equal(Path.Combine(target, "sub", "a.bin"), Json.Str(ready, "path"));
                    // 3*Chunk+1000 bytes go as four frames, which tests a final short frame.
                    SendChunks(v, 7, data, 0, data.Length);
                    v.Send(Json.Obj("k", "up-end", "id", 7));
                    var done = v.Next(k => k == "up-done");
                    Assert.Null(Json.Str(done, "error"));
                    // up-done reports the final path, and the bytes there must match exactly.
                    Assert.Equal(data, File.ReadAllBytes(Json.Str(done, "path")));

                    Dictionary<string, object> info;
                    // A different transfer id (8) downloads the file that was just uploaded, as a
                    // round trip.
                    Assert.Equal(data, Download(v, 8, Json.Str(done, "path"), 0, out info));
                    Assert.Equal("a.bin", Json.Str(info, "name"));

                    // The folder comes as a zip without the one file held open elsewhere (here an upload into it still under
                    // way), and with a file dated before zips have dates.
                    File.SetLastWriteTime(Json.Str(done, "path"), new DateTime(1975, 5, 1));
                    // Transfer 9 is started but never given data or ended, so b.bin stays held
                    // open for the rest of the session; the zip of the folder must leave it out.
                    v.Send(Json.Obj("k", "up-start", "id", 9, "path", target, "name", "b.bin", "size", 10));
                    Assert.Null(Json.Str(v.Next(k => k == "up-ready"), "error"));
                    // Downloading a folder path produces a zip. It must contain only sub/a.bin,
                    // with its old timestamp, stored under a forward-slash path relative to the
                    // folder.
                    using (var zip = new ZipArchive(new MemoryStream(Download(v, 10, target, 0, out info))))
                        Assert.Equal(new[] { "sub/a.bin" }, zip.Entries.Select(e => e.FullName));

                    // A file that shrinks while it goes ends with an error, not as a shorter success.
                    var log = Path.Combine(target, "live.log");
                    // Ten chunks, so the transfer cannot finish without acknowledgements.
                    File.WriteAllBytes(log, Random(10 * Chunk));
                    v.Send(Json.Obj("k", "down-start", "id", 11, "path", log));
                    Assert.NotNull(v.Next(k => k == "down-info"));
                    // The two-second timeout lets the host run until it stops to wait for an
                    // acknowledgement, and no down-end must arrive in that time.
                    Assert.Null(v.Next(k => k == "down-end", 2));       // the first eight chunks wait for their acknowledgement
                    // Cutting the file to one byte while eight chunks are in flight means the host
                    // reads past the end when it resumes.
                    File.WriteAllBytes(log, new byte[1]);
                    // Acknowledging all eight chunks lets the host go on, and it finds the file
                    // shorter than the size it started with.
                    v.Send(Json.Obj("k", "down-ack", "id", 11, "received", 8L * Chunk));
                    Assert.Equal("The file changed; download it again", Json.Str(v.Next(k => k == "down-end"), "error"));
                }
                // What was received and sent is told to the server.
                Assert.True(App.WaitFor(() =>
                {
                    // Reads what the host has reported to the server for this agent; only entries
                    // with t = "audit" are looked at.
                    var results = (object[])_server.Call("GET", "/stand-in/agents/" + Json.Str(status, "id"))["results"];
                    var events = results.Cast<Dictionary<string, object>>().Where(r => Json.Str(r, "t") == "audit").Select(r => Json.Str(r, "event")).ToList();
                    // Both directions must have been logged: an upload as file_received and a
                    // download as file_sent.
                    return events.Contains("file_received") && events.Contains("file_sent");
                }));
            }
            finally { host.Kill(); }
        }

        [Fact]
        public void WithoutTheFilesPermissionTheHostRefuses()
        {
            var dir = App.NewDir();
            // Sets up the data directory so files are denied before the host starts; the exit code
            // of the config run must be 0.
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--deny", "files"));
            Process host;
            var status = App.StartHost(_server, dir, out host, "--set-password", Password);
            try
            {
                Dictionary<string, object> ok;
                using (var v = In(status, out ok))
                {
                    Assert.DoesNotContain("files", Json.Strings(ok, "features"));
                    Assert.DoesNotContain("clipfiles", Json.Strings(ok, "features"));
                    var target = App.NewDir();
                    File.WriteAllText(Path.Combine(target, "x.txt"), "secret");

                    // The refusal must still carry the request's rid (3) so the viewer can match
                    // it, and must hold an error with no entries.
                    v.Send(Json.Obj("k", "fs-list", "rid", 3, "path", target));
                    var list = v.Next(k => k == "fs-list-r");
                    Assert.Equal(3, Json.Int(list, "rid"));
                    Assert.NotNull(Json.Str(list, "error"));
                    Assert.False(list.ContainsKey("entries"));

                    v.Send(Json.Obj("k", "up-start", "id", 5, "path", target, "name", "y.txt", "size", 3));
                    Assert.NotNull(Json.Str(v.Next(k => k == "up-ready"), "error"));
                    v.Send(Json.Obj("k", "down-start", "id", 6, "path", Path.Combine(target, "x.txt")));
                    // Besides the error, the frame handler fails the test if any data frame (first
                    // byte 3) arrives, so no bytes of x.txt may leave the host.
                    Assert.NotNull(Json.Str(v.Next(k => k == "down-info", 30, f => Assert.NotEqual(3, f[0])), "error"));
                    v.Send(Json.Obj("k", "clip-begin"));
                    // Clipboard file uploads, begun by clip-begin and sent to the "@clip" path
                    // with ids from ClipFiles.Base, are refused as well.
                    v.Send(Json.Obj("k", "up-start", "id", ClipFiles.Base, "path", "@clip", "name", "z.txt", "size", 3));
                    Assert.NotNull(Json.Str(v.Next(k => k == "up-ready"), "error"));
                    // The folder must still hold only the file the test wrote itself, so none of
                    // the refused uploads created anything.
                    Assert.Equal(new[] { "x.txt" }, Directory.GetFiles(target).Select(Path.GetFileName));
                }
            }
            finally { host.Kill(); }
        }

        [Fact]
        public void ACutUploadContinuesWhereItStoppedAndADownloadFromAnOffset()
        {
            var dir = App.NewDir();
            Process host;
            var status = App.StartHost(_server, dir, out host, "--set-password", Password);
            try
            {
                var target = App.NewDir();
                // Four chunks and five bytes make 1048581 bytes in total.
                var data = Random(4 * Chunk + 5);
                string final;
                Dictionary<string, object> ok;
                using (var v = In(status, out ok))
                {
                    v.Send(Json.Obj("k", "up-start", "id", 1, "path", target, "name", "big.bin", "size", data.Length));
                    final = Json.Str(v.Next(k => k == "up-ready"), "path");
                    // Sends only the first two chunks, then the viewer is disposed with the upload
                    // unfinished.
                    SendChunks(v, 1, data, 0, 2 * Chunk);
                    Assert.NotNull(v.Next(k => k == "up-ack"));
                    // Data in progress is written to the final path plus ".brivaza-part". Waiting
                    // until that file holds both chunks makes sure the resume offset is 2*Chunk.
                    Assert.True(App.WaitFor(() => new FileInfo(final + ".brivaza-part").Length == 2 * Chunk));
                }
                // The session is gone; what arrived is kept beside the file's name, not as the file.
                Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains(": ended")));
                // Checked only after the host logs that the session has ended, so the partial data
                // cannot have been renamed into place yet.
                Assert.False(File.Exists(final));

                using (var v = In(status, out ok))
                {
                    // "resume" names the final path in place of path and name, and the host
                    // answers with how much it already has.
                    v.Send(Json.Obj("k", "up-start", "id", 2, "resume", final, "size", data.Length));
                    var ready = v.Next(k => k == "up-ready");
                    Assert.Null(Json.Str(ready, "error"));
                    Assert.Equal(2L * Chunk, Json.Long(ready, "offset"));
                    // Sends only what is missing, from 2*Chunk to the end: two full frames and one
                    // of 5 bytes.
                    SendChunks(v, 2, data, 2 * Chunk, data.Length);
                    v.Send(Json.Obj("k", "up-end", "id", 2));
                    Assert.Null(Json.Str(v.Next(k => k == "up-done"), "error"));
                    Assert.Equal(data, File.ReadAllBytes(final));
                    // After up-done the .brivaza-part file has become the final file.
                    Assert.False(File.Exists(final + ".brivaza-part"));

                    Dictionary<string, object> info;
                    // A download from offset 700000 must report that offset back in down-info and
                    // send only the last 1048581 - 700000 = 348581 bytes.
                    var tail = Download(v, 3, final, 700000, out info);
                    Assert.Equal(700000L, Json.Long(info, "offset"));
                    Assert.Equal(data.Skip(700000).ToArray(), tail);
                }
            }
            finally { host.Kill(); }
        }
    }
}
