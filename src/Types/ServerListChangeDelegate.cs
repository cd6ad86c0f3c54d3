namespace ElleLix.HistClient.Database
{
    /// <summary>Handler of the server added, updated and removed events of a server list.</summary>
    public delegate void ServerListChangeDelegate(object sender, aaServerListChangeArgs e);
}
