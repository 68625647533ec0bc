/*
 * Configuration for the licensing component: product identity, file and folder names for the
 * stored license, the verification public key, gateway address and timer intervals. Delegate
 * properties let the host supply device identifiers and extra artifact paths. Each Get method
 * calls its delegate and falls back to a default when no delegate is set or it returns null.
 * Validate rejects unsafe names and repairs out-of-range numbers in place, so it has to run before
 * these values are used to build paths or schedules.
 */
namespace RalroRo.MerkeziLisans;

using System.Collections.Generic;
using System;
using System.IO;
using System.Text.Json.Serialization;

public sealed class MerkeziLisansOptions
{
    public string ProductId { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductScope { get; set; } = string.Empty;
    public string LicenseFileName { get; set; } = "ralroro-license.json";
    public string AppDataCompanyName { get; set; } = "RalroRo";
    public string PublicKeyPem { get; set; } = string.Empty;
    public string GatewayBaseUrl { get; set; } = string.Empty;
    public int WarningDaysBeforeExpiry { get; set; } = 10;
    public int HealthPingIntervalHours { get; set; } = 24;
    public int RevocationCheckIntervalMinutes { get; set; } = 15;
    public bool HealthPingEnabled { get; set; } = true;
    public bool AllowUnsignedLicenseForDevelopment { get; set; }

    /// <summary>
    /// The delegates are excluded from JSON, so the options can be serialized without them.
    /// </summary>
    [JsonIgnore]
    public Func<string>? MachineFingerprintFactory { get; set; }

    [JsonIgnore]
    public Func<string>? ProductDeviceIdFactory { get; set; }

    [JsonIgnore]
    public Func<string>? CanonicalDeviceIdFactory { get; set; }

    [JsonIgnore]
    public Func<string>? InstallationIdFactory { get; set; }

    [JsonIgnore]
    public Func<IReadOnlyCollection<string>>? AdditionalLicenseArtifactPathsFactory { get; set; }

    [JsonIgnore]
    public Func<MerkeziLisansRevocationCheckResult, System.Threading.Tasks.ValueTask>? VerifiedRevocationCallback { get; set; }

    public string GetMachineFingerprint()
    {
        // A null result from the factory also falls through to the built-in fingerprint keyed by
        // ProductCode.
        return MachineFingerprintFactory?.Invoke() ?? MachineFingerprintProvider.CreateFingerprint(ProductCode);
    }

    public string GetProductDeviceId()
    {
        // Without a factory, the product device id is an empty string.
        return ProductDeviceIdFactory?.Invoke() ?? string.Empty;
    }

    public string GetCanonicalDeviceId()
    {
        // Revocation Verify requires this value to be 64 characters after trimming, so any factory
        // must return that form or revocation checks fail with a device mismatch.
        return CanonicalDeviceIdFactory?.Invoke()
            ?? RalroRo.Licensing.Core.MachineFingerprintProvider.CreateCanonicalDeviceId();
    }

    public string GetInstallationId()
    {
        return InstallationIdFactory?.Invoke() ?? string.Empty;
    }

    public IReadOnlyCollection<string> GetAdditionalLicenseArtifactPaths()
    {
        return AdditionalLicenseArtifactPathsFactory?.Invoke() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Throws InvalidOperationException for a missing or unsafe product code, scope, folder name or
    /// file name. A blank LicenseFileName and non-positive intervals are reset to their defaults
    /// instead; for example, WarningDaysBeforeExpiry of 0 becomes 10.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ProductCode))
            throw new InvalidOperationException("ProductCode boş olamaz.");

        if (!IsSafePathSegment(ProductCode, 128))
            throw new InvalidOperationException("ProductCode güvenli tek klasör adı olmalıdır.");

        if (string.IsNullOrWhiteSpace(ProductScope))
            throw new InvalidOperationException("ProductScope boş olamaz.");

        if (string.IsNullOrWhiteSpace(LicenseFileName))
            LicenseFileName = "ralroro-license.json";

        if (!IsSafePathSegment(LicenseFileName, 160))
            throw new InvalidOperationException("LicenseFileName güvenli tek dosya adı olmalıdır.");

        // AppDataCompanyName is never restored to a default here, so an empty value throws.
        if (!IsSafePathSegment(AppDataCompanyName, 128))
            throw new InvalidOperationException("AppDataCompanyName güvenli tek klasör adı olmalıdır.");

        if (WarningDaysBeforeExpiry < 1)
            WarningDaysBeforeExpiry = 10;

        if (HealthPingIntervalHours < 1)
            HealthPingIntervalHours = 24;

        if (RevocationCheckIntervalMinutes < 1)
            RevocationCheckIntervalMinutes = 15;
    }

    /// <summary>
    /// Checks the trimmed value, but the property itself keeps any surrounding spaces. For example,
    /// "..", "a/b" and a rooted path all return false, while "app" returns true when it fits the
    /// length limit.
    /// </summary>
    private static bool IsSafePathSegment(string value, int maxLength)
    {
        string trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length > 0 &&
               trimmed.Length <= maxLength &&
               trimmed is not "." and not ".." &&
               !Path.IsPathRooted(trimmed) &&
               !trimmed.Contains(Path.DirectorySeparatorChar) &&
               !trimmed.Contains(Path.AltDirectorySeparatorChar) &&
               trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
