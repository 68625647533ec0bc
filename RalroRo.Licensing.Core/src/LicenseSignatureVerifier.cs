/*
 * Checks a license payload's RSA signature by building up to four canonical texts and accepting
 * the first one the signature verifies. Server-supplied canonical JSON (gateway or legacy
 * manifest, plain or Base64) is tried first, then a canonical serialized from the payload itself,
 * then a fixed sorted-key legacy layout. For kinds that IsGatewayKind accepts, the signed JSON
 * must also agree field by field with the payload, pass an optional SHA-256 pin, and hold a
 * consistent lifetime/expiry pair before it counts. A successful gateway-kind match writes the
 * signed lifetime and expiry back into the payload and records whether the signed text carried a
 * feature policy, so Verify can change the license it is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>
/// Verifies server-signed license payloads against the bundled license public key.
/// Gateway/legacy manifests use the gateway canonical per signature kind.
/// </summary>
public static class LicenseSignatureVerifier
{
    /// <summary>
    /// Property names, in both PascalCase and camelCase spellings, that are left out of the local
    /// canonical so the signature and the server-supplied canonical texts are not part of what they
    /// sign.
    /// </summary>
    private static readonly string[] SignatureFields =
    [
        nameof(LicensePayload.Signature),
        "signature",
        nameof(LicensePayload.SignatureKind),
        "signatureKind",
        nameof(LicensePayload.CanonicalSha256),
        "canonicalSha256",
        nameof(LicensePayload.GatewayCanonicalJson),
        "gatewayCanonicalJson",
        nameof(LicensePayload.LegacyPayloadJson),
        "legacyPayloadJson"
    ];

    /// <summary>
    /// Default verification key, used whenever the caller passes no PEM of its own.
    /// </summary>
    private const string BundledPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvkDkOoGQ30vsE0hOoQPl\n" +
        "CaxEv7c4YnhceV2+GYg+nr2TX8wbR2E3a/fMp8LLw4JLuEGE+yY8zV2XZtvLbb4m\n" +
        "ikaG8AkNsIYOEjM5EDusOxF9afMohJvs53GRgkl2Qb3522MtTgMsgV0gI7Exb9zU\n" +
        "SB9kw/aMc1vRpQuYq3Njxnm4KIMTIl/ke1OB4PF2Rx0Ws60E6E3SSxQ5Z0iFgfFN\n" +
        "OU8HahJXYyb/HbK/zbSHFCrNR38kJBBDMndg8HDECALms8MgZAFgHxjpFj1QJxMx\n" +
        "p62GIDAh10W2ZNmpJMMj7hFhEANSED5tcbzThfLuz7BLag/F8j1bJRPNZUvRAPpH\n" +
        "xQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Returns Ok with the matching kind, the lowercase SHA-256 hex of the canonical and the
    /// canonical text, or Fail with a message. A non-blank publicKeyPem overrides the bundled key,
    /// and allowUnsignedForDevelopment lets a blank signature pass as kind UnsignedDevelopment with
    /// an empty hash and canonical.
    /// </summary>
    public static LicenseSignatureVerificationResult Verify(
        LicensePayload license,
        string? publicKeyPem = null,
        bool allowUnsignedForDevelopment = false)
    {
        ArgumentNullException.ThrowIfNull(license);
        // Whitespace around the Base64 signature is trimmed so a signature with padding spaces or
        // a trailing newline still decodes.
        var sig = (license.Signature ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sig))
        {
            // The development flag only matters when no signature exists at all; a present but
            // wrong signature fails regardless of it.
            if (!allowUnsignedForDevelopment)
                return LicenseSignatureVerificationResult.Fail("Signature alanı boş.");
            return LicenseSignatureVerificationResult.Ok("UnsignedDevelopment", string.Empty, string.Empty);
        }

        // A null, empty or whitespace-only override falls back to the bundled key.
        var keyPem = string.IsNullOrWhiteSpace(publicKeyPem) ? BundledPublicKeyPem : publicKeyPem;
        if (string.IsNullOrWhiteSpace(keyPem))
            return LicenseSignatureVerificationResult.Fail("Public key boş.");

        // Candidates are tried in the order BuildCanonicalCandidates returns them, and the first
        // one that survives every check wins; a failed check moves on to the next candidate rather
        // than failing outright.
        foreach (var (kind, canonical) in BuildCanonicalCandidates(license))
        {
            if (string.IsNullOrWhiteSpace(canonical)) continue;
            // Before any cryptography, a gateway-kind canonical must describe the same license as
            // the payload fields, so a valid signature over some other license's JSON cannot be
            // attached to this one.
            if (!GatewayCanonicalMatchesLicense(kind, license, canonical)) continue;
            var sha = Sha256Hex(canonical);
            // The SHA-256 pin is enforced only when the payload supplies one and the candidate is
            // a gateway kind; the comparison ignores hex case, so an uppercase pin matches the
            // lowercase hash from Sha256Hex.
            if (!string.IsNullOrWhiteSpace(license.CanonicalSha256) &&
                IsGatewayKind(kind) &&
                !license.CanonicalSha256.Equals(sha, StringComparison.OrdinalIgnoreCase))
                continue;
            if (VerifyCanonical(sig, canonical, keyPem))
            {
                // Even with a valid signature, a gateway canonical whose lifetime flag and expiry
                // disagree is skipped; when it passes, the signed dates have already been written
                // into the license at this point.
                if (IsGatewayKind(kind) && !NormalizeVerifiedGatewayRuntimeDates(license, canonical))
                    continue;
                // Tells the license whether the signed text declared Features at all, which is
                // separate from whether the feature sets matched.
                if (IsGatewayKind(kind))
                    license.MarkSignedFeaturePolicyPresence(SignedCanonicalHasFeaturePolicy(canonical));
                // The returned hash is of the canonical as verified, whether or not a pin was
                // supplied.
                return LicenseSignatureVerificationResult.Ok(kind, sha, canonical);
            }
        }

        // Reached when no candidate both matched the payload and verified, including when the
        // signature is not valid Base64 or the key cannot be imported.
        return LicenseSignatureVerificationResult.Fail(
            "Lisans imzası doğrulanamadı. Canonical/payload/public-key eşleşmedi.");
    }

    /// <summary>
    /// The whole payload serialized by JsonCanonicalizer with the SignatureFields excluded; this is
    /// the text a signature of kind RalroRoDotNetCanonicalV1 must cover.
    /// </summary>
    public static string CanonicalizeForLocalSignature(LicensePayload license) =>
        JsonCanonicalizer.CanonicalizeObject(license, SignatureFields);

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters, the same form that is
    /// compared against CanonicalSha256.
    /// </summary>
    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Order matters: the server canonical, then the legacy manifest, then the two texts derived
    /// from the payload. A capacity of 4 matches the most entries this method can add.
    /// </summary>
    private static IReadOnlyList<(string kind, string canonical)> BuildCanonicalCandidates(LicensePayload license)
    {
        var list = new List<(string kind, string canonical)>(4);
        // Both server-supplied texts take the declared SignatureKind when it is a gateway kind, or
        // a fixed fallback kind otherwise, and are unwrapped from Base64 when needed.
        if (!string.IsNullOrWhiteSpace(license.GatewayCanonicalJson))
        {
            list.Add((
                GatewayCandidateKind(license.SignatureKind, "GatewayCanonicalJsonV1"),
                NormalizeCanonicalInput(license.GatewayCanonicalJson)));
        }

        if (!string.IsNullOrWhiteSpace(license.LegacyPayloadJson))
        {
            list.Add((
                GatewayCandidateKind(license.SignatureKind, "RalroRoLegacyLicenseFileV1"),
                NormalizeCanonicalInput(license.LegacyPayloadJson)));
        }

        list.Add(("RalroRoDotNetCanonicalV1", CanonicalizeForLocalSignature(license)));
        // Unlike the server texts, these two candidates are always present, so a payload with no
        // server canonical still has something to verify against.
        list.Add(("RalroRoLegacyPascalV1", BuildLegacyPascalCanonical(license)));
        return list;
    }

    /// <summary>
    /// Example: a declared "RalroRoDotNetCanonicalV1" contains none of the gateway markers, so the
    /// fallback is used; a null or blank declaration also yields the fallback, and a declared
    /// gateway kind is returned trimmed.
    /// </summary>
    private static string GatewayCandidateKind(string? declaredKind, string fallbackKind)
    {
        var kind = FirstNonEmpty(declaredKind, fallbackKind);
        return IsGatewayKind(kind) ? kind : fallbackKind;
    }

    private static string NormalizeCanonicalInput(string value)
    {
        var raw = (value ?? string.Empty).Trim();
        // Text that already looks like a JSON object or array is used as is; anything else is
        // treated as Base64-wrapped JSON.
        if (raw.StartsWith('{') || raw.StartsWith('[')) return raw;
        try
        {
            // Convert.FromBase64String throws FormatException on invalid input; the decoded bytes
            // are read as UTF-8.
            var bytes = Convert.FromBase64String(raw);
            return Encoding.UTF8.GetString(bytes).Trim();
        }
        catch
        {
            // Input that is neither JSON-looking nor valid Base64 is passed through trimmed, and
            // will then simply fail to parse or verify later.
            return raw;
        }
    }

    /// <summary>
    /// Uses RSA with PKCS#1 v1.5 padding over SHA-256 of the canonical's UTF-8 bytes; every
    /// exception, such as a malformed Base64 signature or an unreadable PEM, is reported as false.
    /// </summary>
    private static bool VerifyCanonical(string signatureBase64, string canonical, string publicKeyPem)
    {
        try
        {
            var data = Encoding.UTF8.GetBytes(canonical);
            var sig = Convert.FromBase64String(signatureBase64);
            // A fresh RSA instance is created per call and disposed by the using declaration;
            // Verify may call this up to four times per license.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cross-checks a gateway-kind canonical against the payload; non-gateway kinds pass here
    /// because they are built from the payload itself.
    /// </summary>
    private static bool GatewayCanonicalMatchesLicense(string kind, LicensePayload license, string canonical)
    {
        if (!IsGatewayKind(kind)) return true;
        try
        {
            // The \U rewrite is applied only to this parsed copy; the signature and hash use the
            // canonical text unchanged.
            using var doc = JsonDocument.Parse(NormalizeGatewayCanonicalForJsonParse(canonical));
            var root = doc.RootElement;
            // Rejects roots that are not objects, that repeat a name in different case, or that
            // give different values under alias names, because the first-found lookups below would
            // otherwise depend on which spelling is checked first.
            if (HasAmbiguousCanonicalShape(root)) return false;

            // Every listed field must agree. EqAny fields that are blank in the payload are
            // skipped, while EqTextAny, EqIntAny and EqBoolAny fields must be present in the
            // signed JSON even when empty. Dates, features, limits and status use their own
            // helpers, and device aliases are compared only when the payload carries some.
            return EqTextAny(root, license.SchemaVersion, "SchemaVersion", "schemaVersion") &&
                   EqAny(root, license.LicenseId, "LicenseId", "licenseId") &&
                   EqAny(root, license.CustomerId, "CustomerId", "customerId") &&
                   EqAny(root, license.EntitlementId, "EntitlementId", "entitlementId") &&
                   EqAny(root, license.DeviceId, "DeviceId", "deviceId") &&
                   EqAny(root, license.ProductId, "ProductId", "productId") &&
                   EqAny(root, license.ProductDeviceId, "ProductDeviceId", "productDeviceId") &&
                   EqAny(root, license.CanonicalDeviceId, "CanonicalDeviceId", "canonicalDeviceId") &&
                   EqAny(root, license.CanonicalDeviceIdStandard, "CanonicalDeviceIdStandard", "canonicalDeviceIdStandard") &&
                   EqAny(root, license.InstallationId, "InstallationId", "installationId") &&
                   EqAny(root, license.MachineFingerprint, "MachineFingerprint", "machineFingerprint") &&
                   EqAny(root, license.EffectiveLicenseScope, "LicenseScope", "licenseScope", "ProductScope", "productScope") &&
                   EqAny(root, license.EffectiveProductRole, "ProductRole", "productRole", "ProductName", "productName", "productCode") &&
                   EqAny(root, license.EffectiveDeploymentMode, "DeploymentMode", "deploymentMode") &&
                   EqAny(root, license.EffectiveUsageType, "UsageType", "usageType") &&
                   EqTextAny(root, license.CustomerName, "CustomerName", "customerName") &&
                   EqTextAny(root, license.IntendedUse, "IntendedUse", "intendedUse") &&
                   EqTextAny(root, license.ProductName, "ProductName", "productName") &&
                   EqTextAny(root, license.ProductEdition, "ProductEdition", "productEdition") &&
                   EqTextAny(root, license.LicenseServerUrl, "LicenseServerUrl", "licenseServerUrl") &&
                   EqIntAny(root, license.OfflineGraceDays, "OfflineGraceDays", "offlineGraceDays") &&
                   EqTextAny(root, license.MinimumAppVersion, "MinimumAppVersion", "minimumAppVersion") &&
                   EqTextAny(root, license.EffectiveTier, "LicenseTier", "licenseTier", "Edition", "edition") &&
                   EqBoolAny(root, license.RequireOnlineValidation, "RequireOnlineValidation", "requireOnlineValidation") &&
                   EqTextAny(root, license.LicenseDurationText, "LicenseDurationText", "licenseDurationText") &&
                   EqBoolAny(root, license.EffectiveIsLifetime, "IsLifetimeLicense", "isLifetimeLicense", "IsLifetime", "isLifetime") &&
                   RuntimeDateShapeIsConsistent(root, license) &&
                   EqDateAny(root, license.EffectiveValidUntilUtc, "ExpiresUtc", "expiresUtc", "ValidUntilUtc", "validUntilUtc") &&
                   EqDateAny(root, license.EffectiveValidFromUtc, "IssuedUtc", "issuedUtc", "ValidFromUtc", "validFromUtc") &&
                   SignedFeaturesMatch(root, license.Features) &&
                   SignedLimitsMatch(root, license.Limits) &&
                   SignedStatusMatches(root, license.Status) &&
                   (license.DeviceAliases == null || license.DeviceAliases.Count == 0 ||
                    (EqAny(root, FirstNonEmpty(license.DeviceIdentityStandard, license.CanonicalDeviceIdStandard),
                           "DeviceIdentityStandard", "deviceIdentityStandard") &&
                     AliasesMatch(root, license.DeviceAliases)));
        }
        catch
        {
            // Any parse error, or an exception from a helper such as TryGetInt32 on a non-number,
            // counts as a mismatch.
            return false;
        }
    }

    /// <summary>
    /// A missing or non-string property fails even when expected is null; otherwise both sides are
    /// trimmed and compared case-sensitively, so a null expected value matches only an empty or
    /// whitespace string.
    /// </summary>
    private static bool EqTextAny(JsonElement root, string? expected, params string[] names)
    {
        if (!TryGetPropertyAny(root, out var value, names) || value.ValueKind != JsonValueKind.String) return false;
        return string.Equals(
            (value.GetString() ?? string.Empty).Trim(),
            (expected ?? string.Empty).Trim(),
            StringComparison.Ordinal);
    }

    private static bool EqBoolAny(JsonElement root, bool expected, params string[] names)
    {
        if (!TryGetPropertyAny(root, out var value, names) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        // Parsed as (ValueKind == True) == expected, so a signed false matches an expected false.
        return value.ValueKind == JsonValueKind.True == expected;
    }

    /// <summary>
    /// JsonElement.TryGetInt32 throws InvalidOperationException for a non-number; that exception is
    /// left to the caller's catch.
    /// </summary>
    private static bool EqIntAny(JsonElement root, int expected, params string[] names)
    {
        return TryGetPropertyAny(root, out var value, names) &&
               value.TryGetInt32(out var actual) &&
               actual == expected;
    }

    /// <summary>
    /// An absent property and JSON null both mean no date and match only a null expected value; a
    /// present date must be a parseable string.
    /// </summary>
    private static bool EqDateAny(JsonElement root, DateTimeOffset? expected, params string[] names)
    {
        if (!TryGetPropertyAny(root, out var value, names))
            return expected == null;
        if (value.ValueKind == JsonValueKind.Null)
            return expected == null;
        if (expected == null || value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out var actual))
            return false;
        // Compared as whole Unix seconds in UTC, so the same instant written with different
        // offsets, or two times within the same second, still match.
        return actual.ToUniversalTime().ToUnixTimeSeconds() == expected.Value.ToUniversalTime().ToUnixTimeSeconds();
    }

    /// <summary>
    /// Gateway canonical inner verify is tied to the outer license JSON shape. A signature
    /// without a lifetime/expiry boundary may not be normalized into a valid lifetime
    /// license, and an expiring signature may not be normalized into lifetime.
    /// </summary>
    private static bool RuntimeDateShapeIsConsistent(JsonElement signedRoot, LicensePayload license)
    {
        // A lifetime payload must carry no ExpiresUtc; a leftover ValidUntilUtc is tolerated only
        // if the signed text itself says lifetime true with no expiry.
        if (license.EffectiveIsLifetime)
        {
            if (license.ExpiresUtc != null)
                return false;
            return license.ValidUntilUtc == null ||
                   (EqBoolAny(signedRoot, true, "IsLifetimeLicense", "isLifetimeLicense", "IsLifetime", "isLifetime") &&
                    SignedExpiryIsNull(signedRoot));
        }

        // A non-lifetime payload is consistent only when ExpiresUtc is set.
        return license.ExpiresUtc != null;
    }

    /// <summary>
    /// True when none of the expiry spellings exist or the first one found is JSON null.
    /// </summary>
    private static bool SignedExpiryIsNull(JsonElement root)
    {
        return !TryGetPropertyAny(
                   root,
                   out var value,
                   "ExpiresUtc", "expiresUtc", "ValidUntilUtc", "validUntilUtc") ||
               value.ValueKind == JsonValueKind.Null;
    }

    /// <summary>
    /// Gateway canonical can normalize a finite/lifetime shape after the outer JSON was shallow-parsed.
    /// After the signature is cryptographically verified, keep duration and lifetime as one consistent pair.
    /// </summary>
    private static bool NormalizeVerifiedGatewayRuntimeDates(LicensePayload license, string canonical)
    {
        // Nothing on the license is written until every check below has passed, so a false return
        // leaves it unchanged.
        try
        {
            using var doc = JsonDocument.Parse(NormalizeGatewayCanonicalForJsonParse(canonical));
            var root = doc.RootElement;
            // An explicit boolean lifetime flag is required; a signed canonical without one is
            // rejected here.
            if (!TryGetPropertyAny(root, out var lifetimeValue, "IsLifetimeLicense", "isLifetimeLicense", "IsLifetime", "isLifetime") ||
                lifetimeValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return false;

            var verifiedLifetime = lifetimeValue.ValueKind == JsonValueKind.True;
            DateTimeOffset? verifiedExpiry = null;
            if (TryGetPropertyAny(root, out var expiryValue, "ExpiresUtc", "expiresUtc", "ValidUntilUtc", "validUntilUtc") &&
                expiryValue.ValueKind != JsonValueKind.Null)
            {
                if (expiryValue.ValueKind != JsonValueKind.String || !expiryValue.TryGetDateTimeOffset(out var parsedExpiry))
                    return false;
                verifiedExpiry = parsedExpiry;
            }

            // Exactly one of lifetime and expiry must hold: lifetime true with an expiry, or
            // lifetime false with none, is rejected.
            if (verifiedLifetime == verifiedExpiry.HasValue) return false;
            // IsLifetime is cleared, IsLifetimeLicense takes the signed value, and both expiry
            // fields take the signed expiry, so the payload's own date fields are replaced by the
            // signed ones.
            license.IsLifetime = false;
            license.IsLifetimeLicense = verifiedLifetime;
            license.ExpiresUtc = verifiedExpiry;
            license.ValidUntilUtc = verifiedExpiry;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Signed Features may be an array of non-blank strings or an object of booleans in which only
    /// true entries count; any other shape fails.
    /// </summary>
    private static bool SignedFeaturesMatch(JsonElement root, IReadOnlyCollection<string> expected)
    {
        // Blank expected entries are dropped and both sides go through Norm, so repeats and
        // formatting differences collapse before the set comparison.
        var expectedSet = (expected ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(Norm)
            .ToHashSet(StringComparer.Ordinal);

        // A missing Features property matches only a payload with no features.
        if (!TryGetPropertyAny(root, out var value, "Features", "features"))
            return expectedSet.Count == 0;

        var actual = new HashSet<string>(StringComparer.Ordinal);
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                // A single non-string or blank array entry rejects the whole list rather than
                // being skipped.
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                    return false;
                actual.Add(Norm(item.GetString()!));
            }
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return false;
                if (property.Value.ValueKind == JsonValueKind.True)
                    actual.Add(Norm(property.Name));
            }
        }
        else
        {
            return false;
        }

        // Set equality ignores order and repeats: a signed ["a","b","a"] matches an expected
        // {"b","a"} once both are normalized.
        return expectedSet.SetEquals(actual);
    }

    /// <summary>
    /// Reports only whether a Features property exists, so an empty array or object still counts as
    /// present.
    /// </summary>
    private static bool SignedCanonicalHasFeaturePolicy(string canonical)
    {
        try
        {
            using var doc = JsonDocument.Parse(NormalizeGatewayCanonicalForJsonParse(canonical));
            return TryGetPropertyAny(doc.RootElement, out _, "Features", "features");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keys are normalized on both sides; if two expected keys normalize to the same token, the
    /// later value is kept.
    /// </summary>
    private static bool SignedLimitsMatch(JsonElement root, IReadOnlyDictionary<string, int> expected)
    {
        var expectedMap = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in expected ?? new Dictionary<string, int>())
            expectedMap[Norm(item.Key)] = item.Value;

        if (!TryGetPropertyAny(root, out var value, "Limits", "limits"))
            return expectedMap.Count == 0;
        if (value.ValueKind != JsonValueKind.Object)
            return false;

        var signedMap = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // Every signed limit must be an Int32. TryGetInt32 throws for non-numbers, which the
            // caller's catch turns into a mismatch, and a number outside Int32 range returns false
            // here.
            if (!property.Value.TryGetInt32(out var actual))
                return false;
            signedMap[Norm(property.Name)] = actual;
        }

        // Equal counts plus every expected key present with the same value means the two maps are
        // identical.
        return expectedMap.Count == signedMap.Count &&
               expectedMap.All(item => signedMap.TryGetValue(item.Key, out var actual) && actual == item.Value);
    }

    private static bool SignedStatusMatches(JsonElement root, string? expected)
    {
        // A canonical without Status matches only when LicenseStatusText.IsActive accepts the
        // payload's status.
        if (!TryGetPropertyAny(root, out var value, "Status", "status"))
            return LicenseStatusText.IsActive(expected);
        if (value.ValueKind != JsonValueKind.String)
            return false;
        return string.Equals(
            LicenseStatusText.Normalize(value.GetString()),
            LicenseStatusText.Normalize(expected),
            StringComparison.Ordinal);
    }

    private static string NormalizeGatewayCanonicalForJsonParse(string canonical) =>
        System.Text.RegularExpressions.Regex.Replace(
            canonical,
            @"\\U([0-9A-Fa-f]{4})",
            match => "\\u" + match.Groups[1].Value);

    /// <summary>
    /// Unlike the other comparers, a blank expected value matches anything and the signed field may
    /// be absent. Non-string values are compared by raw JSON text, so an expected "5" matches a
    /// signed number 5. Each spelling is checked in turn, and a match on any one is enough.
    /// </summary>
    private static bool EqAny(JsonElement root, string? expected, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(expected)) return true;
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var v)) continue;
            var actual = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (string.Equals(Norm(actual), Norm(expected), StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Compares the payload's device alias list with the signed DeviceAliases array as sets of
    /// composite keys built by AliasKey.
    /// </summary>
    private static bool AliasesMatch(JsonElement root, IReadOnlyCollection<DeviceIdentityAlias>? expected)
    {
        if (expected == null || expected.Count == 0) return true;
        if (!TryGetPropertyAny(root, out var arr, "DeviceAliases", "deviceAliases") ||
            arr.ValueKind != JsonValueKind.Array)
            return false;

        // Expected aliases with a blank hash are ignored, but every signed entry must be an object
        // with a hash property.
        var expectedSet = expected
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.ValueHash))
            .Select(x => AliasKey(x.Kind, x.ValueHash, x.Standard, x.TpmBacked))
            .ToHashSet(StringComparer.Ordinal);

        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !TryGetPropertyAny(item, out var hash, "valueHash", "ValueHash"))
                return false;
            // A missing kind, standard or tpmBacked leaves a default element whose ValueKind is
            // Undefined, which the checks below treat as empty text or false.
            TryGetPropertyAny(item, out var kind, "kind", "Kind");
            TryGetPropertyAny(item, out var standard, "standard", "Standard");
            TryGetPropertyAny(item, out var tpm, "tpmBacked", "TpmBacked");
            // tpmBacked counts as true for JSON true or for a string that bool.TryParse reads as
            // true, such as "True"; anything else is false.
            var tpmBacked = tpm.ValueKind == JsonValueKind.True ||
                            (tpm.ValueKind == JsonValueKind.String &&
                             bool.TryParse(tpm.GetString(), out var parsed) &&
                             parsed);
            actual.Add(AliasKey(
                kind.ValueKind == JsonValueKind.String ? kind.GetString() : string.Empty,
                hash.ValueKind == JsonValueKind.String ? hash.GetString() : string.Empty,
                standard.ValueKind == JsonValueKind.String ? standard.GetString() : string.Empty,
                tpmBacked));
        }

        return expectedSet.SetEquals(actual);
    }

    /// <summary>
    /// Returns the first spelling found, so the order of names decides which value wins when
    /// several exist; HasAmbiguousCanonicalShape guards the root against that.
    /// </summary>
    private static bool TryGetPropertyAny(JsonElement root, out JsonElement value, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out value)) return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Checks the root level only; nested objects are not examined here.
    /// </summary>
    private static bool HasAmbiguousCanonicalShape(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return true;
        // The comparison ignores case, so "licenseId" next to "LicenseId" counts as a duplicate
        // even though TryGetProperty itself is case-sensitive.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name)) return true;
        }

        // Each group names the spellings of one field; they conflict when present with different
        // decision values, for example ExpiresUtc and ValidUntilUtc naming different instants.
        return AliasValuesConflict(root, "LicenseScope", "ProductScope") ||
               AliasValuesConflict(root, "ProductRole", "ProductCode") ||
               AliasValuesConflict(root, "IsLifetimeLicense", "IsLifetime") ||
               AliasValuesConflict(root, "ExpiresUtc", "ValidUntilUtc") ||
               AliasValuesConflict(root, "IssuedUtc", "ValidFromUtc") ||
               AliasValuesConflict(root, "LicenseTier", "Edition") ||
               AliasValuesConflict(root, "CanonicalDeviceIdStandard", "DeviceIdentityStandard");
    }

    /// <summary>
    /// Take(2) stops after two distinct values, which is enough to show a conflict; a single
    /// spelling present, or all spellings agreeing, is not a conflict.
    /// </summary>
    private static bool AliasValuesConflict(JsonElement root, params string[] aliases)
    {
        return root.EnumerateObject()
            .Where(property => aliases.Any(
                alias => string.Equals(property.Name, alias, StringComparison.OrdinalIgnoreCase)))
            .Select(property => CanonicalDecisionValue(property.Value))
            .Distinct(StringComparer.Ordinal)
            .Take(2)
            .ToArray()
            .Length > 1;
    }

    /// <summary>
    /// Maps a value to a comparable token so that equivalent forms agree: date strings become UTC
    /// milliseconds, other strings go through Norm, booleans and null get fixed tokens, and numbers
    /// and nested values use their raw JSON text.
    /// </summary>
    private static string CanonicalDecisionValue(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var raw = value.GetString() ?? string.Empty;
            // Two date strings naming the same instant with different offsets produce the same
            // token here.
            if (DateTimeOffset.TryParse(raw, out var date))
                return "DATE:" + date.ToUniversalTime().ToUnixTimeMilliseconds();
            return "TEXT:" + Norm(raw);
        }

        return value.ValueKind switch
        {
            JsonValueKind.Null => "NULL",
            JsonValueKind.True => "BOOL:TRUE",
            JsonValueKind.False => "BOOL:FALSE",
            _ => value.GetRawText()
        };
    }

    /// <summary>
    /// Example: kind "a", hash " ff01 " and tpmBacked true give Norm("a")|FF01|Norm(standard)|1;
    /// the hash is trimmed and upper-cased directly instead of passing through Norm.
    /// </summary>
    private static string AliasKey(string? kind, string? hash, string? standard, bool tpmBacked) =>
        string.Join("|",
            Norm(kind),
            (hash ?? string.Empty).Trim().ToUpperInvariant(),
            Norm(standard),
            tpmBacked ? "1" : "0");

    /// <summary>
    /// Holds a fixed set of payload fields with keys in ordinal order, reproducing a legacy layout;
    /// adding, renaming or retyping an entry changes the serialized text and stops existing
    /// signatures of this kind from verifying.
    /// </summary>
    private static string BuildLegacyPascalCanonical(LicensePayload license)
    {
        var dict = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["CustomerName"] = license.CustomerName ?? string.Empty,
            ["DeploymentMode"] = license.EffectiveDeploymentMode,
            ["ExpiresUtc"] = license.EffectiveValidUntilUtc,
            ["IsLifetimeLicense"] = license.EffectiveIsLifetime,
            ["IssuedUtc"] = license.IssuedUtc ?? license.ValidFromUtc,
            ["LicenseId"] = license.LicenseId ?? string.Empty,
            ["LicenseScope"] = license.EffectiveLicenseScope,
            ["LicenseServerUrl"] = license.LicenseServerUrl ?? string.Empty,
            ["LicenseTier"] = license.EffectiveTier,
            ["MachineFingerprint"] = license.MachineFingerprint ?? string.Empty,
            ["MinimumAppVersion"] = license.MinimumAppVersion ?? string.Empty,
            ["OfflineGraceDays"] = license.OfflineGraceDays,
            ["ProductRole"] = license.EffectiveProductRole,
            ["UsageType"] = license.EffectiveUsageType
        };
        // The output depends on LicenseJson.CompactOptions, so any change to those options also
        // changes this canonical.
        return JsonSerializer.Serialize(dict, LicenseJson.CompactOptions);
    }

    /// <summary>
    /// Any kind containing "Legacy" counts as a gateway kind, so RalroRoLegacyPascalV1 and the
    /// legacy manifest candidate also go through field matching, the SHA check and date
    /// normalization.
    /// </summary>
    private static bool IsGatewayKind(string kind) =>
        kind.Contains("Gateway", StringComparison.OrdinalIgnoreCase) ||
        kind.Contains("Legacy", StringComparison.OrdinalIgnoreCase) ||
        kind.Contains("DesktopLicenseCanonical", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used for every token-like comparison here; the result of NormalizeToken is upper-cased.
    /// </summary>
    private static string Norm(string? value) => LicenseScopeBuilder.NormalizeToken(value).ToUpperInvariant();

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all values are null or
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v)) return v!.Trim();
        }

        return string.Empty;
    }
}
