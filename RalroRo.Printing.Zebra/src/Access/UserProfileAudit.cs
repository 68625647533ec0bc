namespace RalroRo.Printing.Zebra.Access;

public enum UserProfileAuditAction
{
    DefaultAdminCreated,
    LoginSucceeded,
    LoginFailed,
    PasswordChanged,
    PasswordResetRequestCreated,
    PasswordResetCodeRejected,
    PasswordResetCompleted
}

/// <summary>
/// One line of profile-audit.json, stamped when it is created.
/// </summary>
public sealed record UserProfileAuditEntry
{
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public string UserName { get; init; } = string.Empty;
    public ApplicationRole Role { get; init; } = ApplicationRole.Operator;
    public UserProfileAuditAction Action { get; init; }
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string MachineUser { get; init; } = string.Empty;
}

/// <summary>
/// Contents of users.json; Accounts defaults to an empty list rather than null.
/// </summary>
public sealed record UserAccountStoreDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string CredentialProfileVersion { get; init; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<UserAccountRecord> Accounts { get; init; } = Array.Empty<UserAccountRecord>();
}
