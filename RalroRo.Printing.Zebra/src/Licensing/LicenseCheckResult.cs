/*
 * Carries the outcome of a licence check. The constructor is private, so results come only from
 * Ok, which needs a licence and sets FailureReason to None, or Fail, which leaves License null.
 */
namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Lisans kontrolünün sonucu; License yalnız başarılı sonuçta doludur.
/// </summary>
public sealed class LicenseCheckResult
{
    private LicenseCheckResult(bool success, string message, LicenseFailureReason failureReason, LicenseFile? license)
    {
        Success = success;
        // A null message becomes empty, so Message is never null.
        Message = message ?? string.Empty;
        FailureReason = failureReason;
        License = license;
    }

    public bool Success { get; }
    public string Message { get; }
    public LicenseFailureReason FailureReason { get; }
    public LicenseFile? License { get; }

    public static LicenseCheckResult Ok(LicenseFile license, string message)
        => new(true, message, LicenseFailureReason.None, license ?? throw new ArgumentNullException(nameof(license)));

    public static LicenseCheckResult Fail(string message, LicenseFailureReason failureReason)
        => new(false, message, failureReason, null);
}
