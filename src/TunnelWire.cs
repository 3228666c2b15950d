using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Brivaza
{
    // Port forwarding's wire, the same for both ends of a session:
    //   tun-open  {id, host, port}   the end that accepted a connection asks the other end to connect to host:port
    //   tun-ready {id, error}        the connecting end's answer; no error means the connection is up
    //   tun-close {id, eof}          either end: that connection is over; with eof true, only that end's side stopped
    //                                sending: the other end shuts down its socket's sending side, and the connection
    //                                is over once both sides have
    //   [5][id:4][bytes]             the bytes of one connection, the id big-endian
    //   rtun-add {port, host, hport}, rtun-remove {port}   the viewer asks the host to listen on port (or to stop)
    //   rtun-r {port, target, error}                       the host's answer; target is "host:hport", null once removed
    // The viewer numbers its tunnels from 0, the host its reverse ones from ReverseFirst.
    internal static class TunnelWire
    {
        public const byte Type = 5;
        public const int ReverseFirst = 0x40000000;

        public static int Id(byte[] frame)
        {
            return (frame[1] << 24) | (frame[2] << 16) | (frame[3] << 8) | frame[4];
        }

        public static bool IsReverse(int id) { return id >= ReverseFirst; }
    }

    /// <summary>One TCP connection carried over the channel under its id, at either end, once both sides are connected.</summary>
    internal sealed class Tunnel
    {
        public readonly int Id;
        public Action Closed;
        private readonly SecureChannel _ch;
        private readonly TcpClient _tcp;
        private readonly NetworkStream _s;
        private Task _writes = Task.FromResult(0);
        private int _closed, _done;     // _done: the directions that ended well, 2 for both

        public Tunnel(SecureChannel ch, int id, TcpClient tcp)
        {
            _ch = ch; Id = id; _tcp = tcp;
            _s = tcp.GetStream();
        }

        // The connection's bytes go to the other end until it stops sending, which the other end is told;
        // the channel's send paces the reads.
        public async void Start()
        {
            var buf = new byte[5 + 32768];
            buf[0] = TunnelWire.Type;
            buf[1] = (byte)(Id >> 24); buf[2] = (byte)(Id >> 16); buf[3] = (byte)(Id >> 8); buf[4] = (byte)Id;
            try
            {
                int n;
                while ((n = await _s.ReadAsync(buf, 5, buf.Length - 5).ConfigureAwait(false)) > 0)
                    if (!await _ch.Send(buf, 5 + n).ConfigureAwait(false)) { Close(true); return; }
                if (await _ch.SendJson(Json.Obj("k", "tun-close", "id", Id, "eof", true)).ConfigureAwait(false)) { Done(); return; }
            }
            catch { }
            Close(true);
        }

        // A frame from the other end: written in arrival order, off the thread that reads the channel.
        public void Write(byte[] frame)
        {
            lock (_s) _writes = _writes.ContinueWith(delegate
            {
                try { _s.Write(frame, 5, frame.Length - 5); } catch { Close(true); }
            }, TaskScheduler.Default);
        }

        // The other end closed, or with eof stopped sending: what it sent before goes out first.
        public void End(bool eof)
        {
            lock (_s) _writes = _writes.ContinueWith(delegate
            {
                if (!eof) { Close(false); return; }
                try { _tcp.Client.Shutdown(SocketShutdown.Send); Done(); } catch { Close(true); }
            }, TaskScheduler.Default);
        }

        private void Done()
        {
            if (Interlocked.Increment(ref _done) == 2) Close(false);
        }

        public void Close(bool tell)
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _tcp.Close();
            if (tell) try { _ch.SendJson(Json.Obj("k", "tun-close", "id", Id)); } catch { }
            var c = Closed; if (c != null) c();
        }
    }
}
