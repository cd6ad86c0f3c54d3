using System;
using System.Collections;

namespace ElleLix.HistClient.Database
{
    /// <summary>A time zone of the machine, as a historian server names it.</summary>
    public class aaTimeZone
    {
        /// <summary>The registry key (under HKEY_LOCAL_MACHINE) of the time-zone information.</summary>
        public const string TimeZoneInformationRegistryPath = @"SYSTEM\CurrentControlSet\Control\TimeZoneInformation";

        private readonly TimeZoneInfo m_zone;

        internal aaTimeZone(TimeZoneInfo zone)
        {
            m_zone = zone;
        }

        /// <summary>
        /// Splits the period at each change of the UTC offset into ranges with their offset in minutes.
        /// UTC times give UTC ranges; other times are taken as this zone's wall-clock times.
        /// </summary>
        public ArrayList ConvertToRanges(DateTime start, DateTime end)
        {
            bool utc = start.Kind == DateTimeKind.Utc;
            DateTime from = ToUtc(start);
            DateTime to = ToUtc(end);
            ArrayList ranges = new ArrayList();
            DateTime rangeStart = start;
            TimeSpan offset = m_zone.GetUtcOffset(from);
            while (from < to)
            {
                DateTime next = from.AddDays(1) < to ? from.AddDays(1) : to;
                if (m_zone.GetUtcOffset(next) == offset)
                {
                    from = next;
                    continue;
                }
                DateTime low = from;
                while (next - low > TimeSpan.FromMinutes(1))
                {
                    DateTime middle = low.AddTicks((next - low).Ticks / 2);
                    if (m_zone.GetUtcOffset(middle) == offset)
                    {
                        low = middle;
                    }
                    else
                    {
                        next = middle;
                    }
                }
                DateTime wholeMinute = new DateTime(next.Ticks - next.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
                if (m_zone.GetUtcOffset(wholeMinute) != offset)
                {
                    next = wholeMinute;
                }
                if (next >= to)
                {
                    break;
                }
                ranges.Add(new aaTimeZoneRange((int)offset.TotalMinutes, rangeStart, utc ? next : DateTime.SpecifyKind(next + offset, start.Kind)));
                offset = m_zone.GetUtcOffset(next);
                rangeStart = utc ? next : DateTime.SpecifyKind(next + offset, start.Kind);
                from = next;
            }
            ranges.Add(new aaTimeZoneRange((int)offset.TotalMinutes, rangeStart, end));
            return ranges;
        }

        /// <summary>Converts a UTC time to this zone's time.</summary>
        public DateTime FromUtc(DateTime utc)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), m_zone);
        }

        private DateTime ToUtc(DateTime time)
        {
            if (time.Kind == DateTimeKind.Utc)
            {
                return time;
            }
            DateTime wallClock = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            return DateTime.SpecifyKind(wallClock - m_zone.GetUtcOffset(wallClock), DateTimeKind.Utc);
        }
    }
}
