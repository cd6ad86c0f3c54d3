namespace ElleLix.HistClient.Database
{
    /// <summary>Tells that the tag list of a server must be fetched again from the connected server.</summary>
    public delegate void UpdateTagList(IServerInterface primaryServer, string connectedServer);
}
