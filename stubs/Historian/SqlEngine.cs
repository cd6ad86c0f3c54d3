// Stand-in for the historian's servers (its SQL Server database Runtime and its HTTP services), for tests
// and the example; not part of the library. This file: the statement engine (batches, session statements,
// procedures, cursors, scripts); SqlEngineSelect.cs answers the SELECT statements.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Historian;

/// <summary>Answers the statements the library sends, computed from the data and the statement's values.</summary>
public sealed partial class SqlEngine : ISqlEngine
{
    private const string Lit = @"N?'(?:[^']|'')*'";
    private const string TimeZoneRegistryPath = @"SYSTEM\CurrentControlSet\Control\TimeZoneInformation";
    private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline;
    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
    private readonly HistorianData m_data;
    private DateTime m_nowUtc;

    public SqlEngine(HistorianData data)
    {
        m_data = data;
        m_sources = CreateSources();
    }

    public bool CheckLogin(string login, string password) => m_data.FindLogin(login) is { Password: not null } user && password == user.Password;

    public SqlOutcome Execute(SqlSession session, string sql, IReadOnlyDictionary<string, object> parameters)
    {
        string text = Normalize(sql, parameters);
        var outcome = new SqlOutcome();
        lock (m_data.SyncRoot)
        {
            m_nowUtc = DateTime.UtcNow;
            Match m;
            // Only leading USE, SET ... ON/OFF and SET LANGUAGE statements are split off and run
            // one at a time. Everything after them is matched as a single statement, whereas SQL
            // Server runs any sequence of statements in a batch.
            while ((m = Regex.Match(text, @"^(USE \S+|SET \w+ (?:ON|OFF)|SET LANGUAGE " + Lit + ") (.+)$", Ci)).Success)
            {
                RunStatement(session, m.Groups[1].Value, outcome.Items);
                text = m.Groups[2].Value;
            }
            if (text.Length > 0)
            {
                RunStatement(session, text, outcome.Items);
            }
        }
        return outcome;
    }

