/*
 * Holds a fixed, ordered list of product license profiles and answers lookups against it by role,
 * alias, deployment mode, usage type or license scope. Every lookup normalizes its inputs through
 * LicenseScopeBuilder, skips inactive profiles and returns the first match in list order. Where
 * one role has several deployment modes, the earliest entry therefore wins any role-only search.
 * The canonicalize methods run the same lookup and then return the profile's own spellings.
 * ResolveOrThrow backs the named factory methods by turning a failed lookup into an exception.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>İstemci ve sunucu aynı ürün kimliğini kullansın diye merkezî katalog.</summary>
public static class ProductCatalog
{
    /// <summary>
    /// Shared by the TekParkur and ServerParkur factory methods, so each must stay equal, ignoring
    /// case, to the ProductRole of its catalog entries or those methods throw.
    /// </summary>
    public const string TekParkurRole = "TekParkur";
    public const string ServerParkurRole = "ServerParkur";
    /// <summary>
    /// Rebuilt on every read. Distinct with an ignore-case comparer keeps the first spelling in
    /// catalog order, so the three ServerParkur entries add one role and the three ServerPanel
    /// entries add one more.
    /// </summary>
    public static IReadOnlyList<string> ProductRoles => Profiles
        .Select(x => x.ProductRole)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Also rebuilt on every read and deduplicated ignoring case, keeping catalog order.
    /// </summary>
    public static IReadOnlyList<string> DisplayNames => Profiles
        .Select(x => x.DisplayName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// The role matches either the canonical name or any alias. The mode is compared ignoring case
    /// against the profile's stored mode as written, and the usage type is compared after
    /// normalizing both sides. When nothing matches, it returns false and the profile is null.
    /// </summary>
    public static bool TryGet(string productRole, string deploymentMode, string usageType, out ProductLicenseProfile profile)
    {
        var role = LicenseScopeBuilder.NormalizeToken(productRole);
        var mode = LicenseScopeBuilder.NormalizeToken(deploymentMode);
        var usage = LicenseScopeBuilder.NormalizeUsageType(usageType);
        profile = Profiles.FirstOrDefault(x =>
            x.IsActive
            && RoleMatches(x, role)
            && x.DeploymentMode.Equals(mode, StringComparison.OrdinalIgnoreCase)
            && LicenseScopeBuilder.NormalizeUsageType(x.UsageType).Equals(usage, StringComparison.OrdinalIgnoreCase));
        return profile is not null;
    }

    /// <summary>
    /// Ignores mode and usage, so it returns the first active entry for the role: "ServerParkur" or
    /// its alias "SunucuParkur" yields the VpsClient profile when that entry is active.
    /// </summary>
    public static bool TryGetByRoleOrAlias(string productRole, out ProductLicenseProfile profile)
    {
        var role = LicenseScopeBuilder.NormalizeToken(productRole);
        profile = Profiles.FirstOrDefault(x => x.IsActive && RoleMatches(x, role));
        return profile is not null;
    }

    public static bool TryGetByScope(string licenseScope, out ProductLicenseProfile profile)
    {
        // An exact match on the normalized scope string is tried first. Only on a miss is the
        // scope split into three parts and passed to TryGet, which also accepts aliases.
        var scope = LicenseScopeBuilder.NormalizeScope(licenseScope);
        profile = Profiles.FirstOrDefault(x =>
            x.IsActive
            && x.LicenseScope.Equals(scope, StringComparison.OrdinalIgnoreCase));
        if (profile is not null)
        {
            return true;
        }

        var (productRole, deploymentMode, usageType) = LicenseScopeBuilder.SplitScope(scope);
        return TryGet(productRole, deploymentMode, usageType, out profile);
    }

    /// <summary>
    /// On failure the out strings keep the normalized inputs and the profile is null. On success
    /// they are replaced with the profile's stored spellings, so an alias such as "Tarti" with
    /// WindowsStandalone and TARTI comes back as RalroRoWeigher when it matches.
    /// </summary>
    public static bool TryCanonicalizeIdentity(
        string productRole,
        string deploymentMode,
        string usageType,
        out string canonicalProductRole,
        out string canonicalDeploymentMode,
        out string canonicalUsageType,
        out ProductLicenseProfile profile)
    {
        canonicalProductRole = LicenseScopeBuilder.NormalizeToken(productRole);
        canonicalDeploymentMode = LicenseScopeBuilder.NormalizeToken(deploymentMode);
        canonicalUsageType = LicenseScopeBuilder.NormalizeUsageType(usageType);
        if (!TryGet(canonicalProductRole, canonicalDeploymentMode, canonicalUsageType, out profile))
        {
            return false;
        }

        canonicalProductRole = profile.ProductRole;
        canonicalDeploymentMode = profile.DeploymentMode;
        canonicalUsageType = profile.UsageType;
        return true;
    }

    /// <summary>
    /// Unlike TryGetByScope, this splits the raw scope without normalizing it first and skips the
    /// exact-scope lookup, so the result depends only on the three split parts.
    /// </summary>
    public static bool TryCanonicalizeScope(
        string licenseScope,
        out string canonicalProductRole,
        out string canonicalDeploymentMode,
        out string canonicalUsageType,
        out ProductLicenseProfile profile)
    {
        var (productRole, deploymentMode, usageType) = LicenseScopeBuilder.SplitScope(licenseScope);
        return TryCanonicalizeIdentity(
            productRole,
            deploymentMode,
            usageType,
            out canonicalProductRole,
            out canonicalDeploymentMode,
            out canonicalUsageType,
            out profile);
    }

    public static ProductLicenseProfile ResolveOrThrow(string productRole, string deploymentMode, string usageType)
    {
        if (TryGet(productRole, deploymentMode, usageType, out var profile))
        {
            return profile;
        }

        // Reached only on a miss; the message shows the scope built from the caller's raw
        // arguments, not the normalized ones.
        var scope = LicenseScopeBuilder.Build(productRole, deploymentMode, usageType);
        throw new InvalidOperationException("Ürün kataloğunda kayıt yok: " + scope);
    }

    public static ProductLicenseProfile TartiProgrami()
    {
        return ResolveOrThrow("RalroRoWeigher", "WindowsStandalone", "TARTI");
    }

    public static ProductLicenseProfile ZebraLabelEditor()
    {
        return ResolveOrThrow("ZebraLabelEditor", "WindowsStandalone", "ETIKET_YAZDIRMA");
    }

    /// <summary>
    /// ServerPanel has entries only for VpsServer, LanServer and LocalSinglePc, so a mode matching
    /// none of them throws.
    /// </summary>
    public static ProductLicenseProfile ServerPanel(string deploymentMode = "VpsServer")
    {
        return ResolveOrThrow("ServerPanel", deploymentMode, "ETIKETLEME");
    }

    /// <summary>
    /// ServerParkur has entries for VpsClient, LanClient and LocalSinglePc; a mode matching none of
    /// them throws.
    /// </summary>
    public static ProductLicenseProfile ServerParkur(string deploymentMode = "VpsClient")
    {
        return ResolveOrThrow(ServerParkurRole, deploymentMode, "ETIKETLEME");
    }

    public static ProductLicenseProfile TekParkur()
    {
        return ResolveOrThrow(TekParkurRole, "TekPcStandalone", "ETIKETLEME");
    }

    /// <summary>
    /// Aliases are normalized on every comparison, while the stored ProductRole is compared as
    /// written.
    /// </summary>
    private static bool RoleMatches(ProductLicenseProfile profile, string normalizedRole)
    {
        return profile.ProductRole.Equals(normalizedRole, StringComparison.OrdinalIgnoreCase)
            || profile.Aliases.Any(a => LicenseScopeBuilder.NormalizeToken(a).Equals(normalizedRole, StringComparison.OrdinalIgnoreCase));
    }

    private static ProductLicenseProfile Profile(
        string productRole,
        string displayName,
        string deploymentMode,
        string usageType,
        string edition,
        IReadOnlyList<string> features,
        IReadOnlyDictionary<string, int> limits,
        IReadOnlyList<string>? aliases = null)
    {
        // Every catalog entry is built through this helper, so all of them pass Create the same
        // two null arguments and the same fixed endpoint address. An omitted aliases list is
        // passed as null.
        return ProductLicenseProfile.Create(
            productRole,
            displayName,
            deploymentMode,
            usageType,
            edition,
            features,
            limits,
            null,
            null,
            aliases,
            "https://www.vendor.example/license-api/index.php");
    }

    /// <summary>
    /// Order matters because lookups take the first active match, so for roles listed several times
    /// the first entry acts as the default. Each limit is a name-to-count pair such as maxMachines
    /// = 1. LicenseCenter, MesaiPro, ServerPanelMobile, WebLicenseGateway and ProductionPlanner
    /// have no aliases. MesaiPro and ServerPanelMobile share Android and MOBIL, so only their role
    /// tells them apart.
    /// </summary>
    public static IReadOnlyList<ProductLicenseProfile> Profiles { get; } =
    [
        Profile(
            "ZebraLabelEditor",
            "RalroRo Datamatrix Yazdırma",
            "WindowsStandalone",
            "ETIKET_YAZDIRMA",
            "Standard",
            ["PRODUCT_LABEL_PRINT", "BOX_LABEL_PRINT", "TEMPLATE_EDITOR", "TWO_PRINTER_SUPPORT"],
            new Dictionary<string, int> { ["maxPrinters"] = 2, ["maxUsers"] = 5, ["maxMachines"] = 1 },
            ["ZebraZT411", "Zebra"]),
        Profile(
            "RalroRoWeigher",
            "RalroRo Tartı Programı",
            "WindowsStandalone",
            "TARTI",
            "Standard",
            ["SCALE_READ", "WEIGHING_LOG", "LABEL_PRINT"],
            new Dictionary<string, int> { ["maxScales"] = 1, ["maxUsers"] = 5, ["maxMachines"] = 1 },
            ["TartiProgrami", "Tarti", "Weigher"]),
        Profile(
            "TekParkur",
            "RalroRo Tek Parkur",
            "TekPcStandalone",
            "ETIKETLEME",
            "Standard",
            ["PRODUCTION_TRACKING", "LOCAL_DATABASE", "LABEL_PRINT"],
            new Dictionary<string, int> { ["maxMachines"] = 1 },
            ["Tek_Parkur"]),
        Profile(
            "ServerParkur",
            "RalroRo Server Parkur",
            "VpsClient",
            "ETIKETLEME",
            "Standard",
            ["SERVER_TRACKING", "DATAMATRIX_READ", "LABEL_PRINT"],
            new Dictionary<string, int> { ["maxMachines"] = 1 },
            ["SunucuParkur", "ParkurClient"]),
        Profile(
            "ServerParkur",
            "RalroRo Server Parkur / LAN",
            "LanClient",
            "ETIKETLEME",
            "Standard",
            ["SERVER_TRACKING", "DATAMATRIX_READ", "LABEL_PRINT"],
            new Dictionary<string, int> { ["maxMachines"] = 1 },
            ["SunucuParkur", "ParkurClient"]),
        Profile(
            "ServerParkur",
            "RalroRo Server Parkur / Local",
            "LocalSinglePc",
            "ETIKETLEME",
            "Standard",
            ["SERVER_TRACKING", "DATAMATRIX_READ", "LABEL_PRINT"],
            new Dictionary<string, int> { ["maxMachines"] = 1 },
            ["SunucuParkur", "ParkurClient"]),
        Profile(
            "ServerPanel",
            "RalroRo Sunucu Panel",
            "VpsServer",
            "ETIKETLEME",
            "Server",
            ["SERVER_DASHBOARD", "WORK_ORDER_MANAGEMENT", "API_ACCESS"],
            new Dictionary<string, int> { ["maxClients"] = 100, ["maxMachines"] = 1 },
            ["SunucuPanel"]),
        Profile(
            "ServerPanel",
            "RalroRo Sunucu Panel / LAN",
            "LanServer",
            "ETIKETLEME",
            "Server",
            ["SERVER_DASHBOARD", "WORK_ORDER_MANAGEMENT", "API_ACCESS"],
            new Dictionary<string, int> { ["maxClients"] = 100, ["maxMachines"] = 1 },
            ["SunucuPanel"]),
        Profile(
            "ServerPanel",
            "RalroRo Sunucu Panel / Local",
            "LocalSinglePc",
            "ETIKETLEME",
            "Server",
            ["SERVER_DASHBOARD", "WORK_ORDER_MANAGEMENT", "API_ACCESS"],
            new Dictionary<string, int> { ["maxClients"] = 100, ["maxMachines"] = 1 },
            ["SunucuPanel"]),
        Profile(
            "LicenseCenter",
            "RalroRo Lisans Merkezi",
            "WindowsStandalone",
            "LISANS_YONETIMI",
            "Admin",
            ["LICENSE_APPROVE", "LICENSE_REVOKE", "PRODUCT_CATALOG"],
            new Dictionary<string, int> { ["maxAdminUsers"] = 5 }),
        Profile(
            "LicenseAdminMobile",
            "RalroRo Lisans Admin Mobil",
            "Android",
            "MOBIL_ADMIN",
            "AdminMobile",
            ["LICENSE_APPROVE", "MOBILE_ADMIN"],
            new Dictionary<string, int> { ["maxDevices"] = 1 },
            ["AdminMobile"]),
        Profile(
            "MesaiPro",
            "RalroRo Mesai Pro",
            "Android",
            "MOBIL",
            "Mobile",
            ["MOBILE_ATTENDANCE", "OFFLINE_CACHE"],
            new Dictionary<string, int> { ["maxDevices"] = 1 }),
        Profile(
            "ServerPanelMobile",
            "RalroRo Sunucu Panel Mobil",
            "Android",
            "MOBIL",
            "Mobile",
            ["MOBILE_DASHBOARD", "PUSH_STATUS"],
            new Dictionary<string, int> { ["maxDevices"] = 1 }),
        Profile(
            "JustCode",
            "RalroRo JustCode",
            "WindowsStandalone",
            "KODLAMA",
            "Standard",
            ["CODE_EDITOR", "LOCAL_RUNTIME"],
            new Dictionary<string, int> { ["maxMachines"] = 1 },
            ["CodeEditor"]),
        Profile(
            "WebLicenseGateway",
            "RalroRo Web License Gateway",
            "WebHosted",
            "API_GATEWAY",
            "Gateway",
            ["LICENSE_REQUEST_API", "LICENSE_DOWNLOAD_API"],
            new Dictionary<string, int> { ["maxRequestsPerDay"] = 10000 }),
        Profile(
            "ProductionPlanner",
            "RalroRo Planlamacı Paneli",
            "WindowsServer",
            "PLANLAMA",
            "Planner",
            ["PRODUCTION_PLANNING"],
            new Dictionary<string, int> { ["maxUsers"] = 10 })
    ];
}
