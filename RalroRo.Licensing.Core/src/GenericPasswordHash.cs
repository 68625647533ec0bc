using System.Globalization;

namespace RalroRo.Licensing.Core;

/// <summary>Stored password-hash format contract.</summary>
public static class GenericPasswordHash
{
    /// <summary>Stored value prefix shared by the public contract.</summary>
    public const string Scheme = "PBKDF2$v1";

    /// <summary>Validates the non-secret stored format without exposing salt or derived key.</summary>
    public static bool IsValidFormat(string? encoded)
    {
        // Any malformed part, including invalid Base64, reports false instead of throwing.
        try
        {
            var parts = (encoded ?? string.Empty).Split('$');
            // Expects exactly "PBKDF2$v1$iterations$salt$key" with at least 100000 iterations.
            if (parts.Length != 5 ||
                !string.Equals(parts[0], "PBKDF2", StringComparison.Ordinal) ||
                !string.Equals(parts[1], "v1", StringComparison.Ordinal) ||
                !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var iterations) ||
                iterations < 100000)
                return false;
            var salt = Convert.FromBase64String(parts[3]);
            var key = Convert.FromBase64String(parts[4]);
            // Salt must decode to at least 16 bytes and the key to at least 32.
            return salt.Length >= 16 && key.Length >= 32;
        }
        catch
        {
            return false;
        }
    }
}
