// Part of the historian stand-in (stubs/Historian): the OData $filter and $orderby texts its REST service reads
// (eq ne gt ge lt le, and, toupper tolower contains; string, number, bool, null and
// ISO 8601 date literals), evaluated over entities given as name -> value dictionaries.
using System.Globalization;
using System.Text;

namespace Historian;

/// <summary>A node of a parsed $filter: Kind is "lit", "prop", "call" or a binary operator.</summary>
public sealed class ODataNode
{
    public string Kind { get; set; }
    public object Value { get; set; }
    public string Name { get; set; }
    public List<ODataNode> Args { get; } = new List<ODataNode>();

    /// <summary>The nodes joined by "and" at the top (the node itself when it is no "and").</summary>
    public IEnumerable<ODataNode> Conjuncts() => Kind == "and" ? Args[0].Conjuncts().Concat(Args[1].Conjuncts()) : new[] { this };

    /// <summary>A comparison "prop op literal" as (property, operator, literal), else null.</summary>
    public (string Property, string Op, object Literal)? AsComparison()
    {
        if (Args.Count == 2 && ODataFilter.Comparisons.Contains(Kind) && Args[0].Kind == "prop" && Args[1].Kind == "lit")
        {
            return (Args[0].Name, Kind, Args[1].Value);
        }
        return null;
    }

    /// <summary>The value for the entity; a property "X@all" (string[]) stands for X in comparisons.</summary>
    public object Evaluate(IReadOnlyDictionary<string, object> entity)
    {
        switch (Kind)
        {
            case "lit":
                return Value;
            case "prop":
                if (!entity.TryGetValue(Name + "@all", out object value) && !entity.TryGetValue(Name, out value))
                {
                    throw new ODataException(400, "Unknown property " + Name + ".");
                }
                return value;
            case "and":
                return (bool)Args[0].Evaluate(entity) && (bool)Args[1].Evaluate(entity);
            case "call":
                var a = Args.Select(n => n.Evaluate(entity) is string[] m ? m.FirstOrDefault() : n.Evaluate(entity)).ToList();
                switch (Name)
                {
                    case "toupper": return (a[0] as string)?.ToUpperInvariant();
                    case "tolower": return (a[0] as string)?.ToLowerInvariant();
                    case "contains": return a[0] is string s1 && a[1] is string t1 && s1.Contains(t1, StringComparison.Ordinal);
                }
                throw new ODataException(400, "Unknown function " + Name + ".");
        }
        object left = Args[0].Evaluate(entity), right = Args[1].Evaluate(entity);
        if (left is string[] many)
        {
            // A property with several values (a tag's groups): eq matches any of them.
            bool any = many.Any(m => ODataFilter.Compare(m, right) == 0);
            if (Kind == "eq" || Kind == "ne")
            {
                return any == (Kind == "eq");
            }
            left = many.FirstOrDefault();
        }
        int? c = ODataFilter.Compare(left, right);
        switch (Kind)
        {
            case "eq": return c == 0;
            case "ne": return c != 0;
            case "gt": return c > 0;
            case "ge": return c >= 0;
            case "lt": return c < 0;
            default: return c <= 0;
        }
    }
}

/// <summary>A request the REST service cannot answer, with its HTTP status.</summary>
public sealed class ODataException : Exception
{
    public ODataException(int status, string message) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}

/// <summary>Parses $filter and applies $filter/$orderby to entities.</summary>
public static class ODataFilter
{
    public static readonly HashSet<string> Comparisons = new HashSet<string> { "eq", "ne", "gt", "ge", "lt", "le" };

    /// <summary>
    /// OData also defines startswith, endswith, indexof, substring, length, trim, concat and the
    /// date functions; here any name other than these three that is followed by '(' is rejected
    /// with 400 as an unknown function.
    /// </summary>
    private static readonly string[] Functions = { "toupper", "tolower", "contains" };

    /// <summary>Parses a $filter text (throws ODataException 400 on a syntax it does not know).</summary>
    public static ODataNode Parse(string text)
    {
        var tokens = Tokenize(text);
        int pos = 0;
        // Only "and" joins conditions here. OData's or, not, has and arithmetic operators are not
        // read, so text such as "a eq 1 or b eq 2" fails with 400 at the first such word.
        ODataNode node = ParseAnd(tokens, ref pos);
        if (pos != tokens.Count)
        {
            throw Error("unexpected '" + tokens[pos].Text + "'");
        }
        return node;
    }

    /// <summary>Orders entities by "prop [asc|desc], ..." (strings ignore case).</summary>
    public static List<Dictionary<string, object>> OrderBy(List<Dictionary<string, object>> entities, string orderBy)
    {
        IOrderedEnumerable<Dictionary<string, object>> ordered = null;
        foreach (string part in orderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string name = words[0];
            bool desc = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            if (entities.Count > 0 && !entities[0].ContainsKey(name))
            {
                throw new ODataException(400, "Unknown property " + name + " in $orderby.");
            }
            Func<Dictionary<string, object>, object> key = e => e[name];
            var comparer = Comparer<object>.Create((x, y) => Compare(x, y) ?? (x == null ? -1 : 1));
            ordered = ordered == null
                ? (desc ? entities.OrderByDescending(key, comparer) : entities.OrderBy(key, comparer))
                : (desc ? ordered.ThenByDescending(key, comparer) : ordered.ThenBy(key, comparer));
        }
        return ordered?.ToList() ?? entities;
    }

