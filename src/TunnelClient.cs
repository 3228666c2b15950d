using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Brivaza
{
    /// <summary>
    /// The listening end of port forwarding: each forward listens on a loopback port here and every
    /// connection it accepts becomes a tunnel the other end connects to Host:Port. The viewer uses it
    /// for its forwards, the host for reverse ones.
    /// </summary>
    internal sealed class TunnelClient : IDisposable
    {
        public sealed class Forward
        {
            public int LocalPort, Port;
            public string Host;
            public int Open;            // tunnels up now
            public string Error;        // the other end's answer to the last one that failed, null after one that worked
            internal TcpListener Listener;
        }

        public readonly List<Forward> Forwards = new List<Forward>();   // lock it to read
        public event Action Changed;

        private readonly SecureChannel _ch;
        private readonly Dictionary<int, Tuple<Tunnel, Forward>> _tunnels = new Dictionary<int, Tuple<Tunnel, Forward>>();
        private int _next;

        public TunnelClient(SecureChannel ch, int first)
        {
            _ch = ch;
            _next = first;
        }

        /// <summary>Listens on 127.0.0.1:localPort; throws when the port can't be had.</summary>
        public void Add(int localPort, string host, int port)
        {
            var l = new TcpListener(IPAddress.Loopback, localPort);
            l.Start();
            var f = new Forward { LocalPort = localPort, Host = host, Port = port, Listener = l };
            lock (Forwards) Forwards.Add(f);
            Accept(f);
            Raise();
        }

        public void Remove(int localPort)
        {
            Forward f;
            lock (Forwards)
            {
                f = Forwards.Find(x => x.LocalPort == localPort);
                if (f == null) return;
                Forwards.Remove(f);
            }
            f.Listener.Stop();      // tunnels already open stay up until they end
            Raise();
        }

        private async void Accept(Forward f)
        {
            for (;;)
            {
                TcpClient c;
                try { c = await f.Listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }
                int id = Interlocked.Increment(ref _next) - 1;
                var t = new Tunnel(_ch, id, c);
                t.Closed = delegate
                {
                    bool was;
                    lock (_tunnels) was = _tunnels.Remove(id);
                    lock (Forwards) if (was && f.Open > 0) f.Open--;
                    Raise();
                };
                lock (_tunnels) _tunnels[id] = Tuple.Create(t, f);
                _ch.SendJson(Json.Obj("k", "tun-open", "id", id, "host", f.Host, "port", f.Port));
            }
        }

        /// <summary>tun-ready or tun-close from the other end.</summary>
        public void OnMessage(Dictionary<string, object> d)
        {
            int id = Json.Int(d, "id", -1);
            Tuple<Tunnel, Forward> e;
            lock (_tunnels) if (!_tunnels.TryGetValue(id, out e)) return;
            if (Json.Str(d, "k") == "tun-close") { e.Item1.End(Json.Bool(d, "eof")); return; }
            string error = Json.Str(d, "error");
            lock (Forwards)
            {
                e.Item2.Error = error;
                if (error == null) e.Item2.Open++;
            }
            if (error == null) { e.Item1.Start(); Raise(); }
            else
            {
                Log.Info("tunnel " + id + " to " + e.Item2.Host + ":" + e.Item2.Port + ": " + error);
                lock (_tunnels) _tunnels.Remove(id);
                e.Item1.Close(false);       // Closed raises Changed
            }
        }

        public void OnData(byte[] frame)
        {
            Tuple<Tunnel, Forward> e;
            lock (_tunnels) if (!_tunnels.TryGetValue(TunnelWire.Id(frame), out e)) return;
            e.Item1.Write(frame);
        }

        private void Raise()
        {
            var c = Changed; if (c != null) c();
        }

        /// <summary>Stops listening and drops every tunnel; the forwards stay listed (they are what gets saved).</summary>
        public void Dispose()
        {
            Changed = null;
            lock (Forwards) foreach (var f in Forwards) f.Listener.Stop();
            List<Tuple<Tunnel, Forward>> all;
            lock (_tunnels) { all = new List<Tuple<Tunnel, Forward>>(_tunnels.Values); _tunnels.Clear(); }
            foreach (var e in all) e.Item1.Close(false);
        }
    }
}
