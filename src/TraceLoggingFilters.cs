using System;

namespace Torrimex.Navsuite.Logging
{
    /// <summary>The trace filters of the classes that log through their own.</summary>
    public static class TraceLoggingFilters
    {
        public static class TraceLogFilters
        {
            public static readonly TraceLogFilter PingClientSubscription = new TraceLogFilter("PingClientSubscription");
        }
    }
}
