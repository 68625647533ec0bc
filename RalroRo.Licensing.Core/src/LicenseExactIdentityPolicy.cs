namespace RalroRo.Licensing.Core;

/// <summary>
/// Gateway issuance and local trust must share the same exact-copy identity
/// contract. A human-readable key, checksum, device hash, or even a valid
/// wrapper signature is insufficient unless the signed grant/product/device/
/// installation rows all match the current app install without repair.
/// </summary>
public static class LicenseExactIdentityPolicy
{
    /// <summary>
    /// Returns null when the license matches this product, device and installation, otherwise a
    /// user-facing reason.
    /// </summary>
    public static string? ValidateLocal(
        ProductLicenseProfile profile,
        LicensePayload? license,
        string machineFingerprint)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (license is null)
            return "Lisans paketi bulunamadı.";

        // Runtime validation deliberately does not create missing installation
        // ids; the deploy-time identity initializer/control plane owns that.
        if (!ProductIdentityService.TryLoad(profile, out var identity))
        {
            return "Ürün kurulum kimliği bulunamadı veya doğrulanamadı; runtime yeni kimlik üretemez.";
        }

        var productId = profile.ProductId.ToString("D");
        // The expected product-device id is derived from the product id and the supplied machine
        // fingerprint, so a different fingerprint fails the match.
        var productDeviceId = ProductIdentityService.CreateProductDeviceId(profile.ProductId, machineFingerprint);
        return Validate(
            license,
            productId,
            productDeviceId,
            identity.InstallationId);
    }

    public static string? ValidateRecovery(
        LicensePayload? license,
        LicenseRecoveryRequest request,
        LicenseRecoveryResult recovery)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(recovery);
        // The structural check runs first; response identity checks only follow when it passed and
        // a license exists.
        var structural = Validate(
            license,
            request.ProductId,
            request.ProductDeviceId,
            request.InstallationId);
        if (structural is not null || license is null)
            return structural;

        // A correctly signed bundle from a different grant must not become a
        // restored/current entitlement merely because the server response
        // accompanied it. Compare explicit response identities too.
        if (!MatchesIfSpecified(recovery.LicenseId, license.LicenseId))
            return "Sunucunun döndürdüğü LicenseId lisans paketiyle eşleşmiyor.";
        if (!MatchesIfSpecified(recovery.EntitlementId, license.EntitlementId))
            return "Sunucunun döndürdüğü EntitlementId lisans paketiyle eşleşmiyor.";
        if (!MatchesIfSpecified(recovery.DeviceId, license.DeviceId))
            return "Sunucunun döndürdüğü DeviceId lisans paketiyle eşleşmiyor.";
        return null;
    }

    public static string? ValidateActivation(
        LicensePayload? license,
        ActivationRequestPayload request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Validate(
            license,
            request.ProductId,
            request.ProductDeviceId,
            request.InstallationId);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is reported; required ids must be
    /// non-blank before any comparison.
    /// </summary>
    private static string? Validate(
        LicensePayload? license,
        string expectedProductId,
        string expectedProductDeviceId,
        string expectedInstallationId)
    {
        if (license is null)
            return "Lisans paketi bulunamadı.";
        if (string.IsNullOrWhiteSpace(license.LicenseId))
            return "LicenseId eksik.";
        if (string.IsNullOrWhiteSpace(license.EntitlementId))
            return "EntitlementId eksik.";
        if (string.IsNullOrWhiteSpace(license.DeviceId))
            return "DeviceId eksik.";
        if (!Same(expectedProductId, license.ProductId))
            return "ProductId bu ürünle eşleşmiyor.";
        if (!Same(expectedProductDeviceId, license.ProductDeviceId))
            return "ProductDeviceId bu cihaz ve ürünle eşleşmiyor.";
        if (!Same(expectedInstallationId, license.InstallationId))
            return "InstallationId bu kurulumla eşleşmiyor.";
        return null;
    }

    /// <summary>
    /// A blank server value is not enforced, but a supplied one must match.
    /// </summary>
    private static bool MatchesIfSpecified(string? expected, string? actual)
        => string.IsNullOrWhiteSpace(expected) || Same(expected, actual);

    /// <summary>
    /// Blank on either side never matches, so two empty ids are not treated as equal; comparison
    /// trims and ignores case.
    /// </summary>
    private static bool Same(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
           && !string.IsNullOrWhiteSpace(right)
           && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}
