/*
 * Describes how one product is licensed: its identity, role, deployment and usage, edition,
 * features, limits, storage paths and gateway URL. Create normalizes the role, deployment mode and
 * usage type through LicenseScopeBuilder. It then looks up the product ID and code in
 * ProductIdentityCatalog by the normalized role. Any missing storage path is filled in under a
 * program data root chosen from environment variables. LicenseScope is rebuilt from the three
 * stored values on every read, so it always matches the init-only properties.
 */
using System.Collections.Generic;
using System;
using System.IO;

namespace RalroRo.Licensing.Core;

public sealed record ProductLicenseProfile
{
    public required Guid ProductId { get; init; }
    public required string ProductCode { get; init; }
    public required string ProductRole { get; init; }
    public required string DisplayName { get; init; }
    public required string DeploymentMode { get; init; }
    public required string UsageType { get; init; }
    public string DefaultEdition { get; init; } = "Standard";
    public IReadOnlyList<string> RequiredFeatures { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, int> DefaultLimits { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// These defaults apply only when the record is built with an object initializer; Create
    /// replaces them with per-role paths under the resolved root.
    /// </summary>
    public string ProgramDataLicensePath { get; init; } = @"C:\ProgramData\RalroRo\Licensing";
    public string RequestSavePath { get; init; } = @"C:\ProgramData\RalroRo\Licensing\Requests";
    public string LicenseFileName { get; init; } = "license.lic";
    public bool IsActive { get; init; } = true;
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    public string GatewayBaseUrl { get; init; } = "https://license.example/license-api/index.php";
    public string LicenseScope => LicenseScopeBuilder.Build(ProductRole, DeploymentMode, UsageType);

    public static ProductLicenseProfile Create(
        string productRole,
        string displayName,
        string deploymentMode,
        string usageType,
        string edition = "Standard",
        IReadOnlyList<string>? features = null,
        IReadOnlyDictionary<string, int>? limits = null,
        string? programDataLicensePath = null,
        string? requestSavePath = null,
        IReadOnlyList<string>? aliases = null,
        string gatewayBaseUrl = "https://license.example/license-api/index.php")
    {
        // Normalization runs first because the catalog lookup, the stored role and the default
        // path segments all use the normalized values.
        productRole = LicenseScopeBuilder.NormalizeToken(productRole);
        deploymentMode = LicenseScopeBuilder.NormalizeToken(deploymentMode);
        usageType = LicenseScopeBuilder.NormalizeUsageType(usageType);
        var identity = ProductIdentityCatalog.Resolve(productRole);
        var programDataRoot = ResolveProgramDataRoot();

        return new ProductLicenseProfile
        {
            ProductId = identity.ProductId,
            ProductCode = identity.ProductCode,
            ProductRole = productRole,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? productRole : displayName.Trim(),
            DeploymentMode = deploymentMode,
            UsageType = usageType,
            DefaultEdition = string.IsNullOrWhiteSpace(edition) ? "Standard" : edition.Trim(),
            RequiredFeatures = features ?? Array.Empty<string>(),
            DefaultLimits = limits ?? new Dictionary<string, int>(),
            ProgramDataLicensePath = string.IsNullOrWhiteSpace(programDataLicensePath) ? Path.Combine(programDataRoot, "Licensing", "Licenses", productRole, deploymentMode) : programDataLicensePath,
            RequestSavePath = string.IsNullOrWhiteSpace(requestSavePath) ? Path.Combine(programDataRoot, "Licensing", "Requests", productRole, "pending") : requestSavePath,
            Aliases = aliases ?? Array.Empty<string>(),
            GatewayBaseUrl = string.IsNullOrWhiteSpace(gatewayBaseUrl) ? "https://license.example/license-api/index.php" : gatewayBaseUrl.TrimEnd('/')
        };
    }

    private static string ResolveProgramDataRoot()
    {
        // JT_PROGRAM_DATA_ROOT wins over RalroRo__ProgramDataRoot. Blank values count as unset,
        // and the first one set is made absolute.
        var value = Environment.GetEnvironmentVariable("JT_PROGRAM_DATA_ROOT");
        if (string.IsNullOrWhiteSpace(value))
        {
            value = Environment.GetEnvironmentVariable("RalroRo__ProgramDataRoot");
        }

        if (!string.IsNullOrWhiteSpace(value))
        {
            return Path.GetFullPath(value.Trim());
        }

        // With neither variable set, a RalroRo folder under the shared application data folder is
        // used; if GetFolderPath returns an empty string, the root falls through to a folder
        // beside the application's base directory.
        var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(commonApplicationData))
        {
            return Path.Combine(commonApplicationData, "RalroRo");
        }

        return Path.Combine(AppContext.BaseDirectory, "RalroRoProgramData");
    }
}
