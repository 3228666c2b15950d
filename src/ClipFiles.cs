using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brivaza {
    // Files, text and pictures copied on either computer appear on the other one, so a person can paste them
    // there. The clipboard itself only carries text, a picture and a file list, never the files, so they
    // travel the session's own encrypted transfer into a folder of their own. Text follows on its own, as it
    // always did, and a screenshot placed on the clipboard with Print Screen appears on the other computer
    // as a picture. Anything bigger or of another kind is left to the file manager.
    internal sealed class ClipFiles : IDisposable {
        public const int Base = 1000000;              // transfer ids from this one up are the clipboard's
        public const long AutoFetchLimit = 200 * 1024 * 1024;
        public const long AutoSendLimit = 20 * 1024 * 1024;
        public const int MaxFiles = 500;
        private const int Chunk = 256 * 1024;
        private const int Window = 8;                 // chunks that may be on their way unconfirmed
        public const int MaxImageBytes = 5 * 1024 * 1024;

        private sealed class Transfer {
            public bool Up;
            public long Size;
            public long Acked;                        // the highest byte the receiving side has confirmed having
            public long Done;                         // bytes written so far, on a receiving side
            public FileStream Stream;
            public readonly TaskCompletionSource<Dictionary<string, object>> Ready =
                new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource<string> End =
                new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly AutoResetEvent Signal = new AutoResetEvent(false);   // an acknowledgement arrived
        }

        private readonly SecureChannel _ch;
        private readonly Action<string> _notice;
        private readonly Action<string[]> _setClipboard;
        private readonly Dictionary<int, Transfer> _transfers = new Dictionary<int, Transfer>();
        private int _next = Base;
        private volatile bool _busy;
        private volatile bool _disposed;

        public static string Root => ClipAgent.Needed ? ClipAgent.SharedRoot : Path.Combine(Path.GetTempPath(), "Brivaza-clip");
        public static bool Mine(int id) => id >= Base;

        public ClipFiles(SecureChannel ch, Action<string> notice, Action<string[]> setClipboard) {
            _ch = ch; _notice = notice; _setClipboard = setClipboard;
        }

        public bool Busy => _busy;

        // Folders waiting around for later are junk; a day is plenty for a paste that can still happen.
        public static void CleanOld() {
            try {
                foreach (var d in Directory.GetDirectories(Root)) {
                    // A folder untouched for more than a day is removed; a folder that cannot be
                    // deleted is simply left for the next pass.
                    if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-1)) { try { Directory.Delete(d, true); } catch { } }
                }
            } catch { }
        }

        // What is on this computer's clipboard, expanded into single files for the other one. Nothing goes
        // anywhere if there are too many.
        public static List<KeyValuePair<string, string>> Expand(IEnumerable<string> paths, out long total) {
            var files = new List<KeyValuePair<string, string>>();
            total = 0;
            foreach (var p in paths) {
                if (File.Exists(p)) { files.Add(new KeyValuePair<string, string>(p, "")); total += new FileInfo(p).Length; continue; }
                if (!Directory.Exists(p)) continue;
                // A folder travels with its own name, so it can be told apart from what it was pasted into.
                var name = Path.GetFileName(p.TrimEnd('\\', '/'));
                foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)) {
                    // The relative folder starts with the copied folder's own name; a file right
                    // inside it gets "name\" trimmed to "name", and one in "sub" gets "name\sub".
                    var rel = name + @"\" + Path.GetDirectoryName(f.Substring(p.TrimEnd('\\', '/').Length + 1));
                    files.Add(new KeyValuePair<string, string>(f, rel.TrimEnd('\\')));
                    total += new FileInfo(f).Length;
                    // The list is returned as soon as it passes MaxFiles, one entry over, so the
                    // caller can tell "too many" from exactly MaxFiles without walking a huge
                    // folder to its end.
                    if (files.Count > MaxFiles) return files;
                }
            }
            return files;
        }

        public async Task Send(string[] paths) {
            // Only one send or fetch runs at a time; a second request while one is going is turned
            // down rather than queued.
            if (_busy) { _notice("Files are still being transferred."); return; }
            _busy = true;
            try {
                long total;
                var files = Expand(paths, out total);
                if (files.Count == 0) return;
                if (files.Count > MaxFiles) { _notice("More than " + MaxFiles + " files: use the file manager for that."); return; }
                _notice("Sending " + files.Count + (files.Count == 1 ? " file" : " files") + " to the remote clipboard...");
                await _ch.SendJson(Json.Obj("k", "clip-begin")).ConfigureAwait(false);
                foreach (var f in files) {
                    var err = await Upload(f.Key, f.Value).ConfigureAwait(false);
                    if (err != null) { _notice("Could not send " + Path.GetFileName(f.Key) + ": " + err); return; }
                }
                await _ch.SendJson(Json.Obj("k", "clip-set",
                    "names", paths.Select(p => Path.GetFileName(p.TrimEnd('\\', '/'))).ToList())).ConfigureAwait(false);
                _notice(files.Count + (files.Count == 1 ? " file is" : " files are") + " on the remote clipboard. Paste there with Ctrl+V.");
            } catch (Exception ex) {
                _notice("Could not send the files: " + ex.Message);
            } finally {
                _busy = false;
            }
        }

        private async Task<string> Upload(string local, string rel) {
            var x = new Transfer { Up = true };
            int id;
            // Ids are taken under the same lock as the table, so each transfer gets its own id
            // from Base up and the receive paths can tell them apart from other transfers.
            lock (_transfers) { id = _next++; _transfers[id] = x; }
            try {
                using (var fs = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024)) {
                    x.Size = fs.Length;
                    await _ch.SendJson(Json.Obj("k", "up-start", "id", id, "path", "@clip", "rel", rel,
                        "name", Path.GetFileName(local), "size", x.Size)).ConfigureAwait(false);
                    var ready = await x.Ready.Task.ConfigureAwait(false);
                    if (Json.Str(ready, "error", null) != null) return Json.Str(ready, "error", null);
                    var buf = new byte[Chunk + 13]; buf[0] = SecureChannel.TypeFile;
                    // The id takes bytes 1 to 4, big-endian; byte 0 marks the message as a chunk.
                    buf[1] = (byte)(id >> 24); buf[2] = (byte)(id >> 16); buf[3] = (byte)(id >> 8); buf[4] = (byte)id;
                    long sent = 0;
                    while (sent < x.Size) {
                        // At most Window chunks may be unconfirmed: with 8 chunks of 256 KiB,
                        // sending pauses once 2 MiB is ahead of the last acknowledgement, and each
                        // ack or end wakes the wait.
                        while (sent - Interlocked.Read(ref x.Acked) >= (long)Window * Chunk) {
                            // An ended transfer or a disposed session stops the wait instead of
                            // sleeping out the 30 seconds; a null end result here still counts as
                            // stopped, not as success.
                            if (x.End.Task.IsCompleted || _disposed) return x.End.Task.IsCompleted ? (x.End.Task.Result ?? "stopped") : "stopped";
                            if (!x.Signal.WaitOne(30000)) return "The remote computer stopped responding";
                        }
                        var n = fs.Read(buf, 13, Chunk);
                        if (n <= 0) break;
                        var off = sent;
                        // The offset goes in big-endian into bytes 5 to 12, after the type byte
                        // and the four id bytes, so the data always starts at 13; a 256 KiB chunk
                        // at offset 786432 carries bytes 00 00 00 00 00 0C 00 00.
                        for (int i = 12; i >= 5; i--) { buf[i] = (byte)off; off >>= 8; }
                        if (!await _ch.Send(buf, 13 + n).ConfigureAwait(false)) return "Connection lost";
                        sent += n;
                    }
                }
                await _ch.SendJson(Json.Obj("k", "up-end", "id", id)).ConfigureAwait(false);
                // The result is the remote side's error text, or null once it has the whole file.
                return await x.End.Task.ConfigureAwait(false);
            } catch (Exception ex) { _ch.SendJson(Json.Obj("k", "xfer-cancel", "id", id)); return ex.Message; }
            finally { lock (_transfers) _transfers.Remove(id); }
        }

        // Called when the remote computer's clipboard has files on it: the ones small enough come over,
        // and then the clipboard of this computer holds them, ready for Ctrl+V.
        public async Task Fetch(Dictionary<string, object> offer) {
            if (_busy) return;
            _busy = true;
            try {
                var files = new List<Dictionary<string, object>>();
                object f;
                if (offer.TryGetValue("files", out f) && f is System.Collections.IEnumerable)
                    foreach (var o in (System.Collections.IEnumerable)f) { var d = o as Dictionary<string, object>; if (d != null) files.Add(d); }
                var total = Json.Long(offer, "total", 0);
                if (files.Count == 0) return;
                // The sender's own "tooMany" flag counts as well as the count here, since a list
                // cut short at the limit would look small enough.
                if (Json.Bool(offer, "tooMany", false) || files.Count > MaxFiles || total > AutoFetchLimit) {
                    _notice("Files were copied on the remote computer, but they are too many or too large to fetch by themselves. Use the file manager.");
                    return;
                }
                // Each fetch gets a folder of its own named by the time in ticks, so two fetches
                // never write into each other's files.
                var dir = Path.Combine(Root, "in-" + DateTime.UtcNow.Ticks.ToString("x"));
                Directory.CreateDirectory(dir);
                _notice("Fetching " + files.Count + (files.Count == 1 ? " file" : " files") + " from the remote clipboard...");
                var tops = new List<string>();
                foreach (var cf in files) {
                    var rel = Json.Str(cf, "rel", "");
                    var name = Path.GetFileName(Json.Str(cf, "p", ""));
                    string d = dir;
                    foreach (var part in rel.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                        // Every folder part from the remote computer is checked before use, so
                        // "..", "." or an invalid name can never place a file outside the folder
                        // made for this fetch.
                        if (part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("A folder name from the remote computer is not valid");
                        d = Path.Combine(d, part);
                    }
                    if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("A file name from the remote computer is not valid");
                    Directory.CreateDirectory(d);
                    var err = await Download(Json.Str(cf, "p", null), Path.Combine(d, name)).ConfigureAwait(false);
                    if (err != null) { _notice("Could not fetch " + name + ": " + err); return; }
                    // Only the top entries go on the clipboard: the first part of rel for files
                    // inside a copied folder, the file itself otherwise, each added once, so
                    // pasting recreates the tree.
                    var top = Path.Combine(dir, rel.Length > 0 ? rel.Split(new[] { '\\', '/' })[0] : name);
                    if (!tops.Contains(top)) tops.Add(top);
                }
                _setClipboard(tops.ToArray());
                _notice(files.Count + (files.Count == 1 ? " file" : " files") + " from the remote computer: paste here with Ctrl+V.");
            } catch (Exception ex) {
                _notice("Could not fetch the files: " + ex.Message);
            } finally {
                _busy = false;
            }
        }

        private async Task<string> Download(string remotePath, string local) {
            var x = new Transfer { Stream = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024) };
            int id;
            lock (_transfers) { id = _next++; _transfers[id] = x; }
            try {
                await _ch.SendJson(Json.Obj("k", "down-start", "id", id, "path", remotePath)).ConfigureAwait(false);
                // A download gets 30 minutes at most in all; after that the other side is told to
                // cancel and the file is left as far as it got.
                if (await Task.WhenAny(x.End.Task, Task.Delay(TimeSpan.FromMinutes(30))).ConfigureAwait(false) != x.End.Task) {
                    _ch.SendJson(Json.Obj("k", "xfer-cancel", "id", id)); return "It took too long";
                }
                return x.End.Task.Result;
            } finally {
                lock (_transfers) _transfers.Remove(id);
                // The stream is closed only after the id is removed, so a chunk arriving meanwhile
                // no longer finds it.
                try { x.Stream.Dispose(); } catch { }
            }
        }

        public void OnChunk(byte[] msg) {
            // The id sits big-endian in bytes 1 to 4, the same layout Upload writes.
            var id = (msg[1] << 24) | (msg[2] << 16) | (msg[3] << 8) | msg[4];
            Transfer x; lock (_transfers) _transfers.TryGetValue(id, out x);
            // Chunks for unknown ids or for uploads are dropped, so a late chunk after the
            // transfer was removed does nothing.
            if (x == null || x.Up) return;
            // Every chunk is acknowledged with the running total written, which is what the
            // sending side compares against its window.
            try { x.Stream.Write(msg, 13, msg.Length - 13); x.Done += msg.Length - 13; _ch.SendJson(Json.Obj("k", "down-ack", "id", id, "received", x.Done)); }
            catch (Exception ex) { _ch.SendJson(Json.Obj("k", "xfer-cancel", "id", id)); x.End.TrySetResult(ex.Message); }
        }

        public void OnMessage(Dictionary<string, object> d) {
            Transfer x; lock (_transfers) _transfers.TryGetValue(Json.Int(d, "id", 0), out x);
            if (x == null) return;
            switch (Json.Str(d, "k", "")) {
                case "up-ready": x.Ready.TrySetResult(d); break;
                case "up-ack": Interlocked.Exchange(ref x.Acked, Json.Long(d, "received", 0)); x.Signal.Set(); break;
                // up-done also completes Ready, so an upload still waiting for up-ready ends with
                // the error instead of hanging.
                case "up-done": x.Ready.TrySetResult(d); x.End.TrySetResult(Json.Str(d, "error", null)); x.Signal.Set(); break;
                case "down-info":
                    if (Json.Str(d, "error", null) != null) { x.End.TrySetResult(Json.Str(d, "error", null)); return; }
                    break;
                case "down-end": x.End.TrySetResult(Json.Str(d, "error", null)); break;
            }
        }

        public void Dispose() {
            _disposed = true;
            // Every transfer still running is ended and woken, so no upload stays in its
            // ready or acknowledgement wait after the session has gone.
            lock (_transfers) foreach (var x in _transfers.Values) { x.Ready.TrySetResult(Json.Obj("error", "The session ended")); x.End.TrySetResult("The session ended"); x.Signal.Set(); }
        }

        // ---- this computer's clipboard ---------------------------------------------------------------

        // The clipboard has to be owned by something running in this person's own desktop, and the Windows
        // service is, for now, not that thing. It asks the agent; if there is no agent, it has to own it
        // itself, on a thread of its own so that a SendMessage the service could be blocked on is never it.
        // (The agent reads and writes through the same code, just in its own process.)
        public static void SetClipboard(string[] paths) {
            if (ClipAgent.Needed) {
                if (!ClipAgent.Tell(Json.Obj("files", paths))) Log.Info("clipboard files: could not be put on the person's clipboard");
                return;
            }
            var t = new Thread(() => {
                try {
                    var col = new System.Collections.Specialized.StringCollection(); col.AddRange(paths);
                    // Another thing looks at the clipboard the very instant it changes, so "is opening it"
                    // is normal here and resolves on its own; only after a real wait has failed is it set aside.
                    for (int a = 0; ; a++) {
                        try { Clipboard.SetFileDropList(col); break; }
                        catch (ExternalException) { if (a >= 8) throw; Thread.Sleep(250); }
                    }
                } catch (Exception ex) { Log.Info("clipboard files: " + ex.Message); }
            });
            // The clipboard needs a single-threaded apartment; the join is bounded at six seconds
            // so a stuck clipboard cannot hold up the caller.
            t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start(); t.Join(6000);
        }

        // ---- pictures ---------------------------------------------------------------------------------

        // A screenshot copied on one computer appears on the other one, so a person can paste it.
        // Pasting wants the image itself, which is all the clipboard is for: no temporary file edged in,
        // no location on yours, and nothing to clean up afterwards, so none of what makes this worth
        // doing for files is needed here.
        //
        // What crosses is a copy, never the copying itself. One change on the clipboard must be one copy,
        // however many times it is looked at, or pasting sheets would ping-pong between the two computers,
        // and that is what the fingerprint here and upstairs is for. It looks at the image rather than at
        // the bytes, because the same picture in two formats has two different sets of bytes, and a
        // picture copied here is the same picture when it comes back.
        public static string Fingerprint(Bitmap bmp) {
            // Shrinking to 32 by 32 lets the same picture from two formats or encodings give the
            // same hash, and the size in front keeps pictures of different dimensions apart.
            using (var small = new Bitmap(bmp, new Size(32, 32)))
            using (var ms = new MemoryStream()) {
                small.Save(ms, ImageFormat.Bmp);
                using (var sha = SHA256.Create()) {
                    return bmp.Width + "x" + bmp.Height + ":" + Convert.ToBase64String(sha.ComputeHash(ms.ToArray()), 0, 12);
                }
            }
        }

        // What is on this computer's clipboard, as a PNG small enough to send, or null. The fingerprint is
        // taken in full resolution, because two shots of the same thing can be 32 pixels apart.
        public static byte[] ReadImage(out string fingerprint) {
            fingerprint = null;
            try {
                // Where the managed clipboard offers no picture, the bitmap Windows holds is read directly.
                Image img = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
                if (img == null) {
                    var bmp = WinClip.PictureBmp(64 * 1024 * 1024);
                    if (bmp != null) img = Image.FromStream(new MemoryStream(bmp));
                }
                using (img) {
                    if (img == null) return null;
                    using (var bmp = new Bitmap(img))
                    using (var ms = new MemoryStream()) {
                        fingerprint = Fingerprint(bmp);
                        bmp.Save(ms, ImageFormat.Png);
                        // A picture whose PNG is over MaxImageBytes is not sent at all, but its
                        // fingerprint is still set so it is recognised.
                        return ms.Length <= MaxImageBytes ? ms.ToArray() : null;
                    }
                }
            } catch { return null; }
        }

        // Put a picture on this computer's clipboard, and say which picture it was, so that the next look
        // at the clipboard (here) can be recognised as one.
        public static string SetImage(byte[] png) {
            string fp = null;
            if (ClipAgent.Needed) {
                // With the agent owning the clipboard the fingerprint is taken here from the same
                // PNG, so it matches what the agent puts there.
                try { using (var ms = new MemoryStream(png)) using (var img = Image.FromStream(ms)) using (var bmp = new Bitmap(img)) fp = Fingerprint(bmp); }
                catch { return null; }
                return ClipAgent.Tell(Json.Obj("png", Convert.ToBase64String(png))) ? fp : null;
            }
            var t = new Thread(() => {
                try {
                    using (var ms = new MemoryStream(png))
                    using (var img = Image.FromStream(ms))
                    using (var bmp = new Bitmap(img)) {
                        fp = Fingerprint(bmp);
                        Clipboard.SetImage(bmp);
                    }
                } catch (Exception ex) { Log.Info("clipboard picture: " + ex.Message); }
            });
            t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start(); t.Join(4000);
            // If the thread has not finished within four seconds this returns null, and the
            // picture may still land on the clipboard afterwards.
            return fp;
        }
    }

    // The clipboard through the Windows API itself: plain text, a file list and the bitmap Windows
    // already holds, read without any managed clipboard code.
    internal static class WinClip {
        [DllImport("user32.dll")] static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] static extern bool CloseClipboard();
        [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr h);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder name, uint size);

        const uint Text16 = 13, Drop = 15, Dib = 8;

        static bool Open() {
            // Another thing is almost always looking at the clipboard the moment it changes.
            for (int a = 0; a < 10; a++) {
                // A null owner opens the clipboard for this thread without a window; it must
                // always be closed again, which every caller does in finally.
                if (OpenClipboard(IntPtr.Zero)) return true;
                Thread.Sleep(30);
            }
            return false;
        }

        public static bool HasText { get { return IsClipboardFormatAvailable(Text16); } }
        public static bool HasFiles { get { return IsClipboardFormatAvailable(Drop); } }
        // Only a device independent bitmap counts; a metafile is not read.
        public static bool HasPicture { get { return IsClipboardFormatAvailable(Dib); } }

        public static string Text() {
            if (!HasText || !Open()) return null;
            try {
                var h = GetClipboardData(Text16); if (h == IntPtr.Zero) return null;
                var p = GlobalLock(h); if (p == IntPtr.Zero) return null;
                try { return Marshal.PtrToStringUni(p); } finally { GlobalUnlock(h); }
            } finally { CloseClipboard(); }
        }

        public static string[] Files() {
            if (!HasFiles || !Open()) return null;
            try {
                var h = GetClipboardData(Drop); if (h == IntPtr.Zero) return null;
                // An index of all ones asks for the number of files instead of a name.
                var n = DragQueryFile(h, 0xFFFFFFFF, null, 0);
                var paths = new List<string>();
                for (uint i = 0; i < n; i++) {
                    // 32768 characters is room for the longest extended path Windows allows.
                    var sb = new StringBuilder(32768);
                    if (DragQueryFile(h, i, sb, (uint)sb.Capacity) > 0) paths.Add(sb.ToString());
                }
                return paths.Count == 0 ? null : paths.ToArray();
            } finally { CloseClipboard(); }
        }

        // The picture, as the BMP file Windows would have written it, without Windows having decoded a
        // thing: a device independent bitmap is its own header, the colours and the pixels, which
        // together are a file with fourteen bytes put in front.
        public static byte[] PictureBmp(long max) {
            if (!HasPicture || !Open()) return null;
            try {
                var h = GetClipboardData(Dib); if (h == IntPtr.Zero) return null;
                var size = (long)GlobalSize(h).ToUInt64();
                // Anything smaller than the 40-byte basic header cannot be a bitmap, and the max
                // keeps a huge picture from being copied.
                if (size < 40 || size > max) return null;
                var p = GlobalLock(h); if (p == IntPtr.Zero) return null;
                try {
                    var info = new byte[size]; Marshal.Copy(p, info, 0, (int)size);
                    var headerSize = BitConverter.ToInt32(info, 0);
                    var bits = BitConverter.ToInt16(info, 14);
                    var colourCount = BitConverter.ToInt32(info, 32);
                    // Up to 8 bits per pixel a colour table follows the header, four bytes per
                    // colour; a count of 0 means the full 1 << bits, 256 entries for 8 bits.
                    int palette = bits <= 8 ? (colourCount > 0 ? colourCount : (1 << bits)) * 4 : 0;
                    // With the 40-byte header and compression 3 the three colour masks come after
                    // the header, so the pixels start 12 bytes later.
                    if (headerSize == 40 && BitConverter.ToInt32(info, 16) == 3) palette += 12; // three fixed colour masks
                    var file = new byte[14 + size];
                    file[0] = 0x42; file[1] = 0x4D;
                    BitConverter.GetBytes(file.Length).CopyTo(file, 2);
                    // The pixel offset is the 14-byte file header plus header and colours: 14 + 40
                    // + 1024 = 1078 for an 8-bit picture.
                    BitConverter.GetBytes(14 + headerSize + palette).CopyTo(file, 10);
                    Buffer.BlockCopy(info, 0, file, 14, (int)size);
                    return file;
                } finally { GlobalUnlock(h); }
            } finally { CloseClipboard(); }
        }
    }
}
