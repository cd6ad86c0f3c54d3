namespace ElleLix.HistClient.Database
{
    /// <summary>Questions a server asks the user through the server list.</summary>
    public enum aaUserNotification
    {
        IncompatibleVersion,
        MissingDatabaseObjects
    }
}
