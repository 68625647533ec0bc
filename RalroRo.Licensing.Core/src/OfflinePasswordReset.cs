using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>
/// Attempted is false only when the inbox held no candidate file; every other outcome sets it true.
/// </summary>
public sealed class OfflinePasswordResetApplyResult
{
    public bool Applied { get; init; }
    public bool Attempted { get; init; }
    public string Message { get; init; } = string.Empty;
    public string DocumentId { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;

    public static OfflinePasswordResetApplyResult NotAttempted() => new()
    {
        Attempted = false,
        Message = "Uygulanacak şifre sıfırlama belgesi bulunamadı."
    };

    public static OfflinePasswordResetApplyResult Ok(string documentId, string sourcePath) => new()
    {
        Attempted = true,
        Applied = true,
        DocumentId = documentId,
        SourcePath = sourcePath,
        Message = "İmzalı şifre sıfırlama belgesi uygulandı. Yeni şifreyle giriş yapabilirsiniz."
    };

    public static OfflinePasswordResetApplyResult Fail(string message, string sourcePath = "") => new()
    {
        Attempted = true,
        Applied = false,
        Message = message,
        SourcePath = sourcePath
    };
}

/// <summary>
/// Applies one signed reset document from the PasswordReset folder per call, records it as
/// consumed, and moves it to Applied.
/// </summary>
public sealed class OfflinePasswordResetApplier
{
    private readonly string _inboxDirectory;
    private readonly string _appliedDirectory;
    private readonly OfflinePasswordResetLedger _ledger;

    public OfflinePasswordResetApplier(string rootDirectory)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory)) throw new ArgumentException("Şifre sıfırlama kök dizini boş.", nameof(rootDirectory));
        var root = Path.GetFullPath(rootDirectory);
        _inboxDirectory = Path.Combine(root, "PasswordReset");
        _appliedDirectory = Path.Combine(_inboxDirectory, "Applied");
        _ledger = new OfflinePasswordResetLedger(_inboxDirectory);
    }

    public string InboxDirectory => _inboxDirectory;

    public void EnsureInbox()
    {
        Directory.CreateDirectory(_inboxDirectory);
        var text = Path.Combine(_inboxDirectory, "OKUBENI.txt");
        if (File.Exists(text)) return;
        File.WriteAllText(
            text,
            string.Join(Environment.NewLine,
                "RalroRo - Cevrimdisi Sifre Sifirlama",
                "",
                "ROOT sifrenizi kaybettiyseniz RalroRo destek hattindan imzali bir",
                "sifre sifirlama belgesi isteyin. Belgeyi bu klasore kopyalayin ve",
                "programi yeniden baslatin. Yeni sifre size telefonla bildirilir.",
                "",
                "Belge yalniz bu bilgisayarda gecerlidir, sureli ve tek kullanimliktir.",
                "Belgenin icinde sifre acik olarak YER ALMAZ.",
                "",
                "Dosya uzantisi: .jtreset.json"),
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Only the newest .json file between 1 byte and 16 KB is tried; older files are ignored until
    /// it has been archived or removed.
    /// </summary>
    public OfflinePasswordResetApplyResult TryApply(
        string expectedProductCode,
        string expectedAccountId,
        string expectedAccountType,
        string expectedUserName,
        string expectedPurpose,
        string expectedHashScheme,
        string currentDeviceId,
        Action<string> applyPasswordHash,
        string? publicKeyPem = null,
        DateTimeOffset? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(applyPasswordHash);
        EnsureInbox();

        // The Applied subfolder is not scanned because the search stays in the top directory only.
        var candidate = Directory.EnumerateFiles(_inboxDirectory, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .Where(info => info.Length > 0 && info.Length <= 16 * 1024)
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .FirstOrDefault();
        if (candidate is null) return OfflinePasswordResetApplyResult.NotAttempted();

        OfflinePasswordResetDocument document;
        try
        {
            document = OfflinePasswordResetProtocol.Deserialize(File.ReadAllText(candidate.FullName));
        }
        catch (Exception ex)
        {
            return OfflinePasswordResetApplyResult.Fail("Şifre sıfırlama belgesi okunamadı: " + ex.Message, candidate.FullName);
        }

        var verification = OfflinePasswordResetProtocol.Verify(
            document,
            expectedProductCode,
            expectedAccountId,
            expectedAccountType,
            expectedUserName,
            expectedPurpose,
            expectedHashScheme,
            currentDeviceId,
            nowUtc ?? DateTimeOffset.UtcNow,
            publicKeyPem);
        if (!verification.Success)
        {
            return OfflinePasswordResetApplyResult.Fail(verification.Message, candidate.FullName);
        }

        // A ledger read error fails the attempt rather than risk applying a document twice.
        try
        {
            if (_ledger.IsConsumed(document.DocumentId))
            {
                return OfflinePasswordResetApplyResult.Fail("Bu şifre sıfırlama belgesi daha önce uygulanmış. Yeni belge isteyin.", candidate.FullName);
            }
        }
        catch (Exception ex)
        {
            return OfflinePasswordResetApplyResult.Fail(ex.Message, candidate.FullName);
        }

        try
        {
            // The callback receives only the signed hash, never a plain password.
            applyPasswordHash(document.PasswordHash);
        }
        catch (Exception ex)
        {
            return OfflinePasswordResetApplyResult.Fail("Şifre sıfırlama belgesi uygulanamadı: " + ex.Message, candidate.FullName);
        }

        // Consumption is recorded only after the hash was stored; archiving failures are swallowed
        // inside ArchiveConsumedDocument.
        _ledger.MarkConsumed(document.DocumentId, document.LicenseId, document.DeviceHash);
        ArchiveConsumedDocument(candidate.FullName, document.DocumentId);
        return OfflinePasswordResetApplyResult.Ok(document.DocumentId, candidate.FullName);
    }

    private void ArchiveConsumedDocument(string path, string documentId)
    {
        try
        {
            Directory.CreateDirectory(_appliedDirectory);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var target = Path.Combine(_appliedDirectory, stamp + "_" + documentId + ".json");
            // Overwrite handles two archives of the same document in the same second.
            File.Move(path, target, overwrite: true);
        }
        catch
        {
            // Sifre artik yerelde kaydedildi. Tuketim defteri target-bound replay'e karsi korur;
            // dosya arsiv basarisizligi uygulanmis sifreyi geri almaz.
        }
    }
}
