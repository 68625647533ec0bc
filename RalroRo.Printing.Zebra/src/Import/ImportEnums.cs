/*
 * Classifies imported rows as product or box, and grades import issues as warning or error.
 */
namespace RalroRo.Printing.Zebra.Import;

public enum ImportRowKind
{
    Unknown = 0,
    Product = 1,
    Box = 2
}

public enum ImportIssueSeverity
{
    Warning = 0,
    Error = 1
}
