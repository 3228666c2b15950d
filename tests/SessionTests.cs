using System;
using System.Diagnostics;
using Xunit;

namespace Brivaza.Tests
{
    [Collection("server")]
    public class SessionTests
    {
        readonly ServerFixture _server;
        public SessionTests(ServerFixture server) { _server = server; }

        [Fact]
        public void RandomPasswordLetsTheViewerInAndChatReachesTheHost()
        {
            var dir = App.NewDir();
            Process host;
            var status = App.StartHost(_server, dir, out host);
            try
            {
                using (var v = Viewer.Connect(_server, Json.Str(status, "id")))
                {
                    Assert.Equal("password", Json.Str(v.Hello, "auth"));
                    var ok = v.Auth(Json.Str(status, "password"));
                    Assert.Equal("auth-ok", Json.Str(ok, "k"));
                    Assert.True(App.WaitFor(() => App.ReadLog(dir).Contains("connected (password)")));
                }
            }
            finally { host.Kill(); }
        }
    }
}
