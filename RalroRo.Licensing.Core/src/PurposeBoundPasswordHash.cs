/*
 * Derives and checks PBKDF2-SHA512 password hashes that are bound to a purpose string, so a hash
 * made for one purpose does not verify under another. Create and Verify both feed the KDF the same
 * byte layout from BuildPurposeBoundInput. They share the text format "scheme$iterations$base64
 * salt$base64 hash", which Verify and IsValidFormat parse with the same rules. Temporary byte
 * buffers are wiped with ZeroMemory in finally blocks. ServiceRootPasswordHashService fixes the
 * scheme and purpose for the service root password.
 */
namespace RalroRo.Licensing.Core
{
    /// <summary>
    /// Purpose-bound parola özetleri için yardımcılar.
    /// </summary>
    /// <remarks>
    /// Parola, amaç alanıyla birlikte bayt yapısında bağlanır.
    /// Özet karşılaştırması sabit zamanda yapılır.
    /// </remarks>
    public static class PurposeBoundPasswordHash
    {
        /// <summary>Varsayılan PBKDF2 iterasyon sayısı.</summary>
        public const int DefaultIterations = 600_000;
        /// <summary>
        /// This is the lowest iteration count Create accepts and the lowest Verify and
        /// IsValidFormat will parse; stored hashes below it are rejected outright rather than
        /// flagged for rehash.
        /// </summary>
        private const int MinimumIterations = 300_000;
        /// <summary>
        /// Create always makes salts of this size; Verify also accepts longer salts but flags them
        /// for rehash.
        /// </summary>
        private const int SaltSizeBytes = 32;
        /// <summary>
        /// Create emits this many hash bytes; a longer stored hash is still checked at its own
        /// length and flagged for rehash.
        /// </summary>
        private const int HashSizeBytes = 64;
        /// <summary>
        /// This limit is counted in UTF-16 chars, not bytes, and applies in both Create and Verify.
        /// </summary>
        private const int MaximumPasswordLength = 256;

