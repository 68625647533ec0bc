/*
 * Defines the data shapes used by license import. They are a per-path file snapshot, the state
 * document saved next to an imported license, the caller's validation verdict, a generic import
 * result built through `Ok`/`Fail` factories, and two shared JSON option sets. The pipeline
 * snapshots files, writes and re-reads the state document, and reports its outcome through the
 * result type.
 */
using System;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>
/// A null `Content` marks a path that had no file when captured, so restoring that snapshot means
/// deleting whatever file is there.
/// </summary>
internal sealed record LicenseImportFileSnapshot(string Path, byte[]? Content);

public sealed class LicenseStateDocument
{
    public string ProductRole { get; set; } = string.Empty;
    public DateTimeOffset LastSuccessfulLocalValidationUtc { get; set; }
    public DateTimeOffset LastSeenLocalTimeUtc { get; set; }
    public DateTimeOffset? LastOnlineCheckUtc { get; set; }
    public DateTimeOffset? NextOnlineCheckUtc { get; set; }
    public bool ExpiryWarningShown { get; set; }
    public DateTimeOffset? ExpiryWarningShownAtUtc { get; set; }
    public bool CriticalWarningShown { get; set; }
    public DateTimeOffset? CriticalWarningShownAtUtc { get; set; }
    public bool ClockTamperSuspected { get; set; }
    public string LastImportSourcePath { get; set; } = string.Empty;
    public string LastLicenseFilePath { get; set; } = string.Empty;
    public string LastImportStatus { get; set; } = string.Empty;
}

public sealed record LicenseImportValidationResult(bool Success, string Message)
{
    /// <summary>
    /// The default message is non-empty, so the pipeline falls back to its own success text only
    /// when a validator passes an empty string.
    /// </summary>
    public static LicenseImportValidationResult Ok(string message = "Lisans doğrulandı.") => new(true, message);
    public static LicenseImportValidationResult Fail(string message) => new(false, message);
}

public sealed class LicenseImportResult<TLicense>
{
    public bool Success { get; init; }
    public string ErrorCode { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public TLicense? License { get; init; }
    public string SourcePath { get; init; } = string.Empty;
    public string TargetPath { get; init; } = string.Empty;
    public string StatePath { get; init; } = string.Empty;

    public static LicenseImportResult<TLicense> Ok(TLicense license, string targetPath, string statePath, string sourcePath, string message)
        => new()
        {
            Success = true,
            License = license,
            TargetPath = targetPath,
            StatePath = statePath,
            SourcePath = sourcePath,
            Message = message,
        };

    /// <summary>
    /// `TargetPath` and `StatePath` stay empty on failure, and `ErrorCode` defaults to
    /// "import_failed" unless the caller passes another code.
    /// </summary>
    public static LicenseImportResult<TLicense> Fail(string message, string sourcePath, TLicense? license = default, string errorCode = "import_failed")
        => new()
        {
            Success = false,
            ErrorCode = errorCode,
            License = license,
            SourcePath = sourcePath,
            Message = message,
        };
}

public static class LicenseJson
{
    /// <summary>
    /// The `Web` defaults use camelCase property names, and case-insensitive reading also accepts
    /// PascalCase input.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Same reading rules as `Options`, but output is written on one line with no indentation.
    /// </summary>
    public static readonly JsonSerializerOptions CompactOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };
}
