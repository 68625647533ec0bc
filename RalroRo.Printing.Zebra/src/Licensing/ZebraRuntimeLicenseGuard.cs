/*
 * Decides whether printing may go ahead by asking the startup gate for a license check. A
 * successful, print-allowed result may be reused for a set duration, and any failure forces a
 * fresh check on the next call.
 */
namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Başarılı ve yazdırma yetkili lisans kararını isteğe bağlı kısa bir süre paylaşır;
/// başarısız kararlar önbelleğe alınmaz.
/// </summary>
public sealed class ZebraRuntimeLicenseGuard : IRuntimeLicenseGuard
{
    private readonly LicenseStartupGate _gate;
    private readonly TimeSpan _successCacheDuration;
    /// <summary>
    /// Expiry of the cached success. MinValue after a failure makes the time comparison fail, which
    /// forces a recheck.
    /// </summary>
    private DateTimeOffset _nextCheckUtc;
    private LicenseCheckResult? _lastResult;

    public ZebraRuntimeLicenseGuard(
        LicenseStartupGate gate,
        TimeSpan? successCacheDuration = null)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        // The default of zero turns caching off: the first condition below fails, so every call
        // reaches the gate.
        _successCacheDuration = successCacheDuration ?? TimeSpan.Zero;
    }

    public async Task<LicenseCheckResult> EnsureCanPrintAsync(
        CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Example: with a 30-second duration, a success at 10:00:00 sets expiry to 10:00:30. A
        // call at 10:00:20 returns the cached result, and one at 10:00:30 checks again.
        if (_successCacheDuration > TimeSpan.Zero
            && _lastResult is { Success: true }
            && _lastResult.License?.Features.AllowPrint == true
            && now < _nextCheckUtc)
        {
            return _lastResult;
        }

        var result = await _gate.CheckCurrentLicenseAsync(cancellationToken).ConfigureAwait(false);
        _lastResult = result;
        _nextCheckUtc = result.Success ? now.Add(_successCacheDuration) : DateTimeOffset.MinValue;
        if (!result.Success)
            return result;

        // A successful check without AllowPrint is turned into a ProductMismatch failure, and its
        // expiry is reset so it is never reused.
        if (result.License?.Features.AllowPrint != true)
        {
            _lastResult = LicenseCheckResult.Fail(
                "Bu lisans yazdırma yetkisi içermiyor.",
                LicenseFailureReason.ProductMismatch);
            _nextCheckUtc = DateTimeOffset.MinValue;
            return _lastResult;
        }

        return result;
    }
}
