using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// A tag (or, with IsExpression, an expression) of a historian.
    /// </summary>
    public class aaTag
    {
        private readonly IServerInterface m_server;

        /// <summary>
        /// Creates a tag of the given server; FillIn reads its details from the server.
        /// </summary>
        public aaTag(string tagName, IServerInterface server)
        {
            Name = tagName;
            m_server = server;
        }

        /// <summary>The tag name (or the expression text when IsExpression is set).</summary>
        public string Name { get; }

        /// <summary>The name that the tag's data is shown under (empty: the tag name).</summary>
        public string Alias { get; set; } = string.Empty;

        /// <summary>True when Name is an expression rather than a tag name.</summary>
        public bool IsExpression { get; set; }

        /// <summary>The tag's type; Analog until FillIn has read it.</summary>
        public aaTagType TypeAsTagType { get; private set; } = aaTagType.Analog;

        /// <summary>
        /// Reads the tag's row from its server and sets the type from it.
        /// </summary>
        public void FillIn()
        {
            DataView view = null;
            if (m_server is aaServer sqlServer)
            {
                view = sqlServer.CreateDataViewForWorker("SELECT TagName, TagType, Description FROM Tag WHERE TagName = @expression",
                    new List<SqlParameter> { new SqlParameter("@expression", Name) });
            }
            else if (m_server is aaHttpServer httpServer)
            {
                view = httpServer.GetTag(Name);
            }
            if (view != null && view.Count > 0 && !(view[0]["TagType"] is DBNull))
            {
                TypeAsTagType = (aaTagType)Convert.ToInt32(view[0]["TagType"]);
            }
        }
    }
}
