using System;
using System.Threading;

namespace Torrimex.Navsuite.Common
{
    /// <summary>Stops worker threads.</summary>
    public static class ThreadKiller
    {
        const int JOIN_TIMEOUT = 5000;  // in milliseconds

        /// <summary>
        /// Interrupts the thread, waits a bounded time for it to end and nulls the reference.
        /// A thread that kills itself is only interrupted: it cannot wait for its own end.
        /// </summary>
        public static void Kill(ref Thread thread)
        {
            Thread target = thread;
            thread = null;

            if (target != null)
            {
                target.Interrupt();
                if (target != Thread.CurrentThread)
                {
                    target.Join(JOIN_TIMEOUT);
                }
            }
        }
    }
}
