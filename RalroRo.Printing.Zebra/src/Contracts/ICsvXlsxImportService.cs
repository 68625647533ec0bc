using RalroRo.Printing.Zebra.Import;

namespace RalroRo.Printing.Zebra.Contracts;

/// <summary>
/// Reads CSV/XLSX files into product and box label rows, with previews of rows, columns and sheets.
/// </summary>
public interface ICsvXlsxImportService
{
    Task<ImportedLabelRows> ImportAsync(string filePath, CsvXlsxColumnMap columnMap, CancellationToken cancellationToken = default);

    Task<ImportFilePreview> PreviewAsync(string filePath, CsvXlsxColumnMap columnMap, int maxRows = 20, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ExcelColumnPreview>> PreviewColumnsAsync(
        string filePath,
        string? worksheetName = null,
        int maxRows = 20,
        int dataStartRowNumber = 1,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImportSheetInfo>> GetWorksheetNamesAsync(string filePath, CancellationToken cancellationToken = default);
}
