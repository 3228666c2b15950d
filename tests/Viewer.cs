using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Brivaza.Tests
{
    /// <summary>The viewer's end of a session as ViewerForm runs it (connect, relay, hello, keys, auth), for tests that talk to a real host.</summary>
    sealed class Viewer : IDisposable
    {
        public SecureChannel Channel;
        public Dictionary<string, object> Hello;
        byte[] _transcript;

        /// <summary>To a device by its ID, or with a meeting code to the meeting's presenter.</summary>
        public static Viewer Connect(ServerFixture server, string deviceId, string name = "tester", string meeting = null)
        {
            var v = new Viewer();
            var info = server.Call("POST", "/api/connect", Json.Obj("deviceId", deviceId, "meeting", meeting, "client", "desktop", "name", name));
            var sock = new Socket();
            v.Channel = new SecureChannel(sock);
            sock.Connect(server.Url.Replace("http://", "ws://") + "/ws/relay?sid=" + Uri.EscapeDataString(Json.Str(info, "sid")) + "&role=viewer&token=" + Uri.EscapeDataString(Json.Str(info, "token"))).Wait();
            if (sock.Receive().Result == null) throw new IOException("no peer");
            byte[] nonce = Crypto.RandomBytes(16);
            using (var dh = new Ecdh())
            {
                sock.SendJson(Json.Obj("t", "hello", "v", 1, "pub", Convert.ToBase64String(dh.PublicKey), "nonce", Convert.ToBase64String(nonce), "name", name)).Wait();
                var m = sock.Receive().Result;
                v.Hello = Json.Parse(m.AsText());
                byte[] devicePub = Convert.FromBase64String(Json.Str(v.Hello, "pub"));
                var keys = SessionKeys.Derive(dh.DeriveSecret(devicePub), dh.PublicKey, devicePub, nonce, Convert.FromBase64String(Json.Str(v.Hello, "nonce")));
                v._transcript = keys.Transcript;
                v.Channel.SetKeys(keys.ViewerToDevice, keys.DeviceToViewer);
            }
            return v;
        }

        /// <summary>Sends auth as SendAuth does and gives the host's answer (auth-ok or auth-fail).</summary>
        public Dictionary<string, object> Auth(string password, string code = null)
        {
            var auth = Json.Obj("k", "auth");
            if (Json.Str(Hello, "auth") == "password")
            {
                byte[] key = Crypto.Pbkdf2(password ?? "", Convert.FromBase64String(Json.Str(Hello, "salt")), Json.Int(Hello, "iter", 100000));
                auth["proof"] = Convert.ToBase64String(Crypto.Hmac(key, _transcript));
                if (code != null) auth["totp"] = code;
            }
            Send(auth);
            return Next(k => k == "auth-ok" || k == "auth-fail");
        }

        public void Send(Dictionary<string, object> msg) { Channel.SendJson(msg).Wait(); }

        /// <summary>The next JSON message whose k passes the filter; binary frames go to OnFrame. null when the session ends or time runs out.</summary>
        public Dictionary<string, object> Next(Func<string, bool> want, int seconds = 30, Action<byte[]> onFrame = null)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var t = _pending ?? Channel.Receive();
                if (!t.Wait(until - DateTime.UtcNow)) { _pending = t; return null; }
                _pending = null;
                var b = t.Result;
                if (b == null) return null;
                if (b[0] != SecureChannel.TypeJson) { onFrame?.Invoke(b); continue; }
                var d = Json.Parse(Encoding.UTF8.GetString(b, 1, b.Length - 1));
                if (want(Json.Str(d, "k", ""))) return d;
            }
            return null;
        }
        Task<byte[]> _pending;

        public void Dispose() { try { Channel.Dispose(); } catch { } }
    }
}
