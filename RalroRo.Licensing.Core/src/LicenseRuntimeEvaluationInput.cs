/*
 * Holds immutable, init-only inputs for runtime license evaluation. LicenseRuntimePolicy carries
 * the day thresholds for warnings, grace and online checks. LicenseRuntimeEvaluationInput carries
 * a snapshot of one license's facts, match results and timestamps.
 */
namespace RalroRo.Licensing.Core;

public sealed class LicenseRuntimePolicy
{
    public int GraceDaysAfterExpiry { get; init; }
    public int ExpiringSoonDays { get; init; } = 30;
    public int CriticalWarningDays { get; init; } = 7;
    public int OnlineCheckRequiredNearExpiryDays { get; init; } = 30;
    public bool SingleCriticalWarning { get; init; } = true;
    /// <summary>
    /// A single shared instance. Its grace period after expiry is 0 days, unlike the 3-day default
    /// in OfflineLicensePolicy.
    /// </summary>
    public static LicenseRuntimePolicy Default { get; } = new();
}

public sealed class LicenseRuntimeEvaluationInput
{
    public bool HasLicense { get; init; }
    public string LicenseId { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string ProductRole { get; init; } = string.Empty;
    public string DeploymentMode { get; init; } = string.Empty;
    public string UsageType { get; init; } = string.Empty;
    public string LicenseScope { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    public DateTimeOffset? ValidFromUtc { get; init; }
    public DateTimeOffset? ValidUntilUtc { get; init; }
    public bool IsLifetimeLicense { get; init; }
    /// <summary>
    /// SignatureValid, MachineMatch and ScopeMatch default to true, so an input built without them
    /// treats those checks as passed. ToRuntimeInput sets all three explicitly.
    /// </summary>
    public bool SignatureValid { get; init; } = true;
    public bool MachineMatch { get; init; } = true;
    public bool ScopeMatch { get; init; } = true;
    public bool Revoked { get; init; }
    public bool PendingApproval { get; init; }
    /// <summary>
    /// Captured at construction. Setting it pins the clock for a repeatable evaluation.
    /// </summary>
    public DateTimeOffset NowUtc { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, int> Limits { get; init; } = new Dictionary<string, int>();
    public string MachineFingerprintShort { get; init; } = string.Empty;
    public string LicenseFilePath { get; init; } = string.Empty;
    public DateTimeOffset? LastLocalValidationUtc { get; init; }
    public DateTimeOffset? LastOnlineCheckUtc { get; init; }
    public DateTimeOffset? LastRenewalNoticeUtc { get; init; }
    public LicenseStateDocument? State { get; init; }
}
