namespace ElleLix.HistClient.Database
{
    /// <summary>Handler of the state change event of a server list.</summary>
    public delegate void ServerStateChangeDelegate(object sender, aaServerStateChangeArgs e);
}
