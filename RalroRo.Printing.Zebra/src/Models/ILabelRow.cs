using RalroRo.Printing.Zebra.Labels;

namespace RalroRo.Printing.Zebra.Models;

public interface ILabelRow
{
    LabelType LabelType { get; }
    string No { get; }
    int SourceRowIndex { get; }
    string Status { get; }
    /// <summary>
    /// The row number; both implementers give the source row index (net48 has no default
    /// interface members).
    /// </summary>
    int SourceRowNumber { get; }
}
