using System;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;

namespace Brivaza
{
    // One X25519 key pair per session attempt. The private half lives
    // only in here and is wiped on Dispose.
    internal sealed class Ecdh : IDisposable
    {
        private readonly byte[] _priv = new byte[X25519.ScalarSize];
        public byte[] PublicKey { get; } = new byte[X25519.PointSize];

        public Ecdh()
        {
            X25519.GeneratePrivateKey(new SecureRandom(), _priv);
            X25519.GeneratePublicKey(_priv, 0, PublicKey, 0);
        }

        // The shared secret with the other side's public key.
        public byte[] DeriveSecret(byte[] peerPub)
        {
            byte[] s = new byte[X25519.PointSize];
            if (!X25519.CalculateAgreement(_priv, 0, peerPub, 0, s, 0))
                throw new InvalidOperationException("ecdh: bad peer key");
            return s;
        }

        public void Dispose()
        {
            Array.Clear(_priv, 0, _priv.Length);
        }
    }
}
