/*
 * Adapts the legacy LicenseFile model to the central license library and back, so the central
 * store and its local evaluation decide whether the printing app may run. Each public entry point
 * builds a fresh client or storage from CreateOptions, so no state is shared between calls other
 * than what the central and legacy stores hold on disk. ToCentralDocument and ToLegacyLicense
 * convert in each direction, filling blank fields with fixed defaults. ToLegacyCheckResultAsync
 * and AllowsZebraRuntime turn a central decision into a legacy result and add the printing and
 * template-editor feature requirements.
 */
using RalroRo.Licensing.Core;
using RalroRo.MerkeziLisans;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Zebra yazdırma lisansını merkezi lisans yaşam döngüsünün production kaynağı yapan ince adaptör.
/// Yerel imza/customer/product/fingerprint doğrulaması gateway sözleşmesinde kalır.
/// </summary>
public static class ZebraMerkeziLisansBridge
{
    /// <summary>
    /// Marks central documents built from a legacy file; ToLegacyLicense also falls back to this
    /// kind when the document carries none.
    /// </summary>
    private const string SignatureKindLegacy = "RalroRoLegacyLicenseFileV1";

    /// <summary>
    /// Used by both ToLegacyLicense and AllowsZebraRuntime, so "allowprint", "ALLOWPRINT" and
    /// "AllowPrint" all match the same feature.
    /// </summary>
    private static readonly StringComparer FeatureComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Every client and storage in this class is built from these options, so a product or path
    /// value changed here affects evaluation, migration and install together; legacyStorage only
    /// feeds the extra artifact path list, which is empty when it is null.
    /// </summary>
    public static MerkeziLisansOptions CreateOptions(
        MachineFingerprintService? fingerprintService = null,
        LicenseStorageService? legacyStorage = null)
    {
        // The factories below capture this instance, so the fingerprint is computed each time a
        // factory is invoked rather than once here.
        fingerprintService ??= new MachineFingerprintService();
        // GatewayBaseUrl uses the environment variable when it is non-blank after trimming,
        // otherwise the default portal; trailing slashes are trimmed before the API path is
        // appended, so a base ending in "/" still yields a single slash. The artifact list names
        // six paths: both legacy license files, their ".bak" siblings, the state path and the root
        // state file.
        return new MerkeziLisansOptions
        {
            ProductId = "06b35ad0-678a-4aeb-a7f8-e700f793b307",
            ProductCode = "ZebraLabelEditor",
            ProductScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA",
            LicenseFileName = "ralroro-license.json",
            AppDataCompanyName = "RalroRo",
            PublicKeyPem = LicenseSignerVerifier.PublicKeyPemText,
            GatewayBaseUrl = (Environment.GetEnvironmentVariable("JT_LICENSE_PORTAL_URL")?.Trim() is { Length: > 0 } portalUrl ? portalUrl : "https://www.license-portal.example").TrimEnd('/') + "/license-api/index.php",
            WarningDaysBeforeExpiry = 10,
            HealthPingIntervalHours = 24,
            HealthPingEnabled = true,
            AllowUnsignedLicenseForDevelopment = false,
            MachineFingerprintFactory = fingerprintService.GetFingerprint,
            ProductDeviceIdFactory = () => ProductIdentityService.CreateProductDeviceId(
                Guid.Parse("06b35ad0-678a-4aeb-a7f8-e700f793b307"),
                fingerprintService.GetFingerprint()),
            CanonicalDeviceIdFactory = RalroRo.Licensing.Core.MachineFingerprintProvider.CreateCanonicalDeviceId,
            InstallationIdFactory = () => ProductIdentityService.LoadOrCreate(LicenseProductProfile.CoreProfile).InstallationId,
            AdditionalLicenseArtifactPathsFactory = () => legacyStorage is null
                ? Array.Empty<string>()
                : new[]
                {
                    legacyStorage.LicensePath,
                    legacyStorage.LicensePath + ".bak",
                    legacyStorage.StandardLicensePath,
                    legacyStorage.StandardLicensePath + ".bak",
                    legacyStorage.StatePath,
                    Path.Combine(legacyStorage.Root, "license-state.json")
                }
        };
    }

