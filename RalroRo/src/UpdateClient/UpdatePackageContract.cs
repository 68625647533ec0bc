/*
 * Checks update-server data against the installed product's identity before an update is trusted.
 * TryReadVerifiedLatestVersion accepts a latest version only from a JSON reply that confirms both
 * success and a known channel. TryValidate maps the product role to one of four canonical roles,
 * then checks deployment mode, usage type, license scope, package file name and download URL
 * against values derived from that role, in that order, and reports the first mismatch.
 * ValidateOrThrow and ExpectedPackageFileName apply the same rules but throw on failure.
 * Everything is constant, so no state is kept between calls.
 */
using System.Text.Json;

namespace RalroRo.UpdateClient;

/// <summary>
/// Kurulu ürün kimliğiyle güncelleme sunucusunun verdiği paket adresinin aynı
/// teslim hattına ait olduğunu doğrular.
/// </summary>
public static class UpdatePackageContract
{
    /// <summary>
    /// Canonical role spellings. TryResolveCanonicalRole maps any casing of the input to these
    /// exact strings, so later ordinal comparisons and the license scope use this casing.
    /// </summary>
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
    /// The download path must equal this prefix plus the role's setup file name exactly, e.g.
    /// /downloads/installers/RalroRo_TekParkur_Setup.exe.
    /// </summary>
    private const string CanonicalDownloadDirectory = "/downloads/installers/";
    /// <summary>
    /// Every role expects this usage except the Zebra channel, which expects ZebraUsageType. Both
    /// are compared only after NormalizeUsage has upper-cased the input.
    /// </summary>
    private const string CanonicalUsageType = "ETIKETLEME";
    private const string ZebraUsageType = "YAZICI";

