using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing;

[SuppressMessage("Design", "MA0048:Dosya adı sınıf adıyla eşleşmelidir", Justification = "Dar bir geçiş adaptörü; DI kayıtları ve test dosyaları geçici sınıf adını kullanıyor.")]
public sealed record LicenseRequestSubmitResult(bool Success, string RequestId, string Status, string Message, string Endpoint = "", int? RetryAfterSeconds = null);

[SuppressMessage("Design", "MA0048:Dosya adı sınıf adıyla eşleşmelidir", Justification = "Dar bir geçiş adaptörü; DI kayıtları ve test dosyaları geçici sınıf adını kullanıyor.")]
public sealed record LicenseGatewayHealthResult(bool Success, string Endpoint, string Service, string Version, string TimeUtc, string Message);

/// <summary>
/// Result of an online status query; Known, Active and Revoked are reported separately from Ok, and
/// License is null when no license document came back.
/// </summary>
public sealed class LicenseOnlineStatusResult
{
    public bool Ok { get; set; }
    public bool Known { get; set; }
    public bool Active { get; set; }
    public bool Revoked { get; set; }
    public string Status { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public LicenseFile? License { get; set; }
    /// <summary>
    /// RequestId and RequestProof carry the values sent in the matching LicenseStatusRequest so a
    /// reply can be tied to the request that produced it.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
    public string RequestProof { get; set; } = string.Empty;
}

/// <summary>
/// Body of a status query; the product, role, mode, usage and scope fields mirror the values placed
/// in an activation request.
/// </summary>
internal sealed class LicenseStatusRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string RequestProof { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Must match the standard string CreateRequest sends, or the two requests describe the device
    /// under different schemes.
    /// </summary>
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string InstallationId { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string ProductEdition { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string DeploymentMode { get; set; } = string.Empty;
    public string UsageType { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
}
