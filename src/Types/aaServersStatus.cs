namespace ElleLix.HistClient.Database
{
    /// <summary>Summary of the logon states of all servers of a list.</summary>
    public enum aaServersStatus
    {
        Empty,
        AllOff,
        AllOn,
        MajorityOff,
        MajorityOn
    }
}
