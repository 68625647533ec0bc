/*
 * The built print sequence with its settings, counts and warnings; TotalCount and HasWarnings are
 * derived from the two lists.
 */
using System.Collections.Generic;

namespace RalroRo.Printing.Zebra.Printing;

public sealed record PrintSequencePlan(
    IReadOnlyList<PrintSequenceItem> Items,
    int KoliIcerigi,
    int KoliKopyaAdedi,
    KoliPrintOrderMode KoliPrintOrderMode,
    int ProductCount,
    int BoxCount,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Empty has no items or warnings, KoliIcerigi 0 and one copy, and stands for a plan with
    /// nothing to print.
    /// </summary>
    public static PrintSequencePlan Empty { get; } = new(
        Items: System.Array.Empty<PrintSequenceItem>(),
        KoliIcerigi: 0,
        KoliKopyaAdedi: 1,
        KoliPrintOrderMode: KoliPrintOrderMode.BoxFirst,
        ProductCount: 0,
        BoxCount: 0,
        Warnings: System.Array.Empty<string>());

    public int TotalCount => Items.Count;
    public bool HasWarnings => Warnings.Count > 0;
}
