/*
 * Source lists from a chat response are deduplicated in first-seen order, and link strings are
 * accepted only when they are absolute with an http or https scheme.
 */
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Desktop;

/// <summary>Sohbet ve araştırma kaynaklarını tekrarsız birleştirir ve güvenli bağlantıları ayıklar.</summary>
internal static class RalroRoAiSourceRules
{
    public static IReadOnlyList<RalroRoAiSourceDto> Merge(RalroRoAiChatResponse response)
    {
        var all = response.Sources.Concat(response.Research?.Sources ?? []);
        var list = new List<RalroRoAiSourceDto>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in all)
        {
            // A source with a URL is keyed by its trimmed URL, without regard to case. A source
            // without one is keyed by type, id and title joined with '|'. Direct sources come
            // before research sources, so a direct source wins over a duplicate found by research.
            var key = string.IsNullOrWhiteSpace(item.Url) ? item.SourceType + "|" + item.SourceId + "|" + item.Title : item.Url.Trim();
            if (seen.Add(key))
                list.Add(item);
        }
        return list;
    }

    /// <summary>Yalnız http/https adreslerini tarayıcıda açma adayı kabul eder.</summary>
    public static bool TryGetSafeLink(string? value, out Uri uri) {
        // When this returns false, the out value is null even though its type is not nullable.
        uri = null!;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var parsed))
            return false;
        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            return false;
        uri = parsed;
        return true;
    }
}
