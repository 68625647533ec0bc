namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

public enum OutputDataPoolItemKind
{
    ExcelColumn = 1,
    ManualText = 2,
    Counter = 3,
    Symbol = 4,
    SpecialCharacter = 5
}

public enum ExcelSourceMode
{
    SameFile = 1,
    SeparateFiles = 2,
    ProductOnly = 3,
    BoxOnly = 4
}

public enum ExcelColumnTarget
{
    None = 0,
    Product = 1,
    Box = 2,
    /// <summary>
    /// Equals Product | Box (1 | 2 = 3), though the enum carries no Flags attribute.
    /// </summary>
    ProductAndBox = 3
}

public enum CounterKind
{
    ProductCounter = 1,
    BoxCounter = 2,
    ProductInBoxCounter = 3,
    GlobalCounter = 4
}

public enum OutputFieldKind
{
    Text = 1,
    DataMatrix = 2,
    QrCode = 3,
    Barcode = 4,
    Icon = 5,
    Hidden = 6
}