    /// <summary>Compares two values: strings ignoring case, numbers, dates (as UTC), booleans; null when one is null.</summary>
    public static int? Compare(object a, object b)
    {
        if (a == null || b == null)
        {
            return a == null && b == null ? 0 : null;
        }
        if (a is string sa && b is string sb)
        {
            // Strings compare ignoring case here, so eq, ne and the ordering operators match
            // across case; OData's own string comparison is case-sensitive.
            return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
        }
        if (a is DateTime || a is DateTimeOffset || b is DateTime || b is DateTimeOffset)
        {
            return AsUtc(a).CompareTo(AsUtc(b));
        }
        if (a is bool ba && b is bool bb)
        {
            return ba.CompareTo(bb);
        }
        try
        {
            return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
        }
        catch (FormatException)
        {
            throw new ODataException(400, "Cannot compare '" + a + "' with '" + b + "'.");
        }
    }

    /// <summary>Reads an ISO 8601 date as UTC; a trailing "Z" after an explicit offset is ignored.</summary>
    public static bool TryParseDate(string text, out DateTime utc)
    {
        if (text.EndsWith('Z') && text.Length > 7 && (text[^7] == '+' || text[^7] == '-') && text[^4] == ':')
        {
            text = text[..^1];
        }
        bool ok = text.Length >= 10 && char.IsDigit(text[0]) && text[4] == '-'
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _);
        utc = ok ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime : default;
        return ok;
    }

    private static DateTime AsUtc(object value) => value switch
    {
        DateTime d => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d,
        DateTimeOffset o => o.UtcDateTime,
        string s when TryParseDate(s, out DateTime utc) => utc,
        _ => throw new ODataException(400, "'" + value + "' is no date."),
    };

    private static ODataNode ParseAnd(List<Token> t, ref int pos)
    {
        ODataNode left = ParseComparison(t, ref pos);
        while (pos < t.Count && t[pos].Is("and"))
        {
            pos++;
            left = Binary("and", left, ParseComparison(t, ref pos));
        }
        return left;
    }

    private static ODataNode ParseComparison(List<Token> t, ref int pos)
    {
        ODataNode left = ParsePrimary(t, ref pos);
        if (pos < t.Count && t[pos].Word != null && Comparisons.Contains(t[pos].Word.ToLowerInvariant()))
        {
            string op = t[pos++].Word.ToLowerInvariant();
            return Binary(op, left, ParsePrimary(t, ref pos));
        }
        return left;
    }

    private static ODataNode ParsePrimary(List<Token> t, ref int pos)
    {
        if (pos >= t.Count)
        {
            throw Error("unexpected end");
        }
        Token token = t[pos++];
        if (token.Text == "(")
        {
            ODataNode inner = ParseAnd(t, ref pos);
            Expect(t, ref pos, ")");
            return inner;
        }
        if (token.Word == null)
        {
            return token.Text == ")" || token.Text == "," ? throw Error("unexpected '" + token.Text + "'") : new ODataNode { Kind = "lit", Value = token.Literal };
        }
        string word = token.Word.ToLowerInvariant();
        if (word == "true" || word == "false")
        {
            return new ODataNode { Kind = "lit", Value = word == "true" };
        }
        if (word == "null")
        {
            return new ODataNode { Kind = "lit" };
        }
        if (pos < t.Count && t[pos].Text == "(")
        {
            if (!Functions.Contains(word))
            {
                throw Error("unknown function " + token.Word);
            }
            pos++;
            var call = new ODataNode { Kind = "call", Name = word };
            call.Args.Add(ParseAnd(t, ref pos));
            while (pos < t.Count && t[pos].Text == ",")
            {
                pos++;
                call.Args.Add(ParseAnd(t, ref pos));
            }
            Expect(t, ref pos, ")");
            return call;
        }
        return new ODataNode { Kind = "prop", Name = token.Word };
    }

    private static void Expect(List<Token> t, ref int pos, string text)
    {
        if (pos >= t.Count || t[pos].Text != text)
        {
            throw Error("'" + text + "' expected");
        }
        pos++;
    }

    private static ODataNode Binary(string kind, ODataNode left, ODataNode right)
    {
        var node = new ODataNode { Kind = kind };
        node.Args.Add(left);
        node.Args.Add(right);
        return node;
    }

    private static ODataException Error(string what) => new ODataException(400, "Invalid $filter: " + what + ".");

    private sealed class Token
    {
        public string Text { get; set; }
        public string Word { get; set; }
        public object Literal { get; set; }
        public bool Is(string word) => Word != null && Word.Equals(word, StringComparison.OrdinalIgnoreCase);
    }

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '(' || c == ')' || c == ',')
            {
                tokens.Add(new Token { Text = c.ToString() });
                i++;
            }
            else if (c == '\'')
            {
                var value = new StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= text.Length)
                    {
                        throw Error("unterminated string");
                    }
                    if (text[i] == '\'')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            value.Append('\'');
                            i++;
                            continue;
                        }
                        i++;
                        break;
                    }
                    value.Append(text[i]);
                }
                tokens.Add(new Token { Text = "'", Literal = value.ToString() });
            }
            else if (char.IsDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
            {
                int start = i++;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || ".:+-".Contains(text[i])))
                {
                    i++;
                }
                string literal = text[start..i];
                object value;
                if (TryParseDate(literal, out DateTime utc))
                {
                    value = utc;
                }
                else if (double.TryParse(literal.TrimEnd('d', 'D', 'm', 'M', 'L', 'l'), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                {
                    value = number;
                }
                else
                {
                    throw Error("bad literal " + literal);
                }
                tokens.Add(new Token { Text = literal, Literal = value });
            }
            else if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '/'))
                {
                    i++;
                }
                tokens.Add(new Token { Text = text[start..i], Word = text[start..i] });
            }
            else
            {
                throw Error("unexpected '" + c + "'");
            }
        }
        return tokens;
    }
}
