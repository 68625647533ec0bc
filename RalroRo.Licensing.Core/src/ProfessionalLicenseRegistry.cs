/*
 * Holds the whole license store as one graph of lists and checks its internal consistency.
 * Validate walks the lists in a fixed order: first ID format and uniqueness for each collection,
 * then the links from entitlements, grants and devices to the records they name, then the rule of
 * at most one live grant per entitlement and device. It gathers every problem as a Turkish message
 * rather than stopping at the first, and it changes nothing.
 */
namespace RalroRo.Licensing.Core
{
    public sealed class ProfessionalLicenseRegistry
    {
        public string SchemaVersion { get; set; } = "2.0";
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public List<CustomerProfile> Customers { get; set; } = new();
        public List<Entitlement> Entitlements { get; set; } = new();
        public List<LicenseGrant> Licenses { get; set; } = new();
        public List<DeviceProfile> Devices { get; set; } = new();
        public List<ProfessionalActivationRequest> ActivationRequests { get; set; } = new();
        public List<CustomerContactHistory> ContactHistory { get; set; } = new();
        public List<ProfessionalAuditEvent> AuditHistory { get; set; } = new();
        public List<MigrationReviewItem> MigrationReviewQueue { get; set; } = new();

        /// <summary>
        /// Returns an empty list when the registry is consistent; otherwise the list holds one
        /// message per problem found.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            var errors = new List<string>();
            ValidateUnique(Customers.Select(x => x.CustomerId), nameof(CustomerProfile.CustomerId), "CUS", errors);
            ValidateUnique(Entitlements.Select(x => x.EntitlementId), nameof(Entitlement.EntitlementId), "ENT", errors);
            ValidateUnique(Licenses.Select(x => x.LicenseId), nameof(LicenseGrant.LicenseId), "LIC", errors);
            ValidateUnique(Devices.Select(x => x.DeviceId), nameof(DeviceProfile.DeviceId), "DEV", errors);
            ValidateUnique(ActivationRequests.Select(x => x.RequestId), nameof(ProfessionalActivationRequest.RequestId), "ACT", errors);
            ValidateUnique(AuditHistory.Select(x => x.EventId), nameof(ProfessionalAuditEvent.EventId), "EVT", errors);
            // These lookup sets use the same case-insensitive comparison as the uniqueness check,
            // so a link that differs from its target only in letter case still counts as found.
            var customerIds = Customers.Select(x => x.CustomerId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var entitlementIds = Entitlements.Select(x => x.EntitlementId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var deviceIds = Devices.Select(x => x.DeviceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var entitlement in Entitlements)
            {
                if (!customerIds.Contains(entitlement.CustomerId))
                    errors.Add($"Entitlement müşteri bağlantısı bulunamadı: {entitlement.EntitlementId} -> {entitlement.CustomerId}");
            }

            foreach (var license in Licenses)
            {
                if (!entitlementIds.Contains(license.EntitlementId))
                    errors.Add($"LicenseGrant entitlement bağlantısı bulunamadı: {license.LicenseId} -> {license.EntitlementId}");
                // A blank DeviceId is allowed and skips the device link check.
                if (!string.IsNullOrWhiteSpace(license.DeviceId) && !deviceIds.Contains(license.DeviceId))
                    errors.Add($"LicenseGrant cihaz bağlantısı bulunamadı: {license.LicenseId} -> {license.DeviceId}");
            }

            foreach (var device in Devices)
            {
                if (!customerIds.Contains(device.CustomerId))
                    errors.Add($"DeviceProfile müşteri bağlantısı bulunamadı: {device.DeviceId} -> {device.CustomerId}");
                if (device.Aliases.Count == 0)
                    errors.Add($"DeviceProfile güvenli donanım alias'ı içermiyor: {device.DeviceId}");
            }

            // Only IssuedWaitingPull, Pulled and Active grants count. The key joins entitlement
            // and device with "|", so two Pulled grants for ENT-1 on DEV-1 give one error with key
            // "ENT-1|DEV-1". Grants with a blank device share the key "ENT-1|".
            foreach (var duplicate in Licenses.Where(x => x.Status is LicenseGrantStatus.IssuedWaitingPull or LicenseGrantStatus.Pulled or LicenseGrantStatus.Active)
                .GroupBy(x => x.EntitlementId + "|" + x.DeviceId, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).ToList())
            {
                errors.Add($"Aynı entitlement ve cihaz için birden fazla aktif lisans var: {duplicate.Key}");
            }

            return errors;
        }

        /// <summary>
        /// Checks each ID with ProfessionalLicenseSchema.IsValidId against the prefix. An ID that
        /// fails the format check is never added to the set, so a repeated bad ID produces two
        /// format errors and no duplicate error. Two valid IDs that differ only in letter case
        /// count as duplicates.
        /// </summary>
        private static void ValidateUnique(IEnumerable<string> values, string field, string prefix, List<string> errors)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                if (!ProfessionalLicenseSchema.IsValidId(value, prefix))
                    errors.Add($"{field} biçimi geçersiz: {value}");
                else if (!set.Add(value))
                    errors.Add($"{field} tekrarlı: {value}");
            }
        }
    }
}
