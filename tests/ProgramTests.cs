/*
 * Runs the program's command-line modes as a separate process and checks the exit codes and the
 * settings.json they leave. One test covers --version and the password strength check. The other
 * sets nearly every option in one --config run and reads the file back, then makes a second run on
 * the same folder that removes some options and must leave the rest as written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Brivaza.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void VersionAndPasswordCheckExitCodes()
        {
            Assert.Equal(0, App.Run("--version"));
            // Exit code 0 means the password is accepted and 2 means it is refused, here both for
            // a short password and for one the checker rejects despite its length.
            Assert.Equal(0, App.Run("--check-password", "Tr7#kLm9vQ"));
            Assert.Equal(2, App.Run("--check-password", "Ab1#x"));
            Assert.Equal(2, App.Run("--check-password", "mypassword2024"));
        }

        [Fact]
        public void ConfigWritesEachChangeAndASecondRunKeepsIt()
        {
            var dir = App.NewDir();
            var totp = Path.Combine(dir, "totp.txt");
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--set-password", "Fixed#Pass1", "--add-password", "bob", "Bob#Pass22",
                "--display-name", "Desk 7", "--deny", "files,session.shell", "--proxy", "proxy.test:3128", "--proxy-user", "u",
                "--random-password-length", "10", "--enable-2fa", totp, "--ask-before-connect", "on", "--ask-timeout", "2",
                "--allow-after-timeout", "yes", "--updates", "off", "--update-channel", "beta", "--look", "dark",
                "--settings-password", "Guard#Pw9", "--allow-user", "alice", "--lock-on-disconnect", "on"));
            var s = Json.Parse(File.ReadAllText(Path.Combine(dir, "settings.json")));
            Assert.Equal("Desk 7", Json.Str(s, "displayName"));
            // Short permission names given to --deny are stored with the session. prefix, and in
            // the order given.
            Assert.Equal(new List<string> { "session.files", "session.shell" }, Json.Strings(s, "denied"));
            // --proxy host:port is split at the colon and switches the mode to manual.
            Assert.Equal("manual", Json.Str(s, "proxyMode"));
            Assert.Equal("proxy.test", Json.Str(s, "proxyHost"));
            Assert.Equal(3128, Json.Int(s, "proxyPort"));
            Assert.Equal(10, Json.Int(s, "randomPasswordLength"));
            // --enable-2fa writes the new secret to the named file, and that text must match what
            // the settings keep.
            Assert.Equal(File.ReadAllText(totp), Json.Str(s, "totpSecret"));
            Assert.True(Json.Bool(s, "askBeforeConnect"));
            Assert.Equal(5, Json.Int(s, "askTimeoutSeconds"));   // clamped to at least 5
            Assert.True(Json.Bool(s, "allowAfterTimeout"));
            Assert.True(Json.Bool(s, "lockOnDisconnect"));
            // The default of true makes this prove that autoUpdate was written as false rather
            // than left out.
            Assert.False(Json.Bool(s, "autoUpdate", true));
            Assert.Equal("beta", Json.Str(s, "updateChannel"));
            Assert.Equal("dark", Json.Str(s, "look"));
            Assert.Equal(new List<string> { "alice" }, Json.Strings(s, "allowedUsers"));
            // Passwords only as their hashes, against the settings' own salt.
            var salt = Convert.FromBase64String(Json.Str(s, "salt"));
            // All three passwords share the one salt, and each is stored as a Base64 PBKDF2 hash
            // with 100000 rounds.
            Assert.Equal(Convert.ToBase64String(Crypto.Pbkdf2("Fixed#Pass1", salt, 100000)), Json.Str(s, "fixedPassword"));
            Assert.Equal(Convert.ToBase64String(Crypto.Pbkdf2("Bob#Pass22", salt, 100000)), Json.Str(Json.Map(s, "passwords"), "bob"));
            Assert.Equal(Convert.ToBase64String(Crypto.Pbkdf2("Guard#Pw9", salt, 100000)), Json.Str(s, "settingsPassword"));
            // A plain substring check that the clear fixed password appears nowhere in the file.
            Assert.DoesNotContain("Fixed#Pass1", File.ReadAllText(Path.Combine(dir, "settings.json")));

            var idFile = Path.Combine(dir, "id.txt");
            // The second run only removes or resets options, so those it does not mention, such as
            // the display name and fixed password, must stay as the first run wrote them.
            Assert.Equal(0, App.Run("--config", "--data-dir", dir, "--remove-password", "bob", "--disable-2fa", "--allow-all", "--proxy", "none", "--get-id", idFile));
            var t = Json.Parse(File.ReadAllText(Path.Combine(dir, "settings.json")));
            Assert.Equal("Desk 7", Json.Str(t, "displayName"));
            Assert.Equal(Json.Str(s, "fixedPassword"), Json.Str(t, "fixedPassword"));
            // The passwords map may be dropped entirely once it is empty, so a missing map also
            // counts as the entry being removed.
            Assert.Null(Json.Map(t, "passwords") == null ? null : Json.Str(Json.Map(t, "passwords"), "bob"));
            Assert.Null(Json.Str(t, "totpSecret"));
            Assert.Empty(Json.Strings(t, "denied"));
            Assert.Equal("none", Json.Str(t, "proxyMode"));
            Assert.True(File.Exists(idFile));
        }
    }
}
