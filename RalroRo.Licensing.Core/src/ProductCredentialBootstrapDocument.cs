/*
 * Two shapes of one credential seed: a mutable class whose settable string properties all start
 * empty apart from Schema, and an immutable record carrying the provisioning inputs. The record
 * has no schema, digest or signature fields. It holds the issue time as a DateTimeOffset, where
 * the class keeps it as a string.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>Ürünlerin ilk kurulum paketine gömülen imzalı hesap seed dokümanı.</summary>
public sealed class ProductCredentialBootstrapDocument
{
    /// <summary>
    /// Preset so a new document carries the v1 schema name without the caller setting it.
    /// </summary>
    public string Schema { get; set; } = "RalroRo.ProductCredentialBootstrap.v1";

    public string AccountId { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;

    public string AccountType { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public string Purpose { get; set; } = string.Empty;

    public string HashScheme { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public string IssuedAtUtc { get; set; } = string.Empty;

    public string KeyId { get; set; } = string.Empty;

    /// <summary>
    /// Stays empty until a caller fills it and the signature; nothing in this class computes or
    /// checks either value.
    /// </summary>
    public string CanonicalSha256 { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;

}

public sealed record ProductCredentialBootstrapProvision(
    string AccountId,
    string ProductCode,
    string AccountType,
    string UserName,
    string Purpose,
    string HashScheme,
    string PasswordHash,
    string KeyId,
    DateTimeOffset IssuedAtUtc);
