// Stand-in for the historian's servers (its SQL Server database Runtime and its HTTP services), for tests
// and the example; not part of the library. This file: SELECT over the data's tables and views (one table or one
// of the joins the library sends), with WHERE (AND-ed comparisons, IN, NOT IN), TOP, DISTINCT, ORDER BY, UNION,
// COUNT, and the History table answered by Retrieval.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Historian;

public sealed partial class SqlEngine
{
    /// <summary>
    /// WHERE is read only as a chain of comparisons and IN or NOT IN lists joined by AND. OR, NOT,
    /// parentheses, LIKE, BETWEEN and IS NULL, which SQL Server accepts, fail here with error 102.
    /// </summary>
    private static readonly Regex Condition = new Regex(@"\G ?(?:AND )?(?<l>" + Lit + @"|[\w\.\[\]@]+) ?(?:(?<op>>=|<=|<>|!=|=|<|>) ?(?<r>" + Lit
        + @"|-?\d+(?:\.\d+)?(?:E[+-]?\d+)?|[\w\.\[\]@]+)|(?<op>NOT IN|IN) ?\((?<list>(?:[^()']|'(?:[^']|'')*')*)\))", Ci);
    private readonly Dictionary<string, Source> m_sources;

    private Dictionary<string, Source> CreateSources()
    {
        var sources = new Dictionary<string, Source>(Cmp);
        void Add(string key, string columns, Func<IEnumerable<object[]>> rows, bool master = false) =>
            sources[key] = new Source { Master = master, Columns = ParseColumns(columns).ToList(), Rows = rows };
        Add("syslanguages", "langid:i,lcid:i,name:s,alias:s", () => m_data.Languages.Select(l => new object[] { l.LangId, l.Lcid, l.Name, l.Alias }), true);
        Add("sysdatabases", "name:s,dbid:i", () => m_data.Databases.Select((d, i) => new object[] { d, i + 1 }), true);
        Add("SystemParameter", "Name:s,Value:s", () => m_data.SystemParameters.Select(p => new object[] { p.Key, p.Value }));
        Add("RuntimeParameter", "Name:s,Value:s", () => m_data.RuntimeParameters.Select(p => new object[] { p.Key, p.Value }));
        Add("Tag", "TagName:s,TagType:i,Description:s", () => m_data.Tags.Select(t => new object[] { t.TagName, t.TagType, t.Description }));
        Add("Context", "ContextKey:i,Description:s", () => m_data.Contexts.Select(c => new object[] { c.ContextKey, c.Description }));
        Add("IOServer", "Name:s,ComputerName:s", () => m_data.IOServers.Select(c => new object[] { c.Name, c.ComputerName }));
        Add("StorageNode", "Name:s,ComputerName:s", () => m_data.StorageNodes.Select(c => new object[] { c.Name, c.ComputerName }));
        Add("EngineeringUnit", "EUKey:i,Unit:s", () => m_data.EngineeringUnits.Select(u => new object[] { u.EUKey, u.Unit }));
        Add("TimeZone", "TimeZone:s,RegistryName:s", () => new[] { new object[] { m_data.TimeZone.StandardName, m_data.TimeZone.RegistryName } });
        Add("Events", "User_Name:s,User_Account:s,Verifier_Name:s,Verifier_Account:s,Alarm_DurationMs:i,Alarm_UnAckDurationMs:i,"
            + "Alarm_OriginationTime:d,Alarm_InAlarm:b,Alarm_Condition:s,Alarm_LimitString:s,Comment:s,Type:s,Severity:i,IsAlarm:b,Alarm_Type:s,"
            + "Priority:i,Alarm_ID:s,EventTimeUtc:d,Source_ProcessVariable:s,Provider_NodeName:s,ValueString:s,PreviousValueString:s,Namespace:s",
            () => m_data.Events.OrderBy(e => e.EventTimeUtc).Select(e => new object[]
            {
                e.User_Name, e.User_Account, e.Verifier_Name, e.Verifier_Account, e.Alarm_DurationMs, e.Alarm_UnAckDurationMs,
                e.Alarm_OriginationTime, e.Alarm_InAlarm, e.Alarm_Condition, e.Alarm_LimitString, e.Comment, e.Type, e.Severity, e.IsAlarm,
                e.Alarm_Type, e.Priority, e.Alarm_ID, e.EventTimeUtc, e.Source_ProcessVariable, e.Provider_NodeName, e.ValueString,
                e.PreviousValueString, e.Namespace ?? string.Empty
            }));
        Add("v_Annotation", "AnnotationKey:i,UserKey:i,UserName:s,TagName:s,DateCreated:d,Content:s,DateTime:d,Value:f", () => m_data.Annotations
            .Select(a => new object[] { a.AnnotationKey, a.UserKey, a.UserName, a.TagName, a.DateCreated, a.Content, a.DateTime, a.Value }));
        Add("AnalogTag,EngineeringUnit,Limit,LimitName", "TagName:s,Name:s,Value:f,Unit:s,LimitType:i,Checked:b,ContextKey:i",
            () => from l in m_data.Limits
                  let t = m_data.FindTag(l.TagName)
                  where t != null && t.TagType == 1 && m_data.FindUnit(t.Unit) != null
                  select new object[] { t.TagName, l.LimitName, l.Value, t.Unit, l.LimitType, l.Checked, l.ContextKey });
        Add("SnapshotTag,Tag", "TagName:s,HierarchicalName:s,Description:s,TagType:i,EventTagName:s",
            () => from s in m_data.SnapshotTags
                  let t = m_data.FindTag(s.TagName)
                  where t != null
                  select new object[] { t.TagName, t.HierarchicalName, t.Description, t.TagType, s.EventTagName });
        Add("SummaryData,SummaryHistory,SummaryOperation,SummaryTagList", "SummaryDate:d,TagName:s,Value:f,SumDateCalcType:s,Frequency:s,SourceType:s,SumDateDuration:i",
            () => m_data.Summaries.Select(r => new object[] { r.SummaryDate, r.TagName, r.Value, r.CalcType, r.Frequency, r.SourceType, r.Duration }));
        Add("History", "DateTime:d,TagName:s,Value:f,vValue:s,OPCQuality:i,QualityDetail:i,Quality:i,Unit:s", null);
        return sources;
    }

