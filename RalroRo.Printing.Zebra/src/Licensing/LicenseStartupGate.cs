/*
 * Decides at startup whether the application may run, preferring the central licence evaluation
 * and falling back to the legacy local check only when the central status is Unknown. An accepted
 * legacy licence is copied into central storage and re-evaluated, so later starts can take the
 * central path; if that does not produce a runnable result, the legacy result is still returned.
 * Each outcome is written to the optional report store with an operation name and a message
 * suffix, and report failures never change the result.
 */
using RalroRo.MerkeziLisans;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Startup tarafında lisans dosyasını doğrular. FAZ281 ile ana karar Merkezi Lisans SDK yoludur.
/// </summary>
public sealed class LicenseStartupGate
{
    private readonly LicenseStorageService _storage;
    private readonly LicenseVerifier _verifier;
    private readonly LicenseValidationReportStore? _reportStore;

    public LicenseStartupGate(LicenseStorageService storage, LicenseVerifier verifier, LicenseValidationReportStore? reportStore = null)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _reportStore = reportStore;
    }

    public async Task<LicenseCheckResult> CheckCurrentLicenseAsync(CancellationToken cancellationToken = default)
    {
        // Loaded before the central check because the rejection report and the legacy fallback
        // both use it; LoadAsync gives null for a missing or unreadable file.
        var license = await _storage.LoadAsync(cancellationToken).ConfigureAwait(false);

        var central = await ZebraMerkeziLisansBridge.EvaluateLocalAsync(_storage, _verifier, null, cancellationToken).ConfigureAwait(false);
        if (central.CanRun)
        {
            var centralAccepted = await ZebraMerkeziLisansBridge.ToLegacyCheckResultAsync(central, _storage, cancellationToken).ConfigureAwait(false);
            await SaveReportAsync(centralAccepted.License, centralAccepted, "StartupMerkeziLisansOfflineFirst", "", null, cancellationToken, "FAZ281_MERKEZI_LISANS_OFFLINE_FIRST_ACCEPTED").ConfigureAwait(false);
            // Not awaited, so returning the result does not wait on the ping.
            ZebraMerkeziLisansBridge.TrySendHealthPingAsync(null, _storage);
            return centralAccepted;
        }

        // Any central status other than Unknown is final, so a legacy licence file cannot override
        // a central rejection.
        if (central.Status != MerkeziLisansStatus.Unknown)
        {
            var centralRejected = await ZebraMerkeziLisansBridge.ToLegacyCheckResultAsync(central, _storage, cancellationToken).ConfigureAwait(false);
            await SaveReportAsync(license, centralRejected, "StartupMerkeziLisansRejected", "", null, cancellationToken, "FAZ281_MERKEZI_LISANS_LOCAL_REJECTED").ConfigureAwait(false);
            return centralRejected;
        }

        var local = _verifier.Verify(license);
        // A failed local check, or no licence file at all, ends startup here with the local result
        // and no migration attempt.
        if (!local.Success || license is null)
        {
            await SaveReportAsync(license, local, "StartupLocalValidation", "", null, cancellationToken).ConfigureAwait(false);
            return local;
        }

        try
        {
            await ZebraMerkeziLisansBridge.SaveLegacyLicenseAsCentralAsync(license, null, "", "", cancellationToken).ConfigureAwait(false);
            // Evaluated again after the save, so the decision reflects what central storage now
            // holds.
            var migratedCentral = await ZebraMerkeziLisansBridge.EvaluateLocalAsync(_storage, _verifier, null, cancellationToken).ConfigureAwait(false);
            if (migratedCentral.CanRun)
            {
                var centralAccepted = await ZebraMerkeziLisansBridge.ToLegacyCheckResultAsync(migratedCentral, _storage, cancellationToken).ConfigureAwait(false);
                await SaveReportAsync(centralAccepted.License, centralAccepted, "StartupLegacyMigratedToMerkeziLisans", "", null, cancellationToken, "FAZ281_LEGACY_TO_MERKEZI_MIGRATED").ConfigureAwait(false);
                ZebraMerkeziLisansBridge.TrySendHealthPingAsync(null, _storage);
                return centralAccepted;
            }
        }
        catch
        {
            // Legacy içe aktarım hatasında açılış durmaz; lokal destek raporunda görünür kalır.
        }

        // Reached when the import threw or the re-evaluated central result still cannot run; the
        // successful legacy result is returned, and no online check is made on this path.
        await SaveReportAsync(license, local, "StartupLegacyLocalAcceptedNoOnlineGate", "", null, cancellationToken, "FAZ281_REQUIRE_ONLINE_VALIDATION_NOT_STARTUP_GATE").ConfigureAwait(false);
        ZebraMerkeziLisansBridge.TrySendHealthPingAsync(null, _storage);
        return local;
    }

    /// <summary>
    /// Does nothing without a report store. The suffix is appended after " | ", so message "m" with
    /// suffix "S" becomes "m | S". Any exception, cancellation included, is swallowed.
    /// </summary>
    private async Task SaveReportAsync(LicenseFile? license, LicenseCheckResult result, string operation, string gatewayEndpoint = "", LicenseOnlineStatusResult? online = null, CancellationToken cancellationToken = default, string messageSuffix = "")
    {
        if (_reportStore is null)
        {
            return;
        }

        try
        {
            var report = _verifier.BuildReport(license, result, operation, "", gatewayEndpoint, online);
            if (!string.IsNullOrWhiteSpace(messageSuffix))
            {
                report.Message = $"{report.Message} | {messageSuffix}";
            }
            await _reportStore.SaveAsync(report, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Destek raporu lisans açılışını bozmaz.
        }
    }
}
