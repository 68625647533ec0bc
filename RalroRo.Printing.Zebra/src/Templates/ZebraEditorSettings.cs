/*
 * Holds the editor's persisted choices with their defaults and stores them as indented JSON in the
 * config folder. Loading reads through AtomicFileWriter, so a broken main file falls back to its
 * .bak copy, and a read failure yields a fresh defaults object instead of an exception. Saving
 * creates the config folder and writes through AtomicFileWriter.WriteJsonAsync.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Templates;

/// <summary>
/// Editor choices kept between runs (config/zebra-editor-settings.json): printer endpoint, last
/// label type and template, offsets, print speed/darkness/direction, grid, zoom and data start row.
/// </summary>
public sealed class ZebraEditorSettings
{
    /// <summary>
    /// These initialisers apply both to a new object and to any property missing from an older
    /// settings file, because the deserializer only sets the properties present in the JSON.
    /// </summary>
    public string PrinterIpAddress { get; set; } = "127.0.0.1";
    public int PrinterPort { get; set; } = 9100;
    public string LastLabelType { get; set; } = "Product";
    public string LastTemplateFileName { get; set; } = "PRODUCT.json";
    public string LastDynamicProfileName { get; set; } = string.Empty;
    public decimal XOffsetMm { get; set; }
    public decimal YOffsetMm { get; set; }
    public decimal PrintMarginMm { get; set; } = 1.0m;
    public bool AutoFitCodeModuleToElementArea { get; set; }
    public int Darkness { get; set; } = 18;
    public int PrintSpeedIps { get; set; } = 4;
    public string PrintDirection { get; set; } = "N";
    public bool GridVisible { get; set; } = true;
    public int ZoomPercent { get; set; } = 220;
    public int DataStartRowNumber { get; set; } = 1;

    /// <summary>Version of the shipped default templates last applied; 0 means none yet.</summary>
    public int AppliedDefaultTemplateVersion { get; set; }
}

public sealed class ZebraEditorSettingsStore
{
    public const string FileName = "zebra-editor-settings.json";

    /// <summary>
    /// These are the same options as the profile store uses: camelCase names, comments and trailing
    /// commas accepted, and enums as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ApplicationDataPaths _paths;

    public ZebraEditorSettingsStore(ApplicationDataPaths paths) => _paths = paths ?? throw new ArgumentNullException(nameof(paths));

    public string FilePath => Path.Combine(_paths.ConfigRoot, FileName);

    /// <summary>A missing or unreadable file gives the defaults, so the editor always starts.</summary>
    public async Task<ZebraEditorSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // JsonException covers the case where the main file and its backup both fail to parse, and
        // the IO and access exceptions cover locked or unreadable files. Other exceptions, such as
        // cancellation, still reach the caller.
        try
        {
            // The reader returns null when neither the file nor its .bak exists, which gives the
            // defaults.
            return await AtomicFileWriter.ReadJsonWithBackupAsync<ZebraEditorSettings>(FilePath, JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? new ZebraEditorSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new ZebraEditorSettings();
        }
    }

    /// <summary>
    /// A save always writes the whole object, so every property in the file is replaced by the
    /// current values.
    /// </summary>
    public Task SaveAsync(ZebraEditorSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Creates the config folder so the first save also works when it does not exist yet.
        Directory.CreateDirectory(_paths.ConfigRoot);
        return AtomicFileWriter.WriteJsonAsync(FilePath, settings, JsonOptions, cancellationToken);
    }
}
