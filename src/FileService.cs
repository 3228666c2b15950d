/*
 * Serves file-system requests and file transfers that arrive as JSON commands and binary frames
 * over a SecureChannel. Handle dispatches each command by its "k" key: listing, mkdir, delete and
 * rename answer with a "-r" reply, while uploads and downloads keep per-id state in _uploads and
 * _downloads. Uploads write into a part file that is also registered in the static OpenParts map,
 * so a resumed transfer of the same file can close an older stream before appending, and only
 * UpEnd renames the part to its final name. Downloads read a file, or a temporary zip of a folder,
 * on a background task that waits for down-ack messages so only a bounded number of bytes is in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brivaza {
    // File manager + transfers, all inside the already-authenticated encrypted channel.
    // 256 KB frames, at most 8 unacknowledged.
    //   upload:    binary frames [3][xferId:4][offset:8][...256 KB] in,  text frames up-ready / up-ack / up-done out
    //   download:  binary frames [3][xferId:4][offset:8][...256 KB] out, text frames down-info / down-end out, down-ack in
    sealed class FileService : IDisposable {
        /// <summary>
        /// Payload bytes per binary frame, after the 13-byte header, so a full frame is 262,157
        /// bytes.
        /// </summary>
        const int ChunkSize = 256 * 1024;
        /// <summary>
        /// With ChunkSize this lets the sender run 8 * 262,144 = 2,097,152 bytes ahead of the last
        /// acknowledged count before it waits.
        /// </summary>
        const int Window = 8;

        // Staging folder for drops in this session; null where drops are not allowed
        public string ClipDir;

        // Parts being written, by path: a new transfer of the same part takes it over from the old one
        static readonly Dictionary<string, Upload> OpenParts = new Dictionary<string, Upload>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Called after the upload's stream is open, replacing any earlier entry for the same part
        /// path, so a later TakeOver can find and close this stream.
        /// </summary>
        static void Hold(Upload up) {
            lock (OpenParts) OpenParts[up.TempPath] = up;
        }

        /// <summary>
        /// Removes the entry only if it still belongs to this upload; if a later transfer has since
        /// registered the same path, its registration is left in place.
        /// </summary>
        static void Release(Upload up) {
            lock (OpenParts) {
                Upload cur;
                if (OpenParts.TryGetValue(up.TempPath, out cur) && ReferenceEquals(cur, up))
                    OpenParts.Remove(up.TempPath);
            }
        }

        // The new transfer of the same file takes over the part: the old one's stream is closed before this
        // one opens it for appending
        static void TakeOver(string part) {
            // Runs before the part is reopened in Append mode with FileShare.None; the old stream
            // must be disposed first or that exclusive open would fail. The old Upload's entry in
            // its own _uploads map is not touched here.
            lock (OpenParts) {
                Upload old;
                if (!OpenParts.TryGetValue(part, out old)) return;
                try { old.Stream.Dispose(); } catch {}
                OpenParts.Remove(part);
            }
        }

        /// <summary>
        /// Prefers the profile folder from ClipAgent.PersonProfile and falls back to the process's
        /// own user profile when that returns null.
        /// </summary>
        static string Home() {
            return ClipAgent.PersonProfile() ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        readonly SecureChannel _ch;
        readonly Action<string, Dictionary<string, object>> _audit;

        sealed class Upload {
            public FileStream Stream;
            public string TempPath;
            public string FinalPath;
            public long Size;
            public long Received;
        }
        sealed class Download {
            public long Acked;
            public volatile bool Cancelled;
            public readonly System.Threading.AutoResetEvent Signal = new System.Threading.AutoResetEvent(false);
        }
        readonly Dictionary<int, Upload> _uploads = new Dictionary<int, Upload>();
        readonly Dictionary<int, Download> _downloads = new Dictionary<int, Download>();

        /// <summary>
        /// audit receives an event name and a details dictionary; it is called for deletions,
        /// received files and sent files.
        /// </summary>
        public FileService(SecureChannel ch, Action<string, Dictionary<string, object>> audit) {
            _ch = ch;
            _audit = audit;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, with local times converted to UTC first; 1970-01-01
        /// 00:00:01 UTC gives 1000.
        /// </summary>
        static long ToMs(DateTime t) {
            return (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Relative or blank paths are refused, so nothing resolves against the process's current
        /// directory; GetFullPath then collapses "..", turning "C:\a\..\b" into "C:\b".
        /// </summary>
        static string Full(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new IOException("A full path is required");
            return Path.GetFullPath(path);
        }

        // ---------------- JSON requests ----------------
        public void Handle(Dictionary<string, object> d) {
            // A missing or unknown k matches no case and gets no reply at all.
            string k = Json.Str(d, "k");
            try {
                switch (k) {
                    case "fs-list":
                        // List catches its own errors and always sends its own fs-list-r reply.
                        List(Json.Int(d, "rid", 0), Json.Str(d, "path", ""));
                        break;
                    case "fs-mkdir":
                        Directory.CreateDirectory(Full(Json.Str(d, "path")));
                        Reply(d, null);
                        break;
                    case "fs-delete": {
                        string p = Full(Json.Str(d, "path"));
                        // A path equal to its own root, such as "C:\", is refused; any folder
                        // below a root is deleted with everything inside it.
                        if (Path.GetPathRoot(p) == p) throw new IOException("A drive cannot be deleted");
                        if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p);
                        _audit("file_deleted", Json.Obj("path", p));
                        Reply(d, null);
                        break;
                    }
                    case "fs-rename": {
                        string p = Full(Json.Str(d, "path"));
                        string name = Json.Str(d, "name", "");
                        // Only a bare name is accepted, so the item stays in its current parent
                        // folder; a separator in the name cannot move it elsewhere.
                        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Length == 0)
                            throw new IOException("That name is not valid");
                        string to = Path.Combine(Path.GetDirectoryName(p), name);
                        if (Directory.Exists(p)) Directory.Move(p, to); else File.Move(p, to);
                        Reply(d, null);
                        break;
                    }
                    case "up-start":
                        UpStart(d);
                        break;
                    case "up-end":
                        UpEnd(Json.Int(d, "id", 0));
                        break;
                    case "down-start":
                        // A positive offset resumes a file from that byte; DownStart refuses it
                        // for folders.
                        DownStart(Json.Int(d, "id", 0), Json.Str(d, "path"), Json.Long(d, "offset", 0));
                        break;
                    case "down-ack": {
                        Download dl;
                        // An ack for an unknown, finished or cancelled id is ignored.
                        lock (_downloads) _downloads.TryGetValue(Json.Int(d, "id", 0), out dl);
                        if (dl == null) break;
                        // Acked is the viewer's cumulative received count; setting Signal wakes
                        // the sending loop if it is waiting for room in the window.
                        dl.Acked = Json.Long(d, "received", 0);
                        dl.Signal.Set();
                        break;
                    }
                    case "xfer-cancel":
                        Cancel(Json.Int(d, "id", 0));
                        break;
                }
            } catch (Exception ex) {
                // Transfer commands report failures on their own message kinds keyed by the
                // transfer id; every other command gets the "-r" reply carrying the request's rid.
                if (k == "up-start") _ch.SendJson(Json.Obj("k", "up-ready", "id", Json.Int(d, "id", 0), "error", Friendly(ex)));
                else if (k == "up-end") _ch.SendJson(Json.Obj("k", "up-done", "id", Json.Int(d, "id", 0), "error", Friendly(ex)));
                else if (k == "down-start") _ch.SendJson(Json.Obj("k", "down-info", "id", Json.Int(d, "id", 0), "error", Friendly(ex)));
                else Reply(d, Friendly(ex));
            }
        }

        static string Friendly(Exception e) {
            // Access errors become a fixed text; any other exception's message is passed through
            // unchanged.
            return e is UnauthorizedAccessException ? "Access denied" : e.Message;
        }

        void Reply(Dictionary<string, object> req, string error) {
            // The response kind is the request kind plus "-r", with the request's rid echoed; a
            // null error means success.
            _ch.SendJson(Json.Obj("k", Json.Str(req, "k") + "-r", "rid", Json.Int(req, "rid", 0), "error", error));
        }

        void List(int rid, string path) {
            var entries = new List<Dictionary<string, object>>();
            string parent = null;
            // An empty path produces the start view of shortcut folders and drives instead of a
            // directory listing.
            string shown = path ?? "";
            try {
                if (shown == "") {
                    string profile = ClipAgent.PersonProfile();
                    foreach (var sf in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal }) {
                        // With a known profile, Desktop and Documents are built under it and
                        // listed only if they exist; otherwise the process's special folders are
                        // used and skipped when empty.
                        string p = profile == null ? Environment.GetFolderPath(sf) : (sf == Environment.SpecialFolder.DesktopDirectory
                            ? Path.Combine(profile, "Desktop") : Path.Combine(profile, "Documents"));
                        if ((profile == null || Directory.Exists(p)) && !string.IsNullOrEmpty(p))
                            entries.Add(Json.Obj("n", Path.GetFileName(p), "p", p, "d", true, "s", 0, "m", 0));
                    }
                    // Downloads too (the profile has no Environment.SpecialFolder for it)
                    string downloads = Path.Combine(Home(), "Downloads");
                    // Start-view entries carry size 0 and time 0, since they are shortcuts rather
                    // than listed items.
                    if (Directory.Exists(downloads)) entries.Add(Json.Obj("n", "Downloads", "p", downloads, "d", true, "s", 0, "m", 0));
                    foreach (DriveInfo drv in DriveInfo.GetDrives()) {
                        string label = drv.Name;
                        // Reading the label can throw for a drive that is not ready; then the
                        // plain drive name is kept. A ready drive "D:\" labelled "Data" is shown
                        // as "Data (D:)".
                        try { if (drv.IsReady && !string.IsNullOrEmpty(drv.VolumeLabel)) label = drv.VolumeLabel + " (" + drv.Name.TrimEnd('\\') + ")"; } catch {}
                        entries.Add(Json.Obj("n", label, "p", drv.Name, "d", true, "s", 0, "m", 0));
                    }
                } else {
                    var dir = new DirectoryInfo(Full(shown));
                    shown = dir.FullName;
                    // A root has no parent, so "" is sent, which as a path leads back to the start
                    // view.
                    parent = dir.Parent == null ? "" : dir.Parent.FullName;
                    foreach (FileSystemInfo fsi in dir.EnumerateFileSystemInfos()) {
                        // Large folders are cut off at 5000 entries, with no error reported.
                        if (entries.Count >= 5000) break;
                        bool isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                        long size = 0;
                        // A file whose length cannot be read is listed with size 0.
                        if (!isDir) try { size = ((FileInfo)fsi).Length; } catch {}
                        entries.Add(Json.Obj("n", fsi.Name, "p", fsi.FullName, "d", isDir, "s", size,
                            "m", ToMs(fsi.LastWriteTime), "h", (fsi.Attributes & FileAttributes.Hidden) != 0));
                    }
                }
                // path carries the resolved full name, which can differ from what the viewer asked
                // for.
                _ch.SendJson(Json.Obj("k", "fs-list-r", "rid", rid, "path", shown, "parent", parent, "entries", entries));
            } catch (Exception ex) {
                // On failure, the entries gathered before the error are still sent along with it.
                _ch.SendJson(Json.Obj("k", "fs-list-r", "rid", rid, "path", shown, "parent", parent, "entries", entries, "error", Friendly(ex)));
            }
        }

        /// <summary>
        /// Returns the path unchanged when neither a file nor a folder has that name; otherwise
        /// "report.pdf" becomes "report (1).pdf", then "report (2).pdf", and so on until one is
        /// free.
        /// </summary>
        static string FreeName(string path) {
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path), baseName = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 1; ; i++) {
                string candidate = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
        }

        void UpStart(Dictionary<string, object> d) {
            int id = Json.Int(d, "id", 0);

            // Continuing an interrupted file: its kept part is opened for appending after what it already has.
            // If the part is gone, the file has to be sent again from the start
            string resume = Json.Str(d, "resume");
            // A resume request is placed by its final path alone; name, rel and the target folder
            // are not used.
            if (!string.IsNullOrEmpty(resume)) {
                string keptFinal = Full(resume);
                // The part name is always the final name plus the suffix, so a resume finds the
                // part that the original start created.
                string keptPart = keptFinal + ".brivaza-part";
                if (!File.Exists(keptPart)) {
                    throw new IOException("Nothing of that file was kept; send it again from the start");
                }
                TakeOver(keptPart);
                // Append mode puts the stream at its end, so its length is the number of bytes
                // already kept.
                var st = new FileStream(keptPart, FileMode.Append, FileAccess.Write, FileShare.None, 65536);
                if (st.Length > Json.Long(d, "size", 0)) { st.Dispose(); throw new IOException("The kept part is larger than the file"); }
                // The viewer continues from Received; three full chunks kept gives an offset of
                // 786,432.
                var resumed = new Upload { FinalPath = keptFinal, TempPath = keptPart, Size = Json.Long(d, "size", 0), Stream = st, Received = st.Length };
                lock (_uploads) _uploads[id] = resumed;
                Hold(resumed);
                _ch.SendJson(Json.Obj("k", "up-ready", "id", id, "path", keptFinal, "offset", resumed.Received));
                return;
            }

            string name = Json.Str(d, "name", "");

            // The file's folder relative to the target, for files of an uploaded folder; created as needed
            string rel = Json.Str(d, "rel", "");

            string target = Json.Str(d, "path", "");
            // "@clip" and "" are the only special targets; any other value must be a full path.
            if (target == "@clip") {
                // The drop directory: fixed at each session, never from the network
                if (ClipDir == null) throw new IOException("Not allowed in this session");
                target = ClipDir;
            } else if (target == "") {
                target = Path.Combine(Home(), "Downloads");
            }
            target = Full(target);

            // Each folder a segment apart, so a "..", a path separator or a drive letter inside a name
            // cannot climb out of the target
            foreach (string seg in rel.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
                if (seg == "." || seg == ".." || seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new IOException("That folder name is not valid");
                target = Path.Combine(target, seg);
            }

            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new IOException("That file name is not valid");
            // Creates the target and every rel folder below it in one call.
            Directory.CreateDirectory(target);
            // A new upload never overwrites an existing file. The ".brivaza-part" name is derived
            // from the final, free name.
            string final = FreeName(Path.Combine(target, name));
            // The part is created empty or truncated, and is registered in OpenParts only once its
            // stream is open.
            string part = final + ".brivaza-part";
            var up = new Upload {
                FinalPath = final,
                TempPath = part,
                Size = Json.Long(d, "size", 0),
                Stream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536)
            };
            // OnChunk, UpEnd, Cancel and Dispose all find the upload by the viewer's id from here.
            lock (_uploads) _uploads[id] = up;
            Hold(up);
            _ch.SendJson(Json.Obj("k", "up-ready", "id", id, "path", final));
        }

        public void OnChunk(byte[] msg) {
            // [3][id:4][offset:8][...]
            if (msg.Length < 13) return;
            // Id and offset are big-endian; bytes 00 00 00 07 give id 7.
            int id = (msg[1] << 24) | (msg[2] << 16) | (msg[3] << 8) | msg[4];
            long offset = 0;
            for (int i = 5; i < 13; i++) offset = (offset << 8) | msg[i];
            Upload up;
            lock (_uploads) _uploads.TryGetValue(id, out up);
            // Frames for an unknown, ended or aborted transfer are dropped.
            if (up == null) return;
            try {
                // There is no reordering buffer: any frame whose offset is not exactly the next
                // expected byte aborts the upload.
                if (offset != up.Received) throw new IOException("Transfer out of order");
                int n = msg.Length - 13;
                if (up.Received + n > up.Size) throw new IOException("More data than announced");
                up.Stream.Write(msg, 13, n);
                up.Received += n;
                // Each frame is acknowledged with the cumulative byte count, which the viewer uses
                // to pace its window.
                _ch.SendJson(Json.Obj("k", "up-ack", "id", id, "received", up.Received));
            } catch (Exception ex) {
                // Abort deletes the part, so an upload that fails here cannot be resumed.
                Abort(id, up);
                _ch.SendJson(Json.Obj("k", "up-done", "id", id, "error", Friendly(ex)));
            }
        }

        void UpEnd(int id) {
            Upload up;
            // The id is removed first, so frames arriving after up-end are dropped.
            lock (_uploads) { _uploads.TryGetValue(id, out up); _uploads.Remove(id); }
            if (up == null) return;
            // The stream is closed before the size check and the move, since the rename needs the
            // file handle released.
            up.Stream.Dispose();
            Release(up);
            // A short upload deletes its part, and Handle turns the exception into an up-done
            // error.
            if (up.Received != up.Size) {
                try { File.Delete(up.TempPath); } catch {}
                throw new IOException("The file arrived incomplete");
            }
            // The part becomes the final file only after every announced byte has arrived. Until
            // then, only the ".brivaza-part" name exists.
            File.Move(up.TempPath, up.FinalPath);
            _audit("file_received", Json.Obj("path", up.FinalPath, "size", up.Size));
            _ch.SendJson(Json.Obj("k", "up-done", "id", id, "path", up.FinalPath));
        }

        /// <summary>
        /// Removes the id, closes the stream, drops the OpenParts entry if it is still this one,
        /// and deletes the part file.
        /// </summary>
        void Abort(int id, Upload up) {
            lock (_uploads) _uploads.Remove(id);
            try { up.Stream.Dispose(); } catch {}
            Release(up);
            try { File.Delete(up.TempPath); } catch {}
        }

        // --------- sending (us -> viewer) ---------
        void DownStart(int id, string path, long offset = 0) {
            // Folders are zipped on a background task because zipping can take long and would
            // otherwise hold up Handle.
            string full = Full(path);
            if (Directory.Exists(full)) {
                if (offset > 0) throw new IOException("A folder cannot be continued; download it again");
                var pending = new Download();
                // The state is registered before zipping starts, so an xfer-cancel during zipping
                // can set Cancelled.
                lock (_downloads) _downloads[id] = pending;
                System.Threading.Tasks.Task.Run(() => {
                    string zip = Path.Combine(Path.GetTempPath(), "brivaza-" + Guid.NewGuid().ToString("N") + ".zip");
                    try {
                        ZipFolder(full, zip, pending);
                        // A download cancelled while zipping sends nothing further and leaves no
                        // temp file.
                        if (pending.Cancelled) { try { File.Delete(zip); } catch {} lock (_downloads) _downloads.Remove(id); return; }
                        // deleteAfter is true, so the temp zip is removed once streaming ends; the
                        // audit records the folder, not the zip.
                        StreamOut(id, zip, new DirectoryInfo(full).Name + ".zip", true, full, pending);
                    } catch (Exception ex) {
                        try { File.Delete(zip); } catch {}
                        lock (_downloads) _downloads.Remove(id);
                        _ch.SendJson(Json.Obj("k", "down-info", "id", id, "error", Friendly(ex)));
                    }
                });
                return;
            }
            if (!File.Exists(full)) throw new IOException("File not found");
            var dl = new Download();
            lock (_downloads) _downloads[id] = dl;
            // Any bad offset makes StreamOut throw before down-info is sent, and Handle answers
            // with a down-info error.
            StreamOut(id, full, Path.GetFileName(full), false, full, dl, offset);
        }

        /// <summary>
        /// 2L &lt;&lt; 30 is 2,147,483,648 bytes.
        /// </summary>
        const long MaxFolderBytes = 2L << 30; // 2 GB

        static void ZipFolder(string folder, string zipPath, Download state) {
            long total = 0;
            // Adding a trailing backslash makes entry names relative: "C:\data\sub\a.txt" under
            // "C:\data" becomes "sub/a.txt".
            string root = folder.TrimEnd('\\') + "\\";
            using (var zip = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create)) {
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) {
                    if (state.Cancelled) break;
                    if (string.Equals(Path.GetFileName(file), Path.GetFileName(zipPath), StringComparison.OrdinalIgnoreCase)) continue;   // the zip being written, when this folder holds the temp folder
                    // Unreadable, vanished or locked files are left out of the zip rather than
                    // failing the whole folder.
                    try {
                        using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                            // The limit counts uncompressed bytes of files actually opened;
                            // skipped files do not count.
                            total += src.Length;
                            if (total > MaxFolderBytes) throw new IOException("This folder is larger than 2 GB. Download its parts separately.");
                            var entry = archive.CreateEntry(file.Substring(root.Length).Replace('\\', '/'), System.IO.Compression.CompressionLevel.Fastest);
                            var written = File.GetLastWriteTime(file);
                            entry.LastWriteTime = written.Year < 1980 || written.Year > 2107 ? new DateTime(1980, 1, 1) : written;   // what a zip can hold
                            using (var dest = entry.Open()) src.CopyTo(dest);
                        }
                    } catch (UnauthorizedAccessException) {
                    } catch (FileNotFoundException) {
                    } catch (IOException e) when ((e.HResult & 0xFFFF) == 32) {   // held open by another program (sharing violation)
                    }
                }
            }
        }

        /// <summary>
        /// The file is opened with sharing that lets other programs keep writing to or delete it,
        /// and its size is read only once, here.
        /// </summary>
        void StreamOut(int id, string file, string name, bool deleteAfter, string auditPath, Download dl, long offset = 0) {
            FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
            long size = s.Length;
            // An offset past the current size means the file shrank since the earlier transfer
            // began.
            if (offset < 0 || offset > size) {
                s.Dispose();
                lock (_downloads) _downloads.Remove(id);
                throw new IOException("The file changed; download it again");
            }
            s.Seek(offset, SeekOrigin.Begin);
            // Starting Acked at the offset makes the window count from the resume point instead of
            // from zero.
            dl.Acked = offset;
            _ch.SendJson(Json.Obj("k", "down-info", "id", id, "name", name, "size", size, "offset", offset));
            // The audit is written when sending starts, so it is recorded even if the transfer
            // later fails or is cancelled.
            _audit("file_sent", Json.Obj("path", auditPath, "size", size));
            // The whole read -> send loop away from the WebSocket thread, so waiting for the viewer to
            // acknowledge does not block receiving commands
            System.Threading.Tasks.Task.Run(() => {
                string fail = null;
                try {
                    // One buffer is reused for every frame; the type and id bytes are written
                    // once, and only the offset and payload change.
                    byte[] buf = new byte[13 + ChunkSize];
                    buf[0] = SecureChannel.TypeFile; buf[1] = (byte)(id >> 24); buf[2] = (byte)(id >> 16); buf[3] = (byte)(id >> 8); buf[4] = (byte)id;
                    long position = offset;
                    while (position < size && !dl.Cancelled) {
                        // At most Window frames sent and yet unacknowledged
                        while (!dl.Cancelled && position - System.Threading.Interlocked.Read(ref dl.Acked) >= ChunkSize * (long)Window) {
                            // A 30-second gap with no acknowledgement ends the download with an
                            // error.
                            if (!dl.Signal.WaitOne(30000)) throw new IOException("The viewer stopped responding");
                        }
                        int read = s.Read(buf, 13, ChunkSize);
                        // Reading nothing before the recorded size means the file shrank during
                        // the download.
                        if (read <= 0) throw new IOException("The file changed; download it again");
                        long o = position;
                        // The offset is written big-endian into bytes 5 to 12, the same layout
                        // OnChunk reads.
                        for (int i = 12; i >= 5; i--) { buf[i] = (byte)(o); o >>= 8; }
                        // Result blocks this task until the send completes, and a failure from it
                        // arrives wrapped, hence the InnerException below.
                        if (!_ch.Send(buf, 13 + read).Result) throw new IOException("Connection lost");
                        position += read;
                    }
                } catch (Exception ex) {
                    fail = Friendly(ex.InnerException ?? ex);
                } finally {
                    s.Dispose();
                    // Runs on success, failure and cancel alike, so the state and any temp zip
                    // never outlive the loop.
                    lock (_downloads) _downloads.Remove(id);
                    if (deleteAfter) try { File.Delete(file); } catch {}
                }
                // A cancelled download gets no down-end message.
                if (!dl.Cancelled) _ch.SendJson(Json.Obj("k", "down-end", "id", id, "error", fail));
            });
        }

        /// <summary>
        /// The id is looked up as both an upload and a download; whichever exists is stopped.
        /// </summary>
        void Cancel(int id) {
            Upload up;
            Download dl;
            lock (_uploads) _uploads.TryGetValue(id, out up);
            if (up != null) Abort(id, up);
            lock (_downloads) _downloads.TryGetValue(id, out dl);
            if (dl != null) { dl.Cancelled = true; dl.Signal.Set(); }
        }

        /// <summary>
        /// Closes upload streams but keeps their part files on disk, so a later session can resume
        /// them; downloads are flagged and woken so their tasks clean up.
        /// </summary>
        public void Dispose() {
            var ups = new List<KeyValuePair<int, Upload>>();
            // A copy is iterated so entries can be removed from _uploads during the loop.
            lock (_uploads) ups.AddRange(_uploads);
            foreach (var kv in ups) {
                lock (_uploads) _uploads.Remove(kv.Key);
                try { kv.Value.Stream.Dispose(); } catch {}
                Release(kv.Value);
            }
            lock (_downloads) foreach (Download dl in _downloads.Values) { dl.Cancelled = true; dl.Signal.Set(); }
        }
    }
}
