/*
 * Builds the licence summary shown in diagnostics and status screens from the stored licence file.
 * It loads the licence, runs the verifier, reads the stored state document and the machine
 * fingerprint. Then it maps the verifier's single failure reason onto separate signature, machine,
 * scope and revocation flags. All of this goes to LicenseRuntimeEvaluator with a policy taken from
 * the product profile's thresholds.
 */
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Derives a shared runtime summary from the stored LicenseFile for diagnostics/status UI.
/// </summary>
public sealed class LicenseRuntimeSummaryService
{
    private readonly LicenseStorageService _storage;
    private readonly LicenseVerifier _verifier;
    private readonly MachineFingerprintService _fingerprintService;

    /// <summary>
    /// All three services are required; a null one throws here instead of failing later in
    /// BuildAsync.
    /// </summary>
    public LicenseRuntimeSummaryService(
        LicenseStorageService storage,
        LicenseVerifier verifier,
        MachineFingerprintService fingerprintService)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
    }

    public async Task<LicenseRuntimeSummary> BuildAsync(CancellationToken cancellationToken = default)
    {
        // The licence may be null, and each field below then falls back to the product profile's
        // value or an empty one.
        var license = await _storage.LoadAsync(cancellationToken).ConfigureAwait(false);
        var result = _verifier.Verify(license);
        // Passes the storage's state path and a license-state.json path under the storage root to
        // the reader.
        var state = LicenseStateDocumentReader.Read(LicenseProductProfile.ProductRole, _storage.StatePath, Path.Combine(_storage.Root, "license-state.json"));
        var fingerprint = _fingerprintService.GetFingerprint();
        // Fixed thresholds from the product profile, not values read from the licence.
        var policy = new LicenseRuntimePolicy
        {
            ExpiringSoonDays = LicenseProductProfile.ExpiringSoonDays,
            CriticalWarningDays = LicenseProductProfile.CriticalWarningDays,
            GraceDaysAfterExpiry = LicenseProductProfile.DefaultGraceDaysAfterExpiry,
            OnlineCheckRequiredNearExpiryDays = LicenseProductProfile.OnlineCheckRequiredNearExpiryDays
        };

        // Each check flag is true on success and is false only when the verifier's one failure
        // reason names it. So a MachineMismatch gives SignatureValid true and MachineMatch false,
        // and a licence failing for an unrelated reason still counts as signed, matched and in
        // scope.
        return LicenseRuntimeEvaluator.Evaluate(new LicenseRuntimeEvaluationInput
        {
            HasLicense = license is not null,
            LicenseId = license?.LicenseId ?? string.Empty,
            CustomerName = license?.CustomerName ?? string.Empty,
            ProductRole = license?.ProductRole ?? LicenseProductProfile.ProductRole,
            DeploymentMode = license?.DeploymentMode ?? LicenseProductProfile.DeploymentMode,
            UsageType = license?.UsageType ?? LicenseProductProfile.UsageType,
            LicenseScope = license?.LicenseScope ?? LicenseProductProfile.LicenseScope,
            Edition = LicenseProductProfile.DisplayName,
            ValidFromUtc = license?.IssuedUtc,
            ValidUntilUtc = license?.ExpiresUtc,
            IsLifetimeLicense = license?.IsLifetimeLicense ?? false,
            SignatureValid = result.Success || (result.FailureReason != LicenseFailureReason.InvalidSignature && result.FailureReason != LicenseFailureReason.MissingSignature),
            MachineMatch = result.Success || (result.FailureReason != LicenseFailureReason.MachineMismatch && result.FailureReason != LicenseFailureReason.MachineFingerprintMissing),
            ScopeMatch = result.Success || result.FailureReason != LicenseFailureReason.ProductMismatch,
            Revoked = result.FailureReason == LicenseFailureReason.Revoked,
            State = state,
            Features = BuildFeatureList(license),
            Limits = new Dictionary<string, int> { ["maxPrinters"] = 2, ["maxMachines"] = 1 },
            MachineFingerprintShort = fingerprint.Length <= 12 ? fingerprint : fingerprint[..12],
            LicenseFilePath = _storage.StandardLicensePath
        }, policy);
    }

    /// <summary>
    /// A null licence or null Features gives an empty list; otherwise each enabled flag adds its
    /// code, always in the same order.
    /// </summary>
    private static IReadOnlyList<string> BuildFeatureList(LicenseFile? license)
    {
        if (license?.Features is null)
        {
            return Array.Empty<string>();
        }

        var values = new List<string>();
        if (license.Features.AllowPrint) values.Add("PRODUCT_LABEL_PRINT");
        if (license.Features.AllowTemplateEditor) values.Add("TEMPLATE_EDITOR");
        if (license.Features.AllowUpdates) values.Add("UPDATE_CHECK_MANUAL");
        if (license.Features.AllowServiceMenu) values.Add("SERVICE_MENU");
        return values;
    }
}
