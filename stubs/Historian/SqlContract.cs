// Part of the historian stand-in (stubs/Historian): the shapes that its TDS side, its SQL-over-HTTP side
// and its statement engine hand to each other.
namespace Historian;

/// <summary>The SQL Server column types that the stand-in answers with.</summary>
public enum SqlType { Int, SmallInt, NVarChar, Float, DateTime, Bit }

public sealed class SqlColumn
{
    public SqlColumn(string name, SqlType type) { Name = name; Type = type; }
    public string Name { get; }
    public SqlType Type { get; }
}

/// <summary>One result set. Row values are int, short, string, double, DateTime, bool, or null for NULL.</summary>
public sealed class SqlResultSet
{
    public List<SqlColumn> Columns { get; } = new List<SqlColumn>();
    public List<object[]> Rows { get; } = new List<object[]>();
}

/// <summary>A row count reported for a statement that changed data.</summary>
public sealed class SqlRowCount
{
    public SqlRowCount(int count) { Count = count; }
    public int Count { get; }
}

/// <summary>What one batch or RPC call answers: result sets and row counts, in order.</summary>
public sealed class SqlOutcome
{
    public List<object> Items { get; } = new List<object>();
}

/// <summary>A SQL Server error (an ERROR token on TDS, an HTTP error on the HTTP side).</summary>
public sealed class SqlErrorException : Exception
{
    public SqlErrorException(int number, string message, byte severity = 16) : base(message)
    {
        Number = number;
        Severity = severity;
    }
    public int Number { get; }
    public byte Severity { get; }
}

/// <summary>The state of one client session (one TDS connection, or one HTTP request).</summary>
public sealed class SqlSession
{
    public string Login { get; set; }
    public string Database { get; set; } = "Runtime";
    public string Language { get; set; } = "us_english";
    public bool QuotedIdentifier { get; set; } = true;
    public Dictionary<string, object> State { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The statement engine: computes every answer from the stand-in's data.</summary>
public interface ISqlEngine
{
    /// <summary>True when login and password are the SQL login of a user of the data.</summary>
    bool CheckLogin(string login, string password);

    /// <summary>Runs a batch (or the statement of sp_executesql, with its parameters by name, '@' included).</summary>
    SqlOutcome Execute(SqlSession session, string sql, IReadOnlyDictionary<string, object> parameters);
}
