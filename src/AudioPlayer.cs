using System;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    sealed class AudioPlayer : IDisposable
    {
        public string Error;
        public bool Configure(int rate, int channels) { throw new NotImplementedException("issue 9: sound"); }
        public void Play(byte[] frame) { throw new NotImplementedException("issue 9: sound"); }
        public void Dispose() { }
    }
}
