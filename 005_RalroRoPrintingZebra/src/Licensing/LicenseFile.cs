using System.Collections.Generic;
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Eski Desktop biçimindeki lisans dosyası (license.lic); alanları 009 LegacyDesktopLicenseProjection ile
/// aynıdır ve LicenseSignerVerifier bunların bir kısmını sabit sırayla imzalı metne koyar.
/// </summary>
public sealed class LicenseFile
{
    public string SchemaVersion { get; set; } = "2.0";
    public string CustomerId { get; set; } = string.Empty;
    public string EntitlementId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string DeviceIdentityStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public List<DeviceIdentityAlias> DeviceAliases { get; set; } = [];
    public string InstallationId { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string IntendedUse { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ProductEdition { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string DeploymentMode { get; set; } = string.Empty;
    public string UsageType { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string LicenseServerUrl { get; set; } = string.Empty;
    public int OfflineGraceDays { get; set; }
    public string MinimumAppVersion { get; set; } = string.Empty;
    public string LicenseTier { get; set; } = string.Empty;
    public string LicenseDurationText { get; set; } = string.Empty;
    public bool RequireOnlineValidation { get; set; }
    public bool IsLifetimeLicense { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public DateTimeOffset IssuedUtc { get; set; }
    public LicenseFeatures Features { get; set; } = new();
    public string Signature { get; set; } = string.Empty;
    public string SignatureKind { get; set; } = string.Empty;
    public string CanonicalSha256 { get; set; } = string.Empty;

    /// <summary>Gateway'in imzaladığı ham gövde; boşsa imza yerelde kurulan canonical JSON üzerinden denenir.</summary>
    public string GatewayCanonicalJson { get; set; } = string.Empty;
}

/// <summary>
/// İmzalı lisansın yetkileri (009 LegacyDesktopFeatureProjection); hepsi kapalı başlar.
/// </summary>
public sealed class LicenseFeatures
{
    public bool AllowUpdates { get; set; }
    public bool AllowServiceMenu { get; set; }
    public bool AllowPrint { get; set; }
    public bool AllowTemplateEditor { get; set; }
}
