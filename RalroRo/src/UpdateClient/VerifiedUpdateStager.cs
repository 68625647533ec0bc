/*
 * Defines the data passed into and out of the verified update flow, plus a static entry point that
 * forwards every call to one shared workflow instance. Staging, installing and finding a prepared
 * package run on the thread pool through Task.Run. The status reads are forwarded directly, so
 * their work starts on the caller's thread. A stage result carries an operation id and a status
 * path, which InstallAsync and ReadStatusAsync take as input.
 */
namespace RalroRo.UpdateClient;

/// <summary>
/// Describes one product's update: the identity fields that TryValidate takes (role, mode, usage,
/// scope, file name, URL), the target release and its SHA-256 text, and local paths and health
/// URLs. Every member defaults to an empty string or an empty list, never null.
/// </summary>
public sealed class VerifiedUpdateRequest
{
    public string ProductTitle { get; init; } = string.Empty;
    public string ProductRole { get; init; } = string.Empty;
    public string DeploymentMode { get; init; } = string.Empty;
    public string UsageType { get; init; } = string.Empty;
    public string LicenseScope { get; init; } = string.Empty;
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string ManifestBaseUrl { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string PackageFileName { get; init; } = string.Empty;
    public string InstallerSystemComponent { get; init; } = string.Empty;
    public IReadOnlyList<string> ProtectedRelativePaths { get; init; } = [];
    public string InstallRootPath { get; init; } = string.Empty;
    public string VersionExecutablePath { get; init; } = string.Empty;
    public string RestartExecutablePath { get; init; } = string.Empty;
    public string RestartProcessName { get; init; } = string.Empty;
    public IReadOnlyList<string> HealthUrls { get; init; } = [];
}

/// <summary>
/// Success and CoordinatorStarted are separate flags, so one can be reported without the other.
/// String fields default to empty when they are not set.
/// </summary>
public sealed class VerifiedUpdateStageResult
{
    public bool Success { get; init; }
    public bool CoordinatorStarted { get; init; }
    public string State { get; init; } = string.Empty;
    public string OperationId { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string PackagePath { get; init; } = string.Empty;
    public string BackupPath { get; init; } = string.Empty;
    public string StatusPath { get; init; } = string.Empty;
    public string LogPath { get; init; } = string.Empty;
}

/// <summary>
/// Unlike the request and result types, these properties are settable. InstallerExitCode is
/// nullable, so a missing exit code is distinct from 0.
/// </summary>
public sealed class VerifiedUpdateStatus
{
    public string Schema { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string TargetVersion { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Completed { get; set; }
    public bool Success { get; set; }
    public int? InstallerExitCode { get; set; }
    public string UpdatedAtUtc { get; set; } = string.Empty;
}

public static class VerifiedUpdateStager
{
    /// <summary>
    /// One instance is shared by every call on this class, so any state it holds is shared across
    /// concurrent operations.
    /// </summary>
    private static readonly VerifiedUpdateWorkflow Workflow = new();

    /// <summary>
    /// The token is passed to Task.Run, so a token already cancelled before the work starts yields
    /// a cancelled task without calling the workflow. Cancellation after that point is left to the
    /// workflow.
    /// </summary>
    public static Task<VerifiedUpdateStageResult> StageAsync(
        VerifiedUpdateRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        IProgress<UpdateTransferProgress>? transferProgress = null)
        => Task.Run(() => Workflow.StageAsync(request, progress, cancellationToken, transferProgress), cancellationToken);

    public static Task<VerifiedUpdateStageResult> InstallAsync(
        VerifiedUpdateRequest request,
        string operationId,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Workflow.InstallAsync(request, operationId, progress, cancellationToken), cancellationToken);

    public static Task<VerifiedUpdateStageResult> FindPreparedAsync(VerifiedUpdateRequest request, CancellationToken cancellationToken = default)
        => Task.Run(() => Workflow.FindPreparedAsync(request, cancellationToken), cancellationToken);

    /// <summary>
    /// Unlike the three methods above, this is not wrapped in Task.Run; the workflow's task is
    /// returned as it is.
    /// </summary>
    public static Task<VerifiedUpdateStatus?> ReadStatusAsync(string statusPath, CancellationToken cancellationToken = default)
        => Workflow.ReadStatusAsync(statusPath, cancellationToken);

    public static Task<VerifiedUpdateStatus?> ReadStatusByOperationIdAsync(string operationId, CancellationToken cancellationToken = default)
        => Workflow.ReadStatusByOperationIdAsync(operationId, cancellationToken);

    public static Task<VerifiedUpdateStatus?> ReadLatestStatusAsync(string productRole, CancellationToken cancellationToken = default)
        => Workflow.ReadLatestStatusAsync(productRole, cancellationToken);

    public static string DescribeInstallStartFailure(Exception ex)
        => VerifiedUpdateWorkflow.DescribeInstallStartFailure(ex);

    /// <summary>
    /// Internal, so only this assembly can compare a saved request with a new one. saved may be
    /// null.
    /// </summary>
    internal static bool SamePreparedRelease(VerifiedUpdateRequest? saved, VerifiedUpdateRequest request)
        => VerifiedUpdateWorkflow.SamePreparedRelease(saved, request);
}
