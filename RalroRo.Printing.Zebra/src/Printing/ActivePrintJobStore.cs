/*
 * Persists the active print job as a JSON snapshot at a fixed path under the runtime root. It also
 * keeps a per-job copy of the job's data file under the jobs root. Loading and saving both go
 * through AtomicFileWriter with the same serializer options, so a saved snapshot is read back with
 * matching rules. Clearing deletes the snapshot file. CopySourceToJobFolderAsync writes the data
 * file into a folder named after the sanitized job id. ComputeFileHashShort gives a short SHA-256
 * fingerprint of a file.
 */
using RalroRo.Printing.Zebra.Storage;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRo.Printing.Zebra.Printing;

// Responsibility: active-job.json + jobs/{jobId}/source.* kalıcı kaydı.
public sealed class ActivePrintJobStore
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading. The string enum
    /// converter stores KoliPrintOrderMode by name rather than number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _runtimeRoot = default!;

    private readonly string _jobsRoot = default!;

    public ActivePrintJobStore(string runtimeRoot, string jobsRoot)
    {
        _runtimeRoot = runtimeRoot;
        _jobsRoot = jobsRoot;
    }

    public string RuntimeRoot => _runtimeRoot;

    public string JobsRoot => _jobsRoot;

    public string ActiveSnapshotPath => Path.Combine(_runtimeRoot, "active-job.json");

    public async Task<ActivePrintJobSnapshot?> LoadActiveAsync(CancellationToken cancellationToken = default)
    {
        // Creates the runtime folder as a side effect of loading. Returns null when nothing has
        // been saved or the snapshot was cleared.
        Directory.CreateDirectory(_runtimeRoot);

        if (!File.Exists(ActiveSnapshotPath))
        {
            return null;
        }

        return await AtomicFileWriter.ReadJsonWithBackupAsync<ActivePrintJobSnapshot>(
            ActiveSnapshotPath,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveActiveAsync(ActivePrintJobSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        Directory.CreateDirectory(_runtimeRoot);

        await AtomicFileWriter.WriteJsonAsync(
            ActiveSnapshotPath,
            snapshot,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes synchronously and returns an already completed task. Does nothing when no snapshot
    /// file exists.
    /// </summary>
    public Task ClearActiveAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_runtimeRoot);

        if (File.Exists(ActiveSnapshotPath))
        {
            File.Delete(ActiveSnapshotPath);
        }

        return Task.CompletedTask;
    }

    public async Task<string> CopySourceToJobFolderAsync(string jobId, string dataFilePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFilePath);

        if (!File.Exists(dataFilePath))
        {
            throw new FileNotFoundException("Aktif iş kaynak dosyası bulunamadı.", dataFilePath);
        }

        string safeJobId = SanitizeFileName(jobId);
        string jobDir = Path.Combine(_jobsRoot, safeJobId);
        Directory.CreateDirectory(jobDir);

        // The extension is kept, so "order.csv" becomes jobs/<id>/source.csv, and a file without
        // one becomes source.dat.
        string extension = Path.GetExtension(dataFilePath);

        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".dat";
        }

        string targetPath = Path.Combine(jobDir, "source" + extension);

        // If the input already is the target copy, opening it for reading and again with
        // FileMode.Create would truncate the file being read. Returning early keeps it intact.
        // Paths are compared in full and ignoring case.
        if (string.Equals(Path.GetFullPath(dataFilePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
        {
            return targetPath;
        }

        using var source = new FileStream(
            dataFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        // FileMode.Create overwrites any earlier copy, and FileShare.None blocks other openers
        // while it is written.
        using var target = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.WriteThrough);

        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        // FlushAsync empties the stream's buffer first. Flush(true) then asks the OS to push the
        // data to disk before the path is returned.
        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
        target.Flush(flushToDisk: true);

        return targetPath;
    }

    /// <summary>
    /// Returns "MISSING" for an absent file. Otherwise the 32-byte SHA-256 becomes 64 uppercase hex
    /// characters, and only the first 16 are kept, which is 64 bits of the hash.
    /// </summary>
    public static string ComputeFileHashShort(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return "MISSING";
        }

        using FileStream stream = File.OpenRead(filePath);
        using SHA256 sha = SHA256.Create();

        byte[] hash = sha.ComputeHash(stream);
        string hex = Convert.ToHexString(hash);

        return hex[..16];
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_', so "A/B" becomes "A_B".
    /// An empty or whitespace-only value becomes "unknown".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
    }
}
