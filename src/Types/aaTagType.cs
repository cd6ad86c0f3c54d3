namespace ElleLix.HistClient.Database
{
    /// <summary>Tag type (the historian's TagType codes).</summary>
    public enum aaTagType
    {
        Total = 0,
        Analog = 1,
        Discrete = 2,
        String = 3,
        DiscreteDerived = 4,
        Event = 5,
        Snapshot = 6,
        AnalogSummary = 7
    }
}