    private SqlResultSet Select(SqlSession session, string text)
    {
        List<string> parts = SplitTop(text, " UNION ");
        SqlResultSet result = SelectOne(session, parts[0].Trim());
        foreach (string part in parts.Skip(1))
        {
            SqlResultSet next = SelectOne(session, part.Trim());
            if (next.Columns.Count != result.Columns.Count)
            {
                throw Error(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
            }
            result.Rows.AddRange(next.Rows);
        }
        if (parts.Count > 1)
        {
            Distinct(result.Rows);
        }
        return result;
    }

    private SqlResultSet SelectOne(SqlSession session, string text)
    {
        Match head = Regex.Match(text, @"^SELECT (?:TOP \(?(\d+)\)? )?(DISTINCT )?(.+)$", Ci);
        if (!head.Success)
        {
            throw Error(102, $"Incorrect syntax near '{text}'.");
        }
        string rest = head.Groups[3].Value;
        int from = FindTop(rest, " FROM "), where = FindTop(rest, " WHERE "), order = FindTop(rest, " ORDER BY ");
        int itemsEnd = from >= 0 ? from : where >= 0 ? where : order >= 0 ? order : rest.Length;
        int whereEnd = order >= 0 ? order : rest.Length;
        List<Cond> conditions = where >= 0 ? ParseWhere(rest.Substring(where + 7, whereEnd - where - 7)) : new List<Cond>();
        Source source = new Source { Columns = new List<SqlColumn>() };
        List<object[]> rows = new List<object[]> { Array.Empty<object>() };
        if (from >= 0)
        {
            source = OpenSource(session, rest.Substring(from + 6, (where >= 0 ? where : whereEnd) - from - 6));
            rows = source.Rows == null ? HistoryRows(conditions) : source.Rows().ToList();
        }
        var index = new Dictionary<string, int>(Cmp);
        for (int i = 0; i < source.Columns.Count; i++)
        {
            index[source.Columns[i].Name] = i;
        }
        if (source.Rows != null || from < 0)
        {
            rows = rows.Where(r => conditions.All(c => Test(c, r, index))).ToList();
        }
        var result = new SqlResultSet();
        var expressions = new List<Expr>();
        foreach (string item in SplitTop(rest.Substring(0, itemsEnd), ",").Select(i => i.Trim()))
        {
            if (item == "*")
            {
                foreach (SqlColumn column in source.Columns)
                {
                    result.Columns.Add(column);
                    int i = index[column.Name];
                    expressions.Add(new Expr(column.Type, r => r[i]));
                }
                continue;
            }
            Match alias = Regex.Match(item, @"^\[?(\w+)\]? ?= ?(.+)$", Ci);
            Match asAlias = Regex.Match(item, @"^(.+) AS \[?(\w+)\]?$", Ci);
            string expression = alias.Success ? alias.Groups[2].Value : asAlias.Success ? asAlias.Groups[1].Value : item;
            string name = alias.Success ? alias.Groups[1].Value : asAlias.Success ? asAlias.Groups[2].Value
                : Regex.IsMatch(item, @"^[A-Za-z_\[][\w\.\[\]]*$") ? ObjectName(item) : string.Empty;
            Expr expr = Compile(session, expression, index, source.Columns);
            expressions.Add(expr);
            result.Columns.Add(new SqlColumn(name, expr.Type));
        }
        var projected = new List<(object[] Source, object[] Row)>();
        if (expressions.Any(e => e.Aggregate != null))
        {
            // When an aggregate is in the list, every other item takes the first row's value, or
            // NULL when there are no rows; SQL Server instead rejects such a SELECT without GROUP
            // BY with error 8120.
            projected.Add((null, expressions.Select(e => e.Aggregate != null ? e.Aggregate(rows) : rows.Count > 0 ? e.Eval(rows[0]) : null).ToArray()));
        }
        else
        {
            projected.AddRange(rows.Select(r => (r, expressions.Select(e => e.Eval(r)).ToArray())));
        }
        if (order >= 0)
        {
            // Only one ORDER BY column, given by name, is read; SQL Server also takes several
            // columns, expressions and column positions.
            Match by = Regex.Match(rest.Substring(order + 10), @"^([\w\.\[\]]+)(?: (ASC|DESC))?$", Ci);
            string column = by.Success ? ObjectName(by.Groups[1].Value) : throw Error(102, $"Incorrect syntax near '{rest.Substring(order + 10)}'.");
            int output = result.Columns.FindIndex(c => Cmp.Equals(c.Name, column));
            Func<(object[] Source, object[] Row), object> key = output >= 0 ? p => p.Row[output]
                : index.TryGetValue(column, out int input) ? p => p.Source[input] : throw Error(207, $"Invalid column name '{column}'.");
            projected.Sort((a, b) => (CompareValues(key(a), key(b)) ?? (key(a) == null ? (key(b) == null ? 0 : -1) : 1))
                * (by.Groups[2].Success && Cmp.Equals(by.Groups[2].Value, "DESC") ? -1 : 1));
        }
        result.Rows.AddRange(projected.Select(p => p.Row));
        if (head.Groups[2].Success)
        {
            Distinct(result.Rows);
        }
        if (head.Groups[1].Success && result.Rows.Count > int.Parse(head.Groups[1].Value, CultureInfo.InvariantCulture))
        {
            int top = int.Parse(head.Groups[1].Value, CultureInfo.InvariantCulture);
            result.Rows.RemoveRange(top, result.Rows.Count - top);
        }
        return result;
    }

    /// <summary>The table, view or join a FROM clause names; the History table has no Rows (see HistoryRows).</summary>
    private Source OpenSource(SqlSession session, string from)
    {
        var names = new List<string>();
        foreach (Match t in Regex.Matches(from, @"(?:^|, ?| JOIN )([\w\.\[\]#]+)", Ci))
        {
            string full = t.Groups[1].Value;
            string[] parts = full.Split('.');
            string table = parts.Last().Trim('[', ']');
            if (!(m_sources.TryGetValue(table, out Source system) && system.Master))
            {
                RequireRuntimeObject(session, parts.Length >= 3 ? parts[0].Trim('[', ']') : null, table, full);
            }
            names.Add(table);
        }
        // The source is chosen from the set of table names alone. JOIN kinds and ON conditions are
        // ignored, and the rows are those prepared for that name set, whatever the ON clause says.
        string key = string.Join(",", names.Distinct(Cmp).OrderBy(n => n, Cmp));
        return m_sources.TryGetValue(key, out Source source) ? source : throw Error(208, $"Invalid object name '{names.FirstOrDefault() ?? from}'.");
    }

    /// <summary>Runtime's objects exist in the database Runtime only.</summary>
    private void RequireRuntimeObject(SqlSession session, string database, string table, string full)
    {
        if (!Cmp.Equals(database ?? session.Database, "Runtime") || m_data.ObjectId(table) == null)
        {
            throw Error(208, $"Invalid object name '{full}'.");
        }
    }

    /// <summary>The History table: the conditions are the retrieval's tags, period and options.</summary>
    private List<object[]> HistoryRows(List<Cond> conditions)
    {
        var request = new RetrievalRequest();
        DateTime? start = null, end = null;
        var tagNames = new List<string>();
        foreach (Cond c in conditions)
        {
            object value = c.Right != null ? Constant(c.Right) : null;
            switch (ObjectName(c.Left).ToLowerInvariant())
            {
                case "datetime":
                    if (c.Op.StartsWith('>'))
                    {
                        start = ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        end = ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                    break;
                case "tagname":
                    tagNames.AddRange(c.List != null ? SplitTop(c.List, ",").Select(v => Convert.ToString(Constant(v.Trim()), CultureInfo.InvariantCulture)) : new[] { (string)value });
                    break;
                case "wwtimezone":
                    if (!Cmp.Equals((string)value, "UTC"))
                    {
                        throw Error(50000, $"The stand-in answers wwTimeZone = 'UTC' only, not '{value}'.");
                    }
                    break;
                case "wwretrievalmode":
                    request.Mode = (string)value;
                    break;
                case "wwresolution":
                    request.Resolution = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "wwcyclecount":
                    request.CycleCount = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
                case "wwtimedeadband":
                    request.TimeDeadband = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "wwvaluedeadband":
                    request.ValueDeadband = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "wwversion":
                    request.Version = Cmp.Equals((string)value, "Latest") || Cmp.Equals((string)value, "Original") ? (string)value
                        : throw Error(50000, $"Invalid wwVersion '{value}': use 'Latest' or 'Original'.");
                    break;
                default:
                    throw Error(207, $"Invalid column name '{c.Left}'.");
            }
        }
        if (start == null || end == null)
        {
            throw Error(50000, "A History query needs DateTime >= start and DateTime <= end.");
        }
        var rows = new List<object[]>();
        foreach (Tag tag in tagNames.Select(m_data.FindTag).Where(t => t != null))
        {
            rows.AddRange(Retrieval.GetProcessData(m_data, tag, start.Value, end.Value, request).Select(r => new object[]
            {
                r.Time, r.TagName, r.Value, r.Text, r.OpcQuality, r.QualityDetail, r.Quality, r.Unit
            }));
        }
        return rows;
    }

    private Expr Compile(SqlSession session, string e, Dictionary<string, int> index, List<SqlColumn> columns)
    {
        Match m;
        if (Regex.IsMatch(e, "^(" + Lit + @"|-?\d+(?:\.\d+)?|NULL)$", Ci))
        {
            object value = Constant(e);
            return Const(value is int ? SqlType.Int : value is double ? SqlType.Float : SqlType.NVarChar, value);
        }
        if ((m = Regex.Match(e, @"^CAST ?\((.+) AS N?VARCHAR ?\((?:MAX|\d+)\)\)$", Ci)).Success)
        {
            Expr inner = Compile(session, m.Groups[1].Value, index, columns);
            // Dates and floats become invariant-culture text here, not the text SQL Server's
            // default CAST style gives for a datetime (month name, day, year and an AM/PM time).
            return new Expr(SqlType.NVarChar, r => inner.Eval(r) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null);
        }
        if ((m = Regex.Match(e, @"^DATEADD ?\((mi|minute|n|hh|hour|ss|second), ?(-?\d+), ?(.+)\)$", Ci)).Success)
        {
            Expr inner = Compile(session, m.Groups[3].Value, index, columns);
            double minutes = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
                * (m.Groups[1].Value.StartsWith("h", StringComparison.OrdinalIgnoreCase) ? 60 : m.Groups[1].Value.StartsWith("s", StringComparison.OrdinalIgnoreCase) ? 1 / 60.0 : 1);
            return new Expr(SqlType.DateTime, r => inner.Eval(r) is DateTime t ? t.AddMinutes(minutes) : null);
        }
        if ((m = Regex.Match(e, @"^ISNULL ?\(\(SELECT HierarchicalName FROM dbo\.faaGetHierarchicalAttributeNames\(.+\)\), ?(.+)\)$", Ci)).Success)
        {
            RequireObject("faaGetHierarchicalAttributeNames");
            Expr fallback = Compile(session, m.Groups[1].Value, index, columns);
            Expr hierarchical = Compile(session, "HierarchicalName", index, columns);
            return new Expr(SqlType.NVarChar, r => hierarchical.Eval(r) ?? fallback.Eval(r));
        }
        if ((m = Regex.Match(e, @"^OBJECT_ID ?\((" + Lit + @")\)$", Ci)).Success)
        {
            string name = Unquote(m.Groups[1].Value);
            return Const(SqlType.Int, name.Contains('#') ? (session.State.ContainsKey(ObjectName(name)) ? 1 : null) : m_data.ObjectId(ObjectName(name)));
        }
        if (Regex.IsMatch(e, @"^GETUTCDATE ?\(\)$", Ci))
        {
            return Const(SqlType.DateTime, m_nowUtc);
        }
        if (Regex.IsMatch(e, @"^GETDATE ?\(\)$", Ci))
        {
            return Const(SqlType.DateTime, TimeZoneInfo.ConvertTimeFromUtc(m_nowUtc, m_data.Zone));
        }
        if ((m = Regex.Match(e, @"^DATEDIFF ?\((?:mi|minute|n), ?(.+?), ?(.+)\)$", Ci)).Success)
        {
            Expr a = Compile(session, m.Groups[1].Value, index, columns), b = Compile(session, m.Groups[2].Value, index, columns);
            return new Expr(SqlType.Int, r => a.Eval(r) is DateTime x && b.Eval(r) is DateTime y
                ? (int)(y.Ticks / TimeSpan.TicksPerMinute - x.Ticks / TimeSpan.TicksPerMinute) : null);
        }
        if (Regex.IsMatch(e, @"^@@SERVERNAME$", Ci))
        {
            return Const(SqlType.NVarChar, m_data.ServerName);
        }
        if ((m = Regex.Match(e, @"^SERVERPROPERTY ?\('(\w+)'\)$", Ci)).Success)
        {
            string property = m.Groups[1].Value;
            // Property names other than MachineName and ServerName give NULL here; SQL Server
            // answers many more, such as ProductVersion and Edition.
            return Const(SqlType.NVarChar, Cmp.Equals(property, "MachineName") ? m_data.MachineName : Cmp.Equals(property, "ServerName") ? m_data.ServerName : null);
        }
        if (Regex.IsMatch(e, @"^(dbo\.)?faaUser_ID ?\(\)$", Ci))
        {
            if (m_data.ObjectId("faaUser_ID") == null)
            {
                throw Error(4121, "Cannot find either column \"dbo\" or the user-defined function or aggregate \"dbo.faaUser_ID\", or the name is ambiguous.");
            }
            return Const(SqlType.Int, m_data.UserKeyOf(session.Login));
        }
        if (Regex.IsMatch(e, @"^USER_ID ?\(\)$", Ci))
        {
            return Const(SqlType.SmallInt, (short)m_data.UserKeyOf(session.Login));
        }
        if (Regex.IsMatch(e, @"^COUNT ?\(\*\)$", Ci))
        {
            return new Expr(SqlType.Int, null, rows => rows.Count);
        }
        if ((m = Regex.Match(e, @"^COUNT ?\(CASE ([\w\.\[\]]+) WHEN (" + Lit + @"|-?\d+) THEN 1 ELSE NULL END\)$", Ci)).Success)
        {
            Expr column = Compile(session, m.Groups[1].Value, index, columns);
            object value = Constant(m.Groups[2].Value);
            return new Expr(SqlType.Int, null, rows => rows.Count(r => CompareValues(column.Eval(r), value) == 0));
        }
        if (Regex.IsMatch(e, @"^[\w\.\[\]]+$"))
        {
            string name = ObjectName(e);
            if (!index.TryGetValue(name, out int i))
            {
                throw Error(207, $"Invalid column name '{name}'.");
            }
            return new Expr(columns[i].Type, r => r[i]);
        }
        throw Error(102, $"Incorrect syntax near '{e}'.");
    }

    private static List<Cond> ParseWhere(string where)
    {
        var conditions = new List<Cond>();
        for (int position = 0; position < where.Length;)
        {
            Match m = Condition.Match(where, position);
            if (!m.Success || m.Length == 0)
            {
                throw Error(102, $"Incorrect syntax near '{where.Substring(position).Trim()}'.");
            }
            conditions.Add(new Cond(m.Groups["l"].Value, m.Groups["op"].Value.ToUpperInvariant(), m.Groups["r"].Success ? m.Groups["r"].Value : null,
                m.Groups["list"].Success ? m.Groups["list"].Value : null));
            position += m.Length;
        }
        return conditions;
    }

    private static bool Test(Cond c, object[] row, Dictionary<string, int> index)
    {
        object left = Operand(c.Left, row, index);
        if (c.List != null)
        {
            bool found = SplitTop(c.List, ",").Any(v => CompareValues(left, Operand(v.Trim(), row, index)) == 0);
            // A NULL in the list never matches here, so NOT IN can still be true. In SQL Server, a
            // NOT IN list that holds a NULL is never true.
            return left != null && (c.Op == "IN" ? found : !found);
        }
        int? compared = CompareValues(left, Operand(c.Right, row, index));
        return compared != null && c.Op switch
        {
            "=" => compared == 0,
            "<>" or "!=" => compared != 0,
            ">=" => compared >= 0,
            "<=" => compared <= 0,
            ">" => compared > 0,
            _ => compared < 0
        };
    }

    private static object Operand(string token, object[] row, Dictionary<string, int> index)
    {
        if (Regex.IsMatch(token, @"^(" + Lit + @"|-?\d+(?:\.\d+)?(?:E[+-]?\d+)?|NULL|@\w+)$", Ci))
        {
            return Constant(token);
        }
        return index.TryGetValue(ObjectName(token), out int i) ? row[i] : throw Error(207, $"Invalid column name '{ObjectName(token)}'.");
    }

    /// <summary>Compares as SQL Server with a case-insensitive collation would; null when either side is NULL.</summary>
    private static int? CompareValues(object a, object b)
    {
        if (a == null || b == null)
        {
            return null;
        }
        if (a is DateTime || b is DateTime)
        {
            DateTime x = a is DateTime da ? da : ParseDate(a.ToString()), y = b is DateTime db ? db : ParseDate(b.ToString());
            return x.CompareTo(y);
        }
        if (a is string sa && b is string sb)
        {
            // Trailing spaces count in this comparison, while SQL Server's = ignores trailing
            // spaces when it compares strings.
            return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
        }
        return ToDouble(a).CompareTo(ToDouble(b));
    }

    private static double ToDouble(object value) => value switch
    {
        bool flag => flag ? 1 : 0,
        string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
            : throw Error(245, $"Conversion failed when converting the nvarchar value '{text}' to data type int."),
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
    };

    private static int FindTop(string s, string word)
    {
        List<string> parts = SplitTop(s, word);
        return parts.Count > 1 ? parts[0].Length : -1;
    }

    private static void Distinct(List<object[]> rows)
    {
        var seen = new HashSet<string>(Cmp);
        rows.RemoveAll(r => !seen.Add(string.Join("\u0001", r.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "\u0002"))));
    }

    private static Expr Const(SqlType type, object value) => new Expr(type, r => value);

    private sealed class Source
    {
        public bool Master { get; set; }
        public List<SqlColumn> Columns { get; set; }
        public Func<IEnumerable<object[]>> Rows { get; set; }
    }

    private sealed record Cond(string Left, string Op, string Right, string List);

    private sealed class Expr
    {
        public Expr(SqlType type, Func<object[], object> eval, Func<List<object[]>, object> aggregate = null)
        {
            Type = type;
            Eval = eval;
            Aggregate = aggregate;
        }
        public SqlType Type { get; }
        public Func<object[], object> Eval { get; }
        public Func<List<object[]>, object> Aggregate { get; }
    }
}
