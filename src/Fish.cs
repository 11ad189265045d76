using System;

namespace Torrimex.Navsuite.SounderCommon
{
    /// <summary>One fish the sounder reports in a ping's fish list.</summary>
    public struct Fish
    {
        public int _Size;
        public int _Depth;
    }
}
