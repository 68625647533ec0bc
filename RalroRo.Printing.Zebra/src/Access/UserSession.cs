namespace RalroRo.Printing.Zebra.Access;

/// <summary>
/// The signed-in user of one program run; the main window refuses a session that fails Validate.
/// </summary>
public sealed record UserSession(string UserName, ApplicationRole Role, DateTimeOffset StartedAtUtc)
{
    public static UserSession Administrator(string userName) => new(userName, ApplicationRole.Administrator, DateTimeOffset.UtcNow);

    public static UserSession Operator(string userName) => new(userName, ApplicationRole.Operator, DateTimeOffset.UtcNow);

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(UserName))
        {
            throw new InvalidOperationException("Oturum kullanıcı adı boş olamaz.");
        }

        if (!Enum.IsDefined(typeof(ApplicationRole), Role))
        {
            throw new InvalidOperationException("Oturum rolü geçersiz: " + Role);
        }
    }
}
