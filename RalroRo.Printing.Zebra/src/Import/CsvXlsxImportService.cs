/*
 * Reads a CSV/TXT file or one worksheet of an XLSX/XLSM package into numbered raw rows and turns
 * them into validated product and box label rows, collecting rejected rows, duplicate-code
 * warnings and a capped preview list. Every public method funnels through ReadSourceRowsAsync, and
 * ImportAsync and PreviewAsync then hand the rows to BuildImportedRows. That method tries, in
 * order, mappings inferred from a marker row or from header text, a single-column raw-code path,
 * and finally the fixed column indexes of the column map. XLSX parts are read straight from the
 * zip archive with LINQ to XML. All helpers are static and no state survives between calls.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using RalroRo.Printing.Zebra.Contracts;
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.Import;

/// <summary>
/// Holds no instance state; each call reopens and reparses the file, so two calls on the same path
/// each see its contents at their own read time.
/// </summary>
public sealed class CsvXlsxImportService : ICsvXlsxImportService
{
    /// <summary>
    /// Preview cap for ImportAsync, which takes no row limit of its own; PreviewAsync and
    /// PreviewColumnsAsync use their maxRows argument instead.
    /// </summary>
    private const int DefaultPreviewRowCount = 20;
    /// <summary>
    /// SpreadsheetML main namespace, which qualifies the sheets, sheetData, row, c, v, is, t and si
    /// elements in the workbook, worksheet and shared-string parts.
    /// </summary>
    private const string XlsxMainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute on each workbook sheet element, which names a relationship
    /// in workbook.xml.rels.
    /// </summary>
    private const string OfficeRelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of the Relationship elements inside the .rels part that map relationship ids to
    /// worksheet paths.
    /// </summary>
    private const string PackageRelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// One shared empty, case-insensitive map handed to every NormalizedImportRow built by the
    /// single-column path, which has no mapped extra fields; nothing writes to it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyExtraFields =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Full import: fails fast on a blank path, a null or invalid map, or a missing file, then
    /// reads and converts every row. The preview inside the result holds at most
    /// DefaultPreviewRowCount rows, while the product, box and rejection lists are complete.
    /// </summary>
    public async Task<ImportedLabelRows> ImportAsync(
        string filePath,
        CsvXlsxColumnMap columnMap,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(columnMap);
        // Validate runs before any disk access, so an inconsistent map is reported even when the
        // file is also missing.
        columnMap.Validate();

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Import dosyası bulunamadı.", filePath);
        }

        var sourceRows = await ReadSourceRowsAsync(filePath, columnMap.WorksheetName, cancellationToken).ConfigureAwait(false);
        return BuildImportedRows(sourceRows, columnMap, DefaultPreviewRowCount, filePath);
    }

    /// <summary>
    /// Same pipeline as ImportAsync, reduced to counts plus the first maxRows preview rows. The
    /// counts come from the full import, so a 500-row file with maxRows 20 still reports every
    /// accepted and rejected row. There is no explicit existence check here, so a missing file
    /// surfaces from the underlying file read.
    /// </summary>
    public async Task<ImportFilePreview> PreviewAsync(
        string filePath,
        CsvXlsxColumnMap columnMap,
        int maxRows = 20,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(columnMap);
        columnMap.Validate();
        // Zero or negative limits are refused instead of producing an empty preview.
        if (maxRows <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRows), maxRows, "Önizleme satır sayısı sıfırdan büyük olmalıdır.");
        }

        var sourceRows = await ReadSourceRowsAsync(filePath, columnMap.WorksheetName, cancellationToken).ConfigureAwait(false);
        var importedRows = BuildImportedRows(sourceRows, columnMap, maxRows, filePath);
        return new ImportFilePreview(
            filePath,
            columnMap.WorksheetName,
            importedRows.PreviewRows,
            importedRows.ProductRows.Count,
            importedRows.BoxRows.Count,
            importedRows.RejectedRows.Count);
    }

    /// <summary>
    /// Lists each column that has data at or after dataStartRowNumber, with its letter, first
    /// value, non-empty count, up to maxRows sample values and the text above the data. It ignores
    /// column maps entirely and works on raw cells.
    /// </summary>
    public async Task<IReadOnlyList<ExcelColumnPreview>> PreviewColumnsAsync(
        string filePath,
        string? worksheetName = null,
        int maxRows = 20,
        int dataStartRowNumber = 1,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Import dosyası bulunamadı.", filePath);
        }

        // Keeps the start row within 1..999999; for example 0 becomes 1, so every row counts as
        // data and no text sits above it.
        dataStartRowNumber = Math.Clamp(dataStartRowNumber, 1, 999999);
        var rows = await ReadSourceRowsAsync(filePath, worksheetName, cancellationToken).ConfigureAwait(false);
        if (rows.Count == 0)
        {
            return Array.Empty<ExcelColumnPreview>();
        }

        // Highest zero-based column index across all rows, found by enumerating each row's column
        // positions; the result is -1 only when no row has any column.
        var maxColumn = rows.SelectMany(x => x.Columns.Select((_, index) => index)).DefaultIfEmpty(-1).Max();
        if (maxColumn < 0)
        {
            return Array.Empty<ExcelColumnPreview>();
        }

        var startRow = Math.Max(1, dataStartRowNumber);
        var result = new List<ExcelColumnPreview>(maxColumn + 1);
        // Columns are visited in index order and columns without data are skipped, so positions in
        // the result do not match column indexes; consumers must use the stored index or letter.
        for (var column = 0; column <= maxColumn; column++)
        {
            // One cell per kept row, with an empty string when the row is shorter than this
            // column; source row numbers are kept for the start-row filters below.
            var cells = rows
                .Select(x => new ColumnPreviewCell(x.SourceRowIndex, GetColumn(x.Columns, column)))
                .ToArray();

            // Data cells are the non-empty ones at or after startRow; a column with none is left
            // out even if it has header text.
            var nonEmptyCells = cells
                .Where(x => x.SourceRowIndex >= startRow && !string.IsNullOrEmpty(x.Value))
                .ToArray();
            if (nonEmptyCells.Length == 0)
            {
                continue;
            }

            // Text of physical row 1, or empty when row 1 was not kept, as happens with a blank
            // XLSX row or a blank CSV line.
            var firstRow = cells.FirstOrDefault(x => x.SourceRowIndex == 1)?.Value ?? string.Empty;
            // Nearest non-empty value above the data start. With dataStartRowNumber 3, row 1 'No'
            // and row 2 'Sıra', this is 'Sıra' while firstRow stays 'No'. When data starts at row
            // 1 it is always empty.
            var cellB = cells
                .Where(x => x.SourceRowIndex < startRow && !string.IsNullOrEmpty(x.Value))
                .Select(x => x.Value)
                .LastOrDefault() ?? string.Empty;
            // maxRows is not validated here; zero or below gives an empty sample while the count
            // still reflects all data cells.
            var values = nonEmptyCells.Select(x => x.Value).Take(maxRows).ToArray();
            // First cannot throw, because columns without data were skipped above; its row number
            // tells where data actually begins in this column.
            var first = nonEmptyCells.First();
            result.Add(new ExcelColumnPreview(
                column,
                ColumnIndexToLetter(column),
                first.Value,
                nonEmptyCells.Length,
                values,
                firstRow,
                cellB,
                startRow,
                first.SourceRowIndex));
        }

        return result;
    }

    /// <summary>
    /// Lists selectable sheets. A CSV or TXT file reports one pseudo-sheet named CSV, with an empty
    /// relationship id and the file path as its location. An XLSX or XLSM file reports each
    /// workbook sheet whose relationship resolves. The work is synchronous and returned as a
    /// completed task.
    /// </summary>
    public Task<IReadOnlyList<ImportSheetInfo>> GetWorksheetNamesAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Import dosyası bulunamadı.", filePath);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Extension matching is case-insensitive through ToLowerInvariant, so .XLSX is accepted;
        // any other extension, including .xls, throws NotSupportedException.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension is ".csv" or ".txt")
        {
            return Task.FromResult<IReadOnlyList<ImportSheetInfo>>(new[] { new ImportSheetInfo("CSV", string.Empty, filePath) });
        }

        if (extension is not (".xlsx" or ".xlsm"))
        {
            throw new NotSupportedException($"Desteklenmeyen import uzantısı: {extension}");
        }

        // ReadWorkbookSheets builds a complete list before returning, so disposing the archive at
        // method exit does not affect the returned sheets.
        using var archive = ZipFile.OpenRead(filePath);
        return Task.FromResult(ReadWorkbookSheets(archive));
    }

    /// <summary>
    /// Dispatches on the lower-cased extension. CSV/TXT lines and XLSX rows come back in the same
    /// shape, with a one-based SourceRowIndex equal to the physical line or sheet row number.
    /// </summary>
    private static async Task<IReadOnlyList<ImportSourceRow>> ReadSourceRowsAsync(
        string filePath,
        string? worksheetName,
        CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".csv" or ".txt" => await ReadCsvRowsAsync(filePath, cancellationToken).ConfigureAwait(false),
            ".xlsx" or ".xlsm" => ReadXlsxRows(filePath, worksheetName, cancellationToken),
            _ => throw new NotSupportedException($"Desteklenmeyen import uzantısı: {extension}")
        };
    }

    /// <summary>
    /// Reads the whole file as UTF-8 text, splits it into physical lines and turns each non-blank
    /// line into one row, either as a single cell or split on a detected separator.
    /// </summary>
    private static async Task<IReadOnlyList<ImportSourceRow>> ReadCsvRowsAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        var text = await File.ReadAllTextAsync(filePath, System.Text.Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        var lines = SplitTextLines(text);
        var rows = new List<ImportSourceRow>(lines.Length);
        // Decided once for the whole file. When nearly every line is a printable marking code,
        // each line stays one cell, so separator characters inside a code are not treated as
        // column breaks.
        var oneRawCodePerPhysicalLine = LooksLikeOneRawCodePerPhysicalLine(lines);
        for (var i = 0; i < lines.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blank lines are dropped but still consume a line number, so row numbers stay equal
            // to physical line numbers.
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }

            // SplitCsvLine detects the separator for each line separately, so lines of one file
            // may be split on different characters.
            var columns = oneRawCodePerPhysicalLine
                ? new List<string> { lines[i] }
                : SplitCsvLine(lines[i]);
            rows.Add(new ImportSourceRow(i + 1, columns));
        }

        return rows;
    }

    /// <summary>
    /// Opens the package, picks the requested or first sheet, loads the shared strings and returns
    /// every row that has at least one non-blank cell.
    /// </summary>
    private static IReadOnlyList<ImportSourceRow> ReadXlsxRows(
        string filePath,
        string? worksheetName,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var archive = ZipFile.OpenRead(filePath);
        var sheets = ReadWorkbookSheets(archive);
        // Sheets whose relationship could not be resolved are already excluded, so this also
        // covers a workbook in which no sheet points to a worksheet part.
        if (sheets.Count == 0)
        {
            throw new InvalidDataException("XLSX dosyasında okunabilir worksheet bulunamadı.");
        }

        // Throws when a named sheet is not found, rather than falling back to the first one.
        var selectedSheet = ResolveSelectedSheet(sheets, worksheetName);
        // Shared strings are loaded once and looked up by index from cells of type s.
        var sharedStrings = ReadSharedStrings(archive);
        // The path comes from the relationships part; a path with no matching zip entry is
        // reported as invalid data.
        var worksheetEntry = archive.GetEntry(selectedSheet.WorksheetPath)
            ?? throw new InvalidDataException($"Worksheet XML bulunamadı: {selectedSheet.WorksheetPath}");
        using var stream = worksheetEntry.Open();
        var document = XDocument.Load(stream);
        XNamespace ns = XlsxMainNamespace;
        var sheetData = document.Root?.Element(ns + "sheetData")
            ?? throw new InvalidDataException($"Worksheet içinde sheetData bulunamadı: {selectedSheet.Name}");

        var rows = new List<ImportSourceRow>();
        foreach (var rowElement in sheetData.Elements(ns + "row"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Uses the row's r attribute when it parses as an integer; otherwise falls back to the
            // number of rows kept so far plus one.
            var rowIndex = TryParseInt(rowElement.Attribute("r")?.Value) ?? rows.Count + 1;
            var columns = ReadXlsxCells(rowElement, ns, sharedStrings);
            // Rows whose cells are all blank, or that have no cells, are dropped; because numbers
            // come from r, later rows keep their true sheet row numbers.
            if (!columns.All(string.IsNullOrWhiteSpace))
            {
                rows.Add(new ImportSourceRow(rowIndex, columns));
            }
        }

        return rows;
    }

    /// <summary>
    /// Chooses the conversion strategy. If the map asks for marker-row targets and has no explicit
    /// dynamic mappings, the marker row supplies them. Header auto-detection may then add mappings.
    /// If neither produced mappings, the single-column raw-code path is tried. Dynamic mappings go
    /// to BuildImportedRowsWithDynamicMappings, and only after all of these are the fixed column
    /// indexes used.
    /// </summary>
    private static ImportedLabelRows BuildImportedRows(
        IReadOnlyList<ImportSourceRow> rows,
        CsvXlsxColumnMap columnMap,
        int previewRowCount,
        string? sourcePath)
    {
        var effectiveColumnMap = columnMap.UseFirstRowTargetMarkers && !columnMap.HasDynamicMappings
            ? columnMap with { DynamicMappings = InferFirstRowMarkerMappings(rows, columnMap) }
            : columnMap;
        // AutoDetectColumnMap returns the map unchanged when marker mappings already exist, so the
        // marker row wins over header text.
        var inferredColumnMap = AutoDetectColumnMap(rows, effectiveColumnMap);
        // This path declines whenever the map has dynamic mappings, so it only runs for files
        // whose header, if any, yielded nothing usable.
        if (TryBuildSingleColumnRawRows(rows, inferredColumnMap, previewRowCount, sourcePath, out var singleColumnRows))
        {
            return singleColumnRows;
        }

        if (inferredColumnMap.HasDynamicMappings)
        {
            return BuildImportedRowsWithDynamicMappings(rows, inferredColumnMap, previewRowCount);
        }

        var productRows = new List<ProductLabelRow>();
        var boxRows = new List<BoxLabelRow>();
        var rejectedRows = new List<ImportRowIssue>();
        var duplicateWarnings = new List<ImportRowIssue>();
        var previewRows = new List<ImportPreviewRow>();
        // Skips header, marker and pre-start rows as decided by ResolveStartIndex.
        var startIndex = ResolveStartIndex(rows, inferredColumnMap);

        for (var i = startIndex; i < rows.Count; i++)
        {
            var row = rows[i];
            // Reads the map's fixed column indexes; out-of-range indexes yield empty strings
            // rather than errors.
            var normalized = NormalizeRow(row, inferredColumnMap);
            var messages = new List<string>();

            try
            {
                // Extra fields here are the empty maps that NormalizeRow creates, so fixed-column
                // rows carry no extras.
                if (normalized.RowKind == ImportRowKind.Box)
                {
                    var boxRow = new BoxLabelRow(
                        normalized.No,
                        normalized.BoxRawData,
                        normalized.SourceRowIndex,
                        normalized.Status)
                    {
                        ExtraFields = normalized.BoxExtraFields
                    }.NormalizeRawData();
                    boxRow.Validate();
                    boxRows.Add(boxRow);
                    messages.Add("KOLİ satırı kabul edildi.");
                }
                else if (normalized.RowKind == ImportRowKind.Product)
                {
                    var productRow = new ProductLabelRow(
                        normalized.No,
                        normalized.ProductRawData,
                        normalized.ProductCode,
                        normalized.ProductionDate,
                        normalized.ExpireDate,
                        normalized.SourceRowIndex,
                        normalized.Status)
                    {
                        LinkedBoxRawData = normalized.BoxRawData,
                        ExtraFields = normalized.ProductExtraFields
                    }.NormalizeRawData();
                    productRow.Validate();
                    productRows.Add(productRow);
                    messages.Add("ÜRÜN satırı kabul edildi.");
                }
                else
                {
                    // Unknown rows, which have no raw code and no product fields, become
                    // rejections; nameof yields RowKind, which ExtractFieldName then reports as
                    // the field.
                    throw new ArgumentException("Satır ÜRÜN veya KOLİ olarak sınıflandırılamadı.", nameof(normalized.RowKind));
                }

                // Preview rows keep source order and include both accepted and rejected rows until
                // the cap is reached; later rows are still imported.
                if (previewRows.Count < previewRowCount)
                {
                    previewRows.Add(ToPreview(normalized, true, messages));
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
            {
                // Only these three exception types turn a row into a rejection; any other
                // exception from row construction or validation aborts the whole import.
                var issue = new ImportRowIssue(
                    normalized.SourceRowIndex,
                    normalized.RowKind,
                    ImportIssueSeverity.Error,
                    ExtractFieldName(ex),
                    ex.Message,
                    normalized.No);
                rejectedRows.Add(issue);
                messages.Add(issue.ToString());

                if (previewRows.Count < previewRowCount)
                {
                    previewRows.Add(ToPreview(normalized, false, messages));
                }
            }
        }

        // Duplicate checks run on accepted rows only, after the loop, so rejected rows never
        // trigger warnings.
        AddDuplicateWarnings(productRows, boxRows, duplicateWarnings);

        // The issue texts list duplicate warnings first and rejections after them; the structured
        // lists are returned alongside.
        var allIssues = duplicateWarnings
            .Select(x => x.ToString())
            .Concat(rejectedRows.Select(x => x.ToString()))
            .ToArray();

        return new ImportedLabelRows(productRows, boxRows, allIssues, rejectedRows, duplicateWarnings, previewRows);
    }

    /// <summary>
    /// Converts rows using column mappings; each source row can yield a product row, a box row or
    /// both, depending on SourceMode and on which mapped values are present. Values are looked up
    /// by well-known field names in a fixed priority, with fallbacks to output kind and to the
    /// concatenated code payload.
    /// </summary>
    private static ImportedLabelRows BuildImportedRowsWithDynamicMappings(
        IReadOnlyList<ImportSourceRow> rows,
        CsvXlsxColumnMap columnMap,
        int previewRowCount)
    {
        var productRows = new List<ProductLabelRow>();
        var boxRows = new List<BoxLabelRow>();
        var rejectedRows = new List<ImportRowIssue>();
        var duplicateWarnings = new List<ImportRowIssue>();
        var previewRows = new List<ImportPreviewRow>();
        // Mappings aimed at no target are dropped here once; BuildExtraFields and
        // GetFirstMappedValueByOutputKind also filter them.
        var mappings = columnMap.EffectiveDynamicMappings
            .Where(x => x.Target != ExcelColumnTarget.None)
            .ToArray();

        for (var rowIndex = ResolveStartIndex(rows, columnMap); rowIndex < rows.Count; rowIndex++)
        {
            var source = rows[rowIndex];
            var productMappings = mappings.Where(x => x.AppliesToProduct).ToArray();
            var boxMappings = mappings.Where(x => x.AppliesToBox).ToArray();
            // The extra-field maps hold every mapped value for the row, keyed by field name and
            // column letter, plus the code payload under the given key when any mapping is part of
            // the code.
            var productExtra = BuildExtraFields(source, productMappings, "ProductCodePayload");
            var boxExtra = BuildExtraFields(source, boxMappings, "BoxCodePayload");
            // No comes from the first non-empty value among several field-name spellings across
            // product and box mappings, falling back to the source row number, e.g. "12".
            var no = FirstNonEmpty(GetMappedValue(source, productMappings.Concat(boxMappings), "No", "Sira", "Sıra", "Serial", "Number"), source.SourceRowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var status = GetMappedValue(source, productMappings.Concat(boxMappings), "Status", "Durum");

            // The product block runs unless the map is box-only, and the box block below runs
            // unless it is product-only, so any other mode tries both.
            if (columnMap.SourceMode != ExcelSourceMode.BoxOnly)
            {
                // Raw product code: a named field first, then the leftmost mapped DataMatrix, QR
                // or barcode column with a value, then the concatenated product code payload.
                var productRaw = FirstNonEmpty(
                    GetMappedValue(source, productMappings, "ProductRawData", "UrunHamKod", "ÜrünHamKod", "HamKod", "DataMatrix", "QR", "Barcode", "Barkod"),
                    GetFirstMappedValueByOutputKind(source, productMappings, OutputFieldKind.DataMatrix, OutputFieldKind.QrCode, OutputFieldKind.Barcode),
                    GetExtraValue(productExtra, "ProductCodePayload", "RawCodePayload", "CodePayload"));
                var productCode = GetMappedValue(source, productMappings, "ProductCode", "UrunKodu", "ÜrünKodu", "GTIN", "SKU");
                var productionDate = GetMappedValue(source, productMappings, "ProductionDate", "PRD", "MFG", "UretimTarihi", "ÜretimTarihi");
                var expireDate = GetMappedValue(source, productMappings, "ExpireDate", "EXP", "SKT", "SonKullanma", "SonKullanmaTarihi");
                var linkedBoxRaw = GetMappedValue(source, productMappings, "LinkedBoxRawData", "BoxRawData", "KoliHamKod");

                // A product-side value that looks like a box-only code (starting 00 and at least
                // 18 characters), with no product code and no dates, is imported as a box row
                // instead, when box rows are allowed.
                if (columnMap.SourceMode != ExcelSourceMode.ProductOnly
                    && LooksLikeBoxOnlyRawCode(productRaw)
                    && string.IsNullOrEmpty(productCode)
                    && string.IsNullOrEmpty(productionDate)
                    && string.IsNullOrEmpty(expireDate))
                {
                    var boxMessages = new List<string>();
                    // The box row carries the detected raw code as its BoxRawData;
                    // product-specific fields stay empty.
                    var normalizedBox = new NormalizedImportRow(
                        source.SourceRowIndex,
                        ImportRowKind.Box,
                        Clean(no),
                        string.Empty,
                        NormalizeRaw(productRaw),
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        Clean(status),
                        productExtra,
                        boxExtra);
                    try
                    {
                        var autoBoxRow = new BoxLabelRow(
                            normalizedBox.No,
                            normalizedBox.BoxRawData,
                            normalizedBox.SourceRowIndex,
                            normalizedBox.Status)
                        {
                            ExtraFields = boxExtra
                        }.NormalizeRawData();
                        autoBoxRow.Validate();
                        boxRows.Add(autoBoxRow);
                        boxMessages.Add("Otomatik baslik eslestirmesiyle BOX satiri kabul edildi.");
                        if (previewRows.Count < previewRowCount)
                        {
                            previewRows.Add(ToPreview(normalizedBox, true, boxMessages));
                        }

                        // On success the row is finished: neither the product block nor the box
                        // block below runs for it.
                        continue;
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
                    {
                        var issue = new ImportRowIssue(normalizedBox.SourceRowIndex, normalizedBox.RowKind, ImportIssueSeverity.Error, ExtractFieldName(ex), ex.Message, normalizedBox.No);
                        rejectedRows.Add(issue);
                        boxMessages.Add(issue.ToString());
                        if (previewRows.Count < previewRowCount)
                        {
                            previewRows.Add(ToPreview(normalizedBox, false, boxMessages));
                        }
                    }
                }

                // A product row is attempted if any product-side extra field or any product value
                // is non-empty; because the extras hold every product mapping's value, a mapped
                // product column with any text is enough.
                if (HasAnyNonEmpty(productExtra) || !string.IsNullOrEmpty(productRaw) || !string.IsNullOrEmpty(productCode) || !string.IsNullOrEmpty(productionDate) || !string.IsNullOrEmpty(expireDate))
                {
                    var messages = new List<string>();
                    var normalized = new NormalizedImportRow(
                        source.SourceRowIndex,
                        ImportRowKind.Product,
                        Clean(no),
                        NormalizeRaw(productRaw),
                        NormalizeRaw(linkedBoxRaw),
                        Clean(productCode),
                        Clean(productionDate),
                        Clean(expireDate),
                        Clean(status),
                        productExtra,
                        boxExtra);

                    try
                    {
                        var productRow = new ProductLabelRow(
                            normalized.No,
                            normalized.ProductRawData,
                            normalized.ProductCode,
                            normalized.ProductionDate,
                            normalized.ExpireDate,
                            normalized.SourceRowIndex,
                            normalized.Status)
                        {
                            LinkedBoxRawData = normalized.BoxRawData,
                            ExtraFields = productExtra
                        }.NormalizeRawData();
                        productRow.Validate();
                        productRows.Add(productRow);
                        messages.Add("ÖZEL/Çıktı eşleştirmesiyle ÜRÜN satırı kabul edildi.");

                        if (previewRows.Count < previewRowCount)
                        {
                            previewRows.Add(ToPreview(normalized, true, messages));
                        }
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
                    {
                        var issue = new ImportRowIssue(normalized.SourceRowIndex, normalized.RowKind, ImportIssueSeverity.Error, ExtractFieldName(ex), ex.Message, normalized.No);
                        rejectedRows.Add(issue);
                        messages.Add(issue.ToString());

                        if (previewRows.Count < previewRowCount)
                        {
                            previewRows.Add(ToPreview(normalized, false, messages));
                        }
                    }
                }
            }

            // Box rows come from box-side mappings independently of the product block, so a row
            // with both a product code and a box code yields two label rows.
            if (columnMap.SourceMode != ExcelSourceMode.ProductOnly)
            {
                // Same fallback chain as for products; the order of kinds does not matter, because
                // GetFirstMappedValueByOutputKind turns them into a set and picks by column order.
                var boxRaw = FirstNonEmpty(
                    GetMappedValue(source, boxMappings, "BoxRawData", "KoliHamKod", "BoxHamKod", "HamKod", "Barcode", "Barkod", "DataMatrix", "QR"),
                    GetFirstMappedValueByOutputKind(source, boxMappings, OutputFieldKind.Barcode, OutputFieldKind.DataMatrix, OutputFieldKind.QrCode),
                    GetExtraValue(boxExtra, "BoxCodePayload", "RawCodePayload", "CodePayload"));
                if (HasAnyNonEmpty(boxExtra) || !string.IsNullOrEmpty(boxRaw))
                {
                    var messages = new List<string>();
                    var normalized = new NormalizedImportRow(
                        source.SourceRowIndex,
                        ImportRowKind.Box,
                        Clean(no),
                        string.Empty,
                        NormalizeRaw(boxRaw),
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        Clean(status),
                        productExtra,
                        boxExtra);

                    try
                    {
                        var boxRow = new BoxLabelRow(
                            normalized.No,
                            normalized.BoxRawData,
                            normalized.SourceRowIndex,
                            normalized.Status)
                        {
                            ExtraFields = boxExtra
                        }.NormalizeRawData();
                        boxRow.Validate();
                        boxRows.Add(boxRow);
                        messages.Add("ÖZEL/Çıktı eşleştirmesiyle KOLİ satırı kabul edildi.");

                        if (previewRows.Count < previewRowCount)
                        {
                            previewRows.Add(ToPreview(normalized, true, messages));
                        }
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
                    {
                        var issue = new ImportRowIssue(normalized.SourceRowIndex, normalized.RowKind, ImportIssueSeverity.Error, ExtractFieldName(ex), ex.Message, normalized.No);
                        rejectedRows.Add(issue);
                        messages.Add(issue.ToString());

                        if (previewRows.Count < previewRowCount)
                        {
                            previewRows.Add(ToPreview(normalized, false, messages));
                        }
                    }
                }
            }
        }

        AddDuplicateWarnings(productRows, boxRows, duplicateWarnings);
        var allIssues = duplicateWarnings
            .Select(x => x.ToString())
            .Concat(rejectedRows.Select(x => x.ToString()))
            .ToArray();

        return new ImportedLabelRows(productRows, boxRows, allIssues, rejectedRows, duplicateWarnings, previewRows);
    }

    /// <summary>
    /// Returns an index into rows, not a sheet row number, for the first row to import. It counts
    /// kept rows numbered before DataStartRowNumber, forces at least one skipped row when a header
    /// is declared and data starts at row 1, and skips through the marker row when one is present.
    /// TakeWhile relies on rows being in ascending source order.
    /// </summary>
    private static int ResolveStartIndex(IReadOnlyList<ImportSourceRow> rows, CsvXlsxColumnMap columnMap)
    {
        if (rows.Count == 0)
        {
            return 0;
        }

        var startRowNumber = Math.Max(1, columnMap.DataStartRowNumber);
        // Example: kept rows numbered 1, 2 and 4 with DataStartRowNumber 3 give a count of 2, so
        // import starts at the row numbered 4.
        var startIndex = rows.TakeWhile(x => x.SourceRowIndex < startRowNumber).Count();

        // With a header and no later explicit start, the first kept row is treated as the header,
        // whatever its row number.
        if (columnMap.HasHeader && startRowNumber <= 1)
        {
            startIndex = Math.Max(startIndex, 1);
        }

        // Example: HasHeader, start row 1 and marker row 2 present. The header rule gives 1, then
        // counting rows numbered up to 2 gives 2, so data begins at the third kept row.
        if (columnMap.UseFirstRowTargetMarkers
            && HasProductBoxMarkerRow(rows, columnMap)
            && startRowNumber <= columnMap.ProductBoxMarkerRowNumber)
        {
            startIndex = Math.Max(
                startIndex,
                rows.TakeWhile(x => x.SourceRowIndex <= columnMap.ProductBoxMarkerRowNumber).Count());
        }

        // The clamp keeps the index within 0..rows.Count, so callers get an empty slice instead of
        // an out-of-range start.
        return Math.Clamp(startIndex, 0, rows.Count);
    }

    /// <summary>
    /// True only when the configured marker row was kept and at least one of its cells is a marker
    /// value.
    /// </summary>
    private static bool HasProductBoxMarkerRow(IReadOnlyList<ImportSourceRow> rows, CsvXlsxColumnMap columnMap)
    {
        var markerRow = rows.FirstOrDefault(x => x.SourceRowIndex == columnMap.ProductBoxMarkerRowNumber);
        if (markerRow is null)
        {
            return false;
        }

        return markerRow.Columns.Any(IsProductBoxMarker);
    }

    /// <summary>
    /// Marker cells are exactly 1, 2, 1+2 or 2+1 after trimming; anything else, including 1 + 2
    /// with inner spaces, is not a marker.
    /// </summary>
    private static bool IsProductBoxMarker(string value)
    {
        var text = (value ?? string.Empty).Trim();
        return text is "1" or "2" or "1+2" or "2+1";
    }

    /// <summary>
    /// Builds one Text mapping per marker cell: 1 targets products, 2 boxes, and 1+2 or 2+1 both,
    /// with the column letter as field name. Example: marker cells 1, empty, 2 give mappings A to
    /// Product and C to Box. A missing marker row gives no mappings.
    /// </summary>
    private static IReadOnlyList<DynamicOutputColumnMapping> InferFirstRowMarkerMappings(
        IReadOnlyList<ImportSourceRow> rows,
        CsvXlsxColumnMap columnMap)
    {
        var markerRow = rows.FirstOrDefault(x => x.SourceRowIndex == columnMap.ProductBoxMarkerRowNumber);
        if (markerRow is null)
        {
            return Array.Empty<DynamicOutputColumnMapping>();
        }

        var mappings = new List<DynamicOutputColumnMapping>();
        for (var index = 0; index < markerRow.Columns.Count; index++)
        {
            var text = (markerRow.Columns[index] ?? string.Empty).Trim();
            var target = text switch
            {
                "1" => ExcelColumnTarget.Product,
                "2" => ExcelColumnTarget.Box,
                "1+2" or "2+1" => ExcelColumnTarget.ProductAndBox,
                _ => ExcelColumnTarget.None
            };

            if (target == ExcelColumnTarget.None)
            {
                continue;
            }

            var letter = ColumnIndexToLetter(index);
            mappings.Add(new DynamicOutputColumnMapping
            {
                ColumnIndex = index,
                ColumnLetter = letter,
                Target = target,
                FieldName = letter,
                OutputKind = OutputFieldKind.Text,
                Visible = true,
                SourceRole = target switch
                {
                    ExcelColumnTarget.Product => "Product",
                    ExcelColumnTarget.Box => "Box",
                    _ => "Product+Box"
                }
            });
        }

        return mappings;
    }

    /// <summary>
    /// Guesses mappings from the first kept row's text and, if that row holds no codes itself, from
    /// the column contents below it. The map is returned unchanged when it already has dynamic
    /// mappings, when there are no rows, or when nothing usable is found.
    /// </summary>
    private static CsvXlsxColumnMap AutoDetectColumnMap(IReadOnlyList<ImportSourceRow> rows, CsvXlsxColumnMap columnMap)
    {
        if (columnMap.HasDynamicMappings)
        {
            return columnMap;
        }

        var headerRow = rows.FirstOrDefault();
        if (headerRow is null)
        {
            return columnMap;
        }

        var mappings = InferHeaderMappings(headerRow).ToList();
        // If any first-row cell already is a marking or box code, the row is data rather than a
        // header, and the data-based scan is skipped.
        if (!headerRow.Columns.Any(value => ChestnyCodeFormat.ValidateBuildingMaterial(value).IsPrintableMarkingCode || RusCodeMappingEngine.LooksLikeBoxCode(value)))
        {
            AugmentRawCodeMappingsFromData(rows, headerRow, mappings);
        }

        if (mappings.Count == 0)
        {
            return columnMap;
        }

        // Marks the first row as header and moves the data start just past it; for example a
        // header at row 3 raises a start of 1 to 4 but keeps a larger configured start.
        return columnMap with
        {
            DynamicMappings = mappings,
            HasHeader = true,
            DataStartRowNumber = Math.Max(columnMap.DataStartRowNumber, headerRow.SourceRowIndex + 1),
            UseProductRawDataWhenBoxColumnEmpty = false,
            TreatRowsWithBoxColumnAsBoxWhenProductFieldsEmpty = false
        };
    }

    /// <summary>
    /// Adds raw-code mappings for columns where at least 80% of up to 100 sampled non-blank values
    /// below the header are marking codes or box codes. A column counts as box when its header
    /// looks like a box header or enough values are box codes; otherwise it becomes ProductRawData.
    /// </summary>
    private static void AugmentRawCodeMappingsFromData(
        IReadOnlyList<ImportSourceRow> rows,
        ImportSourceRow headerRow,
        List<DynamicOutputColumnMapping> mappings)
    {
        // The width is taken from the longest row, so a column present only in some rows is still
        // checked.
        var maxColumns = rows.Select(x => x.Columns.Count).DefaultIfEmpty(0).Max();
        var boxColumns = new List<int>();
        for (var columnIndex = 0; columnIndex < maxColumns; columnIndex++)
        {
            var values = rows
                .Where(row => row.SourceRowIndex > headerRow.SourceRowIndex)
                .Select(row => GetColumn(row.Columns, columnIndex))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(100)
                .ToArray();
            if (values.Length == 0)
            {
                continue;
            }

            var productCodeCount = values.Count(value => ChestnyCodeFormat.ValidateBuildingMaterial(value).IsPrintableMarkingCode);
            var boxCodeCount = values.Count(RusCodeMappingEngine.LooksLikeBoxCode);
            // Example: 7 sampled values need ceil(5.6) = 6 matches; a single value needs 1.
            var threshold = Math.Max(1, (int)Math.Ceiling(values.Length * 0.8));
            if (productCodeCount < threshold && boxCodeCount < threshold)
            {
                continue;
            }

            var header = columnIndex < headerRow.Columns.Count
                ? NormalizeHeaderToken(headerRow.Columns[columnIndex] ?? string.Empty)
                : string.Empty;
            // The box test comes first, so a column whose values meet both thresholds is mapped as
            // box.
            if (IsLinkedBoxHeader(header) || boxCodeCount >= threshold)
            {
                AddAutoMapping(mappings, columnIndex, ExcelColumnTarget.Box, "BoxRawData", OutputFieldKind.DataMatrix, "Box");
                boxColumns.Add(columnIndex);
            }
            else
            {
                AddAutoMapping(mappings, columnIndex, ExcelColumnTarget.Product, "ProductRawData", OutputFieldKind.DataMatrix, "Product");
            }
        }

        // When a product raw column exists, each box column is also attached to products as
        // LinkedBoxRawData, which gives that column two mappings with different targets.
        if (mappings.Any(x => FieldNameEquals(x.FieldName, "ProductRawData")))
        {
            foreach (var boxColumn in boxColumns)
            {
                AddAutoMapping(mappings, boxColumn, ExcelColumnTarget.Product, "LinkedBoxRawData", OutputFieldKind.DataMatrix, "Product");
            }
        }
    }

    /// <summary>
    /// Scans the header cells once and records, for each role, the first matching column, except
    /// the product raw code, which goes to the header with the highest priority. Mappings are then
    /// emitted in a fixed order. If no ProductRawData or BoxRawData mapping results, everything is
    /// discarded and an empty list is returned.
    /// </summary>
    private static IReadOnlyList<DynamicOutputColumnMapping> InferHeaderMappings(ImportSourceRow headerRow)
    {
        int? noColumn = null;
        int? productRawColumn = null;
        var productRawPriority = 0;
        int? linkedBoxColumn = null;
        int? productCodeColumn = null;
        int? productNameColumn = null;
        int? productionDateColumn = null;
        int? expireDateColumn = null;
        int? statusColumn = null;
        int? productRawWithoutCryptoColumn = null;
        int? cryptoBodyColumn = null;

        for (var index = 0; index < headerRow.Columns.Count; index++)
        {
            var text = (headerRow.Columns[index] ?? string.Empty).Trim();
            // Normalized before the emptiness check because IsNoHeader also needs the raw text: a
            // # or № cell normalizes to an empty token but still matches on its text.
            var normalized = NormalizeHeaderToken(text);
            if (text.Length == 0)
            {
                continue;
            }

            // A column taken as No is not considered for any other role.
            if (!noColumn.HasValue && IsNoHeader(text, normalized))
            {
                noColumn = index;
                continue;
            }

            // The comparison is strictly greater, so among equal priorities the leftmost header
            // keeps the product raw role. Example: a DATAMATRIX header (110) in column B beats a
            // КИЗ header (90) in column A.
            var priority = GetProductRawHeaderPriority(normalized);
            if (priority > productRawPriority)
            {
                productRawPriority = priority;
                productRawColumn = index;
            }

            if (!linkedBoxColumn.HasValue && IsLinkedBoxHeader(normalized))
            {
                linkedBoxColumn = index;
            }

            if (!productCodeColumn.HasValue && IsProductCodeHeader(normalized))
            {
                productCodeColumn = index;
            }

            if (!productNameColumn.HasValue && IsProductNameHeader(normalized))
            {
                productNameColumn = index;
            }

            if (!productionDateColumn.HasValue && IsProductionDateHeader(normalized))
            {
                productionDateColumn = index;
            }

            if (!expireDateColumn.HasValue && IsExpireDateHeader(normalized))
            {
                expireDateColumn = index;
            }

            if (!statusColumn.HasValue && IsStatusHeader(normalized))
            {
                statusColumn = index;
            }

            if (!productRawWithoutCryptoColumn.HasValue && IsProductRawWithoutCryptoHeader(normalized))
            {
                productRawWithoutCryptoColumn = index;
            }

            if (!cryptoBodyColumn.HasValue && IsCryptoBodyHeader(normalized))
            {
                cryptoBodyColumn = index;
            }
        }

        var mappings = new List<DynamicOutputColumnMapping>();
        if (noColumn.HasValue)
        {
            AddAutoMapping(mappings, noColumn.Value, ExcelColumnTarget.ProductAndBox, "No", OutputFieldKind.Text, "Product+Box");
        }

        if (productRawColumn.HasValue)
        {
            AddAutoMapping(mappings, productRawColumn.Value, ExcelColumnTarget.Product, "ProductRawData", OutputFieldKind.DataMatrix, "Product");
        }

        // A box column is linked to products when a product raw column exists, and becomes a
        // standalone box code column otherwise.
        if (linkedBoxColumn.HasValue)
        {
            if (productRawColumn.HasValue)
            {
                AddAutoMapping(mappings, linkedBoxColumn.Value, ExcelColumnTarget.Product, "LinkedBoxRawData", OutputFieldKind.Barcode, "Product");
            }
            else
            {
                AddAutoMapping(mappings, linkedBoxColumn.Value, ExcelColumnTarget.Box, "BoxRawData", OutputFieldKind.Barcode, "Box");
            }
        }

        if (productCodeColumn.HasValue)
        {
            AddAutoMapping(mappings, productCodeColumn.Value, ExcelColumnTarget.Product, "ProductCode", OutputFieldKind.Text, "Product");
        }

        if (productNameColumn.HasValue)
        {
            AddAutoMapping(mappings, productNameColumn.Value, ExcelColumnTarget.Product, "ProductName", OutputFieldKind.Text, "Product");
        }

        if (productionDateColumn.HasValue)
        {
            AddAutoMapping(mappings, productionDateColumn.Value, ExcelColumnTarget.Product, "ProductionDate", OutputFieldKind.Text, "Product");
        }

        if (expireDateColumn.HasValue)
        {
            AddAutoMapping(mappings, expireDateColumn.Value, ExcelColumnTarget.Product, "ExpireDate", OutputFieldKind.Text, "Product");
        }

        if (statusColumn.HasValue)
        {
            AddAutoMapping(mappings, statusColumn.Value, ExcelColumnTarget.ProductAndBox, "Status", OutputFieldKind.Text, "Product+Box");
        }

        // Skipped when the same column already won the product raw role, which happens when its
        // priority-60 header was the best candidate.
        if (productRawWithoutCryptoColumn.HasValue && productRawWithoutCryptoColumn != productRawColumn)
        {
            AddAutoMapping(mappings, productRawWithoutCryptoColumn.Value, ExcelColumnTarget.Product, "ProductRawDataWithoutCrypto", OutputFieldKind.Text, "Product");
        }

        if (cryptoBodyColumn.HasValue)
        {
            AddAutoMapping(mappings, cryptoBodyColumn.Value, ExcelColumnTarget.Product, "CryptoBody", OutputFieldKind.Text, "Product");
        }

        // Without a raw code column the header is not used, and every other detection is dropped.
        if (!mappings.Any(x => x.FieldName is "ProductRawData" or "BoxRawData"))
        {
            return new List<DynamicOutputColumnMapping>();
        }

        return mappings;
    }

    /// <summary>
    /// Appends an Excel-sourced mapping unless the same column already has a mapping with an
    /// equivalent field name; the same column may still get mappings under other field names.
    /// </summary>
    private static void AddAutoMapping(
        List<DynamicOutputColumnMapping> mappings,
        int columnIndex,
        ExcelColumnTarget target,
        string fieldName,
        OutputFieldKind outputKind,
        string sourceRole)
    {
        if (mappings.Any(x => x.ColumnIndex == columnIndex && FieldNameEquals(x.FieldName, fieldName)))
        {
            return;
        }

        var letter = ColumnIndexToLetter(columnIndex);
        mappings.Add(new DynamicOutputColumnMapping
        {
            ColumnIndex = columnIndex,
            ColumnLetter = letter,
            Target = target,
            FieldName = fieldName,
            OutputKind = outputKind,
            Visible = true,
            SourceRole = sourceRole,
            SourceKind = "Excel"
        });
    }

    /// <summary>
    /// Handles files whose data rows each hold exactly one non-blank cell that looks like a raw
    /// code, turning each into a product or box row. It declines when dynamic mappings exist, when
    /// no single-value rows follow the start index, or when fewer than 70% of those rows look like
    /// raw codes. Rows with several values, and single values that do not look like codes, are
    /// skipped without a rejection.
    /// </summary>
    private static bool TryBuildSingleColumnRawRows(
        IReadOnlyList<ImportSourceRow> rows,
        CsvXlsxColumnMap columnMap,
        int previewRowCount,
        string? sourcePath,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ImportedLabelRows? importedRows)
    {
        importedRows = null;
        if (columnMap.HasDynamicMappings)
        {
            return false;
        }

        var startIndex = ResolveStartIndex(rows, columnMap);
        var singleValueRows = rows
            .Skip(startIndex)
            .Where(x => IsSingleValueRow(x, out _))
            .ToArray();
        if (singleValueRows.Length == 0)
        {
            return false;
        }

        var rawRows = singleValueRows
            .Select(x => new { Row = x, Raw = NormalizeRaw(GetSingleValue(x)) })
            .Where(x => LooksLikeRawCodePayload(x.Raw))
            .ToArray();
        // Example: 10 single-value rows need ceil(7.0) = 7 code-like values; with 6 the caller
        // falls back to fixed columns.
        if (rawRows.Length == 0 || rawRows.Length < Math.Max(1, (int)Math.Ceiling(singleValueRows.Length * 0.7)))
        {
            return false;
        }

        var productRows = new List<ProductLabelRow>();
        var boxRows = new List<BoxLabelRow>();
        var rejectedRows = new List<ImportRowIssue>();
        var duplicateWarnings = new List<ImportRowIssue>();
        var previewRows = new List<ImportPreviewRow>();
        // One kind is chosen for the whole file, not per row.
        var rowKind = InferSingleColumnKind(sourcePath, columnMap.SourceMode, rawRows.Select(x => x.Raw));

        foreach (var rawRow in rawRows)
        {
            var source = rawRow.Row;
            // No is the source row number, since a single-column file has no number column.
            var no = source.SourceRowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var messages = new List<string>();
            // Product rows get a product code taken from the raw value by TryExtractGtin, while
            // box rows keep only the raw code.
            var normalized = rowKind == ImportRowKind.Box
                ? new NormalizedImportRow(source.SourceRowIndex, ImportRowKind.Box, no, string.Empty, rawRow.Raw, string.Empty, string.Empty, string.Empty, string.Empty, EmptyExtraFields, EmptyExtraFields)
                : new NormalizedImportRow(source.SourceRowIndex, ImportRowKind.Product, no, rawRow.Raw, string.Empty, TryExtractGtin(rawRow.Raw), string.Empty, string.Empty, string.Empty, EmptyExtraFields, EmptyExtraFields);

            try
            {
                if (normalized.RowKind == ImportRowKind.Box)
                {
                    var boxRow = new BoxLabelRow(
                        normalized.No,
                        normalized.BoxRawData,
                        normalized.SourceRowIndex,
                        normalized.Status).NormalizeRawData();
                    boxRow.Validate();
                    boxRows.Add(boxRow);
                    messages.Add("Tek kolon barkod verisi BOX satiri kabul edildi.");
                }
                else
                {
                    var productRow = new ProductLabelRow(
                        normalized.No,
                        normalized.ProductRawData,
                        normalized.ProductCode,
                        normalized.ProductionDate,
                        normalized.ExpireDate,
                        normalized.SourceRowIndex,
                        normalized.Status).NormalizeRawData();
                    productRow.Validate();
                    productRows.Add(productRow);
                    messages.Add("Tek kolon barkod verisi URUN satiri kabul edildi.");
                }

                if (previewRows.Count < previewRowCount)
                {
                    previewRows.Add(ToPreview(normalized, true, messages));
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
            {
                var issue = new ImportRowIssue(normalized.SourceRowIndex, normalized.RowKind, ImportIssueSeverity.Error, ExtractFieldName(ex), ex.Message, normalized.No);
                rejectedRows.Add(issue);
                messages.Add(issue.ToString());

                if (previewRows.Count < previewRowCount)
                {
                    previewRows.Add(ToPreview(normalized, false, messages));
                }
            }
        }

        AddDuplicateWarnings(productRows, boxRows, duplicateWarnings);
        var allIssues = duplicateWarnings
            .Select(x => x.ToString())
            .Concat(rejectedRows.Select(x => x.ToString()))
            .ToArray();

        importedRows = new ImportedLabelRows(productRows, boxRows, allIssues, rejectedRows, duplicateWarnings, previewRows);
        return true;
    }

    /// <summary>
    /// Header token: trims, keeps letters and digits only and upper-cases invariantly. 'Sıra No'
    /// becomes SIRANO, and 'Ürün_Kodu' becomes ÜRÜNKODU, with letters outside ASCII kept as they
    /// are.
    /// </summary>
    private static string NormalizeHeaderToken(string value)
    {
        return new string((value ?? string.Empty).Trim()
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// The raw text is tested for # and № because normalization strips these symbols.
    /// </summary>
    private static bool IsNoHeader(string text, string normalized)
    {
        return text is "#" or "№"
            || normalized is "NO" or "N" or "SIRA" or "SIRANO" or "NUMBER" or "NUMARA";
    }

    /// <summary>
    /// Ranks a header as a product raw-code column, where 0 means not a candidate and higher values
    /// win in InferHeaderMappings; for instance LONGCODE (110) outranks SHORTCODE (95). Tokens are
    /// compared in upper case, matching NormalizeHeaderToken output.
    /// </summary>
    private static int GetProductRawHeaderPriority(string normalized)
    {
        if (string.IsNullOrEmpty(normalized))
        {
            return 0;
        }

        // Headers containing КРИПТОХВОСТ without a leading КИ rank 0 here; IsCryptoBodyHeader
        // matches them instead.
        if (normalized.Contains("КРИПТОХВОСТ", StringComparison.Ordinal) && !normalized.StartsWith("КИ", StringComparison.Ordinal))
        {
            return 0;
        }

        if (normalized.Contains("ДЛИННЫЙ", StringComparison.Ordinal) && normalized.Contains("КИЗ", StringComparison.Ordinal))
        {
            return 120;
        }

        if (normalized.Contains("LONGCODE", StringComparison.Ordinal)
            || normalized.Contains("LONGKIZ", StringComparison.Ordinal)
            || normalized.Contains("DATAMATRIX", StringComparison.Ordinal)
            || normalized is "BARKOD" or "BARCODE" or "HAMKOD" or "RAWCODE" or "RAWDATA")
        {
            return 110;
        }

        if (normalized.StartsWith("КИ", StringComparison.Ordinal) && normalized.Contains("ИДЕНТИФИКАЦИИ", StringComparison.Ordinal))
        {
            return 100;
        }

        if (normalized is "SHORTCODE" or "SHORTKIZ")
        {
            return 95;
        }

        // A header containing КИЗ reaches this rule only if none of the stronger rules above
        // matched.
        if (normalized == "КИЗ" || normalized == "КИ" || normalized.Contains("КИЗ", StringComparison.Ordinal))
        {
            return 90;
        }

        // Lowest positive rank; such a header also satisfies IsProductRawWithoutCryptoHeader and
        // only wins the raw role when nothing ranked higher.
        if (normalized.StartsWith("КИ", StringComparison.Ordinal)
            && normalized.Contains("БЕЗ", StringComparison.Ordinal)
            && normalized.Contains("КРИПТОХВОСТ", StringComparison.Ordinal))
        {
            return 60;
        }

        return 0;
    }

    /// <summary>
    /// Substring matches, so headers such as BOXNO or KOLIBARKOD also count as box headers.
    /// </summary>
    private static bool IsLinkedBoxHeader(string normalized)
    {
        return normalized.Contains("КИТУ", StringComparison.Ordinal)
            || normalized.Contains("КИГУ", StringComparison.Ordinal)
            || normalized.Contains("BOX", StringComparison.Ordinal)
            || normalized.Contains("KOLI", StringComparison.Ordinal)
            || normalized.Contains("CARTON", StringComparison.Ordinal)
            || normalized.Contains("SSCC", StringComparison.Ordinal);
    }

    private static bool IsProductCodeHeader(string normalized)
    {
        // Exact-token matches only, unlike the substring rules for box headers.
        return normalized is "GTIN" or "SKU" or "EAN" or "UDI" or "KOD" or "PRODUCTCODE" or "URUNKODU"
            || normalized == "КОД";
    }

    private static bool IsProductNameHeader(string normalized)
    {
        return normalized is "PRODUCT" or "URUNADI" or "PRODUCTNAME" or "DESCRIPTION" or "URUN" or "NAME" or "ACIKLAMA"
            || normalized.Contains("НАИМЕНОВАНИЕ", StringComparison.Ordinal)
            || normalized.Contains("ТОВАР", StringComparison.Ordinal);
    }

    private static bool IsProductionDateHeader(string normalized)
    {
        return normalized is "PRD" or "MFG" or "URETIMTARIHI" or "PRODUCTIONDATE"
            || (normalized.Contains("ДАТА", StringComparison.Ordinal) && normalized.Contains("ПРОИЗВОДСТВА", StringComparison.Ordinal));
    }

    private static bool IsExpireDateHeader(string normalized)
    {
        return normalized is "EXP" or "SKT" or "SONKULLANMA" or "SONKULLANMATARIHI" or "EXPIRYDATE" or "EXPIRATIONDATE"
            || (normalized.Contains("СРОК", StringComparison.Ordinal) && normalized.Contains("ГОДНОСТИ", StringComparison.Ordinal));
    }

    private static bool IsStatusHeader(string normalized)
    {
        return normalized is "STATUS" or "DURUM" || normalized == "СТАТУС";
    }

    private static bool IsProductRawWithoutCryptoHeader(string normalized)
    {
        return normalized.StartsWith("КИ", StringComparison.Ordinal)
            && normalized.Contains("БЕЗ", StringComparison.Ordinal)
            && normalized.Contains("КРИПТОХВОСТ", StringComparison.Ordinal);
    }

    private static bool IsCryptoBodyHeader(string normalized)
    {
        // Uses the same КРИПТОХВОСТ condition as the exclusion at the top of
        // GetProductRawHeaderPriority, so such a header without a leading КИ is never a raw-code
        // candidate.
        return normalized is "CRYPTO" or "CRYPTOBODY" or "KRIPTO" or "KRIPTOGOVDE"
            || (normalized.Contains("КРИПТОХВОСТ", StringComparison.Ordinal) && !normalized.StartsWith("КИ", StringComparison.Ordinal));
    }

    /// <summary>
    /// Succeeds when exactly one cell is non-blank and returns that cell untrimmed; zero or several
    /// non-blank cells fail with an empty value.
    /// </summary>
    private static bool IsSingleValueRow(ImportSourceRow row, out string value)
    {
        var values = row.Columns
            .Select((cell, index) => new { Value = cell ?? string.Empty, Index = index })
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .ToArray();
        if (values.Length == 1)
        {
            value = values[0].Value;
            return true;
        }

        value = string.Empty;
        return false;
    }

    private static string GetSingleValue(ImportSourceRow row)
    {
        return IsSingleValueRow(row, out var value) ? value : string.Empty;
    }

    /// <summary>
    /// Code-like test for the single-column path. After normalizing and stripping a leading byte
    /// order mark, the text needs at least 16 characters and then either a 01 prefix with 20 or
    /// more characters, a 00 prefix with 18 or more, or a group separator written as U+001D or as
    /// _x001D_.
    /// </summary>
    private static bool LooksLikeRawCodePayload(string raw)
    {
        var text = NormalizeRaw(raw ?? string.Empty).Trim().TrimStart('\uFEFF');
        if (text.Length < 16)
        {
            return false;
        }

        return (text.StartsWith("01", StringComparison.Ordinal) && text.Length >= 20)
            || (text.StartsWith("00", StringComparison.Ordinal) && text.Length >= 18)
            || text.Contains('\u001D', StringComparison.Ordinal)
            || text.Contains("_x001D_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Box-only test: after normalization and byte order mark removal, the text starts with 00 and
    /// has at least 18 characters.
    /// </summary>
    private static bool LooksLikeBoxOnlyRawCode(string raw)
    {
        var text = NormalizeRaw(raw ?? string.Empty).Trim().TrimStart('\uFEFF');
        return text.StartsWith("00", StringComparison.Ordinal)
            && !text.StartsWith("01", StringComparison.Ordinal)
            && text.Length >= 18;
    }

    /// <summary>
    /// Forced modes decide first. Otherwise the lower-cased path is searched for box words before
    /// product words, so a path containing both, such as /box/products.csv, yields Box. Without
    /// path hints the majority rule below applies.
    /// </summary>
    private static ImportRowKind InferSingleColumnKind(string? sourcePath, ExcelSourceMode sourceMode, IEnumerable<string> rawValues)
    {
        if (sourceMode == ExcelSourceMode.BoxOnly)
        {
            return ImportRowKind.Box;
        }

        if (sourceMode == ExcelSourceMode.ProductOnly)
        {
            return ImportRowKind.Product;
        }

        var path = (sourcePath ?? string.Empty).Replace('\\', '/').ToLowerInvariant();
        if (path.Contains("box", StringComparison.Ordinal)
            || path.Contains("koli", StringComparison.Ordinal)
            || path.Contains("carton", StringComparison.Ordinal)
            || path.Contains("sscc", StringComparison.Ordinal))
        {
            return ImportRowKind.Box;
        }

        if (path.Contains("shortcode", StringComparison.Ordinal)
            || path.Contains("longcode", StringComparison.Ordinal)
            || path.Contains("tube", StringComparison.Ordinal)
            || path.Contains("product", StringComparison.Ordinal)
            || path.Contains("urun", StringComparison.Ordinal))
        {
            return ImportRowKind.Product;
        }

        var values = rawValues.ToArray();
        // Box only on a strict majority: with 4 values, 2 box-only codes give Product and 3 give
        // Box; no values at all give Product.
        if (values.Length == 0 || values.Count(LooksLikeBoxOnlyRawCode) <= values.Length / 2)
        {
            return ImportRowKind.Product;
        }

        return ImportRowKind.Box;
    }

    /// <summary>
    /// Returns the 14 characters after a leading 01 when all are digits, else empty; for example a
    /// raw code starting 0112345678901234 gives 12345678901234.
    /// </summary>
    private static string TryExtractGtin(string raw)
    {
        var text = NormalizeRaw(raw).Trim().TrimStart('\uFEFF');
        if (text.Length < 16 || !text.StartsWith("01", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var gtin = text.Substring(2, 14);
        return gtin.All(char.IsDigit) ? gtin : string.Empty;
    }

    /// <summary>
    /// Collects every mapped value of a row, keyed by effective field name, also by column letter
    /// when that differs, and by counter kind name for counters. Values of mappings marked
    /// IncludeInCode are concatenated in mapping order and stored under codePayloadKey,
    /// RawCodePayload and CodePayload. Later mappings overwrite earlier ones that share a key.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildExtraFields(
        ImportSourceRow source,
        IEnumerable<DynamicOutputColumnMapping> mappings,
        string codePayloadKey)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var codePayload = new StringBuilder();
        foreach (var mapping in mappings)
        {
            if (mapping.Target == ExcelColumnTarget.None)
            {
                continue;
            }

            var value = ResolveMappingValue(source, mapping);
            var fieldName = mapping.EffectiveFieldName;
            values[fieldName] = value;
            if (!string.IsNullOrWhiteSpace(mapping.ColumnLetter)
                && !string.Equals(fieldName, mapping.ColumnLetter, StringComparison.OrdinalIgnoreCase))
            {
                values[mapping.ColumnLetter] = value;
            }

            if (mapping.CounterKind.HasValue)
            {
                values[mapping.CounterKind.Value.ToString()] = value;
            }

            if (mapping.IncludeInCode)
            {
                codePayload.Append(value);
            }
        }

        // Example: IncludeInCode values 0112345678901234 and 21ABC give the payload
        // 011234567890123421ABC, with no separator between them.
        if (codePayload.Length > 0)
        {
            values[codePayloadKey] = codePayload.ToString();
            values["RawCodePayload"] = codePayload.ToString();
            values["CodePayload"] = codePayload.ToString();
        }

        return values;
    }

    /// <summary>
    /// Gets a mapping's value from its pool kind: manual text; for symbols, special characters,
    /// generated date-times and runtime variables, the static value or else the symbol key; a
    /// formatted counter; or otherwise the mapped column's cell. Generated and runtime values are
    /// not computed here.
    /// </summary>
    private static string ResolveMappingValue(ImportSourceRow source, DynamicOutputColumnMapping mapping)
    {
        // Counters step by source row number, not by data position: start 1 and step 1 give 2 on
        // sheet row 2; steps below 1 count as 1, and row 1 adds nothing.
        return mapping.PoolItemKind switch
        {
            OutputDataPoolItemKind.ManualText => mapping.ManualText ?? string.Empty,
            OutputDataPoolItemKind.Symbol or OutputDataPoolItemKind.SpecialCharacter or OutputDataPoolItemKind.GeneratedDateTime or OutputDataPoolItemKind.RuntimeVariable =>
                !string.IsNullOrEmpty(mapping.EffectiveStaticValue) ? mapping.EffectiveStaticValue : mapping.SymbolKey,
            OutputDataPoolItemKind.Counter => CounterDefinition.FormatCounter(
                mapping.CounterStartValue + Math.Max(0, source.SourceRowIndex - 1) * Math.Max(1, mapping.CounterStep),
                mapping.CounterFormat),
            _ => GetColumn(source.Columns, mapping.ColumnIndex) ?? string.Empty
        };
    }

    /// <summary>
    /// Returns the first key with a non-empty value, in the order given, or an empty string.
    /// </summary>
    private static string GetExtraValue(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Field names are tried in priority order. For each name only the first mapping with an
    /// equivalent name is read, and if its value is empty the next name is tried rather than
    /// another mapping with the same name.
    /// </summary>
    private static string GetMappedValue(
        ImportSourceRow source,
        IEnumerable<DynamicOutputColumnMapping> mappings,
        params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
        {
            var mapping = mappings.FirstOrDefault(x => FieldNameEquals(x.EffectiveFieldName, fieldName));
            if (mapping is null)
            {
                continue;
            }

            var value = ResolveMappingValue(source, mapping);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Two passes over mappings sorted by column: first the leftmost mapping with an allowed output
    /// kind and a value, then the leftmost IncludeInCode mapping with a value. The order of
    /// outputKinds is irrelevant because it is turned into a set.
    /// </summary>
    private static string GetFirstMappedValueByOutputKind(
        ImportSourceRow source,
        IEnumerable<DynamicOutputColumnMapping> mappings,
        params OutputFieldKind[] outputKinds)
    {
        var allowed = new HashSet<OutputFieldKind>(outputKinds);
        var ordered = mappings
            .Where(x => x.Target != ExcelColumnTarget.None)
            .OrderBy(x => x.ColumnIndex)
            .ToArray();

        foreach (var mapping in ordered.Where(x => allowed.Contains(x.OutputKind)))
        {
            var value = ResolveMappingValue(source, mapping);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        foreach (var mapping in ordered.Where(x => x.IncludeInCode))
        {
            var value = ResolveMappingValue(source, mapping);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Compares names ignoring case, spaces and punctuation, so 'Product Raw_Data' equals
    /// ProductRawData.
    /// </summary>
    private static bool FieldNameEquals(string? left, string? right)
    {
        static string Normalize(string? value)
        {
            return new string((value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first non-empty argument or an empty string; whitespace counts as a value.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static bool HasAnyNonEmpty(IReadOnlyDictionary<string, string> values)
    {
        return values.Values.Any(x => !string.IsNullOrEmpty(x));
    }

    /// <summary>
    /// Fixed-column reading for maps without dynamic mappings; each value passes through the same
    /// encoder call, and the extras are fresh empty maps.
    /// </summary>
    private static NormalizedImportRow NormalizeRow(ImportSourceRow source, CsvXlsxColumnMap columnMap)
    {
        var no = Clean(GetColumn(source.Columns, columnMap.NoColumn));
        var productRaw = NormalizeRaw(Clean(GetColumn(source.Columns, columnMap.ProductRawDataColumn)));
        var explicitBoxRaw = NormalizeRaw(Clean(GetColumn(source.Columns, columnMap.BoxRawDataColumn)));
        // The box code falls back to the product code only when the map allows it; the row kind
        // below still looks at the explicit box column alone.
        var boxRaw = !string.IsNullOrWhiteSpace(explicitBoxRaw)
            ? explicitBoxRaw
            : columnMap.UseProductRawDataWhenBoxColumnEmpty ? productRaw : string.Empty;
        var expireDate = Clean(GetColumn(source.Columns, columnMap.ExpireDateColumn));
        var productionDate = Clean(GetColumn(source.Columns, columnMap.ProductionDateColumn));
        var productCode = Clean(GetColumn(source.Columns, columnMap.ProductCodeColumn));
        var status = Clean(GetColumn(source.Columns, columnMap.StatusColumn));
        var rowKind = ResolveRowKind(productRaw, explicitBoxRaw, productCode, productionDate, expireDate, columnMap);

        return new NormalizedImportRow(
            source.SourceRowIndex,
            rowKind,
            no,
            productRaw,
            boxRaw,
            productCode,
            productionDate,
            expireDate,
            status,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Decides the kind from explicit box text, product raw text and product fields. With both
    /// flags off, a box code alone gives Box, a product code plus a box code gives Product, and
    /// nothing gives Unknown. With UseProductRawDataWhenBoxColumnEmpty on, a product code with no
    /// box code and no product fields gives Box.
    /// </summary>
    private static ImportRowKind ResolveRowKind(
        string productRaw,
        string explicitBoxRaw,
        string productCode,
        string productionDate,
        string expireDate,
        CsvXlsxColumnMap columnMap)
    {
        var hasProductRaw = !string.IsNullOrWhiteSpace(productRaw);
        var hasBoxRaw = !string.IsNullOrWhiteSpace(explicitBoxRaw);
        var hasProductFields = !string.IsNullOrWhiteSpace(productCode)
            || !string.IsNullOrWhiteSpace(productionDate)
            || !string.IsNullOrWhiteSpace(expireDate);

        // When the map says so, a box column value with empty product fields makes a box row even
        // if a product code is present.
        if (hasBoxRaw && columnMap.TreatRowsWithBoxColumnAsBoxWhenProductFieldsEmpty && !hasProductFields)
        {
            return ImportRowKind.Box;
        }

        if (!hasBoxRaw && columnMap.UseProductRawDataWhenBoxColumnEmpty && hasProductRaw && !hasProductFields)
        {
            return ImportRowKind.Box;
        }

        if (hasProductRaw || hasProductFields)
        {
            return ImportRowKind.Product;
        }

        return hasBoxRaw ? ImportRowKind.Box : ImportRowKind.Unknown;
    }

    /// <summary>
    /// Product and box rows are checked separately, so the same code in one product row and one box
    /// row raises no warning.
    /// </summary>
    private static void AddDuplicateWarnings(
        IReadOnlyList<ProductLabelRow> productRows,
        IReadOnlyList<BoxLabelRow> boxRows,
        List<ImportRowIssue> duplicateWarnings)
    {
        AddDuplicateWarnings(productRows, x => x.ProductRawData, x => x.SourceRowIndex, x => x.No, ImportRowKind.Product, "ProductRawData", duplicateWarnings);
        AddDuplicateWarnings(boxRows, x => x.BoxRawData, x => x.SourceRowIndex, x => x.No, ImportRowKind.Box, "BoxRawData", duplicateWarnings);
    }

    private static void AddDuplicateWarnings<T>(
        IReadOnlyList<T> rows,
        Func<T, string> rawSelector,
        Func<T, int> sourceRowSelector,
        Func<T, string> noSelector,
        ImportRowKind rowKind,
        string fieldName,
        List<ImportRowIssue> duplicateWarnings)
    {
        // Groups by exact ordinal text and ignores blank codes; each member of a group with two or
        // more rows gets its own warning. Example: the same code on rows 4 and 9 gives two
        // warnings, each listing 4, 9.
        var duplicateGroups = rows
            .Where(x => !string.IsNullOrWhiteSpace(rawSelector(x)))
            .GroupBy(rawSelector, StringComparer.Ordinal)
            .Where(x => x.Count() > 1);

        foreach (var group in duplicateGroups)
        {
            var sourceRows = string.Join(", ", group.Select(sourceRowSelector));
            foreach (var row in group)
            {
                duplicateWarnings.Add(new ImportRowIssue(
                    sourceRowSelector(row),
                    rowKind,
                    ImportIssueSeverity.Warning,
                    fieldName,
                    "Tekrarlı ham kod bulundu. Aynı kodun geçtiği satırlar: " + sourceRows,
                    noSelector(row)));
            }
        }
    }

    /// <summary>
    /// Messages are copied into an array, so later additions to the list do not change the preview.
    /// </summary>
    private static ImportPreviewRow ToPreview(NormalizedImportRow row, bool isAccepted, IReadOnlyList<string> messages)
    {
        return new ImportPreviewRow(
            row.SourceRowIndex,
            row.RowKind,
            isAccepted,
            row.No,
            row.ProductRawData,
            row.BoxRawData,
            row.ProductCode,
            row.ProductionDate,
            row.ExpireDate,
            row.Status,
            messages.ToArray());
    }

    /// <summary>
    /// Argument exceptions, including their null and out-of-range subtypes, report their ParamName;
    /// other exceptions or a blank ParamName fall back to the generic Satır label.
    /// </summary>
    private static string ExtractFieldName(Exception ex)
    {
        if (ex is not ArgumentException argumentException || string.IsNullOrWhiteSpace(argumentException.ParamName))
        {
            return "Satır";
        }

        return argumentException.ParamName;
    }

    /// <summary>
    /// Maps workbook sheets to worksheet part paths through workbook.xml.rels, throwing
    /// InvalidDataException if either part is missing. Sheets without a name, without an r:id, or
    /// whose id has no relationship are left out, and the order follows the workbook.
    /// </summary>
    private static IReadOnlyList<ImportSheetInfo> ReadWorkbookSheets(ZipArchive archive)
    {
        var workbookEntry = archive.GetEntry("xl/workbook.xml")
            ?? throw new InvalidDataException("XLSX workbook.xml bulunamadı.");
        var relationshipsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels")
            ?? throw new InvalidDataException("XLSX workbook relationships dosyası bulunamadı.");

        XDocument workbook;
        XDocument relationships;
        using (var stream = workbookEntry.Open())
        {
            workbook = XDocument.Load(stream);
        }

        using (var stream = relationshipsEntry.Open())
        {
            relationships = XDocument.Load(stream);
        }

        XNamespace mainNs = XlsxMainNamespace;
        XNamespace officeRelationshipNs = OfficeRelationshipNamespace;
        XNamespace packageRelationshipNs = PackageRelationshipNamespace;

        // Relationships without Id or Target are ignored; ToDictionary throws on a repeated Id.
        var targets = relationships.Root?
            .Elements(packageRelationshipNs + "Relationship")
            .Where(x => x.Attribute("Id") != null && x.Attribute("Target") != null)
            .ToDictionary(
                x => x.Attribute("Id")!.Value,
                x => ResolveWorkbookRelativePath(x.Attribute("Target")!.Value),
                StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);

        var sheets = new List<ImportSheetInfo>();
        foreach (var sheet in workbook.Root?.Element(mainNs + "sheets")?.Elements(mainNs + "sheet") ?? Enumerable.Empty<XElement>())
        {
            var name = sheet.Attribute("name")?.Value;
            var relationshipId = sheet.Attribute(officeRelationshipNs + "id")?.Value;
            if (!string.IsNullOrWhiteSpace(name)
                && !string.IsNullOrWhiteSpace(relationshipId)
                && targets.TryGetValue(relationshipId, out var worksheetPath))
            {
                sheets.Add(new ImportSheetInfo(name, relationshipId, worksheetPath));
            }
        }

        return sheets;
    }

    /// <summary>
    /// Targets are taken relative to xl/: worksheets/sheet1.xml and /xl/worksheets/sheet1.xml both
    /// become xl/worksheets/sheet1.xml. Other relative forms, such as ../, are not resolved.
    /// </summary>
    private static string ResolveWorkbookRelativePath(string target)
    {
        var path = target.Replace('\\', '/').TrimStart('/');
        return path.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? path : "xl/" + path;
    }

    /// <summary>
    /// A blank name selects the first sheet in workbook order; otherwise names match
    /// case-insensitively, and no match throws.
    /// </summary>
    private static ImportSheetInfo ResolveSelectedSheet(IReadOnlyList<ImportSheetInfo> sheets, string? worksheetName)
    {
        if (string.IsNullOrWhiteSpace(worksheetName))
        {
            return sheets[0];
        }

        return sheets.FirstOrDefault(x => string.Equals(x.Name, worksheetName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"XLSX worksheet bulunamadı: {worksheetName}");
    }

    /// <summary>
    /// Shared-string table in index order. Each si item concatenates all its t descendants, so
    /// rich-text runs join into one string; a workbook without the part yields an empty table.
    /// </summary>
    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            return Array.Empty<string>();
        }

        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        XNamespace ns = XlsxMainNamespace;
        return document.Root?
            .Elements(ns + "si")
            .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value)))
            .ToArray()
            ?? Array.Empty<string>();
    }

    /// <summary>
    /// Builds a dense, zero-based cell array for one row. Cells with an r reference go to that
    /// column, cells without one go right after the previous cell, gaps fill with empty strings,
    /// and a repeated column keeps the last value. Example: cells at A and C give a, empty, c.
    /// </summary>
    private static IReadOnlyList<string> ReadXlsxCells(XElement rowElement, XNamespace ns, IReadOnlyList<string> sharedStrings)
    {
        var cells = new SortedDictionary<int, string>();
        var nextColumn = 0;
        foreach (var cell in rowElement.Elements(ns + "c"))
        {
            var reference = cell.Attribute("r")?.Value;
            var columnIndex = string.IsNullOrWhiteSpace(reference) ? nextColumn : GetColumnIndexFromCellReference(reference);
            cells[columnIndex] = ReadXlsxCellValue(cell, ns, sharedStrings);
            nextColumn = Math.Max(nextColumn, columnIndex + 1);
        }

        if (cells.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Width comes from the largest column used, so a row with a single cell at column E has
        // five entries.
        var columns = new string[cells.Keys.Max() + 1];
        for (var i = 0; i < columns.Length; i++) columns[i] = string.Empty;
        foreach (var pair in cells)
        {
            columns[pair.Key] = pair.Value;
        }

        return columns;
    }

    /// <summary>
    /// Returns the cell text: inline strings joined from their t elements, shared strings looked up
    /// by index, booleans as TRUE or FALSE, and everything else, numbers and date serials included,
    /// as the raw v text. A cell without v yields empty.
    /// </summary>
    private static string ReadXlsxCellValue(XElement cell, XNamespace ns, IReadOnlyList<string> sharedStrings)
    {
        var type = cell.Attribute("t")?.Value;
        if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase))
        {
            return string.Concat(cell.Element(ns + "is")?.Descendants(ns + "t").Select(x => x.Value) ?? Array.Empty<string>());
        }

        var value = cell.Element(ns + "v")?.Value ?? string.Empty;
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // An s cell whose index cannot be parsed or is out of range falls through and returns the
        // raw index text.
        if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sharedIndex)
            && sharedIndex >= 0
            && sharedIndex < sharedStrings.Count)
        {
            return sharedStrings[sharedIndex];
        }

        if (string.Equals(type, "b", StringComparison.OrdinalIgnoreCase))
        {
            return value == "1" ? "TRUE" : "FALSE";
        }

        return value;
    }

    /// <summary>
    /// Turns the letter prefix of a reference into a zero-based index, stopping at the first
    /// non-letter: AB12 gives 1*26+2 = 28, minus 1 = 27. A reference with no letters gives 0.
    /// </summary>
    private static int GetColumnIndexFromCellReference(string reference)
    {
        var index = 0;
        foreach (var ch in reference)
        {
            if (!char.IsLetter(ch))
            {
                break;
            }

            index = index * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }

        return Math.Max(0, index - 1);
    }

    /// <summary>
    /// Invariant integer parse that returns null on null or invalid input.
    /// </summary>
    private static int? TryParseInt(string? value)
    {
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Bijective base-26 conversion from a zero-based index: 0 gives A, 25 gives Z, 26 gives AA.
    /// For 27, number 28 drops to 27 and yields B, then 1 drops to 0 and yields A, so AB. Negative
    /// indexes give an empty string.
    /// </summary>
    private static string ColumnIndexToLetter(int index)
    {
        if (index < 0)
        {
            return string.Empty;
        }

        var number = index + 1;
        var builder = new StringBuilder();
        while (number > 0)
        {
            number--;
            builder.Insert(0, (char)('A' + number % 26));
            number /= 26;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Out-of-range indexes, negative ones included, read as empty instead of throwing.
    /// </summary>
    private static string GetColumn(IReadOnlyList<string> columns, int index)
    {
        if (index < 0 || index >= columns.Count)
        {
            return string.Empty;
        }

        return columns[index];
    }

    /// <summary>
    /// Clean and NormalizeRaw make the identical encoder call; they differ only in their name at
    /// call sites.
    /// </summary>
    private static string Clean(string value)
    {
        return ZplFieldDataEncoder.NormalizeImportedCell(value, true);
    }

    private static string NormalizeRaw(string value)
    {
        return ZplFieldDataEncoder.NormalizeImportedCell(value, true);
    }

    /// <summary>
    /// Normalizes CRLF and lone CR to LF before splitting, so all line-ending styles give the same
    /// lines; a trailing newline yields a final empty line, which the caller skips.
    /// </summary>
    private static string[] SplitTextLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }

        return text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.None);
    }

    /// <summary>
    /// Decides whether each physical line is one raw code. After dropping blank lines and a leading
    /// header-like line that is not itself a code, at least 98% of the remaining lines must pass
    /// the printable marking code check. Example: 50 data lines need 49 passes, while 10 lines need
    /// all 10.
    /// </summary>
    private static bool LooksLikeOneRawCodePerPhysicalLine(IReadOnlyList<string> lines)
    {
        var nonEmptyLines = lines.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (nonEmptyLines.Length == 0)
        {
            return false;
        }

        var dataLines = nonEmptyLines;
        if (!ChestnyCodeFormat.ValidateBuildingMaterial(nonEmptyLines[0]).IsPrintableMarkingCode && LooksLikeHeaderCell(nonEmptyLines[0]))
        {
            dataLines = nonEmptyLines.Skip(1).ToArray();
        }

        if (dataLines.Length == 0)
        {
            return false;
        }

        return dataLines.Count(x => ChestnyCodeFormat.ValidateBuildingMaterial(x).IsPrintableMarkingCode)
            >= Math.Max(1, (int)Math.Ceiling(dataLines.Length * 0.98));
    }

    /// <summary>
    /// Splits one line on the detected separator while honouring double quotes: separators inside
    /// quotes are kept, a doubled quote inside quotes becomes one quote, and other quote characters
    /// are dropped. Lines are split before quotes are examined, so quoting never spans lines. An
    /// empty line gives one empty value.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var separator = DetectSeparator(line);
        var values = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (ch == separator && !inQuotes)
            {
                values.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        values.Add(current.ToString());
        return values;
    }

    /// <summary>
    /// Picks the separator with the most occurrences outside quotes. Because the sort is stable,
    /// ties, including a line with none, resolve in the order semicolon, comma, tab; for example
    /// a;b,c picks semicolon.
    /// </summary>
    private static char DetectSeparator(string line)
    {
        return new[] { ';', ',', '\t' }
            .Select(x => new { Separator = x, Count = CountSeparatorOutsideQuotes(line, x) })
            .OrderByDescending(x => x.Count)
            .First()
            .Separator;
    }

    /// <summary>
    /// Uses the same quote rules as SplitCsvLine, so the count matches the number of splits it will
    /// make.
    /// </summary>
    private static int CountSeparatorOutsideQuotes(string line, char separator)
    {
        var count = 0;
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (ch == separator && !inQuotes)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Header guess for the first CSV line: a known header token after removing spaces and
    /// underscores and upper-casing, or any text of at most 32 characters that has letters, no
    /// digits and no group separator.
    /// </summary>
    private static bool LooksLikeHeaderCell(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        var normalized = text
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        // Built on each call; it includes the single letters A to F and Cyrillic tokens, and
        // matching is case-insensitive.
        var knownHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "A", "B", "C", "D", "E", "F",
            "NO", "SIRA", "SIRANO", "SIRANUMARASI", "NUMARA", "NUMBER",
            "GTIN", "SKU", "EAN", "UDI", "LOT", "PARTI", "BATCH",
            "PRD", "MFG", "URETIM", "URETIMTARIHI", "PRODUCTIONDATE",
            "EXP", "SKT", "SONKULLANMA", "EXPIRYDATE", "EXPIRATIONDATE",
            "KOD", "CODE", "HAMKOD", "RAWCODE", "DATAMATRIX", "QR", "BARCODE", "BARKOD",
            "URUN", "URUNADI", "PRODUCT", "PRODUCTNAME", "ACIKLAMA", "DESCRIPTION",
            "KOLI", "BOX", "CARTON", "PALET", "PALETTE",
            "НАИМЕНОВАНИЕ", "КИЗ", "ДЛИННЫЙКИЗ", "КИТУ", "КОД", "ТОВАР", "СЕРИЯ", "ПАРТИЯ"
        };
        if (knownHeaders.Contains(normalized))
        {
            return true;
        }

        return text.Length <= 32
            && text.Any(char.IsLetter)
            && !text.Any(char.IsDigit)
            && !text.Contains("_x001D_", StringComparison.OrdinalIgnoreCase)
            && !text.Contains('\u001D', StringComparison.Ordinal);
    }

    /// <summary>
    /// Cell of one column in PreviewColumnsAsync, tagged with its source row number for the
    /// start-row filters.
    /// </summary>
    private sealed record ColumnPreviewCell(int SourceRowIndex, string Value);

    /// <summary>
    /// One kept source line or sheet row: a one-based row number and its cells in column order,
    /// with empty strings for gaps.
    /// </summary>
    private sealed record ImportSourceRow(int SourceRowIndex, IReadOnlyList<string> Columns);

    /// <summary>
    /// Row after column resolution, shared by all three conversion paths and by ToPreview; the
    /// extra-field maps are the ones later attached to the label rows.
    /// </summary>
    private sealed record NormalizedImportRow(
        int SourceRowIndex,
        ImportRowKind RowKind,
        string No,
        string ProductRawData,
        string BoxRawData,
        string ProductCode,
        string ProductionDate,
        string ExpireDate,
        string Status,
        IReadOnlyDictionary<string, string> ProductExtraFields,
        IReadOnlyDictionary<string, string> BoxExtraFields);
}
