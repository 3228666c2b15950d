/*
 * Wraps ClientWebSocket so callers exchange whole messages and JSON. Connect applies the static
 * Proxy and a 15 s timeout that is linked to Cts, so Close can also abort a pending connect.
 * Receive reassembles frames through one shared 64 KB buffer, so two receives must not run at
 * once. Sends pass through a one-slot semaphore so concurrent callers never interleave frames.
 * Close cancels Cts and aborts the socket, which makes any pending Receive return null and any
 * pending Send return false.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brivaza {
  // A websocket wrapper: one fully-read message at a time, sends serialized,
  // a 20 s keepalive frame, and the server's reason when it closes the
  // connection.
  internal sealed class Socket : IDisposable {
    // Web proxy used when connecting.
    public static System.Net.IWebProxy Proxy;
    readonly ClientWebSocket _ws = new ClientWebSocket();
    /// <summary>
    /// Used as a mutex, because ClientWebSocket allows only one send in flight.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// One 64 KB receive chunk, reused on every call.
    /// </summary>
    readonly byte[] _buf = new byte[65536];
    public readonly CancellationTokenSource Cts = new CancellationTokenSource();
    /// <summary>
    /// Set only when a Close frame arrives. It stays null if the connection simply fails.
    /// </summary>
    public string CloseReason;

    public async Task Connect(string url) {
      _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
      _ws.Options.Proxy = Proxy;
      // The connect ends on whichever comes first: 15 s passing or Cts being cancelled.
      using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(Cts.Token)) {
        timeout.CancelAfter(15000);
        await _ws.ConnectAsync(new Uri(url), timeout.Token).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Only Open counts as usable, so CloseReceived already reads as false.
    /// </summary>
    public bool Open { get { return _ws.State == WebSocketState.Open; } }

    // Reasons that mean the other side chose to end the session.
    public static bool EndedOnPurpose(string reason) {
      // Any reason starting with "ended_by_" matches, as do five exact values. Null or empty never
      // matches.
      return !string.IsNullOrEmpty(reason) && (reason.StartsWith("ended_by_") ||
        reason == "pass_revoked" || reason == "account_suspended" ||
        reason == "organisation_suspended" || reason == "member_removed" ||
        reason == "support_ended");
    }

    /// <summary>
    /// Data can be longer than the message, because multi-frame messages hand over the stream's
    /// internal array. Always read Data together with Length.
    /// </summary>
    public sealed class Message {
      public bool Text;
      public byte[] Data;
      public int Length;
      public string AsText() { return Encoding.UTF8.GetString(Data, 0, Length); }
    }

    // null when the connection is gone or the message is too large.
    public async Task<Message> Receive() {
      MemoryStream ms = null;
      WebSocketReceiveResult r;
      while (true) {
        try {
          // Every failure, including cancellation from Close, turns into null.
          r = await _ws.ReceiveAsync(new ArraySegment<byte>(_buf), Cts.Token).ConfigureAwait(false);
        } catch { return null; }
        if (r.MessageType == WebSocketMessageType.Close) {
          CloseReason = r.CloseStatusDescription;
          return null;
        }
        // Fast path for a one-frame message: the bytes are copied out because _buf is overwritten
        // on the next call.
        if (r.EndOfMessage && ms == null) {
          var d = new byte[r.Count];
          Buffer.BlockCopy(_buf, 0, d, 0, r.Count);
          return new Message { Text = r.MessageType == WebSocketMessageType.Text, Data = d, Length = r.Count };
        }
        if (ms == null) ms = new MemoryStream();
        ms.Write(_buf, 0, r.Count);
        // The cap is 64 × 1024 × 1024 = 67,108,864 bytes, checked after each chunk. Past it the
        // method returns null, which callers treat like a lost connection.
        if (ms.Length > 64 * 1024 * 1024) return null;
        if (r.EndOfMessage) break;
      }
      // The text or binary type is taken from the last frame's result. GetBuffer avoids a copy but
      // may return spare capacity, hence Length.
      return new Message { Text = r.MessageType == WebSocketMessageType.Text,
        Data = ms.GetBuffer(), Length = (int)ms.Length };
    }

    public async Task<bool> Send(byte[] data, int count, bool text) {
      // There is no token on the wait, so a send waits for the one before it however long that
      // takes.
      await _sendLock.WaitAsync().ConfigureAwait(false);
      try {
        // State is checked inside the lock so it reflects the moment of sending. Any failure,
        // including cancellation, returns false instead of throwing.
        if (_ws.State != WebSocketState.Open) return false;
        // endOfMessage is true, so the whole payload goes out as one message.
        await _ws.SendAsync(new ArraySegment<byte>(data, 0, count),
          text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, Cts.Token)
          .ConfigureAwait(false);
        return true;
      } catch { return false; }
      finally { _sendLock.Release(); }
    }

    public Task<bool> SendText(string s) {
      var b = Encoding.UTF8.GetBytes(s);
      return Send(b, b.Length, true);
    }

    public Task<bool> SendJson(object o) { return SendText(Json.Write(o)); }

    /// <summary>
    /// Only in Open or CloseReceived can a close be sent. It gets 1.5 s, and any error is
    /// swallowed.
    /// </summary>
    public async Task CloseOutput() {
      try {
        if (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived)
          using (var t = new CancellationTokenSource(1500))
            await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", t.Token).ConfigureAwait(false);
      } catch { }
    }

    // Say goodbye properly: send Close and wait briefly for the echo.
    public async Task CloseGracefully() {
      // After our Close goes out, incoming frames are read and discarded until the server's Close
      // arrives, the state leaves CloseSent, or 1.5 s pass.
      await CloseOutput().ConfigureAwait(false);
      try {
        using (var t = new CancellationTokenSource(1500)) {
          var scratch = new ArraySegment<byte>(new byte[4096]);
          while (_ws.State == WebSocketState.CloseSent) {
            var r = await _ws.ReceiveAsync(scratch, t.Token).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) break;
          }
        }
      } catch { }
      // Aborts whatever state is left, so a silent peer cannot hold this up.
      Close();
    }

    public void Close() {
      try { Cts.Cancel(); } catch { }
      try { _ws.Abort(); } catch { }
    }

    /// <summary>
    /// Close runs first so pending operations are cancelled before the socket is disposed.
    /// </summary>
    public void Dispose() { Close(); _ws.Dispose(); }
  }
}
