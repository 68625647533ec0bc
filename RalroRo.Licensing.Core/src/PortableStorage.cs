/*
 * Keeps one license payload as JSON in two copies, a primary file and a mirror file, and treats
 * any disagreement between them as tampering. Reads load both copies, accept them only when their
 * re-serialized forms match, and rewrite a missing copy from the surviving one. Saves first
 * capture the bytes of both copies and their .bak files, then write each copy atomically through a
 * temp file, and finally check by SHA-256 that the two files are byte-identical. Any failure
 * during a save restores the captured snapshot, so the copies never stay half-updated.
 */
using System.Text.Json;

namespace RalroRo.Licensing.Core;

public sealed class LicenseFileStore
{
    /// <summary>
    /// Supplies the default primary directory (per product role) and the mirror directory (per
    /// product code).
    /// </summary>
    private readonly OfflineActivationPaths _paths;

    public LicenseFileStore(OfflineActivationPaths? paths = null)
    {
        _paths = paths ?? new OfflineActivationPaths();
    }

    public string GetLicensePath(ProductLicenseProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A non-blank ProgramDataLicensePath on the profile overrides the role-based default;
        // whitespace-only values fall back to the default.
        string primaryDirectory = string.IsNullOrWhiteSpace(profile.ProgramDataLicensePath)
            ? _paths.ProductLicenses(profile.ProductRole)
            : profile.ProgramDataLicensePath;
        return Path.Combine(primaryDirectory, profile.LicenseFileName);
    }

    public string GetMirrorLicensePath(ProductLicenseProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The mirror has no override and is keyed by ProductCode, not ProductRole, so the two
        // copies normally sit in different directories under the same file name.
        return Path.Combine(_paths.ProductMirror(profile.ProductCode), profile.LicenseFileName);
    }

    public async Task<LicensePayload?> LoadAsync(ProductLicenseProfile profile, CancellationToken cancellationToken = default)
    {
        string primaryPath = GetLicensePath(profile);
        string mirrorPath = GetMirrorLicensePath(profile);
        // Both copies are read before any decision. TryReadAsync returns null only for a missing
        // file, and malformed JSON throws, so a corrupt copy is never silently overwritten by the
        // repair below.
        LicensePayload? primary = await TryReadAsync(primaryPath, cancellationToken).ConfigureAwait(false);
        LicensePayload? mirror = await TryReadAsync(mirrorPath, cancellationToken).ConfigureAwait(false);
        if (primary is null && mirror is null) return null;
        if (primary is not null && mirror is not null)
        {
            // Compares the payloads re-serialized with the same options rather than raw file
            // bytes, so a difference in whitespace or layout alone does not count as a mismatch.
            if (!string.Equals(Canonical(primary), Canonical(mirror), StringComparison.Ordinal))
                throw new LicenseStoreTamperException("Lisansın iki güvenli kopyası birbiriyle uyuşmuyor. Program satıcınızla görüşün.");
            return primary;
        }

        // Self-repair: if exactly one copy exists, it is written to the missing location. For
        // example, with the mirror deleted, primary is non-null and mirror is null, so the primary
        // payload is written to mirrorPath.
        LicensePayload recovered = primary ?? mirror!;
        await WriteAtomicAsync(primary is null ? primaryPath : mirrorPath, recovered, cancellationToken).ConfigureAwait(false);
        return recovered;
    }

    /// <summary>
    /// Same read and consistency check as LoadAsync, but it never writes, so a missing copy is left
    /// missing.
    /// </summary>
    public async Task<LicensePayload?> PeekAsync(ProductLicenseProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        string primaryPath = GetLicensePath(profile);
        string mirrorPath = GetMirrorLicensePath(profile);
        LicensePayload? primary = await TryReadAsync(primaryPath, cancellationToken).ConfigureAwait(false);
        LicensePayload? mirror = await TryReadAsync(mirrorPath, cancellationToken).ConfigureAwait(false);
        if (primary is null && mirror is null)
            return null;
        if (primary is not null && mirror is not null && !string.Equals(Canonical(primary), Canonical(mirror), StringComparison.Ordinal))
            throw new LicenseStoreTamperException("Lisansın iki güvenli kopyası birbiriyle uyuşmuyor. Program satıcınızla görüşün.");
        return primary ?? mirror;
    }

