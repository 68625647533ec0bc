/*
 * Keeps local sign-in accounts, an audit trail and password-reset requests as three JSON files
 * under one root directory, reading and writing them through AtomicFileWriter with shared
 * serializer options. CreateInitialAdminAsync must succeed once before anything else works:
 * EnsureDefaultAdminAsync, which AuthenticateAsync, both reset methods and every LoadDocumentAsync
 * call run first, throws until users.json holds at least one configured account. Each change
 * reloads the whole document, edits a copied account or request list, writes the document back
 * with a fresh UpdatedAtUtc, and then appends one audit entry by reading and rewriting the full
 * audit list. No document is cached between calls, so every public method works from what is on
 * disk at that moment.
 */
using System.Text.Json.Serialization;
using RalroRo.Printing.Zebra.Storage;
using System.Security.Cryptography;

namespace RalroRo.Printing.Zebra.Access;

/// <summary>
/// Holds only the root and the three derived file paths; all account, request and audit state lives
/// in the files and is re-read on each call.
/// </summary>
public sealed class UserAccountStore
{
    /// <summary>
    /// Account name given to the initial administrator and used in setup and profile-version audit
    /// entries; all lookups compare user names ignoring case, so "admin" finds it too.
    /// </summary>
    public const string DefaultAdminUserName = "Admin";
    /// <summary>
    /// Stamped into the users document on first setup; EnsureDefaultAdminAsync rewrites the
    /// document whenever the stored value differs by ordinal comparison.
    /// </summary>
    private const string CredentialProfileVersion = "JT-ADMIN-20260721-V1";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; enums are written
    /// as their names, and the same options serve every read and write so the files round-trip.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly string _root;
    private readonly string _usersPath;
    private readonly string _auditPath;
    private readonly string _resetRequestsPath;

    public UserAccountStore(string root)
    {
        // Null, empty or whitespace roots are rejected here; the constructor does no I/O, and the
        // directory is only created by later calls.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = root;
        _usersPath = System.IO.Path.Combine(root, "users.json");
        _auditPath = System.IO.Path.Combine(root, "profile-audit.json");
        _resetRequestsPath = System.IO.Path.Combine(root, "password-reset-requests.json");
    }

    public string Root => _root;
    public string UsersPath => _usersPath;
    public string AuditPath => _auditPath;
    public string ResetRequestsPath => _resetRequestsPath;

    /// <summary>
    /// Returns false rather than throwing when users.json is missing, when reading it yields null,
    /// or when no account passes IsConfiguredAccount.
    /// </summary>
    public async Task<bool> HasConfiguredAccountAsync(CancellationToken cancellationToken = default)
    {
        if (!System.IO.File.Exists(_usersPath))
        {
            return false;
        }

        var document = await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.ReadJsonWithBackupAsync<UserAccountStoreDocument>(_usersPath, JsonOptions, cancellationToken).ConfigureAwait(false);
        // The comparison with true turns the null produced by a null document into false.
        return document?.Accounts.Any(IsConfiguredAccount) == true;
    }

