namespace ElleLix.HistClient.Database
{
    /// <summary>Version of stored history to retrieve; the names are sent to the historian as they are.</summary>
    public enum aaHistoryVersion
    {
        Latest,
        Original
    }
}
