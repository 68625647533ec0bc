/*
 * Immutable records hold the results of importing label rows from a spreadsheet: per-column
 * previews, the accepted product and box rows with their issues, and per-file preview counts.
 */
using System;
using System.Collections.Generic;
using RalroRo.Printing.Zebra.Models;

namespace RalroRo.Printing.Zebra.Import;

public sealed record ExcelColumnPreview(
    int ColumnIndex,
    string ColumnLetter,
    string FirstValue,
    int NonEmptyCount,
    IReadOnlyList<string> Samples,
    string MarkerValue = "",
    string HeaderValue = "",
    int DataStartRowNumber = 1,
    int FirstDataRowNumber = 1);

public sealed record ImportedLabelRows(
    IReadOnlyList<ProductLabelRow> ProductRows,
    IReadOnlyList<BoxLabelRow> BoxRows,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ImportRowIssue> RejectedRows,
    IReadOnlyList<ImportRowIssue> DuplicateWarnings,
    IReadOnlyList<ImportPreviewRow> PreviewRows)
{
    /// <summary>
    /// A shared empty result in which every list holds no items, for when nothing was imported.
    /// </summary>
    public static ImportedLabelRows Empty { get; } = new(
        Array.Empty<ProductLabelRow>(),
        Array.Empty<BoxLabelRow>(),
        Array.Empty<string>(),
        Array.Empty<ImportRowIssue>(),
        Array.Empty<ImportRowIssue>(),
        Array.Empty<ImportPreviewRow>());

    /// <summary>
    /// Callers without row issues or previews can use this form; those three lists are set to empty
    /// arrays, not null.
    /// </summary>
    public ImportedLabelRows(
        IReadOnlyList<ProductLabelRow> ProductRows,
        IReadOnlyList<BoxLabelRow> BoxRows,
        IReadOnlyList<string> Warnings)
        : this(ProductRows, BoxRows, Warnings, Array.Empty<ImportRowIssue>(), Array.Empty<ImportRowIssue>(), Array.Empty<ImportPreviewRow>())
    {
    }

    /// <summary>
    /// Counts accepted rows only and leaves rejected rows out, so 3 product rows and 2 box rows
    /// give 5.
    /// </summary>
    public int TotalCount => ProductRows.Count + BoxRows.Count;
    public int RejectedCount => RejectedRows.Count;
    public int DuplicateWarningCount => DuplicateWarnings.Count;
    /// <summary>
    /// Only rejected rows make this true; duplicate warnings do not.
    /// </summary>
    public bool HasErrors => RejectedRows.Count > 0;
}

public sealed record ImportFilePreview(
    string FilePath,
    string WorksheetName,
    IReadOnlyList<ImportPreviewRow> Rows,
    int ProductRowCount,
    int BoxRowCount,
    int RejectedRowCount)
{
    /// <summary>
    /// Adds the product and box counts; RejectedRowCount is not included.
    /// </summary>
    public int TotalAcceptedCount => ProductRowCount + BoxRowCount;
}
