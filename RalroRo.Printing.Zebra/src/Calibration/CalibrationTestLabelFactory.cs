/*
 * Builds calibration test-print label templates and matching sample data rows, one pair per
 * CalibrationTestPrintKind. CreateTemplate validates the profile and hands it to a per-kind
 * builder. Each builder lays out boxes, lines, text and codes in millimetres, computed from the
 * profile's label width and height and clamped so that small labels still get positive sizes.
 * Every builder finishes through CreateBaseTemplate, which copies the size and DPI from the
 * profile. CreateRow returns fixed sample rows, whose fields feed the elements that use a Binding
 * instead of LiteralText.
 */
using System.Globalization;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.Calibration;

public static class CalibrationTestLabelFactory
{
    /// <summary>
    /// Shared by every product sample row; it contains a U+001D control character inside the
    /// literal.
    /// </summary>
    private const string SampleProductRawData = "01046602569019622152pc>HABCDEF1\u001D93lMeR";
    private const string SampleBoxRawData = "00346602569022392988";

    /// <summary>
    /// The null check runs before Validate, and both run before any builder reads the label sizes.
    /// An undefined enum value, such as a cast integer, falls to the discard arm and throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static LabelTemplate CreateTemplate(CalibrationTestPrintKind kind, PrinterCalibrationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();

