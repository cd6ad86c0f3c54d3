// Part of the historian stand-in (stubs/Historian): SQL over HTTP. POST <any path>?mode=open|query|nonquery|raw,
// body = SQL text, parameters = the query string's options named @..., Basic credentials = the SQL login; query
// answers the first result set with columns as a DataTable "Result" in XML with its schema, nonquery the rows
// affected (-1 when none is reported).
using System.Data;
using System.Globalization;
using System.Text;

namespace Historian;

public static class HttpSql
{
    public static HttpAnswer Answer(ISqlEngine engine, string mode, string authorization, string sql, Dictionary<string, object> parameters)
    {
        string login = string.Empty, password = string.Empty;
        if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim()));
            }
            catch (FormatException)
            {
                pair = string.Empty;
            }
            int colon = pair.IndexOf(':');
            login = colon < 0 ? pair : pair[..colon];
            password = colon < 0 ? string.Empty : pair[(colon + 1)..];
        }
        if (!engine.CheckLogin(login, password))
        {
            return HttpAnswer.Text(401, "Login failed for user '" + login + "'.");
        }
        SqlOutcome outcome;
        try
        {
            outcome = string.IsNullOrWhiteSpace(sql) ? new SqlOutcome()
                : engine.Execute(new SqlSession { Login = login }, sql, parameters);
        }
        catch (SqlErrorException e)
        {
            return HttpAnswer.Text(500, e.Message);
        }
        switch (mode)
        {
            case "query":
                return new HttpAnswer { ContentType = "application/xml; charset=utf-8", Body = TableXml(outcome.Items.OfType<SqlResultSet>().FirstOrDefault(r => r.Columns.Count > 0)) };
            case "nonquery":
                var counts = outcome.Items.OfType<SqlRowCount>().ToList();
                return HttpAnswer.Text(200, (counts.Count == 0 ? -1 : counts.Sum(c => c.Count)).ToString(CultureInfo.InvariantCulture));
            default:
                return new HttpAnswer();
        }
    }

    private static byte[] TableXml(SqlResultSet result)
    {
        using var table = new DataTable("Result");
        table.Locale = CultureInfo.InvariantCulture;
        if (result != null)
        {
            foreach (SqlColumn column in result.Columns)
            {
                Type type = column.Type switch
                {
                    SqlType.Int => typeof(int),
                    SqlType.SmallInt => typeof(short),
                    SqlType.Float => typeof(double),
                    SqlType.DateTime => typeof(DateTime),
                    SqlType.Bit => typeof(bool),
                    _ => typeof(string),
                };
                string name = column.Name;
                for (int i = 1; table.Columns.Contains(name); i++)
                {
                    name = column.Name + i.ToString(CultureInfo.InvariantCulture);
                }
                DataColumn added = table.Columns.Add(name, type);
                if (type == typeof(DateTime))
                {
                    added.DateTimeMode = DataSetDateTime.Unspecified;
                }
            }
            foreach (object[] row in result.Rows)
            {
                table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
            }
        }
        using var stream = new MemoryStream();
        table.WriteXml(stream, XmlWriteMode.WriteSchema);
        return stream.ToArray();
    }
}
