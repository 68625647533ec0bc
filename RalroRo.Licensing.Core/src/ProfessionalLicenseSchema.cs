/*
 * Defines the id format shared by the registry, a PREFIX plus 20 to 32 upper-case hex digits, and
 * creates random or repeatable ids of that form.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace RalroRo.Licensing.Core;


public static partial class ProfessionalLicenseSchema
{
 public const string Version="2.0";
 private static readonly Regex IdentifierRegexValue = new("^(CUS|ENT|LIC|DEV|ACT|EVT|REV)-[A-F0-9]{20,32}$", RegexOptions.CultureInvariant);private static Regex IdentifierRegex() => IdentifierRegexValue;
 /// <summary>
 /// Lower-case hex fails the pattern, so callers must upper-case ids before checking them.
 /// </summary>
 public static bool IsValidId(string? value,string prefix)=>!string.IsNullOrWhiteSpace(value)&&value.StartsWith(prefix+"-",StringComparison.Ordinal)&&IdentifierRegex().IsMatch(value);
 public static string NewId(string prefix)=>prefix+"-"+Guid.NewGuid().ToString("N").ToUpperInvariant()[..24];
 /// <summary>
 /// The same prefix and trimmed seed always give the same 24-hex-digit id; the prefix is also
 /// hashed, so one seed gives unrelated ids across prefixes.
 /// </summary>
 public static string DeterministicId(string prefix,string trustedSeed)
 {
  if(string.IsNullOrWhiteSpace(trustedSeed))throw new ArgumentException("Deterministik kimlik için güvenilir kaynak anahtarı zorunludur.",nameof(trustedSeed));
  var hash=SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(prefix+"|"+trustedSeed.Trim()));
  return prefix+"-"+Convert.ToHexString(hash)[..24];
 }
}
