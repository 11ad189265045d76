/*
 * Logs a thread's name and managed ID at Info through the Default trace filter, whose switch
 * decides whether the line is written.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Torrimex.Navsuite.Logging;

namespace Torrimex.Navsuite.Common
{
    /// <summary>Logs worker threads for diagnosis.</summary>
    public static class ThreadMonitor
    {
        public static void LogThreadID(Thread thread)
        {
            TraceLogFilter.Default.WriteLine(TraceLevel.Info, "Thread {0} has ID {1}", thread.Name, thread.ManagedThreadId);
        }
    }
}
