using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRo.UpdateClient;

/// <summary>
/// Staging and install start of a verified update. Each download gets its own operation folder
/// (root/role/operationId) with the package, the request it was staged for and a status file; a
/// package is kept only when its SHA-256 equals the one in the verified answer.
/// </summary>
public sealed class VerifiedUpdateWorkflow
{
    public const string StatusSchema = "RalroRo.VerifiedUpdateStatus/1";
    public const string ReadyToInstallState = "ReadyToInstall";
    private const string RequestFileName = "request.json";
    private const string StatusFileName = "status.json";
    private const string LogFileName = "update.log";
    private const string PlanFileName = "install-plan.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly string _root;
    private readonly HttpClient _http;
    private readonly string _coordinatorPath;

    public VerifiedUpdateWorkflow()
        : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalroRo", "Updates"),
            SharedHttp,
            Path.Combine(AppContext.BaseDirectory, "Updater", "RalroRo.UpdateCoordinator.exe"))
    {
    }

    /// <summary>
    /// Operation folders go under root; the package is fetched with http and installed by the
    /// coordinator executable at coordinatorPath.
    /// </summary>
    public VerifiedUpdateWorkflow(string root, HttpClient http, string coordinatorPath)
    {
        _root = root;
        _http = http;
        _coordinatorPath = coordinatorPath;
    }

    public async Task<VerifiedUpdateStageResult> StageAsync(
        VerifiedUpdateRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        IProgress<UpdateTransferProgress>? transferProgress = null)
    {
        if (!TryCheckRequest(request, out var failure))
        {
            return new VerifiedUpdateStageResult { Success = false, State = "Rejected", Message = failure };
        }

        var operationId = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(_root, SafeName(request.ProductRole), operationId);
        Directory.CreateDirectory(folder);
        var statusPath = Path.Combine(folder, StatusFileName);
        var logPath = Path.Combine(folder, LogFileName);
        var packagePath = Path.Combine(folder, request.PackageFileName.Trim());
        var partPath = packagePath + ".part";
        await WriteStatusAsync(statusPath, request, operationId, "Connecting", "İndirme başlıyor.", cancellationToken).ConfigureAwait(false);
        progress?.Report("Güncelleme sunucusuna bağlanılıyor…");
        transferProgress?.Report(new UpdateTransferProgress("Connecting", 0, null));
        string actualHash;
        try
        {
            using var response = await _http.GetAsync(request.DownloadUrl.Trim(), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    received += read;
                    transferProgress?.Report(new UpdateTransferProgress("Downloading", received, total));
                }

                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                actualHash = ToHex(sha.Hash!);
                transferProgress?.Report(new UpdateTransferProgress("Verifying", received, total));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            TryDelete(partPath);
            var message = DescribeInstallStartFailure(ex);
            await WriteStatusAsync(statusPath, request, operationId, "Failed", message, CancellationToken.None, completed: true).ConfigureAwait(false);
            await AppendLogAsync(logPath, "İndirme başarısız: " + ex.Message).ConfigureAwait(false);
            return Result(false, "Failed", operationId, message, string.Empty, folder);
        }

        progress?.Report("İndirme doğrulanıyor…");
        // A package whose hash differs from the verified answer is deleted at once and never
        // offered for install.
        if (!string.Equals(actualHash, request.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(partPath);
            const string mismatch = "İndirilen paketin SHA-256 özeti yayın bilgisiyle eşleşmiyor; paket silindi.";
            await WriteStatusAsync(statusPath, request, operationId, "Failed", mismatch, CancellationToken.None, completed: true).ConfigureAwait(false);
            await AppendLogAsync(logPath, "SHA-256 uyuşmazlığı: beklenen " + request.Sha256.Trim() + ", gelen " + actualHash).ConfigureAwait(false);
            return Result(false, "Failed", operationId, mismatch, string.Empty, folder);
        }

        TryDelete(packagePath);
        File.Move(partPath, packagePath);
        File.WriteAllText(Path.Combine(folder, RequestFileName), JsonSerializer.Serialize(request, JsonOptions));
        await WriteStatusAsync(statusPath, request, operationId, ReadyToInstallState, "İndirme hazır.", CancellationToken.None).ConfigureAwait(false);
        await AppendLogAsync(logPath, "Hazırlandı: " + request.PackageFileName + " " + request.LatestVersion + " sha256=" + actualHash).ConfigureAwait(false);
        progress?.Report("İndirme hazır.");
        return Result(true, ReadyToInstallState, operationId, "İndirme hazır. Ne zaman yüklemek istersiniz?", packagePath, folder);
    }

    /// <summary>
    /// Returns the newest staged package for the same release that still exists and still has the
    /// verified hash, or null when there is none.
    /// </summary>
    public async Task<VerifiedUpdateStageResult?> FindPreparedAsync(VerifiedUpdateRequest request, CancellationToken cancellationToken = default)
    {
        var roleFolder = Path.Combine(_root, SafeName(request.ProductRole));
        if (!Directory.Exists(roleFolder))
        {
            return null;
        }

        foreach (var folder in new DirectoryInfo(roleFolder).GetDirectories().OrderByDescending(x => x.LastWriteTimeUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = await ReadStatusAsync(Path.Combine(folder.FullName, StatusFileName), cancellationToken).ConfigureAwait(false);
            if (status?.State != ReadyToInstallState || !SamePreparedRelease(ReadRequest(folder.FullName), request))
            {
                continue;
            }

            var packagePath = Path.Combine(folder.FullName, request.PackageFileName.Trim());
            if (File.Exists(packagePath) && string.Equals(HashFile(packagePath), request.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return Result(true, ReadyToInstallState, folder.Name, "İndirme hazır.", packagePath, folder.FullName);
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the staged package once more and hands it to the update coordinator, which replaces
    /// the program and restarts it; CoordinatorStarted tells the caller to close.
    /// </summary>
    public async Task<VerifiedUpdateStageResult> InstallAsync(VerifiedUpdateRequest request, string operationId, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(_root, SafeName(request.ProductRole), SafeName(operationId));
        var statusPath = Path.Combine(folder, StatusFileName);
        var packagePath = Path.Combine(folder, request.PackageFileName.Trim());
        if (!SamePreparedRelease(ReadRequest(folder), request) || !File.Exists(packagePath))
        {
            return Result(false, "Rejected", operationId, "Hazırlanan paket bu yayına ait değil veya bulunamadı. Yeniden indirin.", string.Empty, folder);
        }

        progress?.Report("Paket yeniden doğrulanıyor…");
        if (!string.Equals(HashFile(packagePath), request.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(packagePath);
            const string changed = "Hazırlanan paket değişmiş; SHA-256 eşleşmiyor. Paket silindi, yeniden indirin.";
            await WriteStatusAsync(statusPath, request, operationId, "Failed", changed, cancellationToken, completed: true).ConfigureAwait(false);
            return Result(false, "Failed", operationId, changed, string.Empty, folder);
        }

        if (!File.Exists(_coordinatorPath))
        {
            return Result(false, ReadyToInstallState, operationId, "Güncelleme koordinatörü kurulu değil.", packagePath, folder);
        }

        var planPath = Path.Combine(folder, PlanFileName);
        var plan = new
        {
            operationId,
            request.ProductRole,
            request.LatestVersion,
            PackagePath = packagePath,
            request.Sha256,
            request.InstallerSystemComponent,
            request.ProtectedRelativePaths,
            request.InstallRootPath,
            BackupPath = Path.Combine(folder, "backup"),
            StatusPath = statusPath,
            LogPath = Path.Combine(folder, LogFileName),
            request.VersionExecutablePath,
            request.RestartExecutablePath,
            request.RestartProcessName,
            request.HealthUrls
        };
        File.WriteAllText(planPath, JsonSerializer.Serialize(plan, JsonOptions));
        await WriteStatusAsync(statusPath, request, operationId, "Installing", "Kurulum koordinatöre devredildi.", cancellationToken).ConfigureAwait(false);
        progress?.Report("Kurulum başlatılıyor…");
        Process.Start(new ProcessStartInfo(_coordinatorPath, "--plan \"" + planPath + "\"") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_coordinatorPath) ?? folder });
        await AppendLogAsync(plan.LogPath, "Koordinatör başlatıldı: " + planPath).ConfigureAwait(false);
        return new VerifiedUpdateStageResult
        {
            Success = true,
            CoordinatorStarted = true,
            State = "Installing",
            OperationId = operationId,
            Message = "Kurulum başladı. Program kapanacak ve kurulum bitince yeniden açılacak.",
            PackagePath = packagePath,
            BackupPath = plan.BackupPath,
            StatusPath = statusPath,
            LogPath = plan.LogPath
        };
    }

    public async Task<VerifiedUpdateStatus?> ReadStatusAsync(string statusPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(statusPath) || !File.Exists(statusPath))
        {
            return null;
        }

        try
        {
            using var stream = new FileStream(statusPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return await JsonSerializer.DeserializeAsync<VerifiedUpdateStatus>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // A status file the coordinator is still writing, or a damaged one, reads as unknown.
            return null;
        }
    }

    public Task<VerifiedUpdateStatus?> ReadStatusByOperationIdAsync(string operationId, CancellationToken cancellationToken = default)
    {
        var id = SafeName(operationId);
        var path = Directory.Exists(_root)
            ? Directory.EnumerateDirectories(_root).Select(role => Path.Combine(role, id, StatusFileName)).FirstOrDefault(File.Exists)
            : null;
        return path is null ? Task.FromResult<VerifiedUpdateStatus?>(null) : ReadStatusAsync(path, cancellationToken);
    }

    public Task<VerifiedUpdateStatus?> ReadLatestStatusAsync(string productRole, CancellationToken cancellationToken = default)
    {
        var roleFolder = Path.Combine(_root, SafeName(productRole));
        var latest = Directory.Exists(roleFolder)
            ? new DirectoryInfo(roleFolder).GetFiles(StatusFileName, SearchOption.AllDirectories).OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault()
            : null;
        return latest is null ? Task.FromResult<VerifiedUpdateStatus?>(null) : ReadStatusAsync(latest.FullName, cancellationToken);
    }

    public static string DescribeInstallStartFailure(Exception ex) => ex switch
    {
        Win32Exception { NativeErrorCode: 1223 } => "Yönetici onayı verilmediği için kurulum başlatılmadı.",
        Win32Exception win32 => "Kurulum başlatılamadı: " + win32.Message,
        HttpRequestException => "Güncelleme sunucusuna ulaşılamadı. Bağlantınızı kontrol edip yeniden deneyin.",
        OperationCanceledException => "Güncelleme işlemi zaman aşımına uğradı veya iptal edildi.",
        UnauthorizedAccessException or IOException => "Güncelleme dosyaları yazılamadı: " + ex.Message,
        JsonException => "Güncelleme sunucusunun yanıtı okunamadı.",
        InvalidOperationException => ex.Message,
        _ => "Güncelleme işlemi tamamlanamadı: " + ex.Message
    };

    /// <summary>
    /// A staged package serves a request only when every field that names the release matches;
    /// the hash is compared ignoring case.
    /// </summary>
    public static bool SamePreparedRelease(VerifiedUpdateRequest? saved, VerifiedUpdateRequest request)
        => saved is not null
           && request is not null
           && Same(saved.ProductRole, request.ProductRole)
           && Same(saved.DeploymentMode, request.DeploymentMode)
           && Same(saved.UsageType, request.UsageType)
           && Same(saved.LicenseScope, request.LicenseScope)
           && string.Equals(saved.LatestVersion?.Trim(), request.LatestVersion?.Trim(), StringComparison.Ordinal)
           && string.Equals(saved.DownloadUrl?.Trim(), request.DownloadUrl?.Trim(), StringComparison.Ordinal)
           && string.Equals(saved.PackageFileName?.Trim(), request.PackageFileName?.Trim(), StringComparison.Ordinal)
           && Same(saved.Sha256, request.Sha256);

    private static bool TryCheckRequest(VerifiedUpdateRequest request, out string failure)
    {
        if (request is null)
        {
            failure = "Güncelleme isteği boş.";
            return false;
        }

        if (!UpdatePackageContract.TryValidate(request.ProductRole, request.DeploymentMode, request.UsageType, request.LicenseScope, request.PackageFileName, request.DownloadUrl, out failure))
        {
            return false;
        }

        var sha = (request.Sha256 ?? string.Empty).Trim();
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            failure = "Yayın bilgisi geçerli bir SHA-256 özeti içermiyor.";
            return false;
        }

        if (!Version.TryParse(request.LatestVersion, out _))
        {
            failure = "Yayın sürümü okunamadı.";
            return false;
        }

        return true;
    }

    private static VerifiedUpdateRequest? ReadRequest(string folder)
    {
        var path = Path.Combine(folder, RequestFileName);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<VerifiedUpdateRequest>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task WriteStatusAsync(string statusPath, VerifiedUpdateRequest request, string operationId, string state, string message, CancellationToken cancellationToken, bool completed = false)
    {
        var status = new VerifiedUpdateStatus
        {
            Schema = StatusSchema,
            OperationId = operationId,
            ProductRole = request.ProductRole,
            TargetVersion = request.LatestVersion,
            State = state,
            Message = message,
            Completed = completed,
            Success = false,
            UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O")
        };
        // Written beside the target and then moved over it, so a reader never sees half a file.
        var temp = statusPath + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, status, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        TryDelete(statusPath);
        File.Move(temp, statusPath);
    }

    private static Task AppendLogAsync(string logPath, string line)
    {
        File.AppendAllText(logPath, DateTimeOffset.UtcNow.ToString("O") + " " + line + Environment.NewLine);
        return Task.CompletedTask;
    }

    private static VerifiedUpdateStageResult Result(bool success, string state, string operationId, string message, string packagePath, string folder) => new()
    {
        Success = success,
        State = state,
        OperationId = operationId,
        Message = message,
        PackagePath = packagePath,
        StatusPath = Path.Combine(folder, StatusFileName),
        LogPath = Path.Combine(folder, LogFileName)
    };

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(stream));
    }

    private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();

    private static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Role and operation id become folder names, so path characters in them are replaced.
    /// </summary>
    private static string SafeName(string? value)
    {
        var name = (value ?? string.Empty).Trim();
        foreach (var ch in Path.GetInvalidFileNameChars().Concat(new[] { '.', '/', '\\' }))
        {
            name = name.Replace(ch, '_');
        }

        return name.Length == 0 ? "_" : name;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
            // A file still held open is left for the next run; the status already tells the outcome.
        }
    }
}
