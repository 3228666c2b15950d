using System;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    static class TunnelWire
    {
        public static int Id(byte[] frame) { throw new NotImplementedException("issue 8: port forwarding"); }
        public static bool IsReverse(int id) { throw new NotImplementedException("issue 8: port forwarding"); }
    }
}