    public async Task CreateInitialAdminAsync(string password, CancellationToken cancellationToken = default)
    {
        // Validation comes before any disk access, so a rejected password leaves no directory or
        // file behind.
        ValidateInitialPassword(password);
        System.IO.Directory.CreateDirectory(_root);

        // A missing file or a read that yields null both start from an empty document.
        var document = System.IO.File.Exists(_usersPath)
            ? await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.ReadJsonWithBackupAsync<UserAccountStoreDocument>(_usersPath, JsonOptions, cancellationToken).ConfigureAwait(false) ?? new UserAccountStoreDocument()
            : new UserAccountStoreDocument();

        // Setup runs only once: any active account with a name, hash, salt and positive iteration
        // count blocks it, while inactive or hashless records do not.
        if (document.Accounts.Any(IsConfiguredAccount))
        {
            throw new InvalidOperationException("Yapılandırılmış bir kullanıcı hesabı zaten var.");
        }

        var hashed = PasswordHasher.Hash(password);
        var accounts = document.Accounts.ToList();
        // An existing Admin record in any letter case is replaced in place and keeps its
        // CreatedAtUtc; otherwise the new record is appended.
        var existingIndex = accounts.FindIndex(x => string.Equals(x.UserName, DefaultAdminUserName, StringComparison.OrdinalIgnoreCase));
        var account = new UserAccountRecord
        {
            UserName = DefaultAdminUserName,
            Role = ApplicationRole.Administrator,
            IsActive = true,
            PasswordHashBase64 = hashed.HashBase64,
            PasswordSaltBase64 = hashed.SaltBase64,
            PasswordIterations = hashed.Iterations,
            IsDefaultPassword = false,
            CreatedAtUtc = existingIndex >= 0 ? accounts[existingIndex].CreatedAtUtc : DateTimeOffset.UtcNow,
            LastPasswordChangedUtc = DateTimeOffset.UtcNow,
            FailedLoginCount = 0
        };

        if (existingIndex >= 0)
        {
            accounts[existingIndex] = account;
        }
        else
        {
            accounts.Add(account);
        }

        // Math.Max keeps a schema version of at least 1: a stored 0 becomes 1, while 3 stays 3;
        // other document fields carry over through the with expression.
        await SaveDocumentAsync(document with
        {
            SchemaVersion = Math.Max(1, document.SchemaVersion),
            CredentialProfileVersion = CredentialProfileVersion,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Accounts = accounts
        }, cancellationToken).ConfigureAwait(false);

        // The audit entry is written only after the users file is saved, so a failed save leaves
        // no success entry.
        await AppendAuditAsync(new UserProfileAuditEntry
        {
            UserName = DefaultAdminUserName,
            Role = ApplicationRole.Administrator,
            Action = UserProfileAuditAction.DefaultAdminCreated,
            Success = true,
            Message = "İlk kurulum yönetici hesabı kullanıcı tarafından oluşturuldu.",
            MachineUser = Environment.UserName
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Precondition gate: throws InvalidOperationException when users.json is missing or holds no
    /// configured account, and InvalidDataException when the read yields null; the root directory
    /// is created even when it then throws.
    /// </summary>
    public async Task EnsureDefaultAdminAsync(CancellationToken cancellationToken = default)
    {
        System.IO.Directory.CreateDirectory(_root);
        if (!System.IO.File.Exists(_usersPath))
        {
            throw new InvalidOperationException("İlk kurulum yönetici parolası henüz oluşturulmadı.");
        }

        var document = await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.ReadJsonWithBackupAsync<UserAccountStoreDocument>(_usersPath, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Kullanıcı profili okunamadı.");

        if (!document.Accounts.Any(IsConfiguredAccount))
        {
            throw new InvalidOperationException("Kullanıcı profili geçerli bir parola kaydı içermiyor; güvenli ilk kurulum gereklidir.");
        }

        // The only upgrade step: a different stored profile version is overwritten with the
        // current one, account hashes stay as they are, and the audit uses the DefaultAdminCreated
        // action.
        if (!string.Equals(document.CredentialProfileVersion, CredentialProfileVersion, StringComparison.Ordinal))
        {
            await SaveDocumentAsync(document with
            {
                CredentialProfileVersion = CredentialProfileVersion,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            }, cancellationToken).ConfigureAwait(false);

            await AppendAuditAsync(new UserProfileAuditEntry
            {
                UserName = DefaultAdminUserName,
                Role = ApplicationRole.Administrator,
                Action = UserProfileAuditAction.DefaultAdminCreated,
                Success = true,
                Message = "Kimlik profili sürümü mevcut kullanıcı parola özetleri korunarak güncellendi.",
                MachineUser = Environment.UserName
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// All five conditions must hold; for example an active record with hash and salt but
    /// PasswordIterations of 0 does not count as configured.
    /// </summary>
    private static bool IsConfiguredAccount(UserAccountRecord account) =>
        account.IsActive &&
        !string.IsNullOrWhiteSpace(account.UserName) &&
        !string.IsNullOrWhiteSpace(account.PasswordHashBase64) &&
        !string.IsNullOrWhiteSpace(account.PasswordSaltBase64) &&
        account.PasswordIterations > 0;

    private static void ValidateInitialPassword(string password)
    {
        // Length counts UTF-16 characters: "abcdefgh" passes with 8, while "abcd 1234" fails
        // because of the space even though it has 9.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8 || password.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("Yönetici parolası en az 8 karakter olmalı ve boşluk içermemelidir.", nameof(password));
        }
    }

    /// <summary>
    /// Order is gate, lookup, active check, password check, then save and audit; every outcome,
    /// success or failure, writes an audit entry.
    /// </summary>
    public async Task<UserAuthenticationResult> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        await EnsureDefaultAdminAsync(cancellationToken).ConfigureAwait(false);
        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        var accounts = document.Accounts.ToList();
        // The supplied name is trimmed and compared ignoring case, so " ADMIN " finds the Admin
        // record.
        var index = accounts.FindIndex(x => string.Equals(x.UserName, userName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            // An unknown user is audited under the Operator role because no record exists, and
            // gets the same message as a wrong password.
            await AppendAuditAsync(BuildLoginAudit(userName, ApplicationRole.Operator, success: false, "Kullanıcı bulunamadı."), cancellationToken).ConfigureAwait(false);
            return UserAuthenticationResult.Fail("Kullanıcı adı veya şifre hatalı.");
        }

        var account = accounts[index];
        if (!account.IsActive)
        {
            await AppendAuditAsync(BuildLoginAudit(account.UserName, account.Role, success: false, "Kullanıcı pasif."), cancellationToken).ConfigureAwait(false);
            return UserAuthenticationResult.Fail("Bu kullanıcı pasif durumda.");
        }

        // A wrong password increments FailedLoginCount on the copied record and saves the document
        // before the audit entry is written.
        if (!PasswordHasher.Verify(password, account.PasswordHashBase64, account.PasswordSaltBase64, account.PasswordIterations))
        {
            accounts[index] = account with { FailedLoginCount = account.FailedLoginCount + 1 };
            await SaveDocumentAsync(document with { UpdatedAtUtc = DateTimeOffset.UtcNow, Accounts = accounts }, cancellationToken).ConfigureAwait(false);
            await AppendAuditAsync(BuildLoginAudit(account.UserName, account.Role, success: false, "Şifre doğrulanamadı."), cancellationToken).ConfigureAwait(false);
            return UserAuthenticationResult.Fail("Kullanıcı adı veya şifre hatalı.");
        }

        // Success stamps LastLoginUtc and sets the failed-login counter back to 0.
        var updated = account with
        {
            LastLoginUtc = DateTimeOffset.UtcNow,
            FailedLoginCount = 0
        };
        accounts[index] = updated;
        await SaveDocumentAsync(document with { UpdatedAtUtc = DateTimeOffset.UtcNow, Accounts = accounts }, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(BuildLoginAudit(updated.UserName, updated.Role, success: true, "Giriş başarılı."), cancellationToken).ConfigureAwait(false);
        // Administrator gets an administrator session; every other role gets an operator session.
        var session = updated.Role == ApplicationRole.Administrator ? UserSession.Administrator(updated.UserName) : UserSession.Operator(updated.UserName);
        // IsDefaultPassword travels with the session in the result.
        return UserAuthenticationResult.Ok(session, updated.IsDefaultPassword);
    }

    /// <summary>
    /// Creates a reset request and returns its plain code once; only a hash of that code is kept on
    /// disk.
    /// </summary>
    public async Task<PasswordResetRequestResult> CreatePasswordResetRequestAsync(string userName, CancellationToken cancellationToken = default)
    {
        await EnsureDefaultAdminAsync(cancellationToken).ConfigureAwait(false);
        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        var account = document.Accounts.FirstOrDefault(x => string.Equals(x.UserName, userName?.Trim(), StringComparison.OrdinalIgnoreCase));
        // Missing and inactive users get the same failure; a blank name is audited as "<empty>"
        // and an unknown user under the Operator role.
        if (account is null || !account.IsActive)
        {
            await AppendAuditAsync(new UserProfileAuditEntry
            {
                UserName = string.IsNullOrWhiteSpace(userName) ? "<empty>" : userName.Trim(),
                Role = account?.Role ?? ApplicationRole.Operator,
                Action = UserProfileAuditAction.PasswordResetRequestCreated,
                Success = false,
                Message = "Şifre reset talebi reddedildi: kullanıcı yok veya pasif.",
                MachineUser = Environment.UserName
            }, cancellationToken).ConfigureAwait(false);
            return PasswordResetRequestResult.Fail("Aktif kullanıcı bulunamadı.");
        }

        var createdAtUtc = DateTimeOffset.UtcNow;
        // RequestId is the GUID's 32 hex digits in upper case; the request expires 7 days after
        // creation, and 24 random bytes give a 32-character Base64 nonce.
        var request = new PasswordResetRequestRecord
        {
            RequestId = Guid.NewGuid().ToString("N").ToUpperInvariant(),
            UserName = account.UserName,
            Role = account.Role,
            CreatedAtUtc = createdAtUtc,
            ExpiresAtUtc = createdAtUtc.AddDays(7),
            NonceBase64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)),
            MachineName = Environment.MachineName,
            MachineUser = Environment.UserName
        };
        // The plain request code is derived from the filled-in record by the helper; the record
        // then keeps only its hash, so the code cannot be read back from the file.
        var requestCode = PasswordResetCodeHelper.CreateRequestCode(request);
        request = request with { RequestCodeHashBase64 = PasswordResetCodeHelper.HashRequestCode(requestCode) };

        var resetDocument = await LoadResetDocumentAsync(cancellationToken).ConfigureAwait(false);
        // Requests older than 30 days are dropped only if already consumed: with now as day 40, a
        // consumed request from day 5 goes, while an unconsumed one from day 5 and a consumed one
        // from day 20 stay.
        var requests = resetDocument.Requests
            .Where(x => x.CreatedAtUtc >= createdAtUtc.AddDays(-30) || !x.IsConsumed)
            .ToList();
        requests.Add(request);
        await SaveResetDocumentAsync(resetDocument with
        {
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Requests = requests
        }, cancellationToken).ConfigureAwait(false);

        await AppendAuditAsync(new UserProfileAuditEntry
        {
            UserName = account.UserName,
            Role = account.Role,
            Action = UserProfileAuditAction.PasswordResetRequestCreated,
            Success = true,
            Message = "Şifre reset talep kodu oluşturuldu. Operasyonel veri, lisans, aktif iş, print-state ve audit dosyalarına dokunulmadı.",
            MachineUser = Environment.UserName
        }, cancellationToken).ConfigureAwait(false);

        // This is the only place the plain request code leaves the store, together with the id and
        // expiry.
        return PasswordResetRequestResult.Ok("Reset talep kodu oluşturuldu.", requestCode, request.RequestId, request.ExpiresAtUtc);
    }

    /// <summary>
    /// Checks run in a fixed order: new-password length, gate, user lookup, active flag, request
    /// code, consumed flag, expiry, then authorization code; only the last two stages change files.
    /// </summary>
    public async Task<UserAccountOperationResult> ResetPasswordWithRecoveryCodeAsync(string userName, string requestCode, string authorizationCode, string newPassword, CancellationToken cancellationToken = default)
    {
        // New passwords here need at least 4 characters, fewer than the 8 required at initial
        // setup, and the check runs before any file is read.
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 4)
        {
            return UserAccountOperationResult.Fail("Yeni şifre en az 4 karakter olmalı.");
        }

        await EnsureDefaultAdminAsync(cancellationToken).ConfigureAwait(false);
        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        var accounts = document.Accounts.ToList();
        var accountIndex = accounts.FindIndex(x => string.Equals(x.UserName, userName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (accountIndex < 0)
        {
            return UserAccountOperationResult.Fail("Kullanıcı bulunamadı.");
        }

        var account = accounts[accountIndex];
        if (!account.IsActive)
        {
            return UserAccountOperationResult.Fail("Bu kullanıcı pasif durumda.");
        }

        // The entered code goes through the same normalizing and hashing helpers used when the
        // request was stored, so the lookup compares hash to hash.
        var normalizedRequestCode = PasswordResetCodeHelper.Normalize(requestCode);
        if (string.IsNullOrWhiteSpace(normalizedRequestCode))
        {
            return UserAccountOperationResult.Fail("Reset talep kodu zorunlu.");
        }

        var requestHash = PasswordResetCodeHelper.HashRequestCode(normalizedRequestCode);
        var resetDocument = await LoadResetDocumentAsync(cancellationToken).ConfigureAwait(false);
        var requests = resetDocument.Requests.ToList();
        // A request matches only when both its user name and code hash agree, so a valid code
        // issued for another user is rejected.
        var requestIndex = requests.FindIndex(x =>
            string.Equals(x.UserName, account.UserName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.RequestCodeHashBase64, requestHash, StringComparison.Ordinal));

        if (requestIndex < 0)
        {
            await AppendAuditAsync(BuildPasswordResetAudit(account, success: false, "Reset reddedildi: talep kodu kayıtlı değil."), cancellationToken).ConfigureAwait(false);
            return UserAccountOperationResult.Fail("Reset talep kodu geçersiz veya bu kullanıcıya ait değil.");
        }

        var request = requests[requestIndex];
        if (request.IsConsumed)
        {
            await AppendAuditAsync(BuildPasswordResetAudit(account, success: false, "Reset reddedildi: talep kodu daha önce kullanılmış."), cancellationToken).ConfigureAwait(false);
            return UserAccountOperationResult.Fail("Bu reset talebi daha önce kullanılmış.");
        }

        // The comparison is strict, so a request is still accepted at exactly its ExpiresAtUtc.
        if (DateTimeOffset.UtcNow > request.ExpiresAtUtc)
        {
            await AppendAuditAsync(BuildPasswordResetAudit(account, success: false, "Reset reddedildi: talep kodunun süresi dolmuş."), cancellationToken).ConfigureAwait(false);
            return UserAccountOperationResult.Fail("Reset talep kodunun süresi dolmuş. Yeni talep kodu oluşturun.");
        }

        // A wrong authorization code is counted on the request, not the account; the request stays
        // unconsumed and can be tried again until it expires.
        if (!PasswordResetCodeHelper.VerifyAuthorizationCode(request, authorizationCode))
        {
            requests[requestIndex] = request with
            {
                FailedAuthorizationCount = request.FailedAuthorizationCount + 1,
                LastFailedAuthorizationUtc = DateTimeOffset.UtcNow,
                LastFailureMessage = "Yetkili reset kodu doğrulanamadı."
            };
            await SaveResetDocumentAsync(resetDocument with
            {
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                Requests = requests
            }, cancellationToken).ConfigureAwait(false);
            await AppendAuditAsync(new UserProfileAuditEntry
            {
                UserName = account.UserName,
                Role = account.Role,
                Action = UserProfileAuditAction.PasswordResetCodeRejected,
                Success = false,
                Message = "Yetkili reset kodu doğrulanamadı. Şifre değişmedi; operasyonel veri korunuyor.",
                MachineUser = Environment.UserName
            }, cancellationToken).ConfigureAwait(false);
            return UserAccountOperationResult.Fail("Yetkili reset kodu hatalı.");
        }

        // The new hash replaces the old one, and the failed-login counter is cleared together with
        // it.
        var hashed = PasswordHasher.Hash(newPassword);
        accounts[accountIndex] = account with
        {
            PasswordHashBase64 = hashed.HashBase64,
            PasswordSaltBase64 = hashed.SaltBase64,
            PasswordIterations = hashed.Iterations,
            IsDefaultPassword = false,
            LastPasswordChangedUtc = DateTimeOffset.UtcNow,
            FailedLoginCount = 0
        };
        // Setting ConsumedAtUtc marks the request as used, so a second attempt with the same code
        // stops at the consumed check.
        requests[requestIndex] = request with
        {
            ConsumedAtUtc = DateTimeOffset.UtcNow,
            ConsumedByMachineUser = Environment.UserName
        };

        // The users file is written before the requests file, and the audit entry only after both.
        await SaveDocumentAsync(document with { UpdatedAtUtc = DateTimeOffset.UtcNow, Accounts = accounts }, cancellationToken).ConfigureAwait(false);
        await SaveResetDocumentAsync(resetDocument with
        {
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Requests = requests
        }, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(new UserProfileAuditEntry
        {
            UserName = account.UserName,
            Role = account.Role,
            Action = UserProfileAuditAction.PasswordResetCompleted,
            Success = true,
            Message = "Şifre yetkili reset kodu ile sıfırlandı. Aktif iş, print-state, audit, geçmiş, template ve lisans verisine dokunulmadı.",
            MachineUser = Environment.UserName
        }, cancellationToken).ConfigureAwait(false);
        return UserAccountOperationResult.Ok("Şifre sıfırlandı. Yeni şifreyle giriş yapabilirsiniz.");
    }

    /// <summary>
    /// Needs the current password rather than a reset code; the gate runs through
    /// LoadDocumentAsync, and FailedLoginCount is left unchanged here.
    /// </summary>
    public async Task<UserAccountOperationResult> ChangePasswordAsync(string userName, string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        // Same 4-character minimum as the reset path, checked before any file access.
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 4)
        {
            return UserAccountOperationResult.Fail("Yeni şifre en az 4 karakter olmalı.");
        }

        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        var accounts = document.Accounts.ToList();
        var index = accounts.FindIndex(x => string.Equals(x.UserName, userName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return UserAccountOperationResult.Fail("Kullanıcı bulunamadı.");
        }

        var account = accounts[index];
        // A wrong current password is audited as a failed PasswordChanged action and leaves the
        // account file untouched.
        if (!PasswordHasher.Verify(currentPassword, account.PasswordHashBase64, account.PasswordSaltBase64, account.PasswordIterations))
        {
            await AppendAuditAsync(new UserProfileAuditEntry
            {
                UserName = account.UserName,
                Role = account.Role,
                Action = UserProfileAuditAction.PasswordChanged,
                Success = false,
                Message = "Mevcut şifre doğrulanamadığı için şifre değişikliği reddedildi.",
                MachineUser = Environment.UserName
            }, cancellationToken).ConfigureAwait(false);
            return UserAccountOperationResult.Fail("Mevcut şifre hatalı.");
        }

        var hashed = PasswordHasher.Hash(newPassword);
        accounts[index] = account with
        {
            PasswordHashBase64 = hashed.HashBase64,
            PasswordSaltBase64 = hashed.SaltBase64,
            PasswordIterations = hashed.Iterations,
            IsDefaultPassword = false,
            LastPasswordChangedUtc = DateTimeOffset.UtcNow
        };

        await SaveDocumentAsync(document with { UpdatedAtUtc = DateTimeOffset.UtcNow, Accounts = accounts }, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(new UserProfileAuditEntry
        {
            UserName = account.UserName,
            Role = account.Role,
            Action = UserProfileAuditAction.PasswordChanged,
            Success = true,
            Message = "Kullanıcı kendi şifresini değiştirdi. Operasyonel veriye dokunulmadı.",
            MachineUser = Environment.UserName
        }, cancellationToken).ConfigureAwait(false);
        return UserAccountOperationResult.Ok("Şifre değiştirildi.");
    }

    /// <summary>
    /// Returns an empty array when no audit file exists, otherwise the whole stored list in write
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<UserProfileAuditEntry>> LoadAuditAsync(CancellationToken cancellationToken = default)
    {
        if (!System.IO.File.Exists(_auditPath))
        {
            return Array.Empty<UserProfileAuditEntry>();
        }

        return await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.ReadJsonWithBackupAsync<List<UserProfileAuditEntry>>(_auditPath, JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? new List<UserProfileAuditEntry>();
    }

    /// <summary>
    /// Runs the gate before reading, so callers either get a document from a configured profile or
    /// an exception; a null second read becomes an empty document.
    /// </summary>
    private async Task<UserAccountStoreDocument> LoadDocumentAsync(CancellationToken cancellationToken)
    {
        await EnsureDefaultAdminAsync(cancellationToken).ConfigureAwait(false);
        return await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.ReadJsonWithBackupAsync<UserAccountStoreDocument>(_usersPath, JsonOptions, cancellationToken).ConfigureAwait(false)
                   ?? new UserAccountStoreDocument();
    }

    /// <summary>
    /// The directory is recreated before each write in case it was removed after construction.
    /// </summary>
    private Task SaveDocumentAsync(UserAccountStoreDocument document, CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(_root);
        return RalroRo.Printing.Zebra.Storage.AtomicFileWriter.WriteJsonAsync(_usersPath, document, JsonOptions, cancellationToken);
    }

    /// <summary>
    /// A missing requests file is treated as an empty request list rather than an error.
    /// </summary>
    private async Task<PasswordResetRequestStoreDocument> LoadResetDocumentAsync(CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(_root);
        if (!System.IO.File.Exists(_resetRequestsPath))
        {
            return new PasswordResetRequestStoreDocument();
        }

        return await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.ReadJsonWithBackupAsync<PasswordResetRequestStoreDocument>(_resetRequestsPath, JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? new PasswordResetRequestStoreDocument();
    }

    private Task SaveResetDocumentAsync(PasswordResetRequestStoreDocument document, CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(_root);
        return RalroRo.Printing.Zebra.Storage.AtomicFileWriter.WriteJsonAsync(_resetRequestsPath, document, JsonOptions, cancellationToken);
    }

    /// <summary>
    /// Appending reads the entire list, adds one entry and rewrites the whole file, so each call
    /// costs time in proportion to the log's length.
    /// </summary>
    private async Task AppendAuditAsync(UserProfileAuditEntry entry, CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(_root);
        var entries = new List<UserProfileAuditEntry>();
        if (System.IO.File.Exists(_auditPath))
        {
            entries = await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.ReadJsonWithBackupAsync<List<UserProfileAuditEntry>>(_auditPath, JsonOptions, cancellationToken).ConfigureAwait(false)
                      ?? new List<UserProfileAuditEntry>();
        }

        entries.Add(entry);
        await RalroRo.Printing.Zebra.Storage.AtomicFileWriter.WriteJsonAsync(_auditPath, entries, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The success flag picks the action: true gives PasswordResetCompleted, false gives
    /// PasswordResetCodeRejected.
    /// </summary>
    private static UserProfileAuditEntry BuildPasswordResetAudit(UserAccountRecord account, bool success, string message) => new()
    {
        UserName = account.UserName,
        Role = account.Role,
        Action = success ? UserProfileAuditAction.PasswordResetCompleted : UserProfileAuditAction.PasswordResetCodeRejected,
        Success = success,
        Message = message,
        MachineUser = Environment.UserName
    };

    /// <summary>
    /// Blank user names are recorded as "&lt;empty&gt;" and others trimmed; the success flag picks
    /// LoginSucceeded or LoginFailed.
    /// </summary>
    private static UserProfileAuditEntry BuildLoginAudit(string userName, ApplicationRole role, bool success, string message) =>
        new()
        {
            UserName = string.IsNullOrWhiteSpace(userName) ? "<empty>" : userName.Trim(),
            Role = role,
            Action = success ? UserProfileAuditAction.LoginSucceeded : UserProfileAuditAction.LoginFailed,
            Success = success,
            Message = message,
            MachineUser = Environment.UserName
        };
}