    private void RunStatement(SqlSession session, string s, List<object> items)
    {
        Match m;
        if ((m = Regex.Match(s, @"^USE \[?(\w+)\]?$", Ci)).Success)
        {
            session.Database = m_data.Databases.Find(d => Cmp.Equals(d, m.Groups[1].Value))
                ?? throw Error(911, $"Database '{m.Groups[1].Value}' does not exist. Make sure that the name is entered correctly.");
        }
        else if ((m = Regex.Match(s, @"^SET QUOTED_IDENTIFIER (ON|OFF)$", Ci)).Success)
        {
            session.QuotedIdentifier = Cmp.Equals(m.Groups[1].Value, "ON");
        }
        else if ((m = Regex.Match(s, @"^SET LANGUAGE (" + Lit + ")$", Ci)).Success)
        {
            string name = Unquote(m.Groups[1].Value);
            session.Language = m_data.Languages.Find(l => Cmp.Equals(l.Name, name) || Cmp.Equals(l.Alias, name))?.Name
                ?? throw Error(2739, $"'{name}' is not an officially supported language.");
        }
        else if (Regex.IsMatch(s, @"^SET \w+ (ON|OFF)$", Ci))
        {
        }
        else if (Regex.IsMatch(s, @"^IF OBJECT_ID\('tempdb\.\.#aaAttributeData'\) IS NULL SELECT .+ INTO #aaAttributeData FROM Tag$", Ci))
        {
            if (!session.State.ContainsKey("#aaAttributeData"))
            {
                RequireObject("faaGetHierarchicalAttributeNames");
                session.State["#aaAttributeData"] = true;
                items.Add(new SqlRowCount(m_data.Tags.Count));
            }
        }
        else if ((m = Regex.Match(s, @"^DECLARE @standardName nvarchar\(128\) EXEC master\.\.xp_regread 'HKEY_LOCAL_MACHINE', '([^']*)', 'StandardName', @standardName OUTPUT IF .+ ELSE \(SELECT RegistryName FROM (\w+)\.dbo\.TimeZone WHERE TimeZone=@standardName\)$", Ci)).Success)
        {
            // The registry's StandardName is the zone's standard name (not an @tzres.dll reference): the ELSE branch.
            string standardName = Cmp.Equals(m.Groups[1].Value, TimeZoneRegistryPath) ? m_data.TimeZone.StandardName : null;
            items.Add(Select(session, $"SELECT RegistryName FROM {m.Groups[2].Value}.dbo.TimeZone WHERE TimeZone={SqlLiteral(standardName)}"));
        }
        else if ((m = Regex.Match(s, @"^CREATE TABLE (#\w+) ?\(.+?\) INSERT INTO \1 EXEC(?:UTE)? ([\w\.\[\]]+) SELECT \* FROM \1$", Ci)).Success)
        {
            var inner = new List<object>();
            RunProcedure(session, m.Groups[2].Value, new Dictionary<string, object>(Cmp), new List<object>(), inner);
            SqlResultSet result = inner.OfType<SqlResultSet>().First();
            items.Add(new SqlRowCount(result.Rows.Count));
            items.Add(result);
        }
        else if ((m = Regex.Match(s, @"^DECLARE (\w+) CURSOR (?:\w+ )*FOR (.+)$", Ci)).Success)
        {
            if (session.State.ContainsKey("CURSOR " + m.Groups[1].Value))
            {
                throw Error(16915, $"A cursor with the name '{m.Groups[1].Value}' already exists.");
            }
            session.State["CURSOR " + m.Groups[1].Value] = new Cursor { Query = m.Groups[2].Value };
        }
        else if ((m = Regex.Match(s, @"^(OPEN|CLOSE|DEALLOCATE) (?:GLOBAL )?(\w+)$", Ci)).Success)
        {
            string key = "CURSOR " + m.Groups[2].Value;
            if (!session.State.TryGetValue(key, out object state))
            {
                throw Error(16916, $"A cursor with the name '{m.Groups[2].Value}' does not exist.");
            }
            var cursor = (Cursor)state;
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "OPEN":
                    if (cursor.Result != null)
                    {
                        throw Error(16905, "The cursor is already open.");
                    }
                    cursor.Result = Select(session, cursor.Query);
                    break;
                case "CLOSE":
                    if (cursor.Result == null)
                    {
                        throw Error(16917, "Cursor is not open.");
                    }
                    cursor.Result = null;
                    break;
                default:
                    session.State.Remove(key);
                    break;
            }
        }
        else if ((m = Regex.Match(s, @"^GRANT .+ ON (?:OBJECT::)?([\w\.\[\]]+) TO .+$", Ci)).Success)
        {
            // GRANT only checks that the object exists and records no permission, whereas SQL
            // Server stores the grant.
            RequireObject(ObjectName(m.Groups[1].Value));
        }
        else if ((m = Regex.Match(s, @"^IF NOT EXISTS ?\((SELECT .+?)\) INSERT INTO ([\w\.\[\]]+) ?\(([^()]+)\) VALUES ?\((.+)\)$", Ci)).Success)
        {
            if (Select(session, m.Groups[1].Value).Rows.Count == 0)
            {
                if (!Cmp.Equals(ObjectName(m.Groups[2].Value), "SystemParameter"))
                {
                    throw Error(50000, $"The stand-in does not answer INSERT INTO '{m.Groups[2].Value}'.");
                }
                RequireSchemaRight(session, "INSERT", "SystemParameter");
                Dictionary<string, string> row = m.Groups[3].Value.Split(',').Select(c => c.Trim(' ', '[', ']'))
                    .Zip(SplitTop(m.Groups[4].Value, ",").Select(v => Convert.ToString(Constant(v.Trim()), CultureInfo.InvariantCulture)))
                    .ToDictionary(p => p.First, p => p.Second, Cmp);
                m_data.SystemParameters[row["Name"]] = row["Value"];
                items.Add(new SqlRowCount(1));
            }
        }
        else if (Regex.IsMatch(s, @"^(CREATE|ALTER|DROP|IF|EXEC ?\(|EXECUTE ?\()", Ci)
            && Regex.IsMatch(s, @"\b(CREATE|ALTER|DROP) (?:OR ALTER )?(PROCEDURE|PROC|FUNCTION|VIEW|TRIGGER|TABLE) ", Ci))
        {
            Match change = Regex.Matches(s, @"\b(CREATE|ALTER|DROP) (?:OR ALTER )?(PROC(?:EDURE)?|FUNCTION|VIEW|TRIGGER|TABLE) (?:IF EXISTS )?([\w\.\[\]#]+)", Ci)
                .FirstOrDefault(c => !c.Groups[3].Value.StartsWith('#'));
            if (change != null && m_data.FindLogin(session.Login)?.CanChangeSchema != true)
            {
                string verb = change.Groups[1].Value.ToUpperInvariant(), type = Regex.Replace(change.Groups[2].Value.ToUpperInvariant(), "^PROC$", "PROCEDURE");
                throw verb == "CREATE" ? Error(262, $"CREATE {type} permission denied in database '{session.Database}'.")
                    : Error(verb == "DROP" ? 3701 : 15151, $"Cannot {verb.ToLowerInvariant()} the {type.ToLowerInvariant()} '{ObjectName(change.Groups[3].Value)}', because it does not exist or you do not have permission.");
            }
            // A script batch: DROP removes its object, CREATE / ALTER adds it (the body is not kept).
            foreach (Match d in Regex.Matches(s, @"\bDROP (?:PROCEDURE|PROC|FUNCTION|VIEW|TRIGGER|TABLE) (?:IF EXISTS )?([\w\.\[\]]+)", Ci))
            {
                // A DROP of an object that does not exist passes silently here, while SQL Server
                // raises error 3701 unless IF EXISTS is given. Likewise, a CREATE of an existing
                // object raises error 2714 in SQL Server but not here.
                m_data.RemoveObject(ObjectName(d.Groups[1].Value));
            }
            foreach (Match c in Regex.Matches(s, @"\b(?:CREATE|ALTER)(?: OR ALTER)? (?:PROCEDURE|PROC|FUNCTION|VIEW|TRIGGER|TABLE) ([\w\.\[\]]+)", Ci))
            {
                if (!c.Groups[1].Value.StartsWith('#'))
                {
                    m_data.AddObject(ObjectName(c.Groups[1].Value));
                }
            }
        }
        else if ((m = Regex.Match(s, @"^UPDATE ([\w\.\[\]]+) SET Value ?= ?(" + Lit + ") WHERE Name ?= ?(" + Lit + ")$", Ci)).Success)
        {
            string table = ObjectName(m.Groups[1].Value);
            Dictionary<string, string> parameters = Cmp.Equals(table, "SystemParameter") ? m_data.SystemParameters
                : Cmp.Equals(table, "RuntimeParameter") ? m_data.RuntimeParameters : throw Error(208, $"Invalid object name '{m.Groups[1].Value}'.");
            RequireRuntimeObject(session, null, table, m.Groups[1].Value);
            if (parameters == m_data.SystemParameters)
            {
                RequireSchemaRight(session, "UPDATE", table);
            }
            string name = Unquote(m.Groups[3].Value);
            bool found = parameters.ContainsKey(name);
            if (found)
            {
                parameters[name] = Unquote(m.Groups[2].Value);
            }
            items.Add(new SqlRowCount(found ? 1 : 0));
        }
        else if ((m = Regex.Match(s, @"^(?:DECLARE @(\w+) int )?EXEC(?:UTE)? (?:@\w+ ?= ?)?([\w\.\[\]]+)(?: (.*?))?(?: SELECT (\w+) ?= ?@(\w+))?$", Ci)).Success)
        {
            var named = new Dictionary<string, object>(Cmp);
            var positional = new List<object>();
            foreach (string arg in m.Groups[3].Success ? SplitTop(m.Groups[3].Value, ",") : new List<string>())
            {
                Match a = Regex.Match(arg.Trim(), @"^@(\w+) ?= ?(.+)$", Ci);
                if (a.Success)
                {
                    named[a.Groups[1].Value] = Constant(a.Groups[2].Value);
                }
                else
                {
                    positional.Add(Constant(arg.Trim()));
                }
            }
            int returned = RunProcedure(session, m.Groups[2].Value, named, positional, items);
            if (m.Groups[4].Success)
            {
                var result = new SqlResultSet();
                result.Columns.Add(new SqlColumn(m.Groups[4].Value, SqlType.Int));
                result.Rows.Add(new object[] { returned });
                items.Add(result);
            }
        }
        else if (Regex.IsMatch(s, @"^SELECT ", Ci))
        {
            items.Add(Select(session, s));
        }
        else
        {
            Match word = Regex.Match(s, @"^\S+");
            throw Error(102, $"Incorrect syntax near '{word.Value}'.");
        }
    }

    /// <summary>Runs a stored procedure; returns its return value.</summary>
    private int RunProcedure(SqlSession session, string procedure, Dictionary<string, object> named, List<object> positional, List<object> items)
    {
        string name = ObjectName(procedure);
        // The procedure is found by the last part of its name only, so database and schema
        // prefixes are dropped, whereas SQL Server resolves them.
        if (m_data.ObjectId(name) == null)
        {
            throw Error(2812, $"Could not find stored procedure '{procedure}'.");
        }
        int userKey = m_data.UserKeyOf(session.Login);
        SqlResultSet result;
        switch (name.ToLowerInvariant())
        {
            case "aagethistorianpartners":
                result = NewResult("PartnerName:s");
                m_data.SystemParameters.TryGetValue("HistorianPartner", out string partner);
                if (!string.IsNullOrEmpty(partner))
                {
                    result.Rows.Add(new object[] { partner });
                }
                break;
            case "aagetunitdimensioncolor":
                result = NewResult("Unit:s,Dimension:s,Color:i");
                foreach (EngineeringUnit unit in m_data.EngineeringUnits)
                {
                    Dimension dimension = m_data.Dimensions.Find(d => Cmp.Equals(d.Name, unit.Dimension));
                    result.Rows.Add(new object[] { unit.Unit, unit.Dimension, dimension?.Color });
                }
                break;
            case "aaengineeringunitselectsamedimension":
                result = NewResult("EUKey:i,Unit:s");
                EngineeringUnit of = m_data.FindUnit(Convert.ToString(positional.Count > 0 ? positional[0] : named.GetValueOrDefault("Unit"), CultureInfo.InvariantCulture));
                foreach (EngineeringUnit unit in m_data.EngineeringUnits.Where(u => of != null && Cmp.Equals(u.Dimension, of.Dimension)))
                {
                    result.Rows.Add(new object[] { unit.EUKey, unit.Unit });
                }
                break;
            case "ww_publicnsselect":
            case "ww_privatensselect":
                result = NewResult("Type:i,Name:s,PKey:i,ParentKey:i");
                bool isPublic = name.Equals("ww_PublicNSSelect", StringComparison.OrdinalIgnoreCase);
                foreach (NamespaceEntry entry in isPublic ? m_data.PublicNamespace : m_data.PrivateNamespace.Where(e => e.UserKey == userKey))
                {
                    result.Rows.Add(new object[] { entry.Type, entry.Name, entry.PKey, entry.ParentKey });
                }
                break;
            case "aaannotationinsert":
                var annotation = new Annotation
                {
                    AnnotationKey = m_data.Annotations.Select(a => a.AnnotationKey).DefaultIfEmpty().Max() + 1,
                    UserKey = named.TryGetValue("UserKey", out object key) ? Convert.ToInt32(key, CultureInfo.InvariantCulture) : userKey,
                    UserName = m_data.FindUser(userKey)?.UserName ?? session.Login,
                    DateCreated = m_data.LocalNow
                };
                SetAnnotation(annotation, named);
                m_data.Annotations.Add(annotation);
                return annotation.AnnotationKey;
            case "aaannotationupdate":
                int updateUser = named.TryGetValue("UserKey", out object u) ? Convert.ToInt32(u, CultureInfo.InvariantCulture) : userKey;
                List<Annotation> matching = m_data.Annotations.FindAll(a => a.AnnotationKey == ArgInt(named, "AnnotationKey") && a.UserKey == updateUser);
                matching.ForEach(a => SetAnnotation(a, named));
                items.Add(new SqlRowCount(matching.Count));
                return 0;
            case "aaannotationdelete":
                int removed = m_data.Annotations.RemoveAll(a => a.AnnotationKey == ArgInt(named, "AnnotationKey") && (a.UserKey == 0 || a.UserKey == userKey));
                items.Add(new SqlRowCount(removed));
                return 0;
            default:
                throw Error(50000, $"The stand-in does not answer the procedure '{procedure}'.");
        }
        items.Add(result);
        return 0;
    }

    private void SetAnnotation(Annotation annotation, Dictionary<string, object> named)
    {
        string tagName = Convert.ToString(named.GetValueOrDefault("TagName"), CultureInfo.InvariantCulture);
        annotation.TagName = m_data.FindTag(tagName)?.TagName ?? throw Error(50000, $"Tag '{tagName}' does not exist.");
        annotation.Content = Convert.ToString(named.GetValueOrDefault("Content"), CultureInfo.InvariantCulture);
        annotation.DateTime = ParseDate(Convert.ToString(named.GetValueOrDefault("DateTime"), CultureInfo.InvariantCulture));
        annotation.Value = named.TryGetValue("Value", out object value) && value != null ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
    }

    private static int ArgInt(Dictionary<string, object> named, string name) =>
        named.TryGetValue(name, out object value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : throw Error(201, $"Procedure expects parameter '@{name}', which was not supplied.");

    private void RequireObject(string name)
    {
        if (m_data.ObjectId(name) == null)
        {
            throw Error(208, $"Invalid object name '{name}'.");
        }
    }

    /// <summary>Error 229 unless the session's user may change the schema (SystemParameter).</summary>
    private void RequireSchemaRight(SqlSession session, string permission, string table)
    {
        if (m_data.FindLogin(session.Login)?.CanChangeSchema != true)
        {
            throw Error(229, $"The {permission} permission was denied on the object '{table}', database 'Runtime', schema 'dbo'.");
        }
    }

    /// <summary>Collapses whitespace and drops comments outside string literals; puts the parameters' values in
    /// place of their names (sp_executesql).</summary>
    private static string Normalize(string sql, IReadOnlyDictionary<string, object> parameters)
    {
        var sb = new StringBuilder(sql.Length);
        bool space = false;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i + 1 < sql.Length && sql[i + 1] != '\n')
                {
                    i++;
                }
                space = true;
                continue;
            }
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                // Block comments do not nest here, and an unclosed one swallows the rest of the
                // text. SQL Server nests block comments and reports a missing end comment mark.
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                space = true;
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                space = true;
                continue;
            }
            if (space && sb.Length > 0)
            {
                sb.Append(' ');
            }
            space = false;
            if (c == '\'')
            {
                int j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 >= sql.Length || sql[j + 1] != '\'')))
                {
                    j += sql[j] == '\'' ? 2 : 1;
                }
                // An unclosed string literal runs to the end of the text here, while SQL Server
                // reports an unclosed quotation mark.
                j = Math.Min(j, sql.Length - 1);
                sb.Append(sql, i, j - i + 1);
                i = j;
                continue;
            }
            if (c == '@' && parameters != null && parameters.Count > 0)
            {
                Match name = Regex.Match(sql.Substring(i), @"^@\w+");
                string key = parameters.Keys.FirstOrDefault(k => Cmp.Equals(k, name.Value));
                if (key != null)
                {
                    // The parameter's value is spliced into the text as a literal, so its type
                    // comes from SqlLiteral. sp_executesql in SQL Server binds it as a typed
                    // parameter instead.
                    sb.Append(SqlLiteral(parameters[key]));
                    i += name.Length - 1;
                    continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString().TrimEnd(';', ' ');
    }

    private static string SqlLiteral(object value) => value switch
    {
        null or DBNull => "NULL",
        string text => "N'" + text.Replace("'", "''") + "'",
        DateTime time => "'" + time.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'",
        bool flag => flag ? "1" : "0",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => "N'" + value.ToString().Replace("'", "''") + "'"
    };

    private static string Unquote(string literal)
    {
        string text = literal.StartsWith('N') || literal.StartsWith('n') ? literal.Substring(1) : literal;
        return text.Substring(1, text.Length - 2).Replace("''", "'");
    }

    /// <summary>A literal, number or NULL as its value (string, int, double, null).</summary>
    private static object Constant(string token)
    {
        if (Regex.IsMatch(token, "^" + Lit + "$", Ci))
        {
            return Unquote(token);
        }
        if (Cmp.Equals(token, "NULL"))
        {
            return null;
        }
        if (token.StartsWith('@'))
        {
            throw Error(137, $"Must declare the scalar variable \"{token}\".");
        }
        if (int.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i))
        {
            return i;
        }
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
        {
            return d;
        }
        throw Error(102, $"Incorrect syntax near '{token}'.");
    }

    /// <summary>
    /// Dates are parsed by .NET's invariant-culture rules, not by SQL Server's conversion rules,
    /// which also depend on the session's language and DATEFORMAT.
    /// </summary>
    private static DateTime ParseDate(string text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime value) ? value
            : throw Error(241, "Conversion failed when converting date and/or time from character string.");

    /// <summary>The object's own name: schema, database and brackets removed.</summary>
    private static string ObjectName(string name) => name.Split('.').Last().Trim('[', ']');

    /// <summary>Splits at a separator outside parentheses and string literals.</summary>
    private static List<string> SplitTop(string s, string separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'')
            {
                i = s.IndexOf('\'', i + 1);
                while (i >= 0 && i + 1 < s.Length && s[i + 1] == '\'')
                {
                    i = s.IndexOf('\'', i + 2);
                }
                if (i < 0)
                {
                    break;
                }
            }
            else if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
            }
            else if (depth == 0 && string.Compare(s, i, separator, 0, separator.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                parts.Add(s.Substring(start, i - start));
                start = i + separator.Length;
                i = start - 1;
            }
        }
        parts.Add(s.Substring(start));
        return parts;
    }

    /// <summary>A result set with columns "Name:t" (t = i int, h smallint, s nvarchar, f float, d datetime, b bit).</summary>
    private static SqlResultSet NewResult(string columns)
    {
        var result = new SqlResultSet();
        result.Columns.AddRange(ParseColumns(columns));
        return result;
    }

    private static IEnumerable<SqlColumn> ParseColumns(string columns) => columns.Split(',').Select(c => c.Split(':')).Select(c => new SqlColumn(c[0], c[1] switch
    {
        "i" => SqlType.Int,
        "h" => SqlType.SmallInt,
        "f" => SqlType.Float,
        "d" => SqlType.DateTime,
        "b" => SqlType.Bit,
        _ => SqlType.NVarChar
    }));

    /// <summary>
    /// Every error gets severity 16 here, whereas SQL Server gives some of these numbers another
    /// level, such as 15 for the syntax error 102 and for error 137.
    /// </summary>
    private static SqlErrorException Error(int number, string message) => new SqlErrorException(number, message);

    private sealed class Cursor
    {
        public string Query { get; set; }
        public SqlResultSet Result { get; set; }
    }
}
