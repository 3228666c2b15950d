using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Brivaza
{
    // AES-256-GCM with a 16-byte tag written right after the ciphertext.
    // Not thread-safe: SecureChannel holds a lock around each call.
    internal sealed class AesGcm : IDisposable
    {
        private readonly GcmBlockCipher _gcm = new GcmBlockCipher(new AesEngine());
        private KeyParameter _key;

        public AesGcm(byte[] key) { _key = new KeyParameter(key); }

        // The key goes in on the first call only; after that the cipher
        // keeps its key schedule and just takes the new nonce.
        private void Init(bool encrypt, byte[] nonce)
        {
            _gcm.Init(encrypt, new AeadParameters(_key, 128, nonce));
            _key = null;
        }

        // count plain bytes in, count + 16 bytes out (ciphertext, then tag).
        public void Encrypt(byte[] nonce, byte[] plain, int offset, int count, byte[] output, int outOffset)
        {
            Init(true, nonce);
            int n = _gcm.ProcessBytes(plain, offset, count, output, outOffset);
            _gcm.DoFinal(output, outOffset + n);
        }

        // count sealed bytes in (ciphertext and tag), count - 16 bytes out;
        // false when the tag does not match.
        public bool Decrypt(byte[] nonce, byte[] input, int offset, int count, byte[] output, int outOffset)
        {
            Init(false, nonce);
            try
            {
                int n = _gcm.ProcessBytes(input, offset, count, output, outOffset);
                _gcm.DoFinal(output, outOffset + n);
                return true;
            }
            catch (InvalidCipherTextException)
            {
                return false;
            }
        }

        public void Dispose() { }
    }
}
