/*
 * Reduces a signed LicensePayload to the flat legacy Desktop shape that older readers expect. From
 * copies the identity, product and policy fields, using the payload's effective values for scope,
 * tier, lifetime and validity dates. It collapses the payload's feature-name list into the four
 * booleans of LegacyDesktopFeatureProjection. It also carries over the signature, the signed
 * canonical JSON and its SHA-256, computing the hash when the payload has none.
 */
namespace RalroRo.Licensing.Core;

/// <summary>
/// Legacy yüzeyler hâlâ sunucu zarfına değil, eski Desktop payload'ına bakıyor.
/// Bu projeksiyon aynı imzalı sözleşmeyi eski payload şekline indirir.
/// </summary>
public sealed class LegacyDesktopLicenseProjection
{
    /// <summary>
    /// These defaults only apply to instances built directly; From assigns every property from the
    /// payload.
    /// </summary>
    public string SchemaVersion { get; set; } = "2.0";
    public string CustomerId { get; set; } = string.Empty;
    public string EntitlementId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Both standard defaults hold the same string as HardwareInfo.Standard.
    /// </summary>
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
    /// <summary>
    /// Zero unless set; From copies the payload's value.
    /// </summary>
    public int OfflineGraceDays { get; set; }
    public string MinimumAppVersion { get; set; } = string.Empty;
    public string LicenseTier { get; set; } = string.Empty;
    public string LicenseDurationText { get; set; } = string.Empty;
    public bool RequireOnlineValidation { get; set; }
    public bool IsLifetimeLicense { get; set; }

    /// <summary>
    /// İmzalı paketin efektif değerinden gelir; süresiz lisansta boştur.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; set; }
    /// <summary>
    /// From fills this from EffectiveValidFromUtc, the start of validity.
    /// </summary>
    public DateTimeOffset IssuedUtc { get; set; }

    public LegacyDesktopFeatureProjection Features { get; set; } = new();
    public string Signature { get; set; } = string.Empty;
    public string SignatureKind { get; set; } = string.Empty;
    /// <summary>
    /// When From computes this value, it is the Sha256Hex of GatewayCanonicalJson.
    /// </summary>
    public string CanonicalSha256 { get; set; } = string.Empty;

    /// <summary>İmzalı ham gövde; boşsa eski payload JSON'u kullanılır.</summary>
    public string GatewayCanonicalJson { get; set; } = string.Empty;

    public static LegacyDesktopLicenseProjection From(LicensePayload payload, ProductLicenseProfile profile)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(profile);
        // Feature matching ignores case, so "label_print" in the payload grants AllowPrint.
        var features = payload.Features.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Whitespace-only gateway JSON counts as missing and falls back to LegacyPayloadJson.
        var gatewayJson = string.IsNullOrWhiteSpace(payload.GatewayCanonicalJson)
            ? payload.LegacyPayloadJson
            : payload.GatewayCanonicalJson;
        // A hash is computed only when the payload has none and there is JSON to hash; a hash
        // already in the payload is kept as it is, even when the JSON came from the legacy
        // fallback.
        var gatewayHash = string.IsNullOrWhiteSpace(payload.CanonicalSha256) && !string.IsNullOrWhiteSpace(gatewayJson)
            ? LicenseSignatureVerifier.Sha256Hex(gatewayJson)
            : payload.CanonicalSha256;
        // IntendedUse falls back to UsageType when it is blank, and ExpiresUtc is null for
        // lifetime licenses whatever EffectiveValidUntilUtc holds. AllowPrint is granted by any of
        // three feature names and AllowTemplateEditor by either of two.
        return new LegacyDesktopLicenseProjection
        {
            SchemaVersion = payload.SchemaVersion,
            CustomerId = payload.CustomerId,
            EntitlementId = payload.EntitlementId,
            DeviceId = payload.DeviceId,
            ProductId = payload.ProductId,
            ProductDeviceId = payload.ProductDeviceId,
            CanonicalDeviceId = payload.CanonicalDeviceId,
            CanonicalDeviceIdStandard = payload.CanonicalDeviceIdStandard,
            DeviceIdentityStandard = payload.DeviceIdentityStandard,
            DeviceAliases = payload.DeviceAliases,
            InstallationId = payload.InstallationId,
            LicenseId = payload.LicenseId,
            CustomerName = payload.CustomerName,
            IntendedUse = string.IsNullOrWhiteSpace(payload.IntendedUse) ? payload.UsageType : payload.IntendedUse,
            ProductName = payload.ProductName,
            ProductEdition = payload.ProductEdition,
            ProductRole = payload.ProductRole,
            DeploymentMode = payload.DeploymentMode,
            UsageType = payload.UsageType,
            LicenseScope = payload.EffectiveLicenseScope,
            MachineFingerprint = payload.MachineFingerprint,
            LicenseServerUrl = payload.LicenseServerUrl,
            OfflineGraceDays = payload.OfflineGraceDays,
            MinimumAppVersion = payload.MinimumAppVersion,
            LicenseTier = payload.EffectiveTier,
            RequireOnlineValidation = payload.RequireOnlineValidation,
            LicenseDurationText = payload.LicenseDurationText,
            IsLifetimeLicense = payload.EffectiveIsLifetime,
            ExpiresUtc = payload.EffectiveIsLifetime ? null : payload.EffectiveValidUntilUtc,
            IssuedUtc = payload.EffectiveValidFromUtc,
            Features = new LegacyDesktopFeatureProjection
            {
                AllowUpdates = features.Contains("AllowUpdates"),
                AllowServiceMenu = features.Contains("AllowServiceMenu"),
                AllowPrint = features.Contains("AllowPrint")
                             || features.Contains("LABEL_PRINT")
                             || features.Contains("PRODUCT_LABEL_PRINT"),
                AllowTemplateEditor = features.Contains("AllowTemplateEditor")
                                      || features.Contains("TEMPLATE_EDITOR")
            },
            Signature = payload.Signature,
            SignatureKind = payload.SignatureKind,
            CanonicalSha256 = gatewayHash,
            GatewayCanonicalJson = gatewayJson
        };
    }
}

/// <summary>
/// Each flag is false unless From finds a matching feature name in the payload.
/// </summary>
public sealed class LegacyDesktopFeatureProjection
{
    /// <summary>
    /// AllowUpdates and AllowServiceMenu are each set by exactly one feature name of the same
    /// spelling, ignoring case.
    /// </summary>
    public bool AllowUpdates { get; set; }
    /// <summary>Ürün adı-nötr Service Menu izni.</summary>
    public bool AllowServiceMenu { get; set; }
    /// <summary>Ürün adı-nötr Yazdırma izni.</summary>
    public bool AllowPrint { get; set; }

    /// <summary>Ürün adı-nötr şablon editörü izni.</summary>
    public bool AllowTemplateEditor { get; set; }
}
