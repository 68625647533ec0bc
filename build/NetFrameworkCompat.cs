// net48 lacks a few members that the newer BCL has and that Polyfill does not supply; those that many
// sites call are written here once and compiled into every project as internal extension methods.
using System.Security.Cryptography;

namespace System;

internal static class NetFrameworkCompat
{
    /// <summary>string.Replace(oldValue, newValue, comparisonType) of .NET Core.</summary>
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
    {
        // An empty oldValue throws, as on .NET Core; IndexOf would also match it at every position
        // and the loop would never advance.
        if (oldValue.Length == 0)
        {
            throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
        }

        var builder = new Text.StringBuilder(text.Length);
        var start = 0;
        int index;
        // Each pass copies the text before the match, then newValue (a null one adds nothing, so
        // matches are removed), then resumes after the match: "aXbxc" with "x", "-" and
        // OrdinalIgnoreCase gives "a-b-c".
        while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            builder.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        // start stays 0 only when nothing matched, because oldValue is never empty; then the
        // original instance is returned.
        return start == 0 ? text : builder.Append(text, start, text.Length - start).ToString();
    }

    public static void ImportFromPem(this RSA rsa, ReadOnlySpan<char> pem) => rsa.ImportFromPem(pem.ToString());

    /// <summary>RSA.ImportFromPem of .NET Core for public keys: "PUBLIC KEY" (SubjectPublicKeyInfo) or "RSA PUBLIC KEY" (PKCS#1).</summary>
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        // Either marker may carry "RSA " on its own; the body allows only base64 characters and
        // whitespace, and FromBase64String skips the whitespace.
        var match = Text.RegularExpressions.Regex.Match(pem, "-----BEGIN (RSA )?PUBLIC KEY-----(?<body>[A-Za-z0-9+/=\\s]+)-----END (RSA )?PUBLIC KEY-----");
        if (!match.Success)
        {
            throw new ArgumentException("No supported PEM-encoded public key was found.", nameof(pem));
        }

        var reader = new DerReader(Convert.FromBase64String(match.Groups["body"].Value));
        var sequence = reader.Read(0x30);
        // A PKCS#1 key opens with the modulus INTEGER, and a SubjectPublicKeyInfo opens with an
        // AlgorithmIdentifier SEQUENCE, so the first tag tells the two apart.
        if (sequence.Peek() == 0x30)
        {
            sequence.Read(0x30); // AlgorithmIdentifier of a SubjectPublicKeyInfo
            var bitString = sequence.Read(0x03);
            bitString.Skip(1); // unused-bits byte
            sequence = bitString.Read(0x30);
        }

        // RSAPublicKey lists the modulus before the exponent, and only these public fields are
        // set.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = sequence.ReadInteger(),
            Exponent = sequence.ReadInteger(),
        });
    }

    /// <summary>
    /// Reads the window [offset, end) of one shared array, with -1 meaning the whole array; Read
    /// returns a child reader over one element's contents.
    /// </summary>
    private sealed class DerReader(byte[] data, int offset = 0, int end = -1)
    {
        private int _offset = offset;
        private readonly int _end = end < 0 ? data.Length : end;

        public byte Peek() => _offset < _end ? data[_offset] : throw new CryptographicException("Truncated DER data.");

        public void Skip(int count) => _offset += count;

        public DerReader Read(byte tag)
        {
            if (Peek() != tag)
            {
                throw new CryptographicException("Unexpected DER tag.");
            }

            _offset++;
            // Below 0x80 this byte is the length; above it, the low seven bits count the
            // big-endian length bytes that follow, so 82 01 0F gives 271.
            int length = data[_offset++];
            if (length > 0x80)
            {
                var count = length & 0x7F;
                length = 0;
                for (var i = 0; i < count; i++)
                {
                    length = (length << 8) | data[_offset++];
                }
            }

            if (_offset + length > _end)
            {
                throw new CryptographicException("Truncated DER data.");
            }

            var inner = new DerReader(data, _offset, _offset + length);
            _offset += length;
            return inner;
        }

        public byte[] ReadInteger()
        {
            var integer = Read(0x02);
            var start = integer._offset;
            // DER puts 0x00 before a value whose top bit is set; leading zeros are dropped for
            // unsigned RSAParameters, always keeping one byte, so 00 C3 becomes C3.
            while (start < integer._end - 1 && data[start] == 0)
            {
                start++;
            }

            return data.AsSpan(start, integer._end - start).ToArray();
        }
    }
}
