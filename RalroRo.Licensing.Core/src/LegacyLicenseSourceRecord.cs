/*
 * Holds one legacy licensing source record as a mutable set of properties covering customer,
 * entitlement, product, device, request and license data, plus validity dates and a signature.
 * Every string starts empty rather than null. The device-ID standard, request type and grant flag
 * start with non-empty defaults. A record filled through only some setters therefore still has a
 * value in every member.
 */
using System;
using System.Collections.Generic;

namespace RalroRo.Licensing.Core
{
    public sealed class LegacyLicenseSourceRecord
    {
        public string SourceReference { get; set; } = string.Empty;
        public string TrustedCustomerReference { get; set; } = string.Empty;
        public string TrustedEntitlementReference { get; set; } = string.Empty;
        public string CustomerId { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string EntitlementId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string ProductRole { get; set; } = string.Empty;
        public string LicenseScope { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string CanonicalDeviceId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to a fixed device-ID standard token, so set it explicitly when the device IDs
        /// on this record follow a different standard.
        /// </summary>
        public string CanonicalDeviceIdStandard { get; set; } = "MELNOTIX-CANONICAL-DEVICE-ID-V2";
        public List<DeviceIdentityAlias> DeviceAliases { get; set; } = new();
        public string RequestId { get; set; } = string.Empty;
        public string RequestProofHash { get; set; } = string.Empty;
        public string RequestType { get; set; } = "LegacyMigration";
        public string LicenseId { get; set; } = string.Empty;
        public string RuntimeLicenseId { get; set; } = string.Empty;
        /// <summary>
        /// Starts true, so a record claims a license grant unless a caller clears it.
        /// </summary>
        public bool HasLicenseGrant { get; set; } = true;
        /// <summary>
        /// Null means the bound was not supplied; nothing here checks that the start precedes the
        /// end or ties either bound to PurchasedDurationDays or Lifetime.
        /// </summary>
        public DateTimeOffset? ValidFromUtc { get; set; }
        public DateTimeOffset? ValidUntilUtc { get; set; }
        public int? PurchasedDurationDays { get; set; }
        public bool Lifetime { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
    }
}
