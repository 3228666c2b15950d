/*
 * Checks the crypto helpers and the weak-password rule against fixed known answers. These are
 * PBKDF2 output, TOTP codes at set instants, and a handful of weak and strong passwords.
 */
using System;
using System.Text;
using Xunit;

namespace Brivaza.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// The bytes become lowercase hex with no separators, so bytes AB CD give "abcd".
        /// </summary>
        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

        [Fact]
        public void Pbkdf2IsHmacSha256()
        {
            // The PBKDF2-HMAC-SHA256 test vector with RFC 6070's long password and salt, 4096 iterations.
            Assert.Equal("348c89dbcbd32b2f32d814b8116e84cf2b17347ebc1800181c4e2a1fb8dd53e1",
                Hex(Crypto.Pbkdf2("passwordPASSWORDpassword", Encoding.ASCII.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt"), 4096)));
        }

        [Fact]
        public void TotpMatchesRfc6238AndAcceptsOneStepEitherSide()
        {
            // RFC 6238's SHA-1 secret "12345678901234567890", in Base32.
            const string secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
            // TOTP instants are counted in seconds from the Unix epoch in UTC.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.True(Crypto.CheckTotp(secret, "287082", epoch.AddSeconds(59)));
            Assert.True(Crypto.CheckTotp(secret, "081804", epoch.AddSeconds(1111111109)));
            Assert.True(Crypto.CheckTotp(secret, "005924", epoch.AddSeconds(1234567890)));
            // With 30-second steps, 59 s is step 1 and 89 s is step 2. The code from one step
            // earlier is still accepted.
            Assert.True(Crypto.CheckTotp(secret, "287082", epoch.AddSeconds(59 + 30)));
            // At 119 s it is step 3, two steps past the code, so it is rejected.
            Assert.False(Crypto.CheckTotp(secret, "287082", epoch.AddSeconds(59 + 60)));
            Assert.False(Crypto.CheckTotp(secret, "287083", epoch.AddSeconds(59)));
            // A null code is rejected and does not throw.
            Assert.False(Crypto.CheckTotp(secret, null, epoch.AddSeconds(59)));
        }

        [Fact]
        public void WeakPasswordRule()
        {
            // Weak examples are a word with digits, one repeated letter, an alternating pair, and
            // ascending and descending runs.
            Assert.True(OptionsForm.IsWeak("Password123"));
            Assert.True(OptionsForm.IsWeak("aaaaaaaaaa"));
            Assert.True(OptionsForm.IsWeak("abababab"));
            Assert.True(OptionsForm.IsWeak("23456789"));
            Assert.True(OptionsForm.IsWeak("hgfedcba"));
            Assert.False(OptionsForm.IsWeak("Tr7#kLm9vQ"));
        }
    }
}
