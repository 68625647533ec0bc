/*
 * Imports a license file for a product role. It reads and deserializes the source and runs the
 * caller's validator. Then, under a lock keyed by the target path, it atomically writes the
 * license and a fresh state document and re-reads both to verify them. Before writing, it captures
 * the target, its `.bak` and `.ok` companions, and the state file, and restores and re-checks them
 * if any write, hook or verification step throws. Each outcome is appended to a per-role log, and
 * every transaction failure reports the same generic message to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRo.Licensing.Core;

public sealed class LicenseImportPipeline<TLicense>
{
    /// <summary>
    /// A static field of a generic class exists once per closed `TLicense` type. Gates are keyed by
    /// full target path, ignoring case, and are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CommitGates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly OfflineActivationPaths _paths;
    /// <summary>
    /// Optional callback run at named stages inside the write step. An exception from it is handled
    /// exactly like a failed write and triggers rollback.
    /// </summary>
    private readonly Func<LicenseImportTransactionStage, CancellationToken, ValueTask>? _transactionHook;

    public LicenseImportPipeline(OfflineActivationPaths? paths = null)
        : this(paths, null)
    {
    }

    internal LicenseImportPipeline(
        OfflineActivationPaths? paths,
        Func<LicenseImportTransactionStage, CancellationToken, ValueTask>? transactionHook)
    {
        _paths = paths ?? new OfflineActivationPaths(null, null);
        _transactionHook = transactionHook;
    }

    /// <summary>
    /// Failures in the pre-checks, or in reading, parsing or validating the source, return a `Fail`
    /// result before any target file is touched. Only a validated license reaches the locked write,
    /// verify and rollback section.
    /// </summary>
    public async Task<LicenseImportResult<TLicense>> ImportAsync(
        string sourcePath,
        string productRole,
        Func<TLicense, LicenseImportValidationResult> validate,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return LicenseImportResult<TLicense>.Fail("İçe aktarılacak lisans dosya yolu gerekli.", sourcePath);
        }

        if (!File.Exists(sourcePath))
        {
            return LicenseImportResult<TLicense>.Fail("Seçilen lisans dosyası bulunamadı.", sourcePath);
        }

        string targetPath = _paths.LicenseFile(productRole);
        string statePath = _paths.StateFile(productRole);
        // The null-forgiving operator assumes both paths have a parent directory;
        // `GetDirectoryName` returns null for a root path.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);

        TLicense? license = default;
        LicenseImportValidationResult validation;
        byte[] licenseBytes;
        try
        {
            // Only this early check yields the "import_cancelled" code. Cancellation observed
            // later surfaces as an ordinary failure with the default code.
            if (cancellationToken.IsCancellationRequested)
            {
                return LicenseImportResult<TLicense>.Fail("Lisans içe aktarma işlemi iptal edildi.", sourcePath, default(TLicense)!, "import_cancelled");
            }

            licenseBytes = await File.ReadAllBytesAsync(sourcePath, cancellationToken).ConfigureAwait(false);
            // A JSON literal `null` deserializes to a null license and becomes a validation
            // failure. Malformed JSON throws and goes to the catch below.
            license = JsonSerializer.Deserialize<TLicense>(licenseBytes, JsonOptions);
            validation = license is null ? LicenseImportValidationResult.Fail("Lisans JSON okunamadı.") : validate(license);
        }
        catch (Exception ex)
        {
            return await FailAndLogAsync(productRole, sourcePath, ex, default, cancellationToken).ConfigureAwait(false);
        }

        if (!validation.Success)
        {
            // `CancellationToken.None` ensures the rejection is still logged when the caller's
            // token is already cancelled.
            await AppendAuditLogAsync(productRole, "rejected", sourcePath, validation.Message, CancellationToken.None).ConfigureAwait(false);
            return LicenseImportResult<TLicense>.Fail(validation.Message, sourcePath, license);
        }

        Exception? rollbackOrVerificationFailure = null;
        // Normalizing with `GetFullPath` makes different spellings of the same target, such as
        // relative and absolute, share one gate.
        var gate = CommitGates.GetOrAdd(Path.GetFullPath(targetPath), static _ => new SemaphoreSlim(1, 1));
        // The wait itself cannot be cancelled. Cancellation is checked once the gate is held,
        // inside the try, so the finally always releases it.
        await gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // Starts empty so the outer catch can tell whether a failure happened before snapshots
            // were captured and there is nothing to restore.
            IReadOnlyList<LicenseImportFileSnapshot> snapshots = [];
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var now = DateTimeOffset.UtcNow;
                var state = new LicenseStateDocument
                {
                    ProductRole = productRole,
                    LastSuccessfulLocalValidationUtc = now,
                    LastSeenLocalTimeUtc = now,
                    LastImportSourcePath = sourcePath,
                    LastLicenseFilePath = targetPath,
                    LastImportStatus = "ImportedAndValidated",
                };
                // `.bak` is the backup that `File.Replace` produces in `WriteBytesAtomicAsync`.
                // `.ok` is not written here, but capturing it means a rollback also returns it to
                // its earlier state.
                var snapshotPaths = new[]
                {
                    targetPath,
                    targetPath + ".bak",
                    targetPath + ".ok",
                    statePath,
                };
                snapshots = await CaptureSnapshotsAsync(snapshotPaths, CancellationToken.None).ConfigureAwait(false);
                byte[] stateBytes;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The state is serialized before any write, so a serialization failure leaves
                    // every file untouched.
                    stateBytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
                    // The license is written before the state. If the state write fails, the
                    // license and its `.bak` have already changed, which is why all four snapshots
                    // are restored.
                    await WriteBytesAtomicAsync(targetPath, licenseBytes, CancellationToken.None).ConfigureAwait(false);
                    await WriteBytesAtomicAsync(statePath, stateBytes, CancellationToken.None).ConfigureAwait(false);
                    // Both hook stages run only after both files are in place, so a throwing hook
                    // always exercises a full rollback.
                    await InvokeTransactionHookAsync(LicenseImportTransactionStage.AfterTempFilesBeforeMove, CancellationToken.None).ConfigureAwait(false);
                    await InvokeTransactionHookAsync(LicenseImportTransactionStage.AfterCommitBeforeVerification, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception transactionException)
                {
                    try
                    {
                        await RestoreAndVerifySnapshotsAsync(snapshots, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackOrVerificationFailure = rollbackException;
                        try
                        {
                            // This result is discarded and only the logging matters. Its message
                            // is the same as `SafeTransactionFailureMessage`, so callers see
                            // identical text whether or not rollback succeeded.
                            await FailAndLogAsync(productRole, sourcePath, transactionException, license, cancellationToken).ConfigureAwait(false);
                        }
                        catch
                        {
                        }

                        return LicenseImportResult<TLicense>.Fail(SafeTransactionFailureMessage, sourcePath, license);
                    }

                    return await FailAndLogAsync(productRole, sourcePath, transactionException, license, cancellationToken).ConfigureAwait(false);
                }

                try
                {
                    // Unlike the write step, verification honours the caller's token, so
                    // cancellation at this point rolls back an already completed write.
                    await VerifyCommittedPairAsync(targetPath, statePath, licenseBytes, stateBytes, productRole, validate, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception verificationException)
                {
                    try
                    {
                        await RestoreAndVerifySnapshotsAsync(snapshots, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackOrVerificationFailure = rollbackException;
                        try
                        {
                            await FailAndLogAsync(productRole, sourcePath, verificationException, license, cancellationToken).ConfigureAwait(false);
                        }
                        catch
                        {
                        }

                        return LicenseImportResult<TLicense>.Fail(SafeTransactionFailureMessage, sourcePath, license);
                    }

                    return await FailAndLogAsync(productRole, sourcePath, verificationException, license, cancellationToken).ConfigureAwait(false);
                }

                // An empty validator message is replaced by a default success text. For example,
                // `Ok("")` produces the pipeline's own wording.
                var message = validation.Message.Length == 0 ? "Lisans içe aktarıldı ve doğrulandı." : validation.Message;
                await AppendAuditLogAsync(productRole, "accepted", sourcePath, message, CancellationToken.None).ConfigureAwait(false);
                // The null-forgiving operator holds because a null license would have failed
                // validation and returned earlier.
                return LicenseImportResult<TLicense>.Ok(license!, targetPath, statePath, sourcePath, message);
            }
            catch (Exception transactionSetupException)
            {
                // `snapshots` is still empty when the failure came from the cancellation check at
                // the top of the try or from capture itself. In that case no file was written and
                // no restore is attempted.
                if (snapshots.Count > 0)
                {
                    try
                    {
                        await RestoreAndVerifySnapshotsAsync(snapshots, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackOrVerificationFailure = rollbackException;
                        try
                        {
                            await FailAndLogAsync(productRole, sourcePath, transactionSetupException, license, cancellationToken).ConfigureAwait(false);
                        }
                        catch
                        {
                        }

                        return LicenseImportResult<TLicense>.Fail(SafeTransactionFailureMessage, sourcePath, license);
                    }
                }

                return await FailAndLogAsync(productRole, sourcePath, transactionSetupException, license, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            try
            {
                // Runs on every return path from the locked section, so the next import waiting on
                // the same target can proceed.
                gate.Release();
            }
            catch (Exception releaseException)
            {
                rollbackOrVerificationFailure ??= releaseException;
                try
                {
                    await FailAndLogAsync(productRole, sourcePath, releaseException, license, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }
    }

    private ValueTask InvokeTransactionHookAsync(LicenseImportTransactionStage stage, CancellationToken cancellationToken)
        => _transactionHook?.Invoke(stage, cancellationToken) ?? ValueTask.CompletedTask;

    private const string SafeTransactionFailureMessage = "Lisans güvenli biçimde kaydedilemedi; önceki lisans durumu korundu.";

    /// <summary>
    /// Re-reads both files and requires byte equality with what was written. It then re-runs the
    /// caller's validator on the re-parsed license and checks three state fields. Any mismatch
    /// throws, and exceptions from deserialization or the validator also propagate to the caller's
    /// rollback handling.
    /// </summary>
    private static async Task VerifyCommittedPairAsync(
        string target,
        string statePath,
        byte[] expectedLicenseBytes,
        byte[] expectedStateBytes,
        string expectedProductRole,
        Func<TLicense, LicenseImportValidationResult> validate,
        CancellationToken cancellationToken)
    {
        var actualLicenseBytes = await File.ReadAllBytesAsync(target, cancellationToken).ConfigureAwait(false);
        var actualStateBytes = await File.ReadAllBytesAsync(statePath, cancellationToken).ConfigureAwait(false);
        if (!actualLicenseBytes.AsSpan().SequenceEqual(expectedLicenseBytes) || !actualStateBytes.AsSpan().SequenceEqual(expectedStateBytes))
        {
            throw new IOException("Commit sonrası lisans/state byte doğrulaması başarısız.");
        }

        // If the stored bytes parse to null, that null is passed to the validator as it stands.
        var license = JsonSerializer.Deserialize<TLicense>(actualLicenseBytes, JsonOptions);
        if (!validate(license!).Success)
        {
            throw new InvalidDataException("Commit sonrası lisans doğrulaması başarısız.");
        }

        var state = JsonSerializer.Deserialize<LicenseStateDocument>(actualStateBytes, JsonOptions);
        // The path comparison ignores case, while the role and status comparisons are exact.
        if (state is null
            || !string.Equals(state.ProductRole, expectedProductRole, StringComparison.Ordinal)
            || !string.Equals(state.LastLicenseFilePath, target, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(state.LastImportStatus, "ImportedAndValidated", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Commit sonrası lisans state doğrulaması başarısız.");
        }
    }

    /// <summary>
    /// Reads the current bytes of each distinct path, ignoring case, and records null for paths
    /// with no file. The result is what the rollback restores.
    /// </summary>
    private static async Task<IReadOnlyList<LicenseImportFileSnapshot>> CaptureSnapshotsAsync(
        IEnumerable<string> paths,
        CancellationToken cancellationToken)
    {
        var snapshots = new List<LicenseImportFileSnapshot>();
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            snapshots.Add(new LicenseImportFileSnapshot(
                path,
                File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false) : null));
        }

        return snapshots;
    }

    /// <summary>
    /// Works in two passes. The first restores every snapshot, deleting files that did not exist
    /// before. The second checks every path against its snapshot and throws on the first leftover,
    /// missing or differing file. It uses the backup-free writer so restoring the target does not
    /// overwrite the `.bak` file that is itself being restored.
    /// </summary>
    private static async Task RestoreAndVerifySnapshotsAsync(
        IReadOnlyList<LicenseImportFileSnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        foreach (var snapshot in snapshots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (snapshot.Content is null)
            {
                if (File.Exists(snapshot.Path))
                {
                    File.Delete(snapshot.Path);
                }
                continue;
            }

            await WriteBytesAtomicWithoutBackupAsync(snapshot.Path, snapshot.Content, cancellationToken).ConfigureAwait(false);
        }

        foreach (var snapshot in snapshots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (snapshot.Content is null)
            {
                if (File.Exists(snapshot.Path))
                {
                    throw new IOException("Rollback sonrasında yeni dosya kaldı: " + snapshot.Path);
                }
                continue;
            }

            if (!File.Exists(snapshot.Path))
            {
                throw new IOException("Rollback sonrasında eski dosya bulunamadı: " + snapshot.Path);
            }

            var actual = await File.ReadAllBytesAsync(snapshot.Path, cancellationToken).ConfigureAwait(false);
            if (!actual.AsSpan().SequenceEqual(snapshot.Content))
            {
                throw new IOException("Rollback sonrasında eski dosya içeriği eşleşmedi: " + snapshot.Path);
            }
        }
    }

    /// <summary>
    /// Exception details go to the technical log and a generic line goes to the audit log. The
    /// returned message never includes exception text.
    /// </summary>
    private async Task<LicenseImportResult<TLicense>> FailAndLogAsync(string productRole, string sourcePath, Exception exception, TLicense? license, CancellationToken cancellationToken)
    {
        var message = "Lisans güvenli biçimde kaydedilemedi; önceki lisans durumu korundu.";
        // Runs before the audit append, which creates the log directory. On a role's first failure
        // the technical line is therefore skipped while the audit line is still written.
        await AppendTechnicalLogIfAvailableAsync(productRole, "failed", sourcePath, exception, CancellationToken.None).ConfigureAwait(false);
        await AppendAuditLogAsync(productRole, "failed", sourcePath, message, CancellationToken.None).ConfigureAwait(false);
        return LicenseImportResult<TLicense>.Fail(message, sourcePath, license);
    }

    /// <summary>
    /// Any error is swallowed so logging never changes the import outcome. Each line is
    /// tab-separated: round-trip UTC timestamp, status, source path and flattened message. The
    /// source path is not flattened.
    /// </summary>
    private async Task AppendAuditLogAsync(string productRole, string status, string sourcePath, string message, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(_paths.ProductLogs(productRole));
            var file = Path.Combine(_paths.ProductLogs(productRole), "license-import.log");
            var line = $"{DateTimeOffset.UtcNow:O}\t{status}\t{sourcePath}\t{OneLine(message)}{Environment.NewLine}";
            await File.AppendAllTextAsync(file, line, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the exception only when the role's log directory already exists, and never creates
    /// it.
    /// </summary>
    private Task AppendTechnicalLogIfAvailableAsync(string productRole, string status, string sourcePath, Exception exception, CancellationToken cancellationToken)
        => Directory.Exists(_paths.ProductLogs(productRole))
            ? AppendTechnicalLogAsync(productRole, status, sourcePath, exception, cancellationToken)
            : Task.CompletedTask;

    private async Task AppendTechnicalLogAsync(string productRole, string status, string sourcePath, Exception exception, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(_paths.ProductLogs(productRole));
            var file = Path.Combine(_paths.ProductLogs(productRole), "license-import.log");
            // Writes to the same file as the audit log, with the full `exception.ToString()`
            // flattened onto one line.
            var line = $"{DateTimeOffset.UtcNow:O}\t{status}\t{sourcePath}\t{OneLine(exception.ToString())}{Environment.NewLine}";
            await File.AppendAllTextAsync(file, line, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns CR, LF and tab into spaces and trims, so each entry stays one tab-separated line. For
    /// example, "a\r\nb\t" becomes "a  b".
    /// </summary>
    private static string OneLine(string? value) => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();

    /// <summary>
    /// Writes to a uniquely named temp file with write-through and a disk flush, then swaps it in.
    /// An existing target is replaced with its previous content moved to `.bak`. A new target is
    /// moved into place and throws if a file appeared there meanwhile.
    /// </summary>
    private static async Task WriteBytesAtomicAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var backup = path + ".bak";
        try
        {
            // `CreateNew` makes creation fail rather than reuse an existing file, and the GUID
            // suffix makes such a clash unlikely.
            using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(path))
            {
                File.Replace(temp, path, backup, ignoreMetadataErrors: true);
                return;
            }

            File.Move(temp, path, overwrite: false);
        }
        finally
        {
            // After a successful swap the temp file no longer exists. This only removes it when
            // writing or swapping threw.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Rollback counterpart of `WriteBytesAtomicAsync`. It overwrites the path directly without
    /// producing a `.bak`, and its temp files use a distinct `.rollback.tmp` suffix.
    /// </summary>
    private static async Task WriteBytesAtomicWithoutBackupAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".rollback.tmp";
        try
        {
            using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
