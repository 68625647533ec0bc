using System.Text.Json.Serialization;

namespace RalroRo.Printing.Zebra.Templates;

public enum LabelElementType
{
    Text = 1,
    DataMatrix = 2,
    Barcode = 3,
    Line = 4,
    Box = 5,
    Image = 6,
    QrCode = 7,
    StaticText = Text,
    Barcode128 = Barcode,
    Rectangle = Box
}

public enum LabelHorizontalAlignment
{
    Left = 1,
    Center = 2,
    Right = 3
}

public enum LabelVerticalAlignment
{
    Top = 1,
    Middle = 2,
    Bottom = 3
}

/// <summary>
/// Values equal the angle in degrees, with Normal as the 0 default.
/// </summary>
public enum LabelRotation
{
    Normal = 0,
    Rotate90 = 90,
    Rotate180 = 180,
    Rotate270 = 270
}

public enum BarcodeType
{
    Code128 = 1,
    Code39 = 2,
    Gs1_128 = 3,
    Ean13 = 4,
    Itf = 5,
    /// <summary>
    /// No barcode symbology (fields that are not linear barcodes); a Barcode element may not use it.
    /// </summary>
    None = 0,
    /// <summary>
    /// The GS1 type, which also forces GS1 mode on a DataMatrix element.
    /// </summary>
    Gs1DataMatrix = Gs1_128
}

/// <summary>
/// Gs1 is 0, so an unset mode means GS1.
/// </summary>
public enum DataMatrixEncodingMode
{
    Gs1 = 0,
    Plain = 1,
    Gs1Ascii = Gs1
}
