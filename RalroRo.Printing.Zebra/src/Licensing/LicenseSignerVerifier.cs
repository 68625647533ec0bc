/*
 * Rebuilds a fixed-order compact JSON form of a licence and checks the licence's Base64 RSA
 * signature against it with the embedded public key, using SHA-256 and PKCS#1 v1.5 padding. Verify
 * tries that rebuilt JSON first. If it does not verify, Verify falls back to the JSON text carried
 * in GatewayCanonicalJson. That text is accepted only after every licence field it contains agrees
 * with the licence object and, when CanonicalSha256 is set, its hash matches. The JSON comparison
 * helpers all read one parsed document, and a parse or type error makes the match fail.
 * BuildCanonicalSha256 and BuildSignatureSha256 give uppercase hex digests of the rebuilt JSON and
 * of the decoded signature bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing
{
    public sealed class LicenseSignerVerifier
    {
        /// <summary>
        /// Only a public key is embedded, so this class can check signatures but not create them;
        /// each verification imports it into a fresh RSA instance.
        /// </summary>
        private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvkDkOoGQ30vsE0hOoQPl
CaxEv7c4YnhceV2+GYg+nr2TX8wbR2E3a/fMp8LLw4JLuEGE+yY8zV2XZtvLbb4m
ikaG8AkNsIYOEjM5EDusOxF9afMohJvs53GRgkl2Qb3522MtTgMsgV0gI7Exb9zU
SB9kw/aMc1vRpQuYq3Njxnm4KIMTIl/ke1OB4PF2Rx0Ws60E6E3SSxQ5Z0iFgfFN
OU8HahJXYyb/HbK/zbSHFCrNR38kJBBDMndg8HDECALms8MgZAFgHxjpFj1QJxMx
p62GIDAh10W2ZNmpJMMj7hFhEANSED5tcbzThfLuz7BLag/F8j1bJRPNZUvRAPpH
xQIDAQAB
-----END PUBLIC KEY-----
""";

        public static string PublicKeyPemText => PublicKeyPem;

        /// <summary>
        /// Signatures are checked over exactly these bytes, so the entry order, the key names, the
        /// conditional canonical-device pair and the serializer settings all belong to the signed
        /// format; changing any of them makes previously issued signatures fail the first
        /// verification path.
        /// </summary>
        public string BuildCanonicalJson(LicenseFile license)
        {
            ArgumentNullException.ThrowIfNull(license);

            // A null Features is replaced by a default-constructed one, so the Features object is
            // always present in the output.
            var features = license.Features ?? new LicenseFeatures();

            var ordered = new Dictionary<string, object?>
            {
                ["ProductId"] = license.ProductId,
                ["ProductDeviceId"] = license.ProductDeviceId
            };

            // The two canonical-device entries are emitted only when CanonicalDeviceId has
            // non-blank text; otherwise neither key appears in the JSON at all.
            if (!string.IsNullOrWhiteSpace(license.CanonicalDeviceId))
            {
                // Normalized before signing: " ab12 " becomes "AB12", so whitespace and case
                // differences in the stored id do not change the signed bytes.
                ordered["CanonicalDeviceId"] = license.CanonicalDeviceId.Trim().ToUpperInvariant();
                // A blank standard is filled with the fixed default string, so a licence with an
                // id but no standard serializes the same as one naming that default explicitly.
                ordered["CanonicalDeviceIdStandard"] = string.IsNullOrWhiteSpace(license.CanonicalDeviceIdStandard)
                    ? "JT-CANONICAL-DEVICE-ID-V3"
                    : license.CanonicalDeviceIdStandard;
            }

            ordered["InstallationId"] = license.InstallationId;
            ordered["LicenseId"] = license.LicenseId;
            ordered["CustomerName"] = license.CustomerName;
            ordered["IntendedUse"] = license.IntendedUse;
            ordered["ProductName"] = license.ProductName;
            ordered["ProductEdition"] = license.ProductEdition;
            ordered["ProductRole"] = license.ProductRole;
            ordered["DeploymentMode"] = license.DeploymentMode;
            ordered["UsageType"] = license.UsageType;
            ordered["LicenseScope"] = license.LicenseScope;
            ordered["MachineFingerprint"] = license.MachineFingerprint;
            ordered["LicenseServerUrl"] = license.LicenseServerUrl;
            ordered["OfflineGraceDays"] = license.OfflineGraceDays;
            ordered["MinimumAppVersion"] = license.MinimumAppVersion;
            ordered["LicenseTier"] = license.LicenseTier;
            ordered["RequireOnlineValidation"] = license.RequireOnlineValidation;
            ordered["LicenseDurationText"] = license.LicenseDurationText;
            ordered["IsLifetimeLicense"] = license.IsLifetimeLicense;
            ordered["ExpiresUtc"] = license.ExpiresUtc;
            ordered["IssuedUtc"] = license.IssuedUtc;
            // Nested object with its own fixed key order; GatewayCanonicalMatchesLicense checks
            // the same four flags inside the gateway JSON's Features object.
            ordered["Features"] = new Dictionary<string, object?>
            {
                ["AllowUpdates"] = features.AllowUpdates,
                ["AllowServiceMenu"] = features.AllowServiceMenu,
                ["AllowPrint"] = features.AllowPrint,
                ["AllowTemplateEditor"] = features.AllowTemplateEditor
            };

            // Compact output with default serializer settings; DateTimeOffset values are written
            // with their offset, so the offset stored on ExpiresUtc and IssuedUtc is part of the
            // signed text.
            return JsonSerializer.Serialize(ordered, new JsonSerializerOptions
            {
                WriteIndented = false
            });
        }


        /// <summary>
        /// Uppercase hex of the SHA-256 of the UTF-8 canonical JSON, the same hex form
        /// TryVerifyGatewayCanonical computes when it checks CanonicalSha256.
        /// </summary>
        public string BuildCanonicalSha256(LicenseFile license)
        {
            var canonicalJson = BuildCanonicalJson(license);

            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonicalJson)));
        }

        /// <summary>
        /// A blank or non-Base64 signature gives an empty string instead of throwing; otherwise the
        /// result is the hex SHA-256 of the decoded bytes, not of the Base64 text.
        /// </summary>
        public string BuildSignatureSha256(LicenseFile license)
        {
            var signature = (license.Signature ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(signature))
            {
                return string.Empty;
            }

            try
            {
                return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(signature)));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Either path is enough to accept. A blank signature is rejected before any JSON is built,
        /// and the gateway path runs only when the rebuilt JSON does not verify.
        /// </summary>
        public bool Verify(LicenseFile license)
        {
            if (string.IsNullOrWhiteSpace(license.Signature))
            {
                return false;
            }

            return TryVerifyCanonical(license, BuildCanonicalJson(license))
                || TryVerifyGatewayCanonical(license);
        }

        /// <summary>
        /// Any failure, including invalid Base64 in Signature or a key import error, is reported as
        /// false rather than thrown, so callers see only accept or reject.
        /// </summary>
        private static bool TryVerifyCanonical(LicenseFile license, string canonicalJson)
        {
            if (string.IsNullOrWhiteSpace(canonicalJson))
            {
                return false;
            }

            try
            {
                var dataBytes = System.Text.Encoding.UTF8.GetBytes(canonicalJson);
                var signatureBytes = Convert.FromBase64String(license.Signature);

                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem);
                return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: the embedded JSON is matched field by field against the
        /// licence, then optionally hash-checked, then signature-checked. A valid signature over
        /// JSON describing different licence values is therefore still rejected.
        /// </summary>
        private static bool TryVerifyGatewayCanonical(LicenseFile license)
        {
            // The trimmed text is what gets hashed and verified; the regex normalization applies
            // only to the copy that is parsed.
            var canonicalJson = (license.GatewayCanonicalJson ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(canonicalJson))
            {
                return false;
            }

            if (!GatewayCanonicalMatchesLicense(license, canonicalJson))
            {
                return false;
            }

            // The hash check is skipped when CanonicalSha256 is blank. When it is present, it is
            // compared case-insensitively against uppercase hex, so a lowercase stored hash still
            // matches.
            if (!string.IsNullOrWhiteSpace(license.CanonicalSha256))
            {
                var computed = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonicalJson)));
                if (!string.Equals(computed, license.CanonicalSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return TryVerifyCanonical(license, canonicalJson);
        }

        /// <summary>
        /// Fields checked with the optional helper may be missing from the gateway JSON; the others
        /// must be present and equal. Features must be a JSON object holding all four flags. A root
        /// that is not a JSON object, or a value of the wrong JSON type for a string or number
        /// check, throws inside the helpers, and the catch turns that into false.
        /// </summary>
        private static bool GatewayCanonicalMatchesLicense(LicenseFile license, string canonicalJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(NormalizeGatewayCanonicalForJsonParse(canonicalJson));
                var root = doc.RootElement;
                var features = license.Features ?? new LicenseFeatures();

                return JsonOptionalStringEquals(root, "SchemaVersion", license.SchemaVersion)
                    && JsonOptionalStringEquals(root, "CustomerId", license.CustomerId)
                    && JsonOptionalStringEquals(root, "EntitlementId", license.EntitlementId)
                    && JsonOptionalStringEquals(root, "DeviceId", license.DeviceId)
                    && JsonOptionalStringEquals(root, "ProductId", license.ProductId)
                    && JsonOptionalStringEquals(root, "ProductDeviceId", license.ProductDeviceId)
                    && JsonOptionalStringEquals(root, "CanonicalDeviceId", license.CanonicalDeviceId)
                    && JsonOptionalStringEquals(root, "CanonicalDeviceIdStandard", license.CanonicalDeviceIdStandard)
                    && JsonOptionalStringEquals(root, "DeviceIdentityStandard", license.DeviceIdentityStandard)
                    && JsonDeviceAliasesEqual(root, license.DeviceAliases)
                    && JsonOptionalStringEquals(root, "InstallationId", license.InstallationId)
                    && JsonStringEquals(root, "LicenseId", license.LicenseId)
                    && JsonStringEquals(root, "CustomerName", license.CustomerName)
                    && JsonStringEquals(root, "IntendedUse", license.IntendedUse)
                    && JsonStringEquals(root, "ProductName", license.ProductName)
                    && JsonStringEquals(root, "ProductEdition", license.ProductEdition)
                    && JsonStringEquals(root, "ProductRole", license.ProductRole)
                    && JsonStringEquals(root, "DeploymentMode", license.DeploymentMode)
                    && JsonStringEquals(root, "UsageType", license.UsageType)
                    && JsonStringEquals(root, "LicenseScope", license.LicenseScope)
                    && JsonStringEquals(root, "MachineFingerprint", license.MachineFingerprint)
                    && JsonStringEquals(root, "LicenseServerUrl", license.LicenseServerUrl)
                    && JsonIntEquals(root, "OfflineGraceDays", license.OfflineGraceDays)
                    && JsonStringEquals(root, "MinimumAppVersion", license.MinimumAppVersion)
                    && JsonStringEquals(root, "LicenseTier", license.LicenseTier)
                    && JsonBoolEquals(root, "RequireOnlineValidation", license.RequireOnlineValidation)
                    && JsonStringEquals(root, "LicenseDurationText", license.LicenseDurationText)
                    && JsonBoolEquals(root, "IsLifetimeLicense", license.IsLifetimeLicense)
                    && JsonDateEquals(root, "ExpiresUtc", license.ExpiresUtc)
                    && JsonDateEquals(root, "IssuedUtc", license.IssuedUtc)
                    && root.TryGetProperty("Features", out var featuresElement)
                    && featuresElement.ValueKind == JsonValueKind.Object
                    && JsonBoolEquals(featuresElement, "AllowUpdates", features.AllowUpdates)
                    && JsonBoolEquals(featuresElement, "AllowServiceMenu", features.AllowServiceMenu)
                    && JsonBoolEquals(featuresElement, "AllowPrint", features.AllowPrint)
                    && JsonBoolEquals(featuresElement, "AllowTemplateEditor", features.AllowTemplateEditor);
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeGatewayCanonicalForJsonParse(string canonicalJson)
        {
            return System.Text.RegularExpressions.Regex.Replace(canonicalJson,
                "\\\\U([0-9A-Fa-f]{4})",
                "\\u$1");
        }

        /// <summary>
        /// A required string: an absent property fails. Both sides are trimmed, and a JSON null or
        /// a null expected value counts as empty, so null and "" match each other; the comparison
        /// is ordinal, so case must agree.
        /// </summary>
        private static bool JsonStringEquals(JsonElement root, string name, string expected)
        {
            return root.TryGetProperty(name, out var value)
                   && string.Equals((value.GetString() ?? string.Empty).Trim(), (expected ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Same comparison as JsonStringEquals, but an absent property counts as a match; a present
        /// property with a different value still fails.
        /// </summary>
        private static bool JsonOptionalStringEquals(JsonElement root, string name, string expected)
        {
            return !root.TryGetProperty(name, out var value)
                   || string.Equals((value.GetString() ?? string.Empty).Trim(), (expected ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares the alias list as a sorted multiset of normalized keys, so the order in the
        /// JSON does not matter but duplicates and counts do. A missing DeviceAliases property
        /// matches only a null or empty expected collection. A non-array, an item that is not an
        /// object, or an item without a non-blank string ValueHash fails the whole match.
        /// </summary>
        private static bool JsonDeviceAliasesEqual(JsonElement root, IReadOnlyCollection<DeviceIdentityAlias>? expected)
        {
            if (!TryGetJsonProperty(root, out var aliases, "DeviceAliases", "deviceAliases"))
            {
                return expected == null || expected.Count == 0;
            }

            if (aliases.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var actual = new List<string>();
            foreach (var item in aliases.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !TryGetJsonProperty(item, out var valueHash, "ValueHash", "valueHash") ||
                    valueHash.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(valueHash.GetString()))
                {
                    return false;
                }

                // Kind, Standard and TpmBacked may be missing; TryGetJsonProperty then leaves a
                // default element whose ValueKind is Undefined, which is read below as an empty
                // string or false.
                _ = TryGetJsonProperty(item, out var kind, "Kind", "kind");
                _ = TryGetJsonProperty(item, out var standard, "Standard", "standard");
                _ = TryGetJsonProperty(item, out var tpmBacked, "TpmBacked", "tpmBacked");

                // TpmBacked, when present, must be a JSON boolean; a string such as "true" rejects
                // the list.
                if (tpmBacked.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.True and not JsonValueKind.False)
                {
                    return false;
                }

                actual.Add(DeviceAliasKey(
                    kind.ValueKind == JsonValueKind.String ? kind.GetString() ?? string.Empty : string.Empty,
                    valueHash.GetString() ?? string.Empty,
                    standard.ValueKind == JsonValueKind.String ? standard.GetString() ?? string.Empty : string.Empty,
                    tpmBacked.ValueKind == JsonValueKind.True));
            }

            actual.Sort(StringComparer.Ordinal);
            var wanted = (expected ?? Array.Empty<DeviceIdentityAlias>())
                .Select(x => DeviceAliasKey(x.Kind, x.ValueHash, x.Standard, x.TpmBacked))
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToArray();

            // Example: JSON items B then A, with expected aliases A then B, sort to the same key
            // list and match; one extra duplicate on either side makes the lengths differ and
            // fails.
            return actual.SequenceEqual(wanted, StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns the first name that is present, so both PascalCase and camelCase spellings are
        /// accepted, with PascalCase preferred; when none is present, value is the default element
        /// with ValueKind Undefined.
        /// </summary>
        private static bool TryGetJsonProperty(JsonElement root, out JsonElement value, params string[] names)
        {
            foreach (var name in names)
            {
                if (root.TryGetProperty(name, out value))
                {
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Each part is trimmed and uppercased, so case and padding are ignored, then joined with
        /// '|' and ended by 1 or 0: kind " a ", hash "ff01", no standard and TPM-backed give
        /// "A|FF01||1".
        /// </summary>
        private static string DeviceAliasKey(string kind, string hash, string standard, bool tpmBacked)
        {
            return string.Join(
                "|",
                (kind ?? string.Empty).Trim().ToUpperInvariant(),
                (hash ?? string.Empty).Trim().ToUpperInvariant(),
                (standard ?? string.Empty).Trim().ToUpperInvariant(),
                tpmBacked ? "1" : "0");
        }

        /// <summary>
        /// Evaluates (ValueKind == True) == expected, then requires a real boolean. For an expected
        /// false, a JSON string "false" passes the first test (String is not True) but fails the
        /// kind check, so only true or false literals can match.
        /// </summary>
        private static bool JsonBoolEquals(JsonElement root, string name, bool expected)
        {
            return root.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.True == expected
                   && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False);
        }

        /// <summary>
        /// The property must be a JSON number that fits in Int32 and equals expected; a non-number
        /// makes TryGetInt32 throw, and the caller's catch turns that into false.
        /// </summary>
        private static bool JsonIntEquals(JsonElement root, string name, int expected)
        {
            return root.TryGetProperty(name, out var value)
                   && value.TryGetInt32(out var actual)
                   && actual == expected;
        }

        /// <summary>
        /// A missing or JSON null value matches only a null expected date. A present value must
        /// parse as a date, and both sides are compared as Unix seconds in UTC. The same instant
        /// written with a different offset therefore matches, and fractions are dropped, so .100
        /// and .900 within the same second are equal.
        /// </summary>
        private static bool JsonDateEquals(JsonElement root, string name, DateTimeOffset? expected)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            {
                return expected == null;
            }

            if (!value.TryGetDateTimeOffset(out var actual) || expected == null)
            {
                return false;
            }

            return actual.ToUniversalTime().ToUnixTimeSeconds() == expected.Value.ToUniversalTime().ToUnixTimeSeconds();
        }
    }
}
