namespace RalroRo.Printing.Zebra.Import;

/// <summary>Preview tablosunda bir item satırı; hata satırları da aynı grid üzerinde gösterilir.</summary>
public sealed record ImportPreviewRow(
    int SourceRowIndex,
    ImportRowKind RowKind,
    bool IsAccepted,
    string No,
    string ProductRawData,
    string BoxRawData,
    string ProductCode,
    string ProductionDate,
    string ExpireDate,
    string Status,
    IReadOnlyList<string> Messages);
