/*
 * Exposes the current machine's canonical device id, its identity evidence and a device-match
 * check, each passed straight to MachineFingerprintProvider; Standard names the id scheme those
 * values follow.
 */
namespace RalroRo.Licensing.Core;

public static class HardwareInfo
{
    public static string Standard => "JT-CANONICAL-DEVICE-ID-V3";

    public static string GetHardwareId()
        => MachineFingerprintProvider.CreateCanonicalDeviceId();

    public static DeviceIdentityEvidence GetEvidence()
        => MachineFingerprintProvider.CreateIdentityEvidence();

    public static bool IsCurrentDevice(
        string? canonicalDeviceId,
        string? standard = null,
        IEnumerable<DeviceIdentityAlias>? signedAliases = null,
        DeviceIdentityEvidence? currentIdentityOverride = null)
        => MachineFingerprintProvider.MatchesDeviceIdentity(
            canonicalDeviceId,
            standard,
            signedAliases,
            currentIdentityOverride);
}