    /// <summary>
    /// Passes legacyStorage through, so only clients built with it see the legacy artifact paths.
    /// </summary>
    public static MerkeziLisansClient CreateClient(
        MachineFingerprintService? fingerprintService = null,
        LicenseStorageService? legacyStorage = null)
        => new(CreateOptions(fingerprintService, legacyStorage));

    /// <summary>
    /// Never passes legacyStorage, so storage options always carry an empty artifact list.
    /// </summary>
    public static MerkeziLisansStorage CreateStorage(
        MachineFingerprintService? fingerprintService = null)
        => new(CreateOptions(fingerprintService));

    /// <summary>
    /// Production açılış/yazdırma kontrolü. Ağdan yeni lisans çekmeden
    /// merkezi yerel lisans ve state üzerinden karar verir.
    /// </summary>
    public static async Task<MerkeziLisansResult> EvaluateLocalAsync(
        LicenseStorageService legacyStorage,
        LicenseVerifier legacyVerifier,
        MachineFingerprintService? fingerprintService = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(legacyStorage);
        ArgumentNullException.ThrowIfNull(legacyVerifier);
        fingerprintService ??= new MachineFingerprintService();
        // The client is built with legacyStorage, so the legacy artifact paths are part of the
        // options used for this evaluation.
        var client = CreateClient(fingerprintService, legacyStorage);
        return await client.EvaluateLocalAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<MerkeziLisansResult> EvaluateLocalOnlyAsync(
        MachineFingerprintService? fingerprintService = null,
        CancellationToken cancellationToken = default)
    {
        // Same evaluation as EvaluateLocalAsync but with no legacy storage, so the artifact path
        // list is empty.
        var client = CreateClient(fingerprintService ?? new MachineFingerprintService());
        return await client.EvaluateLocalAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task TrySendHealthPingAsync(
        MachineFingerprintService? fingerprintService = null,
        LicenseStorageService? legacyStorage = null,
        CancellationToken cancellationToken = default)
    {
        // Client creation sits inside the try as well, so every failure, including cancellation,
        // is swallowed and the caller never learns whether a ping was sent.
        try
        {
            // legacyStorage may be null here, in which case the options list no legacy artifacts.
            var client = CreateClient(fingerprintService ?? new MachineFingerprintService(), legacyStorage);
            await client.TrySendHealthPingAsync(LicenseProductProfile.AppVersion, cancellationToken).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Eski yerel lisansı yalnız merkezi kayıt yoksa ve yerel imza doğruysa merkeze alır.
    /// Merkezi kayıt varsa geçmiş tarih/eski yerel dosya non-null diye üzerine yazılmaz.
    /// </summary>
    public static async Task MigrateLegacyLicenseIfNeededAsync(
        LicenseStorageService legacyStorage,
        LicenseVerifier legacyVerifier,
        MachineFingerprintService? fingerprintService = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(legacyStorage);
        ArgumentNullException.ThrowIfNull(legacyVerifier);
        fingerprintService ??= new MachineFingerprintService();

        // An existing central record always wins: legacy data is never migrated over it, whatever
        // dates or contents the legacy file has.
        var central = await CreateStorage(fingerprintService).LoadLicenseAsync(cancellationToken).ConfigureAwait(false);
        if (central is not null)
            return;

        var legacy = await legacyStorage.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Migration happens only when the legacy file loads and passes signature verification;
        // otherwise it returns silently.
        if (!legacyVerifier.Verify(legacy).Success || legacy is null)
            return;

        // No requestId is passed, so the migrated license is saved without acknowledgment.
        await SaveLegacyLicenseAsCentralAsync(legacy, fingerprintService, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Legacy lisansın imzalı payload'ını merkezi depoya aynalar; requestId verilmişse
    /// kayıt istekle birlikte onaylanır.
    /// </summary>
    public static async Task SaveLegacyLicenseAsCentralAsync(
        LicenseFile license,
        MachineFingerprintService? fingerprintService = null,
        string requestId = "",
        string requestProof = "",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(license);
        fingerprintService ??= new MachineFingerprintService();
        // Built without legacyStorage, so the save options list no legacy artifacts.
        var client = CreateClient(fingerprintService);
        // Converted once before the branch so both save paths store the same document.
        var document = ToCentralDocument(license);
        // A blank requestId saves the license without acknowledgment; only a non-blank one sends
        // the requestId and proof along with the save.
        if (string.IsNullOrWhiteSpace(requestId))
        {
            await client.SavePulledLicenseAsync(document, cancellationToken).ConfigureAwait(false);
            return;
        }

        await client.SavePulledLicenseAndAcknowledgeAsync(
            document,
            requestId,
            requestProof,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blank ProductId, CanonicalDeviceId, CanonicalDeviceIdStandard and CustomerName are replaced
    /// with fixed defaults, and a blank CanonicalDeviceId is computed for the current machine.
    /// LicenseId fills both LicenseGrantId and LicenseId, InstallationId is copied into
    /// ParkurInstanceId, and ProductRole fills both ProductCode and ProductRole. Status is always
    /// "active", and a negative OfflineGraceDays is clamped, so -3 is stored as 0.
    /// </summary>
    public static MerkeziLisansDocument ToCentralDocument(LicenseFile license)
    {
        ArgumentNullException.ThrowIfNull(license);
        return new MerkeziLisansDocument
        {
            SchemaVersion = "1.3",
            LicenseGrantId = license.LicenseId,
            EntitlementId = license.EntitlementId,
            ProductId = string.IsNullOrWhiteSpace(license.ProductId)
                ? "06b35ad0-678a-4aeb-a7f8-e700f793b307"
                : license.ProductId,
            ProductDeviceId = license.ProductDeviceId,
            CanonicalDeviceId = string.IsNullOrWhiteSpace(license.CanonicalDeviceId)
                ? RalroRo.Licensing.Core.MachineFingerprintProvider.CreateCanonicalDeviceId()
                : license.CanonicalDeviceId,
            CanonicalDeviceIdStandard = string.IsNullOrWhiteSpace(license.CanonicalDeviceIdStandard)
                ? "JT-CANONICAL-DEVICE-ID-V3"
                : license.CanonicalDeviceIdStandard,
            InstallationId = license.InstallationId,
            ParkurInstanceId = license.InstallationId,
            LicenseId = license.LicenseId,
            CustomerName = license.CustomerName,
            CompanyName = string.IsNullOrWhiteSpace(license.CustomerName)
                ? "RalroRo Müşteri"
                : license.CustomerName,
            ProductCode = license.ProductRole,
            ProductScope = license.LicenseScope,
            ProductRole = license.ProductRole,
            DeploymentMode = license.DeploymentMode,
            UsageType = license.UsageType,
            ValidFromUtc = license.IssuedUtc,
            ValidUntilUtc = license.ExpiresUtc,
            IsLifetime = license.IsLifetimeLicense,
            MachineFingerprint = license.MachineFingerprint,
            Status = "active",
            Features = BuildCentralFeatures(license.Features),
            Limits = new Dictionary<string, int>
            {
                ["offlineGraceDaysLegacy"] = Math.Max(0, license.OfflineGraceDays)
            },
            Signature = license.Signature,
            SignatureKind = SignatureKindLegacy,
            LegacyPayloadJson = SignedLegacyPayloadJson(license)
        };
    }

    /// <summary>
    /// The conversion is not a mirror of ToCentralDocument: several fields get fixed values,
    /// OfflineGraceDays is always 0 whatever the document's limits say, and IssuedUtc falls back to
    /// the current time when ValidFromUtc is null.
    /// </summary>
    public static LicenseFile ToLegacyLicense(MerkeziLisansDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Feature names are matched ignoring case, and both PascalCase and snake_case spellings
        // count.
        var features = new HashSet<string>(document.Features ?? new List<string>(), FeatureComparer);
        // An empty or null feature list turns all four flags on; a list of only "allow_print"
        // turns on AllowPrint and leaves the other three off. A null LegacyPayloadJson gives empty
        // canonical JSON and an empty hash.
        return new LicenseFile
        {
            ProductId = document.ProductId,
            ProductDeviceId = document.ProductDeviceId,
            CanonicalDeviceId = document.CanonicalDeviceId,
            CanonicalDeviceIdStandard = document.CanonicalDeviceIdStandard,
            InstallationId = document.InstallationId,
            LicenseId = document.LicenseId,
            CustomerName = document.CustomerName,
            IntendedUse = "ETIKET_YAZDIRMA",
            ProductName = "RalroRo",
            ProductEdition = "Zebra ZT411 Etiket Yazdırma",
            ProductRole = document.ProductCode,
            DeploymentMode = "WindowsStandalone",
            UsageType = "ETIKET_YAZDIRMA",
            LicenseScope = document.ProductScope,
            MachineFingerprint = document.MachineFingerprint,
            LicenseServerUrl = "https://www.license-portal.example",
            OfflineGraceDays = 0,
            MinimumAppVersion = LicenseProductProfile.AppVersion,
            LicenseTier = document.IsLifetime ? "Lifetime" : "Standard",
            RequireOnlineValidation = false,
            LicenseDurationText = document.IsLifetime ? "Ömür Boyu" : "Süreli",
            IsLifetimeLicense = document.IsLifetime,
            ExpiresUtc = document.ValidUntilUtc,
            IssuedUtc = document.ValidFromUtc ?? DateTimeOffset.UtcNow,
            Features = new LicenseFeatures
            {
                AllowUpdates = features.Count == 0 || features.Contains("AllowUpdates") || features.Contains("allow_updates"),
                AllowServiceMenu = features.Count == 0 || features.Contains("AllowServiceMenu") || features.Contains("allow_service_menu"),
                AllowPrint = features.Count == 0 || features.Contains("AllowPrint") || features.Contains("allow_print"),
                AllowTemplateEditor = features.Count == 0 || features.Contains("AllowTemplateEditor") || features.Contains("allow_template_editor")
            },
            Signature = document.Signature,
            SignatureKind = string.IsNullOrWhiteSpace(document.SignatureKind)
                ? SignatureKindLegacy
                : document.SignatureKind,
            GatewayCanonicalJson = document.LegacyPayloadJson ?? string.Empty,
            CanonicalSha256 = ComputeCanonicalSha256(document.LegacyPayloadJson)
        };
    }

    /// <summary>
    /// Merkezi offline-first kararını legacy kontrol sonucuna çevirir; merkezi kayıt yoksa
    /// yerel legacy dosya kullanılır.
    /// </summary>
    public static async Task<LicenseCheckResult> ToLegacyCheckResultAsync(
        MerkeziLisansResult result,
        LicenseStorageService legacyStorage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(legacyStorage);
        // A central rejection returns straight away with its status mapped to a legacy reason; no
        // file is read in that case.
        if (!result.CanRun)
            return LicenseCheckResult.Fail(result.Message, MapFailureReason(result.Status));

        // The central document takes priority over the legacy file; the legacy file is read only
        // when there is no central record.
        var centralDocument = await CreateStorage().LoadLicenseAsync(cancellationToken).ConfigureAwait(false);
        // When a central document exists, the legacy model is derived from it, so its feature
        // flags follow ToLegacyLicense's rule that an empty central list grants every flag.
        LicenseFile? legacy = centralDocument is null
            ? await legacyStorage.LoadAsync(cancellationToken).ConfigureAwait(false)
            : ToLegacyLicense(centralDocument);

        // Reached only when there is no central document and the legacy file could not be loaded.
        if (legacy is null)
            return LicenseCheckResult.Fail("Merkezi lisans geçerli görünüyor fakat çalışma lisansı okunamadı.", LicenseFailureReason.MissingLicense);
        // centralDocument may be null here, in which case only the legacy flags are checked.
        if (!AllowsZebraRuntime(centralDocument, legacy, out var capabilityMessage))
            return LicenseCheckResult.Fail(capabilityMessage, LicenseFailureReason.ProductMismatch);

        // The central message is kept and a suffix is appended that marks the decision as central
        // and offline-first.
        return LicenseCheckResult.Ok(legacy, result.Message + " | Merkezi_Lisans offline-first kararı.");
    }


    /// <summary>
    /// Both printing and template editing are required. Legacy flags are checked first, then
    /// central features when that list is not empty; an empty central list or null inputs add no
    /// limits.
    /// </summary>
    public static bool AllowsZebraRuntime(
        MerkeziLisansDocument? document,
        LicenseFile? legacy,
        out string message)
    {
        // A null legacy license or null feature set skips the legacy checks entirely.
        if (legacy?.Features is not null)
        {
            // Printing is checked before template editing, so a license lacking both reports the
            // printing message.
            if (!legacy.Features.AllowPrint)
            {
                message = "Bu lisans yazdırma yetkisi içermiyor.";
                return false;
            }
            if (!legacy.Features.AllowTemplateEditor)
            {
                message = "Bu lisans template/konum editörü yetkisi içermiyor.";
                return false;
            }
        }
        // Central features only add limits; a document whose list is empty or null passes this
        // block unchanged.
        if (document?.Features is { Count: > 0 })
        {
            var features = new HashSet<string>(document.Features, FeatureComparer);
            // With the case-insensitive comparer, a list such as "ALLOW_PRINT" and
            // "AllowTemplateEditor" passes both checks.
            if (!features.Contains("AllowPrint") && !features.Contains("allow_print"))
            {
                message = "Bu lisans merkezi kayıtta yazdırma yetkisi içermiyor.";
                return false;
            }
            if (!features.Contains("AllowTemplateEditor") && !features.Contains("allow_template_editor"))
            {
                message = "Bu lisans merkezi kayıtta template/konum editörü yetkisi içermiyor.";
                return false;
            }
        }
        // The out message is assigned on every path, and "OK" marks success.
        message = "OK";
        return true;
    }

    /// <summary>
    /// Lisans Yönetimi ekranı için merkezi karar ve kayıt üzerinden üretilen özeti döner.
    /// </summary>
    public static async Task<string> BuildDisplayTextAsync(
        LicenseStorageService legacyStorage,
        LicenseVerifier legacyVerifier,
        MachineFingerprintService? fingerprintService = null,
        CancellationToken cancellationToken = default)
    {
        fingerprintService ??= new MachineFingerprintService();
        // Null legacyStorage or legacyVerifier is rejected inside EvaluateLocalAsync, which throws
        // before any text is built.
        var result = await EvaluateLocalAsync(legacyStorage, legacyVerifier, fingerprintService, cancellationToken).ConfigureAwait(false);
        var storage = CreateStorage(fingerprintService);
        // Loaded separately from the evaluation result only to show the stored scope.
        var document = await storage.LoadLicenseAsync(cancellationToken).ConfigureAwait(false);
        if (result.CanRun)
        {
            // Dates are shown as dd.MM.yyyy HH:mm in UTC, and "-" is shown when there is no expiry
            // and the license is not lifetime.
            var ends = result.IsLifetime ? "Ömür boyu" : result.ValidUntilUtc?.ToString("dd.MM.yyyy HH:mm") ?? "-";
            // When no central document is stored, the scope line falls back to the fixed product
            // scope, and the machine line calls GetFingerprint again.
            return "Merkezi lisans geçerli." + Environment.NewLine
                + "Durum: " + result.Status + Environment.NewLine
                + "Müşteri: " + result.CustomerName + Environment.NewLine
                + "Lisans ID: " + result.LicenseId + Environment.NewLine
                + "Kapsam: " + (document?.ProductScope ?? "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA") + Environment.NewLine
                + "Bitiş: " + ends + Environment.NewLine
                + "Makine: " + fingerprintService.GetFingerprint() + Environment.NewLine
                + "Sunucu zorunlu mu: Hayır";
        }

        // The failure text is the result message, a blank line, the status, the expected scope and
        // the machine fingerprint.
        return result.Message + Environment.NewLine + Environment.NewLine
            + "Durum: " + result.Status + Environment.NewLine
            + "Beklenen kapsam: ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA" + Environment.NewLine
            + "Makine: " + fingerprintService.GetFingerprint();
    }

    private static string SignedLegacyPayloadJson(LicenseFile license)
    {
        // Stored gateway JSON is preferred over rebuilding it, so the signed payload text is
        // passed along unchanged.
        if (!string.IsNullOrWhiteSpace(license.GatewayCanonicalJson))
            return license.GatewayCanonicalJson;
        // Rebuilt only when no stored gateway JSON is present.
        return new LicenseSignerVerifier().BuildCanonicalJson(license);
    }

    private static string ComputeCanonicalSha256(string? canonicalJson)
    {
        // A blank payload yields an empty string instead of a hash of empty text, so
        // ToLegacyLicense leaves CanonicalSha256 empty when there is no payload.
        if (string.IsNullOrWhiteSpace(canonicalJson))
            return string.Empty;
        // Hashes the UTF-8 bytes and returns uppercase hex, for example 64 characters for a
        // SHA-256 hash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonicalJson)));
    }

    private static List<string> BuildCentralFeatures(LicenseFeatures? features)
    {
        // Null features are treated as a default LicenseFeatures, so the result only contains
        // whatever flags that default turns on.
        features ??= new LicenseFeatures();
        // Only PascalCase names are written, in a fixed order; AllowPrint and AllowTemplateEditor
        // true with the others false gives ["AllowPrint", "AllowTemplateEditor"].
        var values = new List<string>();
        if (features.AllowUpdates) values.Add("AllowUpdates");
        if (features.AllowServiceMenu) values.Add("AllowServiceMenu");
        if (features.AllowPrint) values.Add("AllowPrint");
        if (features.AllowTemplateEditor) values.Add("AllowTemplateEditor");
        return values;
    }

    /// <summary>
    /// Unmapped statuses fall through to OnlineValidationFailed, and several central statuses share
    /// one legacy reason.
    /// </summary>
    private static LicenseFailureReason MapFailureReason(MerkeziLisansStatus status)
        => status switch
        {
            MerkeziLisansStatus.MissingLicense => LicenseFailureReason.MissingLicense,
            MerkeziLisansStatus.InvalidSignature => LicenseFailureReason.InvalidSignature,
            MerkeziLisansStatus.MachineFingerprintMismatch => LicenseFailureReason.MachineMismatch,
            MerkeziLisansStatus.ProductMismatch => LicenseFailureReason.ProductMismatch,
            MerkeziLisansStatus.ScopeMismatch => LicenseFailureReason.ProductMismatch,
            MerkeziLisansStatus.Expired => LicenseFailureReason.Expired,
            MerkeziLisansStatus.Revoked => LicenseFailureReason.Revoked,
            MerkeziLisansStatus.StorageTampered => LicenseFailureReason.LicenseStorageTampered,
            MerkeziLisansStatus.StateTampered => LicenseFailureReason.LicenseStorageTampered,
            MerkeziLisansStatus.NetworkUnavailable => LicenseFailureReason.OnlineValidationFailed,
            MerkeziLisansStatus.ServerRejected => LicenseFailureReason.OnlineValidationFailed,
            _ => LicenseFailureReason.OnlineValidationFailed
        };
}
