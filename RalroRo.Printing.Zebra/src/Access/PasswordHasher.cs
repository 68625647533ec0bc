/*
 * Hashes passwords with PBKDF2-SHA256 and checks them later. Hash draws a fresh 32-byte random
 * salt and returns the hash, the salt and the iteration count as a Base64 record. Verify decodes
 * the stored values, derives again with that salt and count, and compares the two results in fixed
 * time. Both methods go through Derive, so the stored iteration count must be kept with its hash.
 */
using System;
using System.Security.Cryptography;

namespace RalroRo.Printing.Zebra.Access;

public static class PasswordHasher
{
    public const int DefaultIterations = 210_000;
    private const int SaltLength = 32;
    private const int HashLength = 32;

    public static PasswordHashResult Hash(string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var hash = Derive(password, salt, DefaultIterations);
        return new PasswordHashResult(Convert.ToBase64String(hash), Convert.ToBase64String(salt), DefaultIterations);
    }

    public static bool Verify(string password, string expectedHashBase64, string saltBase64, int iterations)
    {
        // Empty or malformed stored values give false instead of throwing.
        if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(expectedHashBase64) || string.IsNullOrWhiteSpace(saltBase64) || iterations <= 0) return false;
        byte[] expectedHash;
        byte[] salt;
        try
        {
            expectedHash = Convert.FromBase64String(expectedHashBase64);
            salt = Convert.FromBase64String(saltBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        var actual = Derive(password, salt, iterations);
        // Derive always yields 32 bytes, so a stored hash of any other length fails.
        return expectedHash.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expectedHash, actual);
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(HashLength);
    }
}

public sealed record PasswordHashResult(string HashBase64, string SaltBase64, int Iterations);