        return kind switch
        {
            CalibrationTestPrintKind.TestSquare => CreateTestSquareTemplate(profile),
            CalibrationTestPrintKind.TestRuler => CreateTestRulerTemplate(profile),
            CalibrationTestPrintKind.ProductDataMatrix => CreateProductDataMatrixTemplate(profile),
            CalibrationTestPrintKind.BoxBarcode => CreateBoxBarcodeTemplate(profile),
            CalibrationTestPrintKind.OriginReference => CreateOriginReferenceTemplate(profile),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Desteklenmeyen test baskı tipi."),
        };
    }

    /// <summary>
    /// Needs no profile, because rows only carry data. BoxBarcode is the only kind that yields a
    /// BoxLabelRow with the box raw data. All other kinds share the product raw data and differ
    /// only in their literal fields.
    /// </summary>
    public static ILabelRow CreateRow(CalibrationTestPrintKind kind)
    {
        return kind switch
        {
            CalibrationTestPrintKind.TestSquare => new ProductLabelRow("CAL-SQUARE", SampleProductRawData, "CAL", "01.01.2026", "01.01.2028", -1, "Calibration"),
            CalibrationTestPrintKind.TestRuler => new ProductLabelRow("CAL-RULER", SampleProductRawData, "CAL", "01.01.2026", "01.01.2028", -1, "Calibration"),
            CalibrationTestPrintKind.ProductDataMatrix => new ProductLabelRow("CAL-DM", SampleProductRawData, "LIC200", "20.05.2026", "19.05.2028", -1, "Calibration"),
            CalibrationTestPrintKind.BoxBarcode => new BoxLabelRow("CAL-BOX", SampleBoxRawData, -1, "Calibration"),
            CalibrationTestPrintKind.OriginReference => new ProductLabelRow("CAL-ORIGIN", SampleProductRawData, "0,0", "01.01.2026", "01.01.2028", -1, "Calibration"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Desteklenmeyen test baskı tipi."),
        };
    }

    private static LabelTemplate CreateTestSquareTemplate(PrinterCalibrationProfile profile)
    {
        // Each shape is inset 0.5 mm from every edge, so its length is the label size minus 1,
        // never below 1 mm. For a 50x30 label this gives a 49x29 frame at (0.5, 0.5), a vertical
        // centre line at x=25 and a horizontal one at y=15. The size text reads "50x30mm" and is
        // formatted with the current culture.
        return CreateBaseTemplate(
            "CAL_TEST_SQUARE",
            LabelType.Product,
            profile,
            [
                new LabelElement
                {
                    Id = "calBoundaryBox",
                    Type = LabelElementType.Box,
                    XMm = 0.5m,
                    YMm = 0.5m,
                    WidthMm = Math.Max(1m, profile.LabelWidthMm - 1m),
                    HeightMm = Math.Max(1m, profile.LabelHeightMm - 1m),
                    LineThicknessMm = 0.25m,
                    ZIndex = 1,
                },
                new LabelElement
                {
                    Id = "calCenterVertical",
                    Type = LabelElementType.Line,
                    XMm = profile.LabelWidthMm / 2m,
                    YMm = 0.5m,
                    WidthMm = 0.1m,
                    HeightMm = Math.Max(1m, profile.LabelHeightMm - 1m),
                    LineThicknessMm = 0.18m,
                    ZIndex = 2,
                },
                new LabelElement
                {
                    Id = "calCenterHorizontal",
                    Type = LabelElementType.Line,
                    XMm = 0.5m,
                    YMm = profile.LabelHeightMm / 2m,
                    WidthMm = Math.Max(1m, profile.LabelWidthMm - 1m),
                    HeightMm = 0.1m,
                    LineThicknessMm = 0.18m,
                    ZIndex = 2,
                },
                new LabelElement
                {
                    Id = "calSquareText",
                    Type = LabelElementType.Text,
                    LiteralText = $"{profile.LabelWidthMm:0.#}x{profile.LabelHeightMm:0.#}mm",
                    XMm = 2m,
                    YMm = 2m,
                    WidthMm = Math.Max(10m, profile.LabelWidthMm - 4m),
                    HeightMm = 4m,
                    FontSizePt = 6m,
                    ZIndex = 3,
                },
            ]);
    }

    private static LabelTemplate CreateTestRulerTemplate(PrinterCalibrationProfile profile)
    {
        // The base lines form an L-shaped scale: a horizontal line at y=7 mm and a vertical line
        // at x=4 mm. The tick marks from the loops below cross these lines.
        var elements = new List<LabelElement>
        {
            new()
            {
                Id = "calRulerBaseHorizontal",
                Type = LabelElementType.Line,
                XMm = 1m,
                YMm = 7m,
                WidthMm = Math.Max(1m, profile.LabelWidthMm - 2m),
                HeightMm = 0.1m,
                LineThicknessMm = 0.18m,
                ZIndex = 1,
            },
            new()
            {
                Id = "calRulerBaseVertical",
                Type = LabelElementType.Line,
                XMm = 4m,
                YMm = 1m,
                WidthMm = 0.1m,
                HeightMm = Math.Max(1m, profile.LabelHeightMm - 2m),
                LineThicknessMm = 0.18m,
                ZIndex = 1,
            },
            new()
            {
                Id = "calRulerTitle",
                Type = LabelElementType.Text,
                LiteralText = "mm test ruler",
                XMm = 9m,
                YMm = 1m,
                WidthMm = Math.Max(10m, profile.LabelWidthMm - 10m),
                HeightMm = 4m,
                FontSizePt = 5.5m,
                ZIndex = 2,
            },
        };

        // One counter serves both loops and is bumped for every tick and every label, so all
        // generated Ids stay unique. The first tick is calRulerHTick0, its label is
        // calRulerHText1, and so on.
        var tickIndex = 0;
        // Each tick sits 1 mm right of its nominal value, and ticks past width minus 1 are
        // skipped. For width 50, x runs 0..50, and x=50 (position 51 > 49) is dropped, leaving 10
        // ticks labelled 0 to 45.
        for (var x = 0; x <= (int)profile.LabelWidthMm; x += 5)
        {
            var xPosition = 1m + x;
            if (xPosition > profile.LabelWidthMm - 1m)
            {
                continue;
            }

            // Ticks start at y=5.5 and are 3 mm long on multiples of 10, 2 mm otherwise, so they
            // cross the base line at y=7.
            elements.Add(new LabelElement
            {
                Id = $"calRulerHTick{tickIndex++}",
                Type = LabelElementType.Line,
                XMm = xPosition,
                YMm = 5.5m,
                WidthMm = 0.1m,
                HeightMm = x % 10 == 0 ? 3m : 2m,
                LineThicknessMm = 0.15m,
                ZIndex = 2,
            });
            // The label is shifted 1.2 mm left of its tick and clamped between 0.5 and width minus
            // 5.5, so the 5 mm text box stays on the label. With width 50 and x=45, 44.8 is
            // clamped to 44.5.
            elements.Add(new LabelElement
            {
                Id = $"calRulerHText{tickIndex++}",
                Type = LabelElementType.Text,
                LiteralText = x.ToString(CultureInfo.InvariantCulture),
                XMm = Math.Min(Math.Max(0.5m, xPosition - 1.2m), Math.Max(0.5m, profile.LabelWidthMm - 5.5m)),
                YMm = 9m,
                WidthMm = 5m,
                HeightMm = 3m,
                FontSizePt = 4m,
                ZIndex = 3,
            });
        }

        // This loop uses the same rule on the height. For height 30, y=30 (position 31 > 29) is
        // dropped, so six ticks labelled 0 to 25 remain. Every vertical tick is the same 2 mm
        // long, from x=2.7 to 4.7, crossing the base line at x=4.
        for (var y = 0; y <= (int)profile.LabelHeightMm; y += 5)
        {
            var yPosition = 1m + y;
            if (yPosition > profile.LabelHeightMm - 1m)
            {
                continue;
            }

            elements.Add(new LabelElement
            {
                Id = $"calRulerVTick{tickIndex++}",
                Type = LabelElementType.Line,
                XMm = 2.7m,
                YMm = yPosition,
                WidthMm = 2m,
                HeightMm = 0.1m,
                LineThicknessMm = 0.15m,
                ZIndex = 2,
            });
            // The text sits at the left edge, raised 1 mm from its tick but never above 0.5 mm.
            elements.Add(new LabelElement
            {
                Id = $"calRulerVText{tickIndex++}",
                Type = LabelElementType.Text,
                LiteralText = y.ToString(CultureInfo.InvariantCulture),
                XMm = 0.5m,
                YMm = Math.Max(0.5m, yPosition - 1m),
                WidthMm = 5m,
                HeightMm = 3m,
                FontSizePt = 4m,
                ZIndex = 3,
            });
        }

        return CreateBaseTemplate("CAL_TEST_RULER", LabelType.Product, profile, elements);
    }

    /// <summary>
    /// The matrix side is height - 7 mm, held between 8 and 13.5 mm, e.g. height 20 gives 13 mm;
    /// text starts at most 16 mm in, and never inside the matrix area with its one-module margin.
    /// </summary>
    private static LabelTemplate CreateProductDataMatrixTemplate(PrinterCalibrationProfile profile)
    {
        var dataMatrixSize = Math.Min(13.5m, Math.Max(8m, profile.LabelHeightMm - 7m));
        // The lower bound is the matrix's right edge (1.4 + size) plus 1 mm. With width 30 and
        // height 20 the matrix is 13 mm, textX = Min(16, Max(15.4, 12)) = 15.4 and the text width
        // is 12.6. With width 50 the result is 16 and 32.
        var textX = Math.Min(16m, Math.Max(dataMatrixSize + 2.4m, profile.LabelWidthMm - 18m));
        var textWidth = Math.Max(8m, profile.LabelWidthMm - textX - 2m);

        // The three text rows start at y 3.8, 7.2 and 10.5 with a height of 2.8 mm, so they do not
        // overlap. The dates element binds only the production date and appends a fixed suffix.
        return CreateBaseTemplate(
            "CAL_TEST_PRODUCT_DATAMATRIX",
            LabelType.Product,
            profile,
            [
                new LabelElement
                {
                    // Content comes from the row's ProductRawData rather than a literal. The 7-dot
                    // module is only the requested size for the fitting described in
                    // CreateBaseTemplate.
                    Id = "calProductDataMatrix",
                    Type = LabelElementType.DataMatrix,
                    Binding = LabelDataField.ProductRawData,
                    XMm = 1.4m,
                    YMm = 3.8m,
                    WidthMm = dataMatrixSize,
                    HeightMm = dataMatrixSize,
                    DataMatrixModuleSizeDot = 7,
                    ZIndex = 1,
                },
                new LabelElement
                {
                    Id = "calProductNo",
                    Type = LabelElementType.Text,
                    Binding = LabelDataField.No,
                    XMm = textX,
                    YMm = 3.8m,
                    WidthMm = textWidth,
                    HeightMm = 2.8m,
                    FontSizePt = 5.8m,
                    ZIndex = 2,
                },
                new LabelElement
                {
                    Id = "calProductCode",
                    Type = LabelElementType.Text,
                    Binding = LabelDataField.ProductCode,
                    XMm = textX,
                    YMm = 7.2m,
                    WidthMm = textWidth,
                    HeightMm = 2.8m,
                    FontSizePt = 6.1m,
                    ZIndex = 2,
                },
                new LabelElement
                {
                    Id = "calProductDates",
                    Type = LabelElementType.Text,
                    Binding = LabelDataField.ProductionDate,
                    Suffix = " / SKT",
                    XMm = textX,
                    YMm = 10.5m,
                    WidthMm = textWidth,
                    HeightMm = 2.8m,
                    FontSizePt = 5.8m,
                    ZIndex = 2,
                },
            ]);
    }

    private static LabelTemplate CreateOriginReferenceTemplate(PrinterCalibrationProfile profile)
    {
        var elements = new List<LabelElement>
        {
            new()
            {
                Id = "originBoundary",
                Type = LabelElementType.Box,
                XMm = 0m,
                YMm = 0m,
                WidthMm = Math.Max(1m, profile.LabelWidthMm - 0.3m),
                HeightMm = Math.Max(1m, profile.LabelHeightMm - 0.3m),
                LineThicknessMm = 0.25m,
                ZIndex = 1,
            },
            new()
            {
                Id = "originHorizontal",
                Type = LabelElementType.Line,
                XMm = 0m,
                YMm = 0.8m,
                WidthMm = Math.Min(10m, profile.LabelWidthMm),
                HeightMm = 0.1m,
                LineThicknessMm = 0.3m,
                ZIndex = 2,
            },
            new()
            {
                Id = "originVertical",
                Type = LabelElementType.Line,
                XMm = 0.8m,
                YMm = 0m,
                WidthMm = 0.1m,
                HeightMm = Math.Min(10m, profile.LabelHeightMm),
                LineThicknessMm = 0.3m,
                ZIndex = 2,
            },
            new()
            {
                Id = "originText",
                Type = LabelElementType.Text,
                LiteralText = "0,0",
                XMm = 1.5m,
                YMm = 1.4m,
                WidthMm = Math.Min(12m, Math.Max(3m, profile.LabelWidthMm - 2m)),
                HeightMm = 3m,
                FontSizePt = 5.5m,
                ZIndex = 3,
            },
        };

        // FormattableString.Invariant keeps '.' as the decimal separator in the offsets regardless
        // of culture. The text sits near the bottom: for a 50x30 label it lands at (2, 25.8).
        elements.Add(new LabelElement
        {
            Id = "originMetadata",
            Type = LabelElementType.Text,
            LiteralText = FormattableString.Invariant(
                $"X={profile.XOffsetMm:0.##} Y={profile.YOffsetMm:0.##} DPI={profile.Dpi}"),
            XMm = Math.Min(2m, Math.Max(0m, profile.LabelWidthMm - 8m)),
            YMm = Math.Max(5m, profile.LabelHeightMm - 4.2m),
            WidthMm = Math.Max(6m, profile.LabelWidthMm - 3m),
            HeightMm = 3m,
            FontSizePt = 4.5m,
            ZIndex = 4,
        });

        // The counter is shared by both loops for unique Ids. The bounds are strict and start at
        // 5, so no tick lands on either edge. Width 50 gives ticks at 5 through 45 (9 ticks), 2.3
        // mm long on multiples of 10 and 1.5 mm otherwise.
        var tickIndex = 0;
        for (var x = 5; x < profile.LabelWidthMm; x += 5)
        {
            elements.Add(new LabelElement
            {
                Id = $"originXTick{tickIndex++}",
                Type = LabelElementType.Line,
                XMm = x,
                YMm = 0m,
                WidthMm = 0.1m,
                HeightMm = x % 10 == 0 ? 2.3m : 1.5m,
                LineThicknessMm = 0.18m,
                ZIndex = 2,
            });
        }

        // These ticks run along the left edge with the same length rule, their Ids continuing from
        // the last X tick.
        for (var y = 5; y < profile.LabelHeightMm; y += 5)
        {
            elements.Add(new LabelElement
            {
                Id = $"originYTick{tickIndex++}",
                Type = LabelElementType.Line,
                XMm = 0m,
                YMm = y,
                WidthMm = y % 10 == 0 ? 2.3m : 1.5m,
                HeightMm = 0.1m,
                LineThicknessMm = 0.18m,
                ZIndex = 2,
            });
        }

        return CreateBaseTemplate("CAL_ORIGIN_REFERENCE", LabelType.Product, profile, elements);
    }

    private static LabelTemplate CreateBoxBarcodeTemplate(PrinterCalibrationProfile profile)
    {
        var barcodeX = 2m;
        // The barcode top is a quarter of the height, held between 1 and 5.2 mm. For height 30,
        // 7.5 becomes 5.2, and the barcode height is Max(8, 30 − 5.2 − 5.6) = 19.2, leaving 5.6 mm
        // below it.
        var barcodeY = Math.Min(5.2m, Math.Max(1m, profile.LabelHeightMm / 4m));
        var barcodeWidth = Math.Max(12m, profile.LabelWidthMm - 4m);
        var barcodeHeight = Math.Max(8m, profile.LabelHeightMm - barcodeY - 5.6m);
        // Despite its name, this value becomes the number text's width, not its X. centeredTextX
        // then centres that box: for width 50, textX = 8 and centeredTextX = (50 − 8) / 2 = 21.
        var textX = Math.Min(8m, Math.Max(4m, profile.LabelWidthMm - 4m));
        var centeredTextX = Math.Max(1m, (profile.LabelWidthMm - textX) / 2m);

        return CreateBaseTemplate(
            "CAL_TEST_BOX_BARCODE",
            LabelType.Box,
            profile,
            [
                new LabelElement
                {
                    // The box number is bound from the row and placed above the barcode, at 1.2 mm
                    // from the top.
                    Id = "calBoxNo",
                    Type = LabelElementType.Text,
                    Binding = LabelDataField.No,
                    XMm = centeredTextX,
                    YMm = 1.2m,
                    WidthMm = textX,
                    HeightMm = 3m,
                    FontSizePt = 6.1m,
                    ZIndex = 1,
                },
                new LabelElement
                {
                    Id = "calBoxBarcode",
                    Type = LabelElementType.Barcode,
                    Binding = LabelDataField.BoxRawData,
                    BarcodeType = BarcodeType.Code128,
                    ShowHumanReadable = true,
                    BarcodeModuleWidthDot = 1,
                    XMm = barcodeX,
                    YMm = barcodeY,
                    WidthMm = barcodeWidth,
                    HeightMm = barcodeHeight,
                    ZIndex = 2,
                },
            ]);
    }

    private static LabelTemplate CreateBaseTemplate(
        string templateName,
        LabelType labelType,
        PrinterCalibrationProfile profile,
        IEnumerable<LabelElement> elements)
    {
        // The global offsets are fixed at zero and the profile's X/Y offsets are not copied into
        // the template. ToList gives the template its own list, so later changes to the caller's
        // list do not reach it.
        return new LabelTemplate
        {
            TemplateName = templateName,
            LabelType = labelType,
            LabelWidthMm = profile.LabelWidthMm,
            LabelHeightMm = profile.LabelHeightMm,
            Dpi = profile.Dpi,
            // Codes are fitted into their element area (module size at most the requested one), so
            // the layout above holds at every DPI; a fixed 7-dot module is 21 mm wide at 203 dpi.
            AutoFitCodeModuleToElementArea = true,
            GlobalOffsetXMm = 0m,
            GlobalOffsetYMm = 0m,
            Description = "FAZ-09 calibration/test print template. Runtime only; does not overwrite production JSON template.",
            Elements = elements.ToList(),
        };
    }
}
