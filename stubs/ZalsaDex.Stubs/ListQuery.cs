// Part of the Bitrix24 portal stand-in: the list rules the portal applies to REST parameters
// (filter with operator prefixes, select, order, paging) and the bracket query strings of batch
// commands, worked on the records of the stand-in's data file.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace ZalsaDex.Stubs;

/// <summary>
/// Apply keeps the rows for which every filter key passes Matches, then sorts them by the first
/// order entry, or by ID ascending when there is none. Matches splits the first listed operator
/// prefix off each key. Compare settles every test and every sort by trying numbers, then dates,
/// then text without case. PortalStub uses Select on each answered row and ParseQuery on each batch
/// command's query. Field names are always compared through Key.
/// </summary>
public static class ListQuery
{
    private static readonly string[] Operators = ["!@", ">=", "<=", "!=", "!%", "=%", "@", "%", "!", ">", "<", "="];

    /// <summary>Field names match regardless of case and underscores (TITLE, title; CREATED_DATE, createdDate).</summary>
    public static string Key(string name) => name.Replace("_", "").ToLowerInvariant();

    public static JsonNode? Field(JsonObject row, string name) =>
        row.FirstOrDefault(p => Key(p.Key) == Key(name)).Value;

    /// <summary>A parameter by name regardless of case (filter, FILTER).</summary>
    public static JsonNode? Param(JsonObject parameters, string name) =>
        parameters.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    public static string? Text(JsonNode? node) => node switch
    {
        null => null,
        JsonValue value => value.ToString(),
        _ => node.ToJsonString()
    };

    public static int? Int(JsonNode? node) =>
        int.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    public static List<JsonObject> Apply(IEnumerable<JsonObject> rows, JsonNode? filter, JsonNode? order)
    {
        var conditions = (filter as JsonObject)?.ToList() ?? [];
        var matching = rows.Where(row => conditions.All(c => Matches(row, c.Key, c.Value)));
        var by = (order as JsonObject)?.FirstOrDefault() ?? new KeyValuePair<string, JsonNode?>("ID", "ASC");
        var comparer = Comparer<string?>.Create(Compare);
        return (Text(by.Value)?.Equals("DESC", StringComparison.OrdinalIgnoreCase) == true
            ? matching.OrderByDescending(r => Text(Field(r, by.Key)), comparer)
            : matching.OrderBy(r => Text(Field(r, by.Key)), comparer)).ToList();
    }

    public static bool Matches(JsonObject row, string key, JsonNode? value)
    {
        var op = Operators.FirstOrDefault(key.StartsWith) ?? "";
        var actual = Field(row, key[op.Length..]);
        var actualValues = actual is JsonArray list ? list.Select(Text).ToList() : [Text(actual)];
        var wanted = value is JsonArray array ? array.Select(Text).ToList()
            : op is "@" or "!@" ? (Text(value) ?? "").Split(',').Select(s => (string?)s.Trim()).ToList()
            : [Text(value)];
        bool Any(Func<string?, string?, bool> test) => actualValues.Any(a => wanted.Any(w => test(a, w)));
        return op switch
        {
            "" or "=" or "@" => Any((a, w) => Compare(a, w) == 0),
            "!" or "!=" or "!@" => !Any((a, w) => Compare(a, w) == 0),
            "%" => Any((a, w) => Like(a, w, contains: true)),
            "=%" => Any((a, w) => Like(a, w, contains: false)),
            "!%" => !Any((a, w) => Like(a, w, contains: true)),
            ">" => Any((a, w) => a != null && Compare(a, w) > 0),
            ">=" => Any((a, w) => a != null && Compare(a, w) >= 0),
            "<" => Any((a, w) => a != null && Compare(a, w) < 0),
            _ => Any((a, w) => a != null && Compare(a, w) <= 0),
        };
    }

    /// <summary>Numbers as numbers, dates as instants, anything else as text without case.</summary>
    public static int Compare(string? a, string? b)
    {
        a ??= "";
        b ??= "";
        if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x)
            && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y))
            return x.CompareTo(y);
        if (a.Contains('-') && b.Contains('-')
            && DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d1)
            && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d2))
            return d1.CompareTo(d2);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SQL LIKE: % in the pattern is any text; "contains" also lets text stand on both sides.</summary>
    private static bool Like(string? actual, string? pattern, bool contains)
    {
        var body = string.Join(".*", (pattern ?? "").Split('%').Select(Regex.Escape));
        return Regex.IsMatch(actual ?? "", contains ? $".*{body}.*" : $"^{body}$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>Only the selected fields (and the id); no select, "*" keeps all, "UF_*" all user fields.</summary>
    public static JsonObject Select(JsonObject row, JsonNode? select)
    {
        var names = (select as JsonArray)?.Select(Text).OfType<string>().Where(n => n.Length > 0).ToList() ?? [];
        var all = names.Count == 0 || names.Contains("*");
        var userFields = names.Contains("UF_*");
        var keys = names.Select(Key).Append("id").ToHashSet();
        var picked = new JsonObject();
        foreach (var (key, value) in row)
        {
            if (all || keys.Contains(Key(key)) || (userFields && key.StartsWith("UF", StringComparison.OrdinalIgnoreCase)))
                picked[key] = value?.DeepClone();
        }
        return picked;
    }

    /// <summary>A batch command's query (select%5B0%5D=ID&amp;filter%5B%25TITLE%5D=a) as nested parameters.</summary>
    public static JsonObject ParseQuery(string query)
    {
        var root = new JsonObject();
        var pairs = HttpUtility.ParseQueryString(query);
        foreach (var name in pairs.AllKeys.OfType<string>())
        {
            var path = Regex.Matches(name, @"^[^\[]+|\[([^\]]*)\]").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
            var node = root;
            foreach (var segment in path[..^1])
                node = node[segment] as JsonObject ?? (JsonObject)(node[segment] = new JsonObject());
            node[path[^1]] = pairs[name];
        }
        return (JsonObject)ListsToArrays(root)!;
    }

    private static JsonNode? ListsToArrays(JsonNode? node)
    {
        if (node is not JsonObject obj)
            return node?.DeepClone();
        var items = obj.Select(p => (p.Key, Value: ListsToArrays(p.Value))).ToList();
        if (items.Count > 0 && items.Select((p, i) => p.Key == i.ToString(CultureInfo.InvariantCulture)).All(ok => ok))
            return new JsonArray(items.Select(p => p.Value).ToArray());
        var result = new JsonObject();
        foreach (var (key, value) in items)
            result[key] = value;
        return result;
    }
}
