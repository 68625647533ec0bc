/*
 * Keeps a rolling JSON journal of startup stages in one file under the runtime root. AppendAsync
 * reads the whole document through LoadAsync, puts the new entry at the front, caps the list and
 * writes everything back through AtomicFileWriter. Nothing is cached between calls, so each append
 * rereads the file from disk.
 */
using System.Globalization;
using System.Text.Json;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Startup;

public sealed class StartupBootEntry
{
    /// <summary>
    /// Utc, MachineName and ProcessId are filled from the current process when the object is
    /// constructed. Deserialization can then overwrite them with the stored values.
    /// </summary>
    public DateTimeOffset Utc { get; set; } = DateTimeOffset.UtcNow;
    public StartupBootStage Stage { get; set; }
    public string Message { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string MachineName { get; set; } = Environment.MachineName;
    public string ProcessId { get; set; } = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
}

public sealed class StartupBootJournalDocument
{
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<StartupBootEntry> Entries { get; set; } = Array.Empty<StartupBootEntry>();
}

public sealed class StartupBootJournal
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _path;

    public StartupBootJournal(string runtimeRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);
        // The directory is created here so that later reads and writes only have to deal with the
        // file itself.
        Directory.CreateDirectory(runtimeRoot);
        _path = System.IO.Path.Combine(runtimeRoot, "startup-boot-journal.json");
    }

    public string Path => _path;

    public async Task AppendAsync(StartupBootStage stage, string message, string? userName = null, CancellationToken cancellationToken = default)
    {
        var document = await LoadAsync(cancellationToken).ConfigureAwait(false) ?? new StartupBootJournalDocument();
        var list = document.Entries.ToList();
        // Inserting at index 0 keeps the newest entry first, so the cap below drops the oldest.
        // With 200 stored entries, the new one makes 201 and Take(200) discards the last.
        list.Insert(0, new StartupBootEntry
        {
            Utc = DateTimeOffset.UtcNow,
            Stage = stage,
            Message = Sanitize(message),
            UserName = Sanitize(userName)
        });

        // En son 200 kaydı tut; eski kayıtlar operasyon sırasında şişmesin.
        if (list.Count > 200)
        {
            list = list.Take(200).ToList();
        }

        await AtomicFileWriter.WriteJsonAsync(
            _path,
            new StartupBootJournalDocument
            {
                UpdatedUtc = DateTimeOffset.UtcNow,
                Entries = list
            },
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<StartupBootJournalDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await AtomicFileWriter.ReadJsonWithBackupAsync<StartupBootJournalDocument>(_path, JsonOptions, cancellationToken).ConfigureAwait(false)
                   ?? new StartupBootJournalDocument();
        }
        catch
        {
            // Any read or parse failure yields an empty document, so a damaged journal does not
            // block an append. The next append then starts a fresh list.
            return new StartupBootJournalDocument();
        }
    }

    private static string Sanitize(string? value)
    {
        // Null becomes empty and surrounding whitespace is trimmed before the 500-character cap.
        // For example, a 600-character message keeps its first 500 characters.
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Length <= 500 ? normalized : normalized[..500];
    }
}
