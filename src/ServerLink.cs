/*
 * Keeps one websocket open to the server's /ws/agent endpoint from a background task and
 * reconnects after every drop until Stop is called. Each connection first sends a hello built from
 * Settings, system info and any enrollment, join or team values, then reads text messages, parses
 * them as JSON and handles "welcome" and "error" itself before passing every parsed object to
 * MessageReceived. Status and Online change only through Set, which raises Changed. Listeners for
 * both events run on the background loop, not on a UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brivaza {
  // Long-lived websocket to the server: announces this device, passes the
  // server's messages on to listeners and reconnects until stopped.
  internal sealed class ServerLink {
    readonly Settings _settings;
    readonly bool _machine;
    Socket _sock;
    /// <summary>
    /// Volatile because Stop writes it from another thread while the Run loop reads it.
    /// </summary>
    volatile bool _stopped;
    public bool Online;
    public Dictionary<string, object> Welcome;   // the server's welcome message
    public event Action Changed;
    public event Action<Dictionary<string, object>> MessageReceived;
    public string Status = "Connecting...";
    // The mode announced in the hello message.
    public string Mode = "attended";

    public ServerLink(Settings settings, bool machine) {
      _settings = settings; _machine = machine;
    }

    public void Start() { Task.Run(() => Run()); }
    /// <summary>
    /// Closing the socket makes the pending Receive return null, so the inner loop ends and the
    /// outer loop then sees _stopped and exits.
    /// </summary>
    public void Stop() { _stopped = true; if (_sock != null) _sock.Close(); }
    // Drop the connection so the loop connects again right away.
    public void Reconnect() { if (_sock != null) _sock.Close(); }
    public Task<bool> Send(object o) {
      // The socket is copied to a local so a reconnect that replaces the field cannot swap it
      // between the Open check and the send. When there is no open socket this returns false
      // rather than throwing.
      var s = _sock; return s != null && s.Open ? s.SendJson(o) : Task.FromResult(false);
    }

    void Set(string status, bool online) {
      Status = status; Online = online;
      // The handler is copied to a local first, so a listener unsubscribing at the same moment
      // cannot leave a null between the check and the call.
      var h = Changed; if (h != null) h();
    }

    async Task Run() {
      // Backoff between failed attempts: 1, 2, 4, 8 and 16 s, then 30 s from then on.
      int delay = 1000;
      while (!_stopped) {
        bool fatal = false;
        try {
          Set("Connecting...", false);
          _sock = new Socket();
          await _sock.Connect(_settings.WsBase + "/ws/agent").ConfigureAwait(false);
          var hello = Json.Obj(
            "t", "hello",
            "info", Json.Obj(
              "name", string.IsNullOrEmpty(_settings.DisplayName) ? Environment.MachineName : _settings.DisplayName,
              "hostname", Environment.MachineName,
              "os", SystemInfo.OsName(), "osUser", SystemInfo.LoggedOnUser(),
              "version", Program.Version,
              "mode", Mode));
          // The id and key are sent only as a pair.
          if (_settings.DeviceId != null && _settings.DeviceKey != null) {
            hello["id"] = _settings.DeviceId; hello["key"] = _settings.DeviceKey;
          }
          if (Account.Hardware != null) hello["hw"] = Account.Hardware;
          if (!string.IsNullOrEmpty(_settings.EnrollToken)) hello["enroll"] = _settings.EnrollToken;
          if (!string.IsNullOrEmpty(_settings.JoinCode)) hello["code"] = _settings.JoinCode;
          if (Program.TeamKey != null) hello["team"] = Program.TeamKey;
          await _sock.SendJson(hello).ConfigureAwait(false);

          while (true) {
            var m = await _sock.Receive().ConfigureAwait(false);
            // A null message means the server closed, the receive failed, or the message was over
            // 64 MB. Any of these leads to a retry.
            if (m == null) break;
            if (!m.Text) continue;
            var o = Json.Parse(m.AsText());
            if (o == null) continue;
            string t = Json.Str(o, "t", null);
            if (t == "welcome") {
              // DeviceId is taken even if the welcome omits it, which stores null. The key is
              // replaced only when one is sent. The enrollment token is cleared and everything is
              // saved.
              _settings.DeviceId = Json.Str(o, "id", null);
              if (Json.Str(o, "key", null) != null) _settings.DeviceKey = Json.Str(o, "key", null);
              _settings.EnrollToken = null; _settings.Save(_machine);
              Welcome = o;
              // Resetting the delay here means the next drop retries after 1 s.
              delay = 1000;
              Set("Ready for incoming connections", true);
            } else if (t == "error") {
              string c = Json.Str(o, "code", null);
              Log.Info("server error: " + c + " " + Json.Str(o, "message", null));
              // Clearing the identity means the next hello goes out without an id or key.
              if (c == "bad_identity") { _settings.DeviceId = null; _settings.DeviceKey = null; _settings.Save(_machine); }
              else if (c == "blocked" || c == "replaced") {
                // "blocked" and "replaced" skip the "not reachable" status and the backoff. The
                // server's message stays shown and the loop waits a flat 60 s.
                fatal = true;
                Set(Json.Str(o, "message", "Disconnected"), false);
              }
            }
            // Every message, including welcome and error, reaches listeners. A throwing listener
            // is logged so it cannot end the connection.
            var h = MessageReceived;
            if (h != null) { try { h(o); } catch (Exception e) { Log.Error("message handler", e); } }
          }
        } catch (Exception e) { Log.Info("server link: " + e.Message); }
        finally { if (_sock != null) _sock.Dispose(); }
        // Checked before any waiting so a stopped link exits at once without a retry status.
        if (_stopped) break;
        if (fatal) { await Task.Delay(60000).ConfigureAwait(false); continue; }
        Set("Server not reachable, retrying...", false);
        await Task.Delay(delay).ConfigureAwait(false);
        delay = Math.Min(delay * 2, 30000);
      }
    }
  }
}
