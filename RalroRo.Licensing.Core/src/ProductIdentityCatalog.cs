/*
 * Maps product role names to a fixed product GUID and product code. Several alias names map to the
 * same definition. Resolve falls back to a GUID and code derived deterministically from the role
 * name, while TryResolve only looks in the table.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalroRo.Licensing.Core;

public sealed record ProductIdentityDefinition(Guid ProductId, string ProductCode);

/// <summary>AppHost/RuntimeRoot kabul adları için tek kanonik ürün kimlik hesaplayıcısı.</summary>
public static class ProductIdentityCatalog
{
    /// <summary>
    /// Keys are case-insensitive, so "sunucuparkur" and "ServerParkur" resolve to the same id and
    /// code.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ProductIdentityDefinition> Definitions =
        new Dictionary<string, ProductIdentityDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["TekParkur"] = new(Guid.Parse("a8c8e87d-0c46-4f44-8f3f-2de2dd6fb301"), "JT-TEK-PARKUR"),
            ["ServerParkur"] = new(Guid.Parse("ba0190e8-a46a-40bb-9d3e-29c74077b302"), "JT-SERVER-PARKUR"),
            ["SunucuParkur"] = new(Guid.Parse("ba0190e8-a46a-40bb-9d3e-29c74077b302"), "JT-SERVER-PARKUR"),
            ["ServerPanel"] = new(Guid.Parse("c5c32288-1e10-4e52-9fe2-b129b86db303"), "JT-SERVER-PANEL"),
            ["SunucuPanel"] = new(Guid.Parse("c5c32288-1e10-4e52-9fe2-b129b86db303"), "JT-SERVER-PANEL"),
            ["ServerPanelMobile"] = new(Guid.Parse("d2a87cc9-16f8-4abe-8fd1-43fae0a9b304"), "JT-SERVER-PANEL-MOBILE"),
            ["MesaiPro"] = new(Guid.Parse("e1f691b5-f672-4adb-8e72-087b5f11b305"), "JT-MESAI-PRO-MOBILE"),
            ["LicenseAdminMobile"] = new(Guid.Parse("a378df04-403f-5699-9201-3923b8b892f5"), "JT-LICENSEADMINMOBILE"),
            ["AdminMobile"] = new(Guid.Parse("a378df04-403f-5699-9201-3923b8b892f5"), "JT-LICENSEADMINMOBILE"),
            ["RalroRoWeigher"] = new(Guid.Parse("f438bf0f-6156-477e-9cb0-951a22c4b306"), "JT-WEIGHER"),
            ["TartiProgrami"] = new(Guid.Parse("f438bf0f-6156-477e-9cb0-951a22c4b306"), "JT-WEIGHER"),
            ["ZebraLabelEditor"] = new(Guid.Parse("06b35ad0-678a-4aeb-a7f8-e700f793b307"), "JT-ZEBRA-ZT411"),
            ["ZebraPrinterDevice"] = new(Guid.Parse("06b35ad0-678a-4aeb-a7f8-e700f793b307"), "JT-ZEBRA-ZT411")
        };

    public static ProductIdentityDefinition Resolve(string productRole)
    {
        var normalized = (productRole ?? string.Empty).Trim();
        if (Definitions.TryGetValue(normalized, out var definition))
        {
            return definition;
        }
        // The role is uppercased before hashing, so "foo" and "FOO" derive the same GUID, which
        // matches the case-insensitive table. An empty role hashes the prefix alone.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("RalroRo.ProductId.v1|" + normalized.ToUpperInvariant()));
        var bytes = hash.AsSpan(0, 16).ToArray();
        // These two lines set the version nibble to 5 and the RFC 4122 variant bits, so the GUID's
        // text form reads as a version-5 GUID.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // The role is uppercased, every non-alphanumeric character becomes '-', and hyphens are
        // trimmed from the ends, so "my role!" becomes "JT-MY-ROLE".
        var code = "JT-" + new string(normalized.ToUpperInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray())
            .Trim('-');
        return new ProductIdentityDefinition(new Guid(bytes), code);
    }

    /// <summary>
    /// There is no fallback here, so an unknown role returns false and leaves definition null.
    /// </summary>
    public static bool TryResolve(string productRole, out ProductIdentityDefinition definition) =>
        Definitions.TryGetValue((productRole ?? string.Empty).Trim(), out definition!);
}
