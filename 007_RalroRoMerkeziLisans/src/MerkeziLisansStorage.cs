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

public sealed record MerkeziLisansPurgeFailure(
    string Path,
    string Operation,
    string TechnicalMessage);

public sealed class MerkeziLisansTombstoneIntegrityException : IOException
{
    public MerkeziLisansTombstoneIntegrityException(string message)
        : base(message)
    {
    }
}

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

internal sealed record MerkeziLisansQuarantineEntry(string OriginalPath, string QuarantinePath);
