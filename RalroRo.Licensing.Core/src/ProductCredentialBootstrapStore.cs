/*
 * Loads a signed per-account credential bootstrap JSON document from a root directory and returns
 * it only after every check passes: scope, field format, a pinned certificate digest, the
 * certificate's thumbprint and key size, a rebuilt canonical digest, and an RSA signature.
 * ReadRequired runs these steps in order and throws at the first failure. TryRead wraps it and
 * turns any exception into null. BuildCanonical rebuilds the signed text from the parsed fields,
 * and the same text feeds both the digest check and the signature check. The document, canonical
 * and signature buffers are zeroed in finally blocks, whether the read succeeds or fails.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalroRo.Licensing.Core;

/// <summary>Pakete gömülü OwnerRoot doğrudan hesap/parola/imza/zaman damgası belgesini salt okunur yükler.</summary>
public sealed partial class ProductCredentialBootstrapStore
{
    /// <summary>
    /// The document's Schema must equal this value exactly, with an ordinal comparison and no
    /// trimming.
    /// </summary>
    public const string Schema = "RalroRo.ProductCredentialBootstrap.v1";
    /// <summary>
    /// This is the first line of the canonical text, so changing it changes every signed payload
    /// and existing signatures stop verifying.
    /// </summary>
    public const string CanonicalVersion = "JT_PRODUCT_CREDENTIAL_BOOTSTRAP_V1";
    /// <summary>
    /// The certificate is looked up under this file name inside the root when the constructor gets
    /// no explicit certificate path.
    /// </summary>
    public const string PublicCertificateFileName = "ralroro-bootstrap-signing-public.cer";
    /// <summary>
    /// This upper bound applies to both the JSON document and the certificate file, and a
    /// zero-length file is also rejected.
    /// </summary>
    private const int MaximumArtifactBytes = 32768;
    /// <summary>
    /// This is the pinned SHA-256 of the raw certificate file bytes, in uppercase hex, and the
    /// public constructor always passes it.
    /// </summary>
    private const string TrustedPublicCertificateSha256 = "1E6B91F78498387AADDC00D4187FE62787979A7DCA50D6C7041B176DCD586108";

    /// <summary>
    /// The root directory holds one "&lt;accountId&gt;.bootstrap.json" file per account.
    /// </summary>
    private readonly string _root;
    private readonly string _publicCertificatePath;
    /// <summary>
    /// This field stores the trimmed, uppercased pin, and the certificate digest is compared
    /// against it.
    /// </summary>
    private readonly string _trustedPublicCertificateSha256;

    /// <summary>
    /// A null or whitespace argument falls back to the default root, or to the certificate file
    /// inside the root, and the built-in pin is always used.
    /// </summary>
    public ProductCredentialBootstrapStore(string? root = null, string? publicCertificatePath = null)
        : this(root, publicCertificatePath, TrustedPublicCertificateSha256)
    {
    }

    /// <summary>
    /// Callers inside the assembly can supply a different pin, and it is validated the same way.
    /// </summary>
    internal ProductCredentialBootstrapStore(
        string? root,
        string? publicCertificatePath,
        string trustedPublicCertificateSha256)
    {
        // A null pin becomes empty and then fails the length check with an ArgumentException, and
        // a lowercase pin is accepted because it is uppercased here.
        var normalizedTrustedDigest = (trustedPublicCertificateSha256 ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedTrustedDigest.Length != 64 || !Sha256Regex().IsMatch(normalizedTrustedDigest))
        {
            throw new ArgumentException(
                "Güvenilen bootstrap sertifika özeti geçersiz.",
                nameof(trustedPublicCertificateSha256));
        }

        // A relative root is resolved against the current directory by GetFullPath.
        _root = string.IsNullOrWhiteSpace(root) ? ResolveDefaultRoot() : Path.GetFullPath(root);
        _publicCertificatePath = string.IsNullOrWhiteSpace(publicCertificatePath)
            ? Path.Combine(_root, PublicCertificateFileName)
            : Path.GetFullPath(publicCertificatePath);
        _trustedPublicCertificateSha256 = normalizedTrustedDigest;
    }

    public string Root => _root;

    public string PublicCertificatePath => _publicCertificatePath;

    /// <summary>
    /// The method throws FileNotFoundException, InvalidDataException, CryptographicException,
    /// ArgumentException, or the JSON and Base64 parse exceptions, so it never returns a partly
    /// checked provision.
    /// </summary>
    public ProductCredentialBootstrapProvision ReadRequired(
        string expectedAccountId,
        string expectedProductCode,
        string expectedAccountType,
        string expectedPurpose)
    {
        // The id is validated before it becomes part of a path, so a value such as "../x" fails
        // the regex and cannot point outside the root.
        ValidateIdentifier(expectedAccountId, nameof(expectedAccountId));
        var path = Path.Combine(_root, expectedAccountId + ".bootstrap.json");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Ürün kimlik bootstrap belgesi bulunamadı.", path);
        }
        if (!File.Exists(_publicCertificatePath))
        {
            throw new FileNotFoundException("Ürün kimlik bootstrap public sertifikası bulunamadı.", _publicCertificatePath);
        }

        // The size comes from FileInfo, so an oversized file is rejected before its contents are
        // loaded.
        var length = new FileInfo(path).Length;
        if (length <= 0 || length > MaximumArtifactBytes)
        {
            throw new InvalidDataException("Ürün kimlik bootstrap belgesinin boyutu geçersiz.");
        }

        var bytes = File.ReadAllBytes(path);
        try
        {
            // Property names match case-insensitively, and a JSON literal null becomes the "empty"
            // error.
            var document = JsonSerializer.Deserialize<ProductCredentialBootstrapDocument>(
                bytes,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("Ürün kimlik bootstrap belgesi boş.");
            // The scope and format checks run before any file or crypto work on the certificate.
            ValidateDocument(document, expectedAccountId, expectedProductCode, expectedAccountType, expectedPurpose);
            var certificateBytes = File.ReadAllBytes(_publicCertificatePath);
            if (certificateBytes.Length <= 0 || certificateBytes.Length > MaximumArtifactBytes)
            {
                throw new InvalidDataException("Ürün kimlik bootstrap public sertifikasının boyutu geçersiz.");
            }
            // The digest covers the raw file bytes, so any byte-level change to the file fails the
            // pin, including a different encoding of the same certificate.
            var certificateDigest = Convert.ToHexString(SHA256.HashData(certificateBytes));
            // The hex is compared as decoded bytes, so letter case does not matter, and the
            // comparison runs in fixed time.
            if (!FixedHexEquals(certificateDigest, _trustedPublicCertificateSha256))
            {
                throw new CryptographicException(
                    "Bootstrap imza sertifikası güvenilen ürün köküyle eşleşmiyor.");
            }
            // The certificate is parsed only after its bytes match the pin.
            using var certificate = new X509Certificate2(certificateBytes);
            ValidateCertificate(certificate, document.KeyId);
            // The canonical text is rebuilt from the parsed values rather than taken from the
            // file, so JSON whitespace and property order do not affect the digest, and only the
            // trimmed field values do.
            var canonical = BuildCanonical(document);
            var canonicalBytes = Encoding.UTF8.GetBytes(canonical);
            try
            {
                // ValidateDocument has already required CanonicalSha256 to be 64 hex characters.
                var expectedDigest = Convert.ToHexString(SHA256.HashData(canonicalBytes));
                if (!FixedHexEquals(expectedDigest, document.CanonicalSha256))
                {
                    throw new CryptographicException("Ürün kimlik bootstrap canonical özeti eşleşmiyor.");
                }
                // Invalid Base64 throws a FormatException here, which propagates to the caller.
                var signature = Convert.FromBase64String(document.Signature);
                try
                {
                    // Verification uses RSA with PKCS#1 v1.5 padding and SHA-256 over the same
                    // canonical bytes that were hashed above.
                    using var key = certificate.GetRSAPublicKey()
                        ?? throw new CryptographicException("Bootstrap sertifikasında RSA public key yok.");
                    if (!key.VerifyData(canonicalBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        throw new CryptographicException("Ürün kimlik bootstrap imzası doğrulanamadı.");
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(signature);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonicalBytes);
            }
            // The timestamp is parsed only after the signature passes, and it needs exactly three
            // fractional digits and a trailing 'Z', so a value without milliseconds is rejected.
            if (!DateTimeOffset.TryParseExact(
                    document.IssuedAtUtc,
                    "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var issuedAtUtc))
            {
                throw new InvalidDataException("Ürün kimlik bootstrap zamanı geçersiz.");
            }
            // The provision carries the document's values as stored, which for the scope fields
            // are exactly the expected values.
            return new ProductCredentialBootstrapProvision(
                document.AccountId,
                document.ProductCode,
                document.AccountType,
                document.UserName,
                document.Purpose,
                document.HashScheme,
                document.PasswordHash,
                document.KeyId,
                issuedAtUtc);
        }
        finally
        {
            // These bytes are zeroed because they contain the password hash.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Every exception becomes null, so a caller cannot tell a missing file apart from a bad
    /// signature.
    /// </summary>
    public ProductCredentialBootstrapProvision? TryRead(
        string expectedAccountId,
        string expectedProductCode,
        string expectedAccountType,
        string expectedPurpose)
    {
        try
        {
            return ReadRequired(expectedAccountId, expectedProductCode, expectedAccountType, expectedPurpose);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The text has the version line followed by one "Name=value" line per field, joined with "\n"
    /// and no trailing newline. Each value is trimmed and a null becomes empty. KeyId keeps only
    /// its hex digits, uppercased, so "ab:cd" becomes "ABCD". CanonicalSha256 and Signature are
    /// left out because they describe this text.
    /// </summary>
    public static string BuildCanonical(ProductCredentialBootstrapDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return string.Join(
            "\n",
            CanonicalVersion,
            "Schema=" + (document.Schema ?? string.Empty).Trim(),
            "AccountId=" + (document.AccountId ?? string.Empty).Trim(),
            "ProductCode=" + (document.ProductCode ?? string.Empty).Trim(),
            "AccountType=" + (document.AccountType ?? string.Empty).Trim(),
            "UserName=" + (document.UserName ?? string.Empty).Trim(),
            "Purpose=" + (document.Purpose ?? string.Empty).Trim(),
            "HashScheme=" + (document.HashScheme ?? string.Empty).Trim(),
            "PasswordHash=" + (document.PasswordHash ?? string.Empty).Trim(),
            "IssuedAtUtc=" + (document.IssuedAtUtc ?? string.Empty).Trim(),
            "KeyId=" + NormalizeThumbprint(document.KeyId));
    }

    /// <summary>
    /// The default root is the Bootstrap\Credentials folder under the application's base directory.
    /// </summary>
    public static string ResolveDefaultRoot()
    {
        return Path.Combine(AppContext.BaseDirectory, "Bootstrap", "Credentials");
    }

    /// <summary>
    /// The scope comparisons are ordinal and untrimmed, so " x" or a different letter case fails
    /// against "x". The format checks after them throw ArgumentException rather than
    /// InvalidDataException.
    /// </summary>
    private static void ValidateDocument(
        ProductCredentialBootstrapDocument document,
        string expectedAccountId,
        string expectedProductCode,
        string expectedAccountType,
        string expectedPurpose)
    {
        if (!string.Equals(document.Schema, Schema, StringComparison.Ordinal)
            || !string.Equals(document.AccountId, expectedAccountId, StringComparison.Ordinal)
            || !string.Equals(document.ProductCode, expectedProductCode, StringComparison.Ordinal)
            || !string.Equals(document.AccountType, expectedAccountType, StringComparison.Ordinal)
            || !string.Equals(document.Purpose, expectedPurpose, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Ürün kimlik bootstrap kapsamı eşleşmiyor.");
        }
        // The account id must also pass the regex and appear in the known id list.
        ValidateIdentifier(document.AccountId, nameof(document.AccountId));
        // Each field must be non-blank, at most 128 characters long, and free of control
        // characters.
        ValidateBoundedText(document.ProductCode, nameof(document.ProductCode));
        ValidateBoundedText(document.AccountType, nameof(document.AccountType));
        ValidateBoundedText(document.UserName, nameof(document.UserName));
        ValidateBoundedText(document.Purpose, nameof(document.Purpose));
        ValidateBoundedText(document.HashScheme, nameof(document.HashScheme));
        if (!IsValidPasswordHash(document.PasswordHash, document.HashScheme))
        {
            throw new InvalidDataException("Ürün kimlik bootstrap parola özeti geçersiz.");
        }
        // CanonicalSha256 may use either letter case, since the later comparison decodes both
        // sides.
        if (!Sha256Regex().IsMatch(document.CanonicalSha256 ?? string.Empty))
        {
            throw new InvalidDataException("Ürün kimlik bootstrap canonical özeti biçimi geçersiz.");
        }
        // Only the length is checked here, and the Base64 is decoded later.
        if (string.IsNullOrWhiteSpace(document.Signature) || document.Signature.Length > 2048)
        {
            throw new InvalidDataException("Ürün kimlik bootstrap imzası geçersiz.");
        }
    }

    /// <summary>
    /// The exact scheme "PBKDF2$v1" is checked with GenericPasswordHash, and every other scheme
    /// goes to PurposeBoundPasswordHash together with the scheme name.
    /// </summary>
    private static bool IsValidPasswordHash(string passwordHash, string hashScheme)
    {
        if (string.IsNullOrWhiteSpace(passwordHash)
            || string.IsNullOrWhiteSpace(hashScheme)
            || passwordHash.Length > 1024)
        {
            return false;
        }
        return string.Equals(hashScheme, "PBKDF2$v1", StringComparison.Ordinal)
            ? GenericPasswordHash.IsValidFormat(passwordHash)
            : PurposeBoundPasswordHash.IsValidFormat(passwordHash, hashScheme);
    }

    /// <summary>
    /// KeyId must reduce to exactly 40 hex digits and equal the certificate's normalized
    /// thumbprint, and the certificate's RSA key must be at least 3072 bits.
    /// </summary>
    private static void ValidateCertificate(X509Certificate2 certificate, string expectedThumbprint)
    {
        var normalizedExpected = NormalizeThumbprint(expectedThumbprint);
        if (normalizedExpected.Length != 40
            || !string.Equals(NormalizeThumbprint(certificate.Thumbprint), normalizedExpected, StringComparison.Ordinal))
        {
            throw new CryptographicException("Bootstrap imza sertifikası kimliği eşleşmiyor.");
        }
        using var key = certificate.GetRSAPublicKey()
            ?? throw new CryptographicException("Bootstrap imza sertifikası RSA anahtarı taşımıyor.");
        if (key.KeySize < 3072)
        {
            throw new CryptographicException("Bootstrap imza anahtarı en az RSA-3072 olmalıdır.");
        }
    }

    /// <summary>
    /// Both strings are trimmed and decoded, and a null counts as empty. Invalid or odd-length hex
    /// makes FromHexString throw, which returns false, while "ab" and "AB" compare equal. Both byte
    /// arrays are zeroed afterwards.
    /// </summary>
    private static bool FixedHexEquals(string left, string right)
    {
        try
        {
            var leftBytes = Convert.FromHexString((left ?? string.Empty).Trim());
            var rightBytes = Convert.FromHexString((right ?? string.Empty).Trim());
            try
            {
                return leftBytes.Length == rightBytes.Length
                    && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(leftBytes);
                CryptographicOperations.ZeroMemory(rightBytes);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The regex requires 3 to 64 characters: a lowercase letter or digit first, then lowercase
    /// letters, digits or hyphens. The value must also appear in ProductCredentialAccountIds.All
    /// under an ordinal comparison, and a null fails the regex.
    /// </summary>
    private static void ValidateIdentifier(string value, string parameterName)
    {
        if (!AccountIdRegex().IsMatch(value ?? string.Empty)
            || !ProductCredentialAccountIds.All.Contains(value, StringComparer.Ordinal))
        {
            throw new ArgumentException("Bootstrap hesap kimliği geçersiz.", parameterName);
        }
    }

    private static void ValidateBoundedText(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.Any(char.IsControl))
        {
            throw new ArgumentException("Bootstrap alanı geçersiz.", parameterName);
        }
    }

    /// <summary>
    /// Every character that is not a hex digit is dropped and the rest are uppercased, so "ab:12
    /// cd" becomes "AB12CD" and a null becomes empty.
    /// </summary>
    private static string NormalizeThumbprint(string value)
    {
        return new string((value ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// The regex is created once and returned by the accessor method below.
    /// </summary>
    private static readonly Regex AccountIdRegexValue = new("^[a-z0-9][a-z0-9-]{2,63}$", RegexOptions.CultureInvariant);
    private static Regex AccountIdRegex() => AccountIdRegexValue;

    private static readonly Regex Sha256RegexValue = new("^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant);
    private static Regex Sha256Regex() => Sha256RegexValue;
}
