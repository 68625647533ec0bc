/*
 * Lists the reasons a license check can fail; None (0) means no failure.
 */
namespace RalroRo.Printing.Zebra.Licensing;

public enum LicenseFailureReason
{
    None = 0,
    MissingLicense = 1,
    MissingSignature = 2,
    ProductNameMissing = 3,
    ProductMismatch = 4,
    MachineFingerprintMissing = 5,
    MachineMismatch = 6,
    InvalidSignature = 7,
    Revoked = 8,
    /// <summary>
    /// The numbers skip 9, 11 and 12, so code that casts from int cannot assume a dense range.
    /// </summary>
    AppVersionTooOld = 10,
    LicenseStorageTampered = 13,
    Expired = 14,
    OnlineValidationFailed = 15
}
