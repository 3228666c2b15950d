/*
 * Checks the host's tool messages end to end: each test opens a signed-in session through
 * App.Session, sends JSON requests and waits for the matching reply. Most requests pair with a
 * reply whose kind has "-r" added, so k="ps-list" is answered by "ps-list-r". Shell output is
 * different: it streams as sh-out messages until an sh-exit. Expected values come from the test
 * process itself, which runs on the same machine as the host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Brivaza.Tests
{
    /// <summary>The tools answered by a real host: the shell (%ComSpec%, /bin/sh here), processes, services, system information, and the shell permission.</summary>
    [Collection("server")]
    public class ToolsTests
    {
        readonly ServerFixture _server;
        public ToolsTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// Leaves the host process out of App.Session's callback, because these tests use only the
        /// viewer, the auth-ok reply and the data directory.
        /// </summary>
        void Session(Action<Viewer, Dictionary<string, object>, string> body, params string[] config) => App.Session(_server, (v, ok, host, dir) => body(v, ok, dir), config);

        static Dictionary<string, object> Ask(Viewer v, params object[] message)
        {
            v.Send(Json.Obj(message));
            // message[1] is the kind, because every call passes "k" first. If Next returns null,
            // the test fails here instead of going on with nothing.
            string answer = (string)message[1] + "-r";
            var d = v.Next(k => k == answer);
            Assert.NotNull(d);
            return d;
        }

        // The shell's output until it holds the text; what came, when the shell ends or time runs out first.
        static string ShellUntil(Viewer v, string text)
        {
            string all = "";
            while (!all.Contains(text))
            {
                // Each wait allows up to 15 for one more piece of output. An sh-exit or a timeout
                // ends the loop with whatever text came, and the caller's Contains then fails if
                // the text never arrived.
                var d = v.Next(k => k == "sh-out" || k == "sh-exit", 15);
                if (d == null || Json.Str(d, "k") == "sh-exit") break;
                all += Json.Str(d, "text", "");
            }
            return all;
        }

        static List<Dictionary<string, object>> Items(Dictionary<string, object> d)
        {
            // The list field arrives as an object array whose items are JSON objects.
            return ((object[])d["list"]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void ShellRunsALineAndShowsAFailingCommandsErrorAndEndsOnStop()
        {
            Session((v, ok, dir) =>
            {
                Assert.Contains("tools", Json.Strings(ok, "features"));
                v.Send(Json.Obj("k", "sh-start"));
                v.Send(Json.Obj("k", "sh-in", "text", "echo hello"));
                Assert.Contains("hello", ShellUntil(v, "hello"));
                v.Send(Json.Obj("k", "sh-in", "text", "nosuchcommand-h7"));
                // The error text comes from /bin/sh itself, which reports an unknown command as
                // "name: not found".
                Assert.Contains("nosuchcommand-h7: not found", ShellUntil(v, "not found"));
                Assert.Contains("shell /bin/sh started", App.ReadLog(dir));

                // sh-stop ends the interpreter; the next line starts a new one.
                v.Send(Json.Obj("k", "sh-stop"));
                var exit = v.Next(k => k == "sh-exit", 15);
                Assert.NotNull(exit);
                Assert.Null(Json.Str(exit, "error"));
                // No sh-start is sent here: the line after sh-stop has to start a new interpreter
                // by itself.
                v.Send(Json.Obj("k", "sh-in", "text", "echo again"));
                Assert.Contains("again", ShellUntil(v, "again"));
            });
        }

        [Fact]
        public void ProcessListShowsAStartedProcessAndEndingItRemovesIt()
        {
            // A local sleep gives a process with a known id to find and kill. The host can see it
            // because both run on this machine.
            using (var sleep = Process.Start(new ProcessStartInfo("sleep", "1000") { UseShellExecute = false }))
            {
                Session((v, ok, dir) =>
                {
                    var mine = Items(Ask(v, "k", "ps-list")).FirstOrDefault(p => Json.Int(p, "id") == sleep.Id);
                    Assert.NotNull(mine);
                    Assert.Equal("sleep", Json.Str(mine, "name"));
                    Assert.True(Json.Long(mine, "mem") > 0);

                    var r = Ask(v, "k", "ps-kill", "id", sleep.Id);
                    Assert.Null(Json.Str(r, "error"));
                    Assert.True(sleep.WaitForExit(10000));
                    // The list is polled, for up to 10, until the killed id is gone, instead of
                    // being checked once.
                    Assert.True(App.WaitFor(() => !Items(Ask(v, "k", "ps-list")).Any(p => Json.Int(p, "id") == sleep.Id), 10));

                    // A process that is gone is an error, not silence.
                    r = Ask(v, "k", "ps-kill", "id", sleep.Id);
                    // The error reply still carries the id it refers to.
                    Assert.Equal(sleep.Id, Json.Int(r, "id"));
                    Assert.NotNull(Json.Str(r, "error"));
                });
            }
        }

        [Fact]
        public void ServicesAnswerWithTheHostsErrorHere()
        {
            Session((v, ok, dir) =>
            {
                var list = Ask(v, "k", "svc-list");
                // On this host, both the list and a start of cron answer with a non-empty error
                // instead of results.
                Assert.False(string.IsNullOrEmpty(Json.Str(list, "error")));
                var start = Ask(v, "k", "svc-start", "name", "cron");
                Assert.Equal("cron", Json.Str(start, "name"));
                Assert.False(string.IsNullOrEmpty(Json.Str(start, "error")));
            });
        }

        [Fact]
        public void SystemInformationHasThisHostsValues()
        {
            Session((v, ok, dir) =>
            {
                var info = Ask(v, "k", "ps-info");
                Assert.Null(Json.Str(info, "error"));
                Assert.Equal(Environment.MachineName, Json.Str(info, "machine"));
                Assert.Equal(Environment.ProcessorCount, Json.Int(info, "cores"));
                // Free memory may not exceed the total. The values change between reads, so the
                // other figures are only checked to be positive.
                Assert.True(Json.Long(info, "memTotal") > 0 && Json.Long(info, "memFree") <= Json.Long(info, "memTotal"));
                Assert.True(Json.Long(info, "uptime") > 0);
                Assert.NotEmpty((object[])info["disks"]);
            });
        }

        [Fact]
        public void WithoutTheShellPermissionOnlySystemInformationAnswers()
        {
            Session((v, ok, dir) =>
            {
                Assert.DoesNotContain("session.shell", Json.Strings(ok, "perms"));
                Assert.Contains("tools", Json.Strings(ok, "features"));
                v.Send(Json.Obj("k", "sh-in", "text", "echo hello"));
                // Without the shell permission, the line is answered by an sh-exit that carries an
                // error, never by output. Waiting for either kind lets the assertion show which
                // one came.
                var exit = v.Next(k => k == "sh-exit" || k == "sh-out");
                Assert.Equal("sh-exit", Json.Str(exit, "k"));
                Assert.NotNull(Json.Str(exit, "error"));
                Assert.NotNull(Json.Str(Ask(v, "k", "ps-list"), "error"));
                Assert.NotNull(Json.Str(Ask(v, "k", "ps-kill", "id", 1), "error"));
                Assert.NotNull(Json.Str(Ask(v, "k", "svc-stop", "name", "cron"), "error"));
                Assert.Equal(Environment.MachineName, Json.Str(Ask(v, "k", "ps-info"), "machine"));
                // No shell start is in the log, so the denied line never launched one.
                Assert.DoesNotContain("shell /bin/sh", App.ReadLog(dir));
            }, "--deny", "shell");
        }
    }
}
