/*
 * Keeps a JSON-lines registry file under the root's registry folder and writes per-call export
 * files under its jobs folder. AppendAndExport reads every stored hash, then sorts the proposed
 * records into accepted and duplicate lists. A record is a duplicate if its hash is already in the
 * file or repeats earlier in the same call. Only accepted records are appended to the registry and
 * written to a timestamped CSV and JSONL pair, and the result reports both lists and all three
 * paths. ItsCodeRequest is the input that ItsCodeGenerator turns into these records.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RalroRo.Printing.Zebra.Its;

/// <summary>
/// ITS üretim sonuçlarını idempotent JSONL kayıt defteri olarak saklar.
/// Kayıt defteri gerçek seri takibi için tek kaynaktır.
/// </summary>
public sealed class ItsCodeRegistry
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    public string RootDirectory { get; }
    public string RegistryDirectory { get; }
    public string JobsDirectory { get; }
    public string RegistryPath { get; }

    public ItsCodeRegistry(string? rootDirectory = null)
    {
        // A null or blank root falls back to a fixed folder under the machine-wide common
        // application data directory.
        RootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalroRo", "ZebraZT411", "its")
            : rootDirectory;
        RegistryDirectory = Path.Combine(RootDirectory, "registry");
        JobsDirectory = Path.Combine(RootDirectory, "jobs");
        RegistryPath = Path.Combine(RegistryDirectory, "its_codes.jsonl");
    }

    public ItsProductionResult AppendAndExport(IReadOnlyList<ItsCodeRecord> proposedRecords)
    {
        ArgumentNullException.ThrowIfNull(proposedRecords);
        Directory.CreateDirectory(RegistryDirectory);
        Directory.CreateDirectory(JobsDirectory);
        // The whole registry file is read on every call. Hashes are compared case-insensitively.
        var known = LoadKnownHashes();
        var accepted = new List<ItsCodeRecord>();
        var duplicates = new List<ItsCodeRecord>();
        var currentBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in proposedRecords)
        {
            // Because the check short-circuits, a hash already in the registry is never added to
            // currentBatch. Only the first of several equal new hashes in one call is accepted.
            if (known.Contains(item.UniqueKeyHash) || !currentBatch.Add(item.UniqueKeyHash)) duplicates.Add(item);
            else accepted.Add(item);
        }
        // When nothing is accepted, the registry file is left untouched. The export files are
        // still created, with the CSV holding just its header and the JSONL file empty.
        if (accepted.Count > 0)
        {
            using var writer = new StreamWriter(RegistryPath, append: true, new UTF8Encoding(false));
            foreach (var record in accepted) writer.WriteLine(JsonSerializer.Serialize(record, JsonOptions));
        }
        // The stamp uses local time to the second and is the only part that varies in the export
        // file names.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var csvPath = Path.Combine(JobsDirectory, "ITS_CODES_" + stamp + ".csv");
        var jsonlPath = Path.Combine(JobsDirectory, "ITS_CODES_" + stamp + ".jsonl");
        ExportCsv(csvPath, accepted);
        ExportJsonl(jsonlPath, accepted);
        // A message is produced only when there are duplicates, and it reports their count.
        var messages = duplicates.Count == 0 ? Array.Empty<string>() : new[] { $"{duplicates.Count} kayit tekrar oldugu icin uretime alinmadi." };
        return new ItsProductionResult(accepted, duplicates, messages, RegistryPath, csvPath, jsonlPath);
    }

    public HashSet<string> LoadKnownHashes()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(RegistryPath)) return result;
        // A line that fails to deserialize is swallowed by the catch, so a truncated or malformed
        // line is skipped and does not stop the load.
        foreach (var line in File.ReadLines(RegistryPath, System.Text.Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var record = JsonSerializer.Deserialize<ItsCodeRecord>(line, JsonOptions);
                if (!string.IsNullOrWhiteSpace(record?.UniqueKeyHash)) result.Add(record.UniqueKeyHash);
            }
            catch
            {
                // Yarım yazılmış satır üretim akışını kilitlemesin; geçerli satırlar kullanılır.
            }
        }
        return result;
    }

    private static void ExportJsonl(string path, IReadOnlyList<ItsCodeRecord> records)
    {
        // The export file is overwritten, not appended, and is written without a byte-order mark.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        foreach (var record in records) writer.WriteLine(JsonSerializer.Serialize(record, JsonOptions));
    }

    private static void ExportCsv(string path, IReadOnlyList<ItsCodeRecord> records)
    {
        // Unlike the JSONL files, the CSV is written with a UTF-8 byte-order mark.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        // The header order must match the field order in the Join below.
        writer.WriteLine("GTIN,BatchNumber,ExpirationDate,SerialNumber,Gs1PayloadVisible,HumanReadable,CreatedAt,SourceName,UniqueKeyHash");
        foreach (var r in records)
            writer.WriteLine(string.Join(",",
                Csv(r.Gtin), Csv(r.BatchNumber), Csv(r.ExpirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Csv(r.SerialNumber), Csv(r.Gs1PayloadVisible), Csv(r.HumanReadable), Csv(r.CreatedAt.ToString("O", CultureInfo.InvariantCulture)),
                Csv(r.SourceName), Csv(r.UniqueKeyHash)));
    }

    /// <summary>
    /// Every field is quoted and any embedded quote is doubled, so a"b becomes "a""b". A null value
    /// becomes an empty quoted field.
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

/// <summary>
/// The defaults produce one serial numbered from 1 with no prefix, an expiry one year after the
/// creation date of the object, and the source name "Manual".
/// </summary>
public sealed class ItsCodeRequest
{
    public string Gtin { get; set; } = string.Empty;
    public string BatchNumber { get; set; } = string.Empty;
    public DateOnly ExpirationDate { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddYears(1));
    public string SerialPrefix { get; set; } = string.Empty;
    public long SerialStartNumber { get; set; } = 1;
    public int Quantity { get; set; } = 1;
    public IReadOnlyList<string> ExplicitSerials { get; set; } = Array.Empty<string>();
    public string SourceName { get; set; } = "Manual";
}
