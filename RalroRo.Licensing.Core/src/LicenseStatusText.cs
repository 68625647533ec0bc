/*
 * Classifies free-text license status values into active, pending, issued-awaiting-pull and
 * revoked groups. It compares normalized forms against fixed lists of accepted spellings.
 */
namespace RalroRo.Licensing.Core;

public static class LicenseStatusText
{
    public static bool IsActive(string? status)
        => Matches(status, "approved", "active", "valid", "renewed", "onaylandi", "onaylandı");

    public static bool IsPending(string? status)
        => Matches(status, "pending", "pending_request", "request_pending", "beklemede");

    public static bool IsIssuedWaitingPull(string? status)
        => Matches(status, "issued", "issuedwaitingpull", "issued_waiting_pull", "waiting_pull", "sent_waiting_pull", "lisans gönderildi - müşteri çekmesi bekleniyor");

    public static bool IsRevoked(string? status)
        => Matches(status, "revoked", "blocked", "passive_root_delete", "rejected", "cancelled", "canceled");

    /// <summary>
    /// Both the input and each accepted spelling are normalized, so list entries may use spaces or
    /// hyphens.
    /// </summary>
    private static bool Matches(string? status, params string[] expected)
    {
        string normalized = Normalize(status);
        return expected.Any(x => normalized == Normalize(x));
    }

    /// <summary>
    /// Lower-cases the value and turns hyphens and spaces into underscores, so "Issued-Waiting
    /// Pull" becomes "issued_waiting_pull". Separators are kept, unlike
    /// LicenseRecoveryStatuses.Normalize, which removes them.
    /// </summary>
    public static string Normalize(string? status)
        => (status ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
}
