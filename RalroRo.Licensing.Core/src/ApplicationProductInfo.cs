/*
 * Describes the installed product and its host machine, and renders that description as two
 * display texts. FromProfile copies the licensing fields from a ProductLicenseProfile and resolves
 * the two paths. It leaves ProductDeviceId and InstallationId empty, so a caller must assign them
 * afterwards. Machine name, OS, runtime and build date come from property initializers, which run
 * when the object is constructed. ToAboutSummaryText gives a two-line name and version pair, while
 * ToTechnicalDetailsText lists every field.
 */
namespace RalroRo.Licensing.Core;

public sealed class ApplicationProductInfo
{
    public string ProductId { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string DeploymentMode { get; set; } = string.Empty;
    public string UsageType { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the moment the object is created unless a caller assigns it.
    /// </summary>
    public DateTimeOffset BuildDateUtc { get; set; } = DateTimeOffset.UtcNow;
    public string InstallPath { get; set; } = AppContext.BaseDirectory;
    public string ProgramDataPath { get; set; } = @"C:\ProgramData\RalroRo\Licensing";
    public string RunMode { get; set; } = "Offline-first";
    public string MachineName { get; set; } = Environment.MachineName;
    public string OsInfo { get; set; } = Environment.OSVersion.VersionString;
    public string DotNetRuntime { get; set; } = Environment.Version.ToString();

    /// <summary>
    /// ProductId is written in the hyphenated "D" Guid form. A null or whitespace installPath falls
    /// back to AppContext.BaseDirectory. A null or whitespace programDataPath falls back to the
    /// profile's ProgramDataLicensePath, so the hard-coded default on ProgramDataPath does not
    /// apply here. The null-forgiving operators are sound because the whitespace check has already
    /// excluded null.
    /// </summary>
    public static ApplicationProductInfo FromProfile(ProductLicenseProfile profile, string version, string? installPath = null, string? programDataPath = null) => new()
    {
        ProductId = profile.ProductId.ToString("D"),
        ProductCode = profile.ProductCode,
        DisplayName = profile.DisplayName,
        ProductRole = profile.ProductRole,
        DeploymentMode = profile.DeploymentMode,
        UsageType = profile.UsageType,
        LicenseScope = profile.LicenseScope,
        Version = version,
        InstallPath = string.IsNullOrWhiteSpace(installPath) ? AppContext.BaseDirectory : installPath!,
        ProgramDataPath = string.IsNullOrWhiteSpace(programDataPath) ? profile.ProgramDataLicensePath : programDataPath!
    };

    public string ToAboutSummaryText() =>
        $"Sürüm Adı : {DisplayName}{Environment.NewLine}Sürümü    : {Version}";

    /// <summary>
    /// Emits one "label : value" line per field in this fixed order, joined without a trailing
    /// newline. BuildDateUtc uses the round-trip "O" format, which keeps the offset.
    /// </summary>
    public string ToTechnicalDetailsText() =>
        string.Join(Environment.NewLine,
        [
            "ProductRole      : " + ProductRole,
            "ProductId        : " + ProductId,
            "ProductCode      : " + ProductCode,
            "ProductDeviceId  : " + ProductDeviceId,
            "InstallationId   : " + InstallationId,
            "DeploymentMode   : " + DeploymentMode,
            "UsageType        : " + UsageType,
            "LicenseScope     : " + LicenseScope,
            $"Build tarihi UTC : {BuildDateUtc:O}",
            "Kurulum yolu     : " + InstallPath,
            "ProgramData yolu : " + ProgramDataPath,
            "Çalışma modu     : " + RunMode,
            "Makine adı       : " + MachineName,
            "OS bilgisi       : " + OsInfo,
            ".NET runtime     : " + DotNetRuntime
        ]);
}
