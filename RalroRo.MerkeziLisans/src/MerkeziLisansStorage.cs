/*
 * Keeps one product's licence as two identical JSON copies (a machine-wide primary folder and a
 * per-user mirror folder), plus runtime state with a backup and a revocation command in the
 * primary folder. Every write serializes to bytes and goes through WriteAtomicAsync, which writes
 * a temporary file and moves it over the target. Readers return null for an absent file and turn
 * malformed or null JSON into InvalidDataException, which LoadStateAsync catches to fall back to
 * the backup. Snapshots hold raw bytes of the licence and state files so a caller can roll them
 * back, and the purge result and exception types carry counts and per-file failures for callers to
 * report.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalroRo.Licensing.Core;

namespace RalroRo.MerkeziLisans;

/// <summary>
/// Each copy is null when its file was not read or does not exist.
/// </summary>
public sealed record MerkeziLisansStorageSnapshot(
    byte[]? PrimaryLicense,
    byte[]? MirrorLicense,
    byte[]? RuntimeState,
    byte[]? RuntimeStateBackup);

/// <summary>
/// SaveLicenseAsync fills this from the bytes read back after writing, so a copy missing on disk
/// yields an empty hash and IsValid is false.
/// </summary>
public sealed record MerkeziLisansCopyProof(
    string PrimaryPath,
    string MirrorPath,
    string PrimarySha256,
    string MirrorSha256)
{
    /// <summary>
    /// Requires a full 64-character SHA-256 hex string, so two empty hashes never pass; the match
    /// ignores letter case.
    /// </summary>
    public bool IsValid => PrimarySha256.Length == 64
        && string.Equals(PrimarySha256, MirrorSha256, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Counts of files handled in one purge, with QuarantineDirectory naming where quarantined files
/// were placed.
/// </summary>
public sealed record MerkeziLisansPurgeResult(
    string Code,
    int TargetCount,
    int QuarantinedCount,
    int DeletedCount,
    int AlreadyAbsentCount,
    string QuarantineDirectory,
    IReadOnlyList<MerkeziLisansPurgeFailure> Failures)
{
    /// <summary>
    /// Counts as success only when the code is "purge_completed", no failure was recorded, and
    /// every target is accounted for as deleted or already absent; files still sitting in
    /// quarantine do not count.
    /// </summary>
    public bool Success => string.Equals(Code, "purge_completed", StringComparison.Ordinal)
        && Failures.Count == 0
        && TargetCount == DeletedCount + AlreadyAbsentCount;
}

/// <summary>
/// One entry per failing path, with the operation and message kept as plain strings.
/// </summary>
public sealed record MerkeziLisansPurgeFailure(
    string Path,
    string Operation,
    string TechnicalMessage);

/// <summary>
/// Derives from IOException, so handlers that catch IOException also receive it.
/// </summary>
public sealed class MerkeziLisansTombstoneIntegrityException : IOException
{
    public MerkeziLisansTombstoneIntegrityException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The constructor is private, so instances come only from Create, which snapshots the failure
/// list.
/// </summary>
public sealed class MerkeziLisansPurgeException : IOException
{
    private MerkeziLisansPurgeException(
        string errorCode,
        string userMessage,
        IReadOnlyList<MerkeziLisansPurgeFailure> failures,
        Exception? innerException,
        int targetCount,
        int quarantinedCount,
        int deletedCount,
        string quarantineDirectory)
        : base(userMessage, innerException)
    {
        ErrorCode = errorCode;
        // The same text is passed to the base constructor, so Message and UserMessage are equal.
        UserMessage = userMessage;
        Failures = failures;
        TargetCount = targetCount;
        QuarantinedCount = quarantinedCount;
        DeletedCount = deletedCount;
        QuarantineDirectory = quarantineDirectory;
    }

    public string ErrorCode { get; }

    public string UserMessage { get; }

    public IReadOnlyList<MerkeziLisansPurgeFailure> Failures { get; }

    public int TargetCount { get; }

    public int QuarantinedCount { get; }

    public int DeletedCount { get; }

    public string QuarantineDirectory { get; }

    /// <summary>
    /// True once any file was moved to quarantine or deleted before the failure, meaning the disk
    /// state has already changed.
    /// </summary>
    public bool IsPartial => QuarantinedCount > 0 || DeletedCount > 0;

    /// <summary>
    /// Copies the failures into an array so later changes to the caller's sequence do not alter the
    /// exception.
    /// </summary>
    internal static MerkeziLisansPurgeException Create(
        string errorCode,
        string userMessage,
        IEnumerable<MerkeziLisansPurgeFailure> failures,
        Exception? innerException = null,
        int targetCount = 0,
        int quarantinedCount = 0,
        int deletedCount = 0,
        string quarantineDirectory = "")
        => new(errorCode, userMessage, failures.ToArray(), innerException, targetCount, quarantinedCount, deletedCount, quarantineDirectory);
}

/// <summary>
/// Pairs a file's original location with where it was moved in quarantine.
/// </summary>
internal sealed record MerkeziLisansQuarantineEntry(string OriginalPath, string QuarantinePath);

/// <summary>
/// Central licence files of one product: the licence in a primary folder under common application
/// data and a mirror under the user's local application data, the runtime state with a backup copy,
/// and the last verified revocation command. Writes go through a temporary file and a move.
/// </summary>
public sealed class MerkeziLisansStorage
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read;
    /// being internal, other types in the assembly serialize with the same settings.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly MerkeziLisansOptions _options;

    public MerkeziLisansStorage(MerkeziLisansOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Validation runs first, so the names trimmed below are known to pass the options' own
        // checks.
        _options.Validate();
        var company = _options.AppDataCompanyName.Trim();
        var product = _options.ProductCode.Trim();
        // The primary root is machine-wide common application data and the mirror root is per-user
        // local application data, so the two copies live under different owners.
        PrimaryDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company, "MerkeziLisans", product);
        MirrorDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), company, "MerkeziLisans", product);
    }

    internal string PrimaryDirectory { get; }
    internal string MirrorDirectory { get; }
    /// <summary>
    /// Both copies use the same trimmed file name, differing only in folder.
    /// </summary>
    internal string PrimaryLicensePath => Path.Combine(PrimaryDirectory, _options.LicenseFileName.Trim());
    internal string MirrorLicensePath => Path.Combine(MirrorDirectory, _options.LicenseFileName.Trim());
    /// <summary>
    /// State, its backup and the revocation command exist only in the primary folder; nothing of
    /// them is mirrored.
    /// </summary>
    internal string StatePath => Path.Combine(PrimaryDirectory, "runtime-state.json");
    internal string StateBackupPath => StatePath + ".bak";
    internal string RevocationCommandPath => Path.Combine(PrimaryDirectory, "revocation-command.json");

    /// <summary>
    /// The revocation command is not captured, so a later restore leaves it as it is.
    /// </summary>
    public async Task<MerkeziLisansStorageSnapshot> CaptureSnapshotAsync(CancellationToken cancellationToken = default) => new(
        await ReadBytesAsync(PrimaryLicensePath, cancellationToken).ConfigureAwait(false),
        await ReadBytesAsync(MirrorLicensePath, cancellationToken).ConfigureAwait(false),
        await ReadBytesAsync(StatePath, cancellationToken).ConfigureAwait(false),
        await ReadBytesAsync(StateBackupPath, cancellationToken).ConfigureAwait(false));

    /// <summary>A null copy in the snapshot means the file was absent, so it is deleted again.</summary>
    public async Task RestoreSnapshotAsync(MerkeziLisansStorageSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Files are restored one after another; if one step throws, the files before it are
        // already restored and those after it are untouched.
        await RestoreFileAsync(PrimaryLicensePath, snapshot.PrimaryLicense, cancellationToken).ConfigureAwait(false);
        await RestoreFileAsync(MirrorLicensePath, snapshot.MirrorLicense, cancellationToken).ConfigureAwait(false);
        await RestoreFileAsync(StatePath, snapshot.RuntimeState, cancellationToken).ConfigureAwait(false);
        await RestoreFileAsync(StateBackupPath, snapshot.RuntimeStateBackup, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when neither copy exists. An unreadable copy throws InvalidDataException; of two readable
    /// copies the newer one (MerkeziLisansRevocationCandidateSelector) is returned.
    /// </summary>
    public async Task<MerkeziLisansDocument?> LoadLicenseAsync(CancellationToken cancellationToken = default)
    {
        // Both copies are parsed before selection, so a malformed primary throws even when the
        // mirror is readable.
        var primary = await ReadJsonAsync<MerkeziLisansDocument>(PrimaryLicensePath, cancellationToken).ConfigureAwait(false);
        var mirror = await ReadJsonAsync<MerkeziLisansDocument>(MirrorLicensePath, cancellationToken).ConfigureAwait(false);
        // If the selector returns null, the primary is used when present, otherwise the mirror.
        return MerkeziLisansRevocationCandidateSelector.SelectCurrent(primary, mirror) ?? primary ?? mirror;
    }

    /// <summary>Null when no state was written yet; a broken state file falls back to its backup.</summary>
    public async Task<MerkeziLisansState?> LoadStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing state file falls through to the backup; a malformed one throws
            // InvalidDataException, which the catch below handles.
            return await ReadJsonAsync<MerkeziLisansState>(StatePath, cancellationToken).ConfigureAwait(false)
                ?? await ReadJsonAsync<MerkeziLisansState>(StateBackupPath, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // If the backup is also malformed, its own InvalidDataException escapes from the
            // catch; if it is missing, the state is reported as unreadable.
            return await ReadJsonAsync<MerkeziLisansState>(StateBackupPath, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("Merkezi lisans state dosyası okunamadı.");
        }
    }

    /// <summary>
    /// Compares raw bytes, not parsed documents; for example, primary present and mirror absent
    /// returns false, as does neither present.
    /// </summary>
    internal async Task<bool> LicenseCopiesDifferAsync(CancellationToken cancellationToken)
    {
        var primary = await ReadBytesAsync(PrimaryLicensePath, cancellationToken).ConfigureAwait(false);
        var mirror = await ReadBytesAsync(MirrorLicensePath, cancellationToken).ConfigureAwait(false);
        return primary is not null && mirror is not null && !primary.AsSpan().SequenceEqual(mirror);
    }

    internal async Task<MerkeziLisansCopyProof> SaveLicenseAsync(MerkeziLisansDocument document, CancellationToken cancellationToken)
    {
        // One byte array is written to both locations, so the two copies should hash equally.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        await WriteAtomicAsync(PrimaryLicensePath, bytes, cancellationToken).ConfigureAwait(false);
        await WriteAtomicAsync(MirrorLicensePath, bytes, cancellationToken).ConfigureAwait(false);
        // Hashes come from reading the files back rather than from bytes, so the proof reflects
        // what is actually on disk.
        return new MerkeziLisansCopyProof(
            PrimaryLicensePath,
            MirrorLicensePath,
            Sha256Hex(await ReadBytesAsync(PrimaryLicensePath, cancellationToken).ConfigureAwait(false)),
            Sha256Hex(await ReadBytesAsync(MirrorLicensePath, cancellationToken).ConfigureAwait(false)));
    }

    internal async Task SaveStateAsync(MerkeziLisansState state, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        // Primary is written first; if the backup write fails, the primary already holds the new
        // state and the backup the previous one.
        await WriteAtomicAsync(StatePath, bytes, cancellationToken).ConfigureAwait(false);
        await WriteAtomicAsync(StateBackupPath, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when no command was saved; a malformed file throws InvalidDataException.
    /// </summary>
    internal Task<MerkeziLisansRevocationCommand?> LoadRevocationCommandAsync(CancellationToken cancellationToken)
        => ReadJsonAsync<MerkeziLisansRevocationCommand>(RevocationCommandPath, cancellationToken);

    /// <summary>
    /// Written atomically but with no backup or mirror copy.
    /// </summary>
    internal Task SaveRevocationCommandAsync(MerkeziLisansRevocationCommand command, CancellationToken cancellationToken)
        => WriteAtomicAsync(RevocationCommandPath, JsonSerializer.SerializeToUtf8Bytes(command, JsonOptions), cancellationToken);

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, 64 characters for a 32-byte digest; a null input
    /// gives an empty string, which fails IsValid's length check.
    /// </summary>
    private static string Sha256Hex(byte[]? bytes) => bytes is null ? string.Empty : Convert.ToHexString(SHA256.HashData(bytes));

    private static async Task<byte[]?> ReadBytesAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        // FileShare.Read lets other readers open the file during the copy but not writers.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, 81920, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }

    private static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        var bytes = await ReadBytesAsync(path, cancellationToken).ConfigureAwait(false);
        if (bytes is null) return null;
        try
        {
            // A JSON literal null deserializes to null and is treated as invalid, so this method
            // returns null only for an absent file.
            return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw new InvalidDataException("Boş JSON: " + path);
        }
        catch (JsonException ex)
        {
            // Wrapping JsonException gives callers a single exception type to catch for any
            // unreadable file.
            throw new InvalidDataException("Merkezi lisans dosyası okunamadı: " + path, ex);
        }
    }

    private static async Task RestoreFileAsync(string path, byte[]? content, CancellationToken cancellationToken)
    {
        // Null content stands for a file that was absent when captured, so an existing file is
        // removed.
        if (content is null)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }

        await WriteAtomicAsync(path, content, cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteAtomicAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        // The target folder may not exist on the first write, so it is created; the path always
        // has a directory because it is combined from one.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target so the move stays within one folder, and the
        // GUID keeps concurrent writers from colliding under CreateNew.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(content, 0, content.Length, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The move replaces any existing target, so readers see the old or the new complete
            // file rather than a partial write.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Cleans up after a failed or cancelled write or move; after a successful move the
            // temporary path no longer exists and nothing is deleted.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
