/*
 * Keeps one installation identity per product profile in "Identity/installation.json" under the
 * profile's ProgramDataLicensePath. LoadOrCreate reuses the file when its product id, code, role
 * and deployment mode match the profile and its InstallationId parses as a GUID. Otherwise it
 * writes a new identity with a fresh GUID. TryLoad applies the same match but never writes.
 * CreateProductDeviceId derives a device id by hashing a product id together with a machine
 * fingerprint.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>Bir kurulum için bir kez üretilen kilit sonsuza kadar stabil kurulum kimliği.</summary>
public sealed class ProductInstallationIdentity
{
    /// <summary>
    /// ProductId is stored as a GUID string in "D" format.
    /// </summary>
    public string ProductId { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;

    public string ProductRole { get; set; } = string.Empty;

    public string DeploymentMode { get; set; } = string.Empty;

    public string InstallationId { get; set; } = string.Empty;

    /// <summary>
    /// This default applies only to a new instance, and a deserialized file keeps its stored value.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public static class ProductIdentityService
{
    /// <summary>
    /// The Web defaults use camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The input is the product GUID in uppercase "D" form, a '|', and the trimmed, uppercased
    /// fingerprint. The result is 64 uppercase hex characters, and a null fingerprint hashes as
    /// empty.
    /// </summary>
    public static string CreateProductDeviceId(Guid productId, string machineFingerprint)
    {
        var raw = productId.ToString("D").ToUpperInvariant() + "|" + (machineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    public static ProductInstallationIdentity LoadOrCreate(ProductLicenseProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var root = Path.Combine(profile.ProgramDataLicensePath, "Identity");
        var path = Path.Combine(root, "installation.json");
        // The directory is created outside the try, so a failure here propagates to the caller.
        Directory.CreateDirectory(root);
        // Any read or parse failure is swallowed, which leads to a new identity replacing the
        // file.
        try
        {
            if (File.Exists(path))
            {
                var existing = JsonSerializer.Deserialize<ProductInstallationIdentity>(File.ReadAllText(path), JsonOptions);
                // Matching ignores case, and a change in any of the four fields, for example
                // DeploymentMode, produces a new InstallationId.
                if (existing != null
                    && string.Equals(existing.ProductId, profile.ProductId.ToString("D"), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.ProductCode, profile.ProductCode, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.ProductRole, profile.ProductRole, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.DeploymentMode, profile.DeploymentMode, StringComparison.OrdinalIgnoreCase)
                    && Guid.TryParse(existing.InstallationId, out _))
                {
                    return existing;
                }
            }
        }
        catch { }

        var identity = new ProductInstallationIdentity
        {
            ProductId = profile.ProductId.ToString("D"),
            ProductCode = profile.ProductCode,
            ProductRole = profile.ProductRole,
            DeploymentMode = profile.DeploymentMode,
            InstallationId = Guid.NewGuid().ToString("D"),
            CreatedUtc = DateTimeOffset.UtcNow
        };
        // The identity is written to a temporary file and then moved over the target, so the
        // target is replaced in one move rather than written in place.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(identity, JsonOptions));
        File.Move(temp, path, true);
        return identity;
    }

    /// <summary>
    /// When this returns false, identity is an empty new instance, and any exception also returns
    /// false.
    /// </summary>
    public static bool TryLoad(ProductLicenseProfile profile, out ProductInstallationIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(profile);
        identity = new ProductInstallationIdentity();
        var path = Path.Combine(profile.ProgramDataLicensePath, "Identity", "installation.json");
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            var existing = JsonSerializer.Deserialize<ProductInstallationIdentity>(File.ReadAllText(path), JsonOptions);
            if (existing == null
                || !string.Equals(existing.ProductId, profile.ProductId.ToString("D"), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.ProductCode, profile.ProductCode, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.ProductRole, profile.ProductRole, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.DeploymentMode, profile.DeploymentMode, StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParse(existing.InstallationId, out _))
            {
                return false;
            }
            identity = existing;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
