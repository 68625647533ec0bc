/*
 * Holds the data a client sends to ask for a license activation, where several fields carry the
 * same information under older and newer names. NormalizeScopeFromIdentity reconciles these pairs.
 * It turns the role, deployment mode and usage type into canonical tokens, builds one scope string
 * from them, and fills blank descriptive fields from related ones. It should run after all raw
 * fields are set, because it overwrites the paired fields and its fallbacks read values it filled
 * in earlier steps.
 */
using System.Text.Json.Serialization;

namespace RalroRo.Licensing.Core;

public sealed class ActivationRequestPayload
{
    public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Left out of the written JSON while the value is null, so requests that are not derived from
    /// another request carry no such property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? SourceRequestId { get; set; }
    public string RequestProof { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string EntitlementId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string DeviceIdentityStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public List<DeviceIdentityAlias> DeviceAliases { get; set; } = new();
    public string InstallationId { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string DeploymentMode { get; set; } = string.Empty;
    public string UsageType { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
    public string ProductScope { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    /// <summary>
    /// These three defaults are read from the running process when the object is constructed. A
    /// deserialized payload keeps them only for properties absent from the JSON.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string DeviceFingerprintHash { get; set; } = string.Empty;
    public string OsInfo { get; set; } = Environment.OSVersion.VersionString;
    public string UserName { get; set; } = Environment.UserName;
    public string CompanyName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string FacilityName { get; set; } = string.Empty;
    public string TrackCode { get; set; } = string.Empty;
    public string RequestedEdition { get; set; } = "Standard";
    public string ProductEdition { get; set; } = string.Empty;
    public int RequestedDurationDays { get; set; } = 365;
    /// <summary>
    /// Stamped at construction time, so a payload built long before it is sent shows the build
    /// time.
    /// </summary>
    public DateTimeOffset RequestCreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string ContactName { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = string.Empty;
    public string ContactGsm { get; set; } = string.Empty;
    public string ContactEmail { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool RenewalRequested { get; set; }
    public string CurrentLicenseId { get; set; } = string.Empty;
    public bool RecoveryAttempt { get; set; }
    public string RequestType { get; set; } = "NewCustomer";

    /// <summary>
    /// ProductRole is preferred over ProductCode. If any of role, mode or usage is still blank, the
    /// combined LicenseScope or ProductScope string is parsed as a source of all three. If that
    /// parse is skipped or fails, the catalog tries to canonicalize the triple directly. If both
    /// fail, the locally normalized tokens are kept and no profile is found, so the fallbacks below
    /// skip the profile values.
    /// </summary>
    public void NormalizeScopeFromIdentity()
    {
        string role = LicenseScopeBuilder.NormalizeToken(FirstNonEmpty(ProductRole, ProductCode));
        string mode = LicenseScopeBuilder.NormalizeToken(DeploymentMode);
        string usage = LicenseScopeBuilder.NormalizeUsageType(UsageType);
        ProductLicenseProfile? profile = null;

        // The && means the scope string is parsed only when some part of the identity is missing.
        // A complete triple goes straight to the identity lookup in the else branch.
        if ((role.Length == 0 || mode.Length == 0 || usage.Length == 0)
            && ProductCatalog.TryCanonicalizeScope(
                FirstNonEmpty(LicenseScope, ProductScope),
                out string parsedRole,
                out string parsedMode,
                out string parsedUsage,
                out ProductLicenseProfile? parsedProfile))
        {
            role = parsedRole;
            mode = parsedMode;
            usage = parsedUsage;
            profile = parsedProfile;
        }
        else if (ProductCatalog.TryCanonicalizeIdentity(role, mode, usage, out string canonicalRole, out string canonicalMode, out string canonicalUsage, out ProductLicenseProfile? canonicalProfile))
        {
            role = canonicalRole;
            mode = canonicalMode;
            usage = canonicalUsage;
            profile = canonicalProfile;
        }

        // From here ProductCode always equals ProductRole, and LicenseScope always equals
        // ProductScope, whatever they held before.
        string scope = LicenseScopeBuilder.Build(role, mode, usage);
        ProductRole = role;
        ProductCode = role;
        DeploymentMode = mode;
        UsageType = usage;
        LicenseScope = scope;
        ProductScope = scope;
        // These fallbacks run in order and later ones read earlier results. For example, if only
        // CompanyName is set, CustomerName becomes it, FacilityName takes that value, and
        // TrackCode takes FacilityName. Each result is trimmed.
        DisplayName = FirstNonEmpty(DisplayName, profile?.DisplayName, ProductName, role);
        ProductName = FirstNonEmpty(ProductName, DisplayName, profile?.DisplayName, role);
        AppVersion = FirstNonEmpty(AppVersion, ClientVersion);
        // RequestedEdition defaults to "Standard", so ProductEdition ends up empty only when that
        // default has been blanked and no profile or display name exists.
        ProductEdition = FirstNonEmpty(ProductEdition, profile?.DefaultEdition, RequestedEdition, DisplayName);
        CustomerName = FirstNonEmpty(CustomerName, CompanyName, ContactName);
        FacilityName = FirstNonEmpty(FacilityName, CompanyName, CustomerName);
        TrackCode = FirstNonEmpty(TrackCode, FacilityName, ProductEdition);
        DeviceFingerprintHash = FirstNonEmpty(DeviceFingerprintHash, MachineFingerprint);
        ContactGsm = FirstNonEmpty(ContactGsm, ContactPhone);
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, trimmed. It returns an
    /// empty string if there is none. Null entries such as a missing profile value are skipped, so
    /// ("  ", null, " A ") gives "A".
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }
}
