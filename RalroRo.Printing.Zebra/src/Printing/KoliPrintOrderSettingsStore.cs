/*
 * Stores the koli print-order settings as indented, web-style JSON through AtomicFileWriter, at
 * the file path taken from ApplicationDataPaths. LoadAsync returns defaults when the reader yields
 * nothing, and otherwise passes the loaded document through Normalize. SaveAsync rejects an
 * undefined mode, builds a fresh document with the current time, and normalizes it before writing.
 * Normalize is the one place where the ranges are enforced, so the load and save paths keep the
 * same limits.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Printing;

public sealed record KoliPrintOrderSettingsDocument
{
    /// <summary>
    /// Normalize raises any lower value to 2, so a file that stores 1 loads as 2.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;
    public int KoliIcerigi { get; init; } = 12;
    public int KoliKopyaAdedi { get; init; } = 1;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public KoliPrintOrderMode KoliPrintOrderMode { get; init; }
    public string UpdatedBy { get; init; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public static KoliPrintOrderSettingsDocument CreateDefault() => new();

    public KoliPrintOrderSettingsDocument Normalize()
    {
        // A mode outside the enum's defined members, such as an unknown number in the file, falls
        // back to the enum's default member instead of throwing.
        var mode = Enum.IsDefined(typeof(KoliPrintOrderMode), KoliPrintOrderMode)
            ? KoliPrintOrderMode
            : default(KoliPrintOrderMode);
        // Clamping examples: KoliIcerigi 0 becomes 1 and 1500 becomes 999, KoliKopyaAdedi 150
        // becomes 99; a default timestamp is replaced by the current time.
        return this with
        {
            SchemaVersion = Math.Max(2, SchemaVersion),
            KoliIcerigi = Math.Clamp(KoliIcerigi, 1, 999),
            KoliKopyaAdedi = Math.Clamp(KoliKopyaAdedi, 1, 99),
            KoliPrintOrderMode = mode,
            UpdatedAtUtc = UpdatedAtUtc == default ? DateTimeOffset.UtcNow : UpdatedAtUtc
        };
    }
}

public sealed class KoliPrintOrderSettingsStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly ApplicationDataPaths _paths;

    public KoliPrintOrderSettingsStore(ApplicationDataPaths paths) => _paths = paths ?? throw new ArgumentNullException(nameof(paths));

    public string FilePath => _paths.KoliPrintOrderSettingsFile;

    public async Task<KoliPrintOrderSettingsDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await AtomicFileWriter.ReadJsonWithBackupAsync<KoliPrintOrderSettingsDocument>(FilePath, JsonOptions, cancellationToken).ConfigureAwait(false);
        // Only a loaded document is normalized, so out-of-range values on disk never reach
        // callers.
        return loaded is null ? KoliPrintOrderSettingsDocument.CreateDefault() : loaded.Normalize();
    }

    public Task SaveAsync(KoliPrintOrderMode mode, int koliIcerigi, int koliKopyaAdedi, string? updatedBy, CancellationToken cancellationToken = default)
    {
        // Unlike on load, an undefined mode is an error here rather than being silently defaulted.
        if (!Enum.IsDefined(typeof(KoliPrintOrderMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode), mode, "Geçersiz koli baskı sıra modu.");
        var document = new KoliPrintOrderSettingsDocument
        {
            KoliPrintOrderMode = mode,
            KoliIcerigi = Math.Clamp(koliIcerigi, 1, 999),
            KoliKopyaAdedi = Math.Clamp(koliKopyaAdedi, 1, 99),
            UpdatedBy = updatedBy ?? string.Empty,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        // The counts are already clamped, so Normalize here mainly pins SchemaVersion to at least
        // 2.
        return AtomicFileWriter.WriteJsonAsync(FilePath, document.Normalize(), JsonOptions, cancellationToken);
    }
}
