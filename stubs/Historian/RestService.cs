// Part of the historian stand-in (stubs/Historian): its REST service (OData JSON below Historian/v2/), answered
// from the same data as its SQL side: Tags, TagGroups (and TagGroups('id')/Groups, /Tags), ProcessValues,
// SystemParameters, EngineeringUnitDimension, EngineeringUnits; server paging with @odata.nextLink ($skiptoken).
using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Historian;

public sealed class RestService
{
    private static readonly Regex ResourcePattern = new Regex(@"^(?<set>\w+)(\('(?<key>(?:[^']|'')*)'\))?(/(?<nav>\w+))?/?$");
    private static readonly Regex UomPattern = new Regex(@"^\s*UOM\(\s*\[(?<tag>[^\]]*)\]\s*,\s*\[(?<unit>[^\]]*)\]\s*\)\s*;?\s*$", RegexOptions.IgnoreCase);
    private static readonly Regex AliasPattern = new Regex(@"^\s*\((?<expr>.*)\)\s+as\s+\[(?<alias>[^\]]*)\]\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private readonly Settings settings;
    private readonly HistorianData data;

    public RestService(Settings settings, HistorianData data)
    {
        this.settings = settings;
        this.data = data;
    }

    /// <summary>Answers a GET of the resource path (below Historian/v2/); selfUrl is the request's absolute URL
    /// without its query (the base of the next link).</summary>
    public HttpAnswer Answer(string resource, HttpQuery query, string selfUrl)
    {
        try
        {
            List<Dictionary<string, object>> entities;
            lock (data.SyncRoot)
            {
                entities = Entities(resource, query);
            }
            return Page(entities, query, selfUrl);
        }
        catch (ODataException e)
        {
            // Errors go back as plain text with their status code, whereas the OData JSON format
            // answers an error with a JSON body holding an "error" object.
            return HttpAnswer.Text(e.Status, e.Message);
        }
    }

    private List<Dictionary<string, object>> Entities(string resource, HttpQuery query)
    {
        Match match = ResourcePattern.Match(resource);
        if (!match.Success)
        {
            throw new ODataException(404, "No resource '" + resource + "'.");
        }
        string set = match.Groups["set"].Value;
        string nav = match.Groups["nav"].Success ? "/" + match.Groups["nav"].Value : string.Empty;
        NamespaceEntry group = null;
        if (match.Groups["key"].Success)
        {
            string key = match.Groups["key"].Value.Replace("''", "'");
            group = set == "TagGroups" ? data.PublicNamespace.Find(g => g.PKey.ToString(CultureInfo.InvariantCulture) == key) : null;
            if (group == null)
            {
                throw new ODataException(404, "No entity " + set + "('" + key + "').");
            }
            set += "()";
        }
        List<Dictionary<string, object>> entities;
        switch (set + nav)
        {
            case "Tags":
                entities = data.Tags.Select(TagEntity).ToList();
                break;
            case "TagGroups()/Tags":
                entities = group.Tags.Select(data.FindTag).Where(t => t != null).Select(TagEntity).ToList();
                break;
            case "TagGroups":
                entities = data.PublicNamespace.Select(GroupEntity).ToList();
                break;
            case "TagGroups()/Groups":
                entities = data.PublicNamespace.Where(g => g.ParentKey == group.PKey).Select(GroupEntity).ToList();
                break;
            case "ProcessValues":
                return ProcessValues(query);
            case "SystemParameters":
                entities = data.SystemParameters.Select(p => new Dictionary<string, object> { ["Name"] = p.Key, ["Value"] = p.Value }).ToList();
                break;
            case "EngineeringUnitDimension":
                entities = data.Dimensions.Select(d => new Dictionary<string, object> { ["Dimension"] = d.Name, ["Color"] = d.ColorHex }).ToList();
                break;
            case "EngineeringUnits":
                string unit = query.Get("Unit");
                string dimension = unit == null ? null : data.FindUnit(unit)?.Dimension ?? string.Empty;
                entities = data.EngineeringUnits.Where(u => dimension == null || string.Equals(u.Dimension, dimension, StringComparison.OrdinalIgnoreCase))
                    .Select(u => new Dictionary<string, object> { ["Unit"] = u.Unit, ["Dimension"] = u.Dimension }).ToList();
                break;
            default:
                throw new ODataException(404, "No resource '" + resource + "'.");
        }
        // Only $filter, $orderby and $top are read here, plus $skiptoken in Page. Other OData
        // system query options such as $skip, $select and $count are ignored, although the OData
        // protocol defines them.
        string filter = query.Get("$filter");
        if (!string.IsNullOrWhiteSpace(filter))
        {
            ODataNode node = ODataFilter.Parse(filter);
            if (entities.Count > 0 && entities[0].ContainsKey("FQN"))
            {
                DecodeFqnLiterals(node);
            }
            entities = entities.Where(e => (bool)node.Evaluate(e)).ToList();
        }
        string orderBy = query.Get("$orderby");
        if (!string.IsNullOrWhiteSpace(orderBy))
        {
            entities = ODataFilter.OrderBy(entities, orderBy);
        }
        int top = (int)Number(query, "$top");
        return top > 0 ? entities.Take(top).ToList() : entities;
    }

    private Dictionary<string, object> TagEntity(Tag tag)
    {
        string type = tag.TagType switch { 2 => "Discrete", 3 => "String", 5 => "Event", _ => "Analog" };
        string[] groups = data.PublicNamespace.Where(g => g.Tags.Contains(tag.TagName, StringComparer.OrdinalIgnoreCase)).Select(g => g.Name).ToArray();
        bool analog = type == "Analog";
        return new Dictionary<string, object>
        {
            ["FQN"] = tag.TagName,
            ["TagType"] = type,
            ["Description"] = tag.Description ?? string.Empty,
            ["Source"] = groups.FirstOrDefault() ?? string.Empty,
            ["Source@all"] = groups,
            ["EngUnit"] = tag.Unit ?? string.Empty,
            ["EngUnitMin"] = analog ? tag.MinEU : 0.0,
            ["EngUnitMax"] = analog ? tag.MaxEU : 0.0,
            ["MessageOff"] = null,
            ["MessageOn"] = null,
            ["Dimension"] = data.FindUnit(tag.Unit)?.Dimension ?? string.Empty,
            ["InterpolationType"] = tag.InterpolationType ?? "ApplicationSetting"
        };
    }

    private static Dictionary<string, object> GroupEntity(NamespaceEntry g) => new Dictionary<string, object>
    {
        ["GroupName"] = g.Name,
        ["GroupID"] = g.PKey.ToString(CultureInfo.InvariantCulture),
        ["ParentID"] = g.ParentKey.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>The library sends GetTag's FQN URL-encoded twice (with ' and + escaped first, and escaped once more
    /// when it has parentheses).</summary>
    private static void DecodeFqnLiterals(ODataNode node)
    {
        if (node.Kind == "eq" && node.AsComparison() is { Property: "FQN", Literal: string text })
        {
            string decoded = WebUtility.UrlDecode(WebUtility.UrlDecode(text));
            for (int i = 0; i < 2 && decoded.Contains('%'); i++)
            {
                decoded = Uri.UnescapeDataString(decoded);
            }
            node.Args[1].Value = decoded;
        }
        foreach (ODataNode arg in node.Args)
        {
            DecodeFqnLiterals(arg);
        }
    }

    private List<Dictionary<string, object>> ProcessValues(HttpQuery query)
    {
        var request = new RetrievalRequest
        {
            Mode = query.Get("RetrievalMode") ?? "Cyclic",
            Resolution = Number(query, "Resolution"),
            TimeDeadband = Number(query, "TimeDeadband"),
            ValueDeadband = Number(query, "ValueDeadband"),
            Version = query.Get("Version") ?? "Latest",
            RowLimit = (int)Number(query, "$top")
        };
        string fqn = null;
        DateTime? start = null, end = null;
        foreach (ODataNode part in ODataFilter.Parse(query.Get("$filter") ?? string.Empty).Conjuncts())
        {
            var c = part.AsComparison();
            if (c is { Property: "FQN", Op: "eq", Literal: string name })
            {
                fqn = Uri.UnescapeDataString(name);
            }
            else if (c is { Property: "DateTime", Op: "ge" or "gt", Literal: DateTime from })
            {
                start = from;
            }
            else if (c is { Property: "DateTime", Op: "le" or "lt", Literal: DateTime to })
            {
                end = to;
            }
            else
            {
                throw new ODataException(400, "ProcessValues: unsupported $filter part.");
            }
        }
        if (start == null || end == null)
        {
            throw new ODataException(400, "ProcessValues needs $filter=[FQN eq 'tag' and ]DateTime ge <start> and DateTime le <end>.");
        }
        string expression = query.Get("Expression");
        string uomText = query.Get("wwExpression");
        List<HistoryRow> rows;
        if (expression != null && !UomPattern.IsMatch(Uri.UnescapeDataString(expression)))
        {
            rows = ExpressionRows(Uri.UnescapeDataString(expression), start.Value, end.Value, request);
        }
        else
        {
            Match uom = null;
            if (expression != null || uomText != null)
            {
                uom = UomPattern.Match(expression != null ? Uri.UnescapeDataString(expression) : uomText);
                if (!uom.Success)
                {
                    throw new ODataException(400, "wwExpression must be UOM([tag],[unit]).");
                }
                fqn ??= uom.Groups["tag"].Value;
            }
            Tag tag = fqn == null ? throw new ODataException(400, "ProcessValues needs FQN eq 'tag' in $filter.") : FindTag(fqn);
            rows = Retrieval.GetProcessData(data, tag, start.Value, end.Value, request);
            if (uom != null)
            {
                ConvertUnit(rows, tag, uom.Groups["unit"].Value);
            }
        }
        return rows.Select(r => new Dictionary<string, object>
        {
            ["FQN"] = r.TagName,
            ["DateTime"] = r.Time,
            ["Value"] = r.Value,
            ["Text"] = r.Text,
            ["OpcQuality"] = r.OpcQuality,
            ["Unit"] = r.Unit
        }).ToList();
    }

    private Tag FindTag(string name) => data.FindTag(name) ?? throw new ODataException(404, "Tag '" + name + "' not found.");

    /// <summary>"(expr) as [alias];" (or a bare expression): evaluated at the cyclic time stamps of its tags.</summary>
    private List<HistoryRow> ExpressionRows(string text, DateTime start, DateTime end, RetrievalRequest request)
    {
        Match aliased = AliasPattern.Match(text);
        string alias = aliased.Success ? aliased.Groups["alias"].Value : text;
        var expression = new RestExpression(aliased.Success ? aliased.Groups["expr"].Value : text);
        var cyclic = new RetrievalRequest { Mode = "Cyclic", Resolution = request.Resolution, Version = request.Version };
        var inputs = new Dictionary<string, List<HistoryRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in expression.TagNames)
        {
            inputs[name] = Retrieval.GetProcessData(data, FindTag(name), start, end, cyclic);
        }
        List<HistoryRow> times = inputs.Values.FirstOrDefault() ?? Retrieval.GetProcessData(data, new Tag { TagName = string.Empty }, start, end, cyclic);
        var rows = new List<HistoryRow>();
        for (int i = 0; i < times.Count && (request.RowLimit <= 0 || i < request.RowLimit); i++)
        {
            double? value = expression.Evaluate(name => inputs[name][i].Value);
            value = value is double v && double.IsFinite(v) ? Math.Round(v, 9) : null;
            rows.Add(new HistoryRow
            {
                Time = times[i].Time, TagName = alias, Value = value, Text = value?.ToString(CultureInfo.InvariantCulture),
                OpcQuality = value.HasValue ? 192 : 0, Unit = string.Empty
            });
        }
        return rows;
    }

    private void ConvertUnit(List<HistoryRow> rows, Tag tag, string unit)
    {
        var known = new Dictionary<string, (double Factor, double Offset)>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        if (!string.IsNullOrEmpty(tag.Unit))
        {
            known[tag.Unit] = (1, 0);
            queue.Enqueue(tag.Unit);
        }
        while (queue.Count > 0 && !known.ContainsKey(unit))
        {
            string from = queue.Dequeue();
            (double f, double o) = known[from];
            foreach (UnitConversion c in data.UnitConversions)
            {
                foreach ((string a, string b, double cf, double co) in new[] { (c.From, c.To, c.Factor, c.Offset), (c.To, c.From, 1 / c.Factor, -c.Offset / c.Factor) })
                {
                    if (string.Equals(a, from, StringComparison.OrdinalIgnoreCase) && !known.ContainsKey(b))
                    {
                        known[b] = (f * cf, o * cf + co);
                        queue.Enqueue(b);
                    }
                }
            }
        }
        if (!known.TryGetValue(unit, out var conversion))
        {
            throw new ODataException(400, "No conversion of tag '" + tag.TagName + "' (" + tag.Unit + ") to " + unit + ".");
        }
        foreach (HistoryRow row in rows)
        {
            row.Value = row.Value.HasValue ? Math.Round(row.Value.Value * conversion.Factor + conversion.Offset, 9) : null;
            row.Text = row.Value?.ToString(CultureInfo.InvariantCulture) ?? row.Text;
            row.Unit = unit;
        }
    }

    private static double Number(HttpQuery query, string name)
    {
        string text = query.Get(name);
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value
            : throw new ODataException(400, name + " must be a number.");
    }

    private HttpAnswer Page(List<Dictionary<string, object>> entities, HttpQuery query, string selfUrl)
    {
        int skip = int.TryParse(query.Get("$skiptoken"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ? s : 0;
        var page = entities.Skip(skip).Take(Math.Max(1, settings.PageSize)).ToList();
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("value");
            foreach (Dictionary<string, object> entity in page)
            {
                writer.WriteStartObject();
                foreach (KeyValuePair<string, object> property in entity.Where(p => !p.Key.Contains('@')))
                {
                    writer.WritePropertyName(property.Key);
                    switch (property.Value)
                    {
                        case null:
                            writer.WriteNullValue();
                            break;
                        case string text:
                            writer.WriteStringValue(text);
                            break;
                        case int number:
                            writer.WriteNumberValue(number);
                            break;
                        case double number:
                            writer.WriteNumberValue(number);
                            break;
                        case DateTime time:
                            writer.WriteStringValue(time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
                            break;
                    }
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            if (skip + page.Count < entities.Count)
            {
                writer.WriteString("@odata.nextLink", selfUrl + "?" + query.With("$skiptoken", (skip + page.Count).ToString(CultureInfo.InvariantCulture)));
            }
            writer.WriteEndObject();
        }
        // The content type declares odata.metadata=minimal, but no @odata.context is written. The
        // OData JSON format puts that context URL in minimal-metadata responses.
        return new HttpAnswer { ContentType = "application/json; odata.metadata=minimal; charset=utf-8", Body = stream.ToArray() };
    }
}
