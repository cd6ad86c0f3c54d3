namespace ElleLix.HistClient.Database
{
    /// <summary>A node of the group tree: a server or a group.</summary>
    public interface IGroup
    {
        /// <summary>The node's name.</summary>
        string Name { get; }

        /// <summary>The child groups of the node.</summary>
        IGroup[] GetGroups();
    }
}
