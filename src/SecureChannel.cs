/*
 * Seals each outgoing message with AES-GCM under an 8-byte big-endian counter, and opens incoming
 * messages strictly in counter order. Frames go out over a direct link when one is up, or over the
 * relay socket otherwise. Frames arriving from either path are parked in one dictionary keyed by
 * counter, and Receive hands them out only when their counter is the next one expected. SetKeys
 * must run before Send, Receive, NewDirect or any direct delivery, since all of them use the keys
 * or ciphers it sets.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brivaza
{
    // One end-to-end channel, the same both sides. Every message after
    // the Hello goes out inside this: an 8-byte counter in the clear,
    // then AesGcm(nonce, payload), then the tag.
    // Nonce is 4 zero bytes + the counter, so it never repeats under one
    // key, and the decrypt side checks the counter is the one it expects,
    // which kills replay too. What's inside is whatever Protocol says.
    internal sealed class SecureChannel : IDisposable
    {
        /// <summary>
        /// The relay connection; it also carries the text keep-alive, and Dispose closes it.
        /// </summary>
        private readonly Socket _sock;
        private AesGcm _enc, _dec;
        /// <summary>
        /// _sendCounter advances under _encLock. _recvCounter is the next counter Receive will
        /// return and is changed under the _held lock.
        /// </summary>
        private long _sendCounter, _recvCounter;

        /// <summary>
        /// The first plaintext byte tags the payload kind; SendJson writes TypeJson.
        /// </summary>
        public const byte TypeJson  = 1;
        public const byte TypeVideo = 2;
        public const byte TypeFile  = 3;
        public const byte TypeAudio = 4;

        public SecureChannel(Socket sock) { _sock = sock; }
        public Socket Raw { get { return _sock; } }

        /// <summary>
        /// The raw keys are kept as well as the ciphers because NewDirect derives the link ids from
        /// them.
        /// </summary>
        public void SetKeys(byte[] sendKey, byte[] recvKey)
        {
            _enc = new AesGcm(sendKey);
            _dec = new AesGcm(recvKey);
            _sendKey = sendKey;
            _recvKey = recvKey;
        }

        /// <summary>
        /// Counted in whole frame bytes (counter, ciphertext and tag), added only by Send and
        /// Receive.
        /// </summary>
        public long BytesSent, BytesReceived;      // what the channel carried, for the meter

        // --- direct path ---
        // Encryption stays end to end, so what travels the direct path is
        // the same sealed wire bytes. The source of a packet doesn't
        // change what's inside it. A send either goes over the direct
        // path or over the relay. When the direct path fails, everything
        // it still had outstanding goes over the relay at once. Both
        // paths feed one buffer keyed by counter, so nothing arrives
        // twice and everything comes out in one order. If there's no
        // direct path at all, the relay carries everything.
        private DirectLink _direct;
        /// <summary>
        /// Send reads this under _encLock, and Failed clears it under the same lock, so no frame
        /// takes the direct path once the lost frames are queued on the relay.
        /// </summary>
        private volatile bool _directSend;
        private byte[] _sendKey, _recvKey;
        /// <summary>
        /// Kept across Receive calls so a pending relay read survives when the wake task finishes
        /// first.
        /// </summary>
        private Task<Socket.Message> _relayRead;      // reads are never cancelled against each other
        public bool Direct { get { return _directSend; } }
        /// <summary>
        /// Copies _direct into a local so the null check and the use see the same object.
        /// </summary>
        public string DirectPeer { get { DirectLink d = _direct; return d == null || d.Peer == null ? null : d.Peer.ToString(); } }
        public long DirectResent { get { DirectLink d = _direct; return d != null ? d.Resent : 0; } }
        public event Action DirectChanged;

        public DirectLink NewDirect()
        {
            // Each side's id comes from its own send key, so the two
            // directions get different ids without any extra exchange.
            byte[] tag = System.Text.Encoding.ASCII.GetBytes("brivaza-direct");
            // Each id is the first 8 bytes of an HMAC over the same tag, keyed by the send or
            // receive key, so this needs SetKeys first.
            byte[] mine = new byte[8], theirs = new byte[8];
            Buffer.BlockCopy(Crypto.Hmac(_sendKey, tag), 0, mine, 0, 8);
            Buffer.BlockCopy(Crypto.Hmac(_recvKey, tag), 0, theirs, 0, 8);
            return new DirectLink(mine, theirs);
        }

        /// <summary>
        /// Direct-path frames enter the same buffer as relay frames through Hold.
        /// </summary>
        public void AttachDirect(DirectLink d)
        {
            _direct = d;
            d.OnMessage = (wire) => Hold(wire);
            // While the direct path is up, the relay connection gets a
            // keep-alive every 20 seconds so it stays open as the fallback.
            d.Connected += () =>
            {
                _directSend = true;
                Log.Info("direct: connected to " + (d.Peer == null ? "" : d.Peer.ToString()));
                // First fires after 20 s, then every 20 s; send errors are swallowed so a broken
                // relay doesn't throw on the timer thread.
                _keepAlive = new System.Threading.Timer(delegate
                {
                    try { if (_directSend) _sock.SendText("k"); } catch { }
                }, null, 20000, 20000);
                Action ch = DirectChanged; if (ch != null) ch();
            };
            d.Failed += (lost) =>
            {
                bool was;
                lock (_encLock) { was = _directSend; _directSend = false;      // new sends go the other way
                    // Lost frames are resent in list order while the lock still blocks Send, so
                    // new frames queue behind them.
                    foreach (var wire in lost) _sock.Send(wire, wire.Length, false); }
                Log.Info(was ? "direct: path lost, back on the relay (" + lost.Count + " messages sent again)" : "direct: no direct path, staying on the relay");
                var k = _keepAlive; if (k != null) k.Dispose();
                Action ch = DirectChanged; if (ch != null) ch();
            };
        }

	/// <summary>
	/// Frames shorter than 25 bytes (8 counter, at least 1 payload, 16 tag) are dropped, as are
	/// counters already delivered.
	/// </summary>
	private void Hold(byte[] wire)
        {
            if (wire.Length < 8 + 1 + 16) return;
            long c = 0;
            // Big-endian: a header ending in bytes 01 02 gives 258.
            for (int i = 0; i < 8; i++) c = (c << 8) | wire[i];
            lock (_held) { if (c < _recvCounter) return; }
            // Only packets that open under the receive key for their own
            // counter go into the buffer.
            byte[] nonce = new byte[12];
            PutCounter(nonce, 4, c);
            // The decrypted bytes here are thrown away; Receive decrypts again when the frame's
            // turn comes.
            byte[] scratch = new byte[wire.Length - 8 - 16];
            bool ok;
            lock (_decLock) { ok = _dec.Decrypt(nonce, wire, 8, wire.Length - 8, scratch, 0); }
            if (!ok) return;
            TaskCompletionSource<bool> t;
            lock (_held)
            {
                // Rechecked because Receive may have advanced the counter while this frame was
                // being decrypted outside the lock. Past 20000 held frames, new ones are silently
                // dropped.
                if (c >= _recvCounter && _held.Count < 20000) _held[c] = wire;   // the same box holds the relay's copy; duplicates land on top
                t = _wake;
            }
            // Completed outside the lock; continuations run asynchronously, so the waiting Receive
            // does not run on this thread.
            t.TrySetResult(true);
        }

        private readonly object _encLock = new object();
        private readonly object _decLock = new object();
        private readonly Dictionary<long, byte[]> _held = new Dictionary<long, byte[]>();        // counter to sealed wire, both paths
        private TaskCompletionSource<bool> _wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private System.Threading.Timer _keepAlive;

        /// <summary>
        /// Writes the low byte last, so counter 258 becomes 00 00 00 00 00 00 01 02 at
        /// dst[off..off+7].
        /// </summary>
        private static void PutCounter(byte[] dst, int off, long counter)
        {
            for (int i = 7; i >= 0; i--)
            {
                dst[off + i] = (byte)counter;
                counter >>= 8;
            }
        }

        // The counter goes big-endian into the last 8 bytes of the nonce
        // and, in the clear, in front of the sealed payload.
        public Task<bool> Send(byte[] plain, int count)
        {
            // Layout is 8 counter bytes, count ciphertext bytes, then the 16-byte tag.
            byte[] frame = new byte[8 + count + 16];
            Task<bool> r;
            lock (_encLock)
            {
                byte[] nonce = new byte[12];
                // Nonce and header take the same value before the increment, so the first frame
                // uses counter 0.
                PutCounter(nonce, 4, _sendCounter);
                PutCounter(frame, 0, _sendCounter);
                _sendCounter++;
                _enc.Encrypt(nonce, plain, 0, count, frame, 8);
                BytesSent += frame.Length;
                // One buffer, the two paths feeding it. Whichever one has
                // the data answers for it; if the direct path stops
                // answering, everything is on the relay in the same order.
                if (!_directSend || !_direct.TrySend(frame, out r)) r = _sock.Send(frame, frame.Length, false);
            }
            // The caller awaits the write itself.
            return r;
        }

        public Task<bool> SendJson(Dictionary<string, object> msg)
        {
            // The plaintext is the type byte followed by the UTF-8 JSON.
            byte[] body = System.Text.Encoding.UTF8.GetBytes(Json.Write(msg));
            byte[] plain = new byte[body.Length + 1];
            plain[0] = TypeJson;
            Buffer.BlockCopy(body, 0, plain, 1, body.Length);
            return Send(plain, plain.Length);
        }

        // Reads in arrival order, which over a stream is send order. With
        // a direct path in play, two readers share one ordered stream:
        // packets buffer until their turn, so a packet that raced in
        // ahead of one still in flight is held rather than logged as
        // corrupt, and relay delivery and direct delivery look the same
        // from here. The direct path being up is a preference; the relay
        // is what keeps delivery flowing when it isn't there.
        public async Task<byte[]> Receive()
        {
            // Each pass either returns the next frame in order, or waits for a relay read or a
            // Hold wake-up, then checks again.
            for (;;)
            {
                byte[] frame = null;
                Task ready;
                lock (_held)
                {
                    // If the next frame isn't here, a spent _wake is replaced so that a later Hold
                    // can complete the wait taken below.
                    if (_held.TryGetValue(_recvCounter, out frame)) _held.Remove(_recvCounter);
                    else if (_wake.Task.IsCompleted) _wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    ready = _wake.Task;
                }
                if (frame != null)
                {
                    byte[] nonce = new byte[12];
                    // Both paths key the map by the frame's own header counter, so this nonce
                    // matches the one the sender used.
                    PutCounter(nonce, 4, _recvCounter);     // the counter the map was keyed on
                    byte[] plain = new byte[frame.Length - 8 - 16];
                    bool opened;
                    lock (_decLock) { opened = _dec.Decrypt(nonce, frame, 8, frame.Length - 8, plain, 0); }
                    // A failed open returns null without advancing the counter.
                    if (!opened) { Log.Error("channel: authentication failed"); return null; }
                    // Advanced under _held so the counter checks in Hold see it.
                    lock (_held) { _recvCounter++; }
                    BytesReceived += frame.Length;
                    return plain;
                }
                if (_relayRead == null) _relayRead = _sock.Receive();     // read completions are never cancelled against each other
                Task first = await Task.WhenAny(_relayRead, ready).ConfigureAwait(false);
                if (first == _relayRead)
                {
                    Socket.Message m = await _relayRead.ConfigureAwait(false);
                    _relayRead = null;
                    // A null message means the relay connection ended, and so does the channel.
                    if (m == null) return null;
                    if (m.Text) continue;                   // keep-alive from the other side
                    if (m.Length < 8 + 1 + 16) return null;
                    long counter = 0;
                    for (int i = 0; i < 8; i++) counter = (counter << 8) | m.Data[i];
                    // With no direct link attached, relay frames must arrive exactly in sequence,
                    // and any gap ends the channel.
                    if (_direct == null && counter != _recvCounter) { Log.Error("channel: counter mismatch"); return null; }
                    byte[] wire = new byte[m.Length]; Buffer.BlockCopy(m.Data, 0, wire, 0, m.Length);
                    lock (_held)
                    {
                        if (counter >= _recvCounter)        // a lower counter was already delivered over the direct path
                        {
                            // Unlike Hold, a full buffer here ends the channel instead of dropping
                            // the frame.
                            if (_held.Count >= 20000) return null;
                            _held[counter] = wire;         // duplicates land on top of what each path already put here
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // The keep-alive stops first, then the direct link, then the relay socket. The cipher
            // checks cover a channel where SetKeys never ran.
            var k = _keepAlive; if (k != null) k.Dispose();
            DirectLink d = _direct;
            if (d != null) { Log.Info("direct: closed, packets out " + d.PacketsOut + ", in " + d.PacketsIn + ", sent again " + d.Resent); d.Dispose(); }
            _sock.Dispose();
            if (_enc != null) _enc.Dispose();
            if (_dec != null) _dec.Dispose();
        }
    }
}
