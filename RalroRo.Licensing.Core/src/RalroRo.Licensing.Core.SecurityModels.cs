/*
 * Implements a challenge-and-receipt exchange for approving a root password reset. A device builds
 * a challenge carrying a random value, its hash and a device hash, and exchanges it as JSON. Later
 * it checks a signed approval receipt against that same challenge. VerifyReceipt first revalidates
 * the challenge, then checks the receipt's identifiers, its binding to the challenge, both time
 * windows, a SHA-256 digest of a canonical text form, and finally an RSA signature over that text.
 * Timestamps travel as fixed-format UTC strings so the canonical text and the parsed times agree.
 * Validation reports failures through a result object with a message; CreateChallenge turns such a
 * failure into an exception.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalroRo.Licensing.Core;

/// <summary>
/// ValidateChallenge requires ChallengeHash to equal Sha256Hex(Challenge) and both times to be
/// FormatUtc strings. Version, ProductCode and Operation default to the protocol constants, so
/// deserialized JSON that omits them still passes those checks.
/// </summary>
public sealed class RootRecoveryChallengePayload
{
    public string Version { get; set; } = RootRecoveryApprovalProtocol.ChallengeVersion;
    public string RequestId { get; set; } = string.Empty;
    public string Challenge { get; set; } = string.Empty;
    public string ChallengeHash { get; set; } = string.Empty;
    public string DeviceHash { get; set; } = string.Empty;
    public string ProductCode { get; set; } = RootRecoveryApprovalProtocol.ProductCode;
    public string Operation { get; set; } = RootRecoveryApprovalProtocol.Operation;
    public string IssuedAtUtc { get; set; } = string.Empty;
    public string ExpiresAtUtc { get; set; } = string.Empty;
}

/// <summary>
/// Repeats the challenge's RequestId, ChallengeHash and DeviceHash to bind itself to that one
/// challenge. CanonicalSha256 is the lowercase SHA-256 hex of BuildReceiptCanonical, and Signature
/// is a Base64 RSA signature over that same canonical text.
/// </summary>
public sealed class RootRecoveryApprovalReceipt
{
    public string Version { get; set; } = RootRecoveryApprovalProtocol.ReceiptVersion;
    public string ReceiptId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string ChallengeHash { get; set; } = string.Empty;
    public string DeviceHash { get; set; } = string.Empty;
    public string ProductCode { get; set; } = RootRecoveryApprovalProtocol.ProductCode;
    public string Operation { get; set; } = RootRecoveryApprovalProtocol.Operation;
    public string AuthorityId { get; set; } = string.Empty;
    public string ApprovedAtUtc { get; set; } = string.Empty;
    public string ExpiresAtUtc { get; set; } = string.Empty;
    public string CanonicalSha256 { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// Returned by both ValidateChallenge and VerifyReceipt. When a challenge is validated, its issue
/// and expiry times are placed in ApprovedAtUtc and ExpiresAtUtc.
/// </summary>
public sealed class RootRecoveryApprovalVerificationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset? ApprovedAtUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public static RootRecoveryApprovalVerificationResult Ok(DateTimeOffset approvedAtUtc, DateTimeOffset expiresAtUtc)
    {
        return new RootRecoveryApprovalVerificationResult
        {
            Success = true,
            Message = "Lisans Merkezi ROOT kurtarma onayı doğrulandı.",
            ApprovedAtUtc = approvedAtUtc,
            ExpiresAtUtc = expiresAtUtc
        };
    }

    public static RootRecoveryApprovalVerificationResult Fail(string message)
    {
        return new RootRecoveryApprovalVerificationResult { Success = false, Message = message };
    }
}

public static partial class RootRecoveryApprovalProtocol
{
    public const string ChallengeVersion = "JT_ROOT_RECOVERY_CHALLENGE_V1";
    public const string ReceiptVersion = "JT_ROOT_RECOVERY_APPROVAL_V1";
    public const string ProductCode = "RalroRo.SunucuPanel";
    public const string Operation = "ResetRootPassword";
    public const string GatewayAuthorityId = "RalroRo-LicenseGateway-Admin";
    public static readonly TimeSpan MaximumChallengeLifetime = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan MaximumReceiptLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Case-insensitive names let camelCase or lowercase JSON bind on read. Output keeps the
    /// PascalCase property names, indented, since no naming policy is set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// Fallback PEM that VerifyReceipt uses when the caller passes no key; replacing it changes
    /// whose receipts verify.
    /// </summary>
    internal const string TrustedPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvkDkOoGQ30vsE0hOoQPl\nCaxEv7c4YnhceV2+GYg+nr2TX8wbR2E3a/fMp8LLw4JLuEGE+yY8zV2XZtvLbb4m\nikaG8AkNsIYOEjM5EDusOxF9afMohJvs53GRgkl2Qb3522MtTgMsgV0gI7Exb9zU\nSB9kw/aMc1vRpQuYq3Njxnm4KIMTIl/ke1OB4PF2Rx0Ws60E6E3SSxQ5Z0iFgfFN\nOU8HahJXYyb/HbK/zbSHFCrNR38kJBBDMndg8HDECALms8MgZAFgHxjpFj1QJxMx\np62GIDAh10W2ZNmpJMMj7hFhEANSED5tcbzThfLuz7BLag/F8j1bJRPNZUvRAPpH\nxQIDAQAB\n-----END PUBLIC KEY-----";

    /// <summary>
    /// All four patterns are anchored. Request ids are exactly 32 hex digits and hashes exactly 64.
    /// Identifiers are 1 to 128 characters from a restricted set, and challenges are 40 to 128
    /// URL-safe Base64 characters.
    /// </summary>
    private static readonly Regex RequestIdRegexValue = new("^[a-fA-F0-9]{32}$", RegexOptions.CultureInvariant); private static Regex RequestIdRegex() => RequestIdRegexValue;
    private static readonly Regex Sha256RegexValue = new("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant); private static Regex Sha256Regex() => Sha256RegexValue;
    private static readonly Regex IdentifierRegexValue = new("^[A-Za-z0-9._:@/-]{1,128}$", RegexOptions.CultureInvariant); private static Regex IdentifierRegex() => IdentifierRegexValue;
    private static readonly Regex ChallengeRegexValue = new("^[A-Za-z0-9_-]{40,128}$", RegexOptions.CultureInvariant); private static Regex ChallengeRegex() => ChallengeRegexValue;

    /// <summary>
    /// Trims the inputs, derives both hashes and stamps the times, then validates with issuedAtUtc
    /// as the current time so a bad id or an overlong window fails at creation. Example: issued
    /// 12:00:00.000 and expiring 12:10:00.000 is exactly the 10-minute maximum and passes; an
    /// expiry of 12:10:00.001 throws InvalidOperationException.
    /// </summary>
    public static RootRecoveryChallengePayload CreateChallenge(string requestId, string challenge, string deviceId, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc)
    {
        var payload = new RootRecoveryChallengePayload
        {
            RequestId = (requestId ?? string.Empty).Trim(),
            Challenge = (challenge ?? string.Empty).Trim(),
            ChallengeHash = Sha256Hex((challenge ?? string.Empty).Trim()),
            DeviceHash = DeviceHash(deviceId),
            IssuedAtUtc = FormatUtc(issuedAtUtc),
            ExpiresAtUtc = FormatUtc(expiresAtUtc)
        };
        var validation = ValidateChallenge(payload, issuedAtUtc);
        if (!validation.Success) throw new InvalidOperationException(validation.Message);
        return payload;
    }

    public static string SerializeChallenge(RootRecoveryChallengePayload payload) => JsonSerializer.Serialize(payload, JsonOptions);
    public static string SerializeReceipt(RootRecoveryApprovalReceipt receipt) => JsonSerializer.Serialize(receipt, JsonOptions);
    /// <summary>
    /// A literal JSON null yields InvalidDataException; empty or malformed text still throws the
    /// serializer's JsonException.
    /// </summary>
    public static RootRecoveryChallengePayload DeserializeChallenge(string json) => JsonSerializer.Deserialize<RootRecoveryChallengePayload>(json ?? string.Empty, JsonOptions)
        ?? throw new InvalidDataException("ROOT kurtarma talebi JSON içeriği boş.");
    public static RootRecoveryApprovalReceipt DeserializeReceipt(string json) => JsonSerializer.Deserialize<RootRecoveryApprovalReceipt>(json ?? string.Empty, JsonOptions)
        ?? throw new InvalidDataException("ROOT kurtarma onay makbuzu JSON içeriği boş.");

    /// <summary>
    /// Checks run in a fixed order, and the message of the first failure is returned. ChallengeHash
    /// is recomputed from Challenge rather than taken as given, and hex is compared by decoded
    /// bytes so letter case does not matter.
    /// </summary>
    public static RootRecoveryApprovalVerificationResult ValidateChallenge(RootRecoveryChallengePayload payload, DateTimeOffset nowUtc)
    {
        if (payload is null) return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma talebi boş.");
        if (!string.Equals(payload.Version, ChallengeVersion, StringComparison.Ordinal)) return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma talebi sürümü desteklenmiyor.");
        if (!RequestIdRegex().IsMatch(payload.RequestId ?? string.Empty)) return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma talebi kimliği geçersiz.");
        if (!ChallengeRegex().IsMatch(payload.Challenge ?? string.Empty)) return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma rastgele değeri geçersiz.");
        if (!Sha256Regex().IsMatch(payload.ChallengeHash ?? string.Empty) || !FixedHexEquals(payload.ChallengeHash, Sha256Hex(payload.Challenge)))
            return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma talebi özeti eşleşmiyor.");
        if (!Sha256Regex().IsMatch(payload.DeviceHash ?? string.Empty)) return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma cihaz özeti geçersiz.");
        if (!string.Equals(payload.ProductCode, ProductCode, StringComparison.Ordinal) || !string.Equals(payload.Operation, Operation, StringComparison.Ordinal))
            return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma ürün veya işlem kapsamı geçersiz.");
        if (!TryParseUtc(payload.IssuedAtUtc, out var issuedAt) || !TryParseUtc(payload.ExpiresAtUtc, out var expiresAt))
            return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma tarihleri geçersiz.");
        // Allows issuedAt to be up to 2 minutes ahead of nowUtc for clock drift. Expiry must be in
        // the future, after issue, and at most 10 minutes later. Example: with now at 12:00,
        // issued 12:01:30 and expiring 12:09 passes, while issued 12:02:01 fails.
        if (issuedAt > nowUtc.AddMinutes(2) || expiresAt <= nowUtc || expiresAt <= issuedAt || expiresAt - issuedAt > MaximumChallengeLifetime)
            return RootRecoveryApprovalVerificationResult.Fail("ROOT kurtarma talebinin süresi geçersiz veya dolmuş.");
        return RootRecoveryApprovalVerificationResult.Ok(issuedAt, expiresAt);
    }

    /// <summary>
    /// Revalidates the challenge against nowUtc first, so an expired challenge rejects even a
    /// correctly signed receipt. It then checks identifiers, binding, the time window, the
    /// canonical digest and the signature, in that order. An empty or whitespace publicKeyPem
    /// selects TrustedPublicKeyPem.
    /// </summary>
    public static RootRecoveryApprovalVerificationResult VerifyReceipt(
        RootRecoveryApprovalReceipt receipt,
        RootRecoveryChallengePayload challenge,
        DateTimeOffset nowUtc,
        string? publicKeyPem = null)
    {
        var challengeValidation = ValidateChallenge(challenge, nowUtc);
        // ValidateChallenge already fails for null; the extra null test lets the compiler treat
        // challenge as non-null below.
        if (!challengeValidation.Success || challenge is null) return RootRecoveryApprovalVerificationResult.Fail(challengeValidation.Message);
        if (receipt is null) return RootRecoveryApprovalVerificationResult.Fail("Lisans Merkezi ROOT onay makbuzu boş.");
        if (!string.Equals(receipt.Version, ReceiptVersion, StringComparison.Ordinal)) return RootRecoveryApprovalVerificationResult.Fail("Lisans Merkezi ROOT onay makbuzu sürümü desteklenmiyor.");
        if (!IdentifierRegex().IsMatch(receipt.ReceiptId ?? string.Empty) || !IdentifierRegex().IsMatch(receipt.AuthorityId ?? string.Empty))
            return RootRecoveryApprovalVerificationResult.Fail("Lisans Merkezi ROOT onay kimliği geçersiz.");
        // RequestId must match exactly, including case, while the two hashes match by decoded
        // bytes. ProductCode and Operation must equal the constants, not merely each other.
        if (!string.Equals(receipt.RequestId, challenge.RequestId, StringComparison.Ordinal)
            || !FixedHexEquals(receipt.ChallengeHash, challenge.ChallengeHash)
            || !FixedHexEquals(receipt.DeviceHash, challenge.DeviceHash)
            || !string.Equals(receipt.ProductCode, ProductCode, StringComparison.Ordinal)
            || !string.Equals(receipt.Operation, Operation, StringComparison.Ordinal))
        {
            return RootRecoveryApprovalVerificationResult.Fail("ROOT onay makbuzu talep, cihaz veya işlem kapsamıyla eşleşmiyor.");
        }
        if (!TryParseUtc(receipt.ApprovedAtUtc, out var approvedAt) || !TryParseUtc(receipt.ExpiresAtUtc, out var expiresAt)
            || !TryParseUtc(challenge.ExpiresAtUtc, out var challengeExpiresAt))
        {
            return RootRecoveryApprovalVerificationResult.Fail("ROOT onay makbuzu tarihleri geçersiz.");
        }
        // The approval may be at most 2 minutes in the future. Expiry must be in the future, after
        // approval, no later than the challenge's expiry, and at most 5 minutes after approval.
        // Example: a challenge expiring 12:10 and a receipt approved 12:06 expiring 12:11 fails
        // because the receipt outlives the challenge.
        if (approvedAt > nowUtc.AddMinutes(2) || expiresAt <= nowUtc || expiresAt <= approvedAt || expiresAt > challengeExpiresAt || expiresAt - approvedAt > MaximumReceiptLifetime)
            return RootRecoveryApprovalVerificationResult.Fail("ROOT onay makbuzunun süresi geçersiz veya dolmuş.");
        // A fresh digest must equal CanonicalSha256, so a receipt whose fields no longer produce
        // the stated hash is rejected. The signature is then checked over the canonical text
        // itself, not over the digest field.
        var canonical = BuildReceiptCanonical(receipt);
        var digest = Sha256Hex(canonical);
        if (!Sha256Regex().IsMatch(receipt.CanonicalSha256 ?? string.Empty) || !FixedHexEquals(receipt.CanonicalSha256, digest))
            return RootRecoveryApprovalVerificationResult.Fail("ROOT onay makbuzu canonical özeti eşleşmiyor.");
        var trustedPublicKey = string.IsNullOrWhiteSpace(publicKeyPem) ? TrustedPublicKeyPem : publicKeyPem;
        if (!VerifySignature(canonical, receipt.Signature, trustedPublicKey))
            return RootRecoveryApprovalVerificationResult.Fail("Lisans Merkezi ROOT onay imzası doğrulanamadı.");
        return RootRecoveryApprovalVerificationResult.Ok(approvedAt, expiresAt);
    }

    /// <summary>
    /// Builds the exact text that is hashed and signed: the ReceiptVersion constant (not
    /// receipt.Version), then one Key=value line per field in fixed order, joined by newlines.
    /// Values are trimmed and the two hashes lowercased. CanonicalSha256 and Signature are left out
    /// because they are computed from this text. Any signer must build identical text; reordering
    /// lines or changing the trimming alters the digest, and existing receipts stop verifying.
    /// </summary>
    public static string BuildReceiptCanonical(RootRecoveryApprovalReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return string.Join('\n',
            ReceiptVersion,
            "ReceiptId=" + (receipt.ReceiptId ?? string.Empty).Trim(),
            "RequestId=" + (receipt.RequestId ?? string.Empty).Trim(),
            "ChallengeHash=" + NormalizeHex(receipt.ChallengeHash),
            "DeviceHash=" + NormalizeHex(receipt.DeviceHash),
            "ProductCode=" + (receipt.ProductCode ?? string.Empty).Trim(),
            "Operation=" + (receipt.Operation ?? string.Empty).Trim(),
            "AuthorityId=" + (receipt.AuthorityId ?? string.Empty).Trim(),
            "ApprovedAtUtc=" + (receipt.ApprovedAtUtc ?? string.Empty).Trim(),
            "ExpiresAtUtc=" + (receipt.ExpiresAtUtc ?? string.Empty).Trim());
    }

    /// <summary>
    /// Hashes the trimmed id with a "device|" prefix, so payloads carry only a hash of the device
    /// id. A null id is treated as empty.
    /// </summary>
    public static string DeviceHash(string deviceId) => Sha256Hex("device|" + (deviceId ?? string.Empty).Trim());
    /// <summary>
    /// Yields 64 lowercase hex characters over the UTF-8 bytes, treating null as the empty string.
    /// </summary>
    public static string Sha256Hex(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();
    /// <summary>
    /// Converts to UTC and truncates to milliseconds with a literal Z, the only shape TryParseUtc
    /// accepts. Example: 14:00:00.1234567 at +03:00 is written as T11:00:00.123Z.
    /// </summary>
    public static string FormatUtc(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Requires exactly that layout. A value without milliseconds, with an offset instead of Z, or
    /// null fails. The styles give the result a zero offset.
    /// </summary>
    private static bool TryParseUtc(string value, out DateTimeOffset parsed) => DateTimeOffset.TryParseExact(
        value,
        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
        CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
        out parsed);

    /// <summary>
    /// Verifies RSA with SHA-256 and PKCS#1 v1.5 padding over the UTF-8 canonical text. Any
    /// exception, such as invalid Base64 or an unreadable PEM, becomes false.
    /// </summary>
    private static bool VerifySignature(string canonical, string signatureBase64, string publicKeyPem)
    {
        try
        {
            var signature = Convert.FromBase64String(signatureBase64 ?? string.Empty);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(canonical), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>
    /// Decodes both sides from hex so case is ignored, then compares the bytes in constant time.
    /// Odd-length or non-hex input throws inside the try and yields false.
    /// </summary>
    private static bool FixedHexEquals(string? left, string? right)
    {
        try
        {
            var leftBytes = Convert.FromHexString(left ?? string.Empty);
            var rightBytes = Convert.FromHexString(right ?? string.Empty);
            return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch { return false; }
    }

    /// <summary>
    /// Lowercasing lets uppercase hashes in a receipt produce the same canonical line as lowercase
    /// ones.
    /// </summary>
    private static string NormalizeHex(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();
}
