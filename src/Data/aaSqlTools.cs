using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// Helpers that build T-SQL text.
    /// </summary>
    public static class aaSqlTools
    {
        /// <summary>A T-SQL string literal of the value, inner quotes doubled.</summary>
        public static string SingleQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>The date and time as SQL Server reads it the same in every language setting (ISO 8601, unquoted).</summary>
        public static string DateTimeToString(DateTime value)
        {
            return value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>The quoted names of the tags (aaTag or string), separated by commas.</summary>
        public static string ListTagNames(ICollection tags)
        {
            return ListNames(tags);
        }

        /// <summary>The quoted source tag names of the tags (aaTag or string), separated by commas.</summary>
        public static string ListSourceTagNames(ArrayList tags)
        {
            return ListNames(tags);
        }

        /// <summary>The select-list item that shifts a UTC column by offset minutes, named alias.</summary>
        public static string UtcDateTimeColumn(int offset, string alias, string column)
        {
            return alias + "=DATEADD(mi, " + offset.ToString(CultureInfo.InvariantCulture) + ", " + column + ")";
        }

        /// <summary>
        /// The query of the annotations of the tags, less the ignored ones, in the period, for the public user
        /// (UserKey 0), all users, or the user with the given key.
        /// </summary>
        public static string GetAnnotationsQueryString(aaServer server, IEnumerable tags, IEnumerable ignoredTags,
            DateTime startTime, DateTime endTime, bool publicUser, bool allUsers, int userKey)
        {
            StringBuilder query = new StringBuilder("SELECT AnnotationKey, UserKey, UserName, TagName, DateCreated, Content, DateTime, Value FROM v_Annotation WHERE TagName IN (");
            query.Append(ListNames(tags)).Append(')');
            string ignored = ListNames(ignoredTags);
            if (ignored.Length > 0)
            {
                query.Append(" AND TagName NOT IN (").Append(ignored).Append(')');
            }
            query.Append(" AND DateTime >= ").Append(SingleQuote(DateTimeToString(startTime)))
                .Append(" AND DateTime <= ").Append(SingleQuote(DateTimeToString(endTime)));
            if (publicUser)
            {
                query.Append(" AND UserKey = 0");
            }
            else if (!allUsers)
            {
                query.Append(" AND UserKey = ").Append(userKey.ToString(CultureInfo.InvariantCulture));
            }
            return query.ToString();
        }

        private static string ListNames(IEnumerable tags)
        {
            if (tags == null)
            {
                return string.Empty;
            }
            return string.Join(",", tags.Cast<object>().Select(t => SingleQuote(t is aaTag tag ? tag.Name : t.ToString())));
        }
    }
}
