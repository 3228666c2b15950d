using System;
using System.Security.Cryptography;
using System.Text;

namespace Brivaza
{
    // What one handshake yields: the transcript (the password proof is an
    // HMAC over it) and one AES key per direction.
    internal sealed class SessionKeys
    {
        public byte[] Transcript;
        public byte[] ViewerToDevice;
        public byte[] DeviceToViewer;

        // Arguments go by role, not by side: the device calls
        // Derive(S, viewerPub, devicePub, viewerNonce, deviceNonce) and SetKeys(DeviceToViewer, ViewerToDevice).
        public static SessionKeys Derive(byte[] shared, byte[] viewerPub, byte[] devicePub, byte[] viewerNonce, byte[] deviceNonce)
        {
            var k = new SessionKeys();
            using (var sha = SHA256.Create())
            {
                sha.TransformBlock(viewerPub, 0, viewerPub.Length, null, 0);
                sha.TransformBlock(devicePub, 0, devicePub.Length, null, 0);
                sha.TransformBlock(viewerNonce, 0, viewerNonce.Length, null, 0);
                sha.TransformFinalBlock(deviceNonce, 0, deviceNonce.Length);
                k.Transcript = sha.Hash;
            }
            // HKDF-SHA256: extract with the transcript as salt, then one
            // 32-byte block per direction.
            byte[] prk;
            using (var h = new HMACSHA256(k.Transcript)) prk = h.ComputeHash(shared);
            k.ViewerToDevice = Expand(prk, "brivaza viewer to device");
            k.DeviceToViewer = Expand(prk, "brivaza device to viewer");
            return k;
        }

        private static byte[] Expand(byte[] prk, string label)
        {
            byte[] info = Encoding.ASCII.GetBytes(label + "\x01");
            using (var h = new HMACSHA256(prk)) return h.ComputeHash(info);
        }
    }
}
