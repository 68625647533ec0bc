/*
 * Loads and saves the ÖZEL profile document as JSON under the profiles root. Reads go through
 * AtomicFileWriter.ReadJsonWithBackupAsync, so a main file that does not parse falls back to its
 * .bak copy. Saves check every profile first and then write through
 * AtomicFileWriter.WriteJsonAsync.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

/// <summary>
/// The ÖZEL (dynamic) profiles file, profiles/OZEL_DINAMIK_PROFILLER.json.
/// </summary>
public sealed class SpecialPrintProfileStore
{
    public const string FileName = "OZEL_DINAMIK_PROFILLER.json";

    /// <summary>
    /// The web defaults give camelCase names and case-insensitive reading. Comments and trailing
    /// commas in a hand-edited file are tolerated, and enums are written as names. One options
    /// object serves both load and save, so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ApplicationDataPaths _paths;

    public SpecialPrintProfileStore(ApplicationDataPaths paths) => _paths = paths ?? throw new ArgumentNullException(nameof(paths));

    public string FilePath => Path.Combine(_paths.ProfilesRoot, FileName);

    /// <summary>
    /// A missing file is an empty document. A damaged file throws, so the caller decides whether to
    /// go on with an empty document; it is never overwritten here.
    /// </summary>
    public async Task<SpecialPrintProfileDocument> LoadDocumentAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath))
        {
            return new SpecialPrintProfileDocument();
        }

        // A file holding JSON null deserializes to null and is treated as an empty document.
        var document = await AtomicFileWriter.ReadJsonWithBackupAsync<SpecialPrintProfileDocument>(FilePath, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? new SpecialPrintProfileDocument();
        // These steps normalise the document: callers never see a null list, null entries or a
        // null active id.
        document.Profiles ??= [];
        document.Profiles.RemoveAll(x => x is null);
        document.ActiveProfileId ??= string.Empty;
        return document;
    }

    public Task SaveDocumentAsync(SpecialPrintProfileDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Every profile is validated before anything is written, so if Validate throws, the file
        // on disk stays as it was.
        foreach (var profile in document.Profiles)
        {
            profile.Validate();
        }

        // Creates the profiles folder so the first save also works when it does not exist yet.
        Directory.CreateDirectory(_paths.ProfilesRoot);
        return AtomicFileWriter.WriteJsonAsync(FilePath, document, JsonOptions, cancellationToken);
    }
}
