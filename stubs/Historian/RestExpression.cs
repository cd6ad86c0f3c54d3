// Part of the historian stand-in (stubs/Historian): an expression of its REST ProcessValues (tag names, bare or in
// [brackets], numbers, + - * / and parentheses); NULL when a tag has no value or on division by zero.
using System.Globalization;

namespace Historian;

public sealed class RestExpression
{
    private readonly string text;
    private readonly Func<Func<string, double?>, double?> root;
    private int pos;

    public RestExpression(string text)
    {
        this.text = text;
        root = ParseSum();
        SkipSpace();
        if (pos < text.Length)
        {
            throw Error();
        }
    }

    /// <summary>The tag names the expression reads, in order of appearance.</summary>
    public List<string> TagNames { get; } = new List<string>();

    /// <summary>The value of the expression, given the value of each tag.</summary>
    public double? Evaluate(Func<string, double?> tagValue) => root(tagValue);

    private Func<Func<string, double?>, double?> ParseSum()
    {
        var left = ParseProduct();
        while (Peek() == '+' || Peek() == '-')
        {
            char op = text[pos++];
            var l = left;
            var r = ParseProduct();
            left = v => l(v) is double a && r(v) is double b ? (op == '+' ? a + b : a - b) : null;
        }
        return left;
    }

    private Func<Func<string, double?>, double?> ParseProduct()
    {
        var left = ParseUnary();
        while (Peek() == '*' || Peek() == '/')
        {
            char op = text[pos++];
            var l = left;
            var r = ParseUnary();
            left = v => l(v) is double a && r(v) is double b && (op == '*' || b != 0) ? (op == '*' ? a * b : a / b) : null;
        }
        return left;
    }

    private Func<Func<string, double?>, double?> ParseUnary()
    {
        if (Peek() == '-' || Peek() == '+')
        {
            bool minus = text[pos++] == '-';
            var operand = ParseUnary();
            return minus ? v => -operand(v) : operand;
        }
        char c = Peek();
        if (c == '(')
        {
            pos++;
            var inner = ParseSum();
            if (Peek() != ')')
            {
                throw Error();
            }
            pos++;
            return inner;
        }
        int start = pos;
        if (char.IsDigit(c) || c == '.')
        {
            while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'
                || ((text[pos] == 'e' || text[pos] == 'E') && pos + 1 < text.Length && (char.IsDigit(text[pos + 1]) || text[pos + 1] == '-'))))
            {
                pos += text[pos] == 'e' || text[pos] == 'E' ? 2 : 1;
            }
            double number = double.Parse(text[start..pos], NumberStyles.Float, CultureInfo.InvariantCulture);
            return _ => number;
        }
        string name;
        if (c == '[')
        {
            int close = text.IndexOf(']', pos);
            if (close < 0)
            {
                throw Error();
            }
            name = text[(pos + 1)..close];
            pos = close + 1;
        }
        else if (char.IsLetter(c) || c == '_' || c == '$' || c == '#')
        {
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || "_.$#".Contains(text[pos])))
            {
                pos++;
            }
            name = text[start..pos];
        }
        else
        {
            throw Error();
        }
        TagNames.Add(name);
        return v => v(name);
    }

    private char Peek()
    {
        SkipSpace();
        return pos < text.Length ? text[pos] : '\0';
    }

    private void SkipSpace()
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos]))
        {
            pos++;
        }
    }

    private ODataException Error() => new ODataException(400, "Invalid expression at position " + pos + ": " + text);
}
