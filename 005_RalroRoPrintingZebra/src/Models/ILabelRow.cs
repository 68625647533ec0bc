using RalroRo.Printing.Zebra.Labels;

namespace RalroRo.Printing.Zebra.Models;

public interface ILabelRow
{
    LabelType LabelType { get; }
    string No { get; }
    int SourceRowIndex { get; }
    string Status { get; }
    /// <summary>
    /// Default implementation: the row number is the same as the source row index unless an
    /// implementer overrides it.
    /// </summary>
    int SourceRowNumber => SourceRowIndex;
}
