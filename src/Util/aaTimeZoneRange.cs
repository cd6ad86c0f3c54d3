using System;

namespace ElleLix.HistClient.Database
{
    /// <summary>A period during which a time zone keeps one UTC offset.</summary>
    public class aaTimeZoneRange
    {
        public aaTimeZoneRange(int offset, DateTime start, DateTime end)
        {
            Offset = offset;
            Start = start;
            End = end;
        }

        /// <summary>The UTC offset in minutes (local = UTC + Offset).</summary>
        public int Offset { get; }

        public DateTime Start { get; }

        public DateTime End { get; }
    }
}
