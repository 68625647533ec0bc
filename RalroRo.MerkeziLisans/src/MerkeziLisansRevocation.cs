/*
 * Verifies signed revocation commands before a device acts on them. VerifyAuthoritySignature
 * checks a command on its own: schema and action constants, required fields, a time window, the
 * declared SHA-256 of a canonical JSON form, and an RSA signature over that same form. Verify
 * calls it first and then ties an authentic command to this installation by comparing product,
 * canonical device id and identity fields. Those fields come from the current license document or,
 * when there is none, from the configured scope. Both methods report a short error code through an
 * out parameter.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalroRo.MerkeziLisans;

/// <summary>
/// Timestamps are kept as strings and parsed only during verification. CanonicalSha256 and
/// DigitalSignature are left out of the canonical form they protect.
/// </summary>
public sealed class MerkeziLisansRevocationCommand
{
    public string SchemaVersion { get; set; } = string.Empty;

    public string CommandId { get; set; } = string.Empty;

    /// <summary>
    /// Must be at least 1 to pass verification.
    /// </summary>
    public int SequenceNumber { get; set; }

    public string Action { get; set; } = string.Empty;

    public string LicenseId { get; set; } = string.Empty;

    public string LicenseGrantId { get; set; } = string.Empty;

    public string EntitlementId { get; set; } = string.Empty;

    public string RequestId { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;

    public string CanonicalDeviceId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ProductDeviceId { get; set; } = string.Empty;

    public string LicenseScope { get; set; } = string.Empty;

    public string ProductRole { get; set; } = string.Empty;

    public string DeploymentMode { get; set; } = string.Empty;

    public string UsageType { get; set; } = string.Empty;

    public string ParkurInstanceId { get; set; } = string.Empty;

    public string IssuedAtUtc { get; set; } = string.Empty;

    public string EffectiveAtUtc { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public string KeyId { get; set; } = string.Empty;

    public string CanonicalSha256 { get; set; } = string.Empty;

    public string DigitalSignature { get; set; } = string.Empty;
}

public static class MerkeziLisansRevocationVerifier
{
    /// <summary>
    /// Commands that declare either schema are accepted. V2 adds six required identity fields and a
    /// longer canonical layout.
    /// </summary>
    public const string LegacySchema = "JT-REVOCATION-COMMAND-V1";
    public const string Schema = "JT-REVOCATION-COMMAND-V2";
    public const string Action = "REVOKE_AND_PURGE";
    public const string AuthorityKeyId = "RalroRo-License-Authority-Primary";

    public static bool VerifyAuthoritySignature(
        MerkeziLisansRevocationCommand? command,
        string publicKeyPem,
        DateTimeOffset nowUtc,
        out string error)
    {
        error = string.Empty;
        if (command == null) return Fail("revocation_command_missing", out error);

        // Schema strings are compared ordinally after trimming, so a difference in case rejects
        // the command.
        bool v2 = string.Equals(command.SchemaVersion?.Trim(), Schema, StringComparison.Ordinal);
        bool v1 = string.Equals(command.SchemaVersion?.Trim(), LegacySchema, StringComparison.Ordinal);

        // Cheap structural checks run before any hashing, so a malformed command fails with a
        // contract error without the key being used.
        if ((!v2 && !v1) ||
            !string.Equals(command.Action?.Trim(), Action, StringComparison.Ordinal) ||
            !string.Equals(command.KeyId?.Trim(), AuthorityKeyId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(command.CommandId) ||
            string.IsNullOrWhiteSpace(command.LicenseId) ||
            string.IsNullOrWhiteSpace(command.ProductId) ||
            string.IsNullOrWhiteSpace(command.CanonicalDeviceId) ||
            command.SequenceNumber < 1)
            return Fail("revocation_command_contract_invalid", out error);

        if (v2 && (string.IsNullOrWhiteSpace(command.LicenseGrantId) ||
                   string.IsNullOrWhiteSpace(command.EntitlementId) ||
                   string.IsNullOrWhiteSpace(command.ProductRole) ||
                   string.IsNullOrWhiteSpace(command.DeploymentMode) ||
                   string.IsNullOrWhiteSpace(command.UsageType) ||
                   string.IsNullOrWhiteSpace(command.ParkurInstanceId)))
            return Fail("revocation_v2_identity_missing", out error);

        // Neither time may lie more than 5 minutes after nowUtc, and the effective time may come
        // before the issued time by at most 5 minutes. For example, issued 10:00 with effective
        // 09:56 passes, effective 09:54 fails, and with nowUtc at 10:00 an issued time of 10:06
        // fails.
        if (!DateTimeOffset.TryParse(command.IssuedAtUtc, out DateTimeOffset issued) ||
            !DateTimeOffset.TryParse(command.EffectiveAtUtc, out DateTimeOffset effective) ||
            issued > nowUtc.AddMinutes(5) ||
            effective > nowUtc.AddMinutes(5) ||
            effective < issued.AddMinutes(-5))
            return Fail("revocation_command_time_invalid", out error);

        // The declared hash must be exactly 64 hexadecimal characters. A missing key, a missing
        // signature or a malformed hash all yield the same missing-signature code.
        string declaredHash = command.CanonicalSha256?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(publicKeyPem) ||
            string.IsNullOrWhiteSpace(command.DigitalSignature) ||
            declaredHash.Length != 64 ||
            declaredHash.Any(ch => !Uri.IsHexDigit(ch)))
            return Fail("revocation_signature_missing", out error);

        try
        {
            // The hash and the signature are both computed over this one canonical string, so a
            // change to any serialized field breaks both checks.
            string canonical = ToCanonicalJson(command);
            // Convert.ToHexString produces uppercase, so the declared hash is uppercased before
            // comparing. Both sides are 64 ASCII bytes, and the fixed-time comparison does not
            // stop at the first differing byte.
            string actualHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(actualHash),
                    Encoding.ASCII.GetBytes(declaredHash.ToUpperInvariant())))
                return Fail("revocation_canonical_hash_mismatch", out error);

            using RSA rsa = RSA.Create();
            // Key import and Base64 decoding can throw; the catch turns any such exception into a
            // signature-invalid result.
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            byte[] signature = Convert.FromBase64String(command.DigitalSignature);
            // Checks an RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes of the
            // canonical string.
            if (!rsa.VerifyData(
                    Encoding.UTF8.GetBytes(canonical),
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
                return Fail("revocation_signature_invalid", out error);
        }
        catch
        {
            return Fail("revocation_signature_invalid", out error);
        }

        return true;
    }

    /// <summary>
    /// Returns true only when the command is authentic and addressed to this product, device and
    /// license. Signature failures are reported before any binding check.
    /// </summary>
    public static bool Verify(
        MerkeziLisansRevocationCommand? command,
        MerkeziLisansOptions options,
        MerkeziLisansDocument? document,
        DateTimeOffset nowUtc,
        out string error)
    {
        error = string.Empty;
        if (command == null ||
            !VerifyAuthoritySignature(command, options.PublicKeyPem, nowUtc, out error))
            return false;

        // The product id comes from the document when it has one, otherwise from the options; a
        // blank result fails.
        string productId = FirstNonEmpty(document?.ProductId, options.ProductId);
        if (productId.Length == 0 ||
            !string.Equals(command.ProductId?.Trim(), productId, StringComparison.OrdinalIgnoreCase))
            return Fail("revocation_product_mismatch", out error);

        string localCanonical;
        try
        {
            // Any exception from a host-supplied factory becomes a dedicated error code instead of
            // reaching the caller.
            localCanonical = options.GetCanonicalDeviceId().Trim().ToUpperInvariant();
        }
        catch
        {
            return Fail("local_canonical_device_id_unavailable", out error);
        }
        // The local id must be 64 characters after trimming, and the comparison ignores case.
        if (localCanonical.Length != 64 ||
            !string.Equals(command.CanonicalDeviceId?.Trim(), localCanonical,
                StringComparison.OrdinalIgnoreCase))
            return Fail("revocation_device_mismatch", out error);

        if (document != null)
        {
            if (!string.Equals(command.LicenseId?.Trim(), document.LicenseId?.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                return Fail("revocation_license_mismatch", out error);


            // A command without LicenseScope skips this check; a command with one must match the
            // document's ProductScope.
            if (!string.IsNullOrWhiteSpace(command.LicenseScope))
            {
                if (!string.Equals(command.LicenseScope.Trim(), document.ProductScope?.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_scope_mismatch", out error);
            }

            if (string.Equals(command.SchemaVersion?.Trim(), Schema, StringComparison.Ordinal))
            {
                // Blank document fields fall back: grant to LicenseId, role to ProductCode, and
                // instance to InstallationId. For example, a document with an empty LicenseGrantId
                // and LicenseId "L-1" accepts a command whose LicenseGrantId is "L-1".
                if (!string.Equals(command.LicenseGrantId?.Trim(),
                        FirstNonEmpty(document.LicenseGrantId, document.LicenseId),
                        StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_grant_mismatch", out error);
                if (!string.Equals(command.EntitlementId?.Trim(), document.EntitlementId?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_entitlement_mismatch", out error);
                if (!string.Equals(command.ProductRole?.Trim(), FirstNonEmpty(document.ProductRole, document.ProductCode),
                        StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_role_mismatch", out error);
                if (!string.Equals(command.DeploymentMode?.Trim(), document.DeploymentMode?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_mode_mismatch", out error);
                if (!string.Equals(command.UsageType?.Trim(), document.UsageType?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_usage_mismatch", out error);
                if (!string.Equals(command.ParkurInstanceId?.Trim(),
                        FirstNonEmpty(document.ParkurInstanceId, document.InstallationId),
                        StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_instance_mismatch", out error);
            }
        }
        else
        {
            // Without a document, identity comes only from options.ProductScope, so license,
            // grant, entitlement and instance ids are not checked on this path.
            string localScope = options.ProductScope?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(command.LicenseScope) &&
                !string.Equals(command.LicenseScope.Trim(), localScope,
                    StringComparison.OrdinalIgnoreCase))
                return Fail("revocation_scope_mismatch", out error);

            if (string.Equals(command.SchemaVersion?.Trim(), Schema, StringComparison.Ordinal))
            {
                // The scope is read as a colon-separated role, mode and usage. For example,
                // "kiosk:cloud:trial" gives role kiosk, mode cloud and usage trial. A scope of
                // just "kiosk" leaves mode and usage empty, and because a V2 command must carry a
                // non-empty DeploymentMode, such a command then fails with a mode mismatch.
                string[] scopeParts = localScope.Split(':');
                string role = scopeParts.ElementAtOrDefault(0)?.Trim() ?? options.ProductCode?.Trim() ?? string.Empty;
                string mode = scopeParts.ElementAtOrDefault(1)?.Trim() ?? string.Empty;
                string usage = scopeParts.ElementAtOrDefault(2)?.Trim() ?? string.Empty;

                if (!string.Equals(command.ProductRole?.Trim(), role, StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_role_mismatch", out error);
                if (!string.Equals(command.DeploymentMode?.Trim(), mode, StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_mode_mismatch", out error);
                if (!string.Equals(command.UsageType?.Trim(), usage, StringComparison.OrdinalIgnoreCase))
                    return Fail("revocation_usage_mismatch", out error);
            }
        }
        return true;
    }

    /// <summary>
    /// Field order follows the anonymous type declarations, and nulls become empty strings. The V1
    /// layout leaves out grant, entitlement, role, mode, usage and instance. Relaxed escaping
    /// leaves non-ASCII letters unescaped, so the hashed bytes differ from what the default encoder
    /// would produce.
    /// </summary>
    public static string ToCanonicalJson(MerkeziLisansRevocationCommand command)
    {
        // Any schema other than the exact legacy string, including an unknown one, gets the V2
        // layout.
        if (string.Equals(command.SchemaVersion?.Trim(), LegacySchema, StringComparison.Ordinal))
        {
            return JsonSerializer.Serialize(new
            {
                schemaVersion = command.SchemaVersion ?? string.Empty,
                commandId = command.CommandId ?? string.Empty,
                action = command.Action ?? string.Empty,
                licenseId = command.LicenseId ?? string.Empty,
                requestId = command.RequestId ?? string.Empty,
                productId = command.ProductId ?? string.Empty,
                canonicalDeviceId = command.CanonicalDeviceId ?? string.Empty,
                machineFingerprint = command.MachineFingerprint ?? string.Empty,
                productDeviceId = command.ProductDeviceId ?? string.Empty,
                licenseScope = command.LicenseScope ?? string.Empty,
                issuedAtUtc = command.IssuedAtUtc ?? string.Empty,
                effectiveAtUtc = command.EffectiveAtUtc ?? string.Empty,
                sequenceNumber = command.SequenceNumber,
                reason = command.Reason ?? string.Empty,
                keyId = command.KeyId ?? string.Empty
            }, CanonicalOptions);
        }
        return JsonSerializer.Serialize(new
        {
            schemaVersion = command.SchemaVersion ?? string.Empty,
            commandId = command.CommandId ?? string.Empty,
            action = command.Action ?? string.Empty,
            licenseId = command.LicenseId ?? string.Empty,
            licenseGrantId = command.LicenseGrantId ?? string.Empty,
            entitlementId = command.EntitlementId ?? string.Empty,
            requestId = command.RequestId ?? string.Empty,
            productId = command.ProductId ?? string.Empty,
            canonicalDeviceId = command.CanonicalDeviceId ?? string.Empty,
            machineFingerprint = command.MachineFingerprint ?? string.Empty,
            productDeviceId = command.ProductDeviceId ?? string.Empty,
            licenseScope = command.LicenseScope ?? string.Empty,
            productRole = command.ProductRole ?? string.Empty,
            deploymentMode = command.DeploymentMode ?? string.Empty,
            usageType = command.UsageType ?? string.Empty,
            parkurInstanceId = command.ParkurInstanceId ?? string.Empty,
            issuedAtUtc = command.IssuedAtUtc ?? string.Empty,
            effectiveAtUtc = command.EffectiveAtUtc ?? string.Empty,
            sequenceNumber = command.SequenceNumber,
            reason = command.Reason ?? string.Empty,
            keyId = command.KeyId ?? string.Empty
        }, CanonicalOptions);
    }

    /// <summary>
    /// Sets the error code and returns false, so each check can end in a single-line return.
    /// </summary>
    private static bool Fail(string value, out string error)
    {
        error = value;
        return false;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string if there
    /// is none.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return string.Empty;
    }

    /// <summary>
    /// Shared compact serializer settings. Changing them changes the canonical bytes, and every
    /// existing hash and signature check would then fail.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };
}

/// <summary>
/// The outcome of a revocation check: the decision for the host, a message and, where one applies,
/// the command.
/// </summary>
public sealed record MerkeziLisansRevocationCheckResult(
    MerkeziLisansOnlineDecision Decision,
    string Message,
    MerkeziLisansRevocationCommand? Command = null)
{
    /// <summary>
    /// Builds a result that leaves the current state unchanged and carries no command.
    /// </summary>
    public static MerkeziLisansRevocationCheckResult Continue(string message)
        => new(MerkeziLisansOnlineDecision.ContinueUnchanged, message);
}
