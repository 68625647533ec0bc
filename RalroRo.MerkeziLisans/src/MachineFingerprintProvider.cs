/*
 * Uses the shared computer identifier as the machine fingerprint, and cuts fingerprints down to a
 * short uppercase prefix.
 */
using SharedMachineIdentity = RalroRo.Licensing.Core.MachineFingerprintProvider;

namespace RalroRo.MerkeziLisans;

public static class MachineFingerprintProvider
{
    public static string CreateFingerprint(string productCode)
        => SharedMachineIdentity.CreateComputerId();

    /// <summary>
    /// For example, " ab12cd34ef56gh78 " becomes "AB12CD34EF56".
    /// </summary>
    public static string Short(string fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            return string.Empty;
        }

        var value = fingerprint.Trim().ToUpperInvariant();
        return value.Length <= 12 ? value : value[..12];
    }
}
