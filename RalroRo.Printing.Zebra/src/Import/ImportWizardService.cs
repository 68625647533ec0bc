/*
 * Turns a file chosen by the user into imported label rows and a print sequence plan. LoadAsync
 * first resolves the chosen path to a plain CSV/TXT/XLSX/XLSM file. From a ZIP it extracts the
 * best-scoring entry in-process; from a RAR it runs 7z/7za or tar found on PATH. The resolved file
 * goes to CsvXlsxImportService. In separate-files mode a second box file goes through the same
 * path, and the two results are merged. The rows then go to PrintSequenceBuilder, and a message
 * list records each step and every sequence warning.
 */
using System.Diagnostics;
using System.IO.Compression;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Printing;

namespace RalroRo.Printing.Zebra.Import;

public sealed record ImportWizardResult(
    string OriginalFilePath,
    string DataFilePath,
    ImportedLabelRows ImportedRows,
    PrintSequencePlan SequencePlan,
    IReadOnlyList<string> Messages)
{
    /// <summary>
    /// The three counts are read live from the wrapped rows and plan, so they always match what was
    /// imported and planned.
    /// </summary>
    public int ProductCount => ImportedRows.ProductRows.Count;
    public int BoxCount => ImportedRows.BoxRows.Count;
    public int TotalPrintCount => SequencePlan.TotalCount;
}

/// <summary>
/// Seçilen dosyayı önce ham veri dosyasına çevirir. ZIP/RAR gibi arşivlerin içinden CSV/XLSX aranır.
/// </summary>
public sealed class ImportWizardService
{
    /// <summary>
    /// Both collaborators are created once per service instance and reused by every LoadAsync call.
    /// </summary>
    private readonly CsvXlsxImportService _importService = new();
    private readonly PrintSequenceBuilder _sequenceBuilder = new();

    /// <summary>
    /// Validates input, resolves the data file, imports it once or twice depending on SourceMode,
    /// then builds the sequence; the returned result keeps the user's original path next to the
    /// resolved data path.
    /// </summary>
    public async Task<ImportWizardResult> LoadAsync(
        string filePath,
        ImportWizardOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(options);
        // Only the primary path is checked here; a missing box file surfaces later from the
        // extraction or import step.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Seçilen dosya bulunamadı.", filePath);
        }

        var messages = new List<string>();
        var dataFile = await ResolveDataFileAsync(filePath, options, messages, cancellationToken).ConfigureAwait(false);

        ImportedLabelRows imported;
        string resultDataFile = dataFile;

        // In separate-files mode the main file is read with a product-only column map and the box
        // file with a box-only map, so each file contributes only its own row kind.
        if (options.SourceMode == ExcelSourceMode.SeparateFiles)
        {
            if (string.IsNullOrWhiteSpace(options.BoxFilePath))
            {
                throw new InvalidDataException("Ayrı dosya modunda KOLİ/BOX dosyası seçilmelidir.");
            }

            var productImport = await _importService.ImportAsync(
                    dataFile,
                    options.EffectiveColumnMap.ForProductOnly(),
                    cancellationToken)
                .ConfigureAwait(false);

            // Box resolution writes to its own list so its extraction messages can be appended
            // after the main file's messages, keeping the log in file order.
            var boxMessages = new List<string>();
            var boxDataFile = await ResolveDataFileAsync(options.BoxFilePath, options, boxMessages, cancellationToken).ConfigureAwait(false);
            var boxImport = await _importService.ImportAsync(
                    boxDataFile,
                    options.EffectiveColumnMap.ForBoxOnly(),
                    cancellationToken)
                .ConfigureAwait(false);

            imported = CombineImportedRows(productImport, boxImport);
            // DataFilePath joins both resolved paths with " | ", so consumers must not treat it as
            // a single path in this mode.
            resultDataFile = dataFile + " | " + boxDataFile;
            messages.AddRange(boxMessages);
            messages.Add("Ürün dosyası: " + Path.GetFileName(dataFile));
            messages.Add("KOLİ dosyası: " + Path.GetFileName(boxDataFile));
        }
        else
        {
            imported = await _importService.ImportAsync(dataFile, options.EffectiveColumnMap, cancellationToken).ConfigureAwait(false);
            messages.Add("Dosya yüklendi: " + Path.GetFileName(dataFile));
        }

