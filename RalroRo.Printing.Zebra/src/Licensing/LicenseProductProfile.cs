/*
 * Holds the fixed identity, scope, address and warning-threshold values of this licensed product,
 * and builds the objects that depend on them. CreateRequest gathers customer input, machine data
 * and freshly generated random ids into an ActivationRequest, which the gateway client posts.
 * CoreProfile turns the same constants into the shared licensing profile, including the
 * ProgramData licence folder. NormalizeBaseUrl and NormalizeUsageType set the blank-input defaults
 * that the rest of the licensing code relies on.
 */
using System.Reflection;
using System.Security.Cryptography;
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing;

public static class LicenseProductProfile
{
    public const string ProductId = "06b35ad0-678a-4aeb-a7f8-e700f793b307";
    public const string ProductCode = "JT-ZEBRA-ZT411";
    public const string ProductName = "RalroRo";
    public const string ProductEdition = "Zebra ZT411 Etiket Yazdırma";
    public const string DisplayName = "Datamatrix Yazdırma";
    public const string ProgramName = "Etiket Bastırma Programı";
    public const string ProductRole = "ZebraLabelEditor";
    public const string DeploymentMode = "WindowsStandalone";
    public const string UsageType = "ETIKET_YAZDIRMA";
    public const string LicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA";
    public const string DefaultLicenseServerUrl = "https://license-server.example";
    public const string GatewayRoutePrefix = "/api/license";
    public const string LicenseServerUrlEnv = "JT_LICENSE_GATEWAY_URL";
    /// <summary>Licence gateway address; JT_LICENSE_GATEWAY_URL overrides the fixed DefaultLicenseServerUrl.</summary>
    public static string ConfiguredLicenseServerUrl => Environment.GetEnvironmentVariable(LicenseServerUrlEnv)?.Trim() is { Length: > 0 } url ? url.TrimEnd('/') : DefaultLicenseServerUrl;
    /// <summary>
    /// Only used when the entry assembly has no version to report.
    /// </summary>
    public const string PackageVersion = "5.8.301";
    /// <summary>
    /// This threshold and the next three feed the LicenseRuntimePolicy built in
    /// LicenseRuntimeSummaryService.
    /// </summary>
    public const int ExpiringSoonDays = 30;
    public const int CriticalWarningDays = 7;
    public const int DefaultGraceDaysAfterExpiry = 0;
    public const int OnlineCheckRequiredNearExpiryDays = 30;

    public static string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : PackageVersion;

    /// <summary>
    /// Every call makes a new RequestId, RequestProof and Nonce, so two calls never give the same
    /// request. IntendedUse takes the caller's text, but UsageType and LicenseScope always keep the
    /// fixed constants.
    /// </summary>
    public static ActivationRequest CreateRequest(
        string customerName,
        string facilityName,
        string contactName,
        string contactPhone,
        string contactEmail,
        string programName,
        string intendedUse,
        string machineFingerprint,
        string licenseServerUrl,
        string note)
    {
        // A blank intended use falls back to the fixed usage type; otherwise it is only trimmed,
        // not upper-cased.
        var normalizedUsageType = string.IsNullOrWhiteSpace(intendedUse) ? UsageType : intendedUse.Trim();
        var normalizedMachine = (machineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        // Loads the stored installation identity for this product or creates one, so
        // InstallationId stays the same across requests.
        var identity = ProductIdentityService.LoadOrCreate(CoreProfile);
        return new ActivationRequest
        {
            ProductId = ProductId,
            ProductDeviceId = ProductIdentityService.CreateProductDeviceId(Guid.Parse(ProductId), normalizedMachine),
            CanonicalDeviceId = MachineFingerprintProvider.CreateCanonicalDeviceId(),
            CanonicalDeviceIdStandard = "JT-CANONICAL-DEVICE-ID-V3",
            InstallationId = identity.InstallationId,
            RequestId = "REQ-ZEBRA-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant(),
            RequestProof = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            RequestType = "Manual",
            CustomerName = NormalizeText(customerName),
            FacilityName = NormalizeText(facilityName),
            TrackCode = NormalizeText(facilityName),
            ContactName = NormalizeText(contactName),
            ContactPhone = NormalizeText(contactPhone),
            ContactEmail = NormalizeText(contactEmail),
            ProgramName = string.IsNullOrWhiteSpace(programName) ? ProgramName : programName.Trim(),
            TrackingSystem = string.IsNullOrWhiteSpace(programName) ? ProgramName : programName.Trim(),
            IntendedUse = normalizedUsageType,
            ProductName = ProductName,
            ProductEdition = ProductEdition,
            ProductRole = ProductRole,
            DeploymentMode = DeploymentMode,
            UsageType = UsageType,
            LicenseScope = LicenseScope,
            MachineFingerprint = normalizedMachine,
            MachineName = Environment.MachineName,
            AppVersion = AppVersion,
            ClientVersion = AppVersion,
            DisplayName = ProgramName,
            OsInfo = Environment.OSVersion.VersionString,
            UserName = Environment.UserName,
            CompanyName = NormalizeText(customerName),
            RequestedEdition = "Professional",
            RequestedDurationDays = 365,
            RequestCreatedAtUtc = DateTimeOffset.UtcNow,
            LicenseServerUrl = NormalizeBaseUrl(licenseServerUrl),
            RequestedUtc = DateTimeOffset.UtcNow,
            Note = NormalizeText(note)
        };
    }

    /// <summary>
    /// Built anew on each access, so a changed gateway environment variable is picked up; its
    /// gateway base is the configured address plus a different path than the prefix BuildEndpoint
    /// uses.
    /// </summary>
    internal static ProductLicenseProfile CoreProfile => ProductLicenseProfile.Create(
        ProductRole,
        ProgramName,
        DeploymentMode,
        UsageType,
        "Standard",
        programDataLicensePath: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName, "Licensing", "Licenses", ProductRole, DeploymentMode),
        gatewayBaseUrl: ConfiguredLicenseServerUrl + "/license-api/index.php");

    /// <summary>
    /// With a blank usage type this gives the same text as the LicenseScope constant.
    /// </summary>
    public static string BuildScope(string usageType) => "ZebraLabelEditor:WindowsStandalone:" + NormalizeUsageType(usageType);

    /// <summary>
    /// Blank or null gives the fixed usage type unchanged; any other value is trimmed and
    /// upper-cased.
    /// </summary>
    public static string NormalizeUsageType(string? usageType)
    {
        var normalized = (usageType ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? UsageType : normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Only trims; it does not check that the address is valid, which is left to BuildEndpoint.
    /// </summary>
    public static string NormalizeBaseUrl(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return ConfiguredLicenseServerUrl;
        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Null becomes empty, so request text fields are never null.
    /// </summary>
    private static string NormalizeText(string? value) => (value ?? string.Empty).Trim();
}
