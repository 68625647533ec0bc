/*
 * One entry in a print sequence, tying a label row to its print order, kind, ordinals, display
 * texts and box copy position.
 */
using RalroRo.Printing.Zebra.Models;

namespace RalroRo.Printing.Zebra.Printing;

public sealed record PrintSequenceItem(
    int PrintOrder,
    PrintSequenceItemKind Kind,
    ILabelRow Row,
    int? ProductOrdinal,
    int? BoxOrdinal,
    string DisplayName,
    string RangeText,
    string BoxRawData,
    string StatusText,
    // Koli etiketi kopya bilgisi (varsayılan: 1, 1 → tek kopya)
    int BoxCopyIndex = 1,
    int BoxCopyCount = 1);
