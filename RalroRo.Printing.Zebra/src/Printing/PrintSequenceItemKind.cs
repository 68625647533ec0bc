/*
 * Tags each print sequence item as product or box; Koli is a second name for Box.
 */
namespace RalroRo.Printing.Zebra.Printing;

public enum PrintSequenceItemKind
{
    Product = 1,
    Box = 2,
    Koli = Box
}