    public LicenseFileArtifactPaths GetArtifactPaths(ProductLicenseProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        string primary = GetLicensePath(profile);
        string mirror = GetMirrorLicensePath(profile);
        // The .bak names match the backup file that WriteAtomicAsync passes to File.Replace.
        return new LicenseFileArtifactPaths(primary, primary + ".bak", mirror, mirror + ".bak");
    }

    public async Task<string> SaveAsync(ProductLicenseProfile profile, LicensePayload license, CancellationToken cancellationToken = default)
    {
        string primaryPath = GetLicensePath(profile);
        string mirrorPath = GetMirrorLicensePath(profile);
        // The snapshot is taken before the first write and includes the .bak files, because each
        // atomic write replaces the existing .bak with the previous contents.
        LicenseFileStoreSnapshot snapshot = await CaptureSnapshotAsync(profile, cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteAtomicAsync(primaryPath, license, cancellationToken).ConfigureAwait(false);
            await WriteAtomicAsync(mirrorPath, license, cancellationToken).ConfigureAwait(false);
            // Re-reads both files from disk and compares hashes of the raw bytes, which catches a
            // copy that was written differently or changed after the write.
            LicenseFileCopyProof proof = await GetCopyProofAsync(profile, cancellationToken).ConfigureAwait(false);
            if (!proof.IsValid)
                throw new IOException("Birincil ve yedek lisans kopyaları aynı yazılamadı.");
            return primaryPath;
        }
        catch
        {
            // CancellationToken.None lets the rollback finish even when the save failed because
            // the caller cancelled.
            await RestoreSnapshotAsync(snapshot, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<LicenseFileStoreSnapshot> CaptureSnapshotAsync(ProductLicenseProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        string primaryPath = GetLicensePath(profile);
        string mirrorPath = GetMirrorLicensePath(profile);
        return new LicenseFileStoreSnapshot(
            primaryPath,
            mirrorPath,
            await ReadBytesIfExistsAsync(primaryPath, cancellationToken).ConfigureAwait(false),
            await ReadBytesIfExistsAsync(primaryPath + ".bak", cancellationToken).ConfigureAwait(false),
            await ReadBytesIfExistsAsync(mirrorPath, cancellationToken).ConfigureAwait(false),
            await ReadBytesIfExistsAsync(mirrorPath + ".bak", cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Restores all four files independently. A null entry means the file did not exist at capture
    /// time, so it is deleted.
    /// </summary>
    public async Task RestoreSnapshotAsync(LicenseFileStoreSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        await RestoreFileAsync(snapshot.PrimaryPath, snapshot.PrimaryLicense, cancellationToken).ConfigureAwait(false);
        await RestoreFileAsync(snapshot.PrimaryPath + ".bak", snapshot.PrimaryBackup, cancellationToken).ConfigureAwait(false);
        await RestoreFileAsync(snapshot.MirrorPath, snapshot.MirrorLicense, cancellationToken).ConfigureAwait(false);
        await RestoreFileAsync(snapshot.MirrorPath + ".bak", snapshot.MirrorBackup, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseFileCopyProof> GetCopyProofAsync(ProductLicenseProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        string primaryPath = GetLicensePath(profile);
        string mirrorPath = GetMirrorLicensePath(profile);
        // If either copy is missing, both hashes are left empty. IsValid then fails on its
        // 64-character length check.
        if (!File.Exists(primaryPath) || !File.Exists(mirrorPath))
            return new LicenseFileCopyProof(primaryPath, mirrorPath, string.Empty, string.Empty);

        byte[] primary = await File.ReadAllBytesAsync(primaryPath, cancellationToken).ConfigureAwait(false);
        byte[] mirror = await File.ReadAllBytesAsync(mirrorPath, cancellationToken).ConfigureAwait(false);
        return new LicenseFileCopyProof(
            primaryPath,
            mirrorPath,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(primary)).ToLowerInvariant(),
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(mirror)).ToLowerInvariant());
    }

    /// <summary>
    /// Returns null only when the file is absent. Unparseable JSON becomes a
    /// LicenseStoreTamperException carrying the path, with the JsonException as inner exception.
    /// </summary>
    private static async Task<LicensePayload?> TryReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using FileStream stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<LicensePayload>(stream, LicenseJson.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new LicenseStoreTamperException("Lisans kopyası okunamadı: " + path + ". Program satıcınızla görüşün.", ex);
        }
    }

    private static async Task WriteAtomicAsync(string path, LicensePayload license, CancellationToken cancellationToken)
    {
        // A path without a directory part falls back to the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        // The GUID gives each write its own temp name, and CreateNew fails rather than reuse an
        // existing file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        string backup = path + ".bak";
        // WriteThrough and Flush(flushToDisk: true) push the serialized payload to disk before the
        // swap, so the final file is never renamed into place with unwritten contents.
        using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, license, LicenseJson.Options, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }

        try
        {
            // File.Replace swaps the temp file into place and keeps the previous file as path +
            // ".bak". A first write has nothing to replace, so it moves the temp file and creates
            // no backup.
            if (File.Exists(path)) File.Replace(temp, path, backup, ignoreMetadataErrors: true);
            else File.Move(temp, path);
        }
        finally
        {
            // The temp file still exists only if the swap failed, so this cleans up without hiding
            // the exception.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static async Task<byte[]?> ReadBytesIfExistsAsync(string path, CancellationToken cancellationToken)
    {
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false) : null;
    }

    /// <summary>
    /// Puts back exact snapshot bytes through a temp file and an overwriting move, so an
    /// interrupted restore does not leave a partially written target.
    /// </summary>
    private static async Task RestoreFileAsync(string path, byte[]? content, CancellationToken cancellationToken)
    {
        if (content is null)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".rollback.tmp";
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Serializes with the shared options so that two payloads compare as equal strings only when
    /// their serialized data matches.
    /// </summary>
    private static string Canonical(LicensePayload license) => JsonSerializer.Serialize(license, LicenseJson.Options);
}

public sealed record LicenseFileStoreSnapshot(
    string PrimaryPath,
    string MirrorPath,
    byte[]? PrimaryLicense,
    byte[]? PrimaryBackup,
    byte[]? MirrorLicense,
    byte[]? MirrorBackup);

public sealed record LicenseFileCopyProof(
    string PrimaryPath,
    string MirrorPath,
    string PrimarySha256,
    string MirrorSha256)
{
    /// <summary>
    /// A lowercase hex SHA-256 digest is 64 characters, so this requires a real hash on the primary
    /// side, and it compares the two digests without regard to case.
    /// </summary>
    public bool IsValid => PrimarySha256.Length == 64
        && string.Equals(PrimarySha256, MirrorSha256, StringComparison.OrdinalIgnoreCase);
}

public sealed record LicenseFileArtifactPaths(
    string PrimaryPath,
    string PrimaryBackupPath,
    string MirrorPath,
    string MirrorBackupPath)
{
    /// <summary>
    /// Lists the four paths in the order primary, primary backup, mirror, mirror backup.
    /// </summary>
    public IReadOnlyList<string> All =>
    [
        PrimaryPath,
        PrimaryBackupPath,
        MirrorPath,
        MirrorBackupPath
    ];
}

/// <summary>
/// Thrown when the two copies disagree or a copy cannot be parsed as JSON.
/// </summary>
public sealed class LicenseStoreTamperException : Exception
{
    public LicenseStoreTamperException(string message) : base(message) { }
    public LicenseStoreTamperException(string message, Exception innerException) : base(message, innerException) { }
}
