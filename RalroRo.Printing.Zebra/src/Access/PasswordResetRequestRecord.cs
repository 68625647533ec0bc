/*
 * Holds one password reset request: the fields signed into its codes, the hash of its request
 * code, and tracking for failed attempts and consumption.
 */
namespace RalroRo.Printing.Zebra.Access;

public sealed record PasswordResetRequestRecord
{
    public string RequestId { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public ApplicationRole Role { get; init; } = ApplicationRole.Operator;
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Each default reads the clock separately, so the default expiry is seven days after
    /// construction time.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; init; } = DateTimeOffset.UtcNow.AddDays(7);
    public string NonceBase64 { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string MachineUser { get; init; } = string.Empty;
    /// <summary>
    /// CreateExpectedAuthorizationCode signs this value, so it must hold the HashRequestCode output
    /// for the issued request code.
    /// </summary>
    public string RequestCodeHashBase64 { get; init; } = string.Empty;
    public int FailedAuthorizationCount { get; init; }
    public DateTimeOffset? LastFailedAuthorizationUtc { get; init; }
    public DateTimeOffset? ConsumedAtUtc { get; init; }
    public string ConsumedByMachineUser { get; init; } = string.Empty;
    public string LastFailureMessage { get; init; } = string.Empty;

    /// <summary>
    /// A request counts as consumed once a consumption time is set.
    /// </summary>
    public bool IsConsumed => ConsumedAtUtc is not null;
}
