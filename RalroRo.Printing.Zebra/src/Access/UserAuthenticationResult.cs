namespace RalroRo.Printing.Zebra.Access;

/// <summary>
/// Outcome of a sign-in; Session is set only on success, IsDefaultPassword asks for a password change.
/// </summary>
public sealed record UserAuthenticationResult(bool Success, string Message, UserSession? Session, bool IsDefaultPassword)
{
    public static UserAuthenticationResult Ok(UserSession session, bool isDefaultPassword)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new UserAuthenticationResult(true, "Giriş başarılı.", session, isDefaultPassword);
    }

    public static UserAuthenticationResult Fail(string message)
    {
        return new UserAuthenticationResult(false, message, null, false);
    }
}
