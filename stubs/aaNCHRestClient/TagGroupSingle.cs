// Stand-in for the historian's generated REST client (not to be had here): one tag group chosen by key
// (TagGroups('id')), with its child groups and tags as navigation queries.
using Microsoft.OData.Client;

namespace aaNCHRestClient.v2
{
    /// <summary>
    /// One tag group, addressed by its key.
    /// </summary>
    public class TagGroupSingle
    {
        private readonly DataServiceContext context;
        private readonly string path;

        internal TagGroupSingle(DataServiceContext context, string path)
        {
            this.context = context;
            this.path = path;
        }

        /// <summary>
        /// The child groups of the group.
        /// </summary>
        public DataServiceQuery<TagGroup> Groups => context.CreateQuery<TagGroup>(path + "/Groups");

        /// <summary>
        /// The tags of the group.
        /// </summary>
        public DataServiceQuery<Tag> Tags => context.CreateQuery<Tag>(path + "/Tags");
    }

    /// <summary>
    /// Key access on the entity sets.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// The tag group with the key <paramref name="groupID"/>.
        /// </summary>
        public static TagGroupSingle ByKey(this DataServiceQuery<TagGroup> source, string groupID)
        {
            string key = System.Uri.EscapeDataString(groupID.Replace("'", "''"));
            return new TagGroupSingle(source.Context, source.ResourcePath + "('" + key + "')");
        }
    }
}
