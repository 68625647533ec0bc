/*
 * DeviceIdentitySource carries a raw identifier and its kind. DeviceIdentityAlias holds a hashed
 * value with first-seen and last-seen times. DeviceIdentityEvidence bundles a canonical identifier
 * with its aliases.
 */
namespace RalroRo.Licensing.Core;

public sealed class DeviceIdentityEvidence
{
    public string CanonicalDeviceId { get; init; } = string.Empty;
    public string Standard { get; init; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string Confidence { get; init; } = "Insufficient";
    public bool TpmBacked { get; init; }
    public List<DeviceIdentityAlias> Aliases { get; init; } = [];
    /// <summary>
    /// True only when the identifier is exactly 64 characters and at least one alias exists, so a
    /// default instance is false.
    /// </summary>
    public bool HasSufficientEvidence => CanonicalDeviceId.Length == 64 && Aliases.Count > 0;
}

public sealed class DeviceIdentityAlias
{
    public string Kind { get; set; } = string.Empty;
    public string ValueHash { get; set; } = string.Empty;
    public string Standard { get; set; } = "JT-DEVICE-ALIAS-HASH-V1";
    public bool TpmBacked { get; set; }
    public DateTimeOffset FirstSeenUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record DeviceIdentitySource(string Kind, string RawValue, bool TpmBacked = false);
