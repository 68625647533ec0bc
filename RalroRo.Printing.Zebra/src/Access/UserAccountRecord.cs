/*
 * Defines the stored user account and the success-and-message result that account operations
 * return.
 */
namespace RalroRo.Printing.Zebra.Access;

public sealed record UserAccountOperationResult(bool Success, string Message)
{
    public static UserAccountOperationResult Ok(string message)
    {
        return new UserAccountOperationResult(true, message);
    }

    public static UserAccountOperationResult Fail(string message)
    {
        return new UserAccountOperationResult(false, message);
    }
}

public sealed record UserAccountRecord
{
    public string UserName { get; init; } = string.Empty;
    /// <summary>
    /// A new record defaults to an active Operator.
    /// </summary>
    public ApplicationRole Role { get; init; } = ApplicationRole.Operator;
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Hash, salt and iteration count are stored per account, so each user can carry a different
    /// work factor. PasswordIterations stays 0 until it is set.
    /// </summary>
    public string PasswordHashBase64 { get; init; } = string.Empty;
    public string PasswordSaltBase64 { get; init; } = string.Empty;
    public int PasswordIterations { get; init; }
    public bool IsDefaultPassword { get; init; }
    /// <summary>
    /// Defaults to the time the record is constructed, while LastLoginUtc and
    /// LastPasswordChangedUtc stay null until assigned.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastLoginUtc { get; init; }
    public DateTimeOffset? LastPasswordChangedUtc { get; init; }
    public int FailedLoginCount { get; init; }
}
