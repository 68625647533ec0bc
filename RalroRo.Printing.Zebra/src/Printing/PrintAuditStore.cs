/*
 * Keeps a per-job audit trail as one indented JSON array file per job id under a root folder, with
 * enum values written by name. AppendAsync reads the job's whole existing list through the
 * backup-aware reader, adds the entry, and rewrites the file through AtomicFileWriter, so each
 * append reads and writes that job's full file. LoadAsync reads the same file and returns an empty
 * list when none exists. Both methods find the file through BuildPath.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Baskı sonrası çok küçük, anonim operasyonel kayıt kalıcılığı.
/// Ürün/koli içeriği loglanmaz; yalnızca jobId + label key + stage + status tutulur.
/// </summary>
public sealed class PrintAuditStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the file shape
    /// follows those conventions and not the C# member names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _root;

    public PrintAuditStore(string root)
    {
        _root = root;
    }

    public string Root => _root;

    public async Task AppendAsync(PrintAuditEntry entry, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_root);
        var path = BuildPath(entry.JobId);

        var entries = new List<PrintAuditEntry>();
        if (File.Exists(path))
        {
            // A null result from the reader becomes an empty list, so the append still writes a
            // file containing just the new entry.
            entries = await AtomicFileWriter.ReadJsonWithBackupAsync<List<PrintAuditEntry>>(path, JsonOptions, cancellationToken).ConfigureAwait(false)
                      ?? new List<PrintAuditEntry>();
        }

        entries.Add(entry);
        await AtomicFileWriter.WriteJsonAsync(path, entries, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PrintAuditEntry>> LoadAsync(string jobId, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_root);
        var path = BuildPath(jobId);
        if (!File.Exists(path)) return Array.Empty<PrintAuditEntry>();
        return await AtomicFileWriter.ReadJsonWithBackupAsync<List<PrintAuditEntry>>(path, JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? new List<PrintAuditEntry>();
    }

    public string BuildPath(string jobId)
        => Path.Combine(_root, SanitizeFileName(jobId) + ".json");

    /// <summary>
    /// Each character that is invalid in file names becomes '_', so "a/b" maps to "a_b". A blank or
    /// whitespace-only id maps to "unknown", so all such jobs share one file.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            value = value.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
    }
}
