/*
 * Answers tun-open requests from the other end by connecting a TCP client to the requested host
 * and port, replying tun-ready (with an error when the connect failed) and then carrying the
 * connection as a Tunnel under the sender's id. Handle dispatches control messages and OnData
 * routes data frames, both finding tunnels in a lock-guarded dictionary. Each tunnel removes
 * itself when it closes, and the changed callback runs on every open and close.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Brivaza
{
    /// <summary>
    /// The connecting end of port forwarding: tun-open connects to host:port from here and answers
    /// tun-ready. The host uses it for the viewer's forwards, the viewer for reverse ones.
    /// </summary>
    internal sealed class TunnelHost : IDisposable
    {
        private readonly SecureChannel _ch;
        private readonly Action _changed;
        private readonly Dictionary<int, Tunnel> _tunnels = new Dictionary<int, Tunnel>();

        public TunnelHost(SecureChannel ch, Action changed)
        {
            _ch = ch;
            _changed = changed;
        }

        /// <summary>tun-open or tun-close.</summary>
        public void Handle(Dictionary<string, object> d)
        {
            int id = Json.Int(d, "id", -1);
            // Any other kind is treated as tun-close; an id missing from the dictionary, including
            // -1 when absent, is ignored.
            if (Json.Str(d, "k") == "tun-open") { Open(id, Json.Str(d, "host", ""), Json.Int(d, "port", 0)); return; }
            Tunnel t;
            lock (_tunnels) if (!_tunnels.TryGetValue(id, out t)) return;
            t.End(Json.Bool(d, "eof"));
        }

        private async void Open(int id, string host, int port)
        {
            var c = new TcpClient();
            try { await c.ConnectAsync(host, port).ConfigureAwait(false); }
            catch (Exception e)
            {
                c.Close();
                Log.Info("tunnel " + id + " to " + host + ":" + port + ": " + e.Message);
                // Nothing is registered yet, so a failed send leaves nothing to clean up.
                try { await _ch.SendJson(Json.Obj("k", "tun-ready", "id", id, "error", e.Message)).ConfigureAwait(false); } catch { }
                return;
            }
            Log.Info("tunnel " + id + " to " + host + ":" + port + " open");
            var t = new Tunnel(_ch, id, c);
            t.Closed = delegate
            {
                lock (_tunnels) _tunnels.Remove(id);
                _changed();
            };
            lock (_tunnels) _tunnels[id] = t;
            try { _ch.SendJson(Json.Obj("k", "tun-ready", "id", id)); } catch { }
            t.Start();          // after tun-ready, so the other end knows the id before its first bytes
            _changed();
        }

        public void OnData(byte[] frame)
        {
            Tunnel t;
            lock (_tunnels) if (!_tunnels.TryGetValue(TunnelWire.Id(frame), out t)) return;
            t.Write(frame);
        }

        public void Dispose()
        {
            List<Tunnel> all;
            // Copied first because each Close runs Closed, which removes its entry while the
            // dictionary would still be enumerated.
            lock (_tunnels) all = new List<Tunnel>(_tunnels.Values);
            foreach (var t in all) t.Close(false);
        }
    }
}
