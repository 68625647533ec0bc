using System.Collections.Generic;
using System.Linq;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Lisans akışını salt okunur uçtan uca dener: yerel doğrulama, gateway sağlığı ve bu makinenin
/// online durumu. Başvuru göndermez, lisans kaydetmez; yalnız doğrulama raporunu yazar.
/// </summary>
public sealed class LicenseEndToEndProbe
{
    private readonly LicenseGatewayClient _gateway;
    private readonly LicenseVerifier _verifier;
    private readonly MachineFingerprintService _fingerprintService;
    private readonly LicenseValidationReportStore _reportStore;

    public LicenseEndToEndProbe(LicenseGatewayClient gateway, LicenseVerifier verifier, MachineFingerprintService fingerprintService, LicenseValidationReportStore reportStore)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
        _reportStore = reportStore ?? throw new ArgumentNullException(nameof(reportStore));
    }

    /// <summary>
    /// Success needs all three: the local licence verifies, the gateway answers its health check
    /// and the online status comes back not revoked. An online licence in the reply is only
    /// reported, never installed.
    /// </summary>
    public async Task<LicenseValidationReport> RunReadOnlyProbeAsync(string serverUrl, LicenseFile? license, CancellationToken cancellationToken = default)
    {
        var local = _verifier.Verify(license);
        var health = await _gateway.CheckHealthAsync(serverUrl, cancellationToken).ConfigureAwait(false);
        var online = health.Success
            ? await _gateway.FetchApprovedLicenseByFingerprintAsync(serverUrl, _fingerprintService.GetFingerprint(), cancellationToken).ConfigureAwait(false)
            : null;

        var report = _verifier.BuildReport(license, local, "OnlineEndToEndReadOnlyProbe", string.Empty, online?.SourceUrl ?? health.Endpoint, online);
        report.Success = local.Success && health.Success && online is { Revoked: false };
        report.Message = $"Yerel: {local.Message} | Gateway: {health.Message} | Online: {(online is null ? "yanıt yok" : string.IsNullOrWhiteSpace(online.Status) ? online.Message : online.Status)}";
        report.Checks = report.Checks.Concat(new List<string>
        {
            $"GatewayHealth={(health.Success ? "OK" : "FAIL")}",
            $"GatewayHealthEndpoint={health.Endpoint}",
            $"OnlineStatusReached={online is not null}",
            $"OnlineLicenseInReply={online?.License is not null}",
            "ReadOnly=YES",
            "RequestSubmitted=NO",
            "LicenseInstalled=NO"
        }).ToList();

        await _reportStore.SaveAsync(report, cancellationToken).ConfigureAwait(false);
        return report;
    }
}
