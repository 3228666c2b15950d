/*
 * Checks TCP forwarding through a live session in both directions. WithSession starts a real host,
 * signs in as the viewer and runs a Pump on a background thread. The Pump hands tun- and rtun-r
 * JSON to one handler and tunnel-type binary frames to another, and each test wires these to a
 * TunnelClient for forwards from this side or to a TunnelHost for reverse ones. Echo listeners act
 * as targets and FreePort picks local ports. Say and Read write and read exact byte counts, so a
 * test can compare what went out with what came back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Brivaza.Tests
{
    [Collection("server")]
    public class TunnelTests
    {
        readonly ServerFixture _server;
        public TunnelTests(ServerFixture server) { _server = server; }

        [Fact]
        public void ForwardCarriesTwoConnectionsAtOnceAndARefusedTargetGivesItsError()
        {
            using (var echo = new Echo())
                WithSession((v, messages) =>
                {
                    // Handler and Frames are set before Add, so the host's messages for the new
                    // forward reach the client.
                    var client = new TunnelClient(v.Channel, 0);
                    messages.Handler = d => client.OnMessage(d);
                    messages.Frames = client.OnData;
                    int port = FreePort(), dead = FreePort();
                    client.Add(port, "127.0.0.1", echo.Port);
                    using (var a = new TcpClient("127.0.0.1", port))
                    using (var b = new TcpClient("127.0.0.1", port))
                    {
                        var big = new byte[300000];
                        new Random(1).NextBytes(big);
                        a.GetStream().Write(big, 0, big.Length);
                        // b's short message comes back while a's 300000 bytes are still unread,
                        // which shows a busy connection does not hold up another on the same
                        // forward.
                        Say(b, "second");
                        Assert.Equal("second", Encoding.ASCII.GetString(Read(b, 6)));
                        Assert.Equal(big, Read(a, big.Length));
                        // The pump thread also changes Forwards, so it is read under its lock.
                        // Open is 2 because both clients are still connected inside the using.
                        lock (client.Forwards) Assert.Equal(2, client.Forwards[0].Open);
                    }

                    // Nothing listens on the target port that FreePort picked, so the host's
                    // connection attempt is refused.
                    client.Add(dead, "127.0.0.1", FreePort());
                    using (var c = new TcpClient("127.0.0.1", dead))
                    {
                        // The timeout turns a close that never comes into an exception instead of
                        // a hang.
                        c.ReceiveTimeout = 10000;
                        Assert.Equal(0, c.GetStream().Read(new byte[1], 0, 1));      // closed once the host could not connect
                    }
                    lock (client.Forwards) Assert.Contains("refused", client.Forwards[1].Error, StringComparison.OrdinalIgnoreCase);
                    client.Dispose();
                });
        }

        [Fact]
        public void AForwardedClientThatStopsSendingStillGetsTheWholeReplyThenTheEnd()
        {
            using (var echo = new Echo())
                WithSession((v, messages) =>
                {
                    var client = new TunnelClient(v.Channel, 0);
                    messages.Handler = d => client.OnMessage(d);
                    messages.Frames = client.OnData;
                    int port = FreePort();
                    client.Add(port, "127.0.0.1", echo.Port);
                    using (var a = new TcpClient("127.0.0.1", port))
                    {
                        // 1 << 20 is 1048576 bytes, enough that sending and reading have to
                        // overlap.
                        var big = new byte[1 << 20];
                        new Random(2).NextBytes(big);
                        // Writing on a task lets this thread read the echo at the same time,
                        // because a write here could stall once the echoed bytes back up. Shutdown
                        // then half-closes a's sending side.
                        var send = System.Threading.Tasks.Task.Run(() => { a.GetStream().Write(big, 0, big.Length); a.Client.Shutdown(SocketShutdown.Send); });
                        Assert.Equal(big, Read(a, big.Length));
                        // After the whole reply, a read of 0 shows the half-close went through the
                        // tunnel, the echo saw its end and closed, and that end came back.
                        Assert.Equal(0, a.GetStream().Read(new byte[1], 0, 1));
                        send.Wait();
                    }
                    client.Dispose();
                });
        }

        [Fact]
        public void ReverseForwardReachesTheViewersSideUntilRemoved()
        {
            using (var echo = new Echo())
                WithSession((v, messages) =>
                {
                    // The viewer's end as ViewerForm runs it: a TunnelHost for reverse ids, refusing targets it did not ask for.
                    var rev = new TunnelHost(v.Channel, delegate { });
                    // Later the test sets refuse, which makes the handler answer tun-open with an
                    // error instead of letting rev connect.
                    bool refuse = false;
                    var results = new BlockingQueue();
                    messages.Frames = rev.OnData;
                    // rtun-r replies are queued for the test thread, and other messages with
                    // reverse ids go to rev.
                    messages.Handler = d =>
                    {
                        string k = Json.Str(d, "k");
                        if (k == "rtun-r") results.Add(d);
                        else if (k == "tun-open" && refuse) v.Channel.SendJson(Json.Obj("k", "tun-ready", "id", Json.Int(d, "id"), "error", "Not a target that was set up"));
                        else if (TunnelWire.IsReverse(Json.Int(d, "id"))) rev.Handle(d);
                    };
                    int port = FreePort();
                    v.Send(Json.Obj("k", "rtun-add", "port", port, "host", "127.0.0.1", "hport", echo.Port));
                    var r = results.Take();
                    Assert.Equal(port, Json.Int(r, "port"));
                    Assert.Equal("127.0.0.1:" + echo.Port, Json.Str(r, "target"));
                    Assert.Null(Json.Str(r, "error"));
                    using (var a = new TcpClient("127.0.0.1", port))
                    {
                        Say(a, "from the host");
                        Assert.Equal("from the host", Encoding.ASCII.GetString(Read(a, 13)));
                    }

                    v.Send(Json.Obj("k", "rtun-add", "port", port, "host", "127.0.0.1", "hport", echo.Port));
                    Assert.NotNull(Json.Str(results.Take(), "error"));            // the port is taken

                    refuse = true;
                    using (var b = new TcpClient("127.0.0.1", port))
                    {
                        b.ReceiveTimeout = 10000;
                        // With refuse set, this connection's tun-open gets an error reply and the
                        // host closes the socket it accepted, so the read returns 0.
                        Assert.Equal(0, b.GetStream().Read(new byte[1], 0, 1));
                    }

                    v.Send(Json.Obj("k", "rtun-remove", "port", port));
                    r = results.Take();
                    // A successful removal answers with neither target nor error. After it nothing
                    // listens on the port, so connecting throws.
                    Assert.Null(Json.Str(r, "target"));
                    Assert.Null(Json.Str(r, "error"));
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
                    // Removing a port that is no longer forwarded is an error.
                    v.Send(Json.Obj("k", "rtun-remove", "port", port));
                    Assert.NotNull(Json.Str(results.Take(), "error"));
                    rev.Dispose();
                });
        }

        [Fact]
        public void SavedForwardsComeBackOnTheNextConnection()
        {
            var dir = App.NewDir();
            Process host;
            var status = App.StartHost(_server, dir, out host);
            string id = Json.Str(status, "id");
            var vdir = App.NewDir();
            int port = FreePort();
            Process viewer = null;
            try
            {
                using (var echo = new Echo())
                {
                    File.WriteAllText(Path.Combine(vdir, "settings.json"), Json.Write(Json.Obj("savedForwards", Json.Obj(id, port + "|127.0.0.1|" + echo.Port))));
                    viewer = App.Start("--server", _server.Url, "--data-dir", vdir, id, Json.Str(status, "password"));
                    TcpClient c = null;
                    // Polls for up to 60 until the saved forward's port accepts a connection,
                    // after the viewer has connected and restored it.
                    Assert.True(App.WaitFor(() => (c = new TcpClient("127.0.0.1", port)) != null, 60));
                    using (c)
                    {
                        Say(c, "back again");
                        Assert.Equal("back again", Encoding.ASCII.GetString(Read(c, 10)));
                    }
                }
            }
            finally { if (viewer != null) viewer.Kill(); host.Kill(); }
        }

        // A real host and this test as its viewer; JSON and frames from the host go to the handlers the test sets.
        void WithSession(Action<Viewer, Pump> body)
        {
            var dir = App.NewDir();
            Process host;
            var status = App.StartHost(_server, dir, out host);
            try
            {
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                {
                    var ok = v.Auth(Json.Str(status, "password"));
                    Assert.Contains("tunnels", Json.Strings(ok, "features"));
                    var pump = new Pump();
                    // As a background thread, the pump cannot keep the test process alive. The
                    // finally stops it and waits up to 5 seconds for it to end.
                    var t = new Thread(() => pump.Run(v)) { IsBackground = true };
                    t.Start();
                    try { body(v, pump); }
                    finally { pump.Stop = true; t.Join(5000); }
                }
            }
            finally { host.Kill(); }
        }

        sealed class Pump
        {
            /// <summary>
            /// Volatile because the test thread sets it while Run loops on the pump thread.
            /// </summary>
            public volatile bool Stop;
            /// <summary>
            /// The no-op defaults drop anything that arrives before a test sets its handlers.
            /// </summary>
            public Action<Dictionary<string, object>> Handler = delegate { };
            public Action<byte[]> Frames = delegate { };

            public void Run(Viewer v)
            {
                while (!Stop)
                {
                    // Each wait lasts at most 1, so Stop is seen soon after it is set. Binary
                    // frames go to Frames only when their first byte is TunnelWire.Type.
                    var d = v.Next(k => k.StartsWith("tun-") || k == "rtun-r", 1, b => { if (b[0] == TunnelWire.Type) Frames(b); });
                    if (d != null) Handler(d);
                }
            }
        }

        sealed class BlockingQueue
        {
            readonly System.Collections.Concurrent.BlockingCollection<Dictionary<string, object>> _q = new System.Collections.Concurrent.BlockingCollection<Dictionary<string, object>>();
            public void Add(Dictionary<string, object> d) { _q.Add(d); }
            public Dictionary<string, object> Take()
            {
                Dictionary<string, object> d;
                // Waits up to 30000 ms, then fails the test with a message instead of blocking.
                Assert.True(_q.TryTake(out d, 30000), "no answer from the host");
                return d;
            }
        }

        // Answers every byte it gets on 127.0.0.1, each connection on its own thread.
        sealed class Echo : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which is read back after Start.
            /// </summary>
            readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
            public readonly int Port;

            public Echo()
            {
                _l.Start();
                Port = ((IPEndPoint)_l.LocalEndpoint).Port;
                new Thread(() =>
                {
                    try
                    {
                        // Loops until Dispose stops the listener; AcceptTcpClient then throws and
                        // the outer catch ends the thread.
                        for (;;)
                        {
                            var c = _l.AcceptTcpClient();
                            new Thread(() =>
                            {
                                var buf = new byte[65536];
                                int n;
                                // Echoes each chunk until the peer closes, so the read returns 0,
                                // or an error occurs. Leaving the using then closes this side too.
                                try { using (c) while ((n = c.GetStream().Read(buf, 0, buf.Length)) > 0) c.GetStream().Write(buf, 0, n); } catch { }
                            }) { IsBackground = true }.Start();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _l.Stop(); }
        }

        /// <summary>
        /// Binds port 0 to get a port the system treats as free, then releases it for the caller.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static void Say(TcpClient c, string text) { var b = Encoding.ASCII.GetBytes(text); c.GetStream().Write(b, 0, b.Length); }

        static byte[] Read(TcpClient c, int count)
        {
            // The 20-second receive timeout makes a stalled tunnel fail with an exception instead
            // of hanging.
            c.ReceiveTimeout = 20000;
            var buf = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = c.GetStream().Read(buf, got, count - got)) <= 0) throw new IOException("closed after " + got + " bytes");
            return buf;
        }
    }
}
