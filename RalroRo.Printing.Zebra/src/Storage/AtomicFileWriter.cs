/*
 * Writes a small file by first writing the full content to a uniquely named temporary file beside
 * the target and forcing it to disk, and only then swapping it into place. JSON and text writes
 * both reduce to WriteBytesAsync. An existing target goes through ReplaceExisting, while a new
 * target is simply moved into place.
 */
using System.Text;
using System.Text.Json;

namespace RalroRo.Printing.Zebra.Storage;

/// <summary>
/// Veri kaybı riski taşıyan küçük JSON/text dosyalarını geçici dosyaya yazıp
/// atomik olarak hedef dosyanın üstüne taşır. Mevcut dosya varsa .bak olarak korunur.
/// </summary>
public static partial class AtomicFileWriter
{
    public static Task WriteJsonAsync<T>(string path, T value, JsonSerializerOptions options, CancellationToken cancellationToken = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, options);
        return WriteBytesAsync(path, bytes, cancellationToken);
    }

    public static Task WriteTextAsync(string path, string content, CancellationToken cancellationToken = default)
    {
        // Encoding.UTF8.GetBytes emits no byte-order mark, so the file starts directly with the
        // content.
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        return WriteBytesAsync(path, bytes, cancellationToken);
    }

    public static async Task WriteBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(bytes);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        // The temporary name extends the target path, so it lives in the same folder and the final
        // move stays on one volume. The GUID keeps concurrent writers apart, and CreateNew below
        // fails rather than reuse an existing file.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var backupPath = path + ".bak";

        try
        {
            using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) asks the operating system to push its buffers to the disk, so the
                // content is durable before the swap.
                stream.Flush(true);
            }

            if (File.Exists(path))
            {
                ReplaceExisting(tempPath, path, backupPath);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        catch
        {
            // On any failure the temporary file is removed and the original exception is rethrown
            // unchanged.
            TryDelete(tempPath);
            throw;
        }
    }

    private static void ReplaceExisting(string tempPath, string targetPath, string backupPath)
    {
        // File.Replace swaps the files and keeps the old target as the backup in one call. The
        // catches below route unsupported-platform, I/O and access errors to the two-step
        // fallback.
        try
        {
            File.Replace(tempPath, targetPath, backupPath, ignoreMetadataErrors: true);
        }
        catch (PlatformNotSupportedException)
        {
            ReplaceExistingFallback(tempPath, targetPath, backupPath);
        }
        catch (IOException)
        {
            ReplaceExistingFallback(tempPath, targetPath, backupPath);
        }
        catch (UnauthorizedAccessException)
        {
            ReplaceExistingFallback(tempPath, targetPath, backupPath);
        }
    }

    private static void ReplaceExistingFallback(string tempPath, string targetPath, string backupPath)
    {
        // Copying rather than moving leaves the target in place until the temporary file
        // overwrites it. A crash between the two steps therefore still leaves the old content at
        // the target path.
        if (File.Exists(targetPath)) File.Copy(targetPath, backupPath, overwrite: true);
        File.Move(tempPath, targetPath, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Geçici dosya temizliği başarısız olsa bile ana hata üstten verilir.
        }
    }
}