    /// <summary>
    /// Yanıt bilinen bir teslim kanalını onaylamış olmadıkça sürüm kararına katılmaz.
    /// </summary>
    public static bool TryReadVerifiedLatestVersion(string json, out string latestVersion)
    {
        // Set before parsing so that every false return leaves an empty string rather than a
        // partial value.
        latestVersion = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Each key must appear exactly once, matched ignoring case. ok and knownChannel must
            // be JSON true, not a truthy string or number, so a successful reply that names an
            // unknown channel never yields a version.
            if (!TryGetExactlyOne(root, "ok", out var okElement)
                || okElement.ValueKind != JsonValueKind.True
                || !TryGetExactlyOne(root, "knownChannel", out var channelElement)
                || channelElement.ValueKind != JsonValueKind.True
                || !TryGetExactlyOne(root, "latestVersion", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // Surrounding spaces and a leading v or V are dropped, and at least three parts are
            // required. "v1.4.2" becomes 1.4.2, while "1.4" parses with Build -1 and is rejected.
            if (!Version.TryParse(versionElement.GetString()?.Trim().TrimStart('v', 'V'), out var version)
                || version.Build < 0)
            {
                return false;
            }

            // Version.ToString writes the parsed parts back out, so " V2.0.10 " is returned as
            // "2.0.10" and a four-part value keeps its revision.
            latestVersion = version.ToString();
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON ends as false here instead of escaping as an exception.
            return false;
        }
        catch (ArgumentException)
        {
            // Argument exceptions raised during parsing also end as false.
            return false;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first mismatch, whose Turkish message goes into
    /// failure. Example: role "serverpanel", mode "LanServer" and usage "etiketleme" need scope
    /// ServerPanel:LanServer:ETIKETLEME (any case), file RalroRo_SunucuPanel_Setup.exe, and an
    /// HTTPS URL on port 443 whose path is the canonical directory plus that file.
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
        if (!TryResolveCanonicalRole(productRole, out var canonicalRole))
        {
            failure = "Güncelleme ürün rolü yeni teslim sözleşmesinde tanımlı değil.";
            return false;
        }
        // The mode is trimmed but not case-folded. IsAllowedDeploymentMode and the scope
        // comparison both ignore case, so the caller's casing carries into expectedScope without
        // harm.
        var normalizedMode = (deploymentMode ?? string.Empty).Trim();
        if (!IsAllowedDeploymentMode(canonicalRole, normalizedMode))
        {
            failure = "Güncelleme dağıtım modu ürün rolüyle eşleşmiyor.";
            return false;
        }

        var expectedUsage = ExpectedUsageForCanonicalRole(canonicalRole);
        if (!string.Equals(NormalizeUsage(usageType), expectedUsage, StringComparison.Ordinal))
        {
            failure = "Güncelleme kullanım türü izinli kanal sözleşmesiyle eşleşmiyor.";
            return false;
        }

        // The scope joins the canonical role, the mode as supplied and the normalized usage with
        // colons.
        var expectedScope = canonicalRole + ":" + normalizedMode + ":" + expectedUsage;
        if (!string.Equals((licenseScope ?? string.Empty).Trim(), expectedScope, StringComparison.OrdinalIgnoreCase))
        {
            failure = "Güncelleme lisans kapsamı ürün kanalından türetilen kapsamla eşleşmiyor.";
            return false;
        }

        var expectedFileName = ExpectedFileNameForCanonicalRole(canonicalRole);
        var reportedFileName = (packageFileName ?? string.Empty).Trim();
        // The file name is compared ordinally, so a different casing of the setup name fails even
        // though roles and modes are matched ignoring case.
        if (!string.Equals(reportedFileName, expectedFileName, StringComparison.Ordinal))
        {
            failure = "Güncelleme paket dosyası bu ürün için izinli public setup değil. Beklenen: " + expectedFileName;
            return false;
        }

        // The URL must be absolute HTTPS on port 443 (explicit or default), on one of the two
        // accepted host names, with no user info, query or fragment. Its path must be exactly the
        // canonical directory plus the expected file name.
        if (!Uri.TryCreate((downloadUrl ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Port != 443
            || !IsRalroRoHost(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !string.Equals(uri.AbsolutePath, CanonicalDownloadDirectory + expectedFileName, StringComparison.Ordinal))
        {
            failure = "Güncelleme indirme adresi ürünün kanonik public setup yoluyla eşleşmiyor.";
            return false;
        }

        return true;
    }

    public static void ValidateOrThrow(
        string productRole,
        string deploymentMode,
        string usageType,
        string licenseScope,
        string packageFileName,
        string downloadUrl)
    {
        // Throws with the same message TryValidate would report, so callers that prefer exceptions
        // get identical rules.
        if (!TryValidate(productRole, deploymentMode, usageType, licenseScope, packageFileName, downloadUrl, out var failure))
        {
            throw new InvalidOperationException(failure);
        }
    }

    /// <summary>
    /// Throws for an unrecognised role instead of returning an empty name.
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
    /// Both callers pass only a role returned by TryResolveCanonicalRole, so the throwing default
    /// arm is not reached from them.
    /// </summary>
    private static string ExpectedFileNameForCanonicalRole(string canonicalRole)
    {
        return canonicalRole switch
        {
            ServerPanelRole => ServerPanelSetupFileName,
            ServerParkurRole => ServerParkurSetupFileName,
            TekParkurRole => TekParkurSetupFileName,
            ZebraChannelRole => ZebraSetupFileName,
            _ => throw new InvalidOperationException("Güncelleme ürün rolü için paket sözleşmesi tanımlı değil.")
        };
    }

    /// <summary>
    /// Matches the trimmed input against the four roles ignoring case and returns the constant
    /// spelling, e.g. " tekparkur " becomes TekParkur. Null or unknown input yields false with an
    /// empty role.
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

    private static string ExpectedUsageForCanonicalRole(string canonicalRole)
        => canonicalRole == ZebraChannelRole ? ZebraUsageType : CanonicalUsageType;

    /// <summary>
    /// Each role has its own list of modes. The last line covers TekParkur, the only remaining
    /// canonical role, which accepts just TekPcStandalone.
    /// </summary>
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

        return Same(mode, "TekPcStandalone");
    }

    /// <summary>
    /// The Turkish dotted capital İ and dotless ı are mapped to ASCII before upper-casing, so
    /// "etıketleme" and "ETİKETLEME" both become ETIKETLEME.
    /// </summary>
    private static string NormalizeUsage(string? value)
        => (value ?? string.Empty).Trim().Replace('İ', 'I').Replace('ı', 'i').ToUpperInvariant();

    private static bool Same(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static bool IsRalroRoHost(string host)
        => Same(host, "ralroro.example") || Same(host, "www.ralroro.example");

    /// <summary>
    /// Counts every property whose name matches ignoring case and succeeds only when there is
    /// exactly one. A reply carrying both ok and OK is therefore rejected rather than letting the
    /// last one win. value holds the last match even when false is returned.
    /// </summary>
    private static bool TryGetExactlyOne(JsonElement root, string name, out JsonElement value)
    {
        value = default;
        var seen = 0;
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = property.Value;
            seen++;
        }

        return seen == 1;
    }
}
