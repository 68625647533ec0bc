/*
 * Lists the kinds of data a value may hold, from plain text to code symbologies; Unknown is 0.
 */
namespace RalroRo.Printing.Zebra.Its;

public enum ItsDataKind
{
    Unknown = 0,
    Text = 1,
    Barcode = 2,
    Gs1DataMatrix = 3,
    DataMatrix = 4,
    QrCode = 5,
    Symbol = 6
}
