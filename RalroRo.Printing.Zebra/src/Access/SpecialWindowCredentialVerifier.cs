/*
 * Checks a password against either an externally configured hash, salt and iteration count or the
 * built-in ones compiled into the class. The comparison itself is done by PasswordHasher.Verify.
 */
namespace RalroRo.Printing.Zebra.Access;

public static class SpecialWindowCredentialVerifier
{
    public const int BuiltInIterations = 210000;

    private const string BuiltInHashBase64 = "BUILT_IN_HASH_BASE64_PLACEHOLDER";
    private const string BuiltInSaltBase64 = "BUILT_IN_SALT_BASE64_PLACEHOLDER";

    public static bool Verify(string password,
                              string? configuredHashBase64 = null,
                              string? configuredSaltBase64 = null,
                              string? configuredIterations = null)
    {
        // Blank or whitespace-only passwords are rejected before any hashing work.
        if (string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        // Supplying any one of the three configured values switches to configured mode, and the
        // built-in credential is then never consulted. A partial configuration, such as only
        // iterations "5000", fails every password instead of falling back.
        if (!string.IsNullOrWhiteSpace(configuredHashBase64) ||
            !string.IsNullOrWhiteSpace(configuredSaltBase64) ||
            !string.IsNullOrWhiteSpace(configuredIterations))
        {
            // Iterations must parse as an int above zero, so "0", "-1" or "abc" all reject.
            return string.IsNullOrWhiteSpace(configuredHashBase64) ||
                   string.IsNullOrWhiteSpace(configuredSaltBase64) ||
                   !int.TryParse(configuredIterations, out var iterations) ||
                   iterations <= 0
                ? false
                : PasswordHasher.Verify(password, configuredHashBase64, configuredSaltBase64, iterations);
        }

        return PasswordHasher.Verify(
            password,
            BuiltInHashBase64,
            BuiltInSaltBase64,
            BuiltInIterations);
    }

    public static bool DebugPreviewBypassIsCompiled => false;
}
