using System;
using System.Collections.Generic;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    sealed class TunnelClient : IDisposable
    {
        public sealed class Forward { public int LocalPort, Port; public string Host; }
        public readonly List<Forward> Forwards = new List<Forward>();
        public event Action Changed;
        public TunnelClient(SecureChannel ch, int first) { throw new NotImplementedException("issue 8: port forwarding"); }
        public void Add(int localPort, string host, int port) { throw new NotImplementedException("issue 8: port forwarding"); }
        public void OnData(byte[] frame) { throw new NotImplementedException("issue 8: port forwarding"); }
        public void OnMessage(Dictionary<string, object> d) { throw new NotImplementedException("issue 8: port forwarding"); }
        public void Dispose() { }
    }
}
