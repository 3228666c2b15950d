using System;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    static class InputQueue
    {
        public static void Post(Action a) { throw new NotImplementedException("issue 5: input"); }
    }
}
