/*
 * Checks an update server's version reply and an offered update package against a fixed contract
 * before the client acts on them. TryReadVerifiedLatestVersion accepts a JSON reply only when ok
 * and knownChannel are true and latestVersion parses as a version with at least three parts.
 * TryValidate first resolves the product role to one of four canonical roles. It then requires the
 * deployment mode, usage type, license scope, file name and download URL to match values derived
 * from that role, in that order. ValidateOrThrow and ExpectedPackageFileName expose the same rules
 * as throwing calls.
 */
using System;
using System.Text.Json;

namespace RalroRo.UpdateClient;

public static class UpdatePackageContract
{
    public const string ServerPanelRole = "ServerPanel";
    public const string ServerParkurRole = "ServerParkur";
    public const string TekParkurRole = "TekParkur";
    public const string ServerPanelSetupFileName = "RalroRo_SunucuPanel_Setup.exe";
    public const string ServerParkurSetupFileName = "RalroRo_SunucuParkur_Setup.exe";
    public const string TekParkurSetupFileName = "RalroRo_TekParkur_Setup.exe";
    public const string ZebraChannelRole = "ZebraZT411";
    public const string ZebraSetupFileName = "RalroRo_ZebraZT411_Setup.exe";
    public const string DeprecatedCombinedSetupFileName = "RalroRo_Parkur_Setup.exe";
    /// <summary>
    /// Joined with the role's expected file name to form the only download path TryValidate
    /// accepts.
    /// </summary>
    private const string CanonicalDownloadDirectory = "/downloads/installers/";
    /// <summary>
    /// Required usage for every role except ZebraChannelRole, which needs ZebraUsageType; input is
    /// compared after NormalizeUsage, so it must upper-case to one of these.
    /// </summary>
    private const string CanonicalUsageType = "ETIKETLEME";
    private const string ZebraUsageType = "YAZICI";

    public static bool TryReadVerifiedLatestVersion(string json, out string latestVersion)
    {
        latestVersion = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // TryGetSingle matches names ignoring case and demands exactly one match, so two "ok"
            // keys in any casing reject the reply. Leading v characters are trimmed, and Build < 0
            // rejects two-part versions: "v1.2.3" passes, "1.2" fails.
            if (!TryGetSingle(root, "ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
                !TryGetSingle(root, "knownChannel", out var knownChannel) || knownChannel.ValueKind != JsonValueKind.True ||
                !TryGetSingle(root, "latestVersion", out var latestElement) || latestElement.ValueKind != JsonValueKind.String ||
                !Version.TryParse(latestElement.GetString()?.Trim().TrimStart('v', 'V'), out var parsedLatest) || parsedLatest.Build < 0)
            {
                return false;
            }

            latestVersion = parsedLatest.ToString();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            // Also reached when json is null, because the ArgumentNullException thrown by parsing
            // derives from ArgumentException.
            return false;
        }
    }

    /// <summary>
    /// Null arguments are treated as empty. On false, failure holds the message for the first check
    /// that failed, and later checks are not run.
    /// </summary>
    public static bool TryValidate(
        string productRole,
        string deploymentMode,
        string usageType,
        string licenseScope,
        string packageFileName,
        string downloadUrl,
        out string failure)
    {
        failure = string.Empty;
        if (!TryResolveCanonicalRole(productRole, out var role))
        {
            failure = "Güncelleme ürün rolü yeni teslim sözleşmesinde tanımlı değil.";
            return false;
        }

        var mode = (deploymentMode ?? string.Empty).Trim();
        if (!IsAllowedDeploymentMode(role, mode))
        {
            failure = "Güncelleme dağıtım modu ürün rolüyle eşleşmiyor.";
            return false;
        }

        var expectedUsage = ExpectedUsageForCanonicalRole(role);
        if (!string.Equals(NormalizeUsage(usageType), expectedUsage, StringComparison.Ordinal))
        {
            failure = "Güncelleme kullanım türü izinli kanal sözleşmesiyle eşleşmiyor.";
            return false;
        }

        // The scope uses the canonical role spelling, the mode as given and the expected usage,
        // e.g. "TekParkur:TekPcStandalone:ETIKETLEME"; the comparison ignores case.
        var scope = $"{role}:{mode}:{expectedUsage}";
        if (!string.Equals((licenseScope ?? string.Empty).Trim(), scope, StringComparison.OrdinalIgnoreCase))
        {
            failure = "Güncelleme lisans kapsamı ürün kanalından türetilen kapsamla eşleşmiyor.";
            return false;
        }

        var expectedFile = ExpectedFileNameForCanonicalRole(role);
        // Unlike the role and mode checks, this comparison is case-sensitive, so
        // "ralroro_tekparkur_setup.exe" is rejected.
        if (!string.Equals((packageFileName ?? string.Empty).Trim(), expectedFile, StringComparison.Ordinal))
        {
            failure = "Güncelleme paket dosyası bu ürün için izinli public setup değil. Beklenen: " + expectedFile;
            return false;
        }

        // Port 443 still admits an explicit ":443", since that is the https default. The path
        // comparison is case-sensitive, e.g. "/downloads/installers/RalroRo_TekParkur_Setup.exe".
        if (!Uri.TryCreate((downloadUrl ?? string.Empty).Trim(), UriKind.Absolute, out var download) ||
            download.Scheme != Uri.UriSchemeHttps || download.Port != 443 || !IsRalroRoHost(download.Host) ||
            !string.IsNullOrEmpty(download.UserInfo) || !string.IsNullOrEmpty(download.Query) || !string.IsNullOrEmpty(download.Fragment) ||
            !string.Equals(download.AbsolutePath, CanonicalDownloadDirectory + expectedFile, StringComparison.Ordinal))
        {
            failure = "Güncelleme indirme adresi ürünün kanonik public setup yoluyla eşleşmiyor.";
            return false;
        }

        return true;
    }

