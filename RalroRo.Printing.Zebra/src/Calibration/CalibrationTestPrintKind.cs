namespace RalroRo.Printing.Zebra.Calibration;

/// <summary>
/// Calibration test labels. The second names are the ones the calibration window uses for the same
/// labels: the loaded-row kinds print the operator's imported product or box row.
/// </summary>
public enum CalibrationTestPrintKind
{
    TestSquare,
    TestRuler,
    ProductDataMatrix,
    BoxBarcode,
    OriginReference,

    Frame = TestSquare,
    Grid = TestRuler,
    LoadedProduct = ProductDataMatrix,
    LoadedBox = BoxBarcode,
    OriginBoundaryGrid = OriginReference
}
