/*
 * Builds the fixed folder layout for the application's writable data from a single root and can
 * create it on disk. CreateDefault picks the root. The private constructor derives every subfolder
 * and file path as plain strings without touching the disk. EnsureCreated then makes the
 * directories. SeedDirectoryIfMissing copies starting files into a target folder without
 * overwriting anything already there.
 */
namespace RalroRo.Printing.Zebra.Storage;

/// <summary>
/// Uygulama mutable verisi için Windows veri kökü.
/// </summary>
public sealed class ApplicationDataPaths
{
    public const string CompanyDirectoryName = "RalroRo";
    public const string ProductDirectoryName = "ZebraZT411";

    /// <summary>
    /// Private, so instances come only from CreateDefault. Print state, audit, jobs and runtime sit
    /// under the data folder, and the other folders sit directly under the root.
    /// </summary>
    private ApplicationDataPaths(string root)
    {
        Root = root;
        ConfigRoot = Path.Combine(root, "config");
        DataRoot = Path.Combine(root, "data");
        PrintStateRoot = Path.Combine(DataRoot, "print-state");
        AuditRoot = Path.Combine(DataRoot, "audit");
        JobsRoot = Path.Combine(DataRoot, "jobs");
        RuntimeRoot = Path.Combine(DataRoot, "runtime");
        TemplatesRoot = Path.Combine(root, "templates");
        ProfilesRoot = Path.Combine(root, "profiles");
        LicenseRoot = Path.Combine(root, "license");
        HistoryRoot = Path.Combine(root, "history");
        BackupRoot = Path.Combine(root, "backups");
        TempRoot = Path.Combine(root, "temp");
        // These two are file paths inside the config folder. EnsureCreated makes their folder but
        // never the files themselves.
        HardwareDevicesFile = Path.Combine(ConfigRoot, "hardware-devices.json");
        KoliPrintOrderSettingsFile = Path.Combine(ConfigRoot, "koli-print-order.json");
    }

    public string Root { get; }
    public string ConfigRoot { get; }
    public string DataRoot { get; }
    public string PrintStateRoot { get; }
    public string AuditRoot { get; }
    public string JobsRoot { get; }
    public string RuntimeRoot { get; }
    public string TemplatesRoot { get; }
    public string ProfilesRoot { get; }
    public string LicenseRoot { get; }
    public string HistoryRoot { get; }
    public string BackupRoot { get; }
    public string TempRoot { get; }
    public string HardwareDevicesFile { get; }
    public string KoliPrintOrderSettingsFile { get; }

    public static ApplicationDataPaths CreateDefault()
    {
        // Tries the machine-wide data folder first, then the per-user local folder. If both come
        // back blank, it uses the application's own base directory.
        var commonProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(commonProgramData))
        {
            commonProgramData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        if (string.IsNullOrWhiteSpace(commonProgramData))
        {
            commonProgramData = AppContext.BaseDirectory;
        }

        // Example: with the common data folder at C:\ProgramData the root becomes
        // C:\ProgramData\RalroRo\ZebraZT411.
        var root = Path.Combine(commonProgramData, CompanyDirectoryName, ProductDirectoryName);
        return new ApplicationDataPaths(root);
    }

    public void EnsureCreated()
    {
        // CreateDirectory returns quietly for folders that already exist, so repeated calls leave
        // existing folders and their contents as they are.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ConfigRoot);
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(PrintStateRoot);
        Directory.CreateDirectory(AuditRoot);
        Directory.CreateDirectory(JobsRoot);
        Directory.CreateDirectory(RuntimeRoot);
        Directory.CreateDirectory(TemplatesRoot);
        Directory.CreateDirectory(ProfilesRoot);
        Directory.CreateDirectory(LicenseRoot);
        Directory.CreateDirectory(HistoryRoot);
        Directory.CreateDirectory(BackupRoot);
        Directory.CreateDirectory(TempRoot);
    }

    public void SeedDirectoryIfMissing(string sourceDirectory, string targetDirectory)
    {
        // A blank or nonexistent source is a silent no-op rather than an error.
        if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory)) return;
        Directory.CreateDirectory(targetDirectory);

        // Walks all subfolders and mirrors their structure, so source\a\b.json lands at
        // target\a\b.json.
        foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDirectory, sourceFile);
            var targetFile = Path.Combine(targetDirectory, relative);
            var targetParent = Path.GetDirectoryName(targetFile);
            if (!string.IsNullOrWhiteSpace(targetParent)) Directory.CreateDirectory(targetParent);
            // Files already present in the target are left alone, so edits made there survive
            // later seeding.
            if (!File.Exists(targetFile)) File.Copy(sourceFile, targetFile, overwrite: false);
        }
    }
}
