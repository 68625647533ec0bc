/*
 * Fixed identifiers for the credential accounts are kept as constants so every caller uses
 * identical strings, and All collects the seven of them.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

public static class ProductCredentialAccountIds
{
    public const string ServerPanelAdmin = "sunucu-panel-admin";
    public const string MobilePanel = "mobil-panel";
    public const string ServerPanelServiceRoot = "sunucu-panel-service-root";
    public const string LicenseCenterAuthorized = "license-center-authorized";
    public const string ServerParkurRoot = "sunucu-parkur-root";
    public const string SingleParkurRoot = "tek-parkur-root";
    public const string WeigherRoot = "tarti-root";

    /// <summary>
    /// Lists each constant above once, in declaration order; a new constant must be added here as
    /// well to appear in All.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        ServerPanelAdmin,
        MobilePanel,
        ServerPanelServiceRoot,
        LicenseCenterAuthorized,
        ServerParkurRoot,
        SingleParkurRoot,
        WeigherRoot
    ];
}
