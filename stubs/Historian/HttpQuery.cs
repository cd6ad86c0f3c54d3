// Part of the historian stand-in (stubs/Historian): the query string of an HTTP request, as raw parts (kept for
// next links) and decoded name/value pairs ('+' stays '+': the library escapes with Uri.EscapeDataString).
namespace Historian;

public sealed class HttpQuery
{
    private readonly List<(string RawName, string Raw, string Name, string Value)> parts = new List<(string, string, string, string)>();

    public HttpQuery(string query)
    {
        foreach (string raw in (query ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = raw.IndexOf('=');
            string name = eq < 0 ? raw : raw[..eq];
            string value = eq < 0 ? string.Empty : raw[(eq + 1)..];
            parts.Add((name, raw, Uri.UnescapeDataString(name), Uri.UnescapeDataString(value)));
        }
    }

    /// <summary>The decoded value of the first option of that name (ignoring case), null when absent.</summary>
    public string Get(string name) => parts.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>The options whose names begin with '@' (the parameters of a SQL-over-HTTP statement), by name.</summary>
    public Dictionary<string, object> SqlParameters() => parts.Where(p => p.Name.StartsWith('@'))
        .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (object)g.First().Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>The raw query with the option of that name replaced by name=value (added at the end).</summary>
    public string With(string name, string value) =>
        string.Join("&", parts.Where(p => !p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Raw).Append(name + "=" + value));
}