    public static void ValidateOrThrow(string productRole, string deploymentMode, string usageType, string licenseScope, string packageFileName, string downloadUrl)
    {
        if (!TryValidate(productRole, deploymentMode, usageType, licenseScope, packageFileName, downloadUrl, out var failure))
        {
            throw new InvalidOperationException(failure);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown role instead of returning a flag.
    /// </summary>
    public static string ExpectedPackageFileName(string productRole)
    {
        if (!TryResolveCanonicalRole(productRole, out var canonicalRole))
        {
            throw new InvalidOperationException("Güncelleme ürün rolü yeni teslim sözleşmesinde tanımlı değil.");
        }

        return ExpectedFileNameForCanonicalRole(canonicalRole);
    }

    /// <summary>
    /// Every role TryResolveCanonicalRole can return has an arm here, so the throwing default arm
    /// is not reached through the shown callers.
    /// </summary>
    private static string ExpectedFileNameForCanonicalRole(string canonicalRole)
    {
        return canonicalRole switch
        {
            ServerPanelRole => ServerPanelSetupFileName,
            ServerParkurRole => ServerParkurSetupFileName,
            TekParkurRole => TekParkurSetupFileName,
            ZebraChannelRole => ZebraSetupFileName,
            _ => throw new InvalidOperationException("Güncelleme ürün rolü için paket sözleşmesi tanımlı değil."),
        };
    }

    /// <summary>
    /// Matches the trimmed input against the four role constants ignoring case and returns the
    /// constant's own spelling. This lets later == checks compare exactly. Null or unknown input
    /// gives false and an empty role.
    /// </summary>
    private static bool TryResolveCanonicalRole(string value, out string canonicalRole)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.Equals(normalized, ServerPanelRole, StringComparison.OrdinalIgnoreCase))
        {
            canonicalRole = ServerPanelRole;
            return true;
        }

        if (string.Equals(normalized, ServerParkurRole, StringComparison.OrdinalIgnoreCase))
        {
            canonicalRole = ServerParkurRole;
            return true;
        }

        if (string.Equals(normalized, TekParkurRole, StringComparison.OrdinalIgnoreCase))
        {
            canonicalRole = TekParkurRole;
            return true;
        }

        if (string.Equals(normalized, ZebraChannelRole, StringComparison.OrdinalIgnoreCase))
        {
            canonicalRole = ZebraChannelRole;
            return true;
        }

        canonicalRole = string.Empty;
        return false;
    }

    /// <summary>
    /// The Zebra role expects YAZICI, and every other canonical role expects ETIKETLEME.
    /// </summary>
    private static string ExpectedUsageForCanonicalRole(string canonicalRole) => canonicalRole == ZebraChannelRole ? ZebraUsageType : CanonicalUsageType;

    private static bool IsAllowedDeploymentMode(string canonicalRole, string mode)
    {
        if (canonicalRole == ServerPanelRole)
        {
            return Same(mode, "LanServer") || Same(mode, "LocalSinglePc") || Same(mode, "VpsServer");
        }

        if (canonicalRole == ServerParkurRole)
        {
            return Same(mode, "LanClient") || Same(mode, "LocalSinglePc") || Same(mode, "VpsClient");
        }

        if (canonicalRole == ZebraChannelRole)
        {
            return Same(mode, "Standalone");
        }

        // Only TekParkurRole reaches this line, so it is limited to a single mode.
        return Same(mode, "TekPcStandalone");
    }

    private static string NormalizeUsage(string value)
    {
        return ((value ?? string.Empty)
            .Trim()
            .Replace('İ', 'I')
            .Replace('ı', 'i'))
            .ToUpperInvariant();
    }

    private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Host case is ignored; any subdomain other than www is rejected.
    /// </summary>
    private static bool IsRalroRoHost(string host) => Same(host, "ralroro.example") || Same(host, "www.ralroro.example");

    /// <summary>
    /// Counts every property whose name matches ignoring case. It succeeds only for exactly one
    /// match; otherwise value is default or the last match, and callers reject it.
    /// </summary>
    private static bool TryGetSingle(JsonElement root, string name, out JsonElement value)
    {
        value = default;
        var count = 0;
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                count++;
            }
        }

        return count == 1;
    }
}