        /// <summary>Parolayı, amaç alanıyla bağlı yeni PBKDF2-SHA512 özetine dönüştürür.</summary>
        public static string Create(string password, string scheme, string purpose, int iterations = DefaultIterations)
        {
            // The definition is checked before the password, so a bad scheme or purpose throws
            // even when the password is also invalid.
            ValidateDefinition(scheme, purpose, iterations);
            ValidatePassword(password);
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltSizeBytes);
            byte[]? purposeBoundPassword = null;
            byte[]? hash = null;
            try
            {
                purposeBoundPassword = BuildPurposeBoundInput(password, purpose);
                // With the default 600000 iterations, the result is the scheme, "600000", a
                // 44-character Base64 salt (32 bytes) and an 88-character Base64 hash (64 bytes),
                // joined by '$'. The scheme cannot contain '$', so the four fields split back
                // cleanly.
                using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(purposeBoundPassword, salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512)) hash = kdf.GetBytes(HashSizeBytes);
                return string.Join('$', scheme, iterations.ToString(System.Globalization.CultureInfo.InvariantCulture), Convert.ToBase64String(salt), Convert.ToBase64String(hash));
            }
            finally
            {
                // The salt is zeroed only after its Base64 text is already in the returned string.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(salt);
                if (purposeBoundPassword is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(purposeBoundPassword);
                if (hash is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(hash);
            }
        }

        /// <summary>
        /// Parolayı beklenen şema ve amaç alanına göre doğrular; daha zayıf parametrelerle üretilmiş
        /// geçerli özetler için yeniden özetleme gerektiğini bildirir.
        /// </summary>
        public static bool Verify(string password, string encoded, string expectedScheme, string purpose, out bool needsRehash)
        {
            // This is set up front so every return path, including the catch, leaves a defined
            // value.
            needsRehash = false;
            // Verify skips Create's 8-character minimum and control-character checks; it rejects
            // only empty or over-long passwords, and it returns false instead of throwing.
            if (string.IsNullOrEmpty(password) || password.Length > MaximumPasswordLength || string.IsNullOrWhiteSpace(encoded))
                return false;
            try
            {
                // Only the scheme and purpose rules matter here; if either is invalid the call
                // throws, and the catch turns that into false.
                ValidateDefinition(expectedScheme, purpose, DefaultIterations);
                var parts = encoded.Trim().Split('$');
                // NumberStyles.None rejects signs, spaces and separators, so "600000" parses but
                // "+600000" and "600,000" do not; a value that overflows int also fails the parse.
                if (parts.Length != 4 || !string.Equals(parts[0], expectedScheme, StringComparison.Ordinal)
                    || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var iterations)
                    || iterations < MinimumIterations)
                    return false;
                // Malformed Base64 throws FormatException, which the outer catch maps to false.
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                if (salt.Length < SaltSizeBytes || expected.Length < HashSizeBytes)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(salt);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(expected);
                    return false;
                }
                byte[]? purposeBoundPassword = null;
                byte[]? actual = null;
                try
                {
                    purposeBoundPassword = BuildPurposeBoundInput(password, purpose);
                    // This derives as many bytes as the stored hash holds, so FixedTimeEquals
                    // compares equal lengths.
                    using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(purposeBoundPassword, salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512)) actual = kdf.GetBytes(expected.Length);
                    var valid = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected);
                    // For example, a correct password checked against a hash stored with 400000
                    // iterations returns true with needsRehash true. A wrong password always
                    // leaves needsRehash false.
                    needsRehash = valid && (iterations < DefaultIterations || salt.Length != SaltSizeBytes || expected.Length != HashSizeBytes);
                    return valid;
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(salt);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(expected);
                    if (purposeBoundPassword is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(purposeBoundPassword);
                    if (actual is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(actual);
                }
            }
            catch
            {
                // Any failure, including a KDF error, is reported as a mismatch with no rehash
                // request.
                needsRehash = false;
                return false;
            }
        }

        /// <summary>Bir hash'in beklenen şema, iterasyon, salt ve özet boyut sınırlarını sağladığını denetler.</summary>
        public static bool IsValidFormat(string encoded, string expectedScheme)
        {
            // Applies the same parse rules as Verify without deriving anything, so true means only
            // that the text is well-formed and meets the minimums, not that any password matches.
            // Unlike Verify, it does not apply the scheme character rules.
            if (string.IsNullOrWhiteSpace(encoded)) return false;
            try
            {
                var parts = encoded.Trim().Split('$');
                if (parts.Length != 4 || !string.Equals(parts[0], expectedScheme, StringComparison.Ordinal) || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var iterations) || iterations < MinimumIterations)
                    return false;
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                try { return salt.Length >= SaltSizeBytes && expected.Length >= HashSizeBytes; }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(salt);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(expected);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The zero byte separates purpose from password. ValidateDefinition rejects control
        /// characters in the purpose, and UTF-8 emits a zero byte only for U+0000, so the split
        /// point is unambiguous: purpose "ab" with password "cdefghij" cannot collide with purpose
        /// "a" and "bcdefghij". For the 31-byte service purpose and an 8-character ASCII password,
        /// the buffer is 40 bytes. The caller owns the returned array and wipes it.
        /// </summary>
        private static byte[] BuildPurposeBoundInput(string password, string purpose)
        {
            var purposeBytes = System.Text.Encoding.UTF8.GetBytes(purpose);
            var passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
            var material = new byte[purposeBytes.Length + 1 + passwordBytes.Length];
            try
            {
                Buffer.BlockCopy(purposeBytes, 0, material, 0, purposeBytes.Length);
                material[purposeBytes.Length] = 0;
                Buffer.BlockCopy(passwordBytes, 0, material, purposeBytes.Length + 1, passwordBytes.Length);
                return material;
            }
            finally
            {
                // Only the intermediate encodings are wiped here; the combined buffer is returned
                // intact.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(purposeBytes);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
            }
        }

        private static void ValidatePassword(string password)
        {
            ArgumentNullException.ThrowIfNull(password);
            if (password.Length < 8 || password.Length > MaximumPasswordLength)
                throw new ArgumentException("Parola 8-256 karakter arasında olmalıdır.", nameof(password));
            // Control characters are rejected only when creating a hash, never during
            // verification.
            if (password.Any(char.IsControl))
                throw new ArgumentException("Parola kontrol karakteri içeremez.", nameof(password));
        }

        private static void ValidateDefinition(string scheme, string purpose, int iterations)
        {
            // The only allowed scheme characters are A–Z, 0–9, '-' and lowercase 'v', which admits
            // "JT-SERVICE-ROOT-v1" and keeps the '$' field separator out of the scheme.
            if (string.IsNullOrWhiteSpace(scheme) || scheme.Length > 64 || scheme.Any(ch => !(ch is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or 'v')))
                throw new ArgumentException("Parola özeti şema etiketi geçersiz.", nameof(scheme));
            // The purpose may hold any non-control text up to 128 chars. Excluding control
            // characters also keeps NUL out, which BuildPurposeBoundInput relies on.
            if (string.IsNullOrWhiteSpace(purpose) || purpose.Length > 128 || purpose.Any(char.IsControl))
                throw new ArgumentException("Parola özeti amaç alanı geçersiz.", nameof(purpose));
            if (iterations < MinimumIterations) throw new ArgumentOutOfRangeException(nameof(iterations), $"Iterasyon sayısı en az {MinimumIterations} olmalıdır.");
        }
    }

    /// <summary>Servis Administrator kök parola özeti için sabit şema ve amaç alanıyla çalışan ince kapı.</summary>
    public static class ServiceRootPasswordHashService
    {
        /// <summary>Bu sürümde servis kök parola özeti için sabit hash şeması.</summary>
        public const string Scheme = "JT-SERVICE-ROOT-v1";

        /// <summary>Hash servisinin amaç alanı olarak kullanılan kararlı servis sabiti.</summary>
        public const string Purpose = "RalroRo.SunucuPanel/ServiceRoot";

        /// <summary>Verilen parola ile purpose-bound PBKDF2-SHA512 değeri üretir.</summary>
        public static string CreateHash(string password) => PurposeBoundPasswordHash.Create(password, Scheme, Purpose, PurposeBoundPasswordHash.DefaultIterations);

        /// <summary>Verilen parolanın servis kök özetiyle eşleşip eşleşmediğini doğrular.</summary>
        public static bool Verify(string password, string encoded, out bool needsRehash) => PurposeBoundPasswordHash.Verify(password, encoded, Scheme, Purpose, out needsRehash);

        /// <summary>Verilen değerin mevcut servis kök hash biçimine uygun olup olmadığını denetler.</summary>
        public static bool IsModernHash(string encoded) => PurposeBoundPasswordHash.IsValidFormat(encoded, Scheme);
    }

    /// <summary>
    /// Bir etkinleştirme isteğine ait istek kanıtı makbuzu.
    /// </summary>
    public sealed record RequestProofReceipt(
        string RequestId,
        string RequestProof,
        string ProductId,
        string ProductDeviceId,
        string InstallationId);
}
