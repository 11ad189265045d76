/*
 * Immutable event data for one sounder ping: the constructor copies each value into a readonly
 * field and every getter returns it unchanged. The data and fish arrays are kept by reference, so
 * a handler that edits one changes what other handlers of the same event see.
 */
using System;

namespace Torrimex.Navsuite.SounderCommon
{
    /// <summary>Carries the values of one ping received from the sounder.</summary>
    public class SounderPingEventArgs : EventArgs
    {
        private readonly int _PingNumber;
        private readonly int _Depth;
        private readonly int _MaxAmplitude;
        private readonly int _NoiseFloor;
        private readonly int _Offset;
        private readonly int _Range;
        private readonly int _Samples;
        /// <summary>
        /// Enums are not range-checked, so a frequency outside Low and High is stored as given.
        /// </summary>
        private readonly SounderPingFrequencys _Frequency;
        private readonly bool _Mixed;
        private readonly byte[] _Data;
        private readonly Fish[] _Fish;

        /// <summary>
        /// No argument is checked: data and fish may be null and numbers may be negative.
        /// </summary>
        public SounderPingEventArgs(int pingNumber, int depth, int maxAmplitude, int noiseFloor,
            int offset, int range, int samples, SounderPingFrequencys frequency, bool mixed,
            byte[] data, Fish[] fish)
            : base()
        {
            _PingNumber = pingNumber;
            _Depth = depth;
            _MaxAmplitude = maxAmplitude;
            _NoiseFloor = noiseFloor;
            _Offset = offset;
            _Range = range;
            _Samples = samples;
            _Frequency = frequency;
            _Mixed = mixed;
            _Data = data;
            _Fish = fish;
        }

        public int PingNumber { get { return _PingNumber; } }
        public int Depth { get { return _Depth; } }
        public int MaxAmplitude { get { return _MaxAmplitude; } }
        public int NoiseFloor { get { return _NoiseFloor; } }
        public int Offset { get { return _Offset; } }
        public int Range { get { return _Range; } }
        public int Samples { get { return _Samples; } }
        public SounderPingFrequencys Frequency { get { return _Frequency; } }
        public bool Mixed { get { return _Mixed; } }
        /// <summary>The raw echo samples, decoded from the ping's base64 data.</summary>
        public byte[] Data { get { return _Data; } }
        /// <summary>The fish list, or null when the ping reported none.</summary>
        public Fish[] Fish { get { return _Fish; } }
    }
}
