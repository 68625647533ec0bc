/*
 * Decides whether a license file may run this application on this machine, and turns that decision
 * into a report for the store. Verify runs a fixed chain of checks and returns the first failure
 * as a LicenseCheckResult. The chain covers identity fields, signature format, product and scope
 * strings, machine identity, dates, the offline grace range, the minimum app version, the
 * signature itself and finally the print and template-editor features. The fingerprint service
 * supplies the current machine id, used both for fingerprint matching and for reports. The signer
 * verifier checks signatures and computes the two hashes a report shows. BuildReport copies
 * license fields and optional online status into a report without re-running Verify.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing;

public sealed partial class LicenseVerifier
{
    private readonly MachineFingerprintService _fingerprintService;
    /// <summary>
    /// One instance serves both the signature check in Verify and the hash building in BuildReport.
    /// </summary>
    private readonly LicenseSignerVerifier _signerVerifier = new();

    public LicenseVerifier(MachineFingerprintService fingerprintService)
        => _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));

    /// <summary>
    /// The first failing check decides both the message and the reason. A null license gives
    /// MissingLicense, and only a license passing every step reaches Ok.
    /// </summary>
    public LicenseCheckResult Verify(LicenseFile? license)
    {
        if (license is null)
        {
            return LicenseCheckResult.Fail("Lisans bulunamadı.", LicenseFailureReason.MissingLicense);
        }

        // The ID is trimmed, must be 6 to 128 characters long, and may contain only letters,
        // digits, '_', '.', ':' and '-'. A failure is reported as LicenseStorageTampered.
        if (!IsStrictLicenseId(license.LicenseId))
        {
            return LicenseCheckResult.Fail("Lisans ID eksik veya geçersiz.", LicenseFailureReason.LicenseStorageTampered);
        }

        if (string.IsNullOrWhiteSpace(license.Signature))
        {
            return LicenseCheckResult.Fail("Lisans imzası yok.", LicenseFailureReason.MissingSignature);
        }

        // Only checks that the signature decodes as Base64; cryptographic verification happens
        // later through _signerVerifier.
        if (!IsValidBase64(license.Signature))
        {
            return LicenseCheckResult.Fail("Lisans imzası Base64 formatında değil.", LicenseFailureReason.InvalidSignature);
        }

        if (string.IsNullOrWhiteSpace(license.CustomerName))
        {
            return LicenseCheckResult.Fail("Lisans müşteri adı boş.", LicenseFailureReason.LicenseStorageTampered);
        }

        if (string.IsNullOrWhiteSpace(license.ProductName))
        {
            return LicenseCheckResult.Fail("Lisans ürün adı boş.", LicenseFailureReason.ProductNameMissing);
        }

        // The product name is trimmed but compared case-sensitively, unlike the role, mode, usage
        // and scope comparisons below, which ignore case.
        if (!string.Equals(license.ProductName.Trim(), "RalroRo", StringComparison.Ordinal))
        {
            return LicenseCheckResult.Fail("Lisans bu ürün ailesi için değil.", LicenseFailureReason.ProductMismatch);
        }

        // All four values must match, and any null counts as empty, so it fails. The failure
        // message echoes the license's own scope beside the required one.
        if (!string.Equals((license.ProductRole ?? string.Empty).Trim(), "ZebraLabelEditor", StringComparison.OrdinalIgnoreCase)
            || !string.Equals((license.DeploymentMode ?? string.Empty).Trim(), "WindowsStandalone", StringComparison.OrdinalIgnoreCase)
            || !string.Equals((license.UsageType ?? string.Empty).Trim(), "ETIKET_YAZDIRMA", StringComparison.OrdinalIgnoreCase)
            || !string.Equals((license.LicenseScope ?? string.Empty).Trim(), "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseCheckResult.Fail($"Bu lisans {license.LicenseScope ?? string.Empty} kapsamı için üretildi. Bu uygulama kapsamı: ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA.", LicenseFailureReason.ProductMismatch);
        }

        if (!string.Equals((license.ProductEdition ?? string.Empty).Trim(), "Zebra ZT411 Etiket Yazdırma", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseCheckResult.Fail("Bu lisans farklı bir uygulama modu için üretildi. Bu uygulama: Datamatrix Yazdırma.", LicenseFailureReason.ProductMismatch);
        }

        // After trimming and uppercasing, the value must be exactly 64 hex characters, so
        // lowercase hex is accepted.
        if (!IsStrictFingerprint(license.MachineFingerprint))
        {
            return LicenseCheckResult.Fail("Lisans makine bilgisi eksik veya geçersiz.", LicenseFailureReason.MachineFingerprintMissing);
        }

        // Fetched only after the format check passes. Matching uses it only when the license has
        // no canonical device id.
        var currentFingerprint = _fingerprintService.GetFingerprint();
        if (!MatchesCurrentPhysicalDevice(license, currentFingerprint))
        {
            return LicenseCheckResult.Fail("Lisans bu bilgisayara ait değil.", LicenseFailureReason.MachineMismatch);
        }

        // A default IssuedUtc counts as missing.
        if (license.IssuedUtc == default)
        {
            return LicenseCheckResult.Fail("Lisans düzenlenme tarihi yok.", LicenseFailureReason.InvalidSignature);
        }

        // Allows five minutes of clock skew. An issue time 4 minutes ahead passes, while 6 minutes
        // ahead fails.
        if (license.IssuedUtc > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            return LicenseCheckResult.Fail("Lisans tarihi geçersiz.", LicenseFailureReason.InvalidSignature);
        }

        // The grace value must lie between 0 and 365 inclusive; Verify does not use it otherwise.
        if (license.OfflineGraceDays < 0 || license.OfflineGraceDays > 365)
        {
            return LicenseCheckResult.Fail("Lisans offline tolerans değeri geçersiz.", LicenseFailureReason.LicenseStorageTampered);
        }

        // Lifetime licenses skip every expiry check, whatever ExpiresUtc holds.
        if (!license.IsLifetimeLicense)
        {
            if (!license.ExpiresUtc.HasValue)
            {
                return LicenseCheckResult.Fail("Süreli lisans için bitiş tarihi yok.", LicenseFailureReason.Expired);
            }

            if (license.ExpiresUtc.Value <= license.IssuedUtc)
            {
                return LicenseCheckResult.Fail("Lisans bitiş tarihi düzenlenme tarihinden önce/eşit.", LicenseFailureReason.InvalidSignature);
            }

            // Reaching the exact expiry instant already counts as expired.
            if (DateTimeOffset.UtcNow >= license.ExpiresUtc.Value)
            {
                return LicenseCheckResult.Fail("Lisans süresi dolmuş.", LicenseFailureReason.Expired);
            }
        }

        // Fails only when both versions parse and the current one is lower. A blank or unparsable
        // version on either side passes.
        if (IsAppVersionTooOld(license.MinimumAppVersion, LicenseProductProfile.AppVersion))
        {
            return LicenseCheckResult.Fail("Uygulama sürümü lisansın istediği minimum sürümden eski.", LicenseFailureReason.AppVersionTooOld);
        }

        if (license.Features is null)
        {
            return LicenseCheckResult.Fail("Lisans özellik alanı eksik.", LicenseFailureReason.LicenseStorageTampered);
        }

        // Runs after all field checks, so a malformed license is rejected with a specific reason
        // before any signature work.
        if (!_signerVerifier.Verify(license))
        {
            return LicenseCheckResult.Fail("Lisans imzası doğrulanamadı.", LicenseFailureReason.InvalidSignature);
        }

        if (!license.Features.AllowPrint)
        {
            return LicenseCheckResult.Fail("Bu lisans yazdırma yetkisi içermiyor.", LicenseFailureReason.ProductMismatch);
        }

        if (!license.Features.AllowTemplateEditor)
        {
            return LicenseCheckResult.Fail("Bu lisans template/konum editörü yetkisi içermiyor.", LicenseFailureReason.ProductMismatch);
        }

        // ExpiresUtc is known to have a value here, because the non-lifetime branch above returned
        // when it was missing. Ceiling rounds up partial days: 6.2 days left gives 7 and the
        // critical message, while 7.01 gives 8 and the approaching message.
        var daysLeft = license.IsLifetimeLicense
            ? null
            : (int?)Math.Ceiling((license.ExpiresUtc!.Value - DateTimeOffset.UtcNow).TotalDays);

        // Null (lifetime) or more than 30 days gives the full-confirmation text. In every case the
        // result is still success.
        var message = daysLeft switch
        {
            not null and <= 7 => "Lisans kritik sürede; yenileme önerilir.",
            not null and <= 30 => "Lisans süresi yaklaşıyor; yenileme önerilir.",
            _ => "Lisans imza, süre, makine ve ürün kapsamı doğrulandı."
        };

        return LicenseCheckResult.Ok(license, message);
    }

    /// <summary>
    /// Without a canonical device id, the stored fingerprint is compared to the current one after
    /// trimming, ignoring case. With one, the provider decides, using DeviceIdentityStandard or
    /// else CanonicalDeviceIdStandard plus the aliases. Any exception from the provider counts as a
    /// mismatch.
    /// </summary>
    private static bool MatchesCurrentPhysicalDevice(LicenseFile license, string currentFingerprint)
    {
        if (string.IsNullOrWhiteSpace(license.CanonicalDeviceId))
        {
            return string.Equals(license.MachineFingerprint.Trim(), currentFingerprint.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        try
        {
            return MachineFingerprintProvider.MatchesDeviceIdentity(
                license.CanonicalDeviceId,
                string.IsNullOrWhiteSpace(license.DeviceIdentityStandard) ? license.CanonicalDeviceIdStandard : license.DeviceIdentityStandard,
                license.DeviceAliases);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the current fingerprint again rather than reusing the one from Verify. A null license
    /// leaves the license fields empty and skips hashing. A null online status leaves the online
    /// flags false and the status empty.
    /// </summary>
    public LicenseValidationReport BuildReport(LicenseFile? license, LicenseCheckResult result, string operation, string sourcePath = "", string gatewayEndpoint = "", LicenseOnlineStatusResult? online = null)
    {
        var current = _fingerprintService.GetFingerprint();
        return new LicenseValidationReport
        {
            Operation = operation,
            Success = result.Success,
            Message = result.Message,
            FailureReason = result.FailureReason.ToString(),
            LicenseId = license?.LicenseId ?? string.Empty,
            CustomerName = license?.CustomerName ?? string.Empty,
            ProductEdition = license?.ProductEdition ?? string.Empty,
            ProductRole = license?.ProductRole ?? string.Empty,
            DeploymentMode = license?.DeploymentMode ?? string.Empty,
            UsageType = license?.UsageType ?? string.Empty,
            LicenseScope = license?.LicenseScope ?? string.Empty,
            ExpectedLicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA",
            MachineFingerprint = license?.MachineFingerprint ?? string.Empty,
            ExpectedMachineFingerprint = current,
            LicenseServerUrl = license?.LicenseServerUrl ?? "https://licensing.example",
            ExpiresUtc = license?.ExpiresUtc,
            IssuedUtc = license?.IssuedUtc,
            IsLifetimeLicense = license?.IsLifetimeLicense ?? false,
            RequireOnlineValidation = license?.RequireOnlineValidation ?? false,
            CanonicalSha256 = license is null ? string.Empty : _signerVerifier.BuildCanonicalSha256(license),
            SignatureSha256 = license is null ? string.Empty : _signerVerifier.BuildSignatureSha256(license),
            SourcePath = sourcePath,
            GatewayEndpoint = gatewayEndpoint,
            OnlineStatus = online?.Status ?? string.Empty,
            OnlineKnown = online?.Known ?? false,
            OnlineActive = online?.Active ?? false,
            OnlineRevoked = online?.Revoked ?? false,
            Checks = BuildChecks(license, result, current, online)
        };
    }

    /// <summary>
    /// Always adds six fixed entries, adds seven more when a license is given, and adds four more
    /// when an online status is given; with both, that is 17 entries. MachineMatch here is a plain
    /// case-insensitive comparison of the raw fingerprints, not the device-identity path Verify can
    /// take.
    /// </summary>
    private static IReadOnlyList<string> BuildChecks(LicenseFile? license, LicenseCheckResult result, string currentFingerprint, LicenseOnlineStatusResult? online)
    {
        var checks = new List<string>
        {
            $"LocalResult={(result.Success ? "OK" : "FAIL")}",
            $"Reason={result.FailureReason}",
            $"ExpectedScope=ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA",
            $"CurrentMachine={currentFingerprint}",
            $"PrivateKeyInCustomerApp=NO",
            $"OperationalDataTouched=NO"
        };

        if (license is not null)
        {
            checks.Add($"LicenseIdPresent={!string.IsNullOrWhiteSpace(license.LicenseId)}");
            checks.Add($"MachineMatch={string.Equals(license.MachineFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase)}");
            checks.Add($"ScopeMatch={string.Equals(license.LicenseScope, "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA", StringComparison.OrdinalIgnoreCase)}");
            checks.Add($"UsageMatch={string.Equals(license.UsageType, "ETIKET_YAZDIRMA", StringComparison.OrdinalIgnoreCase)}");
            checks.Add($"AllowPrint={license.Features.AllowPrint}");
            checks.Add($"AllowTemplateEditor={license.Features.AllowTemplateEditor}");
            // "O" is the round-trip ISO format. A null expiry prints LifetimeOrMissing.
            checks.Add($"ExpiresUtc={license.ExpiresUtc?.ToString("O") ?? "LifetimeOrMissing"}");
        }

        if (online is not null)
        {
            checks.Add($"OnlineKnown={online.Known}");
            checks.Add($"OnlineActive={online.Active}");
            checks.Add($"OnlineRevoked={online.Revoked}");
            checks.Add($"OnlineStatus={online.Status}");
        }

        return checks;
    }

    private static bool IsStrictLicenseId(string? value)
    {
        var id = (value ?? string.Empty).Trim();
        return id.Length is >= 6 and <= 128 && LicenseIdRegex().IsMatch(id);
    }

    private static bool IsStrictFingerprint(string? value)
        => FingerprintRegex().IsMatch((value ?? string.Empty).Trim().ToUpperInvariant());

    /// <summary>
    /// Trims before decoding. Verify calls this only after a whitespace check, so value is not null
    /// there, and a FormatException maps to false.
    /// </summary>
    private static bool IsValidBase64(string value)
    {
        try
        {
            _ = Convert.FromBase64String(value.Trim());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: a required "2.1.0-beta" becomes 2.1.0; against a current "2.0.9" the result is
    /// true, meaning too old.
    /// </summary>
    private static bool IsAppVersionTooOld(string required, string current)
    {
        if (string.IsNullOrWhiteSpace(required))
        {
            return false;
        }

        if (!Version.TryParse(TrimVersion(required), out var requiredVersion))
        {
            return false;
        }

        if (!Version.TryParse(TrimVersion(current), out var currentVersion))
        {
            return false;
        }

        return currentVersion < requiredVersion;
    }

    /// <summary>
    /// Cuts at the first dash only when the dash is not at index 0. "1.2-rc" gives "1.2", while
    /// "-1.2" stays whole and then fails to parse.
    /// </summary>
    private static string TrimVersion(string value)
    {
        var clean = (value ?? string.Empty).Trim();
        var dashIndex = clean.IndexOf('-', StringComparison.Ordinal);
        return dashIndex <= 0 ? clean : clean[..dashIndex];
    }

    /// <summary>
    /// Compiled once into static fields; each accessor returns the same shared instance.
    /// </summary>
    private static readonly Regex FingerprintRegexValue = new("^[0-9A-F]{64}$", RegexOptions.Compiled);
    private static Regex FingerprintRegex() => FingerprintRegexValue;

    private static readonly Regex LicenseIdRegexValue = new("^[A-Za-z0-9_.:-]+$", RegexOptions.Compiled);
    private static Regex LicenseIdRegex() => LicenseIdRegexValue;
}
