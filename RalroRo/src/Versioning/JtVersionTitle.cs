/*
 * Builds window titles that end in " - [v<version>]". The version is read once from the running
 * assembly's attributes and then cached. Compose returns a title that already has the suffix as it
 * is. A blank title becomes the product prefix. A title ending in a plain " - 1.2.3" tail that
 * matches the current version loses that tail before the suffix is appended. HasSuffix lets
 * callers skip work when the title already ends correctly.
 */
using System;
using System.Linq;
using System.Reflection;

namespace RalroRo.Versioning;

internal static class JtVersionTitle
{
    internal const string ProductPrefix = "RalroRo";

    /// <summary>
    /// Lazily filled caches: Version and Suffix are resolved on first read and reused afterwards.
    /// </summary>
    private static string? _cachedVersion;
    private static string? _cachedSuffix;

    internal static string Version => _cachedVersion ??= ResolveVersion();

    internal static string Suffix => _cachedSuffix ??= " - [v" + Version + "]";

    internal static bool HasSuffix(string? title)
    {
        return !string.IsNullOrEmpty(title) && title.EndsWith(Suffix, StringComparison.Ordinal);
    }

    internal static string Compose(string? title)
    {
        return Compose(title, Version);
    }

    internal static string Compose(string? title, string version)
    {
        var suffix = " - [v" + version + "]";
        // An already-suffixed title comes back unchanged, so applying Compose twice yields the
        // same title.
        if (!string.IsNullOrEmpty(title) && title.EndsWith(suffix, StringComparison.Ordinal))
        {
            return title;
        }

        return (string.IsNullOrWhiteSpace(title)
            ? ProductPrefix
            : StripPlainVersionTail(title!.TrimEnd(), version)) + suffix;
    }

    private static string StripPlainVersionTail(string title, string version)
    {
        var dashIndex = title.LastIndexOf(" - ", StringComparison.Ordinal);
        // No separator, or a separator at index 0 that would leave no title body, keeps the title
        // as it is.
        if (dashIndex <= 0)
        {
            return title;
        }

        var suffix = title.Substring(0, dashIndex).TrimEnd();
        // Only the last " - " segment is checked, so "A - B - 1.2.3" is reduced to "A - B".
        if (suffix.Length == 0 || !IsSameVersion(title.Substring(dashIndex + " - ".Length), version))
        {
            return title;
        }

        return suffix;
    }

    private static bool IsSameVersion(string tail, string version)
    {
        var tailParts = tail.Split('.');
        // Only three or four dot-separated groups of plain digits count as a version tail, so text
        // like "beta" or "1.x.3" is kept.
        if (tailParts.Length is < 3 or > 4)
        {
            return false;
        }

        foreach (var part in tailParts)
        {
            if (part.Length == 0 || part.Any(c => c is < '0' or > '9'))
            {
                return false;
            }
        }

        if (!System.Version.TryParse(tail, out var tailVersion))
        {
            return false;
        }

        if (!System.Version.TryParse(version, out var currentVersion))
        {
            return false;
        }

        // Math.Max maps an unset Build or Revision (-1) to 0. For current "1.2", tail "1.2.0"
        // matches. A three-part tail ignores Revision.
        return tailVersion.Major == currentVersion.Major
            && tailVersion.Minor == currentVersion.Minor
            && tailVersion.Build == Math.Max(currentVersion.Build, 0)
            && (tailParts.Length == 3
                || tailVersion.Revision == Math.Max(currentVersion.Revision, 0));
    }

    private static string ResolveVersion()
    {
        // Falls back to this class's own assembly when there is no entry assembly.
        var entry = Assembly.GetEntryAssembly() ?? typeof(JtVersionTitle).Assembly;
        var fileVersion = GetAttribute<AssemblyFileVersionAttribute>(entry)?.Version;
        // The file version is used only when it has four parts; "1.2.3" has Revision -1 and falls
        // through to the next source.
        if (IsFourPartVersion(fileVersion))
        {
            return fileVersion!;
        }

        var informational = GetAttribute<AssemblyInformationalVersionAttribute>(entry)?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational!.IndexOf('+');
            // Cuts everything from the first '+', so "1.2.3+meta" becomes "1.2.3".
            return plus > 0 ? informational[..plus] : informational;
        }

        return entry.GetName().Version?.ToString() ?? "0.0.0.0";
    }

    private static bool IsFourPartVersion(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && System.Version.TryParse(value, out var version)
            && version.Revision >= 0;
    }

    private static T? GetAttribute<T>(Assembly assembly) where T : Attribute
    {
        return (T?)Attribute.GetCustomAttribute(assembly, typeof(T));
    }
}
