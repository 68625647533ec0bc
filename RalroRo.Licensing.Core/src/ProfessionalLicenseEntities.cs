/*
 * Plain data records for the licensing registry: customers, their entitlements, device-bound
 * license grants, devices, activation requests, contact-change history, audit events and migration
 * review items. Records refer to each other by string ID rather than by object reference; for
 * example, a grant holds an EntitlementId and a DeviceId, and ProfessionalLicenseRegistry.Validate
 * checks those links and each ID's prefix. Each new record takes its primary ID from
 * ProfessionalLicenseSchema.NewId with a fixed prefix and its timestamps from the clock at
 * construction, so creating an object already gives it an identity.
 */
namespace RalroRo.Licensing.Core
{
    public sealed class CustomerProfile
    {
        public string CustomerId { get; set; } = ProfessionalLicenseSchema.NewId("CUS");
        public string CurrentName { get; set; } = string.Empty;
        public string CurrentCompany { get; set; } = string.Empty;
        public string CurrentPhone { get; set; } = string.Empty;
        public string CurrentEmail { get; set; } = string.Empty;
        /// <summary>
        /// There is no initializer, so a new profile starts at the enum's default (zero) value,
        /// unlike Entitlement and LicenseGrant, which set an explicit starting status.
        /// </summary>
        public CustomerProfileStatus Status { get; set; }
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    public sealed class Entitlement
    {
        public string EntitlementId { get; set; } = ProfessionalLicenseSchema.NewId("ENT");
        /// <summary>
        /// Should name an existing CustomerProfile.CustomerId; Validate reports an entitlement
        /// whose customer is absent from the registry.
        /// </summary>
        public string CustomerId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string ProductRole { get; set; } = string.Empty;
        public string LicenseScope { get; set; } = string.Empty;
        public int? PurchasedDurationDays { get; set; }
        public bool Lifetime { get; set; }
        public EntitlementStatus Status { get; set; } = EntitlementStatus.Active;
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// These lists start empty rather than null, so callers can add to them on a fresh instance
        /// without a null check.
        /// </summary>
        public List<string> LegacyRequestIds { get; set; } = new();
        public List<string> LegacyLicenseIds { get; set; } = new();
    }

    public sealed class LicenseGrant
    {
        public string LicenseId { get; set; } = ProfessionalLicenseSchema.NewId("LIC");
        public string EntitlementId { get; set; } = string.Empty;
        /// <summary>
        /// This may be left empty: Validate checks the device link only when the value is not
        /// blank, and an empty value still takes part in the one-live-grant-per-device grouping.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        public DateTimeOffset ValidFromUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? ValidUntilUtc { get; set; }
        public bool Lifetime { get; set; }
        /// <summary>
        /// New grants start as IssuedWaitingPull, one of the three statuses Validate counts as live
        /// when it looks for a second live grant for the same entitlement and device.
        /// </summary>
        public LicenseGrantStatus Status { get; set; } = LicenseGrantStatus.IssuedWaitingPull;
        public string Signature { get; set; } = string.Empty;
        public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? RevokedUtc { get; set; }
        public string PreviousLicenseId { get; set; } = string.Empty;
        public string ReplacedByLicenseId { get; set; } = string.Empty;
        public string LegacyLicenseId { get; set; } = string.Empty;
    }

    public sealed class DeviceProfile
    {
        public string DeviceId { get; set; } = ProfessionalLicenseSchema.NewId("DEV");
        public string CustomerId { get; set; } = string.Empty;
        public string CanonicalDeviceId { get; set; } = string.Empty;
        public string DeviceIdentityStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
        /// <summary>
        /// Validate reports a device with no aliases, and Matches returns false in that case
        /// because there is nothing to compare.
        /// </summary>
        public List<DeviceIdentityAlias> Aliases { get; set; } = new();
        public DateTimeOffset FirstSeenUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;
        public DeviceProfileStatus Status { get; set; }
        public List<string> ProductIds { get; set; } = new();
        /// <summary>
        /// Returns true when any stored alias hash equals any alias hash in the evidence, compared
        /// ordinally and ignoring case, so stored "AB12" matches presented "ab12". Null evidence
        /// gives false. The check is a nested scan, so its cost grows with the stored count times
        /// the presented count.
        /// </summary>
        public bool Matches(DeviceIdentityEvidence evidence)
        {
            return evidence != null && Aliases.Any(stored => evidence.Aliases.Any(current => string.Equals(stored.ValueHash, current.ValueHash, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public sealed class ProfessionalActivationRequest
    {
        public string RequestId { get; set; } = ProfessionalLicenseSchema.NewId("ACT");
        public string CustomerId { get; set; } = string.Empty;
        public string EntitlementId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string RequestProofHash { get; set; } = string.Empty;
        public ActivationRequestStatus Status { get; set; }
        public string RequestType { get; set; } = "NewCustomer";
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public string LegacyRequestId { get; set; } = string.Empty;
    }

    public sealed class CustomerContactHistory
    {
        public string EventId { get; set; } = ProfessionalLicenseSchema.NewId("EVT");
        public string CustomerId { get; set; } = string.Empty;
        public ContactField Field { get; set; }
        public string OldValue { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
        public string ChangedBy { get; set; } = string.Empty;
        public DateTimeOffset ChangedUtc { get; set; } = DateTimeOffset.UtcNow;
        public bool Verified { get; set; }
        public string Reason { get; set; } = string.Empty;
    }

    public sealed class ProfessionalAuditEvent
    {
        public string EventId { get; set; } = ProfessionalLicenseSchema.NewId("EVT");
        public string CustomerId { get; set; } = string.Empty;
        public string EntitlementId { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string EventType { get; set; } = string.Empty;
        public string OldValue { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
        public string Actor { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    public sealed class MigrationReviewItem
    {
        public string ReviewId { get; set; } = ProfessionalLicenseSchema.NewId("REV");
        public string SourceReference { get; set; } = string.Empty;
        public string CandidateCustomerId { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string Status { get; set; } = "PendingReview";
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    }
}
