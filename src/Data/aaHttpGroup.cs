using System.Collections.Generic;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// A tag group of a REST historian.
    /// </summary>
    public class aaHttpGroup : IGroup
    {
        private readonly aaHttpServer m_server;

        /// <summary>
        /// Creates the group from its tag group id.
        /// </summary>
        public aaHttpGroup(aaHttpServer server, string name, string groupId, string parentId)
        {
            m_server = server;
            Name = name;
            Key = groupId;
        }

        /// <summary>The group id.</summary>
        public string Key { get; }

        /// <summary>The group name.</summary>
        public string Name { get; }

        /// <summary>
        /// The child groups of this group.
        /// </summary>
        public IGroup[] GetGroups()
        {
            List<IGroup> groups = new List<IGroup>();
            m_server.AppendGroups(groups, Key);
            return groups.ToArray();
        }
    }
}
