/*
 * Holds one problem found in an imported source row and formats it as a single log line.
 */
namespace RalroRo.Printing.Zebra.Import;

public sealed record ImportRowIssue(
    int SourceRowIndex,
    ImportRowKind RowKind,
    ImportIssueSeverity Severity,
    string FieldName,
    string Message,
    string? RawNo = null)
{
    public override string ToString()
    {
        // A null or whitespace RawNo drops the No part, so row 5 prints as "Satır 5 | ...".
        var rawNo = string.IsNullOrWhiteSpace(RawNo) ? string.Empty : $" No={RawNo}";
        return $"Satır {SourceRowIndex}{rawNo} | {Severity} | {RowKind} | {FieldName}: {Message}";
    }
}
