namespace ElleLix.HistClient.Database.Interface
{
    /// <summary>Marks the SQL server class.</summary>
    public interface IServerBase
    {
    }
}
