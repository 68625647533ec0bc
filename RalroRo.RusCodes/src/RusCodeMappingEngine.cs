/*
 * Turns a CSV, TXT, XLSX or XLSM file of marking codes into a RusCodeMappingResult that holds a
 * grid of raw text rows, a list of non-empty columns and one cell entry per non-blank value. The
 * entry points pick a reader by extension, and each reader produces rows of strings that
 * AnalyzeRows passes on. AnalyzeRows decides whether the first row is a header and hands the grid
 * to RebuildFromDataStart. That method builds the columns, materializes cells unless a column
 * choice is pending, and assigns roles. In Auto mode, roles come row by row from the code shape
 * and the column title, and a box code seen on a product-less row is carried forward as the parent
 * of the product rows after it.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRo.RusCodes;

/// <summary>
/// Kod dosyalarını okur, sütunları ürün/koli/yardımcı veri olarak sınıflandırır.
/// </summary>
public static class RusCodeMappingEngine
{
    /// <summary>
    /// ASCII group separator (0x1D), the single character that every textual GS escape is rewritten
    /// to by NormalizeCode.
    /// </summary>
    private const char Gs = '\u001D';
    /// <summary>
    /// Prefix test only: AI 01, 14 GTIN digits, then AI 21. Any serial or crypto tail after that is
    /// allowed.
    /// </summary>
    private static readonly Regex ProductCodeRegex = new(
        @"^01\d{14}21",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-string test: AI 00 followed by exactly 18 digits, so a matching value is always 20
    /// characters long.
    /// </summary>
    private static readonly Regex BoxCodeRegex = new(
        @"^00\d{18}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex GsEscapeRegex = new(
        @"_x0*1d_|\\u001d|\\x1d|&#29;|&#x1d;|<gs>|\[gs\]|\{gs\}|<fnc1>|\[fnc1\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);


    public static RusCodeMappingResult LoadFromPath(string path, RusCodeMappingPurpose purpose = RusCodeMappingPurpose.Auto)
    {
        // Validation happens before the file is opened. The stream is disposed when Read returns,
        // because ReadText leaves it open.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Dosya yolu boş.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("RUS kod dosyası bulunamadı.", path);
        using var stream = File.OpenRead(path);
        return Read(stream, Path.GetExtension(path), Path.GetFileName(path), purpose);
    }

    public static async Task<RusCodeMappingResult> ReadAsync(
        Stream stream,
        string extension,
        string fileName = "",
        RusCodeMappingPurpose purpose = RusCodeMappingPurpose.Auto,
        long expectedLength = 0,
        IProgress<RusCodeReadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The whole input is buffered in memory so the synchronous parser can run on a pool
        // thread. Cancellation is honoured between 64 KB chunks.
        using var copy = new MemoryStream();
        var buffer = new byte[64 * 1024];
        long bytesRead = 0;
        progress?.Report(new RusCodeReadProgress(0, "Dosya aktarımı başlatıldı.", 0, expectedLength));
        while (true)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read <= 0) break;
            await copy.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            bytesRead += read;
            // Copy progress fills the 1–30 range. For example, 500 of 1000 bytes gives round(15.0)
            // = 15. The minimum of 1 means the first chunk never reports 0, and an unknown length
            // reports a flat 15.
            int percent = expectedLength > 0
                ? Math.Clamp((int)Math.Round(bytesRead * 30d / expectedLength), 1, 30)
                : 15;
            progress?.Report(new RusCodeReadProgress(percent, "Dosya güvenli çalışma alanına aktarılıyor.", bytesRead, expectedLength));
        }
        // The copy must be rewound, or the parser would read from the end and see an empty file.
        copy.Position = 0;
        progress?.Report(new RusCodeReadProgress(35, "Satır ve sütun yapısı belirleniyor.", bytesRead, expectedLength));
        // Parsing runs to completion once it starts. The token only stops it from starting, so the
        // check after it turns a late cancellation into an exception before 100 is reported.
        var result = await Task.Run(() => Read(copy, extension, fileName, purpose), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new RusCodeReadProgress(100, "Dosya yapısı ve kod önizlemesi hazır.", bytesRead, expectedLength));
        return result;
    }

    public static RusCodeMappingResult Read(
        Stream stream,
        string extension,
        string fileName = "",
        RusCodeMappingPurpose purpose = RusCodeMappingPurpose.Auto)
    {
        // A null or padded extension is normalized here, so " .CSV" works while a null extension
        // falls through to the unsupported-file error.
        var normalized = (extension ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            ".xlsx" or ".xlsm" => ReadExcel(stream, fileName, purpose),
            ".csv" or ".txt" => ReadText(stream, normalized, fileName, purpose),
            _ => throw new InvalidOperationException("Desteklenmeyen RUS kod dosyası. CSV, TXT, XLSX veya XLSM seçin.")
        };
    }

    public static string NormalizeCode(string? value)
    {
        // Cleanup order matters: the GS escapes become the real separator first, then BOM,
        // zero-width space and line breaks are removed, and quotes are trimmed only after
        // whitespace, so spaces inside quotes survive.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return GsEscapeRegex.Replace(value, Gs.ToString())
            .Replace("\uFEFF", string.Empty, StringComparison.Ordinal)
            .Replace("\u200B", string.Empty, StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Trim()
            .Trim('"', '\'');
    }

    public static bool LooksLikeProductCode(string? value)
    {
        // The parentheses around AIs are removed anywhere in the string, not only at the start, so
        // "(01)…(21)…" is tested as plain digits.
        var code = NormalizeCode(value).Replace("(01)", "01", StringComparison.OrdinalIgnoreCase)
            .Replace("(21)", "21", StringComparison.OrdinalIgnoreCase);
        // Ürün kodunda AI 21 seri no + GS + CRYPTO pozisyonlarında değişken uzunlukta
        // kripto kuyruğu bulunabilir.
        if (!ProductCodeRegex.IsMatch(code))
        {
            // Fallback for codes whose serial AI is not 21 right after the GTIN. It accepts any
            // value of at least 18 characters that starts with "01" followed by 14 digits, such as
            // "01" + 14 digits + "17…".
            return code.StartsWith("01", StringComparison.Ordinal)
                && code.Length >= 18
                && code.Skip(2).Take(14).All(char.IsDigit);
        }
        return true;
    }

    public static bool LooksLikeBoxCode(string? value)
    {
        var code = NormalizeCode(value).Replace("(00)", "00", StringComparison.OrdinalIgnoreCase);
        // The regex guarantees 20 characters, so code[2..] is always the 18-digit SSCC passed to
        // the check-digit test.
        return BoxCodeRegex.IsMatch(code) && ChestnyCodeFormat.HasValidSsccCheckDigit(code[2..]);
    }

    private static RusCodeMappingResult ReadExcel(Stream stream, string fileName, RusCodeMappingPurpose purpose)
    {
        using var workbook = new XLWorkbook(stream);
        // Only the first worksheet is read. A workbook with no sheets or an empty used range
        // yields an empty result rather than an error.
        var sheet = workbook.Worksheets.FirstOrDefault();
        if (sheet is null) return Empty(fileName, "xlsx-empty", purpose);
        var used = sheet.RangeUsed();
        if (used is null) return Empty(fileName, "xlsx-empty", purpose);

        // Rows are relative to the used range and each is read across every used column, so all
        // rows have the same width and row 1 is the first used sheet row.
        var rows = used.Rows()
            .Select(row => row.Cells(1, used.ColumnCount()).Select(ReadCell).ToList())
            .ToList();
        return AnalyzeRows(rows, fileName, "xlsx", purpose);
    }

    private static RusCodeMappingResult ReadText(Stream stream, string extension, string fileName, RusCodeMappingPurpose purpose)
    {
        // The stream stays open so the caller keeps ownership of it. UTF-8 is assumed unless a BOM
        // says otherwise.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);

        // TXT içeriğinde noktalı virgül veya sekme bulunması, TXT'nin aslında bir CSV
        // olduğu anlamına gelmez. Bitmapta her satır yalnız bir DataMatrix çıktığı için
        // ilk veri hücresini kolon başlığı sanmak yanlış normalize kodlara sebep olur.
        if (LooksLikeOneCodePerPhysicalLine(lines))
            return AnalyzeRows(lines.Select(line => new List<string> { line }).ToList(), fileName, $"{extension.TrimStart('.')}-raw-code-lines", purpose);

        // Only .csv is split. A .txt that is not raw code lines gets the '\0' marker and each line
        // becomes a single-cell row.
        char delimiter = extension == ".csv" ? DetectDelimiter(lines) : '\0';
        var rows = lines.Select(line => delimiter == '\0'
            ? new List<string> { line }
            : SplitDelimited(line, delimiter)).ToList();
        return AnalyzeRows(rows, fileName, extension.TrimStart('.'), purpose);
    }

    private static RusCodeMappingResult AnalyzeRows(
        List<List<string>> sourceRows,
        string fileName,
        string mode,
        RusCodeMappingPurpose purpose)
    {
        var result = new RusCodeMappingResult
        {
            FileName = fileName,
            SourceMode = mode,
            Purpose = purpose
        };
        if (sourceRows.Count == 0)
        {
            result.Validate();
            return result;
        }

        var first = sourceRows[0];
        // A header exists only if row 1 has no code-shaped cell and either carries a known title
        // or row 2 contains a code. For example, "KIZ;SSCC" above a code row puts data at row 2.
        bool firstLooksCode = first.Any(x => LooksLikeProductCode(x) || LooksLikeBoxCode(x));
        bool secondLooksCode = (sourceRows.Skip(1).FirstOrDefault() ?? []).Any(x => LooksLikeProductCode(x) || LooksLikeBoxCode(x));
        bool hasHeader = !firstLooksCode && (first.Any(IsKnownHeader) || secondLooksCode);

        // Each row list is copied so the result owns its grid independently of the reader's lists.
        result.SourceRows = sourceRows.Select(row => row.ToList()).ToList();
        RebuildFromDataStart(result, hasHeader ? 2 : 1);
        return result;
    }

    /// <summary>
    /// rowNumber is 1-based. Calling this again with another start row discards every column, cell
    /// and manual change and rebuilds everything from the new start.
    /// </summary>
    internal static void RebuildFromDataStart(RusCodeMappingResult result, int rowNumber)
    {
        result.Cells.Clear();
        result.Columns.Clear();
        result.ResetManualChanges();
        if (result.SourceRows.Count == 0)
        {
            result.DataStartRow = 1;
            result.Validate();
            return;
        }
        // Out-of-range requests are clamped. For example, 0 becomes 1, and 50 on a 10-row grid
        // becomes 10.
        result.DataStartRow = Math.Clamp(rowNumber, 1, result.SourceRows.Count);
        int width = Math.Max(1, result.SourceRows.Max(row => row.Count));
        // The header is the row just above the data start. Blank or missing titles become "Sütun
        // N" with a 1-based N.
        var headerRow = result.DataStartRow > 1 ? result.SourceRows[result.DataStartRow - 2] : [];
        var headers = Enumerable.Range(0, width)
            .Select(columnIndex =>
            {
                var value = columnIndex < headerRow.Count ? headerRow[columnIndex]?.Trim() ?? string.Empty : string.Empty;
                return string.IsNullOrWhiteSpace(value) ? $"Sütun {columnIndex + 1}" : value;
            })
            .ToList();

        for (int col = 0; col < width; col++)
        {
            int dataCount = 0;
            string sample = string.Empty;
            // A column is kept only if it has at least one non-blank value at or below the data
            // start. The sample is taken only from the start row itself, so it stays empty if that
            // row is blank there.
            for (int row = result.DataStartRow - 1; row < result.SourceRows.Count; row++)
            {
                var source = result.SourceRows[row];
                if (col >= source.Count) continue;
                var value = source[col] ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value)) continue;
                dataCount++;
                if (row + 1 == result.DataStartRow) sample = value;
            }
            if (dataCount == 0) continue;
            result.Columns.Add(new RusCodeMappingColumn
            {
                SourceColumn = col + 1,
                ColumnName = headers[col],
                SampleValue = sample,
                DataCount = dataCount,
                Role = RusCodeRole.Unknown
            });
        }
        // Cells are created up front only when no column choice is pending. Otherwise the cell
        // list stays empty until MaterializeColumn is called per column.
        if (!result.RequiresColumnSelection)
            foreach (var column in result.Columns)
                MaterializeColumn(result, column, RusCodeRole.Unknown, string.Empty, materializeUnknown: true);
        ApplyDefaultRoles(result);
        result.Validate();
    }

    internal static void MaterializeColumn(
        RusCodeMappingResult result,
        RusCodeMappingColumn column,
        RusCodeRole role,
        string reason,
        bool materializeUnknown = false)
    {
        // Cells of this column are dropped first, so repeated calls replace rather than duplicate.
        // Ignored, or Unknown without the flag, leaves the column with no cells.
        result.Cells.RemoveAll(cell => cell.SourceColumn == column.SourceColumn);
        if (role is RusCodeRole.Ignored || (role is RusCodeRole.Unknown && !materializeUnknown))
            return;

        // Ids continue from the current maximum. They stay unique across columns after removals,
        // though gaps can appear.
        int nextId = result.Cells.Count == 0
            ? 1
            : result.Cells.Max(cell => cell.Id) + 1;
        int sourceIndex = column.SourceColumn - 1;
        for (int row = result.DataStartRow - 1; row < result.SourceRows.Count; row++)
        {
            var source = result.SourceRows[row];
            if (sourceIndex >= source.Count) continue;
            var raw = source[sourceIndex] ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Values that normalize to nothing, such as a lone BOM or quotes, produce no cell.
            var normalized = NormalizeCode(raw);
            if (string.IsNullOrWhiteSpace(normalized)) continue;
            result.Cells.Add(new RusCodeMappingCell
            {
                Id = nextId++,
                SourceRow = row + 1,
                SourceColumn = column.SourceColumn,
                ColumnName = column.ColumnName,
                RawValue = raw,
                NormalizedValue = normalized,
                Role = role,
                DetectionReason = reason
            });
        }
    }

    private static void ApplyDefaultRoles(RusCodeMappingResult result)
    {
        // With a single data column and an explicit purpose, every cell gets that role without any
        // format check. Any purpose other than BoxFile means Product.
        if (result.HasSingleDataColumn && result.Purpose != RusCodeMappingPurpose.Auto)
        {
            var role = result.Purpose == RusCodeMappingPurpose.BoxFile ? RusCodeRole.Box : RusCodeRole.Product;
            var reason = result.Purpose == RusCodeMappingPurpose.BoxFile
                ? "Tek dolu sütun, Koli/KİTU dosyası olarak doğrudan kabul edildi"
                : "Tek dolu sütun, Ürün dosyası olarak doğrudan kabul edildi";
            result.Columns[0].Role = role;
            foreach (var scanCell in result.Cells)
            {
                scanCell.Role = role;
                scanCell.NormalizedValue = NormalizeCode(scanCell.RawValue);
                scanCell.DetectionReason = reason;
            }
            return;
        }
        // An explicit purpose with several columns leaves all roles Unknown for the user to
        // assign.
        if (result.Purpose != RusCodeMappingPurpose.Auto) return;

        foreach (var cell in result.Cells)
            cell.NormalizedValue = NormalizeCode(cell.RawValue);

        string currentBox = string.Empty;
        var seenBoxCodes = new HashSet<string>(StringComparer.Ordinal);
        // Rows must be processed in ascending order because currentBox and seenBoxCodes carry
        // state from earlier rows to later ones.
        foreach (var rowCells in result.Cells.GroupBy(x => x.SourceRow).OrderBy(x => x.Key).Select(x => x.ToList()))
            ClassifyRow(rowCells, ref currentBox, seenBoxCodes);

        foreach (var column in result.Columns)
        {
            var roles = result.Cells.Where(x => x.SourceColumn == column.SourceColumn)
                .Select(x => x.Role).Distinct().ToList();
            // A column takes a role only when all its cells agree. Mixed roles, or no cells at
            // all, leave it Unknown.
            column.Role = roles.Count == 1 ? roles[0] : RusCodeRole.Unknown;
        }
    }

    private static void ClassifyRow(List<RusCodeMappingCell> rowCells, ref string currentBox, HashSet<string> seenBoxCodes)
    {
        // Product-titled columns are tried first. Only if none holds a product code are all
        // non-box columns considered.
        var productCandidates = rowCells.Where(x => LooksLikeProductCode(x.NormalizedValue) && IsProductCandidateHeader(x.ColumnName)).ToList();
        if (productCandidates.Count == 0)
            productCandidates = rowCells.Where(x => LooksLikeProductCode(x.NormalizedValue) && !IsBoxHeader(x.ColumnName)).ToList();
        // The chosen product comes from a "long"-titled column first, then from the longest value,
        // so a full code beats a shortened copy in the same row.
        var product = productCandidates
            .OrderByDescending(x => IsLongProductHeader(x.ColumnName))
            .ThenByDescending(x => x.NormalizedValue.Length)
            .FirstOrDefault();

        // A box is either a valid SSCC anywhere, or any printable marking code in a box-titled
        // column. Box-titled candidates win, then DataMatrix-titled ones.
        var boxCandidates = rowCells.Where(x => LooksLikeBoxCode(x.NormalizedValue) || (IsBoxHeader(x.ColumnName) && ChestnyCodeFormat.ValidateBuildingMaterial(x.NormalizedValue).IsPrintableMarkingCode)).ToList();
        var box = boxCandidates
            .OrderByDescending(x => IsBoxHeader(x.ColumnName))
            .ThenByDescending(x => IsDataMatrixHeader(x.ColumnName))
            .FirstOrDefault();

        if (product is not null)
        {
            product.Role = RusCodeRole.Product;
            product.DetectionReason = "GS1 ürün kodu (AI 01/21)";
            foreach (var other in productCandidates.Where(x => x.Id != product.Id))
            {
                other.Role = RusCodeRole.Reference;
                other.DetectionReason = "Aynı satırdaki kısa/yardımcı ürün kodu";
            }
        }
        // In a row that also has a product, the box is only a link when it sits in a
        // reference-titled non-box column or its code already appeared earlier as a Box.
        bool referenceBox = product is not null
            && box is not null
            && ((IsReferenceHeader(box.ColumnName) && !IsBoxHeader(box.ColumnName))
                || seenBoxCodes.Contains(box.NormalizedValue));
        if (box is not null && !referenceBox)
        {
            box.Role = RusCodeRole.Box;
            box.DetectionReason = LooksLikeBoxCode(box.NormalizedValue)
                ? "Koli/KİTU kodu (AI 00 / SSCC)"
                : "Koli/KİTU sütunundaki tam Chestny ZNAK kodu";
            seenBoxCodes.Add(box.NormalizedValue);
            foreach (var other in boxCandidates.Where(x => x.Id != box.Id))
            {
                other.Role = RusCodeRole.Reference;
                other.DetectionReason = "Aynı satırdaki koli bağlantı değeri";
            }
        }
        else if (box is not null)
        {
            box.Role = RusCodeRole.Reference;
            box.DetectionReason = "Ürünün bağlı olduğu koli barkodu";
            foreach (var other in boxCandidates.Where(x => x.Id != box.Id))
            {
                other.Role = RusCodeRole.Reference;
                other.DetectionReason = "Aynı satırdaki koli bağlantı değeri";
            }
        }
        // A box with no product on its row opens a group. Later product rows without their own box
        // inherit it, for example an SSCC on row 2 becomes ParentBoxCode for products on rows 3–5.
        if (product is null && box is not null) currentBox = box.NormalizedValue;
        if (product is not null) product.ParentBoxCode = box?.NormalizedValue ?? currentBox;

        foreach (var unknown in rowCells.Where(x => x.Role == RusCodeRole.Unknown))
        {
            if (IsReferenceHeader(unknown.ColumnName) || LooksLikeBoxCode(unknown.NormalizedValue) || LooksLikeProductCode(unknown.NormalizedValue))
            {
                unknown.Role = RusCodeRole.Reference;
                unknown.DetectionReason = "Eşleştirme için yardımcı veri";
            }
        }
    }

    private static bool IsKnownHeader(string? value)
    {
        var t = Fold(value);
        return IsProductCandidateHeader(t) || IsBoxHeader(t) || IsReferenceHeader(t) || IsDataMatrixHeader(t);
    }

    private static bool IsProductCandidateHeader(string? value)
    {
        var t = Fold(value);
        // Reference and box titles take priority, so "product name" counts as reference and "Koli
        // DataMatrix" counts as box, not product.
        if (IsReferenceHeader(t) || IsBoxHeader(t)) return false;
        return t.Contains("kiz", StringComparison.Ordinal) || t.Contains("киз", StringComparison.Ordinal)
            || t.Contains("product", StringComparison.Ordinal) || t.Contains("urun", StringComparison.Ordinal)
            || t.Contains("datamatrix", StringComparison.Ordinal) || t.Contains("data matrix", StringComparison.Ordinal)
            || t.Contains("ham kod", StringComparison.Ordinal);
    }

    private static bool IsLongProductHeader(string? value)
    {
        var t = Fold(value);
        return t.Contains("long", StringComparison.Ordinal) || t.Contains("uzun", StringComparison.Ordinal) || t.Contains("длин", StringComparison.Ordinal);
    }

    private static bool IsBoxHeader(string? value)
    {
        var t = Fold(value);
        return t.Contains("kitu", StringComparison.Ordinal) || t.Contains("киту", StringComparison.Ordinal)
            || t.Contains("box", StringComparison.Ordinal) || t.Contains("koli", StringComparison.Ordinal)
            || t.Contains("sscc", StringComparison.Ordinal);
    }

    private static bool IsDataMatrixHeader(string? value)
    {
        var t = Fold(value);
        return t.Contains("datamatrix", StringComparison.Ordinal) || t.Contains("data matrix", StringComparison.Ordinal);
    }

    private static bool IsReferenceHeader(string? value)
    {
        var t = Fold(value);
        // gtin, barcode and barkod must match the whole title. The other words match as
        // substrings.
        return t is "gtin" or "barcode" or "barkod" || t.Contains("name", StringComparison.Ordinal)
            || t.Contains("isim", StringComparison.Ordinal) || t.Contains("наимен", StringComparison.Ordinal)
            || t.Contains("crypto", StringComparison.Ordinal) || t.Contains("крипто", StringComparison.Ordinal)
            || t.Contains("status", StringComparison.Ordinal) || t.Contains("статус", StringComparison.Ordinal)
            || t.Contains("date", StringComparison.Ordinal) || t.Contains("дата", StringComparison.Ordinal)
            || t.Contains("срок", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercases the text and maps the Turkish letters ü ı ş ö ç ğ to ASCII, so "ÜRÜN" and "urun"
    /// compare equal.
    /// </summary>
    private static string Fold(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant()
        .Replace("ü", "u", StringComparison.Ordinal).Replace("ı", "i", StringComparison.Ordinal)
        .Replace("ş", "s", StringComparison.Ordinal).Replace("ö", "o", StringComparison.Ordinal)
        .Replace("ç", "c", StringComparison.Ordinal).Replace("ğ", "g", StringComparison.Ordinal);

    private static string ReadCell(IXLCell cell)
    {
        var value = cell.GetString();
        // Falls back to the formatted display text when the raw string is blank.
        return string.IsNullOrWhiteSpace(value) ? cell.GetFormattedString() : value;
    }

    private static char DetectDelimiter(IEnumerable<string> lines)
    {
        // Up to 20 non-blank lines are sampled. The comma default only applies when every line is
        // blank.
        var sample = lines.Where(x => !string.IsNullOrWhiteSpace(x)).Take(20).ToList();
        if (sample.Count == 0) return ',';
        foreach (var delimiter in new[] { '\t', ';', ',' })
        {
            var cells = SplitDelimited(sample[0], delimiter);
            // If the first row contains a known title, prefer the delimiter that
            // actually splits that row. Counting separators alone can misread a
            // numeric Excel export and mistake its coordinate/code blocks for headers.
            if (cells.Count > 1 && cells.Any(IsKnownHeader)) return delimiter;
        }
        // The delimiter with the most unquoted occurrences across the sample wins. The sort is
        // stable, so ties, including all zeros, resolve to tab, then semicolon, then comma.
        return new[] { '\t', ';', ',' }
            .OrderByDescending(delimiter => sample.Sum(line => CountOutsideQuotes(line, delimiter)))
            .First();
    }

    /// <summary>
    /// Bitmap motoru ham DataMatrix sonuçlarını satır başına bir kod olarak yazar.
    /// Ara serbest alanlarda bulunan noktalı virgül bu dosyayı CSV yapmaz.
    /// </summary>
    private static bool LooksLikeOneCodePerPhysicalLine(IReadOnlyList<string> lines)
    {
        var data = lines.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (data.Count == 0) return false;
        // Bu satırlarda adına/kodundan bağımsız gerçek tablo hücreleri de var.
        // Böyle bir dosyayı ham tek-satır sanmak kullanıcı seçimini hiçbir
        // zaman göstermez ve çok sütunlu içerikten kodları dağıtır.
        if (LooksLikeDelimitedTable(data)) return false;
        var data2 = data;
        // An optional title line is left out of the count, but only when it is not itself a code.
        if (!LooksLikeProductCode(data[0]) && !LooksLikeBoxCode(data[0]) && IsKnownHeader(data[0]))
            data2 = data.Skip(1).ToList();
        if (data2.Count == 0) return false;
        int codeLines = data2.Count(x => LooksLikeProductCode(x) || LooksLikeBoxCode(x));
        // At least 98% of lines must be codes, rounded up. For example, 100 lines need 98, while
        // 10 lines need ceil(9.8) = 10, meaning all of them.
        return codeLines >= Math.Max(1, (int)Math.Ceiling(data2.Count * 0.98));
    }

    private static bool LooksLikeDelimitedTable(IReadOnlyList<string> lines)
    {
        foreach (char delimiter in new[] { '\t', ';', ',' })
        {
            // sample[0] exists because the caller passes only non-empty lists of non-blank lines.
            var sample = lines.Take(20).Select(line => SplitDelimited(line, delimiter)).ToList();
            var first = sample[0];
            if (first.Count > 1 && first.Any(IsKnownHeader)) return true;
            // Any sampled line that splits into two or more code-shaped cells also marks the file
            // as a table.
            if (sample.Any(cells => cells.Count > 1 && cells.Count(value => LooksLikeProductCode(value) || LooksLikeBoxCode(value)) >= 2))
                return true;
        }
        return false;
    }

    private static int CountOutsideQuotes(string line, char delimiter)
    {
        int count = 0;
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            // Every quote flips the state, so a doubled "" flips twice and leaves the count
            // unaffected.
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == delimiter && !quoted) count++;
        }
        return count;
    }

    private static List<string> SplitDelimited(string line, char delimiter)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes, "" yields a literal quote. Other quotes only toggle the state and
                // are dropped. For example, a;"b;c";"d""e" gives [a, b;c, d"e].
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == delimiter && !quoted)
            {
                result.Add(current.ToString()); current.Clear();
            }
            else current.Append(c);
        }
        // The last field is always added, so an empty line gives one empty cell and a trailing
        // delimiter gives an empty last cell.
        result.Add(current.ToString());
        return result;
    }

    private static RusCodeMappingResult Empty(string fileName, string mode, RusCodeMappingPurpose purpose)
    {
        // Used when the workbook has nothing to read. The result has no rows and is still
        // validated like any other.
        var empty = new RusCodeMappingResult { FileName = fileName, SourceMode = mode, Purpose = purpose };
        empty.Validate();
        return empty;
    }
}
