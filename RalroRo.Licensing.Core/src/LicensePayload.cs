/*
 * Models a license document as it is serialized, with overlapping legacy and current fields. The
 * Effective* properties pick one value from each overlapping group. NormalizeScopeFromIdentity
 * rewrites the identity fields into canonical form. ToRuntimeInput combines this payload with a
 * product profile, a signature verdict and the local device identity to produce the flat input for
 * runtime evaluation. FlexibleLicenseFeatureListConverter lets Features arrive either as a list or
 * as a name-to-flag object, and always writes it back as a list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRo.Licensing.Core;

public sealed class LicensePayload
{
    public string SchemaVersion { get; set; } = "1.2";
    public string LicenseId { get; set; } = string.Empty;
    public string EntitlementId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string DeviceIdentityStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public List<DeviceIdentityAlias> DeviceAliases { get; set; } = new();
    public string InstallationId { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string IntendedUse { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ProductEdition { get; set; } = string.Empty;
    public string DeploymentMode { get; set; } = string.Empty;
    public string UsageType { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
    public string ProductScope { get; set; } = string.Empty;
    public string Edition { get; set; } = "Standard";
    public string LicenseTier { get; set; } = "Standard";

    /// <summary>
    /// Backing field for Features, kept separate so the setter can record that a value was
    /// assigned.
    /// </summary>
    private List<string> _features = new();

    /// <summary>
    /// Any assignment sets the flag, including one from deserialization when the property is
    /// present. Assigning null stores an empty list but still counts as provided.
    /// </summary>
    [JsonConverter(typeof(FlexibleLicenseFeatureListConverter))]
    public List<string> Features
    {
        get => _features;
        set
        {
            _features = value ?? new List<string>();
            FeaturesWereExplicitlyProvided = true;
        }
    }

    /// <summary>
    /// Not serialized. It becomes true only through the Features setter or
    /// MarkSignedFeaturePolicyPresence, and nothing here resets it.
    /// </summary>
    [JsonIgnore]
    public bool FeaturesWereExplicitlyProvided { get; private set; }
    /// <summary>
    /// Keys compare case-insensitively for the dictionary created by this initializer.
    /// </summary>
    public Dictionary<string, int> Limits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults to construction time. IssuedUtc takes priority over it in EffectiveValidFromUtc.
    /// </summary>
    public DateTimeOffset ValidFromUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? IssuedUtc { get; set; }
    public DateTimeOffset? ValidUntilUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public bool IsLifetime { get; set; }
    public bool IsLifetimeLicense { get; set; }
    public string LicenseDurationText { get; set; } = string.Empty;
    public string Status { get; set; } = "active";
    public bool RequireOnlineValidation { get; set; }
    public string MachineFingerprint { get; set; } = string.Empty;
    public OfflineLicensePolicy OfflinePolicy { get; set; } = new();
    public RenewalPolicy RenewalPolicy { get; set; } = new();
    public MachinePolicy MachinePolicy { get; set; } = new();
    public string LicenseServerUrl { get; set; } = string.Empty;
    public int OfflineGraceDays { get; set; } = 3;
    public string MinimumAppVersion { get; set; } = "5.8.201";
    public string Signature { get; set; } = string.Empty;
    public string SignatureKind { get; set; } = string.Empty;
    public string CanonicalSha256 { get; set; } = string.Empty;
    public string GatewayCanonicalJson { get; set; } = string.Empty;

    public string LegacyPayloadJson { get; set; } = string.Empty;

    /// <summary>
    /// Collects JSON properties that match no member and writes them back on serialization, so
    /// unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Role resolution falls back from ProductRole to ProductCode to ProductName, taking the first
    /// non-blank value, trimmed.
    /// </summary>
    public string EffectiveProductRole => FirstNonEmpty(ProductRole, ProductCode, ProductName);

    public string EffectiveDeploymentMode => DeploymentMode;

    public string EffectiveUsageType => UsageType;

    /// <summary>
    /// The built scope is only a last resort when both stored scopes are blank. The argument list
    /// still evaluates Build every time.
    /// </summary>
    public string EffectiveLicenseScope => FirstNonEmpty(
        LicenseScope,
        ProductScope,
        LicenseScopeBuilder.Build(EffectiveProductRole, EffectiveDeploymentMode, EffectiveUsageType));

    public DateTimeOffset EffectiveValidFromUtc => IssuedUtc ?? ValidFromUtc;

    public bool EffectiveIsLifetime => IsLifetime || IsLifetimeLicense;

    /// <summary>
    /// A lifetime flag under either name means no end date, even if expiry fields are set.
    /// Otherwise ExpiresUtc wins over ValidUntilUtc, and null results when both are unset.
    /// </summary>
    public DateTimeOffset? EffectiveValidUntilUtc => EffectiveIsLifetime
        ? null
        : (ExpiresUtc ?? ValidUntilUtc);

    /// <summary>
    /// Edition defaults to "Standard", so ProductEdition and the literal fallback are reached only
    /// when both LicenseTier and Edition are blank.
    /// </summary>
    public string EffectiveTier => FirstNonEmpty(LicenseTier, Edition, ProductEdition, "Standard");

    /// <summary>
    /// Can only raise the flag. Passing false leaves an earlier true in place.
    /// </summary>
    internal void MarkSignedFeaturePolicyPresence(bool present)
    {
        if (present)
            FeaturesWereExplicitlyProvided = true;
    }

    /// <summary>
    /// Unlike the activation request version, this never parses the scope string. It canonicalizes
    /// the effective triple through the catalog, or else only normalizes the tokens. An existing
    /// ProductCode and ProductName are kept rather than overwritten. The role may come from
    /// ProductName when ProductRole and ProductCode are blank.
    /// </summary>
    public void NormalizeScopeFromIdentity()
    {
        string role = EffectiveProductRole;
        string mode = EffectiveDeploymentMode;
        string usage = EffectiveUsageType;
        ProductLicenseProfile? profile = null;

        if (ProductCatalog.TryCanonicalizeIdentity(role, mode, usage, out string canonicalRole, out string canonicalMode, out string canonicalUsage, out ProductLicenseProfile? canonicalProfile))
        {
            role = canonicalRole;
            mode = canonicalMode;
            usage = canonicalUsage;
            profile = canonicalProfile;
        }
        else
        {
            role = LicenseScopeBuilder.NormalizeToken(role);
            mode = LicenseScopeBuilder.NormalizeToken(mode);
            usage = LicenseScopeBuilder.NormalizeUsageType(usage);
        }

        string scope = LicenseScopeBuilder.Build(role, mode, usage);
        LicenseScope = scope;
        ProductScope = scope;
        ProductRole = role;
        ProductCode = FirstNonEmpty(ProductCode, role);
        DeploymentMode = mode;
        UsageType = usage;
        ProductName = FirstNonEmpty(ProductName, profile?.DisplayName, role);
        ProductEdition = FirstNonEmpty(ProductEdition, profile?.DefaultEdition, Edition);
    }

    /// <summary>
    /// Throws ArgumentNullException for a null profile. The fingerprints and the canonical device
    /// id are trimmed and upper-cased before comparison, and the scope is compared
    /// case-insensitively with the profile's scope.
    /// </summary>
    public LicenseRuntimeEvaluationInput ToRuntimeInput(
        ProductLicenseProfile profile,
        bool signatureValid,
        string localMachineFingerprint,
        string licenseFilePath = "",
        DeviceIdentityEvidence? currentIdentityOverride = null)
    {
        ArgumentNullException.ThrowIfNull(profile);

        string normalizedLocalFingerprint = (localMachineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        // The policy fingerprint is used only when MachineFingerprint is null. Its default is an
        // empty string, which does not fall through to the policy.
        string licensedFingerprint = (MachineFingerprint ?? MachinePolicy?.MachineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        string canonicalDeviceId = (CanonicalDeviceId ?? string.Empty).Trim().ToUpperInvariant();

        string scope = EffectiveLicenseScope;
        // A canonical device id of exactly 64 characters switches to identity matching. With
        // aliases present, the standard comes from DeviceIdentityStandard, falling back to
        // CanonicalDeviceIdStandard; without aliases it is CanonicalDeviceIdStandard. Otherwise
        // both fingerprints must be non-blank and equal, so an empty licensed and an empty local
        // fingerprint give false.
        bool machineMatch = canonicalDeviceId.Length == 64
            ? MachineFingerprintProvider.MatchesDeviceIdentity(canonicalDeviceId, DeviceAliases.Count > 0 ? FirstNonEmpty(DeviceIdentityStandard, CanonicalDeviceIdStandard) : CanonicalDeviceIdStandard, DeviceAliases, currentIdentityOverride)
            : !string.IsNullOrWhiteSpace(licensedFingerprint) && !string.IsNullOrWhiteSpace(normalizedLocalFingerprint)
                && string.Equals(licensedFingerprint, normalizedLocalFingerprint, StringComparison.OrdinalIgnoreCase);

        // HasLicense depends only on a non-blank LicenseId. PendingApproval covers both pending
        // and issued-but-not-pulled statuses. The short fingerprint is the first 12 characters of
        // the normalized local value, or all of it if shorter.
        return new LicenseRuntimeEvaluationInput
        {
            HasLicense = !string.IsNullOrWhiteSpace(LicenseId),
            LicenseId = LicenseId,
            CustomerName = CustomerName,
            ProductRole = EffectiveProductRole,
            DeploymentMode = EffectiveDeploymentMode,
            UsageType = EffectiveUsageType,
            LicenseScope = scope,
            Edition = EffectiveTier,
            ValidFromUtc = EffectiveValidFromUtc,
            ValidUntilUtc = EffectiveValidUntilUtc,
            IsLifetimeLicense = EffectiveIsLifetime,
            SignatureValid = signatureValid,
            MachineMatch = machineMatch,
            ScopeMatch = string.Equals(scope, profile.LicenseScope, StringComparison.OrdinalIgnoreCase),
            Revoked = LicenseStatusText.IsRevoked(Status),
            PendingApproval = LicenseStatusText.IsPending(Status) || LicenseStatusText.IsIssuedWaitingPull(Status),
            Features = Features,
            Limits = Limits,
            MachineFingerprintShort = normalizedLocalFingerprint.Length <= 12 ? normalizedLocalFingerprint : normalizedLocalFingerprint[..12],
            LicenseFilePath = licenseFilePath
        };
    }

    /// <summary>
    /// Same rule as the activation request helper: the first non-blank argument, trimmed, or an
    /// empty string.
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

/// <summary>
/// Accepts a JSON array of names, an object mapping names to flags, or null. Any other token is
/// rejected. On output it always writes an array.
/// </summary>
public sealed class FlexibleLicenseFeatureListConverter : JsonConverter<List<string>>
{
    public override List<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // For an array, blank entries are dropped, the rest are trimmed, and case-insensitive
        // duplicates keep their first spelling. For example, ["A", " a ", "", "B"] gives ["A",
        // "B"].
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            List<string> values = JsonSerializer.Deserialize<List<string>>(ref reader, options) ?? new List<string>();
            return values
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // For an object, only the property names count. A name is kept when its value is true, a
        // string that bool.TryParse reads as true, or a number that fits an Int32 and is not zero.
        // So {"A":true, "B":"false", "C":1, "D":0, "E":1.5} gives ["A", "C"].
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            JsonElement root = document.RootElement;

            return root.EnumerateObject()
                .Where(x => x.Value.ValueKind is JsonValueKind.True ||
                            (x.Value.ValueKind == JsonValueKind.String && bool.TryParse(x.Value.GetString(), out bool enabled) && enabled) ||
                            (x.Value.ValueKind == JsonValueKind.Number && x.Value.TryGetInt32(out int enabledNumber) && enabledNumber != 0))
                .Select(x => x.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // A JSON null reaching the converter yields an empty list rather than null.
        if (reader.TokenType == JsonTokenType.Null)
            return new List<string>();

        // A bare string, number or boolean is not a valid feature list, so deserialization fails
        // with a JsonException.
        throw new JsonException("Lisans Features alanı dizi veya özellik nesnesi olmalıdır.");
    }

    /// <summary>
    /// Blanks are removed and duplicates are filtered case-insensitively on the raw values, and
    /// each item is trimmed as it is written. The object form is never reproduced.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();

        foreach (string item in (value ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            writer.WriteStringValue(item.Trim());
        }

        writer.WriteEndArray();
    }
}
