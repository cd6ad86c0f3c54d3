namespace ElleLix.HistClient.Database
{
    /// <summary>Asks the user a question on behalf of a server; returns true when the user agrees.</summary>
    public delegate bool NotifyUserDelegate(IServerInterface server, aaUserNotification notification, string message, ref object data);
}
