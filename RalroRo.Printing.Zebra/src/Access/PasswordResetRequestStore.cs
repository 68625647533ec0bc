/*
 * Holds the outcome of a password reset request and the persisted shape of the reset-request
 * store, which is a versioned document wrapping the list of request records.
 */
namespace RalroRo.Printing.Zebra.Access;

public sealed record PasswordResetRequestResult(
    bool Success,
    string Message,
    string RequestCode,
    string RequestId,
    DateTimeOffset? ExpiresAtUtc)
{
    public static PasswordResetRequestResult Ok(string message, string requestCode, string requestId, DateTimeOffset expiresAtUtc)
    {
        return new PasswordResetRequestResult(true, message, requestCode, requestId, expiresAtUtc);
    }

    public static PasswordResetRequestResult Fail(string message)
    {
        // A failure carries an empty code and id and no expiry, so only Success tells a caller
        // whether those fields mean anything.
        return new PasswordResetRequestResult(false, message, string.Empty, string.Empty, null);
    }
}

public sealed record PasswordResetRequestStoreDocument
{
    public int SchemaVersion { get; init; } = 1;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A newly built document starts with an empty list rather than null.
    /// </summary>
    public IReadOnlyList<PasswordResetRequestRecord> Requests { get; init; } = Array.Empty<PasswordResetRequestRecord>();
}
