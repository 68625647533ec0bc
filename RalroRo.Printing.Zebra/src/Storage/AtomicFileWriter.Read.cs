using System.Text.Json;

namespace RalroRo.Printing.Zebra.Storage;

public static partial class AtomicFileWriter
{
    /// <summary>
    /// Reads a JSON file written by WriteJsonAsync. When the file is missing or does not parse, the
    /// .bak copy left by the last replace is read instead. Returns null (default) when neither file
    /// exists; throws the JsonException of the main file when both exist and neither parses.
    /// </summary>
    public static async Task<T?> ReadJsonWithBackupAsync<T>(string path, JsonSerializerOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);

        var backupPath = path + ".bak";
        if (!File.Exists(path))
        {
            return File.Exists(backupPath)
                ? await ReadJsonFileAsync<T>(backupPath, options, cancellationToken).ConfigureAwait(false)
                : default;
        }

        try
        {
            return await ReadJsonFileAsync<T>(path, options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException) when (File.Exists(backupPath))
        {
            try
            {
                return await ReadJsonFileAsync<T>(backupPath, options, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // The backup is broken too; the error of the main file is the one reported.
            }

            throw;
        }
    }

    private static async Task<T?> ReadJsonFileAsync<T>(string path, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16 * 1024, FileOptions.Asynchronous);
        return await JsonSerializer.DeserializeAsync<T>(stream, options, cancellationToken).ConfigureAwait(false);
    }
}
