/*
 * Parses a batch response into four dictionaries keyed by command key: results, error text,
 * continuation offsets and totals. It also builds the per-command query strings that go into a
 * batch request. Parse reads each section only when it is a JSON object. Command serializes the
 * request object and hands each top-level property to AppendQuery, which recursively flattens it
 * into bracket-named, percent-encoded key=value pairs.
 */
using System.Text.Json;

namespace ZalsaDex.Services;

/// <summary>
/// Разобранный ответ batch на один вызов: результаты, ошибки, смещения продолжения и итоги по ключам команд.
/// </summary>
public sealed class BatchResult
{
    /// <summary>Все секции одним проходом.</summary>
    internal static BatchResult Parse(JsonElement result)
    {
        // A non-object input returns a result whose four dictionaries are all empty, instead of
        // throwing.
        var batch = new BatchResult();
        if (result.ValueKind != JsonValueKind.Object)
            return batch;

        // Clone gives each element its own copy, so results stay usable after the parsed response
        // document is disposed.
        foreach (var (key, element) in Section(result, "result"))
            batch.Results[key] = element.Clone();

        foreach (var (key, element) in Section(result, "result_error"))
            batch.Errors[key] = DescribeError(element);

        // Values that are not numbers, or do not fit in an int, are dropped silently, so such a
        // key is simply absent from Next.
        foreach (var (key, element) in Section(result, "result_next"))
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var next))
                batch.Next[key] = next;

        foreach (var (key, element) in Section(result, "result_total"))
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var total))
                batch.Totals[key] = total;

        return batch;
    }

    private static IEnumerable<(string Key, JsonElement Value)> Section(JsonElement result, string name)
    {
        // A missing section, or one that is not an object (for example an array), yields nothing.
        if (!result.TryGetProperty(name, out var section) || section.ValueKind != JsonValueKind.Object)
            yield break;
        foreach (var property in section.EnumerateObject())
            yield return (property.Name, property.Value);
    }

    private static string DescribeError(JsonElement error)
    {
        if (error.ValueKind != JsonValueKind.Object)
            return error.ToString();
        // A missing field becomes an empty string.
        var code = error.TryGetProperty("error", out var codeElement) ? codeElement.ToString() : "";
        var description = error.TryGetProperty("error_description", out var descriptionElement) ? descriptionElement.ToString() : "";
        // For example, {"error":"X","error_description":"Y"} gives "X - Y", and "X" alone when the
        // description is missing; a description with no code gives " - Y".
        return !string.IsNullOrEmpty(description) ? code + " - " + description : code;
    }

    public Dictionary<string, JsonElement> Results { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Errors { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> Next { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> Totals { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds a batch command string: nested objects and arrays keep bracket naming,
    /// booleans become Y/N, nulls and empty containers are omitted, and "auth" is skipped.
    /// </summary>
    public static string Command(string method, object request)
    {
        // Serializing with the runtime type means properties declared on derived types are
        // included too.
        var root = JsonSerializer.SerializeToElement(request, request.GetType());
        var parts = new List<string>();

        foreach (var property in root.EnumerateObject())
        {
            // Only the top-level "auth" property is skipped; an "auth" key nested inside another
            // value is still emitted.
            if (property.Name == "auth")
                continue;
            AppendQuery(parts, Uri.EscapeDataString(property.Name), property.Value);
        }

        // With no parameters, the bare method name is returned without a "?".
        return parts.Count == 0 ? method : method + "?" + string.Join("&", parts);
    }

    private static void AppendQuery(List<string> parts, string key, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                    AppendQuery(parts, $"{key}%5B{Uri.EscapeDataString(property.Name)}%5D", property.Value);
                return;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray())
                    AppendQuery(parts, $"{key}%5B{index++}%5D", item);
                return;
            case JsonValueKind.String:
                parts.Add($"{key}={Uri.EscapeDataString(value.GetString() ?? "")}");
                return;
            case JsonValueKind.Number:
                // The raw text keeps the number exactly as serialized, without parsing or
                // reformatting it.
                parts.Add($"{key}={value.GetRawText()}");
                return;
            case JsonValueKind.True:
            case JsonValueKind.False:
                parts.Add($"{key}={(value.GetBoolean() ? "Y" : "N")}");
                // Null and undefined values match no case, so their key is left out of the output
                // entirely.
                return;
        }
    }
}
