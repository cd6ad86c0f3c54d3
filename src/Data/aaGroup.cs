using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// A group of a SQL historian's public or private namespace.
    /// </summary>
    public class aaGroup : IGroup
    {
        private readonly aaServer m_server;
        private readonly int m_key;
        private readonly aaGroupNameSpace m_nameSpace;

        /// <summary>
        /// Creates the group from its namespace entry.
        /// </summary>
        public aaGroup(aaServer server, string name, int key, aaGroupNameSpace nameSpace, int parentNameKey, int userKey, int type)
        {
            m_server = server;
            Name = name;
            m_key = key;
            m_nameSpace = nameSpace;
        }

        /// <summary>The group name.</summary>
        public string Name { get; }

        /// <summary>
        /// The child groups of this group.
        /// </summary>
        public IGroup[] GetGroups()
        {
            List<IGroup> groups = new List<IGroup>();
            m_server.AppendGroups(groups, m_nameSpace, m_key);
            return groups.ToArray();
        }

        /// <summary>
        /// Counts the entries of the namespace whose parent key no entry has (0, the root, excepted).
        /// </summary>
        public static int CountMaroonedTags(aaServer server, aaGroupNameSpace nameSpace)
        {
            lock (server.ConnectionLock)
            {
                List<DataRowView> rows = server.GetNameSpaceNoLock(nameSpace).Cast<DataRowView>().ToList();
                HashSet<int> keys = new HashSet<int>(rows.Select(r => (int)r["PKey"]));
                return rows.Count(r => (int)r["ParentKey"] != 0 && !keys.Contains((int)r["ParentKey"]));
            }
        }
    }
}
