/*
 * Plain data shapes shared by the licensing code: the signed license document, the locally stored
 * state that records installation, last validation, tamper flags and revocation progress, the
 * fixed result returned after validation, and the telemetry payload for health pings. The types
 * hold no logic. String members default to empty rather than null and collections to empty
 * instances, so a partly filled JSON payload still deserializes into usable objects.
 */
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;

namespace RalroRo.MerkeziLisans;

/// <summary>
/// Server tarafından imzalanan lisans document'ı.
/// Offline validation için signature doğrulanır.
/// </summary>
public sealed class MerkeziLisansDocument
{
    /// <summary>
    /// Initializers run at construction, so a deserialized document keeps whatever version string
    /// the payload carries and falls back to this default only when the property is absent.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.3";
    public string LicenseId { get; set; } = string.Empty;
    /// <summary>
    /// When a V2 revocation command is checked against this document, a blank value here falls back
    /// to LicenseId.
    /// </summary>
    public string LicenseGrantId { get; set; } = string.Empty;
    /// <summary>
    /// Compared directly against a V2 revocation command's EntitlementId, with no fallback value.
    /// </summary>
    public string EntitlementId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string InstallationId { get; set; } = string.Empty;
    /// <summary>
    /// V2 revocation checks compare against this value and fall back to InstallationId when it is
    /// blank.
    /// </summary>
    public string ParkurInstanceId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    /// <summary>
    /// Must equal a revocation command's LicenseScope (ignoring case and surrounding spaces)
    /// whenever the command sets one.
    /// </summary>
    public string ProductScope { get; set; } = string.Empty;
    /// <summary>
    /// When this is blank, V2 revocation role checks compare against ProductCode instead.
    /// </summary>
    public string ProductRole { get; set; } = string.Empty;
    public string DeploymentMode { get; set; } = string.Empty;
    public string UsageType { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string Status { get; set; } = "active";
    /// <summary>
    /// The candidate selector ranks documents by this value and treats null as the earliest
    /// possible time.
    /// </summary>
    public DateTimeOffset? ValidFromUtc { get; set; }
    public DateTimeOffset? ValidUntilUtc { get; set; }
    public bool IsLifetime { get; set; }
    public List<string> Features { get; set; } = new();
    public Dictionary<string, int> Limits { get; set; } = new();
    public string Signature { get; set; } = string.Empty;
    public string SignatureKind { get; set; } = "MerkeziLisansV1";
    public string LegacyPayloadJson { get; set; } = string.Empty;
}

/// <summary>
/// Yerel lisans state'i: kurulum, son doğrulama, tamper ve iptal bilgileri.
/// </summary>
public sealed class MerkeziLisansState
{
    public string StateVersion { get; set; } = "1.2";
    /// <summary>
    /// Both timestamps are set when the object is built, so a new state starts at the current UTC
    /// time while a deserialized one keeps its stored values.
    /// </summary>
    public DateTimeOffset FirstInstallUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastWarningShownUtc { get; set; }
    public DateTimeOffset? LastHealthPingUtc { get; set; }

    public string LastValidatedLicenseId { get; set; } = string.Empty;
    public DateTimeOffset? LastValidatedValidFromUtc { get; set; }
    public DateTimeOffset? LastValidatedValidUntilUtc { get; set; }
    public bool LastValidatedIsLifetime { get; set; }
    public string LastLicenseHash { get; set; } = string.Empty;
    public bool ClockTamperSuspected { get; set; }
    public bool LicenseFileTamperSuspected { get; set; }
    /// <summary>
    /// Starts at 0, which is below the smallest SequenceNumber (1) that the revocation verifier
    /// accepts.
    /// </summary>
    public int LastRevocationSequence { get; set; }
    public string LastRevocationCommandId { get; set; } = string.Empty;
    public DateTimeOffset? RevokedAtUtc { get; set; }
}

/// <summary>
/// Lisans doğrulamasının döndürdüğü sonuç.
/// </summary>
public sealed class MerkeziLisansResult
{
    /// <summary>
    /// Members are init-only, so a result cannot change after it is built.
    /// </summary>
    public MerkeziLisansStatus Status { get; init; }

    public bool CanRun { get; init; }

    public bool IsLifetime { get; init; }

    public int? DaysRemaining { get; init; }

    public bool ShouldShowExpiryWarning { get; init; }

    public bool ShouldOfferRenewalRequest { get; init; }

    public string LicenseId { get; init; } = string.Empty;

    public string CustomerName { get; init; } = string.Empty;

    public string CompanyName { get; init; } = string.Empty;

    public DateTimeOffset? ValidUntilUtc { get; init; }

    public DateTimeOffset? ValidFromUtc { get; init; }

    /// <summary>
    /// Always false, and it is left out of JSON output.
    /// </summary>
    [JsonIgnore]
    public bool RequiresServerNow => false;

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Health ping'inde gönderilen minimum telemetri: ürün, makine, sürüm ve
/// lisans durumu.
/// </summary>
public sealed class MerkeziLisansHealthPing
{
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string InstallationId { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductScope { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the construction time in UTC; a deserialized ping keeps its incoming value.
    /// </summary>
    public DateTimeOffset LocalTimeUtc { get; set; } = DateTimeOffset.UtcNow;
    public string RuntimeStatus { get; set; } = string.Empty;
    public int? DaysRemaining { get; set; }
    public bool IsLifetime { get; set; }
}
