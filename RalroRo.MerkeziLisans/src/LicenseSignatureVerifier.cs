/*
 * Checks an RSA signature on a license document and builds the exact payload text and hash that
 * the signature covers. Verify picks one of two payloads. For the legacy SignatureKind it uses the
 * stored LegacyPayloadJson, but only after confirming that its fields agree with the document's
 * own fields. Otherwise it rebuilds canonical JSON from the document with
 * ToCanonicalJsonWithoutSignature. The payload is UTF-8 encoded and checked with SHA-256 and
 * PKCS#1 v1.5 padding, and ComputeDocumentHash reuses the same payload choice.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalroRo.MerkeziLisans;

public static class LicenseSignatureVerifier
{
    /// <summary>
    /// Output must stay compact, because the serialized text is the signed byte sequence and any
    /// change in spacing changes the bytes and fails verification.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public static bool Verify(MerkeziLisansDocument document, string publicKeyPem, bool allowUnsignedForDevelopment = false)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A blank signature returns before any key is needed, so in that case the result is just
        // the caller's flag.
        if (string.IsNullOrWhiteSpace(document.Signature))
        {
            return allowUnsignedForDevelopment;
        }

        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        try
        {
            // The legacy payload is signed as stored; the \U normalization in
            // LegacyPayloadMatchesDocument only affects parsing, never these bytes.
            var canonicalJson = IsLegacySignature(document)
                ? document.LegacyPayloadJson
                : ToCanonicalJsonWithoutSignature(document);
            if (string.IsNullOrWhiteSpace(canonicalJson))
            {
                return false;
            }

            // This ties the document's fields to the signed legacy text, which is the only thing
            // the signature covers in this format.
            if (IsLegacySignature(document) && !LegacyPayloadMatchesDocument(document))
            {
                return false;
            }

            var payload = Encoding.UTF8.GetBytes(canonicalJson);
            // Bad Base64 or a malformed PEM throws, and the catch below turns that into false.
            var signature = Convert.FromBase64String(document.Signature);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trimmed and case-insensitive, and a null kind counts as non-legacy.
    /// </summary>
    private static bool IsLegacySignature(MerkeziLisansDocument document)
        => string.Equals((document.SignatureKind ?? "").Trim(), "RalroRoLegacyLicenseFileV1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Identity fields are checked only when present and non-blank in the payload, while the core
    /// fields must be present. A parse error, or a non-string value where GetString is called,
    /// throws and yields false.
    /// </summary>
    private static bool LegacyPayloadMatchesDocument(MerkeziLisansDocument document)
    {
        try
        {
            // Legacy payload'daki \U hex kaçışları, .NET parser'ın beklediği \u biçimine
            // belge alanlarıyla karşılaştırma öncesi tek noktada normalize edilir.
            using var payload = JsonDocument.Parse(NormalizeGatewayCanonicalForJsonParse(document.LegacyPayloadJson));
            var root = payload.RootElement;
            return EqOptionalIdentity(root, "ProductId", document.ProductId)
                && EqOptionalIdentity(root, "EntitlementId", document.EntitlementId)
                && EqOptionalIdentity(root, "ProductDeviceId", document.ProductDeviceId)
                && EqOptionalIdentity(root, "CanonicalDeviceId", document.CanonicalDeviceId)
                && EqOptionalIdentity(root, "CanonicalDeviceIdStandard", document.CanonicalDeviceIdStandard)
                && EqOptionalIdentity(root, "InstallationId", document.InstallationId)
                && EqOptionalIdentity(root, "ProductRole", FirstNonEmpty(document.ProductRole, document.ProductCode))
                && EqOptionalIdentity(root, "DeploymentMode", document.DeploymentMode)
                && EqOptionalIdentity(root, "UsageType", document.UsageType)
                && Eq(root, "LicenseId", document.LicenseId)
                && Eq(root, "CustomerName", document.CustomerName)
                && Eq(root, "ProductRole", document.ProductCode)
                && Eq(root, "LicenseScope", document.ProductScope)
                && Eq(root, "MachineFingerprint", document.MachineFingerprint)
                && Eq(root, "IsLifetimeLicense", document.IsLifetime)
                && EqDate(root, "IssuedUtc", document.ValidFromUtc)
                && EqDate(root, "ExpiresUtc", document.ValidUntilUtc);
        }
        catch
        {
            return false;
        }
    }

    private static string NormalizeGatewayCanonicalForJsonParse(string canonicalJson)
        => Regex.Replace(canonicalJson, @"\\U([0-9A-Fa-f]{4})", "\\u$1");

    /// <summary>
    /// A JSON null reads as an empty string. Both sides are trimmed and compared
    /// case-insensitively, so " abc " matches "ABC".
    /// </summary>
    private static bool Eq(JsonElement root, string name, string expected)
    {
        if (!root.TryGetProperty(name, out var value))
        {
            return false;
        }

        return string.Equals((value.GetString() ?? "").Trim(), (expected ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An absent or blank payload value passes whatever the document holds; for example, an empty
    /// ProductId in the payload matches a document ProductId of "X".
    /// </summary>
    private static bool EqOptionalIdentity(JsonElement root, string name, string expected)
    {
        if (root.TryGetProperty(name, out var value)
            && !string.IsNullOrWhiteSpace(value.GetString()))
        {
            return string.Equals((value.GetString() ?? "").Trim(), (expected ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// This parses as (ValueKind == True) == expected, so a JSON false, a null or the string "true"
    /// all count as false.
    /// </summary>
    private static bool Eq(JsonElement root, string name, bool expected)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True == expected;

    /// <summary>
    /// A missing or null date matches only a null expected value. Instants are compared in UTC at
    /// whole-second precision, so 10:00:00.900Z equals 10:00:00Z, and 13:00+03:00 equals 10:00Z.
    /// </summary>
    private static bool EqDate(JsonElement root, string name, DateTimeOffset? expected)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return expected is null;
        }

        if (!value.TryGetDateTimeOffset(out var payload))
        {
            return false;
        }

        return expected is not null && payload.ToUniversalTime().ToUnixTimeSeconds() == expected.Value.ToUniversalTime().ToUnixTimeSeconds();
    }

    /// <summary>
    /// The sorted dictionary fixes key order regardless of insertion, including keys added by the
    /// version blocks. Null fields become empty strings, so null and "" sign identically.
    /// </summary>
    public static string ToCanonicalJsonWithoutSignature(MerkeziLisansDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var payload = new SortedDictionary<string, object?>
        {
            ["companyName"] = document.CompanyName ?? string.Empty,
            ["customerName"] = document.CustomerName ?? string.Empty,
            ["features"] = (document.Features ?? [])
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            ["isLifetime"] = document.IsLifetime,
            ["licenseId"] = document.LicenseId ?? string.Empty,
            ["limits"] = (document.Limits ?? [])
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.Value),
            ["machineFingerprint"] = document.MachineFingerprint ?? string.Empty,
            ["productCode"] = document.ProductCode ?? string.Empty,
            ["productScope"] = document.ProductScope ?? string.Empty,
            ["schemaVersion"] = string.IsNullOrWhiteSpace(document.SchemaVersion) ? "1.1" : document.SchemaVersion,
            ["status"] = document.Status ?? string.Empty,
            ["validFromUtc"] = document.ValidFromUtc,
            ["validUntilUtc"] = document.ValidUntilUtc
        };

        // For example, "1.2" adds these keys, "1.10" also qualifies because minor 10 is at least
        // 2, and a non-numeric value such as "v1.3" adds nothing.
        if (Version.TryParse(document.SchemaVersion, out var schemaVersion) && schemaVersion >= new Version(1, 2))
        {
            payload["canonicalDeviceId"] = document.CanonicalDeviceId ?? string.Empty;
            payload["canonicalDeviceIdStandard"] = document.CanonicalDeviceIdStandard ?? string.Empty;
            payload["installationId"] = document.InstallationId ?? string.Empty;
            payload["productDeviceId"] = document.ProductDeviceId ?? string.Empty;
            payload["productId"] = document.ProductId ?? string.Empty;
        }

        // Versions of 1.3 and above get both this block and the 1.2 block.
        if (Version.TryParse(document.SchemaVersion, out var commercialVersion) && commercialVersion >= new Version(1, 3))
        {
            payload["deploymentMode"] = document.DeploymentMode ?? string.Empty;
            payload["entitlementId"] = document.EntitlementId ?? string.Empty;
            payload["licenseGrantId"] = document.LicenseGrantId ?? string.Empty;
            payload["parkurInstanceId"] = document.ParkurInstanceId ?? string.Empty;
            payload["productRole"] = document.ProductRole ?? string.Empty;
            payload["usageType"] = document.UsageType ?? string.Empty;
        }

        return JsonSerializer.Serialize(payload, CanonicalOptions);
    }

    public static string ComputeDocumentHash(MerkeziLisansDocument document)
    {
        // The signature kind and the signature are appended, so the hash changes when either
        // changes, even with the same payload.
        var material = (IsLegacySignature(document) ? document.LegacyPayloadJson : ToCanonicalJsonWithoutSignature(document))
                       + "|" + (document.SignatureKind ?? string.Empty)
                       + "|" + (document.Signature ?? string.Empty);
        // The result is 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// For example, (" ", " ops ") gives "ops", and all-blank input gives "".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
