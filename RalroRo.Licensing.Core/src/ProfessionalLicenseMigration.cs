/*
 * Converts legacy license records into a new ProfessionalLicenseRegistry in one pass. For each
 * record it finds or creates a customer, an entitlement and a device, then adds a license grant,
 * an activation request and an audit entry as the record's fields allow. Ids come from the record
 * when they already match the schema format. Otherwise DeterministicId builds them from trusted
 * references or the record's own source reference, so the same input gives the same ids. After the
 * loop, duplicate live grants are collapsed and the whole registry is validated before it is
 * returned.
 */
using System.IO;
using System.Security.Cryptography;

namespace RalroRo.Licensing.Core;


public static class ProfessionalLicenseMigration
{
 /// <summary>
 /// The actor value is written only to the per-record audit entries; the entries added during
 /// reconciliation use a fixed actor string.
 /// </summary>
 public static ProfessionalLicenseRegistry Migrate(IEnumerable<LegacyLicenseSourceRecord> sourceRecords, string actor = "RalroRo.LicenseMigration")
 {
  // A null sequence is treated as empty and null records are skipped, so empty input yields an
  // empty registry that still goes through validation.
  var source=(sourceRecords??[]).Where(x=>x!=null).ToList();
  // One timestamp is shared by every entity and audit entry created in this run.
  var now=DateTimeOffset.UtcNow;
  var registry=new ProfessionalLicenseRegistry{CreatedUtc=now,UpdatedUtc=now};
  foreach(var record in source)
  {
   // The trailing random GUID keeps sourceReference non-empty, which DeterministicId requires;
   // when that fallback is used, the id is no longer repeatable across runs.
   var sourceReference=FirstNonEmpty(record.SourceReference,record.LicenseId,record.RequestId,Guid.NewGuid().ToString("N"));
   var trustedCustomer=ProfessionalLicenseSchema.IsValidId(record.CustomerId,"CUS")||!string.IsNullOrWhiteSpace(record.TrustedCustomerReference);
   // Untrusted records are seeded with their own source reference, so each one gets a separate
   // customer instead of being merged on name, phone or email.
   var customerId=ProfessionalLicenseSchema.IsValidId(record.CustomerId,"CUS")?record.CustomerId:ProfessionalLicenseSchema.DeterministicId("CUS",trustedCustomer?"trusted|"+record.TrustedCustomerReference:"isolated-legacy|"+sourceReference);
   var customer=registry.Customers.FirstOrDefault(x=>string.Equals(x.CustomerId,customerId,StringComparison.OrdinalIgnoreCase));
   // When the customer already exists, later records only fill blank contact fields, so the first
   // non-blank value wins.
   if(customer==null){customer=new CustomerProfile{CustomerId=customerId,CurrentName=record.CustomerName?.Trim()??string.Empty,CurrentCompany=record.CompanyName?.Trim()??string.Empty,CurrentPhone=record.Phone?.Trim()??string.Empty,CurrentEmail=record.Email?.Trim()??string.Empty,CreatedUtc=record.ValidFromUtc ?? now,UpdatedUtc=now};registry.Customers.Add(customer);}else{FillMissingCustomerFields(customer,record); customer.UpdatedUtc=now;}
   // One review entry is queued for every record that lacks both a valid CustomerId and a trusted
   // customer reference.
   if(!trustedCustomer)registry.MigrationReviewQueue.Add(new(){SourceReference=sourceReference,CandidateCustomerId=customerId,Reason="Eski kayıtta değişmez CustomerId veya yetkili müşteri eşleme anahtarı yok. Ad, firma, telefon ve e-posta otomatik birleştirme anahtarı olarak kullanılmadı.",CreatedUtc=now});
   // The entitlement seed starts with customerId, so the same trusted reference under two
   // customers gives two different entitlements.
   var entitlementId=ProfessionalLicenseSchema.IsValidId(record.EntitlementId,"ENT")?record.EntitlementId:ProfessionalLicenseSchema.DeterministicId("ENT",!string.IsNullOrWhiteSpace(record.TrustedEntitlementReference)?customerId+"|trusted|"+record.TrustedEntitlementReference:customerId+"|isolated-legacy|"+sourceReference);
   var entitlement=registry.Entitlements.FirstOrDefault(x=>string.Equals(x.EntitlementId,entitlementId,StringComparison.OrdinalIgnoreCase));
   // An existing entitlement keeps the product, scope and status of the record that created it;
   // later records only add their legacy ids on the next line.
   if(entitlement==null){entitlement=new Entitlement{EntitlementId=entitlementId,CustomerId=customerId,ProductId=record.ProductId?.Trim()??string.Empty,ProductRole=record.ProductRole?.Trim()??string.Empty,LicenseScope=record.LicenseScope?.Trim()??string.Empty,PurchasedDurationDays=record.PurchasedDurationDays,Lifetime=record.Lifetime,Status=MapEntitlementStatus(record.Status),CreatedUtc=record.ValidFromUtc??now,UpdatedUtc=now};registry.Entitlements.Add(entitlement);} 
   AddDistinct(entitlement.LegacyRequestIds,record.RequestId); AddDistinct(entitlement.LegacyLicenseIds,record.LicenseId);
   var aliases=NormalizeAliases(record); var canonical=(record.CanonicalDeviceId??string.Empty).Trim().ToUpperInvariant();
   // A 64-character canonical id ties the device to that hardware within the customer; otherwise
   // the device is scoped to this single source record.
   var deviceSeed=canonical.Length==64?customerId+"|"+canonical:customerId+"|"+sourceReference;
   var deviceId=ProfessionalLicenseSchema.IsValidId(record.DeviceId,"DEV")?record.DeviceId:ProfessionalLicenseSchema.DeterministicId("DEV",deviceSeed);
   // A device matches either by id or, within the same customer, by sharing any alias hash with
   // the incoming aliases, so a record with a new DeviceId can still join a known device.
   var device=registry.Devices.FirstOrDefault(x=>string.Equals(x.DeviceId,deviceId,StringComparison.OrdinalIgnoreCase)||(aliases.Count>0&&x.CustomerId.Equals(customerId,StringComparison.OrdinalIgnoreCase)&&x.Aliases.Any(stored=>aliases.Any(incoming=>stored.ValueHash.Equals(incoming.ValueHash,StringComparison.OrdinalIgnoreCase)))));
   // A new device is Active only if it has an alias outside the unverified migration standard. An
   // existing device keeps its status and only gains aliases and a new LastSeenUtc.
   if(device==null){device=new DeviceProfile{DeviceId=deviceId,CustomerId=customerId,CanonicalDeviceId=canonical,DeviceIdentityStandard=FirstNonEmpty(record.CanonicalDeviceIdStandard,"JT-CANONICAL-DEVICE-ID-V2"),Aliases=aliases,FirstSeenUtc=record.ValidFromUtc??now,LastSeenUtc=now,Status=HasVerifiedDeviceAlias(aliases)?DeviceProfileStatus.Active:DeviceProfileStatus.NeedsReview};registry.Devices.Add(device);}else{MergeAliases(device.Aliases,aliases);device.LastSeenUtc=now;}
   AddDistinct(device.ProductIds,record.ProductId);
   // Without a license grant, licenseId stays empty. With one, a valid LIC id is kept as is, and
   // any other value is hashed from the first non-empty of LicenseId, RequestId and
   // sourceReference.
   var licenseId=record.HasLicenseGrant?ProfessionalLicenseSchema.IsValidId(record.LicenseId,"LIC")?(record.LicenseId??string.Empty).Trim():ProfessionalLicenseSchema.DeterministicId("LIC",FirstNonEmpty(record.LicenseId,record.RequestId,sourceReference)):string.Empty;
   // A license id already in the registry is skipped, so the first record wins. Lifetime grants
   // get no end date. LegacyLicenseId prefers RuntimeLicenseId, then the raw LicenseId when it was
   // not already in schema format.
   if(record.HasLicenseGrant&&!registry.Licenses.Any(x=>string.Equals(x.LicenseId,licenseId,StringComparison.OrdinalIgnoreCase)))registry.Licenses.Add(new(){LicenseId=licenseId,EntitlementId=entitlementId,DeviceId=device.DeviceId,ValidFromUtc=record.ValidFromUtc??now,ValidUntilUtc=record.Lifetime?null:record.ValidUntilUtc,Lifetime=record.Lifetime,Status=MapLicenseStatus(record.Status,record.ValidUntilUtc,record.Lifetime,now),Signature=record.Signature?.Trim()??string.Empty,IssuedUtc=record.ValidFromUtc??now,RevokedUtc=IsRevoked(record.Status)?now:null,LegacyLicenseId=FirstNonEmpty(record.RuntimeLicenseId,ProfessionalLicenseSchema.IsValidId(record.LicenseId,"LIC")?string.Empty:record.LicenseId?.Trim()??string.Empty)});
   if(!string.IsNullOrWhiteSpace(record.RequestId))
   {
    // The request id is always hashed from the legacy RequestId, even when that value already
    // looks like an ACT id.
    var requestId=ProfessionalLicenseSchema.DeterministicId("ACT",record.RequestId);
    if(!registry.ActivationRequests.Any(x=>string.Equals(x.RequestId,requestId,StringComparison.OrdinalIgnoreCase)))registry.ActivationRequests.Add(new(){RequestId=requestId,CustomerId=customerId,EntitlementId=entitlementId,ProductId=record.ProductId?.Trim()??string.Empty,DeviceId=device.DeviceId,RequestProofHash=record.RequestProofHash?.Trim()??string.Empty,Status=MapRequestStatus(record.Status),RequestType=FirstNonEmpty(record.RequestType,"LegacyMigration"),CreatedUtc=record.ValidFromUtc??now,UpdatedUtc=now,LegacyRequestId=record.RequestId.Trim()});
   }
   // Every record adds exactly one audit entry; for request-only records the LicenseId is empty.
   registry.AuditHistory.Add(new(){CustomerId=customerId,EntitlementId=entitlementId,LicenseId=licenseId,DeviceId=device.DeviceId,EventType=record.HasLicenseGrant?"LegacyLicenseMigrated":"LegacyActivationRequestMigrated",NewValue=sourceReference,Actor=actor,Reason=record.HasLicenseGrant?"Eski geçerli hak profesyonel lisans modeline çalışma zamanı bağımlılığı olmadan aktarıldı.":"Eski lisans talebi profesyonel aktivasyon isteği modeline aktarıldı.",CreatedUtc=now});
  }
  // Must run after the loop, because duplicate grants for one entitlement and device can come from
  // different source records.
  ReconcileActiveLicenseUniqueness(registry,now);
  // On any invariant error the registry is discarded and an InvalidDataException lists all errors
  // joined by " | ".
  var errors=registry.Validate();if(errors.Count>0)throw new InvalidDataException("Profesyonel lisans migrasyonu invariant kontrolünü geçemedi: "+string.Join(" | ",errors));
  return registry;
 }
 private static void FillMissingCustomerFields(CustomerProfile profile,LegacyLicenseSourceRecord record)
 {
  if(string.IsNullOrWhiteSpace(profile.CurrentName))profile.CurrentName=record.CustomerName?.Trim()??string.Empty;
  if(string.IsNullOrWhiteSpace(profile.CurrentCompany))profile.CurrentCompany=record.CompanyName?.Trim()??string.Empty;
  if(string.IsNullOrWhiteSpace(profile.CurrentPhone))profile.CurrentPhone=record.Phone?.Trim()??string.Empty;
  if(string.IsNullOrWhiteSpace(profile.CurrentEmail))profile.CurrentEmail=record.Email?.Trim()??string.Empty;
 }
 private static List<DeviceIdentityAlias> NormalizeAliases(LegacyLicenseSourceRecord record)
 {
  // Only alias hashes of exactly 64 hex digits are kept; they are upper-cased so later comparisons
  // and grouping line up.
  var output=(record.DeviceAliases??[]).Where(x=>x.ValueHash?.Length==64&&x.ValueHash.All(Uri.IsHexDigit)).Select(x=>new DeviceIdentityAlias{Kind=x.Kind?.Trim()??string.Empty,ValueHash=x.ValueHash.Trim().ToUpperInvariant(),Standard=string.IsNullOrWhiteSpace(x.Standard)?"JT-DEVICE-ALIAS-HASH-V1":x.Standard.Trim(),TpmBacked=x.TpmBacked,FirstSeenUtc=x.FirstSeenUtc,LastSeenUtc=DateTimeOffset.UtcNow}).ToList();
  var canonical=(record.CanonicalDeviceId??string.Empty).Trim().ToUpperInvariant();
  if(canonical.Length==64&&canonical.All(Uri.IsHexDigit))output.Add(new(){Kind="LEGACY-CANONICAL",ValueHash=canonical,Standard=FirstNonEmpty(record.CanonicalDeviceIdStandard,"JT-CANONICAL-DEVICE-ID-V2")});
  // When no usable alias exists, a placeholder alias is made from the SHA-256 of a seed built from
  // the record's references. That gives 64 hex characters, like real aliases, but it is marked
  // with the unverified standard.
  if(output.Count==0){var hardwareSeed="JT-MIGRATION-UNVERIFIED-DEVICE-V1|"+FirstNonEmpty(record.SourceReference,record.LicenseId,record.RequestId,Guid.NewGuid().ToString("N"));output.Add(new(){Kind="MIGRATION-REVIEW",ValueHash=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hardwareSeed))),Standard="JT-MIGRATION-UNVERIFIED-V1",TpmBacked=false});}
  // Duplicates by Kind plus hash are dropped case-insensitively, and the first occurrence is kept.
  return output.GroupBy(x=>x.Kind+"|"+x.ValueHash,StringComparer.OrdinalIgnoreCase).Select(x=>x.First()).ToList();
 }
 private static bool HasVerifiedDeviceAlias(IEnumerable<DeviceIdentityAlias> aliases)=>aliases.Any(x=>!string.Equals(x.Standard,"JT-MIGRATION-UNVERIFIED-V1",StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// Merging matches on ValueHash alone, ignoring Kind; a known hash only refreshes LastSeenUtc.
 /// </summary>
 private static void MergeAliases(List<DeviceIdentityAlias> target,IEnumerable<DeviceIdentityAlias> incoming){foreach(var alias in incoming){var existing=target.FirstOrDefault(x=>x.ValueHash.Equals(alias.ValueHash,StringComparison.OrdinalIgnoreCase));if(existing==null)target.Add(alias);else existing.LastSeenUtc=DateTimeOffset.UtcNow;}}
 private static void ReconcileActiveLicenseUniqueness(ProfessionalLicenseRegistry registry,DateTimeOffset now)
 {
  // Only Active, Renewed, Pending and IssuedWaitingPull grants compete, grouped per entitlement
  // and device pair.
  foreach(var group in registry.Licenses.Where(x=>x.Status is LicenseGrantStatus.Active or LicenseGrantStatus.Renewed or LicenseGrantStatus.Pending or LicenseGrantStatus.IssuedWaitingPull).GroupBy(x=>x.EntitlementId+"|"+x.DeviceId,StringComparer.OrdinalIgnoreCase))
  {
   // Highest priority wins, then the latest IssuedUtc. For example, an Active grant (300) beats a
   // newer Pending one (100), while two Active grants are settled by issue time.
   var ordered=group.OrderByDescending(x=>LicensePriority(x.Status)).ThenByDescending(x=>x.IssuedUtc).ToList();var keeper=ordered[0];
   foreach(var losing in ordered.Skip(1))
   {
    losing.Status=LicenseGrantStatus.Superseded;losing.ReplacedByLicenseId=keeper.LicenseId;
    // The lookup by EntitlementId finds a match because every license here was created together
    // with its entitlement during the migration loop.
    registry.AuditHistory.Add(new(){CustomerId=registry.Entitlements.First(x=>x.EntitlementId==keeper.EntitlementId).CustomerId,EntitlementId=keeper.EntitlementId,LicenseId=losing.LicenseId,DeviceId=losing.DeviceId,EventType="DuplicateActiveLicenseSuperseded",OldValue=losing.LicenseId,NewValue=keeper.LicenseId,Actor="RalroRo.LicenseMigration",Reason="Active/Renewed > IssuedWaitingPull > Pending önceliğiyle tek aktif grant korundu.",CreatedUtc=now});
   }
  }
 }
 private static int LicensePriority(LicenseGrantStatus value)=>value switch{LicenseGrantStatus.Active or LicenseGrantStatus.Renewed=>300,LicenseGrantStatus.IssuedWaitingPull=>200,LicenseGrantStatus.Pending=>100,_=>0};
 private static EntitlementStatus MapEntitlementStatus(string status)=>IsRevoked(status)?EntitlementStatus.Cancelled:EntitlementStatus.Active;
 /// <summary>
 /// Checks run in order: a revoked status beats expiry, and expiry beats the textual status. So
 /// "issued" with a past end date becomes Expired, and an empty or unknown status falls through to
 /// Active.
 /// </summary>
 private static LicenseGrantStatus MapLicenseStatus(string status,DateTimeOffset? expires,bool lifetime,DateTimeOffset now){var s=NormalizeStatus(status);if(IsRevoked(s))return LicenseGrantStatus.Revoked;if(!lifetime&&expires.HasValue&&expires.Value<=now)return LicenseGrantStatus.Expired;if(s is "issuedwaitingpull" or "issued")return LicenseGrantStatus.IssuedWaitingPull;if(s is "renewed")return LicenseGrantStatus.Renewed;if(s is "pending")return LicenseGrantStatus.Pending;return LicenseGrantStatus.Active;}
 /// <summary>
 /// With lifetime set and no end date, Expired cannot occur; Pending and any other result map to a
 /// Pending request.
 /// </summary>
 private static ActivationRequestStatus MapRequestStatus(string status)=>MapLicenseStatus(status,null,true,DateTimeOffset.UtcNow) switch{LicenseGrantStatus.Active or LicenseGrantStatus.Renewed=>ActivationRequestStatus.Completed,LicenseGrantStatus.IssuedWaitingPull=>ActivationRequestStatus.IssuedWaitingPull,LicenseGrantStatus.Revoked=>ActivationRequestStatus.Cancelled,_=>ActivationRequestStatus.Pending};
 private static bool IsRevoked(string status){var s=NormalizeStatus(status);return s is "revoked" or "blocked" or "cancelled" or "canceled" or "rejected";}
 /// <summary>
 /// Case, underscores, hyphens and spaces are removed, so "Issued_Waiting-Pull" and
 /// "issuedwaitingpull" compare equal.
 /// </summary>
 private static string NormalizeStatus(string value)=>(value??string.Empty).Trim().ToLowerInvariant().Replace("_",string.Empty).Replace("-",string.Empty).Replace(" ",string.Empty);
 /// <summary>
 /// The value is trimmed, blanks are ignored, and duplicates are found case-insensitively.
 /// </summary>
 private static void AddDistinct(List<string> values,string? candidate){var value=candidate?.Trim()??string.Empty;if(value.Length>0&&!values.Contains(value,StringComparer.OrdinalIgnoreCase))values.Add(value);}
 /// <summary>
 /// Returns the first value that is not blank, trimmed, or an empty string when every value is
 /// blank.
 /// </summary>
 private static string FirstNonEmpty(params string?[] values)=>values.FirstOrDefault(x=>!string.IsNullOrWhiteSpace(x))?.Trim()??string.Empty;
}
