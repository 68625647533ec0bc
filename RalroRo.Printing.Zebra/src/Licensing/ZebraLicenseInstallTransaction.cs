/*
 * Installs an already accepted license into both the legacy store and the central store, so that
 * either both writes land or both stores go back to how they were. A single process-wide semaphore
 * runs one install at a time. Each install checks the license, snapshots both stores, then writes
 * and re-verifies the legacy copy, then writes and re-verifies the central copy through the
 * bridge. On any failure both snapshots are restored and checked byte for byte. The outcome is
 * logged to license-technical.log under the legacy root, and a wrapping exception is thrown.
 */
using System.Text;
using System.Text.Json;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>Kabul edilmis lisansin legacy ve merkezi kopyalarini tek transaction halinde yazar.</summary>
public static class ZebraLicenseInstallTransaction
{
    /// <summary>
    /// It has one permit and is static, so every caller in the process shares it. This stops one
    /// install's snapshots or rollback from capturing another install's half-written files.
    /// </summary>
    private static readonly SemaphoreSlim InstallGate = new(1, 1);

    public static async Task InstallAsync(
        LicenseStorageService legacyStorage,
        LicenseVerifier verifier,
        MachineFingerprintService fingerprintService,
        LicenseFile license,
        string requestId = "",
        string requestProof = "",
        CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait throws before any permit is held and
        // Release is never called for it.
        await InstallGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await InstallCoreAsync(
                legacyStorage,
                verifier,
                fingerprintService,
                license,
                requestId,
                requestProof,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            InstallGate.Release();
        }
    }

    private static async Task InstallCoreAsync(
        LicenseStorageService legacyStorage,
        LicenseVerifier verifier,
        MachineFingerprintService fingerprintService,
        LicenseFile license,
        string requestId,
        string requestProof,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(legacyStorage);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(fingerprintService);
        ArgumentNullException.ThrowIfNull(license);
        // The license is checked before any snapshot or write, so a rejected license throws
        // without touching either store and without a log entry.
        if (!verifier.Verify(license).Success)
            throw new InvalidDataException("Lisans transaction oncesi dogrulanamadi.");

        // These snapshots are the rollback targets. They are taken outside the try, so a failure
        // while capturing them propagates as is, with no rollback.
        var legacySnapshot = await legacyStorage.CaptureSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var centralStorage = ZebraMerkeziLisansBridge.CreateStorage(fingerprintService);
        var centralSnapshot = await centralStorage.CaptureSnapshotAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The legacy copy is written and verified before the central write, so a legacy copy
            // that fails reload checks never reaches the central store.
            await legacyStorage.SaveAsync(license, cancellationToken, false).ConfigureAwait(false);
            await VerifyLegacyCommitAsync(legacyStorage, verifier, license, cancellationToken).ConfigureAwait(false);
            await ZebraMerkeziLisansBridge.SaveLegacyLicenseAsCentralAsync(
                license,
                fingerprintService,
                requestId,
                requestProof,
                cancellationToken).ConfigureAwait(false);
            await VerifyCentralCommitAsync(
                legacyStorage,
                verifier,
                fingerprintService,
                centralStorage,
                license,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception operationError)
        {
            // Errors are collected rather than thrown, so the central restore is still attempted
            // when the legacy restore fails.
            var rollbackErrors = new List<Exception>();
            try
            {
                // CancellationToken.None lets the rollback run even when the original failure was
                // the caller's cancellation.
                await legacyStorage.RestoreSnapshotAsync(legacySnapshot, CancellationToken.None).ConfigureAwait(false);
                var restoredLegacy = await legacyStorage.CaptureSnapshotAsync(CancellationToken.None).ConfigureAwait(false);
                // The store is re-captured after restoring, and its bytes are compared with the
                // original snapshot, so the rollback is checked rather than assumed.
                if (!LegacySnapshotsEqual(legacySnapshot, restoredLegacy))
                    throw new IOException("Yazdırma lisans rollback byte dogrulamasi basarisiz.");
            }
            catch (Exception error)
            {
                rollbackErrors.Add(error);
            }

            try
            {
                await centralStorage.RestoreSnapshotAsync(centralSnapshot, CancellationToken.None).ConfigureAwait(false);
                var restoredCentral = await centralStorage.CaptureSnapshotAsync(CancellationToken.None).ConfigureAwait(false);
                if (!CentralSnapshotsEqual(centralSnapshot, restoredCentral))
                    throw new IOException("Merkezi lisans rollback byte dogrulamasi basarisiz.");
            }
            catch (Exception error)
            {
                rollbackErrors.Add(error);
            }

            // The original error comes first in the aggregate, followed by each rollback error in
            // order, legacy before central.
            if (rollbackErrors.Count > 0)
            {
                var aggregate = new AggregateException(
                    "Lisans transaction basarisiz oldu ve onceki durum tamamen geri yuklenemedi.",
                    new[] { operationError }.Concat(rollbackErrors));
                AppendTechnicalError(legacyStorage.Root, "INSTALL_ROLLBACK_FAILED", aggregate);
                throw aggregate;
            }

            // Both restores matched their snapshots. The original error is logged and wrapped,
            // which tells callers the previous license state is intact.
            AppendTechnicalError(legacyStorage.Root, "INSTALL_ROLLED_BACK", operationError);
            throw new InvalidOperationException(
                "Lisans guvenli bicimde kaydedilemedi; onceki lisans durumu korundu.",
                operationError);
        }
    }

