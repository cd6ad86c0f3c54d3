using System;
using System.Collections.ObjectModel;

namespace ElleLix.HistClient.Database
{
    /// <summary>The time zones of the machine.</summary>
    public class aaTimeZoneList
    {
        private readonly ReadOnlyCollection<TimeZoneInfo> m_zones = TimeZoneInfo.GetSystemTimeZones();

        /// <summary>
        /// The time zone with that id or standard name ("UTC" and "Universal Coordinated Time" give UTC),
        /// or null when the machine has none.
        /// </summary>
        public aaTimeZone GetTimeZoneByRegistryName(string registryName)
        {
            if (string.Equals(registryName, "UTC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(registryName, "Universal Coordinated Time", StringComparison.OrdinalIgnoreCase))
            {
                return new aaTimeZone(TimeZoneInfo.Utc);
            }
            foreach (TimeZoneInfo zone in m_zones)
            {
                if (string.Equals(zone.Id, registryName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(zone.StandardName, registryName, StringComparison.OrdinalIgnoreCase))
                {
                    return new aaTimeZone(zone);
                }
            }
            return null;
        }
    }
}
