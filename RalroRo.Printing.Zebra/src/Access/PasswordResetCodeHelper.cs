/*
 * Produces and checks the codes of an offline password reset exchange. A request record becomes a
 * prefixed base64url JSON request code, and the record's stored hash of that code feeds, with its
 * other fields, a canonical string that is signed with HMAC-SHA256. That signature, cut short and
 * prefixed, is the authorization code the verify method compares in constant time. The HMAC key is
 * a 32-byte per-user secret that is created once, protected with Windows DPAPI and kept in a JSON
 * file under local application data. Later calls read and unprotect that secret, and each
 * in-memory copy is zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRo.Printing.Zebra.Access;

public static class PasswordResetCodeHelper
{
    private const string RecoverySecretSchema = "RalroRo.Zebra.PasswordReset.DPAPI.v1";
    private const string RecoverySecretFileName = "password-reset-key.dpapi.json";
    private const string RequestPrefix = "JTREQ-";
    private const string AuthorizationPrefix = "JTAUTH-";
    private static readonly byte[] RecoverySecretEntropy = System.Text.Encoding.UTF8.GetBytes("RalroRo.Zebra.PasswordReset.Entropy.v1");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// The code embeds the record's identifying fields but not its role, code hash or attempt
    /// counters. Its length grows with the JSON: for example, 100 UTF-8 bytes give 134 base64url
    /// characters after the prefix.
    /// </summary>
    public static string CreateRequestCode(PasswordResetRequestRecord request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var payload = new PasswordResetRequestPayload
        {
            SchemaVersion = 1,
            RequestId = request.RequestId,
            UserName = request.UserName,
            CreatedAtUtc = request.CreatedAtUtc,
            ExpiresAtUtc = request.ExpiresAtUtc,
            NonceBase64 = request.NonceBase64,
            MachineName = request.MachineName,
            MachineUser = request.MachineUser
        };

        // Web defaults write camelCase property names.
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        return RequestPrefix + ToBase64Url(System.Text.Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Normalizing first means a code pasted with spaces or line breaks hashes the same as the
    /// clean code.
    /// </summary>
    public static string HashRequestCode(string requestCode)
        => Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Normalize(requestCode))));

    public static string CreateExpectedAuthorizationCode(PasswordResetRequestRecord request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Field order, the pipe separator and the round-trip "O" date format are all part of the
        // signed text, so changing any of them makes every code already issued fail to verify.
        // Converting to UTC makes the same instant give the same text whatever offset the record
        // holds.
        var canonical = string.Join('|',
            "JTRESETAUTH",
            "1",
            request.RequestId,
            request.UserName,
            request.CreatedAtUtc.ToUniversalTime().ToString("O"),
            request.ExpiresAtUtc.ToUniversalTime().ToString("O"),
            request.NonceBase64,
            request.RequestCodeHashBase64);

        // Each call gets its own copy of the secret, which is wiped in the finally block.
        var secret = GetOrCreateRecoverySecret();
        try
        {
            using var hmac = new HMACSHA256(secret);
            var bytes = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical));
            // The 20 bytes kept from the 32-byte hash encode to 27 characters once the single '='
            // is trimmed, so a full code is 34 characters long.
            return AuthorizationPrefix + ToBase64Url(bytes.Take(20).ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Both sides are normalized, so spaces and line breaks do not matter, but letter case does. A
    /// null request, or a secret that cannot be loaded, throws here in the same way as when the
    /// code is created.
    /// </summary>
    public static bool VerifyAuthorizationCode(PasswordResetRequestRecord request, string authorizationCode)
    {
        var expected = Normalize(CreateExpectedAuthorizationCode(request));
        var actual = Normalize(authorizationCode);
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected);
        var actualBytes = System.Text.Encoding.UTF8.GetBytes(actual);
        return expectedBytes.Length == actualBytes.Length
               && CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    /// <summary>
    /// Null becomes empty. Trim removes any leading or trailing whitespace, while inside the text
    /// only spaces, CR and LF are removed.
    /// </summary>
    public static string Normalize(string? value)
        => (value ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);

    /// <summary>
    /// An existing key file always takes priority. A new secret is made only when no file is
    /// present.
    /// </summary>
    private static byte[] GetOrCreateRecoverySecret()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Şifre sıfırlama anahtarı yalnız Windows DPAPI ile kullanılabilir.");

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalroRo",
            "ZebraZT411",
            "security");
        var filePath = Path.Combine(folder, RecoverySecretFileName);
        Directory.CreateDirectory(folder);

        if (File.Exists(filePath))
            return ReadRecoverySecret(filePath);

        // These 32 bytes must match the length check in ReadRecoverySecret.
        var secret = RandomNumberGenerator.GetBytes(32);
        try
        {
            var protectedSecret = ProtectedData.Protect(secret, RecoverySecretEntropy, DataProtectionScope.CurrentUser);
            var document = new ProtectedRecoverySecretDocument
            {
                Schema = RecoverySecretSchema,
                ProtectedSecretBase64 = Convert.ToBase64String(protectedSecret),
                CreatedAtUtc = DateTimeOffset.UtcNow
            };

            // Writing to a unique temporary file and then moving it over the target means a reader
            // never sees a half-written file. The finally block removes the temporary file if the
            // move did not happen.
            var temporaryPath = filePath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, JsonOptions), new UTF8Encoding(false));
                File.Move(temporaryPath, filePath, true);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }

            // A copy is returned because the original buffer is zeroed by the outer finally block.
            return secret.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    private static byte[] ReadRecoverySecret(string path)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Şifre sıfırlama anahtarı yalnız Windows DPAPI ile kullanılabilir.");

        ProtectedRecoverySecretDocument document;
        try
        {
            // An empty or null document, malformed JSON or a format error all surface as
            // CryptographicException.
            document = JsonSerializer.Deserialize<ProtectedRecoverySecretDocument>(
                           File.ReadAllText(path, System.Text.Encoding.UTF8),
                           JsonOptions)
                       ?? throw new CryptographicException("DPAPI kurtarma anahtarı belgesi boş.");
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new CryptographicException("DPAPI kurtarma anahtarı belgesi geçersiz.", ex);
        }

        if (!string.Equals(document.Schema, RecoverySecretSchema, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(document.ProtectedSecretBase64))
        {
            throw new CryptographicException("DPAPI kurtarma anahtarı şeması geçersiz.");
        }

        // DPAPI with CurrentUser scope only unprotects data for the Windows user who protected it.
        var protectedBytes = Convert.FromBase64String(document.ProtectedSecretBase64);
        var decrypted = ProtectedData.Unprotect(protectedBytes, RecoverySecretEntropy, DataProtectionScope.CurrentUser);
        // The decrypted bytes are wiped before throwing, so a bad key does not stay in memory.
        if (decrypted.Length != 32)
        {
            CryptographicOperations.ZeroMemory(decrypted);
            throw new CryptographicException("DPAPI kurtarma anahtarının uzunluğu geçersiz.");
        }

        return decrypted;
    }

    /// <summary>
    /// Turns '+' and '/' into '-' and '_' and drops the '=' padding, so the code is safe to paste
    /// into plain text.
    /// </summary>
    private static string ToBase64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record PasswordResetRequestPayload
    {
        public int SchemaVersion { get; init; }
        public string RequestId { get; init; } = string.Empty;
        public string UserName { get; init; } = string.Empty;
        public DateTimeOffset CreatedAtUtc { get; init; }
        public DateTimeOffset ExpiresAtUtc { get; init; }
        public string NonceBase64 { get; init; } = string.Empty;
        public string MachineName { get; init; } = string.Empty;
        public string MachineUser { get; init; } = string.Empty;
    }

    /// <summary>
    /// This is the on-disk shape of the key file, and its Schema must match exactly when the file
    /// is read.
    /// </summary>
    private sealed record ProtectedRecoverySecretDocument
    {
        public string Schema { get; init; } = string.Empty;
        public string ProtectedSecretBase64 { get; init; } = string.Empty;
        public DateTimeOffset CreatedAtUtc { get; init; }
    }
}
