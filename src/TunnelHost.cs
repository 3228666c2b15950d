using System;
using System.Collections.Generic;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    sealed class TunnelHost
    {
        public TunnelHost(SecureChannel ch, Action changed) { throw new NotImplementedException("issue 8: port forwarding"); }
        public void Handle(Dictionary<string, object> d) { throw new NotImplementedException("issue 8: port forwarding"); }
        public void OnData(byte[] frame) { throw new NotImplementedException("issue 8: port forwarding"); }
    }
}
