/*
 * Turns an object, a JsonElement or raw JSON text into deterministic JSON text, so the same
 * content always gives the same string whatever its property order or whitespace. All three entry
 * points use one recursive writer. It sorts object properties by ordinal name, drops excluded
 * names at every depth, and rewrites strings that read as date-times into UTC round-trip form.
 * Numbers keep their raw text, so 1.0 and 1 stay distinct.
 */
using System.Text;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

public static class JsonCanonicalizer
{
    public static string CanonicalizeObject(object value, params string[] excludedPropertyNames)
    {
        return Canonicalize(JsonSerializer.SerializeToElement(value, LicenseJson.Options), excludedPropertyNames);
    }

    public static string Canonicalize(JsonElement element, params string[] excludedPropertyNames)
    {
        // Excluded names are matched without regard to case at every nesting level, so excluding
        // "signature" also drops a nested "Signature"; a null array excludes nothing.
        var excluded = new HashSet<string>(excludedPropertyNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        WriteElement(sb, element, excluded);
        return sb.ToString();
    }

    public static string CanonicalizeRawJson(string json, params string[] excludedPropertyNames)
    {
        using var document = JsonDocument.Parse(json);
        return Canonicalize(document.RootElement, excludedPropertyNames);
    }

    private static void WriteElement(StringBuilder sb, JsonElement element, HashSet<string> excluded)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                var first = true;
                // Ordinal order puts uppercase before lowercase, so "B" is written before "a".
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (excluded.Contains(property.Name)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonSerializer.Serialize(property.Name));
                    sb.Append(':');
                    WriteElement(sb, property.Value, excluded);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var i = 0;
                foreach (var item in element.EnumerateArray())
                {
                    if (i++ > 0) sb.Append(',');
                    WriteElement(sb, item, excluded);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                // Any string that TryGetDateTimeOffset accepts, plain text that happens to parse
                // included, is converted to UTC and written with "O", so two offsets naming the
                // same instant produce the same output.
                if (element.TryGetDateTimeOffset(out var instant))
                {
                    // Zaman damgasının anlamını korumak için tüm imzacılar ortak ISO-8601/UTC ifadesini kullanır.
                    sb.Append(JsonSerializer.Serialize(instant.ToUniversalTime().ToString("O")));
                }
                else
                {
                    sb.Append(JsonSerializer.Serialize(element.GetString() ?? string.Empty));
                }
                break;
            case JsonValueKind.Number:
                // Exponent form and trailing zeros are kept exactly as they appear in the source.
                sb.Append(element.GetRawText());
                break;
            case JsonValueKind.True: sb.Append("true"); break;
            case JsonValueKind.False: sb.Append("false"); break;
            case JsonValueKind.Null:
            // A default JsonElement has kind Undefined and is written as null.
            case JsonValueKind.Undefined:
                sb.Append("null");
                break;
        }
    }
}
