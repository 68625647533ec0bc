using System;

namespace RalroRo.MerkeziLisans;

/// <summary>
/// A revoked device may only resume local use after both the signed revocation
/// command and a newly verified replacement license are present.
/// </summary>
public static class MerkeziLisansReactivationPolicy
{
    /// <summary>
    /// Succeeds only when there is a revocation command with a license id, the active license can
    /// run, and its id differs from the revoked one, compared trimmed and case-insensitive.
    /// </summary>
    public static bool TryValidate(
        MerkeziLisansRevocationCommand? revokedCommand,
        bool activeLicenseCanRun,
        string? activeLicenseId,
        out string error)
    {
        error = string.Empty;

        if (revokedCommand == null ||
            string.IsNullOrWhiteSpace(revokedCommand.LicenseId))
        {
            error = "verified_revocation_command_missing";
            return false;
        }

        if (!activeLicenseCanRun ||
            string.IsNullOrWhiteSpace(activeLicenseId))
        {
            error = "replacement_license_not_verified";
            return false;
        }

        // Trimming both ids stops a revoked id padded with spaces from passing as a new license.
        string activeIdentity = activeLicenseId.Trim();

        if (string.Equals(
                revokedCommand.LicenseId.Trim(),
                activeIdentity,
                StringComparison.OrdinalIgnoreCase))
        {
            error = "revoked_license_identity_reused";
            return false;
        }

        return true;
    }
}
