/*
 * Defines the contracts for silently recovering a license from the service. Create gathers device
 * evidence and installation identity for the current product into a LicenseRecoveryRequest.
 * ToActivationRequest recasts that request as an activation payload marked as a recovery. The
 * service's answer is carried by LicenseRecoveryResult, whose status is compared through a lenient
 * text rule rather than exact equality.
 */
using System.Security.Cryptography;

namespace RalroRo.Licensing.Core;

public static class LicenseRecoveryStatuses
{
    public const string Active = "Active";
    public const string Expired = "Expired";
    public const string PendingRenewal = "PendingRenewal";
    public const string IssuedWaitingPull = "IssuedWaitingPull";
    public const string Revoked = "Revoked";
    public const string NoEntitlement = "NoEntitlement";
    public const string DeviceVerificationRequired = "DeviceVerificationRequired";
    public const string ManualReviewRequired = "ManualReviewRequired";
    public const string ServiceUnavailable = "ServiceUnavailable";

    /// <summary>
    /// Both sides go through Normalize, and case is ignored, so "issued-waiting pull" matches
    /// IssuedWaitingPull.
    /// </summary>
    public static bool Is(string? value, string expected)
        => string.Equals(Normalize(value), Normalize(expected), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes every hyphen, underscore and space, including inner ones, but leaves letter case
    /// unchanged. Null becomes an empty string.
    /// </summary>
    public static string Normalize(string? value)
        => (value ?? string.Empty).Trim().Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
}

public sealed class LicenseRecoveryRequest
{
    /// <summary>
    /// Each new instance gets 32 fresh random bytes from the cryptographic generator, written as 64
    /// uppercase hex characters. Deserialization replaces the value when the JSON has one.
    /// </summary>
    public string RequestProof { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public string ProductId { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string DeviceIdentityStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public List<DeviceIdentityAlias> DeviceAliases { get; set; } = new();
    public string ProductDeviceId { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public string CurrentLicenseId { get; set; } = string.Empty;

    /// <summary>
    /// Fails early in two cases: a null profile throws ArgumentNullException, and device evidence
    /// judged insufficient throws InvalidOperationException before any installation identity is
    /// loaded or created. The fingerprint is trimmed and upper-cased once and used both for the
    /// product device id and for the stored fingerprint.
    /// </summary>
    public static LicenseRecoveryRequest Create(
        ProductLicenseProfile profile,
        string machineFingerprint,
        string clientVersion,
        string currentLicenseId = "",
        DeviceIdentityEvidence? deviceIdentityOverride = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        DeviceIdentityEvidence deviceIdentity = deviceIdentityOverride ?? MachineFingerprintProvider.CreateIdentityEvidence();
        if (!deviceIdentity.HasSufficientEvidence)
            throw new InvalidOperationException("Sessiz lisans kurtarma için güvenli cihaz kanıtı üretilemedi.");
        ProductInstallationIdentity installation = ProductIdentityService.LoadOrCreate(profile);
        string normalizedFingerprint = (machineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        return new LicenseRecoveryRequest
        {
            ProductId = profile.ProductId.ToString("D"),
            ProductRole = profile.ProductRole,
            LicenseScope = profile.LicenseScope,
            CanonicalDeviceId = deviceIdentity.CanonicalDeviceId,
            CanonicalDeviceIdStandard = deviceIdentity.Standard,
            DeviceIdentityStandard = deviceIdentity.Standard,
            DeviceAliases = deviceIdentity.Aliases,
            ProductDeviceId = ProductIdentityService.CreateProductDeviceId(profile.ProductId, normalizedFingerprint),
            InstallationId = installation.InstallationId,
            MachineFingerprint = normalizedFingerprint,
            ClientVersion = (clientVersion ?? string.Empty).Trim(),
            CurrentLicenseId = (currentLicenseId ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// The role, mode and usage come from splitting LicenseScope. The role falls back to
    /// ProductRole when the split gives none, and a request id is generated from the role and
    /// current time when none is passed. Customer and contact fields stay at their defaults, and
    /// RecoveryAttempt and RequestType mark the payload as a recovery.
    /// </summary>
    public ActivationRequestPayload ToActivationRequest(string requestId = "")
    {
        (string role, string mode, string usage) = LicenseScopeBuilder.SplitScope(LicenseScope);

        return new ActivationRequestPayload
        {
            RequestId = string.IsNullOrWhiteSpace(requestId)
                ? OfflineActivationService.BuildRequestId(ProductRole, DateTimeOffset.UtcNow)
                : requestId.Trim(),
            RequestProof = RequestProof,
            ProductId = ProductId,
            ProductRole = string.IsNullOrWhiteSpace(role) ? ProductRole : role,
            DeploymentMode = mode,
            UsageType = usage,
            LicenseScope = LicenseScope,
            ProductScope = LicenseScope,
            CanonicalDeviceId = CanonicalDeviceId,
            CanonicalDeviceIdStandard = CanonicalDeviceIdStandard,
            DeviceIdentityStandard = DeviceIdentityStandard,
            DeviceAliases = DeviceAliases,
            ProductDeviceId = ProductDeviceId,
            InstallationId = InstallationId,
            MachineFingerprint = MachineFingerprint,
            ClientVersion = ClientVersion,
            AppVersion = ClientVersion,
            CurrentLicenseId = CurrentLicenseId,
            RecoveryAttempt = true,
            RequestType = "Recovery"
        };
    }
}

/// <summary>
/// The defaults are not Ok and ServiceUnavailable, so a result that was never filled in reads as a
/// service outage rather than a success.
/// </summary>
public sealed class LicenseRecoveryResult
{
    public bool Ok { get; set; }
    public string Status { get; set; } = LicenseRecoveryStatuses.ServiceUnavailable;
    public string Error { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string EntitlementId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public CustomerProfileSnapshot? Customer { get; set; }
    public LicensePayload? License { get; set; }
    /// <summary>
    /// True for an active license and for one issued but not yet pulled, using the
    /// separator-insensitive status comparison.
    /// </summary>
    public bool IsActiveLike => LicenseRecoveryStatuses.Is(Status, LicenseRecoveryStatuses.Active)
        || LicenseRecoveryStatuses.Is(Status, LicenseRecoveryStatuses.IssuedWaitingPull);
}

public sealed class CustomerProfileSnapshot
{
    public string CustomerId { get; set; } = string.Empty;
    public string CurrentName { get; set; } = string.Empty;
    public string CurrentCompany { get; set; } = string.Empty;
    public string CurrentPhone { get; set; } = string.Empty;
    public string CurrentEmail { get; set; } = string.Empty;
    public string EntitlementId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
    public DateTimeOffset? PreviousValidFromUtc { get; set; }
    public DateTimeOffset? PreviousValidUntilUtc { get; set; }
    public string PreviousLicenseId { get; set; } = string.Empty;
    public bool Lifetime { get; set; }
}
