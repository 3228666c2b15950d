using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Brivaza
{
    /// <summary>Runs injected input one after the other on one thread, the thread that follows the input desktop.</summary>
    static class InputQueue
    {
        static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

        static InputQueue()
        {
            new Thread(Run) { IsBackground = true, Name = "input" }.Start();
        }

        public static void Post(Action a) { Queue.Add(a); }

        static void Run()
        {
            foreach (var a in Queue.GetConsumingEnumerable())
            {
                DesktopSwitcher.Follow();
                try { a(); }
                catch (Exception e) { Log.Error("input", e); }
            }
        }
    }
}