        // Explicit box rows are always requested, so boxes come from the imported rows and not
        // from KoliIcerigi alone; the plan's own mode and copy count are echoed into the messages
        // below.
        var sequence = _sequenceBuilder.Build(imported, new PrintSequenceBuildOptions(
            options.KoliIcerigi,
            options.KoliPrintOrderMode,
            UseExplicitBoxRows: true,
            options.KoliKopyaAdedi));

        messages.Add($"Ürün satırı: {imported.ProductRows.Count}");
        messages.Add($"KOLİ satırı: {imported.BoxRows.Count}");
        messages.Add($"Baskı sırası: {sequence.TotalCount}");
        messages.Add($"Koli baskı sırası: {GetKoliPrintOrderModeText(sequence.KoliPrintOrderMode)}");
        messages.Add($"Koli kopya adedi: {sequence.KoliKopyaAdedi}");
        foreach (var warning in sequence.Warnings)
        {
            messages.Add("UYARI: " + warning);
        }

        return new ImportWizardResult(filePath, resultDataFile, imported, sequence, messages);
    }

    /// <summary>
    /// Product rows come only from the product import and box rows only from the box import.
    /// Warnings, rejected rows and duplicates are concatenated with product entries first. The
    /// preview is capped at 40 rows, so a product preview of 40 rows leaves no box preview.
    /// </summary>
    private static ImportedLabelRows CombineImportedRows(ImportedLabelRows productImport, ImportedLabelRows boxImport)
    {
        var warnings = productImport.Warnings.Concat(boxImport.Warnings).ToArray();
        var rejected = productImport.RejectedRows.Concat(boxImport.RejectedRows).ToArray();
        var duplicates = productImport.DuplicateWarnings.Concat(boxImport.DuplicateWarnings).ToArray();
        var preview = productImport.PreviewRows.Concat(boxImport.PreviewRows).Take(40).ToArray();
        return new ImportedLabelRows(productImport.ProductRows, boxImport.BoxRows, warnings, rejected, duplicates, preview);
    }

    /// <summary>
    /// Any mode other than BeforeProduct, including values added later, is shown as printing the
    /// box after the product.
    /// </summary>
    private static string GetKoliPrintOrderModeText(KoliPrintOrderMode mode)
    {
        return mode switch
        {
            KoliPrintOrderMode.BeforeProduct => "Koli 1. sırada bas",
            _ => "Koli üründen sonra bas",
        };
    }

    /// <summary>
    /// The extension is compared in lower case, so "DATA.XLSX" is passed through unchanged. Plain
    /// data files are used in place without copying; ZIP and RAR go through extraction into a new
    /// working folder; any other extension throws NotSupportedException.
    /// </summary>
    private static async Task<string> ResolveDataFileAsync(
        string filePath,
        ImportWizardOptions options,
        List<string> messages,
        CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension is ".csv" or ".txt" or ".xlsx" or ".xlsm")
        {
            return filePath;
        }

        if (extension == ".zip")
        {
            var output = PrepareWorkingDirectory(filePath, options.WorkingDirectory);
            using var archive = ZipFile.OpenRead(filePath);
            // Only the single highest-scoring entry is extracted from a ZIP; other entries stay in
            // the archive.
            var entry = SelectBestArchiveDataEntry(archive.Entries)
                ?? throw new InvalidDataException("ZIP içinde CSV/XLSX/XLSM veri dosyası bulunamadı.");

            // The entry name is rebuilt under the output folder before writing, so names such as
            // "../x.csv" cannot land outside it.
            var destination = GetSafeExtractionPath(output, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
            messages.Add("ZIP içinden veri dosyası çıkarıldı: " + Path.GetFileName(destination));
            return destination;
        }

        if (extension == ".rar")
        {
            return await ExtractRarAsync(filePath, options, messages, cancellationToken).ConfigureAwait(false);
        }

        throw new NotSupportedException("Desteklenmeyen dosya türü: " + extension);
    }

    /// <summary>
    /// A RAR is extracted in full by an external tool, and then the whole output tree is searched
    /// for the best data file. 7z.exe is preferred, then 7za.exe, then tar.exe; if none is on PATH
    /// the call throws before anything is extracted.
    /// </summary>
    private static async Task<string> ExtractRarAsync(
        string filePath,
        ImportWizardOptions options,
        List<string> messages,
        CancellationToken cancellationToken)
    {
        var output = PrepareWorkingDirectory(filePath, options.WorkingDirectory);

        var sevenZip = FindExecutable("7z.exe") ?? FindExecutable("7za.exe");
        if (sevenZip is not null)
        {
            await RunExtractorAsync(sevenZip, new[] { "x", "-y", "-o" + output, filePath }, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var tarExe = FindExecutable("tar.exe");
            if (tarExe is null)
            {
                throw new NotSupportedException("RAR dosyası için 7z.exe/7za.exe veya tar.exe bulunamadı. RAR içindeki CSV/XLSX/XLSM dosyasını çıkarıp yükleyin veya 7-Zip kurun.");
            }

            await RunExtractorAsync(tarExe, new[] { "-xf", filePath, "-C", output }, cancellationToken).ConfigureAwait(false);
        }

        var found = SelectBestDataFile(Directory.EnumerateFiles(output, "*.*", SearchOption.AllDirectories))
            ?? throw new InvalidDataException("RAR içinde CSV/XLSX/XLSM veri dosyası bulunamadı.");
        messages.Add("RAR içinden veri dosyası çıkarıldı: " + Path.GetFileName(found));
        return found;
    }

    private static string PrepareWorkingDirectory(string filePath, string workingDirectory)
    {
        var baseDir = string.IsNullOrWhiteSpace(workingDirectory)
            ? Path.Combine(Path.GetTempPath(), "RalroRoZebraImport")
            : workingDirectory;
        // Each extraction gets a fresh subfolder named after the archive plus a UTC timestamp to
        // the second, for example "orders_" followed by yyyyMMddHHmmss. Two extractions of the
        // same archive within one second share a folder, and ZIP overwrite is on.
        var output = Path.Combine(baseDir, Path.GetFileNameWithoutExtension(filePath) + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        Directory.CreateDirectory(output);
        return output;
    }

    /// <summary>
    /// Arguments go through ArgumentList one by one, so paths with spaces need no manual quoting.
    /// Both output streams are read concurrently while waiting for exit, so a tool that fills a
    /// pipe buffer cannot stall the wait. A non-zero exit code throws with the captured text.
    /// </summary>
    private static async Task RunExtractorAsync(
        string executable,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        process.Start();
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        var output = await outputTask.ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            throw new InvalidDataException($"Arşiv çıkarma başarısız. ExitCode={process.ExitCode}. {output} {error}");
        }
    }

    /// <summary>
    /// Only PATH entries are searched, in their listed order, and the first directory holding the
    /// file wins; the current directory is not checked unless PATH lists it.
    /// </summary>
    private static string? FindExecutable(string name)
    {
        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        return pathValue
            .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0)
            .Select(x => Path.Combine(x, name))
            .FirstOrDefault(File.Exists);
    }


    private static bool IsSupportedDataFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".csv" or ".txt" or ".xlsx" or ".xlsm";
    }

    /// <summary>
    /// Directory entries have an empty Name and are skipped. Ties in score fall back to the full
    /// name, compared ascending and ignoring case, so the pick is deterministic.
    /// </summary>
    private static ZipArchiveEntry? SelectBestArchiveDataEntry(IEnumerable<ZipArchiveEntry> entries)
    {
        return entries
            .Where(x => !string.IsNullOrWhiteSpace(x.Name) && IsSupportedDataFile(x.FullName))
            .Select(x => new { Entry = x, Score = ScoreDataFilePath(x.FullName) })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Entry.FullName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()
            ?.Entry;
    }

    /// <summary>
    /// Same ranking as for ZIP entries, applied to file paths already extracted to disk.
    /// </summary>
    private static string? SelectBestDataFile(IEnumerable<string> paths)
    {
        return paths
            .Where(IsSupportedDataFile)
            .Select(x => new { Path = x, Score = ScoreDataFilePath(x) })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()
            ?.Path;
    }

    /// <summary>
    /// Scores by extension, adds points for name fragments found anywhere in the path, and
    /// subtracts 500 for log-like file names. For example "data/ShortCode_product.xlsx" scores 90 +
    /// 70 + 45 = 205, while "koli_kontrol.csv" scores 40 + 10 − 500 = −450. A penalized file is
    /// still returned when it is the only supported candidate.
    /// </summary>
    private static int ScoreDataFilePath(string path)
    {
        // Backslashes are normalized before lowercasing so the fragment checks and GetFileName
        // work the same for archive names from either platform.
        var normalized = path.Replace('\\', '/').ToLowerInvariant();
        var fileName = Path.GetFileName(normalized);
        var extension = Path.GetExtension(normalized);
        var score = extension switch
        {
            ".xlsx" or ".xlsm" => 90,
            ".csv" => 40,
            ".txt" => 20,
            _ => 0,
        };

        if (normalized.Contains("dropmefiles", StringComparison.Ordinal)) score += 60;
        if (normalized.Contains("shortcode", StringComparison.Ordinal)) score += 70;
        if (normalized.Contains("longcode", StringComparison.Ordinal)) score += 50;
        if (normalized.Contains("tube", StringComparison.Ordinal) || normalized.Contains("product", StringComparison.Ordinal) || normalized.Contains("urun", StringComparison.Ordinal)) score += 45;
        if (normalized.Contains("box", StringComparison.Ordinal) || normalized.Contains("koli", StringComparison.Ordinal) || normalized.Contains("carton", StringComparison.Ordinal)) score += 10;
        if (normalized.Contains("gtin", StringComparison.Ordinal) || normalized.Contains("barcode", StringComparison.Ordinal) || normalized.Contains("barkod", StringComparison.Ordinal)) score += 20;

        // Makineyle üretilen log/kaydedici dosyalarını asla ana veri dosyası sanma.
        if (fileName.Contains("print_queue", StringComparison.Ordinal)
            || fileName.Contains("okunan", StringComparison.Ordinal)
            || fileName.Contains("yazilan", StringComparison.Ordinal)
            || fileName.Contains("finish", StringComparison.Ordinal)
            || fileName.Contains("okunmayan", StringComparison.Ordinal)
            || fileName.Contains("biten", StringComparison.Ordinal)
            || fileName.Contains("sayac", StringComparison.Ordinal)
            || fileName.Contains("kontrol", StringComparison.Ordinal)
            || fileName.EndsWith(".log", StringComparison.Ordinal))
        {
            score -= 500;
        }

        return score;
    }

    /// <summary>
    /// Each path segment is trimmed and sanitized, and empty segments are dropped. For example
    /// "../data/x.csv" becomes output/_/data/x.csv. The full-path prefix check then rejects
    /// anything that still resolves outside the output folder.
    /// </summary>
    private static string GetSafeExtractionPath(string outputDirectory, string archivePath)
    {
        var parts = archivePath.Replace('\\', '/')
            .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0)
            .Select(SanitizeArchivePathPart)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        // A name made only of separators or blank segments leaves nothing to place, so it is
        // rejected and not mapped to the folder itself.
        if (parts.Length == 0)
        {
            throw new InvalidDataException("Arsiv icinde gecersiz dosya yolu bulundu.");
        }

        var destination = Path.GetFullPath(Path.Combine(parts.Aggregate(outputDirectory, Path.Combine)));
        var safeRoot = Path.GetFullPath(outputDirectory);
        // The separator is appended before the prefix test so a sibling folder such as "out_2" is
        // not mistaken for being inside "out".
        if (!destination.StartsWith(safeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(destination, safeRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Arsiv icinde guvensiz dosya yolu bulundu.");
        }

        return destination;
    }

    /// <summary>
    /// Characters invalid in file names become '_', and a segment equal to "." or ".." becomes "_",
    /// so no single segment can move the path up or stay on the current level.
    /// </summary>
    private static string SanitizeArchivePathPart(string part)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(part.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return safe is "." or ".." ? "_" : safe;
    }
}
