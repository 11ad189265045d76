using System;

namespace Torrimex.Navsuite.SounderCommon
{
    /// <summary>
    /// The sounder's ping frequencies; the wire sends the int value, the ping XML the name.
    /// </summary>
    public enum SounderPingFrequencys
    {
        Low,
        High
    }
}
