/*
 * Asks a license gateway whether a given request JSON is on record: it POSTs the JSON to a status
 * endpoint built from a base URL and maps the reply to Known, Missing or Indeterminate. The
 * overload without a client creates one with an 8-second timeout and passes it to the main
 * overload. Bad input, a non-success HTTP status, a reply without explicit success, and caught
 * network, cancellation or parse failures all give Indeterminate instead of an exception. Each
 * response field may appear under either of two names, matched exactly and then
 * case-insensitively.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>Talebin sunucu kayıtlarında varlığını doğrular.</summary>
public static class GatewayRequestPresenceProbe
{
    public static async Task<GatewayRequestPresence> CheckAsync(
        string baseUrl,
        string requestJson,
        CancellationToken cancellationToken = default)
    {
        // The client is disposed when this overload returns; hitting the 8-second timeout raises
        // TaskCanceledException, which the main overload turns into Indeterminate.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        return await CheckAsync(
            http,
            baseUrl,
            requestJson,
            cancellationToken).ConfigureAwait(false);
    }

    public static async Task<GatewayRequestPresence> CheckAsync(
        HttpClient http,
        string baseUrl,
        string requestJson,
        CancellationToken cancellationToken = default)
    {
        // A null client or a blank body gives Indeterminate without any network call.
        if (http is null || string.IsNullOrWhiteSpace(requestJson))
            return GatewayRequestPresence.Indeterminate;

        var normalized = NormalizeBaseUrl(baseUrl);
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return GatewayRequestPresence.Indeterminate;

        var endpoint = normalized + "/api/license/status";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.TryAddWithoutValidation(
                "X-JT-Client",
                "RalroRo-RequestReceiptProbe");
            request.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json");

            // ResponseHeadersRead lets a failing status be rejected before the body is read.
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return GatewayRequestPresence.Indeterminate;

            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            // A missing or unreadable "ok"/"success" field counts as failure, just like an
            // explicit false.
            var success = ReadBool(root, "ok", "success");
            if (success != true) return GatewayRequestPresence.Indeterminate;

            var found = ReadBool(root, "known", "found");
            var status = ReadString(root, "status", "requestStatus");
            // A request the server knows but whose status is terminal, such as "Expired", is
            // reported as Missing, the same as an unknown request.
            if (found == true && IsTerminalRequestStatus(status))
                return GatewayRequestPresence.Missing;

            // found true gives Known, false gives Missing, and an absent or unreadable field gives
            // Indeterminate.
            return found.HasValue
                ? found.Value ? GatewayRequestPresence.Known : GatewayRequestPresence.Missing
                : GatewayRequestPresence.Indeterminate;
        }
        catch (Exception ex) when (ex is HttpRequestException
                                    or TaskCanceledException
                                    or JsonException
                                    or InvalidOperationException)
        {
            // InvalidOperationException also covers a JSON root that is not an object, such as an
            // array, because property lookups on it throw.
            return GatewayRequestPresence.Indeterminate;
        }
    }

    /// <summary>
    /// Case, surrounding spaces, underscores and hyphens are ignored, so " CANCEL_LED " and
    /// "cancelled" both match; a null or empty status is not terminal.
    /// </summary>
    private static bool IsTerminalRequestStatus(string? status)
        => (status ?? string.Empty).Trim()
               .Replace("_", string.Empty, StringComparison.Ordinal)
               .Replace("-", string.Empty, StringComparison.Ordinal)
               .ToLowerInvariant() is
            "rejected" or "canceled" or "archived" or "revoked" or "deleted"
            or "blocked" or "expired" or "passive" or "cancelled";

    /// <summary>
    /// At most one suffix is removed, case-insensitively, before trailing slashes are trimmed; a
    /// null URL becomes empty and then fails the absolute-URI check.
    /// </summary>
    private static string NormalizeBaseUrl(string? baseUrl)
    {
        var value = (baseUrl ?? string.Empty).Trim();
        foreach (var suffix in new[] { "/api/license/requests", "/api/license/status", "/api/license" })
        {
            if (value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                value = value[..^suffix.Length];
                break;
            }
        }
        return value.TrimEnd('/');
    }

    private static bool? ReadBool(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGetProperty(element, name, out var value)) continue;
            // The first name present decides: if "ok" exists but holds an object, the result is
            // null even when "success" is valid. Nonzero integers are true, and strings may be
            // "true"/"False" or "1"/"0".
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number when value.TryGetInt32(out var number) => number != 0,
                JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
                JsonValueKind.String when value.GetString() == "1" => true,
                JsonValueKind.String when value.GetString() == "0" => false,
                _ => null
            };
        }
        return null;
    }

    private static string ReadString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGetProperty(element, name, out var value)) continue;
            // A non-string value is skipped and the next name is tried; if nothing matches, the
            // result is empty, which is not a terminal status.
            if (value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.TryGetProperty(name, out value)) return true;
        // The case-insensitive fallback returns the first matching property in document order.
        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }
        value = default;
        return false;
    }
}
