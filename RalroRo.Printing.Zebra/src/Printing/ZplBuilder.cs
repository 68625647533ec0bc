/*
 * Turns a label template and one data row into the complete ZPL text of one Zebra label. Build
 * checks the template, the row and their label types. It then measures visible code, text, image
 * and box elements in label millimetres, so that it can refuse any code whose quiet zone leaves
 * the label or is crossed by another element, and it collects soft-overflow notes for the other
 * element types. Next it writes a header that fixes the print origin, followed by those notes as
 * ^FX comments, each visible element in ascending ZIndex order as dot-based ZPL commands, and ^XZ.
 * The measuring pass and the drawing pass share the same module and quiet-zone estimates, and PNG
 * images go through a small built-in decoder into a one-bit ^GFA graphic.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RalroRo.Printing.Zebra.Contracts;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.Printing.Zebra.Units;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Holds no instance fields and every helper is static, so one instance can serve any number of
/// Build calls; each call writes only to its own StringBuilder.
/// </summary>
public sealed class ZplBuilder : IZplBuilder
{
    /// <summary>
    /// Quality parameter of every ^BX command; in ZPL the value 200 selects ECC 200 error
    /// correction.
    /// </summary>
    private const int DefaultDataMatrixQuality = 200;
    /// <summary>
    /// Wide-to-narrow bar ratio passed to ^BY; it matters for Code 39 and ITF, while Code 128 and
    /// EAN-13 have fixed bar widths.
    /// </summary>
    private const int DefaultBarcodeWideToNarrowRatio = 2;
    /// <summary>
    /// Width of each side's quiet zone for a linear barcode, in modules; a 2-dot module gives 20
    /// dots per side. The same value also caps the QR magnification, which keeps QR module dots in
    /// 1..10.
    /// </summary>
    private const int MinimumLinearBarcodeQuietZoneModules = 10;
    /// <summary>
    /// Lower bound in dots for a linear barcode quiet zone, combined with the module-based width
    /// through Math.Max.
    /// </summary>
    private const int MinimumLinearBarcodeQuietZoneDots = 8;

    /// <summary>
    /// Runs every check before any text is built, so a failing template, row or code placement ends
    /// in an exception rather than partial ZPL. The returned string holds exactly one ^XA…^XZ label
    /// for this row.
    /// </summary>
    public string Build(LabelTemplate template, ILabelRow row)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(row);

        try
        {
            // Order matters: the template is validated on its own first, then its label type
            // against the row's, then the row by its concrete type. A mismatch stops the build
            // before any geometry is computed.
            template.Validate();
            ValidateTemplateRowCompatibility(template, row);
            ValidateRow(row);

            // This pass can throw when a code plus its quiet zone leaves the label or another
            // element enters that zone. Other elements that leave the label only produce warning
            // lines.
            var softBoundsWarnings = CollectPrintableOverflowWarnings(template, row);

            // Label size and print origin are converted to dots at the template DPI. The origin
            // values feed only the header, because element positions are written relative to the
            // ^LH home point the header sets.
            var labelWidthDots = MmDotConverter.MmToDots(template.LabelWidthMm, template.Dpi);
            var labelHeightDots = MmDotConverter.MmToDots(template.LabelHeightMm, template.Dpi);
            var effectiveXMm = ZplGeometryCalculator.EffectivePrintOriginXMm(template);
            var effectiveYMm = ZplGeometryCalculator.EffectivePrintOriginYMm(template);
            var globalX = MmDotConverter.MmToDots(effectiveXMm, template.Dpi);
            var globalY = MmDotConverter.MmToDots(effectiveYMm, template.Dpi);
            var labelTopDots = MmDotConverter.MmToDots(template.MediaLabelTopMm, template.Dpi);

            // Initial capacity of 1024 characters plus 160 per element, so 10 elements reserve
            // 2624; the builder still grows if an image graphic field is larger.
            var zpl = new StringBuilder(1024 + template.Elements.Count * 160);
            AppendHeader(zpl, template, labelWidthDots, labelHeightDots, globalX, globalY, labelTopDots);
            AppendSoftBoundsWarnings(zpl, softBoundsWarnings);

            // OrderBy is stable, so elements with equal ZIndex keep their template order, and
            // later elements print over earlier ones.
            foreach (var element in template.Elements.Where(x => x.Visible).OrderBy(x => x.ZIndex))
            {
                AppendElement(zpl, template, row, element);
            }

            // ^XZ closes the format that ^XA opened in the header.
            zpl.AppendLine("^XZ");
            var result = zpl.ToString();
            // The finished text is checked once more before it is returned, with a context string
            // naming the template and the row so that a failure points to one label.
            ZplSelfCheck.EnsureSafeZpl(result, $"Template {template.TemplateName} / Satır {row.No}");
            return result;
        }
        catch (Exception ex) when (ex is not ZplBuildException)
        {
            // Only errors that are not ZplBuildException are wrapped here, adding template name,
            // row number and label type. ZplBuildException thrown by the checks passes through
            // unchanged with its own message.
            throw new ZplBuildException(
                $"ZPL üretilemedi. Template: {template.TemplateName}, Satır: {row.No}, Tip: {row.LabelType}. Hata: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Writes the format start and the label-wide settings. It must run before any element, because
    /// ^PW, ^LL and the origin commands govern the fields that follow them.
    /// </summary>
    private static void AppendHeader(StringBuilder zpl, LabelTemplate template, int labelWidthDots, int labelHeightDots, int globalX, int globalY, int labelTopDots)
    {
        // Use one coordinate origin for the entire label: ^LS, ^LT and ^LH rebase
        // the media-label coordinates. No ^MT media-tracking commands are emitted here.
        var metrics = ZplOriginCommands.Create(globalX, globalY, labelTopDots);
        // ^XA opens the format, ^CI28 selects UTF-8 field data, ^PON sets normal print orientation
        // and ^FWN makes normal the default field orientation.
        zpl.AppendLine("^XA");
        zpl.AppendLine("^CI28");
        zpl.AppendLine("^PON");
        zpl.AppendLine("^FWN");
        zpl.AppendLine($"^LS{metrics.ShiftLeft}");
        // ^PW and ^LL give the label width and length in dots, taken from the label size in
        // millimetres.
        zpl.AppendLine($"^PW{labelWidthDots}");
        zpl.AppendLine($"^LL{labelHeightDots}");
        zpl.AppendLine($"^LT{metrics.LabelTop}");
        zpl.AppendLine($"^LH{metrics.HomeX},{metrics.HomeY}");
        // ^FX lines are comments the printer does not print. This one records the millimetre
        // inputs beside the dot values derived from them, as key=value pairs separated by
        // semicolons.
        zpl.AppendLine($"^FX JT-ZEBRA-GEOMETRY label={template.LabelWidthMm:0.##}x{template.LabelHeightMm:0.##}mm;dpi={template.Dpi};printXY={template.GlobalOffsetXMm:0.##},{template.GlobalOffsetYMm:0.##};margin={template.PrintMarginMm:0.##};firstHomeXY={template.PhysicalPrintOffsetXMm:0.##},{template.PhysicalPrintOffsetYMm:0.##};labelTop={template.MediaLabelTopMm:0.##};homeDots={metrics.HomeX},{metrics.HomeY};ls={metrics.ShiftLeft};lt={metrics.LabelTop}^FS");
    }

    /// <summary>
    /// Measures elements in label millimetres: each position is shifted by the effective print
    /// origin, Y is also shifted by the media label top, and quiet zones are added around codes.
    /// Elements of any other type, such as lines, are neither measured nor checked for overlap.
    /// </summary>
    private static IReadOnlyList<string> CollectPrintableOverflowWarnings(LabelTemplate template, ILabelRow row)
    {
        var warnings = new List<string>();
        var offsetX = ZplGeometryCalculator.EffectivePrintOriginXMm(template);
        var offsetY = ZplGeometryCalculator.EffectivePrintOriginYMm(template);
        var labelW = template.LabelWidthMm;
        var labelH = template.LabelHeightMm;
        var boundsList = new List<(LabelElement element, decimal left, decimal top, decimal right, decimal bottom)>();
        // Legacy QR keeps a fixed physical dot size. Auto-fit is for DataMatrix codes only.

        foreach (var element in template.Elements.Where(x => x.Visible))
        {
            switch (element.Type)
            {
                case LabelElementType.Text:
                case LabelElementType.DataMatrix:
                case LabelElementType.QrCode:
                case LabelElementType.Barcode:
                case LabelElementType.Image:
                case LabelElementType.Box:
                    break;
                default:
                    continue;
            }

            var value = ResolveElementValue(row, element);
            // Sizes below 0.1 mm are raised to 0.1 mm, so zero or negative template sizes still
            // give a box that can be measured.
            var width = Math.Max(0.1m, element.WidthMm);
            var height = Math.Max(0.1m, element.HeightMm);

            if (element.Type == LabelElementType.DataMatrix)
            {
                // A DataMatrix is measured at its printed square size for this value rather than
                // at the element box, because the symbol size depends on the data.
                width = height = ZplGeometryCalculator.GetDataMatrixPrintedSizeMm(template, element, value);
            }
            else if (element.Type == LabelElementType.QrCode)
            {
                // QR size is the ZXing module count times the clamped magnification; 21 modules at
                // 3 dots gives 63 dots, which is converted back to mm.
                width = height = MmDotConverter.DotsToMm(EstimateQrModules(value) * Math.Clamp(element.DataMatrixModuleSizeDot, 1, MinimumLinearBarcodeQuietZoneModules), template.Dpi);
            }

            // quietMm is added on every side. For a DataMatrix it is one module, and for a QR it
            // is four modules (12 dots at magnification 3). For linear barcodes it stays 0,
            // because their quiet zone is already part of the width computed below.
            decimal quietMm = 0;
            if (element.Type == LabelElementType.DataMatrix)
            {
                // The module size is resolved from the smaller of element width and height, as
                // AppendElement does when it draws the symbol.
                var availableDots = MmDotConverter.MmToDots(Math.Min(element.WidthMm, element.HeightMm), template.Dpi);
                quietMm = MmDotConverter.DotsToMm(ZplGeometryCalculator.ResolveDataMatrixModuleSizeDots(template, element, value, availableDots), template.Dpi);
            }

            if (element.Type == LabelElementType.QrCode)
            {
                quietMm = MmDotConverter.DotsToMm(4 * Math.Clamp(element.DataMatrixModuleSizeDot, 1, MinimumLinearBarcodeQuietZoneModules), template.Dpi);
            }

            if (element.Type == LabelElementType.Barcode)
            {
                // Uses the same module and quiet-zone math as AppendBarcode: a 2-dot module gives
                // 20 quiet dots per side, so a 300-dot box leaves 260 usable dots.
                var moduleDots = Math.Max(1, element.BarcodeModuleWidthDot);
                var quietDots = Math.Max(MinimumLinearBarcodeQuietZoneDots, moduleDots * MinimumLinearBarcodeQuietZoneModules);
                var availableWidthDots = MmDotConverter.MmToDots(element.WidthMm, template.Dpi) - (quietDots * 2);
                var requiredModules = EstimateBarcodeModules(element.BarcodeType, value);
                // With auto-fit the module width comes from fitting the estimated modules into the
                // usable width. Without it, the requested width is kept even if the bars need more
                // room.
                var actualModuleDots = template.AutoFitCodeModuleToElementArea
                    ? ZplGeometryCalculator.FitModuleDots(moduleDots, availableWidthDots, requiredModules)
                    : moduleDots;
                // Width becomes the bars plus both quiet zones: 68 modules at 2 dots plus 2×20
                // gives 176 dots. left stays at XMm because the bars start quietDots inside the
                // element.
                width = MmDotConverter.DotsToMm((requiredModules * actualModuleDots) + (quietDots * 2), template.Dpi);

                if (element.ShowHumanReadable)
                {
                    // Adds 4 mm of height to allow for the human-readable line.
                    height += 4m;
                }
            }

            // Bounds are in label millimetres: the element position plus the print origin, with
            // the media label top added to Y, minus the quiet zone.
            var left = offsetX + element.XMm - quietMm;
            var top = offsetY + template.MediaLabelTopMm + element.YMm - quietMm;
            width += 2m * quietMm;
            height += 2m * quietMm;

            // A barcode rotated by 90 or 270 degrees runs vertically, so its measured width and
            // height are swapped before right and bottom are computed.
            var isLinearBarcodeWithAddedHeight = element.Type == LabelElementType.Barcode
                && element.Rotation is LabelRotation.Rotate90 or LabelRotation.Rotate270;
            if (isLinearBarcodeWithAddedHeight)
            {
                (height, width) = (width, height);
            }

            var right = left + width;
            var bottom = top + height;
            boundsList.Add((element, left, top, right, bottom));

            // Bounds are checked against 0..label width and 0..label height; an element whose
            // right edge is at 52 mm on a 50 mm label counts as outside.
            var intrinsicOutside = left < 0 || top < 0 || right > labelW || bottom > labelH;
            if (intrinsicOutside)
            {
                // A code that would be clipped is refused outright, so no label with a cut code or
                // quiet zone is produced. Other element types only get a warning and still print.
                if (element.Type is LabelElementType.DataMatrix or LabelElementType.Barcode or LabelElementType.QrCode)
                {
                    throw new ZplBuildException("Tam kod ve okuma boşluğu etikete sığmıyor. Kesik etiket gönderilmedi.");
                }

                // Template name and element id go through SanitizeFx, so they cannot end the ^FX
                // comment early or break its key=value layout.
                warnings.Add(
                    $"^FX JT-ZEBRA-FAZ207-SOFT-OVERFLOW template={SanitizeFx(template.TemplateName)};id={SanitizeFx(element.Id)};type={element.Type};label={template.LabelWidthMm:0.##}x{template.LabelHeightMm:0.##}mm;home={offsetX:0.##},{offsetY:0.##};area=({left:0.##},{top:0.##})-({right:0.##},{bottom:0.##})mm;printAllowed=true^FS");
            }
        }

        // Every code's quiet-zone rectangle is tested against every other measured element, other
        // codes included, so two codes that overlap fail from either side of the pair.
        foreach (var code in boundsList.Where(a => a.element.Type is LabelElementType.DataMatrix or LabelElementType.Barcode or LabelElementType.QrCode))
        {
            foreach (var other in boundsList.Where(a => !ReferenceEquals(a.element, code.element)))
            {
                // A box counts only through its four border strips of stroke width (at least 0.1
                // mm), so a code inside a box's empty interior is allowed. Any other element
                // counts by its whole rectangle.
                var otherStroke = Math.Max(0.1m, other.element.LineThicknessMm);
                var overlap = other.element.Type == LabelElementType.Box
                    ? OverlapArea(other.left, other.top, other.right, other.top + otherStroke)
                      || OverlapArea(other.left, other.bottom - otherStroke, other.right, other.bottom)
                      || OverlapArea(other.left, other.top, other.left + otherStroke, other.bottom)
                      || OverlapArea(other.right - otherStroke, other.top, other.right, other.bottom)
                    : OverlapArea(other.left, other.top, other.right, other.bottom);
                if (overlap)
                {
                    throw new ZplBuildException("Başka bir tuval öğesi kodun okuma alanına taşıyor. Etiket gönderilmedi.");
                }
            }

            // The test uses strict comparisons, so rectangles that only touch, such as r equal to
            // code.left, do not count as overlapping.
            bool OverlapArea(decimal l, decimal t, decimal r, decimal b)
                => l < code.right && r > code.left && t < code.bottom && b > code.top;
        }

        return warnings;
    }
    /// <summary>
    /// Writes at most the first 30 warnings and drops the rest, which keeps the header short for
    /// templates with many overflowing elements.
    /// </summary>
    private static void AppendSoftBoundsWarnings(StringBuilder zpl, IReadOnlyList<string> warnings)
    {
        foreach (var warning in warnings.Take(30))
        {
            zpl.AppendLine(warning);
        }
    }

    /// <summary>
    /// Makes free text fit inside an ^FX key=value comment. ^ and ~ are removed because they start
    /// ZPL commands, and ; becomes , because ; separates pairs. Null or empty input gives -, and
    /// "A;B^C" becomes "A,BC".
    /// </summary>
    private static string SanitizeFx(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "-";
        }

        return value.Replace("^", string.Empty, StringComparison.Ordinal)
            .Replace("~", string.Empty, StringComparison.Ordinal)
            .Replace(";", ",", StringComparison.Ordinal);
    }

    /// <summary>
    /// Converts the element box to dots, resolves the printed value and dispatches on element type.
    /// Positions are not shifted by the print origin here, because the header's ^LH already moves
    /// the home point.
    /// </summary>
    private static void AppendElement(
        StringBuilder zpl,
        LabelTemplate template,
        ILabelRow row,
        LabelElement element)
    {
        var x = MmDotConverter.MmToDots(element.XMm, template.Dpi);
        var y = MmDotConverter.MmToDots(element.YMm, template.Dpi);
        // Width and height are floored at 1 dot, so ^FB, ^GB and the size checks never receive
        // zero.
        var width = Math.Max(1, MmDotConverter.MmToDots(element.WidthMm, template.Dpi));
        var height = Math.Max(1, MmDotConverter.MmToDots(element.HeightMm, template.Dpi));
        var rotation = ToZplRotation(element.Rotation);
        var value = ResolveElementValue(row, element);

        switch (element.Type)
        {
            case LabelElementType.Text:
                AppendText(zpl, template, element, x, y, width, rotation, value);
                break;

            case LabelElementType.DataMatrix:
                // Square codes get the smaller side of the element box as their available size.
                AppendDataMatrix(zpl, template, element, x, y, Math.Min(width, height), rotation, value);
                break;

            case LabelElementType.QrCode:
                AppendQrCode(zpl, template, element, x, y, Math.Min(width, height), rotation, value);
                break;

            case LabelElementType.Barcode:
                AppendBarcode(zpl, template, element, x, y, width, height, rotation, value);
                break;

            case LabelElementType.Line:
                AppendLine(zpl, template, element, x, y, width, height);
                break;

            case LabelElementType.Box:
                AppendBox(zpl, template, element, x, y, width, height);
                break;

            case LabelElementType.Image:
                AppendImage(zpl, element, x, y, width, height);
                break;

            default:
                // An unknown element type aborts the whole label instead of being skipped.
                throw new ZplBuildException($"Desteklenmeyen template eleman tipi: {element.Type}. Eleman: {element.Id}");
        }
    }

    /// <summary>
    /// Prints one line of text in font 0, sized from points at the template DPI, and prints it a
    /// second time for bold.
    /// </summary>
    private static void AppendText(
        StringBuilder zpl,
        LabelTemplate template,
        LabelElement element,
        int x,
        int y,
        int width,
        string rotation,
        string value)
    {
        var fontDots = MmDotConverter.PointsToDots(element.FontSizePt, template.Dpi);
        var alignment = ToZplHorizontalAlignment(element.HorizontalAlign);
        // Normalization runs before encoding, so the hex escapes are built from the final printed
        // text.
        value = ZplFieldDataEncoder.NormalizeTextPayloadForPrint(value);
        var encodedValue = ZplFieldDataEncoder.EncodeForFieldHex(value);

        AppendTextField(zpl, x, y, width, rotation, fontDots, alignment, encodedValue);

        if (element.Bold)
        {
            // Bold is simulated by printing the same field again one dot to the right, which
            // thickens every stroke by one dot.
            AppendTextField(zpl, x + 1, y, width, rotation, fontDots, alignment, encodedValue);
        }
    }

    /// <summary>
    /// Emits one text field: ^A0 with equal height and width in dots, ^FB as a one-line block of
    /// the element width with the given justification, and ^FH\ so that a backslash starts a hex
    /// escape in the data.
    /// </summary>
    private static void AppendTextField(
        StringBuilder zpl,
        int x,
        int y,
        int width,
        string rotation,
        int fontDots,
        string alignment,
        string encodedValue)
    {
        zpl.AppendLine($"^FO{x},{y}");
        zpl.AppendLine($"^A0{rotation},{fontDots},{fontDots}");
        zpl.AppendLine($"^FB{width},1,0,{alignment},0");
        zpl.AppendLine($"^FH\\^FD{encodedValue}^FS");
    }

    /// <summary>
    /// Writes a DataMatrix symbol. GS1 mode fixes a square symbol size from the estimated module
    /// count and uses GS1 payload encoding. Other modes let the printer choose the size. Both use _
    /// as the ^BX escape character.
    /// </summary>
    private static void AppendDataMatrix(
        StringBuilder zpl,
        LabelTemplate template,
        LabelElement element,
        int x,
        int y,
        int availableSizeDots,
        string rotation,
        string value)
    {
        var encodingMode = ResolveDataMatrixEncodingMode(element);
        value = ZplFieldDataEncoder.NormalizeDataMatrixPayloadForPrint(
            value,
            encodingMode == DataMatrixEncodingMode.Gs1,
            $"DataMatrix:{element.Id}");

        // An empty payload after normalization fails the label instead of printing an empty
        // symbol.
        if (string.IsNullOrEmpty(value))
        {
            throw new ZplBuildException($"DataMatrix değeri boş olamaz. Eleman: {element.Id}");
        }

        var effectiveSymbolModules = ZplGeometryCalculator.EstimateDataMatrixSymbolModules(value, ResolveDataMatrixEncodingMode(element));
        var requestedModuleDots = Math.Max(1, element.DataMatrixModuleSizeDot);
        var actualModuleDots = ZplGeometryCalculator.ResolveDataMatrixModuleSizeDots(template, element, value, availableSizeDots);
        // Without auto-fit, a symbol that needs more dots than the area still prints but is noted
        // in an ^FX line; 24 modules × 5 dots = 120 dots against 100 available is one such case.
        if (!template.AutoFitCodeModuleToElementArea && availableSizeDots < effectiveSymbolModules * requestedModuleDots)
        {
            zpl.AppendLine($"^FX JT-ZEBRA-FAZ207-DM-OVERFLOW-ALLOWED id={SanitizeFx(element.Id)};available={availableSizeDots};modules={effectiveSymbolModules};requestedBX={requestedModuleDots};printAllowed=true^FS");
        }

        // Module size in mm is dots × 25.4 / DPI, with DPI floored at 1; 2 dots at 203 dpi gives
        // about 0.250 mm.
        var moduleMm = actualModuleDots * 25.4 / Math.Max(1, template.Dpi);
        // GS1 symbols with modules below 0.255 mm get a note. The 0.000001 tolerance stops a value
        // that comes out at exactly 0.255 from being flagged through rounding. 0.250 mm is
        // flagged, while 3 dots at 203 dpi (0.375 mm) is not.
        if (encodingMode == DataMatrixEncodingMode.Gs1 && moduleMm + 0.000001 < 0.255)
        {
            var moduleMmText = moduleMm.ToString("0.###", CultureInfo.InvariantCulture);
            zpl.AppendLine($"^FX JT-ZEBRA-GS1-MODULE-BELOW-RECOMMENDED id={SanitizeFx(element.Id)};moduleMm={moduleMmText};recommendedMm=0.255;iso15415PhysicalValidationRequired=true^FS");
        }
        zpl.AppendLine($"^FO{x},{y}");
        if (encodingMode == DataMatrixEncodingMode.Gs1)
        {
            var encodedGs1Value = ZplFieldDataEncoder.EncodeGs1DataMatrixPayload(value);

            // Columns and rows both receive the estimated module count, which forces a square
            // symbol of that size. The last parameter makes _ the escape character used by the GS1
            // payload.
            zpl.AppendLine($"^BX{rotation},{actualModuleDots},{DefaultDataMatrixQuality},{effectiveSymbolModules},{effectiveSymbolModules},,_");
            zpl.AppendLine($"^FH\\^FD{encodedGs1Value}^FS");
            return;
        }

        // With _ as the escape character, a literal underscore must be doubled, so A_B is sent as
        // A__B.
        var escapedManualString = value.Replace("_", "__", StringComparison.Ordinal);
        var encodedManualString = ZplFieldDataEncoder.EncodeForFieldHex(escapedManualString);

        // Columns and rows are left empty, so the printer sizes the symbol to fit the data.
        zpl.AppendLine($"^BX{rotation},{actualModuleDots},{DefaultDataMatrixQuality},,,,_");
        zpl.AppendLine($"^FH\\^FD{encodedManualString}^FS");
    }

    /// <summary>
    /// A Gs1_128 barcode type on a DataMatrix element forces GS1 mode; any other type uses the
    /// element's own DataMatrix mode.
    /// </summary>
    private static DataMatrixEncodingMode ResolveDataMatrixEncodingMode(LabelElement element)
        => element.BarcodeType == BarcodeType.Gs1_128
            ? DataMatrixEncodingMode.Gs1
            : element.DataMatrixMode;

    /// <summary>
    /// Writes a model 2 QR code at a fixed magnification. The available size only decides whether
    /// an ^FX note is added.
    /// </summary>
    private static void AppendQrCode(
        StringBuilder zpl,
        LabelTemplate template,
        LabelElement element,
        int x,
        int y,
        int availableSizeDots,
        string rotation,
        string value)
    {
        value = ZplFieldDataEncoder.NormalizeBarcodePayloadForPrint(value, $"QR:{element.Id}");

        if (string.IsNullOrEmpty(value))
        {
            throw new ZplBuildException($"QR değeri boş olamaz. Eleman: {element.Id}");
        }

        // Keep the user setting within [1..10].
        var guardedQrModuleDot = Math.Clamp(element.DataMatrixModuleSizeDot, 1, MinimumLinearBarcodeQuietZoneModules);
        // The note is written whenever auto-fit is off and the area is positive; it records the
        // magnification that was sent.
        if (availableSizeDots > 0 && !template.AutoFitCodeModuleToElementArea)
        {
            zpl.AppendLine($"^FX JT-ZEBRA-QR-RAW id={SanitizeFx(element.Id)};requestedBQ={guardedQrModuleDot};printAllowed=true^FS");
        }

        var encodedValue = ZplFieldDataEncoder.EncodeForFieldHex(value);

        zpl.AppendLine($"^FO{x},{y}");
        // ^BQ parameters are orientation, model 2, and magnification in dots per module.
        zpl.AppendLine($"^BQ{rotation},2,{guardedQrModuleDot}");
        // The QA, prefix selects error correction Q and automatic input mode, which matches the
        // level EstimateQrModules uses for measuring.
        zpl.AppendLine($"^FH\\^FDQA,{encodedValue}^FS");
    }

    /// <summary>
    /// Validates the data and estimates the module count. It then reserves a quiet zone on both
    /// sides inside the element width, shifts the bars right by one quiet zone, and emits ^BY, the
    /// type-specific command and the field data.
    /// </summary>
    private static void AppendBarcode(
        StringBuilder zpl,
        LabelTemplate template,
        LabelElement element,
        int x,
        int y,
        int availableWidthDots,
        int height,
        string rotation,
        string value)
    {
        value = ZplFieldDataEncoder.NormalizeBarcodePayloadForPrint(value, $"Barcode:{element.Id}");

        if (string.IsNullOrEmpty(value))
        {
            throw new ZplBuildException($"Barkod değeri boş olamaz. Eleman: {element.Id}");
        }

        // Y or N for the interpretation-line parameter of the barcode command.
        var humanReadableOption = element.ShowHumanReadable ? "Y" : "N";

        ValidateBarcodeData(element.BarcodeType, value, element.Id);
        // Subset C is forced only for Code 128 or GS1-128 data made only of digits and of even
        // length.
        var forceCode128SubsetC = ShouldForceCode128SubsetC(element.BarcodeType, value);
        var estimatedModules = EstimateBarcodeModules(element.BarcodeType, value);
        var moduleDots = Math.Max(1, element.BarcodeModuleWidthDot);
        var quietDots = Math.Max(MinimumLinearBarcodeQuietZoneDots, moduleDots * MinimumLinearBarcodeQuietZoneModules);
        var usableWidthDots = availableWidthDots - (quietDots * 2);

        // Fails when the width left after both quiet zones is below one dot per estimated module;
        // 100 dots minus 2×20 leaves 60, which is too few for 68 modules.
        if (usableWidthDots < estimatedModules)
        {
            throw new ZplBuildException("Barkod ve gerekli kenar boşlukları Tuval alanına sığmıyor.");
        }

        var actualModuleDots = template.AutoFitCodeModuleToElementArea
            ? ZplGeometryCalculator.FitModuleDots(moduleDots, Math.Max(1, usableWidthDots), estimatedModules)
            : moduleDots;
        var barcodeData = EncodeBarcodeFieldData(element.BarcodeType, value, forceCode128SubsetC);
        // Bars start one quiet zone to the right of the element's left edge, so the left quiet
        // zone lies inside the element box.
        var barcodeX = x + quietDots;

        zpl.AppendLine($"^FX JT-ZEBRA-FAZ204-BARCODE-GUARD id={element.Id};type={element.BarcodeType};x={x};effectiveX={barcodeX};boxWidth={availableWidthDots};quiet={quietDots};modules={estimatedModules};requestedBY={moduleDots};actualBY={actualModuleDots};subsetC={forceCode128SubsetC}^FS");
        // Code 128 printed with a 1-dot module gets an extra note asking for a physical scanner
        // test.
        if (element.BarcodeType == BarcodeType.Code128 && actualModuleDots == 1)
        {
            zpl.AppendLine($"^FX JT-ZEBRA-FAZ205-BY1-READABILITY-RISK id={element.Id};valueLength={value.Length};actualBY=1;dpi-sensitive=203;physicalScannerTest=required^FS");
        }
        zpl.AppendLine($"^FO{barcodeX},{y}");
        // ^BY sets the module width, the wide-to-narrow ratio and the default bar height for the
        // barcode command that follows.
        zpl.AppendLine($"^BY{actualModuleDots},{DefaultBarcodeWideToNarrowRatio},{height}");

        switch (element.BarcodeType)
        {
            case BarcodeType.Code128:
            {
                // ^BC parameters are orientation, height, interpretation line, no line above, and
                // no UCC check digit. GS1-128 uses the same command and differs only by the FNC1
                // added to its data.
                zpl.AppendLine($"^BC{rotation},{height},{humanReadableOption},N,N");
                break;
            }

            case BarcodeType.Gs1_128:
            {
                zpl.AppendLine($"^BC{rotation},{height},{humanReadableOption},N,N");
                break;
            }

            case BarcodeType.Code39:
                // ^B3 parameters are orientation, no mod-43 check digit, height, interpretation
                // line, and no line above.
                zpl.AppendLine($"^B3{rotation},N,{height},{humanReadableOption},N");
                break;

            case BarcodeType.Ean13:
                // ^BE parameters are orientation, height, interpretation line, and no line above;
                // the data was already checked to be 13 digits.
                zpl.AppendLine($"^BE{rotation},{height},{humanReadableOption},N");
                break;

            case BarcodeType.Itf:
                // ^B2 (Interleaved 2 of 5) parameters are orientation, height, interpretation
                // line, no line above, and no check digit.
                zpl.AppendLine($"^B2{rotation},{height},{humanReadableOption},N,N");
                break;

            default:
                throw new ZplBuildException($"Desteklenmeyen barkod tipi: {element.BarcodeType}. Eleman: {element.Id}");
        }

        // The field data may start with the Code 128 start and FNC1 codes added by
        // EncodeBarcodeFieldData; ^FH\ decodes the backslash hex escapes in it.
        zpl.AppendLine($"^FH\\^FD{barcodeData}^FS");
    }


    /// <summary>
    /// Encodes the value with ZXing at error correction Q and no margin, then returns the matrix
    /// width. With zero margin this width is the module count per side, such as 21 for a version 1
    /// symbol.
    /// </summary>
    private static int EstimateQrModules(string value) => new ZXing.QrCode.QRCodeWriter().encode(value, ZXing.BarcodeFormat.QR_CODE, 0, 0, new Dictionary<ZXing.EncodeHintType, object> { [ZXing.EncodeHintType.MARGIN] = 0, [ZXing.EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q }).Width;
    /// <summary>
    /// Approximates module counts per type from the normalized length. Code 128 "12345" gives
    /// 5×11+35 = 90, and "123456" (digit pairs) gives 3×11+35 = 68. GS1-128 adds 45 instead of 35.
    /// Code 39 uses 13 per character plus 25, ITF uses 9 per character plus 25, and EAN-13 is
    /// always 95.
    /// </summary>
    private static int EstimateBarcodeModules(BarcodeType barcodeType, string value)
    {
        var normalized = ZplFieldDataEncoder.NormalizeImportedCell(value, true);

        return barcodeType switch
        {
            BarcodeType.Code128 => IsEvenLengthNumeric(normalized)
                ? Math.Max(35, ((normalized.Length / 2) * 11) + 35)
                : Math.Max(35, (normalized.Length * 11) + 35),
            BarcodeType.Gs1_128 => Math.Max(45, (normalized.Length * 11) + 45),
            BarcodeType.Code39 => Math.Max(40, (normalized.Length * 13) + 25),
            BarcodeType.Ean13 => 95,
            BarcodeType.Itf => Math.Max(40, (normalized.Length * 9) + 25),
            _ => Math.Max(35, (normalized.Length * 11) + 35)
        };
    }

    /// <summary>
    /// Even-length, all-digit data packs two digits per Code 128 character in subset C, which is
    /// what the halved estimate in EstimateBarcodeModules assumes.
    /// </summary>
    private static bool ShouldForceCode128SubsetC(BarcodeType barcodeType, string value)
    {
        var isCode128 = barcodeType == BarcodeType.Code128 || barcodeType == BarcodeType.Gs1_128;
        return isCode128 && IsEvenLengthNumeric(ZplFieldDataEncoder.NormalizeImportedCell(value, true));
    }

    /// <summary>
    /// Requires at least two characters, an even count and only digits; empty or odd-length input
    /// gives false. char.IsDigit accepts any Unicode decimal digit, not only 0-9.
    /// </summary>
    private static bool IsEvenLengthNumeric(string value)
    {
        return value.Length >= 2 && value.Length % 2 == 0 && value.All(char.IsDigit);
    }

    /// <summary>
    /// Checks the data shape only for EAN-13 and ITF; other barcode types pass without checks here.
    /// </summary>
    private static void ValidateBarcodeData(
    BarcodeType barcodeType,
    string value,
    string elementId)
    {
    var normalized = ZplFieldDataEncoder.NormalizeImportedCell(value, true);

    // EAN-13 data must be exactly 13 digits after normalization, check digit included.
    if (barcodeType == BarcodeType.Ean13 &&
    (normalized.Length != 13 || normalized.Any(x => !char.IsDigit(x))))
    {
    throw new ZplBuildException($"EAN13 barkod için 13 haneli sayısal veri gerekir. Eleman: {elementId}");
    }

    // ITF encodes digits in pairs, so it needs an even count of at least two: 1234 passes and 123
    // fails.
    if (barcodeType == BarcodeType.Itf &&
        (normalized.Length < 2 || normalized.Length % 2 != 0 || normalized.Any(x => !char.IsDigit(x))))
        {
            throw new ZplBuildException($"ITF barkod için çift uzunluklu sayısal veri gerekir. Eleman: {elementId}");
        }
    }

    /// <summary>
    /// Hex-encodes the value and, for Code 128 types, prefixes the invocation codes that ^BC reads
    /// from the field data.
    /// </summary>
    private static string EncodeBarcodeFieldData(
        BarcodeType barcodeType,
        string value,
        bool useCode128SubsetC)
    {
        var escaped = ZplFieldDataEncoder.EncodeForFieldHex(value);

        if (barcodeType == BarcodeType.Gs1_128)
        {
            // ">;" starts Code 128 in subset C and ">:" in subset B. ">8" then places the FNC1
            // that marks the symbol as GS1-128.
            return (useCode128SubsetC ? ">;" : ">:") + ">8" + escaped;
        }

        var isCode128 = barcodeType == BarcodeType.Code128 || barcodeType == BarcodeType.Gs1_128;

        // Plain Code 128 gets the subset C start only when subset C is forced; otherwise no start
        // code is added.
        if (isCode128 && useCode128SubsetC)
        {
            return ">;" + escaped;
        }

        // Other barcode types send the encoded value with no prefix.
        return escaped;
    }

    /// <summary>
    /// Draws a line as a ^GB box. When the box is at most 1 dot in one direction and longer in the
    /// other, the thin direction is widened to the line thickness: width 1, height 100 and
    /// thickness 3 give a 3×100 vertical bar. If both sides are at most 1 dot, the size stays
    /// unchanged.
    /// </summary>
    private static void AppendLine(
        StringBuilder zpl,
        LabelTemplate template,
        LabelElement element,
        int x,
        int y,
        int width,
        int height)
    {
        var lineThicknessDots = Math.Max(1, MmDotConverter.MmToDots(element.LineThicknessMm, template.Dpi));

        var effectiveWidth = width <= 1 && height > 1
            ? lineThicknessDots
            : width;

        var effectiveHeight = height <= 1 && width > 1
            ? lineThicknessDots
            : height;

        zpl.AppendLine($"^FO{x},{y}^GB{effectiveWidth},{effectiveHeight},{lineThicknessDots}^FS");
    }

    /// <summary>
    /// Draws a rectangle outline whose stroke thickness is converted to dots, at least 1.
    /// </summary>
    private static void AppendBox(
        StringBuilder zpl,
        LabelTemplate template,
        LabelElement element,
        int x,
        int y,
        int width,
        int height)
    {
        var lineThicknessDots = Math.Max(1, MmDotConverter.MmToDots(element.LineThicknessMm, template.Dpi));

        zpl.AppendLine($"^FO{x},{y}^GB{width},{height},{lineThicknessDots}^FS");
    }

    /// <summary>
    /// Produces one of four outputs. These are a placeholder box when no path is set or the file is
    /// missing or unusable, an ^XG recall of a printer-resident graphic, a ^GFA field built from a
    /// PNG file, or an ^XG recall by file name for a local .grf.
    /// </summary>
    private static void AppendImage(
        StringBuilder zpl,
        LabelElement element,
        int x,
        int y,
        int width,
        int height)
    {
        var targetWidth = Math.Max(1, width);
        var targetHeight = Math.Max(1, height);
        var imagePath = element.ImagePath?.Trim();

        if (string.IsNullOrWhiteSpace(imagePath))
        {
            AppendImageFallbackBox(zpl, element, x, y, targetWidth, targetHeight, label: "IMAGE YOK");
            return;
        }

        // Paths such as R:LOGO.GRF name a graphic already stored on the printer, so no local file
        // is read.
        if (LooksLikePrinterResidentGraphic(imagePath))
        {
            zpl.AppendLine($"^FO{x},{y}^XG{SanitizeGraphicName(imagePath)},1,1^FS");
            return;
        }

        // A missing file prints a labelled placeholder box instead of failing the whole label.
        var resolvedPath = ResolveImagePath(imagePath);
        if (resolvedPath is null)
        {
            AppendImageFallbackBox(zpl, element, x, y, targetWidth, targetHeight, label: $"IMAGE DOSYASI YOK: {Path.GetFileName(imagePath)}");
            return;
        }

        try
        {
            if (Path.GetExtension(resolvedPath).Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                var graphicField = PngToZplGraphicConverter.ConvertToGraphicField(resolvedPath, targetWidth, targetHeight);
                zpl.AppendLine($"^FO{x},{y}");
                zpl.AppendLine(graphicField);
                return;
            }

            // A local .grf file is not read or sent here; only its file name is used to recall a
            // printer graphic of that name.
            if (Path.GetExtension(resolvedPath).Equals(".grf", StringComparison.OrdinalIgnoreCase))
            {
                var printerName = SanitizeGraphicName(Path.GetFileName(resolvedPath));
                zpl.AppendLine($"^FO{x},{y}^XG{printerName},1,1^FS");
                return;
            }

            // Any other file extension prints the placeholder box.
            AppendImageFallbackBox(zpl, element, x, y, targetWidth, targetHeight, label: $"DESTEKLENMEYEN IMAGE: {Path.GetFileName(resolvedPath)}");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Read and decode errors of these four kinds become a placeholder box that names the
            // error. Any other exception still reaches Build and aborts the label.
            AppendImageFallbackBox(zpl, element, x, y, targetWidth, targetHeight, label: $"IMAGE OKUNAMADI: {SanitizeFx(ex.Message)}");
        }
    }

    /// <summary>
    /// Returns a rooted path that exists as it is. Otherwise it tries the full path against the
    /// current directory, then the application base directory, then the current directory, and
    /// returns the first that exists, or null.
    /// </summary>
    private static string? ResolveImagePath(string imagePath)
    {
        if (Path.IsPathRooted(imagePath) && File.Exists(imagePath))
        {
            return imagePath;
        }

        var candidates = new[]
        {
            Path.GetFullPath(imagePath),
            Path.Combine(AppContext.BaseDirectory, imagePath),
            Path.Combine(Environment.CurrentDirectory, imagePath)
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// True for .GRF names on the R:, E: or B: printer drives, in any letter case, with backslashes
    /// treated as slashes.
    /// </summary>
    private static bool LooksLikePrinterResidentGraphic(string imagePath)
    {
        var value = imagePath.Replace('\\', '/');
        return value.EndsWith(".GRF", StringComparison.OrdinalIgnoreCase)
            && (value.StartsWith("R:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("E:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("B:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// After trimming and turning backslashes into slashes, keeps only letters, digits and - . / :
    /// _, so "R:LOGO 1.GRF" becomes "R:LOGO1.GRF" and no ^ or ~ reaches the ^XG command.
    /// </summary>
    private static string SanitizeGraphicName(string name)
    {
        var clean = new string(name.Trim().Replace('\\', '/')
            .Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '/' or ':' or '_')
            .ToArray());
        return clean;
    }

    /// <summary>
    /// Draws a placeholder: a 1-dot frame of the element size, with the element id and the reason
    /// centred on up to two text lines.
    /// </summary>
    private static void AppendImageFallbackBox(
        StringBuilder zpl,
        LabelElement element,
        int x,
        int y,
        int width,
        int height,
        string label)
    {
        var value = ZplFieldDataEncoder.EncodeForFieldHex($"{element.Id}: {label}");
        // Font height is a quarter of the box height, kept within 12..24 dots: 40 dots gives 12,
        // and 200 gives 24.
        var fontDots = Math.Max(12, Math.Min(24, height / 4));

        zpl.AppendLine($"^FO{x},{y}^GB{width},{height},1^FS");
        zpl.AppendLine($"^FO{x + 2},{y + 2}");
        zpl.AppendLine($"^A0N,{fontDots},{fontDots}");
        // The text block is 4 dots narrower than the frame, matching the 2-dot inset on each side,
        // and never below 1 dot.
        zpl.AppendLine($"^FB{Math.Max(1, width - 4)},2,0,C,0");
        zpl.AppendLine($"^FH\\^FD{value}^FS");
    }

    /// <summary>
    /// The printed value is the resolved cell value wrapped in the element's prefix and suffix; the
    /// measuring pass and the drawing pass both use this same string.
    /// </summary>
    private static string ResolveElementValue(ILabelRow row, LabelElement element)
    {
        var rawValue = LabelDataValueResolver.Resolve(row, element);

        return $"{element.Prefix}{rawValue}{element.Suffix}";
    }

    private static string ToZplRotation(LabelRotation rotation)
    {
        return rotation switch
        {
            LabelRotation.Normal => "N",
            LabelRotation.Rotate90 => "R",
            LabelRotation.Rotate180 => "I",
            LabelRotation.Rotate270 => "B",
            _ => throw new ZplBuildException($"Desteklenmeyen dönüş açısı: {rotation}.")
        };
    }

    /// <summary>
    /// ^FB justification letters; any other alignment value aborts the label.
    /// </summary>
    private static string ToZplHorizontalAlignment(LabelHorizontalAlignment alignment)
    {
        return alignment switch
        {
            LabelHorizontalAlignment.Left => "L",
            LabelHorizontalAlignment.Center => "C",
            LabelHorizontalAlignment.Right => "R",
            _ => throw new ZplBuildException($"Desteklenmeyen yatay hizalama: {alignment}.")
        };
    }

    private static void ValidateTemplateRowCompatibility(LabelTemplate template, ILabelRow row)
    {
        if (template.LabelType != row.LabelType)
        {
            throw new ZplBuildException($"Template tipi ile satır tipi uyumsuz. Template: {template.LabelType}, Satır: {row.LabelType}.");
        }
    }

    /// <summary>
    /// Only product rows and box rows are accepted, each validated by its own method; any other row
    /// type is refused.
    /// </summary>
    private static void ValidateRow(ILabelRow row)
    {
        switch (row)
        {
            case ProductLabelRow productLabelRow:
                productLabelRow.Validate();
                break;

            case BoxLabelRow boxLabelRow:
                boxLabelRow.Validate();
                break;

            default:
                throw new ZplBuildException($"Desteklenmeyen yazdırma satırı: {row.GetType().Name}");
        }
    }

    /// <summary>
    /// Turns a PNG file into a ^GFA field with one bit per dot. The file is decoded to RGBA, scaled
    /// to the target box by nearest neighbour, and a dot is set wherever the source pixel is opaque
    /// and dark.
    /// </summary>
    private static class PngToZplGraphicConverter
    {
        /// <summary>
        /// Maximum size in dots of each side of the rendered graphic, which bounds the data at 150
        /// bytes per row by 1200 rows.
        /// </summary>
        private const int MaxRenderedDots = 1200;

        public static string ConvertToGraphicField(string path, int targetWidth, int targetHeight)
        {
            var image = DecodePng(File.ReadAllBytes(path));
            // Output size follows the element box, not the image's aspect ratio, and is clamped to
            // 1..1200 dots.
            var width = Math.Clamp(targetWidth, 1, MaxRenderedDots);
            var height = Math.Clamp(targetHeight, 1, MaxRenderedDots);
            // Rows are padded to whole bytes, so a width of 100 gives 13 bytes per row with 4
            // unused bits.
            var bytesPerRow = (width + 7) / 8;
            var data = new byte[bytesPerRow * height];

            for (var y = 0; y < height; y++)
            {
                // Target row y takes source row y × imageHeight / height, computed in long to
                // avoid overflow; a 50-row image scaled to 100 rows uses source row 3 for y = 7.
                var srcY = Math.Min(image.Height - 1, (int)((long)y * image.Height / height));
                for (var x = 0; x < width; x++)
                {
                    var srcX = Math.Min(image.Width - 1, (int)((long)x * image.Width / width));
                    if (image.IsBlack(srcX, srcY))
                    {
                        // Bits fill from the most significant bit first, so x = 10 sets mask 0x20
                        // in byte 1 of its row; a set bit prints a black dot.
                        data[(y * bytesPerRow) + (x / 8)] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }

            var binaryByteCount = data.Length;
            var hex = Convert.ToHexString(data);
            // The field is uncompressed ASCII hex, so the total byte count and the field byte
            // count both equal the data length; bytes per row and two hex characters per byte
            // follow.
            return $"^GFA,{binaryByteCount},{binaryByteCount},{bytesPerRow},{hex}^FS";
        }

        /// <summary>
        /// Checks the signature, walks the chunks, collects the IDAT data, inflates it as one zlib
        /// stream and undoes the row filters into RGBA. Only 8-bit, non-interlaced grayscale, RGB,
        /// grayscale-alpha or RGBA images are accepted.
        /// </summary>
        private static DecodedPng DecodePng(byte[] bytes)
        {
            ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
            if (bytes.Length < signature.Length || !bytes.AsSpan(0, signature.Length).SequenceEqual(signature))
            {
                throw new InvalidDataException("PNG imzasi gecersiz.");
            }

            var offset = signature.Length;
            using var idat = new MemoryStream();
            var width = 0;
            var height = 0;
            byte bitDepth = 0;
            byte colorType = 0;
            byte interlace = 0;

            // Each chunk needs at least 12 bytes: the length, type and CRC that surround its data.
            while (offset + 12 <= bytes.Length)
            {
                // A length above int.MaxValue turns negative in the cast and is rejected by the
                // check below. So is any chunk whose data and CRC would run past the end of the
                // file.
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
                offset += 4;
                var type = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
                offset += 4;
                if (length < 0 || offset + length + 4 > bytes.Length)
                {
                    throw new InvalidDataException("PNG chunk uzunlugu gecersiz.");
                }

                var data = bytes.AsSpan(offset, length);
                // Skips the data and the four-byte CRC, which is not verified.
                offset += length + 4;

                if (type == "IHDR")
                {
                    width = (int)BinaryPrimitives.ReadUInt32BigEndian(data[..4]);
                    height = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4, 4));
                    bitDepth = data[8];
                    colorType = data[9];
                    // The interlace method is byte 12 of IHDR; bytes 10 and 11, the compression
                    // and filter methods, are not read.
                    interlace = data[12];
                    continue;
                }

                if (type == "IDAT")
                {
                    idat.Write(data);
                    continue;
                }

                // IEND ends the walk; unknown chunk types are ignored.
                if (type == "IEND")
                {
                    break;
                }
            }

            if (width <= 0 || height <= 0)
            {
                throw new InvalidDataException("PNG boyutu okunamadi.");
            }
            // Only 8 bits per channel is supported; 1-, 2-, 4- and 16-bit images are refused.
            if (bitDepth != 8)
            {
                throw new NotSupportedException("Sadece 8-bit PNG desteklenir.");
            }
            if (interlace != 0)
            {
                throw new NotSupportedException("Interlace PNG desteklenmez.");
            }

            // Bytes per pixel for the four supported colour types; indexed colour (type 3) is
            // refused.
            var bytesPerPixel = colorType switch
            {
                0 => 1,
                2 => 3,
                4 => 2,
                6 => 4,
                _ => throw new NotSupportedException($"PNG renk tipi desteklenmez: {colorType}")
            };

            var stride = width * bytesPerPixel;
            idat.Position = 0;
            using var compressed = new MemoryStream();
            // All IDAT data is inflated together; leaveOpen lets idat be disposed by its own using
            // statement.
            using (var zlib = new ZLibStream(idat, CompressionMode.Decompress, leaveOpen: true))
            {
                zlib.CopyTo(compressed);
            }

            var raw = compressed.ToArray();
            // Each row is one filter-type byte plus its pixel bytes, so an RGB image 10 pixels
            // wide needs 31 bytes per row.
            var expected = (stride + 1) * height;
            if (raw.Length < expected)
            {
                throw new InvalidDataException("PNG piksel verisi eksik.");
            }

            var rgba = new byte[width * height * 4];
            // previous starts as zeros, which is what PNG filters assume for the row above the
            // first row.
            var previous = new byte[stride];
            var current = new byte[stride];
            var rawOffset = 0;

            for (var row = 0; row < height; row++)
            {
                var filter = raw[rawOffset++];
                Array.Copy(raw, rawOffset, current, 0, stride);
                rawOffset += stride;
                UnfilterScanline(current, previous, bytesPerPixel, filter);
                // After conversion the two buffers swap, so the row just decoded becomes previous
                // for the next row.
                CopyToRgba(current, rgba, row * width * 4, colorType);
                (previous, current) = (current, previous);
            }

            return new DecodedPng(width, height, rgba);
        }

        /// <summary>
        /// Reverses one PNG filter in place, byte by byte. It uses the byte one pixel to the left,
        /// the byte above and the byte above-left, each taken as 0 when it lies outside the image.
        /// </summary>
        private static void UnfilterScanline(byte[] scanline, byte[] previous, int bytesPerPixel, byte filter)
        {
            for (var i = 0; i < scanline.Length; i++)
            {
                var left = i >= bytesPerPixel ? scanline[i - bytesPerPixel] : (byte)0;
                var up = previous[i];
                var upLeft = i >= bytesPerPixel ? previous[i - bytesPerPixel] : (byte)0;
                // Filter types are 0 none, 1 sub, 2 up, 3 average rounded down, and 4 Paeth; any
                // other value makes the image invalid.
                var add = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => PaethPredictor(left, up, upLeft),
                    _ => throw new InvalidDataException($"PNG filter tipi gecersiz: {filter}")
                };
                // The addition wraps modulo 256 as PNG requires, so 200 + 100 gives 44.
                scanline[i] = unchecked((byte)(scanline[i] + add));
            }
        }

        /// <summary>
        /// Computes left + above - upper-left and returns whichever neighbour is closest to it;
        /// ties prefer left, then above.
        /// </summary>
        private static int PaethPredictor(int a, int b, int c)
        {
            var p = a + b - c;
            var pa = Math.Abs(p - a);
            var pb = Math.Abs(p - b);
            var pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }

        /// <summary>
        /// Expands one decoded row to four bytes per pixel. A gray value is copied into r, g and b,
        /// and alpha is 255 when the colour type has no alpha channel.
        /// </summary>
        private static void CopyToRgba(byte[] scanline, byte[] pixels, int outputOffset, byte colorType)
        {
            var src = 0;
            var dst = outputOffset;
            while (src < scanline.Length)
            {
                byte r, g, b, a = 255;
                switch (colorType)
                {
                    case 0:
                        var gray = scanline[src++];
                        r = g = b = gray;
                        break;
                    case 2:
                        r = scanline[src++];
                        g = scanline[src++];
                        b = scanline[src++];
                        break;
                    case 4:
                        var alphaGray = scanline[src++];
                        r = g = b = alphaGray;
                        a = scanline[src++];
                        break;
                    case 6:
                        r = scanline[src++];
                        g = scanline[src++];
                        b = scanline[src++];
                        a = scanline[src++];
                        break;
                    default:
                        throw new NotSupportedException($"PNG renk tipi desteklenmez: {colorType}");
                }

                pixels[dst++] = r;
                pixels[dst++] = g;
                pixels[dst++] = b;
                pixels[dst++] = a;
            }
        }

        private sealed record DecodedPng(int Width, int Height, byte[] Rgba)
        {
            /// <summary>
            /// A pixel prints black only when its alpha is at least 128 and its weighted brightness
            /// (0.299 r + 0.587 g + 0.114 b) is below 170. Pure red gives 76 and prints black,
            /// light gray 200 stays white, and any mostly transparent pixel stays white.
            /// </summary>
            public bool IsBlack(int x, int y)
            {
                var offset = ((y * Width) + x) * 4;
                var r = Rgba[offset];
                var g = Rgba[offset + 1];
                var b = Rgba[offset + 2];
                var a = Rgba[offset + 3];
                if (a < 128)
                {
                    return false;
                }
                var luma = ((r * 299) + (g * 587) + (b * 114)) / 1000;
                return luma < 170;
            }
        }
    }
}
