using System;
using System.Diagnostics;

namespace Torrimex.Toolkit.ExceptionManagement
{
    /// <summary>Publishes exceptions so they can be reviewed later.</summary>
    public static class ExceptionManager
    {
        public static void Publish(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}
