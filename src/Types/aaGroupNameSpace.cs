namespace ElleLix.HistClient.Database
{
    /// <summary>Public or private group namespace.</summary>
    public enum aaGroupNameSpace
    {
        PublicNameSpace,
        PrivateNameSpace
    }
}
