using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Templates;

/// <summary>
/// The last saved print set-up of one label type (ÜRÜN or KOLİ): its template together with speed,
/// darkness, direction, grid and zoom.
/// </summary>
public sealed class ZebraLabelPrintProfile
{
    public LabelType LabelType { get; set; }
    public LabelTemplate? Template { get; set; }
    public int PrintSpeedIps { get; set; } = 4;
    public int Darkness { get; set; } = 18;
    public string PrintDirection { get; set; } = "N";
    public bool GridVisible { get; set; } = true;
    public int ZoomPercent { get; set; } = 220;
    public string SavedBy { get; set; } = string.Empty;
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public static ZebraLabelPrintProfile FromTemplate(
        LabelTemplate template,
        string createdBy,
        int printSpeedIps,
        int darkness,
        string printDirection,
        bool gridVisible,
        int zoomPercent)
    {
        ArgumentNullException.ThrowIfNull(template);
        return new ZebraLabelPrintProfile
        {
            LabelType = template.LabelType,
            Template = template,
            PrintSpeedIps = printSpeedIps,
            Darkness = darkness,
            // A blank direction is stored as the normal "N" orientation.
            PrintDirection = string.IsNullOrWhiteSpace(printDirection) ? "N" : printDirection.Trim().ToUpperInvariant(),
            GridVisible = gridVisible,
            ZoomPercent = zoomPercent,
            SavedBy = createdBy ?? string.Empty,
            SavedAtUtc = DateTimeOffset.UtcNow
        };
    }
}

/// <summary>
/// One file per label type under the profiles folder: URUN_SON_KAYDEDILEN_PRINT_PROFILE.json and
/// KOLI_SON_KAYDEDILEN_PRINT_PROFILE.json (the same names the source defaults are written under).
/// </summary>
public sealed class ZebraLabelPrintProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ApplicationDataPaths _paths;

    public ZebraLabelPrintProfileStore(ApplicationDataPaths paths) => _paths = paths ?? throw new ArgumentNullException(nameof(paths));

    public string GetPath(LabelType labelType) => Path.Combine(
        _paths.ProfilesRoot,
        labelType == LabelType.Box ? "KOLI_SON_KAYDEDILEN_PRINT_PROFILE.json" : "URUN_SON_KAYDEDILEN_PRINT_PROFILE.json");

    /// <summary>
    /// Null when no profile is saved. A file whose template is missing or invalid throws, so the
    /// caller can rebuild the profile from the template file.
    /// </summary>
    public async Task<ZebraLabelPrintProfile?> LoadAsync(LabelType labelType, CancellationToken cancellationToken = default)
    {
        var path = GetPath(labelType);
        if (!File.Exists(path))
        {
            return null;
        }

        var profile = await AtomicFileWriter.ReadJsonWithBackupAsync<ZebraLabelPrintProfile>(path, JsonOptions, cancellationToken).ConfigureAwait(false);
        if (profile?.Template is null)
        {
            throw new InvalidDataException("Baskı profili şablon içermiyor: " + path);
        }

        profile.Template.Validate();
        // The file decides nothing about its own type: a profile is always read as the type it is stored under.
        profile.LabelType = labelType;
        return profile;
    }

    public Task SaveAsync(ZebraLabelPrintProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.Template is null)
        {
            throw new InvalidOperationException("Şablonu olmayan baskı profili kaydedilemez.");
        }

        profile.Template.Validate();
        Directory.CreateDirectory(_paths.ProfilesRoot);
        return AtomicFileWriter.WriteJsonAsync(GetPath(profile.LabelType), profile, JsonOptions, cancellationToken);
    }
}
