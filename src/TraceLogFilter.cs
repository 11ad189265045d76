using System;
using System.Diagnostics;

namespace Torrimex.Navsuite.Logging
{
    /// <summary>
    /// Writes messages through System.Diagnostics.Trace when its switch's level admits them.
    /// The level of each filter is set by the trace switch of the same name in the application
    /// configuration file; without one it is Info.
    /// </summary>
    public class TraceLogFilter
    {
        static readonly TraceLogFilter _Default = new TraceLogFilter("Default");

        readonly TraceSwitch _Switch;

        public TraceLogFilter(string name)
        {
            _Switch = new TraceSwitch(name, name, TraceLevel.Info.ToString());
        }

        public static TraceLogFilter Default
        {
            get { return _Default; }
        }

        /// <summary>Writes the message when the level is admitted; with no args the text is written as it is.</summary>
        public void WriteLine(TraceLevel level, string format, params object[] args)
        {
            if (level != TraceLevel.Off && level <= _Switch.Level)
            {
                string message = (args == null || args.Length == 0) ? format : String.Format(format, args);
                Trace.WriteLine(message, _Switch.DisplayName);
            }
        }
    }
}
