/*
 * Holds offline-use permission and the day thresholds for near-expiry online checks and
 * post-expiry grace.
 */
namespace RalroRo.Licensing.Core;

public sealed class OfflineLicensePolicy
{
    public bool OfflineAllowed { get; set; } = true;
    public int OnlineCheckRequiredNearExpiryDays { get; set; } = 30;
    public int GraceDaysAfterExpiry { get; set; } = 3;
}
