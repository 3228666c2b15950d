/*
 * Runs a reliable, ordered message channel between two peers over one UDP socket. Discover learns
 * the socket's public endpoint from a server reply. Candidates and Start exchange address lists,
 * and the timer thread then probes every candidate until the first probe ack fixes the peer and
 * raises Connected. TrySend splits each message into sequenced packets that a congestion window
 * admits; the receive thread reassembles them in order, answers with cumulative acks plus a 64-bit
 * selective bitmap, and passes incoming acks to OnAck, which frees window space, samples RTT and
 * resends holes. The timer thread also drives delayed acks, timeout resends, keepalives and the
 * failure exits, after which Failed receives every message not yet cumulatively acknowledged, and
 * _lock guards the shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brivaza
{
    // A direct UDP pipe between two client instances, bypassing the server-relayed path.
    internal sealed class DirectLink : IDisposable
    {
        /// <summary>
        /// Bytes of message data per data packet; with the 14-byte data header a datagram is at
        /// most 1164 bytes.
        /// </summary>
        private const int Payload = 1150;
        /// <summary>
        /// Type codes carried in byte 8 of every datagram, right after the 8-byte tag.
        /// </summary>
        private const byte TProbe = 1, TProbeAck = 2, TData = 3, TAck = 4, TPing = 5;

        private readonly System.Net.Sockets.Socket _udp = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// _tagOut prefixes every datagram sent, and a datagram is accepted only if its first 8
        /// bytes equal _tagIn; both are read as exactly 8 bytes.
        /// </summary>
        private readonly byte[] _tagOut, _tagIn;
        private readonly object _lock = new object();
        private readonly List<IPEndPoint> _cands = new List<IPEndPoint>();
        private readonly Queue<Pkt> _queue = new Queue<Pkt>();           // waiting for window space
        /// <summary>
        /// Packets sent but not yet cumulatively acked, sorted by sequence so First() is the oldest
        /// and the SACK scan walks upward.
        /// </summary>
        private readonly SortedDictionary<uint, Pkt> _flight = new SortedDictionary<uint, Pkt>();
        private readonly Queue<Msg> _msgs = new Queue<Msg>();            // one per TrySend() call
        /// <summary>
        /// Writers blocked by a large backlog; OnAck and Kill complete them.
        /// </summary>
        private readonly List<TaskCompletionSource<bool>> _waiters = new List<TaskCompletionSource<bool>>();
        /// <summary>
        /// Out-of-order data packets held until the gap before them fills, keyed by sequence.
        /// </summary>
        private readonly Dictionary<uint, byte[]> _ahead = new Dictionary<uint, byte[]>();
        /// <summary>
        /// Bytes of the message currently being reassembled from fragments.
        /// </summary>
        private readonly MemoryStream _partial = new MemoryStream();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly ManualResetEventSlim _gotPublic = new ManualResetEventSlim(false);
        private readonly Random _rnd = new Random();

        // congestion control
        private double _cwnd = 32, _ssthresh = 1024, _srtt = 100, _rttvar = 50;
        /// <summary>
        /// -1 when no ack is owed, otherwise the time of the first receipt not yet acked.
        /// </summary>
        private long _ackOwedSince = -1;
        private int _receivedSinceAck;

        // off-by-default loss and cut injection for local tests
        private static int EnvInt(string n) { int v; return int.TryParse(Environment.GetEnvironmentVariable(n), out v) ? v : 0; }
        /// <summary>
        /// Percent chance, compared against 0 to 99, that a data transmission is silently skipped;
        /// 0 turns it off.
        /// </summary>
        private readonly int _testLoss = EnvInt("BRIVAZA_P2P_LOSS");
        /// <summary>
        /// Once Up and this many ms past clock start, all sends and receives are ignored; 0 turns
        /// it off.
        /// </summary>
        private readonly int _testCutAfter = EnvInt("BRIVAZA_P2P_CUT_AFTER");

        public event Action Connected;                    // at most once
        public event Action<List<byte[]>> Failed;         // at most once
        public DirectLink(byte[] tagOut, byte[] tagIn)
        {
            _tagOut = tagOut; _tagIn = tagIn;
            // without this, a single ICMP port-unreachable can throw ConnectionReset on an
            // unrelated later recvfrom()
            const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);
            try { _udp.IOControl(SIO_UDP_CONNRESET, new byte[1], null); } catch { }
            // 1 MiB send buffer and 2 MiB receive buffer.
            _udp.SendBufferSize = 1 << 20; _udp.ReceiveBufferSize = 2 << 20;
        }
        /// <summary>
        /// Null until the first probe ack arrives.
        /// </summary>
        public IPEndPoint Peer { get { return _peer; } }
        /// <summary>
        /// Becomes true only on the first probe ack and false again in Kill.
        /// </summary>
        public volatile bool Up;
        public IPEndPoint PublicAddress;
        /// <summary>
        /// Called on the receive thread while _lock is held.
        /// </summary>
        public Action<byte[]> OnMessage;                  // a whole reassembled wire frame
        /// <summary>
        /// PacketsOut counts every transmission attempt, including resends and injected losses.
        /// </summary>
        public long Resent, PacketsOut, PacketsIn;

        /// <summary>
        /// Tries counts transmissions, SentAt is the latest one, and FirstAt is the first, which
        /// the stuck-head exit uses.
        /// </summary>
        sealed class Pkt { public uint Seq; public byte[] Bytes; public long SentAt; public int Tries; public bool Sacked; public long FirstAt = -1; }
        sealed class Msg { public uint LastSeq; public byte[] Wire; }
        /// <summary>
        /// Milliseconds since this object was created.
        /// </summary>
        private long Now { get { return _clock.ElapsedMilliseconds; } }

        // Learn our public IP:port: send FLK1 from the very socket we will use for
        // everything and wait for the FLK2 reply.
        public bool Discover(string serverHost, int port, int timeoutMs)
        {
            try
            {
                // The first IPv4 address of the server is used.
                var addr = Dns.GetHostAddresses(serverHost).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (addr == null) return false;
                // A 64-byte request that starts with the ASCII tag and is zero after it.
                var req = new byte[64]; Encoding.ASCII.GetBytes("FLK1").CopyTo(req, 0);
                // Sending on an unbound UDP socket binds it to an ephemeral port, which the
                // receive thread needs; the request goes out again once that thread is running, so
                // a reply to either send is caught.
                _udp.SendTo(req, new IPEndPoint(addr, port));
                StartThreads();
                _udp.SendTo(req, new IPEndPoint(addr, port));
                // True once the receive thread has parsed a reply, false after timeoutMs.
                return _gotPublic.Wait(timeoutMs);
            }
            catch (Exception e) { Log.Info("direct: discover failed: " + e.Message); return false; }
        }

        // Up to six usable local IPv4 addresses plus the public address the server
        // reflected, each as "addr:port". The port is shared by construction — it is
        // this one, already-bound socket.
        public List<string> Candidates()
        {
            var list = new List<string>();
            int port;
            // Before the socket is bound, LocalEndPoint is null and reading the port throws, so
            // the result is an empty list.
            try { port = ((IPEndPoint)_udp.LocalEndPoint).Port; } catch { return list; }
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    foreach (var u in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var s = u.Address.ToString();
                        if (s.StartsWith("169.254.")) continue;             // link-local
                        // The cap applies only to local addresses; the public one is added after
                        // it, giving up to seven entries.
                        if (list.Count < 6) list.Add(u.Address + ":" + port);
                    }
                }
            }
            catch { }
            // Compared in "a.b.c.d:port" text form, so a public address equal to a local one is
            // not listed twice.
            if (PublicAddress != null && !list.Contains(PublicAddress.ToString())) list.Add(PublicAddress.ToString());
            return list;
        }

        // 'peerCandidates' are the peer's "addr:port" strings; at most ten are used.
        public void Start(IEnumerable<string> peerCandidates)
        {
            lock (_lock)
            {
                foreach (var s in peerCandidates.Take(10))
                {
                    int c = s.LastIndexOf(':'), p;
                    IPAddress a;
                    if (c > 0 && IPAddress.TryParse(s.Substring(0, c), out a) && int.TryParse(s.Substring(c + 1), out p)
                        && p > 0 && p < 65536 && a.AddressFamily == AddressFamily.InterNetwork) _cands.Add(new IPEndPoint(a, p));
                }
                // Opens the 6 s probing window; setting _lastProbe 1000 ms in the past makes the
                // next timer tick probe at once.
                _probeSince = Now; _lastProbe = -1000;
                _started = true;
            }
            // Does nothing if Discover already started the threads.
            StartThreads();
        }

        private volatile bool _dead;
        private volatile bool _started;
        private void StartThreads()
        {
            lock (_lock)
            {
                // The threads start once, and never after Kill.
                if (_rx != null || _dead) return;
                _rx = new Thread(ReceiveLoop) { IsBackground = true, Name = "direct-rx" }; _rx.Start();
                _timer = new Thread(TimerLoop) { IsBackground = true, Name = "direct-timer" }; _timer.Start();
            }
        }
        private Thread _rx, _timer;
        private long _probeSince, _lastProbe, _lastCut;

        // the candidate whose probe ack arrived first
        private IPEndPoint _peer;

        private bool TestCut { get { return _testCutAfter > 0 && Up && Now > _testCutAfter; } }

        /// <summary>
        /// Builds a 9-byte header of tag and type ahead of the body; sends are dropped silently
        /// with no destination, after Kill, or under the test cut, and socket errors are ignored.
        /// </summary>
        private void Raw(byte type, byte[] body, int count, IPEndPoint to)
        {
            if (to == null || _dead || TestCut) return;
            var d = new byte[9 + count];
            Buffer.BlockCopy(_tagOut, 0, d, 0, 8); d[8] = type;
            if (count > 0) Buffer.BlockCopy(body, 0, d, 9, count);
            try { _udp.SendTo(d, to); _lastSent = Now; } catch { }
        }

        private long _lastSent, _lastHeard;

        /// <summary>
        /// Every call counts as a try and restarts the packet's timeout, even when injected loss
        /// skips the send.
        /// </summary>
        private void Transmit(Pkt k)
        {
            k.SentAt = Now; k.Tries++;
            if (k.FirstAt < 0) k.FirstAt = k.SentAt;
            PacketsOut++;
            if (_testLoss > 0 && _rnd.Next(100) < _testLoss) return;   // injected data-packet loss
            if (TestCut) return;
            try { _udp.SendTo(k.Bytes, _peer); _lastSent = Now; } catch { }
        }

        // Split one outer message into UDP-sized packets and queue them. 'done'
        // completes at once, or, with more than 4096 packets waiting, once the
        // backlog falls below 2048. Returns false (done stays null) if we are down.
        public bool TrySend(byte[] wire, out Task<bool> done)
        {
            done = null;
            lock (_lock)
            {
                if (_dead || !Up) return false;
                // The o == 0 test lets an empty message still produce one empty packet marked
                // last. For example, 2500 bytes give fragments of 1150, 1150 and 200 bytes, and
                // only the third is marked last.
                for (int o = 0; o < wire.Length || o == 0; o += Payload)
                {
                    int n = Math.Min(Payload, wire.Length - o);
                    var b = new byte[14 + n];
                    Buffer.BlockCopy(_tagOut, 0, b, 0, 8); b[8] = TData;
                    uint seq = _nextSeq++;
                    b[9] = (byte)(seq >> 24); b[10] = (byte)(seq >> 16); b[11] = (byte)(seq >> 8); b[12] = (byte)seq;
                    // Byte 13 is 1 only on a message's final fragment.
                    b[13] = (byte)(o + n >= wire.Length ? 1 : 0);
                    Buffer.BlockCopy(wire, o, b, 14, n);
                    _queue.Enqueue(new Pkt { Seq = seq, Bytes = b });
                }
                // A message stays in _msgs until the cumulative ack passes its last sequence.
                _msgs.Enqueue(new Msg { LastSeq = _nextSeq - 1, Wire = wire });
                Pump();
                // The threshold counts packets both waiting and in flight.
                if (_queue.Count + _flight.Count > 4096)       // nothing is dropped — the writer just waits
                { var w = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); _waiters.Add(w); done = w.Task; }
                else done = Task.FromResult(true);
            }
            return true;
        }

        // admit queued packets while the window has room
        private void Pump()
        {
            // The window is truncated, so a cwnd of 32.7 admits 32 packets.
            int w = (int)_cwnd;
            while (_queue.Count > 0 && _flight.Count < w) { var k = _queue.Dequeue(); _flight[k.Seq] = k; Transmit(k); }
        }

        // AIMD — halve at most once per RTT, so a burst of losses is one congestion signal
        private void Cut() { if (Now - _lastCut < Math.Max(50, _srtt)) return; _lastCut = Now; _ssthresh = Math.Max(16, _cwnd / 2); _cwnd = _ssthresh; }

        /// <summary>
        /// cum is the next sequence the peer expects, so everything below it arrived; bit i of bits
        /// means cum + 1 + i is held.
        /// </summary>
        private void OnAck(uint cum, ulong bits)
        {
            lock (_lock)
            {
                int freed = 0; long now = Now; double sample = -1;
                // RTT is sampled only from packets sent once and not already sacked, so a resend
                // never yields an ambiguous sample.
                while (_flight.Count > 0) { var f = _flight.First(); if (f.Key >= cum) break; if (!f.Value.Sacked && f.Value.Tries == 1) sample = now - f.Value.SentAt; _flight.Remove(f.Key); freed++; }
                uint hi = 0; bool got = false;
                // hi ends at the highest sequence whose bit is set, whether or not that packet is
                // still in flight.
                for (int i = 0; i < 64; i++) if ((bits & ((ulong)1 << i)) != 0) { uint s = cum + 1u + (uint)i; Pkt k; if (_flight.TryGetValue(s, out k) && !k.Sacked) { k.Sacked = true; freed++; if (k.Tries == 1) sample = now - k.SentAt; } hi = s; got = true; }
                // The variance uses the old srtt, so the order matters. From srtt 100 and rttvar
                // 50, a 60 ms sample gives rttvar 47.5 and then srtt 95.
                if (sample >= 0) { _rttvar = 0.75 * _rttvar + 0.25 * Math.Abs(_srtt - sample); _srtt = 0.875 * _srtt + 0.125 * sample; }
                // an SACK hole three or more below the top, older than one RTT, is a loss
                if (got)
                {
                    int rtx = 0;
                    // Only packets at least three below hi are considered; with hi 110 the scan
                    // stops after 107. At most 64 are resent per ack, and only those sent more
                    // than one smoothed RTT ago.
                    foreach (var p in _flight) { if (p.Key + 3 > hi) break; if (rtx >= 64) break; if (!p.Value.Sacked && now - p.Value.SentAt > _srtt) { Transmit(p.Value); Resent++; rtx++; } }
                    if (rtx > 0) Cut();
                }
                // Below ssthresh the window grows by each freed packet; above it, by freed/cwnd,
                // about one packet per window. From 32, freeing 4 gives 36, while at 2000 it gives
                // about 2000.002. It never exceeds 4096.
                if (freed > 0) _cwnd = Math.Min(4096, _cwnd < _ssthresh ? _cwnd + freed : _cwnd + freed / _cwnd);
                while (_msgs.Count > 0 && _msgs.Peek().LastSeq < cum) _msgs.Dequeue();
                // Newly freed space admits waiting packets at once.
                Pump();
                // Writers resume below 2048 packets, not at the 4096 that blocked them, so they do
                // not toggle on every ack.
                if (_waiters.Count > 0 && _queue.Count + _flight.Count < 2048)
                { foreach (var w in _waiters) w.TrySetResult(true); _waiters.Clear(); }
            }
        }

        // Append one in-order data packet; hand the reassembled message on at its
        // last fragment.
        private void Deliver(byte[] p)
        {
            // Skips the 14-byte data header.
            _partial.Write(p, 14, p.Length - 14);
            if ((p[13] & 1) == 0) return;                 // a fragment, more coming
            var wire = _partial.ToArray(); _partial.SetLength(0);   // a whole message, in order
            // The handler is copied first so that a concurrent unsubscribe cannot null it between
            // the check and the call.
            var c = OnMessage; if (c != null) c(wire);
        }

        private void ReceiveLoop()
        {
            // Larger than any datagram this class sends.
            var buf = new byte[2048];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (!_dead)
            {
                int len;
                // Socket errors retry after 5 ms unless the link is dead; any other exception,
                // such as use after Close, ends the loop.
                try { len = _udp.ReceiveFrom(buf, ref from); }
                catch (SocketException) { if (_dead) break; Thread.Sleep(5); continue; }
                catch { break; }
                var ep = (IPEndPoint)from;
                // The server reply; byte 4 is skipped and the rest is parsed as "ip:port", with a
                // parse failure ignored.
                if (len >= 6 && buf[0] == (byte)'F' && buf[1] == (byte)'L' && buf[2] == (byte)'K' && buf[3] == (byte)'2')
                {
                    try
                    {
                        var ip = Encoding.ASCII.GetString(buf, 5, len - 5);   // ip:port
                        int c = ip.LastIndexOf(':');
                        PublicAddress = new IPEndPoint(IPAddress.Parse(ip.Substring(0, c)), int.Parse(ip.Substring(c + 1)));
                        _gotPublic.Set();
                    }
                    catch { }
                    continue;
                }
                if (len < 9) continue;
                bool ours = true;
                // Datagrams whose first 8 bytes do not match _tagIn are dropped.
                for (int i = 0; i < 8 && ours; i++) if (buf[i] != _tagIn[i]) ours = false;
                if (!ours || TestCut) continue;
                // Any tagged packet, pings included, counts as traffic for the 5 s exit.
                _lastHeard = Now; PacketsIn++;
                byte type = buf[8];
                if (type == TProbe)
                {
                    // Echoes the probe body back to its sender, even before Start has been called.
                    Raw(TProbeAck, buf.Skip(9).Take(len - 9).ToArray(), len - 9, new IPEndPoint(ep.Address, ep.Port));
                    // While still probing, the sender joins the candidate list, up to 16 entries,
                    // so a peer seen from an address missing from its list gets probed too.
                    lock (_lock)
                        if (!Up && _started && !_cands.Any(c => c.Equals(ep)) && _cands.Count < 16)
                            _cands.Add(new IPEndPoint(ep.Address, ep.Port));
                }
                else if (type == TProbeAck)
                {
                    bool just = false;
                    // The first ack fixes the peer; later ones change nothing, and Connected is
                    // raised outside the lock.
                    lock (_lock) { if (!Up && !_dead && _started) { _peer = new IPEndPoint(ep.Address, ep.Port); Up = true; just = true; } }
                    if (just) { var c = Connected; if (c != null) c(); }
                }
                else if (type == TData && len >= 14)
                {
                    // Big-endian sequence from bytes 9 to 12.
                    uint seq = ((uint)buf[9] << 24) | ((uint)buf[10] << 16) | ((uint)buf[11] << 8) | buf[12];
                    // Copied because buf is reused by the next receive.
                    var pkt = new byte[len]; Buffer.BlockCopy(buf, 0, pkt, 0, len);
                    lock (_lock)
                    {
                        // Acks go to the fixed peer, or to the sender if none is fixed yet.
                        _ackTo = _peer != null ? _peer : new IPEndPoint(ep.Address, ep.Port);
                        if (seq == _expect)
                        {
                            // Delivering one packet may let held packets follow it in order.
                            Deliver(pkt); _expect++;
                            byte[] a; while (_ahead.TryGetValue(_expect, out a)) { _ahead.Remove(_expect); Deliver(a); _expect++; }
                        }
                        else if (seq > _expect && seq - _expect < 8192 && !_ahead.ContainsKey(seq)) _ahead[seq] = pkt;
                        // Marks an ack as owed; if nothing below sends one, the timer does within
                        // 10 ms.
                        _receivedSinceAck++; if (_ackOwedSince < 0) _ackOwedSince = Now;
                        // An ack goes out at once on every second packet, or when this packet was
                        // not the last one delivered in order, as happens with a gap, a duplicate
                        // or a drain of held packets.
                        if (_receivedSinceAck >= 2 || seq != _expect - 1) SendAck();
                    }
                }
                else if (type == TAck && len >= 21)
                {
                    // The ack body is a 4-byte cumulative sequence and an 8-byte bitmap, 12 bytes
                    // after the 9-byte header, hence 21.
                    uint cum = ((uint)buf[9] << 24) | ((uint)buf[10] << 16) | ((uint)buf[11] << 8) | buf[12];
                    ulong bits = 0; for (int i = 0; i < 8; i++) bits = (bits << 8) | buf[13 + i];
                    OnAck(cum, bits);
                }
            }
        }

        // The next sequence number expected in order and a 64-packet bitmap of what
        // is held beyond it.
        private void SendAck()
        {
            // Same layout that the receive loop parses for TAck.
            var b = new byte[12];
            b[0] = (byte)(_expect >> 24); b[1] = (byte)(_expect >> 16); b[2] = (byte)(_expect >> 8); b[3] = (byte)_expect;
            // Bit i means _expect + 1 + i is held.
            ulong bits = 0; if (_ahead.Count > 0) for (int i = 0; i < 64; i++) if (_ahead.ContainsKey(_expect + 1u + (uint)i)) bits |= (ulong)1 << i;
            // The bitmap is written big-endian.
            for (int i = 0; i < 8; i++) b[4 + i] = (byte)(bits >> (56 - 8 * i));
            Raw(TAck, b, 12, _ackTo);
            // Clears the owed-ack state, whether this ack came from the timer or from the receive
            // loop.
            _receivedSinceAck = 0; _ackOwedSince = -1;
        }
        private IPEndPoint _ackTo;
        /// <summary>
        /// Both sides start at sequence 0.
        /// </summary>
        private uint _nextSeq, _expect;
        // probing, then the established-time timer in one thread: 200 ms probes, a
        // 6 s probing window, a ~1000 ms keepalive, a 5 s no-traffic exit and an
        // 8 s stuck-head exit.
        private void TimerLoop()
        {
            // Random probe bodies, fresh every round.
            var rid = new byte[8];
            while (!_dead)
            {
                // Every timer action runs on this 10 ms tick.
                Thread.Sleep(10);
                List<byte[]> spill = null;
                lock (_lock)
                {
                    if (_dead) break;
                    long now = Now;
                    if (!Up)
                    {
                        if (!_started) continue;   // Start() not called yet
                        // The _msgs spill is empty here, because TrySend accepts nothing while the
                        // link is down.
                        if (now - _probeSince > 6000) spill = Kill();
                        else if (now - _lastProbe >= 200)
                        {
                            // One round probes every candidate with the same random body.
                            _lastProbe = now; _rnd.NextBytes(rid);
                            foreach (var c in _cands) Raw(TProbe, rid, 8, c);
                        }
                    }
                    else
                    {
                        // no receipt waits more than 10 ms for its ACK
                        if (_ackOwedSince >= 0 && now - _ackOwedSince >= 10) SendAck();
                        // retransmit un-SACKed packets past their RTT-derived timeout
                        double rto = Math.Max(100, Math.Min(1000, _srtt + 4 * _rttvar));
                        // The timeout is srtt + 4·rttvar clamped to 100 to 1000 ms, so 100 and 50
                        // give 300. It doubles on the second try and quadruples from the third.
                        int rtx = 0;
                        // Sacked packets are skipped, and at most 32 packets are resent per tick,
                        // oldest first.
                        foreach (var p in _flight.Values) { if (p.Sacked || now - p.SentAt < rto * (1 << Math.Min(p.Tries - 1, 2))) continue; Transmit(p); Resent++; if (++rtx >= 32) break; }
                        // Cut itself halves at most once per max(50, srtt) ms.
                        if (rtx > 0) Cut();
                        // A ping after more than a second of silence keeps the peer's 5 s exit
                        // from firing.
                        if (now - _lastSent > 1000) Raw(TPing, null, 0, _peer);
                        // Exits after 5 s with nothing heard, or when the oldest unacked packet
                        // was first sent over 8 s ago.
                        if (now - _lastHeard > 5000 || (_flight.Count > 0 && now - _flight.Values.First().FirstAt > 8000)) spill = Kill();
                    }
                }
                // Failed runs outside the lock, and the timer thread then ends.
                if (spill != null) { var f = Failed; if (f != null) f(spill); return; }
            }
        }

        // tear down and return every unacknowledged message for relay resubmission
        private List<byte[]> Kill(bool quiet = false)
        {
            // Callers hold _lock; the diagnostic line is skipped when quiet or when Start was
            // never called.
            if (_started && !quiet) Log.Info("direct: stopping. up " + Up + ", heard " + (Now - _lastHeard) + " ms ago, in flight " + _flight.Count + " (oldest: " + (_flight.Count == 0 ? "none" : "seq " + _flight.First().Key + " tries " + _flight.First().Value.Tries + " age " + (Now - _flight.First().Value.FirstAt) + " ms sacked " + _flight.First().Value.Sacked) + "), waiting " + _queue.Count + ", window " + (int)_cwnd + ", rtt " + (int)_srtt + " ms, expecting " + _expect + ", held ahead " + _ahead.Count);
            _dead = true; Up = false;
            // Spilled messages keep their send order and include ones that were only partly
            // acknowledged.
            var spill = _msgs.Select(m => m.Wire).ToList();
            _msgs.Clear(); _queue.Clear(); _flight.Clear();
            foreach (var w in _waiters) w.TrySetResult(true);   // unblock any writer; its send attempt then fails on a dead socket
            _waiters.Clear();
            // Closing the socket also makes the receive loop's ReceiveFrom throw, which ends that
            // thread.
            try { _udp.Close(); } catch { }
            return spill;
        }
        // Ends the path now as a failure does: what it still holds goes to Failed, for the relay.
        public void Stop()
        {
            List<byte[]> spill = null;
            // Kill runs only once; later calls find _dead set and do nothing.
            lock (_lock) { if (!_dead) spill = Kill(); }
            // Failed is raised outside the lock, as in the timer thread.
            if (spill != null) { var f = Failed; if (f != null) f(spill); }
        }
        public void Dispose()
        {
            // Tears down quietly without raising Failed, so any spilled messages are dropped.
            lock (_lock) { if (!_dead) Kill(true); }
            // Disposed last, after Kill has shut down the socket and threads.
            _gotPublic.Dispose();
        }
    }
}
