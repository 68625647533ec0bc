using System.Text.Json;

namespace RalroRo.Printing.Zebra.Storage;

/// <summary>
/// The "Geçmiş" list: recently loaded data files, newest first, kept in history/recent-files.json.
/// </summary>
public sealed class RecentFileStore
{
    public const int MaxEntries = 15;

    private readonly string _filePath;

    public RecentFileStore(string historyRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(historyRoot);
        _filePath = Path.Combine(historyRoot, "recent-files.json");
    }

    public string FilePath => _filePath;

    /// <summary>Moves the file to the top of the list (paths compare without case) and keeps at most MaxEntries.</summary>
    public void Add(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        var full = Path.GetFullPath(filePath);
        var files = Read();
        files.RemoveAll(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase));
        files.Insert(0, full);
        Write(files.Take(MaxEntries).ToList());
    }

    /// <summary>Files of the list that still exist, newest first.</summary>
    public IReadOnlyList<string> GetExistingFiles() => Read().Where(File.Exists).ToList();

    public void Clear() => Write([]);

    private List<string> Read()
    {
        try
        {
            return File.Exists(_filePath)
                ? (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_filePath)) ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A damaged history file only loses the list; it never blocks loading a file.
            return [];
        }
    }

    private void Write(List<string> files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(files, new JsonSerializerOptions { WriteIndented = true }));
    }
}
