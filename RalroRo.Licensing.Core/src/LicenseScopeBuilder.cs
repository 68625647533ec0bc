/*
 * Normalizes scopes of the form role:deployment:usage so that scopes written differently compare
 * equal. Each part is trimmed, has the Turkish i variants folded to ASCII and is filtered down to
 * letters, digits, '-', '.' and '_'. The usage part is also uppercased and mapped from synonyms to
 * one canonical name. Build joins the non-empty parts with ':', NormalizeScope runs three-part
 * input back through Build, and SplitScope takes a scope apart again.
 */
using System.Linq;

namespace RalroRo.Licensing.Core;

public static class LicenseScopeBuilder
{
    public static string Build(string productRole, string deploymentMode, string usageType)
    {
        var normalizedRole = NormalizeToken(productRole);
        var normalizedDeployment = NormalizeToken(deploymentMode);
        var normalizedUsage = NormalizeUsageType(usageType);
        // Empty parts are dropped, not kept as blanks, so a missing deployment gives role:usage,
        // which has only two parts.
        return string.Join(':', new[] { normalizedRole, normalizedDeployment, normalizedUsage }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    public static string NormalizeScope(string? scope)
    {
        var parts = (scope ?? string.Empty).Split(':').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        // Anything other than exactly three non-empty parts becomes a single token, and the
        // character filter removes the ':' separators, so "a:b" becomes "ab".
        if (parts.Length != 3)
            return NormalizeToken(scope);

        return Build(parts[0], parts[1], parts[2]);
    }

    public static string NormalizeToken(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        normalized = normalized.Replace('ı', 'i').Replace('İ', 'I');
        normalized = new string(normalized.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_').ToArray());
        return normalized.Trim('_', '-', '.');
    }

    public static string NormalizeUsageType(string? value)
    {
        // Inner spaces are already gone, so "Mobile Admin" becomes MOBILEADMIN and maps to
        // MOBIL_ADMIN; unknown values pass through uppercased.
        var normalized = NormalizeToken(value).ToUpperInvariant();
        return normalized switch
        {
            "ETIKETYAZDIRMA" or "YAZICI" or "YAZDIRMA" => "ETIKET_YAZDIRMA",
            "ETIKET" or "ETIKETLEME" => "ETIKETLEME",
            "WEIGHING" or "TARTI" or "WEIGHER" => "TARTI",
            "MOBILE" or "MOBIL" => "MOBIL",
            "MOBILADMIN" or "MOBILEADMIN" or "MOBIL_ADMIN" => "MOBIL_ADMIN",
            _ => normalized
        };
    }

    public static (string ProductRole, string DeploymentMode, string UsageType) SplitScope(string? scope)
    {
        var parts = (scope ?? string.Empty).Split(':').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        // Fewer than three parts gives three empty strings, while extra parts past the third are
        // ignored, which differs from NormalizeScope's exact-three rule.
        if (parts.Length < 3)
            return (string.Empty, string.Empty, string.Empty);

        return (NormalizeToken(parts[0]), NormalizeToken(parts[1]), NormalizeUsageType(parts[2]));
    }
}

/// <summary>
/// Ok fills in a fixed success message plus the given kind, hash and canonical text; Fail sets only
/// the message and leaves those fields empty.
/// </summary>
public sealed class LicenseSignatureVerificationResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string SignatureKind { get; init; } = string.Empty;

    public string CanonicalSha256 { get; init; } = string.Empty;

    public string CanonicalJsonUsed { get; init; } = string.Empty;

    public static LicenseSignatureVerificationResult Ok(string kind, string sha, string canonical) => new()
    {
        Success = true,
        Message = "Lisans imzası doğrulandı.",
        SignatureKind = kind,
        CanonicalSha256 = sha,
        CanonicalJsonUsed = canonical
    };

    public static LicenseSignatureVerificationResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
