namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

public enum OutputDataPoolItemKind
{
    ExcelColumn = 1,
    ManualText = 2,
    Counter = 3,
    Symbol = 4,
    SpecialCharacter = 5,
    /// <summary>
    /// A date/time or runtime value whose text is fixed when the item is made; it prints as its
    /// static value, like a symbol.
    /// </summary>
    GeneratedDateTime = 6,
    RuntimeVariable = 7,

    // Second names the special window uses: typed texts are manual text, function characters
    // (GS, FNC1, TAB…) are special characters, printable ones are symbols.
    StaticText = ManualText,
    FixedText = ManualText,
    Custom = ManualText,
    RemarkText = ManualText,
    Static = Symbol,
    FunctionCode = SpecialCharacter
}

public enum ExcelSourceMode
{
    SameFile = 1,
    SeparateFiles = 2,
    ProductOnly = 3,
    BoxOnly = 4,

    // Second names the import windows use: one file holding products with their box codes, or
    // products and boxes in two files.
    ProductContainsBox = SameFile,
    SeparateSheets = SameFile,
    FinanceActiveGrid = SameFile,
    BothSeparate = SeparateFiles,
    TwoDatabaseProductBox = SeparateFiles
}

public enum ExcelColumnTarget
{
    None = 0,
    Product = 1,
    Box = 2,
    /// <summary>
    /// Equals Product | Box (1 | 2 = 3), though the enum carries no Flags attribute.
    /// </summary>
    ProductAndBox = 3,
    Both = ProductAndBox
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
    Hidden = 6,
    /// <summary>
    /// A drawn frame; it carries no code data.
    /// </summary>
    Rectangle = 7,

    Field = Text,
    Image = Icon,
    // Parts of a split code and raw ASCII helper columns are not printed on their own.
    SplitCode = Hidden,
    Ascii = Hidden
}