    /// <summary>
    /// Appends one line to license-technical.log, creating the folder if needed. The line holds a
    /// UTC round-trip ("O") timestamp, the operation tag in brackets, and the exception's ToString
    /// text, which includes inner exceptions. It is written as UTF-8 without a BOM.
    /// </summary>
    public static void AppendTechnicalError(string licenseRoot, string operation, Exception error)
    {
        // Every failure here is swallowed, so a logging problem can never replace the exception
        // the caller is about to throw.
        try
        {
            Directory.CreateDirectory(licenseRoot);
            string path = Path.Combine(licenseRoot, "license-technical.log");
            string line = $"{DateTimeOffset.UtcNow:O} [{operation}] {error}{Environment.NewLine}";
            File.AppendAllText(path, line, new UTF8Encoding(false));
        }
        catch
        {
            // Teknik tani log'u son guvenlik agi olarak calisir; islemi maskelemez.
        }
    }

    private static async Task VerifyLegacyCommitAsync(
        LicenseStorageService storage,
        LicenseVerifier verifier,
        LicenseFile expected,
        CancellationToken cancellationToken)
    {
        // The license is reloaded from storage rather than trusted from the save call. It must
        // pass the verifier and carry exactly the expected LicenseId (ordinal comparison).
        var committed = await storage.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (!verifier.Verify(committed).Success ||
            committed is null ||
            !string.Equals(committed.LicenseId, expected.LicenseId, StringComparison.Ordinal))
            throw new InvalidDataException("Yazdırma lisansi commit sonrasi dogrulanamadi.");

        // StatePath is used if that file exists; otherwise license-state.json under Root is tried.
        // One of the two must exist.
        string statePath = File.Exists(storage.StatePath)
            ? storage.StatePath
            : Path.Combine(storage.Root, "license-state.json");
        if (!File.Exists(statePath))
            throw new InvalidDataException("Yazdırma lisans state dosyasi commit sonrasi bulunamadi.");

        using var stream = new FileStream(
            statePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // The top-level "lastImportStatus" must be the exact string "ImportedAndValidated". A
        // non-string value makes GetString throw, which, like the exceptions here, triggers the
        // rollback in InstallCoreAsync.
        if (!document.RootElement.TryGetProperty("lastImportStatus", out var statusElement) ||
            !string.Equals(statusElement.GetString(), "ImportedAndValidated", StringComparison.Ordinal))
            throw new InvalidDataException("Yazdırma lisans state commit sonrasi dogrulanamadi.");
    }

    /// <summary>
    /// Passes only if the central license and state both load, both name the expected LicenseId,
    /// and the bridge's local evaluation of the installed result reports CanRun.
    /// </summary>
    private static async Task VerifyCentralCommitAsync(
        LicenseStorageService legacyStorage,
        LicenseVerifier verifier,
        MachineFingerprintService fingerprintService,
        RalroRo.MerkeziLisans.MerkeziLisansStorage centralStorage,
        LicenseFile expected,
        CancellationToken cancellationToken)
    {
        var document = await centralStorage.LoadLicenseAsync(cancellationToken).ConfigureAwait(false);
        var state = await centralStorage.LoadStateAsync(cancellationToken).ConfigureAwait(false);
        var result = await ZebraMerkeziLisansBridge.EvaluateLocalAsync(
            legacyStorage,
            verifier,
            fingerprintService,
            cancellationToken).ConfigureAwait(false);
        if (document is null ||
            state is null ||
            !result.CanRun ||
            !string.Equals(document.LicenseId, expected.LicenseId, StringComparison.Ordinal) ||
            !string.Equals(state.LastValidatedLicenseId, expected.LicenseId, StringComparison.Ordinal))
            throw new InvalidDataException("Merkezi lisans/state commit sonrasi dogrulanamadi.");
    }

    private static bool LegacySnapshotsEqual(
        LicenseStorageSnapshot left,
        LicenseStorageSnapshot right)
    {
        // A differing file count fails fast. For example, a file created by the failed install and
        // still present after restore gives right one more entry than left.
        if (left.Files.Count != right.Files.Count)
            return false;
        // Paths are keyed by full path, ignoring case. Two entries whose full paths differ only by
        // case make ToDictionary throw, and the caller's catch records that as a rollback error.
        var rightByPath = right.Files.ToDictionary(
            static file => Path.GetFullPath(file.Path),
            StringComparer.OrdinalIgnoreCase);
        foreach (var file in left.Files)
        {
            if (!rightByPath.TryGetValue(Path.GetFullPath(file.Path), out var other) ||
                !BytesEqual(file.Content, other.Content))
                return false;
        }
        return true;
    }

    private static bool CentralSnapshotsEqual(
        RalroRo.MerkeziLisans.MerkeziLisansStorageSnapshot left,
        RalroRo.MerkeziLisans.MerkeziLisansStorageSnapshot right)
        => BytesEqual(left.PrimaryLicense, right.PrimaryLicense)
            && BytesEqual(left.MirrorLicense, right.MirrorLicense)
            && BytesEqual(left.RuntimeState, right.RuntimeState)
            && BytesEqual(left.RuntimeStateBackup, right.RuntimeStateBackup);

    /// <summary>
    /// Compares by content with a span sequence comparison, so two separate arrays holding the same
    /// bytes are equal.
    /// </summary>
    private static bool BytesEqual(byte[]? left, byte[]? right)
        => left is null
            ? right is null
            : right is not null && left.AsSpan().SequenceEqual(right);
}
