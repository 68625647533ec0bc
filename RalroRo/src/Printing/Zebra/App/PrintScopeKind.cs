/*
 * Lists five kinds of print scope, from a single selected row up to all.
 */
namespace RalroRo.Printing.Zebra.App;

internal enum PrintScopeKind
{
    SelectedRow,
    SingleOrder,
    Range,
    CurrentBoxGroup,
    All
}
